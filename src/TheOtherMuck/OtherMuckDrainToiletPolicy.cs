/*
 * Holds the drain toilet's resource and node names and the lid timing, and keeps the lid open only
 * in the BalanceRestored state.
 */
using UnityEngine;

namespace TheOtherMuck
{
    public static class OtherMuckDrainToiletPolicy
    {
        public const string ResourceName
            = "TheOtherMuck.Assets.DrainToilet.glb";
        public const string RootNodeName = "toilet_root";
        public const string LidNodeName = "lid";
        public const float LidOpenDegrees = 95.0f;
        public const float LidAnimationSeconds = 0.8f;

        public static float GetLidOpenProgress(float elapsedSeconds)
        {
            if (elapsedSeconds <= 0.0f)
            {
                return 0.0f;
            }
            if (elapsedSeconds >= LidAnimationSeconds)
            {
                return 1.0f;
            }
            // Applies smoothstep easing. An elapsed 0.4 s gives linear 0.5 and progress 0.5, and
            // 0.2 s gives 0.25 and 0.15625.
            float linear = elapsedSeconds / LidAnimationSeconds;
            return linear * linear * (3.0f - 2.0f * linear);
        }

        public static bool ShouldLidBeOpen(TheOtherMuckState state)
        {
            return state == TheOtherMuckState.BalanceRestored;
        }
    }
}
