/*
 * Lets the local player unlock and then enter the final portal, and mirrors the portal's state on
 * every client. Interact and the trigger callbacks decide locally whether to ask for an unlock or
 * an entry. Either request goes through a static hook when one is set, or else through
 * ClientSend.Interact with this object's id. ServerExecute then opens or enters the final portal
 * in TheOtherMuckRuntime, depending on IsFinalPortalOpen. AllExecute sets the per-instance opened
 * flag on its first run and the entered flag on a later run. A marker controller shows a map ping
 * from portal and scuba state, and a swirl spins the portal.
 */
using System;
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckPortalInteractable : MonoBehaviour, Interactable, SharedObject
    {
        /// <summary>
        /// Static hooks shared by all portals; when one is set, it replaces ClientSend.Interact for
        /// its kind of request.
        /// </summary>
        public static Action NetworkUnlockRequest { get; set; }
        public static Action NetworkEnterRequest { get; set; }

        private int id;
        private bool opened;
        private bool entered;
        private float lastPortalEntryTime;

        public void Interact()
        {
            // Entry is checked before the key, so once the portal counts as open the key is never
            // asked for again.
            if (TheOtherMuckSpawnPolicy.CanEnterFinalPortal(opened, TheOtherMuckRuntime.IsFinalPortalOpen))
            {
                RequestPortalEntry();
                return;
            }

            if (!HasPortalKey())
            {
                if (StatusMessage.Instance != null)
                {
                    StatusMessage.Instance.DisplayMessage("The portal needs Smeagull's key.");
                }

                return;
            }

            // This path returns before RemoveLocalPortalKey, so the key is not taken here.
            if (NetworkUnlockRequest != null)
            {
                NetworkUnlockRequest();
                return;
            }

            // Without a hook, the key is removed locally before the interact request is sent.
            RemoveLocalPortalKey();
            ClientSend.Interact(id);
        }

        public void LocalExecute()
        {
            // The fade starts only when this portal or the runtime counts as open; otherwise the
            // call does nothing.
            if (opened || TheOtherMuckRuntime.IsFinalPortalOpen)
            {
                TheOtherMuckRuntime.BeginFinalPortalWaitingClientFade();
            }
        }

        public void AllExecute()
        {
            // The first run opens the portal and returns. Only a later run reaches the entered
            // branch, which shows the waiting notice once per instance.
            if (!opened)
            {
                opened = true;
                TheOtherMuckRuntime.ApplyPortalOpenedVisuals(gameObject);
                if (StatusMessage.Instance != null)
                {
                    StatusMessage.Instance.DisplayMessage("The world spins around you as you fly through the portal. You land in a place that seems familiar...");
                }
                return;
            }

            if (!entered)
            {
                entered = true;
                TheOtherMuckRuntime.ShowFinalPortalWaitingNotice();
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            TryEnterFromTrigger(other);
        }

        /// <summary>
        /// OnTriggerStay fires on each physics step while the player stays inside. The one-second
        /// throttle in TryEnterFromTrigger keeps this from sending a request every step.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            TryEnterFromTrigger(other);
        }

        /// <summary>
        /// fromClient is -1 when no sender is passed, and it is handed to EnterFinalPortal
        /// unchanged.
        /// </summary>
        public void ServerExecute(int fromClient = -1)
        {
            if (!TheOtherMuckRuntime.IsFinalPortalOpen)
            {
                TheOtherMuckRuntime.TryOpenFinalPortal();
            }
            else
            {
                TheOtherMuckRuntime.EnterFinalPortal(fromClient);
            }
        }

        public void RemoveObject()
        {
            Destroy(gameObject);
        }

        public string GetName()
        {
            return (opened || TheOtherMuckRuntime.IsFinalPortalOpen) ? "Enter Portal (E)" : "Requires Portal Key";
        }

        public bool IsStarted()
        {
            return false;
        }

        public void SetId(int id)
        {
            this.id = id;
        }

        public int GetId()
        {
            return id;
        }

        private void TryEnterFromTrigger(Collider other)
        {
            // Throttle example: an entry sent at Time.time 10.0 blocks a stay at 10.5, and the
            // next request can go at 11.0.
            if (!(opened || TheOtherMuckRuntime.IsFinalPortalOpen)
                || Time.time - lastPortalEntryTime < 1f
                || !IsLocalPlayerCollider(other))
            {
                return;
            }

            lastPortalEntryTime = Time.time;
            RequestPortalEntry();
        }

        private void RequestPortalEntry()
        {
            if (NetworkEnterRequest != null)
            {
                NetworkEnterRequest();
            }
            else
            {
                ClientSend.Interact(id);
            }
        }

        /// <summary>
        /// Accepts the player's own transform or any descendant of it, so colliders on child
        /// objects also count.
        /// </summary>
        private static bool IsLocalPlayerCollider(Collider other)
        {
            return other != null
                && PlayerMovement.Instance != null
                && other.transform != null
                && (other.transform == PlayerMovement.Instance.transform
                    || other.transform.IsChildOf(PlayerMovement.Instance.transform));
        }

        private static bool HasPortalKey()
        {
            if (InventoryUI.Instance == null || ItemManager.Instance == null)
            {
                return false;
            }

            InventoryItem requirement = CreateKeyRequirement();
            return requirement != null && InventoryUI.Instance.HasItem(requirement);
        }

        public static void RemoveLocalPortalKey()
        {
            if (InventoryUI.Instance == null || ItemManager.Instance == null)
            {
                return;
            }

            InventoryItem requirement = CreateKeyRequirement();
            if (requirement != null)
            {
                InventoryUI.Instance.RemoveItem(requirement);
            }
        }

        /// <summary>
        /// Builds a fresh one-item copy of the registered key, so HasItem and RemoveItem work on
        /// exactly one key. It returns null when no Portal Key is registered, which makes
        /// HasPortalKey false and RemoveLocalPortalKey do nothing. Each call creates a new
        /// ScriptableObject.
        /// </summary>
        private static InventoryItem CreateKeyRequirement()
        {
            InventoryItem registeredKey = OtherMuckItemRegistrar.FindRegisteredItem("Portal Key");
            if (registeredKey == null)
            {
                return null;
            }

            InventoryItem requirement = ScriptableObject.CreateInstance<InventoryItem>();
            requirement.Copy(registeredKey, 1);
            requirement.amount = 1;
            return requirement;
        }
    }

    internal sealed class OtherMuckPortalMarkerController : MonoBehaviour
    {
        private GameObject pingObject;

        /// <summary>
        /// Applies visibility at once instead of waiting for the next Update.
        /// </summary>
        public void Attach(GameObject ping)
        {
            pingObject = ping;
            UpdateVisibility();
        }

        /// <summary>
        /// Destroys the ping together with this controller, so no marker is left behind.
        /// </summary>
        private void OnDestroy()
        {
            if (pingObject != null)
            {
                Destroy(pingObject);
                pingObject = null;
            }
        }

        private void Update()
        {
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            if (pingObject == null)
            {
                return;
            }

            bool requiredEquipment = OtherMuckSpecialItems.IsScubaEquipped(PlayerStatus.Instance);
            bool visible = TheOtherMuckTuningPolicy.ShouldShowPortalMarker(
                TheOtherMuckRuntime.IsFinalPortalSpawned,
                requiredEquipment);
            // SetActive is called only when visibility changes, not every frame.
            if (pingObject.activeSelf != visible)
            {
                pingObject.SetActive(visible);
            }
            if (visible)
            {
                // Searches inactive children too; the label is rewritten every frame while the
                // ping is visible.
                TMPro.TextMeshProUGUI label =
                    pingObject.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                if (label != null)
                {
                    label.color = new Color(1f, 0.72f, 0.16f, 1f);
                    label.fontStyle = TMPro.FontStyles.Bold;
                    label.text = "Portal";
                }
            }
        }
    }

    internal sealed class OtherMuckPortalSwirl : MonoBehaviour
    {
        private void Update()
        {
            // Turns 72 degrees per second around local up, one full turn every 5 seconds; scaling
            // by deltaTime makes the speed independent of frame rate.
            transform.Rotate(Vector3.up, 72f * Time.deltaTime, Space.Self);
        }
    }
}
