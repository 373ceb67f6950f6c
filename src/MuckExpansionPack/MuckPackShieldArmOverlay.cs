/*
 * Blends three arm bones toward target rotations by a weight, and on the next Apply or Restore
 * puts back the pose they had before.
 */
using UnityEngine;

namespace MuckExpansionPack
{
    public sealed class MuckPackShieldArmOverlay
    {
        readonly Transform[] bones;
        readonly Quaternion[] original = new Quaternion[3];
        bool applied;

        public MuckPackShieldArmOverlay(Transform upper, Transform lower, Transform hand)
        {
            bones = new[] { upper, lower, hand };
        }

        public void Apply(Quaternion upper, Quaternion lower, Quaternion hand, float weight)
        {
            // Restoring first makes each Apply blend from the unmodified pose instead of
            // compounding the previous blend.
            Restore();
            if (weight <= 0f || bones[0] == null || bones[1] == null || bones[2] == null) return;
            // The pose is captured only after restoring, so Restore writes back exactly this pose.
            // A zero weight or a missing bone leaves the bones untouched.
            for (var i = 0; i < 3; i++) original[i] = bones[i].localRotation;
            bones[0].localRotation = Quaternion.Slerp(original[0], upper, weight);
            bones[1].localRotation = Quaternion.Slerp(original[1], lower, weight);
            bones[2].localRotation = Quaternion.Slerp(original[2], hand, weight);
            applied = true;
        }

        public void Restore()
        {
            if (!applied) return;
            for (var i = 0; i < 3; i++) if (bones[i] != null) bones[i].localRotation = original[i];
            applied = false;
        }
    }
}
