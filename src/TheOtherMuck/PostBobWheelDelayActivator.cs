/*
 * Calls the runtime's delayed wheel activation 15 seconds after Begin, then destroys its own game
 * object.
 */
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class PostBobWheelDelayActivator : MonoBehaviour
    {
        public void Begin()
        {
            Invoke("ActivateWheel", 15f);
        }

        private void ActivateWheel()
        {
            TheOtherMuckRuntime.ActivateDelayedWheelInteractable();
            Destroy(gameObject);
        }
    }
}
