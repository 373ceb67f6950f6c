/*
 * Swings a drain toilet's lid open. The instance class pairs a root object with its lid transform.
 * The animator records the lid's current local rotation as closed and targets 95 degrees further
 * about local X. On Open it either snaps there or eases along the policy's progress curve over
 * frames.
 */
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckDrainToiletInstance
    {
        public GameObject Root;
        public Transform Lid;
    }

    internal sealed class OtherMuckDrainToiletAnimator : MonoBehaviour
    {
        private Transform lid;
        private Quaternion closedRotation;
        private Quaternion openRotation;
        private float elapsed;
        private bool opening;
        private bool open;

        /// <summary>
        /// Must run before Open; a null lid leaves the animator inert, since Open and Update both
        /// check it.
        /// </summary>
        public void Initialize(Transform lidTransform)
        {
            lid = lidTransform;
            closedRotation = lid != null ? lid.localRotation : Quaternion.identity;
            openRotation = closedRotation * Quaternion.AngleAxis(95f, Vector3.right);
            elapsed = 0f;
            opening = false;
            open = false;
        }

        /// <summary>
        /// Ignored once open or while opening, so repeated calls do not restart the swing, and
        /// nothing here closes the lid again.
        /// </summary>
        public void Open(bool animate)
        {
            if (lid == null || open || opening) return;
            if (!animate)
            {
                lid.localRotation = openRotation;
                open = true;
                return;
            }
            elapsed = 0f;
            opening = true;
        }

        /// <summary>
        /// Uses scaled time, and the opening ends only when the policy reports progress of 1 or
        /// more.
        /// </summary>
        private void Update()
        {
            if (!opening || lid == null) return;
            elapsed += Time.deltaTime;
            float progress = OtherMuckDrainToiletPolicy.GetLidOpenProgress(elapsed);
            lid.localRotation = Quaternion.Slerp(closedRotation, openRotation, progress);
            if (progress >= 1f)
            {
                opening = false;
                open = true;
            }
        }
    }
}
