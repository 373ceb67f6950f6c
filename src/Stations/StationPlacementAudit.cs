/*
 * Adds marker and interaction components to a placed station's object tree and reports what that
 * tree contains. Apply first takes a Describe snapshot and returns it untouched for a null root or
 * an empty name. Otherwise it adds a CustomStationMarker to the root and to the operational
 * target. For a Blast Furnace it also gives the first FurnaceSync a ChestInteract, registers it
 * with ChestManager and puts a BlastFurnaceInteractProxy on each collider object that lacks its
 * own Interactable. Apply then returns a second Describe, whose counts go to MoreStationPolicy to
 * set MissingOperationalComponents. Each step reuses existing components, so repeated calls do not
 * stack them.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MoreMod
{
    /// <summary>
    /// Empty tag component. Describe counts it, and Apply adds at most one per GameObject.
    /// </summary>
    internal sealed class BlastFurnaceMarker : MonoBehaviour { }

    /// <summary>
    /// Lets a collider with no Interactable of its own open the furnace. Interact and GetName
    /// forward to the ChestInteract on the configured furnace, and the remaining interface members
    /// do nothing.
    /// </summary>
    internal sealed class BlastFurnaceInteractProxy : MonoBehaviour, Interactable
    {
        private FurnaceSync furnace;

        public void Configure(FurnaceSync target)
        {
            furnace = target;
        }

        public void Interact()
        {
            // The ChestInteract is looked up on each call rather than cached, so one added after
            // Configure is still found. With no furnace or no chest, the call does nothing.
            var chest = furnace != null ? furnace.GetComponent<ChestInteract>() : null;
            if (chest != null)
            {
                chest.Interact();
            }
        }

        public void LocalExecute() { }
        public void AllExecute() { }
        public void ServerExecute(int fromClient) { }
        public void RemoveObject() { }

        public string GetName()
        {
            var chest = furnace != null ? furnace.GetComponent<ChestInteract>() : null;
            // With no chest, it shows a fallback label that names the current interact key from
            // InputManager.
            return chest != null ? chest.GetName() : "Blast Furnace\n<size=50%>(Press \"" + InputManager.interact + "\" to open";
        }

        public bool IsStarted()
        {
            return false;
        }
    }

    /// <summary>
    /// Counts cover the root and all of its descendants, inactive ones included.
    /// </summary>
    internal sealed class StationPlacementAuditResult
    {
        public string StationName { get; set; }
        public string ObjectName { get; set; }
        public int CraftingInteractCount { get; set; }
        public int FurnaceSyncCount { get; set; }
        public int ChestInteractCount { get; set; }
        public int BlastFurnaceInteractProxyCount { get; set; }
        public int InteractableColliderCount { get; set; }
        public int ColliderCount { get; set; }
        public int CustomStationMarkerCount { get; set; }
        public int BlastFurnaceMarkerCount { get; set; }
        public int RegisteredChestId { get; set; }
        public bool RegisteredWithChestManager { get; set; }
        public bool MissingOperationalComponents { get; set; }
    }

    internal static class StationPlacementAudit
    {
        /// <summary>
        /// objectId defaults to 0. RegisterFurnace ignores any id that MoreStationPolicy does not
        /// accept as a synchronized chest id, so such a call adds components but registers nothing.
        /// </summary>
        public static StationPlacementAuditResult Apply(GameObject root, string stationName, int objectId = 0)
        {
            // Describe runs before the guard, so even a null root or an empty name gets a result;
            // a null root gives ObjectName "<null>" and zero counts.
            var result = Describe(root, stationName);
            if (root == null || string.IsNullOrEmpty(stationName))
            {
                return result;
            }

            AddStationMarker(root, stationName);

            var rootFurnace = root.GetComponentsInChildren<FurnaceSync>(true).FirstOrDefault();
            // The name match ignores case, and the wiring needs a FurnaceSync somewhere under
            // root. Without one, only markers are added.
            if (string.Equals(stationName, "Blast Furnace", StringComparison.OrdinalIgnoreCase) && rootFurnace != null)
            {
                EnsureBlastFurnaceInteraction(rootFurnace, root, objectId);
            }

            var operationalTarget = FindOperationalTarget(root, stationName);
            // FindOperationalTarget falls back to root itself, which already has its marker, so
            // that case is skipped.
            if (operationalTarget != null && operationalTarget != root)
            {
                AddStationMarker(operationalTarget, stationName);
            }

            // Both root and target get a BlastFurnaceMarker. When they are the same object, the
            // second call finds the first marker and adds nothing.
            if (string.Equals(stationName, "Blast Furnace", StringComparison.OrdinalIgnoreCase))
            {
                AddBlastFurnaceMarker(root);
                if (operationalTarget != null)
                {
                    AddBlastFurnaceMarker(operationalTarget);
                }
            }

            // Describe runs again so the result reports the counts after the additions above.
            return Describe(root, stationName);
        }

        public static StationPlacementAuditResult Describe(GameObject root, string stationName)
        {
            var crafting = root != null ? root.GetComponentsInChildren<CraftingInteract>(true) : Array.Empty<CraftingInteract>();
            var furnaces = root != null ? root.GetComponentsInChildren<FurnaceSync>(true) : Array.Empty<FurnaceSync>();
            var chests = root != null ? root.GetComponentsInChildren<ChestInteract>(true) : Array.Empty<ChestInteract>();
            var proxies = root != null ? root.GetComponentsInChildren<BlastFurnaceInteractProxy>(true) : Array.Empty<BlastFurnaceInteractProxy>();
            var components = root != null ? root.GetComponentsInChildren<Component>(true) : Array.Empty<Component>();
            // Colliders are counted by a type name ending in "Collider". This matches BoxCollider
            // or MeshCollider but not 2D types such as BoxCollider2D.
            var colliders = components.Count(component => component != null && component.GetType().Name.EndsWith("Collider", StringComparison.Ordinal));
            // A collider counts as interactable when its own GameObject carries a MonoBehaviour
            // implementing Interactable, which includes any proxy added by Apply.
            var interactableColliders = root != null
                ? components.Count(component => IsColliderComponent(component) && HasDirectInteractable(component.gameObject))
                : 0;

            // MissingOperationalComponents uses the Blast Furnace rule only when the name matches,
            // ignoring case; that rule also weighs chest, proxy and interactable-collider counts.
            // Other names go to the placed-station rule. RegisteredChestId reads furnaces[0] only
            // after FirstOrDefault has shown that element exists.
            return new StationPlacementAuditResult
            {
                StationName = stationName,
                ObjectName = root != null ? root.name : "<null>",
                CraftingInteractCount = crafting.Length,
                FurnaceSyncCount = furnaces.Length,
                ColliderCount = colliders,
                CustomStationMarkerCount = components.Count(component => component != null && component.GetType() == typeof(CustomStationMarker)),
                BlastFurnaceMarkerCount = components.Count(component => component != null && component.GetType() == typeof(BlastFurnaceMarker)),
                RegisteredChestId = furnaces.FirstOrDefault() != null ? furnaces[0].id : 0,
                RegisteredWithChestManager = IsRegisteredWithChestManager(furnaces.FirstOrDefault()),
                ChestInteractCount = chests.Length,
                BlastFurnaceInteractProxyCount = proxies.Length,
                InteractableColliderCount = interactableColliders,
                MissingOperationalComponents = string.Equals(stationName, "Blast Furnace", StringComparison.OrdinalIgnoreCase)
                    ? !MoreStationPolicy.HasRequiredBlastFurnaceComponents(chests.Length, proxies.Length, interactableColliders, furnaces.Length, colliders)
                    : !MoreStationPolicy.HasRequiredPlacedStationComponents(stationName, crafting.Length, furnaces.Length, colliders)
            };
        }

        /// <summary>
        /// Picks where the station's working component lives, in this order: for a Blast Furnace,
        /// the first FurnaceSync's object; then the first CraftingInteract's object; then the first
        /// ChestInteract's object; otherwise root. Example: a non-furnace station whose tree holds
        /// only a FurnaceSync resolves to root.
        /// </summary>
        private static GameObject FindOperationalTarget(GameObject root, string stationName)
        {
            if (root == null)
            {
                return null;
            }

            if (string.Equals(stationName, "Blast Furnace", StringComparison.OrdinalIgnoreCase))
            {
                var furnace = root.GetComponentsInChildren<FurnaceSync>(true).FirstOrDefault();
                if (furnace != null)
                {
                    return furnace.gameObject;
                }
            }

            var crafting = root.GetComponentsInChildren<CraftingInteract>(true).FirstOrDefault();
            if (crafting != null)
            {
                return crafting.gameObject;
            }

            var chest = root.GetComponentsInChildren<ChestInteract>(true).FirstOrDefault();
            return chest != null ? chest.gameObject : root;
        }

        /// <summary>
        /// Reuses an existing marker but always calls Configure, so a later Apply with another name
        /// replaces the stored name and the blast furnace flag.
        /// </summary>
        private static void AddStationMarker(GameObject target, string stationName)
        {
            if (target == null)
            {
                return;
            }

            var marker = target.GetComponent<CustomStationMarker>();
            if (marker == null)
            {
                marker = target.AddComponent<CustomStationMarker>();
            }

            marker.Configure(stationName);
        }

        private static void AddBlastFurnaceMarker(GameObject target)
        {
            if (target != null && target.GetComponent<BlastFurnaceMarker>() == null)
            {
                target.AddComponent<BlastFurnaceMarker>();
            }
        }

        /// <summary>
        /// ChestInteract goes on the furnace's own GameObject, and its state is set to BlastFurnace
        /// every time, even when the component already existed. Registration happens before any
        /// proxies are attached.
        /// </summary>
        private static void EnsureBlastFurnaceInteraction(FurnaceSync furnace, GameObject root, int objectId)
        {
            if (furnace == null)
            {
                return;
            }

            var chest = furnace.GetComponent<ChestInteract>();
            if (chest == null)
            {
                chest = furnace.gameObject.AddComponent<ChestInteract>();
            }

            chest.state = OtherInput.CraftingState.BlastFurnace;
            RegisterFurnace(furnace, objectId);

            // Each collider whose GameObject lacks a direct Interactable gets one proxy pointed at
            // this furnace. Once a proxy exists it is itself Interactable, so other colliders on
            // the same GameObject are skipped.
            foreach (var collider in root != null ? root.GetComponentsInChildren<Component>(true).Where(IsColliderComponent).ToArray() : Array.Empty<Component>())
            {
                if (collider == null || HasDirectInteractable(collider.gameObject))
                {
                    continue;
                }

                var proxy = collider.gameObject.GetComponent<BlastFurnaceInteractProxy>();
                if (proxy == null)
                {
                    proxy = collider.gameObject.AddComponent<BlastFurnaceInteractProxy>();
                }

                proxy.Configure(furnace);
            }
        }

        /// <summary>
        /// Registers only with a policy-valid id and a live ChestManager that has a chests table.
        /// If the id already maps to this furnace, only furnace.id is set. If it maps to another
        /// object, a warning is logged and nothing changes. Otherwise AddChest adds the furnace
        /// under that id.
        /// </summary>
        private static void RegisterFurnace(FurnaceSync furnace, int objectId)
        {
            if (furnace == null || !MoreStationPolicy.IsValidSynchronizedChestId(objectId) || ChestManager.Instance == null || ChestManager.Instance.chests == null)
            {
                return;
            }

            if (ChestManager.Instance.chests.TryGetValue(objectId, out var existing))
            {
                if (existing == furnace)
                {
                    furnace.id = objectId;
                    return;
                }

                Debug.LogWarning("[mORE] Blast Furnace chest id " + objectId + " is already assigned to " + (existing != null ? existing.name : "<null>") + ".");
                return;
            }

            ChestManager.Instance.AddChest(furnace, objectId);
            Debug.Log("[mORE] Registered Blast Furnace with ChestManager as chest" + objectId + ".");
        }

        /// <summary>
        /// Returns true only when furnace.id is policy-valid and the chests table maps it to this
        /// exact furnace instance.
        /// </summary>
        private static bool IsRegisteredWithChestManager(FurnaceSync furnace)
        {
            if (furnace == null || ChestManager.Instance == null || ChestManager.Instance.chests == null || !MoreStationPolicy.IsValidSynchronizedChestId(furnace.id))
            {
                return false;
            }

            return ChestManager.Instance.chests.TryGetValue(furnace.id, out var registered) && registered == furnace;
        }

        /// <summary>
        /// Looks only at components on target itself, not at its parents or children.
        /// </summary>
        private static bool HasDirectInteractable(GameObject target)
        {
            if (target == null)
            {
                return false;
            }

            var behaviours = target.GetComponents<MonoBehaviour>();
            for (var i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] is Interactable)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsColliderComponent(Component component)
        {
            return component != null && component.GetType().Name.EndsWith("Collider", StringComparison.Ordinal);
        }
    }
}
