/*
 * A shared chest whose use forwards its generation and logical id to a static open-request
 * callback; its execute hooks do nothing, and its shared id is its resource id.
 */
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckTowerChestInteractable : MonoBehaviour, Interactable, SharedObject
    {
        public int Generation;
        public int LogicalId;
        public int ResourceId;
        public static System.Action<int, int> NetworkOpenRequest { get; set; }

        /// <summary>
        /// Does nothing when no callback has been assigned.
        /// </summary>
        public void Interact() { NetworkOpenRequest?.Invoke(Generation, LogicalId); }
        public string GetName() => "Open chest";
        public bool IsStarted() => false;
        public int GetId() => ResourceId;
        public void SetId(int id) { ResourceId = id; }
        public void LocalExecute() { }
        public void AllExecute() { }
        public void ServerExecute(int fromClient = -1) { }
        public void RemoveObject() { }
    }
}
