/*
 * An interactable that starts the voyage. Interact either calls the NetworkVoyageRequest hook,
 * when one is set, or sends a generic interact with this object's id. AllExecute is where the
 * runtime voyage begins.
 */
using System;
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class PostBobVoyageInteract : MonoBehaviour, Interactable, SharedObject
    {
        private int id;
        public static Action NetworkVoyageRequest { get; set; }

        /// <summary>
        /// Enables the trigger colliders and moves the object to the "Interact" layer if that layer
        /// exists, so the interaction system can hit it.
        /// </summary>
        private void Awake()
        {
            Collider[] colliders = GetComponents<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null && colliders[i].isTrigger)
                    colliders[i].enabled = true;
            }

            int interactLayer = LayerMask.NameToLayer("Interact");
            if (interactLayer >= 0)
                gameObject.layer = interactLayer;
        }

        public void Interact()
        {
            if (NetworkVoyageRequest != null)
            {
                NetworkVoyageRequest.Invoke();
                return;
            }
            ClientSend.Interact(id);
        }

        public void LocalExecute()
        {
        }

        public void AllExecute()
        {
            TheOtherMuckRuntime.BeginVoyage();
        }

        public void ServerExecute(int fromClient = -1)
        {
        }

        /// <summary>
        /// Removes only this component, not its game object.
        /// </summary>
        public void RemoveObject()
        {
            Destroy(this);
        }

        public string GetName()
        {
            return "Travel to The Other Muck";
        }

        /// <summary>
        /// Reports started whenever the state is anything other than BobDefeated.
        /// </summary>
        public bool IsStarted()
        {
            return TheOtherMuckRuntime.State != TheOtherMuckState.BobDefeated;
        }

        public void SetId(int id)
        {
            this.id = id;
        }

        public int GetId()
        {
            return id;
        }
    }
}
