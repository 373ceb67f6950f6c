/*
 * Each LateUpdate, copies the configured water transform's height onto this object and leaves its
 * x and z alone; with no source set, it does nothing.
 */
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckWaterController : MonoBehaviour
    {
        private Transform sourceWater;

        public void Configure(Transform water)
        {
            sourceWater = water;
        }

        private void LateUpdate()
        {
            if (sourceWater == null)
                return;
            Vector3 position = transform.position;
            transform.position = new Vector3(position.x, sourceWater.position.y, position.z);
        }
    }
}
