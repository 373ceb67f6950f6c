/*
 * Holds fixed shape sizes for a red sword, a pickaxe and a battleaxe, two hilt material values,
 * and enums for a tool's effect kind and which mesh axis counts as long. Some sword values are
 * worked out from others.
 */
using UnityEngine;

namespace IxdeTia
{
    public enum GemToolEffectKind
    {
        None,
        Fire,
        GreenSparks,
        PinkSparks
    }

    public enum GemToolMeshLongAxis
    {
        BaseItem,
        LocalZ
    }

    public static class GemToolVisualProfiles
    {
        public const float RedSwordGripLength = 0.52f;
        public const float RedSwordPommelZ = -0.50f;
        public const float RedSwordGuardZ = 0.08f;
        public const float RedSwordGuardSpan = 1.02f;
        public const float RedSwordGuardArcDrop = 0.18f;
        /// <summary>
        /// The blade starts 0.06 above the guard, so it is 0.08 + 0.06 = 0.14.
        /// </summary>
        public const float RedSwordBladeBaseZ = RedSwordGuardZ + 0.06f;
        public const float RedSwordBladeMidZ = 1.62f;
        public const float RedSwordBladeTipZ = 3.15f;
        /// <summary>
        /// This is measured from blade base to tip: 3.15 − 0.14 = 3.01. It follows any change to
        /// the guard or tip position.
        /// </summary>
        public const float RedSwordBladeLength = RedSwordBladeTipZ - RedSwordBladeBaseZ;
        public const float RedSwordBladeBaseWidth = 0.42f;
        public const float RedSwordBladeMidWidth = 0.32f;

        public const float PickaxeHandleLength = 2.00f;
        public const float PickaxeHeadZ = 0.78f;
        public const float PickaxeHeadSpan = 1.64f;
        public const float PickaxeHeadCurve = 0.18f;
        public const float PickaxeHeadThickness = 0.09f;

        public const float BattleaxeHandleLength = 1.90f;
        public const float BattleaxeHeadZ = 0.78f;
        public const float BattleaxeHeadSpan = 1.06f;
        public const float BattleaxeHeadHeight = 0.66f;
        public const float BattleaxeInnerNotch = 0.15f;
        public const float BattleaxeHeadThickness = 0.10f;

        public const float ObamiumHiltMetallic = 0.50f;
        public const float ObamiumHiltGlossiness = 0.58f;
    }
}
