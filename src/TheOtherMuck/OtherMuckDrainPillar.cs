/*
 * Makes the drain pillar usable and shows its map ping. The interactable does nothing after
 * balance is restored or the final stage is complete, and tells the player to defeat Bob's Army
 * until draining is allowed. Otherwise it forwards the request through NetworkDrainRequest when a
 * handler is set, or through ClientSend.Interact with its shared id, and ServerExecute runs the
 * drain. The marker controller owns a ping object, toggles it each frame by the tuning policy and
 * destroys it with itself.
 */
using System;
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckDrainPillarInteractable : MonoBehaviour, Interactable, SharedObject
    {
        private int id;

        /// <summary>
        /// When set, it replaces the ClientSend path entirely, so only one of the two requests is
        /// sent.
        /// </summary>
        public static Action NetworkDrainRequest { get; set; }

        public void Interact()
        {
            if (TheOtherMuckRuntime.State == TheOtherMuckState.BalanceRestored
                || TheOtherMuckRuntime.State == TheOtherMuckState.FinalComplete)
            {
                return;
            }
            if (!TheOtherMuckRuntime.CanDrainMuck)
            {
                if (StatusMessage.Instance != null)
                {
                    StatusMessage.Instance.DisplayMessage("Defeat Bob's Army");
                }
                return;
            }
            if (NetworkDrainRequest != null)
            {
                NetworkDrainRequest();
                return;
            }
            // The id is the one given through SetId.
            ClientSend.Interact(id);
        }
        public void LocalExecute() { }
        public void AllExecute() { }
        public void ServerExecute(int fromClient = -1)
        {
            TheOtherMuckRuntime.TryDrainMuckAndRestoreBalance();
        }
        public void RemoveObject()
        {
            UnityEngine.Object.Destroy(gameObject);
        }
        /// <summary>
        /// Empty after completion, matching Interact doing nothing then; before that, the text
        /// mirrors whether draining is allowed.
        /// </summary>
        public string GetName()
        {
            if (TheOtherMuckRuntime.State == TheOtherMuckState.BalanceRestored
                || TheOtherMuckRuntime.State == TheOtherMuckState.FinalComplete)
            {
                return string.Empty;
            }
            return TheOtherMuckRuntime.CanDrainMuck ? "Drain Muck" : "Defeat Bob's Army";
        }
        public bool IsStarted() => false;
        public void SetId(int id) => this.id = id;
        public int GetId() => id;
    }

    internal sealed class OtherMuckDrainPillarMarkerController : MonoBehaviour
    {
        private GameObject pingObject;

        /// <summary>
        /// Visibility is applied at once so the ping is in the right state before the first Update.
        /// </summary>
        public void Attach(GameObject ping)
        {
            pingObject = ping;
            UpdateVisibility();
        }

        private void OnDestroy()
        {
            if (pingObject != null)
            {
                UnityEngine.Object.Destroy(pingObject);
                pingObject = null;
            }
        }

        private void Update()
        {
            UpdateVisibility();
        }

        /// <summary>
        /// A hidden ping is left alone; while visible, the label colour, bold style and text are
        /// reapplied every frame.
        /// </summary>
        private void UpdateVisibility()
        {
            if (pingObject == null) return;
            bool visible = TheOtherMuckTuningPolicy.ShouldShowDrainPillarMarker(TheOtherMuckRuntime.State);
            if (pingObject.activeSelf != visible) pingObject.SetActive(visible);
            if (!visible) return;

            var label = pingObject.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            if (label != null)
            {
                label.color = new Color(1f, 0.72f, 0.16f, 1f);
                label.fontStyle = TMPro.FontStyles.Bold;
                label.text = "Drain Muck";
            }
        }
    }
}
