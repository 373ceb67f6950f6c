/*
 * Drives the local player's left-hand item and the left-hand items shown on other players. Each
 * UpdateFromInventory call reads the left-hand inventory slot. When the item id changes, it
 * rebuilds a camera-parented visual and raises NetworkOffhandChanged. It then updates shield
 * blocking, per-frame stamina drain, the held pose and the on-screen block hint. Incoming hits go
 * through TryResolveBlockImpact or ApplyAuthoritativeShieldImpact, and both use the parry window
 * opened when right click was first pressed. Remote visuals are keyed by player id in
 * RemoteVisuals and RemoteShieldPlayers, and CleanupSession destroys them and resets the
 * per-session fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MuckExpansionPack
{
    /// <summary>
    /// All state is static, so there is exactly one local offhand per process, shared by every
    /// caller.
    /// </summary>
    internal static class MuckPackOffhandRuntime
    {
        /// <summary>
        /// Root of the local offhand visual, parented to the main camera; RebuildVisual destroys
        /// and recreates it, and it stays null when there is no item or no camera.
        /// </summary>
        private static GameObject holder;
        private static InventoryItem currentItem;
        /// <summary>
        /// Id of the item last seen in the left-hand slot, with -1 meaning empty or stowed;
        /// comparing against it is how UpdateFromInventory detects a change.
        /// </summary>
        private static int lastItemId = -1;
        /// <summary>
        /// Shield item id the block hint was last started for, so the hint times in only once per
        /// equip of that shield.
        /// </summary>
        private static int lastShieldHintItemId = -1;
        private static float shieldHintVisibleUntil;
        /// <summary>
        /// Unscaled time at which right click was last pressed with a shield; starting at negative
        /// infinity means no parry window exists before the first press.
        /// </summary>
        private static float blockPressedAt = float.NegativeInfinity;
        /// <summary>
        /// Frame of the last hold drain, so stamina drains at most once per frame even if
        /// UpdateBlockingAndHint runs twice in one frame through UpdateFromInventory and
        /// RefreshOffhandVisual.
        /// </summary>
        private static int lastStaminaDrainFrame = -1;
        /// <summary>
        /// Previous frame's block input, used to detect the press edge that opens the parry window.
        /// </summary>
        private static bool blockWasHeld;
        /// <summary>
        /// True from a block press until release, a parry, or stamina running out; only the first
        /// qualifying hit per press can be a parry.
        /// </summary>
        private static bool parryAvailable;
        /// <summary>
        /// Renderer of the local shield mesh, handed to the feedback runtime; null when no shield
        /// mesh was built.
        /// </summary>
        private static MeshRenderer heldShieldRenderer;
        private static bool diagnosticsEnabled;
        private static Action<string> diagnosticLogger;
        /// <summary>
        /// Remote offhand roots by player id; at most one per player, because
        /// ApplyRemoteOffhandVisual always destroys the old one first.
        /// </summary>
        private static readonly Dictionary<int, GameObject> RemoteVisuals = new Dictionary<int, GameObject>();
        /// <summary>
        /// Subset of RemoteVisuals keys whose item is a shield; it gates the blocking pose and
        /// impact playback so they never touch torch or dagger holders.
        /// </summary>
        private static readonly HashSet<int> RemoteShieldPlayers = new HashSet<int>();

        /// <summary>
        /// Receives the new left-hand item id, or -1 when the slot became empty or stowed, only
        /// when the id changes.
        /// </summary>
        public static Action<int> NetworkOffhandChanged { get; set; }
        public static bool IsBlocking { get; private set; }
        /// <summary>
        /// Combines whether the left-hand slot is filled with the hotbar item's type (null when
        /// there is no hotbar item) and lets MuckPackOffhandPolicy decide whether the offhand is
        /// put away.
        /// </summary>
        public static bool IsOffhandStowed => MuckPackOffhandPolicy.ShouldStowOffhand(
                InventoryUI.Instance != null &&
                InventoryUI.Instance.leftHand != null &&
                InventoryUI.Instance.leftHand.currentItem != null,
                Hotbar.Instance != null && Hotbar.Instance.currentItem != null
                    ? new InventoryItem.ItemType?(Hotbar.Instance.currentItem.type)
                    : null);

        /// <summary>
        /// Stores the switch and sink used by LogShieldDiagnostic; passing a null logger silences
        /// output even when enabled.
        /// </summary>
        public static void ConfigureDiagnostics(bool enabled, Action<string> logger)
        {
            diagnosticsEnabled = enabled;
            diagnosticLogger = logger;
        }

        /// <summary>
        /// Prefixes messages with "[Shield]" and does nothing while diagnostics are off or no
        /// logger is set.
        /// </summary>
        internal static void LogShieldDiagnostic(string message)
        {
            if (diagnosticsEnabled)
                diagnosticLogger?.Invoke("[Shield] " + message);
        }
        /// <summary>
        /// Name used as the shield identity for block, stamina and drain costs; null whenever the
        /// offhand is stowed, empty, not a shield, or the shield ability is locked.
        /// </summary>
        public static string CurrentShieldName
        {
            get
            {
                if (IsOffhandStowed || currentItem == null
                    || !MuckPackOffhandPolicy.IsShield(currentItem.name, currentItem.type)
                    || !MuckPackAbilityRuntime.ShieldUnlocked)
                {
                    return null;
                }

                return currentItem.name;
            }
        }

        /// <summary>
        /// Order matters: the visual is rebuilt before UpdateBlockingAndHint so ApplyHeldVisualPose
        /// poses the new holder, and the presentation refresh comes last so it sees the updated
        /// IsBlocking. For example, going from an empty slot (-1) to item 12 rebuilds, raises
        /// NetworkOffhandChanged(12), updates blocking, then refreshes; a later call still seeing
        /// 12 only updates blocking.
        /// </summary>
        public static void UpdateFromInventory()
        {
            var item = GetCurrentOffhandItem();
            var itemId = item != null ? item.id : -1;
            var changed = itemId != lastItemId;
            if (changed)
            {
                currentItem = item;
                lastItemId = itemId;
                RebuildVisual();
                NetworkOffhandChanged?.Invoke(itemId);
            }
            UpdateBlockingAndHint();
            if (changed)
                MuckPackPlayerPresentationRuntime.ForceLocalRefresh();
        }

        /// <summary>
        /// Unlike UpdateFromInventory, rebuilds even when the id is unchanged, and raises neither
        /// the network event nor the presentation refresh.
        /// </summary>
        public static void RefreshOffhandVisual()
        {
            var item = GetCurrentOffhandItem();
            currentItem = item;
            lastItemId = item != null ? item.id : -1;
            RebuildVisual();
            UpdateBlockingAndHint();
        }

        /// <summary>
        /// Blocking alone is not enough; CurrentShieldName also rechecks stow state, shield type
        /// and the unlock.
        /// </summary>
        public static bool CanBlockCombatDamage()
        {
            return IsBlocking && !string.IsNullOrEmpty(CurrentShieldName);
        }

        /// <summary>
        /// Reads the live slot rather than the cached currentItem, so it reflects inventory changes
        /// made since the last update.
        /// </summary>
        public static bool HasShieldEquippedForBowBlock()
        {
            var item = GetCurrentOffhandItem();
            return item != null && MuckPackOffhandPolicy.ShouldSuppressBowUse(item.name, item.type, MuckPackAbilityRuntime.ShieldUnlocked);
        }
        /// <summary>
        /// Destroys local and remote visuals, then resets the session fields; the hint canvas in
        /// ShieldBlockHint, the diagnostics settings and NetworkOffhandChanged are left as they
        /// are.
        /// </summary>
        public static void CleanupSession()
        {
            if (holder != null)
                UnityEngine.Object.Destroy(holder);
            foreach (var visual in RemoteVisuals.Values)
            {
                if (visual != null)
                    UnityEngine.Object.Destroy(visual);
            }

            holder = null;
            currentItem = null;
            lastItemId = -1;
            lastShieldHintItemId = -1;
            shieldHintVisibleUntil = 0f;
            IsBlocking = false;
            blockWasHeld = false;
            parryAvailable = false;
            blockPressedAt = float.NegativeInfinity;
            lastStaminaDrainFrame = -1;
            RemoteVisuals.Clear();
            RemoteShieldPlayers.Clear();
            heldShieldRenderer = null;
            MuckPackShieldFeedbackRuntime.Cleanup();
        }
        /// <summary>
        /// Resolves a hit against the local block and applies its side effects only when the result
        /// kind is not None; on None it returns false without touching stamina or feedback. Stamina
        /// is clamped at zero, so with 10 stamina and a cost of 15 it ends at 0.
        /// </summary>
        public static bool TryResolveBlockImpact(int incomingDamage, int damageType, out MuckPackShieldImpactResult result)
        {
            // With no PlayerStatus the policy sees zero stamina.
            var heldStamina = PlayerStatus.Instance != null ? PlayerStatus.Instance.stamina : 0f;
            // Unscaled time keeps the parry window the same length when the game's time scale
            // changes.
            var perfect = MuckPackShieldBlockPolicy.IsParryWindowActive(Time.unscaledTime, blockPressedAt, parryAvailable);
            result = MuckPackShieldBlockPolicy.ResolveImpact(incomingDamage, CurrentShieldName, heldStamina,
                MuckPackAbilityRuntime.ShieldUnlocked && CanBlockCombatDamage(), damageType, perfect,
                MuckPackPlayerPresentationRuntime.LocalPeanutButterStacks());
            LogShieldDiagnostic("Impact evaluated: incoming=" + incomingDamage + ", damageType=" + damageType + ", blocking=" + CanBlockCombatDamage() + ", perfectWindow=" + perfect + ", result=" + result.Kind + ".");
            if (result.Kind == MuckPackShieldImpactKind.None)
                return false;
            // A parry uses up the window, so a second hit during the same hold is resolved as a
            // normal block.
            if (result.Kind == MuckPackShieldImpactKind.Parry)
                parryAvailable = false;
            if (PlayerStatus.Instance != null)
                PlayerStatus.Instance.stamina = Mathf.Max(0f, PlayerStatus.Instance.stamina - result.StaminaCost);
            MuckPackShieldFeedbackRuntime.Play(result, heldShieldRenderer);
            LogShieldDiagnostic("Impact resolved: prevented=" + result.PreventedDamage + ", final=" + result.FinalDamage + ", staminaCost=" + result.StaminaCost.ToString("0.00") + ".");
            MuckPackPlayerPresentationRuntime.ReportLocalShieldImpact(result.Kind);
            return true;
        }

        /// <summary>
        /// Applies a result decided elsewhere with the same stamina, parry and feedback effects as
        /// a local resolve, but without reporting the impact to the presentation runtime; null or
        /// None results are ignored.
        /// </summary>
        public static void ApplyAuthoritativeShieldImpact(MuckPackShieldImpactResult result)
        {
            if (result == null || result.Kind == MuckPackShieldImpactKind.None)
                return;
            if (result.Kind == MuckPackShieldImpactKind.Parry)
                parryAvailable = false;
            if (PlayerStatus.Instance != null)
                PlayerStatus.Instance.stamina = Mathf.Max(0f, PlayerStatus.Instance.stamina - result.StaminaCost);
            MuckPackShieldFeedbackRuntime.Play(result, heldShieldRenderer);
            LogShieldDiagnostic("Authoritative impact confirmed: incoming=" + result.IncomingDamage + ", final=" + result.FinalDamage + ", kind=" + result.Kind + ".");
        }

        /// <summary>
        /// Charges only the per-hit cost for positive damage, with no feedback or parry handling.
        /// </summary>
        public static void ConsumeBlockStamina(int incomingDamage)
        {
            if (PlayerStatus.Instance == null || incomingDamage <= 0)
                return;
            PlayerStatus.Instance.stamina = Mathf.Max(0f, PlayerStatus.Instance.stamina -
                MuckPackShieldBlockPolicy.GetHitStaminaCost(incomingDamage, CurrentShieldName, MuckPackPlayerPresentationRuntime.LocalPeanutButterStacks()));
        }

        /// <summary>
        /// Runs once per update: works out whether a shield is really equipped, handles the hint
        /// timer, turns right click into the block state with a parry window on its press edge,
        /// drains stamina, poses the visual and shows or hides the hint.
        /// </summary>
        private static void UpdateBlockingAndHint()
        {
            var wasBlocking = IsBlocking;
            var shieldEquipped = !IsOffhandStowed && currentItem != null
                && MuckPackAbilityRuntime.ShieldUnlocked
                && MuckPackOffhandPolicy.IsShield(currentItem.name, currentItem.type);
            var shieldItemId = shieldEquipped && currentItem != null ? currentItem.id : -1;
            // The non-negative check stops the -1 "no shield" id from ever counting as already
            // shown.
            var hintAlreadyShown = lastShieldHintItemId == shieldItemId && shieldItemId >= 0;
            // Resetting on unequip makes the hint appear again if the same shield is later
            // re-equipped.
            if (!shieldEquipped)
            {
                lastShieldHintItemId = -1;
                shieldHintVisibleUntil = 0f;
            }
            else if (!hintAlreadyShown)
            {
                shieldHintVisibleUntil = MuckPackShieldHintPolicy.GetVisibleUntilOnEquip(false, true, Time.time);
                lastShieldHintItemId = shieldItemId;
            }
            var otherMenuOpen = OtherInput.Instance != null && OtherInput.Instance.IsAnyMenuOpen();
            // Right click counts only with a shield equipped and no menu open, so opening a menu
            // also ends the hold and closes the parry window.
            var blockHeld = shieldEquipped && !otherMenuOpen && Input.GetKey(InputManager.rightClick);
            // Press edge: the window opens only on the first frame the input is held, not on every
            // held frame.
            if (blockHeld && !blockWasHeld)
            {
                blockPressedAt = Time.unscaledTime;
                parryAvailable = true;
                LogShieldDiagnostic("Block input started; Perfect Block window opened.");
            }
            else if (!blockHeld)
                parryAvailable = false;
            // Recorded before the stamina check, so a hold that outlasts stamina stays "held" and
            // will not open a new parry window when stamina returns.
            blockWasHeld = blockHeld;
            // Input can be held while stamina is zero; blocking then stays off until stamina is
            // above zero again.
            IsBlocking = shieldEquipped
                && PlayerStatus.Instance != null
                && PlayerStatus.Instance.stamina > 0f
                && !otherMenuOpen
                && blockHeld;
            // The presentation runtime is refreshed only on transitions, not every frame.
            if (IsBlocking != wasBlocking)
            {
                LogShieldDiagnostic("Block state changed to " + IsBlocking + ".");
                MuckPackPlayerPresentationRuntime.ForceLocalRefresh();
            }
            // Hold drain is a per-second rate times deltaTime; at 5 per second and a deltaTime of
            // 0.02 that takes 0.1 stamina this frame.
            if (IsBlocking && lastStaminaDrainFrame != Time.frameCount)
            {
                lastStaminaDrainFrame = Time.frameCount;
                PlayerStatus.Instance.stamina = Mathf.Max(0f,
                    PlayerStatus.Instance.stamina - MuckPackShieldBlockPolicy.GetHoldStaminaDrainPerSecond(CurrentShieldName, MuckPackPlayerPresentationRuntime.LocalPeanutButterStacks()) * Time.deltaTime);
                // Running dry drops the block and the parry window at once; because blockWasHeld
                // stays true, a continued hold resumes blocking without a fresh parry window once
                // stamina is above zero.
                if (PlayerStatus.Instance.stamina <= 0f)
                {
                    IsBlocking = false;
                    parryAvailable = false;
                    MuckPackPlayerPresentationRuntime.ForceLocalRefresh();
                }
            }

            // Posed after IsBlocking is final for this frame, so the shield moves toward the
            // matching pose.
            ApplyHeldVisualPose();

            var showHint = MuckPackShieldHintPolicy.ShouldShowHint(shieldEquipped, otherMenuOpen,
                GameManager.state == GameManager.GameState.Game, Time.time, shieldHintVisibleUntil);
            ShieldBlockHint.SetVisible(showHint);
        }
        /// <summary>
        /// Lazily built overlay text shared by all sessions; DontDestroyOnLoad keeps it across
        /// scene loads, and it is created on first SetVisible.
        /// </summary>
        private static class ShieldBlockHint
        {
            private static Canvas canvas;
            private static TMPro.TextMeshProUGUI text;

            public static void SetVisible(bool visible)
            {
                // Creating before applying means the first call builds the canvas and then sets
                // its visibility.
                EnsureCreated();
                if (canvas != null)
                    canvas.enabled = visible;
            }

            private static void EnsureCreated()
            {
                // Unity's overloaded null check also treats a destroyed canvas as null, so it
                // would be rebuilt.
                if (canvas != null)
                    return;
                var holder = new GameObject("MuckExpansionPack Shield Hint");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                canvas = holder.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Drawn above overlay canvases with a lower sorting order.
                canvas.sortingOrder = 180;
                // Turns off raycasts and interaction so the hint never takes clicks meant for the
                // game UI.
                var group = holder.AddComponent<CanvasGroup>();
                group.blocksRaycasts = false;
                group.interactable = false;

                var textObject = new GameObject("Text");
                textObject.transform.SetParent(holder.transform, false);
                text = textObject.AddComponent<TMPro.TextMeshProUGUI>();
                text.text = "Right click to block";
                text.fontSize = 20f;
                text.fontStyle = TMPro.FontStyles.Bold;
                text.alignment = TMPro.TextAlignmentOptions.Center;
                text.color = new Color(1f, 1f, 1f, 0.82f);
                text.raycastTarget = false;

                var rect = text.rectTransform;
                // Anchored at the bottom centre of the screen, 152 units up, in a 320 by 34 box.
                rect.anchorMin = new Vector2(0.5f, 0f);
                rect.anchorMax = new Vector2(0.5f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = new Vector2(0f, 152f);
                rect.sizeDelta = new Vector2(320f, 34f);
                // Starts hidden; only SetVisible shows it.
                canvas.enabled = false;
            }
        }

        /// <summary>
        /// Tears down the previous visual and feedback before building one for currentItem; it
        /// bails out with holder null when there is no item or no camera.
        /// </summary>
        private static void RebuildVisual()
        {
            MuckPackShieldFeedbackRuntime.Cleanup();
            heldShieldRenderer = null;

            if (holder != null)
            {
                // Destroy is deferred to the end of the frame, so deactivating first hides the old
                // visual right away.
                holder.SetActive(false);
                UnityEngine.Object.Destroy(holder);
                holder = null;
            }

            if (currentItem == null)
                return;

            var mainCamera = ResolveMainCamera();
            if (mainCamera == null)
                return;

            holder = new GameObject("MuckExpansionPack Offhand Visual");
            holder.transform.SetParent(mainCamera.transform, false);
            // Torches and unlocked shields get their held pose here; other items keep the holder
            // at the camera's origin.
            if (MuckPackOffhandPolicy.IsDarkTorch(currentItem.name))
            {
                var playerId = LocalClient.instance != null ? LocalClient.instance.myId : 0;
                ConfigureDarkTorch(holder.transform, playerId);
            }
            else if (MuckPackAbilityRuntime.ShieldUnlocked && MuckPackOffhandPolicy.IsShield(currentItem.name, currentItem.type))
            {
                ConfigureShield(holder.transform);
            }

            // Daggers skip the mesh setup below; the dagger controller receives the item and the
            // early return keeps a mesh from being added to the holder.
            if (MuckPackOffhandPolicy.IsDagger(currentItem.name, currentItem.type, currentItem.tag))
            {
                var controller = holder.AddComponent<MuckPackDaggerController>();
                controller.Configure(currentItem, true);
                return;
            }


            // Items without their own mesh or material fall back to the first ones found in their
            // prefab.
            var mesh = currentItem.mesh != null ? currentItem.mesh : ResolvePrefabMesh(currentItem.prefab);
            var material = currentItem.material != null ? currentItem.material : ResolvePrefabMaterial(currentItem.prefab);
            if (mesh != null)
            {
                var visual = holder;
                // For the torch, the flame and accent-light children created by ConfigureDarkTorch
                // are moved under a new child that carries the authored pose. The mesh then shares
                // that pose with its effects while the holder keeps the held position. The warm
                // Light component stays on the holder itself.
                var torchIdle = MuckPackOffhandPolicy.IsDarkTorch(currentItem.name);
                if (torchIdle)
                {
                    var copiedChildren = holder.GetComponentsInChildren<Transform>(true)
                        .Where(t => t.parent == holder.transform).ToArray();
                    visual = new GameObject("Authored Torch Model");
                    visual.layer = holder.layer;
                    visual.transform.SetParent(holder.transform, false);
                    foreach (var child in copiedChildren)
                        child.SetParent(visual.transform, false);
                    MuckPackAuthoredPose.FirstPerson(currentItem.name).SetLocal(visual.transform);
                }
                visual.AddComponent<MeshFilter>().sharedMesh = mesh;
                var meshRenderer = visual.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = material;
                // Only set when a mesh was found, so feedback gets no renderer for a shield with
                // no mesh.
                if (MuckPackOffhandPolicy.IsShield(currentItem.name, currentItem.type))
                    heldShieldRenderer = meshRenderer;
            }
        }

        /// <summary>
        /// Places the holder, shrinks it to 0.85 scale, then adds the flame and lights as children
        /// and components of that root.
        /// </summary>
        private static void ConfigureDarkTorch(Transform root, int playerId)
        {
            root.localPosition = MuckPackOffhandPolicy.GetDarkTorchHeldPosition();
            root.localRotation = Quaternion.Euler(MuckPackOffhandPolicy.GetDarkTorchHeldRotation());
            root.localScale = Vector3.one * 0.85f;
            CopyTorchParticles(root, currentItem != null ? currentItem.prefab : null);
            AddIntentionalTorchLights(root.gameObject, playerId);
        }

        /// <summary>
        /// Builds a dagger mesh child using the item's own offsets; only the local path adds a
        /// dagger controller, and the remote caller passes false.
        /// </summary>
        private static void AddDaggerModel(GameObject root, InventoryItem item, bool local)
        {
            var visual = new GameObject("Left Hand Dagger");
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = item.positionOffset;
            visual.transform.localRotation = Quaternion.Euler(item.rotationOffset);
            visual.transform.localScale = Vector3.one * item.scale;
            // Falls back to the prefab mesh and material, as RebuildVisual does.
            visual.AddComponent<MeshFilter>().sharedMesh = item.mesh != null ? item.mesh : ResolvePrefabMesh(item.prefab);
            visual.AddComponent<MeshRenderer>().sharedMaterial = item.material != null ? item.material : ResolvePrefabMaterial(item.prefab);
            if (local && UseInventory.Instance != null && UseInventory.Instance.meshRenderer != null)
            {
                visual.layer = UseInventory.Instance.meshRenderer.gameObject.layer;
            }

            if (local)
                root.AddComponent<MuckPackDaggerController>().Configure(item, true);
        }

        /// <summary>
        /// Requires the dual-wield ability as well as a dagger in the live left-hand slot.
        /// </summary>
        public static bool HasDaggerEquipped()
        {
            var item = GetCurrentOffhandItem();
            return MuckPackAbilityRuntime.DualWieldUnlocked && item != null && MuckPackOffhandPolicy.IsDagger(item.name, item.type, item.tag);
        }
        /// <summary>
        /// Does nothing when the player has no remote visual or the visual has no remote dagger
        /// controller, which is the case for torches and shields.
        /// </summary>
        public static void PlayRemoteDaggerSwing(int playerId, bool left, float duration)
        {

            if (!RemoteVisuals.TryGetValue(playerId, out var holder) || holder == null)
                return;
            var controller = holder.GetComponent<MuckPackRemoteDaggerController>();
            if (controller != null)
                controller.PlaySwing(left, duration);
        }

        /// <summary>
        /// Only the idle pose is set here; ApplyHeldVisualPose then blends between idle and block
        /// poses.
        /// </summary>
        private static void ConfigureShield(Transform root)
        {
            root.localPosition = MuckPackOffhandPolicy.GetShieldIdlePosition();
            root.localRotation = Quaternion.Euler(MuckPackOffhandPolicy.GetShieldIdleRotation());
            root.localScale = Vector3.one * MuckPackOffhandPolicy.GetShieldHeldScale();
        }

        /// <summary>
        /// Torches snap to their held pose each update, while shields ease toward the block or idle
        /// pose plus recoil. The blend is clamped deltaTime times 14: at 60 fps (about 0.0167 s) it
        /// covers about 23% of the remaining gap per frame, and a frame longer than about 0.071 s
        /// snaps fully.
        /// </summary>
        private static void ApplyHeldVisualPose()
        {
            if (holder == null || currentItem == null)
                return;
            if (MuckPackOffhandPolicy.IsDarkTorch(currentItem.name))
            {
                holder.transform.localPosition = MuckPackOffhandPolicy.GetDarkTorchHeldPosition();
                holder.transform.localRotation = Quaternion.Euler(MuckPackOffhandPolicy.GetDarkTorchHeldRotation());
                return;
            }
            if (!MuckPackAbilityRuntime.ShieldUnlocked || !MuckPackOffhandPolicy.IsShield(currentItem.name, currentItem.type))
                return;

            var targetPosition = IsBlocking
                ? MuckPackOffhandPolicy.GetShieldBlockPosition()
                : MuckPackOffhandPolicy.GetShieldIdlePosition();
            var targetRotation = Quaternion.Euler(IsBlocking
                ? MuckPackOffhandPolicy.GetShieldBlockRotation()
                : MuckPackOffhandPolicy.GetShieldIdleRotation());
            // Tick runs before the recoil offset and rotation are read, so this frame's values are
            // used.
            MuckPackShieldFeedbackRuntime.Tick(heldShieldRenderer);
            targetPosition += MuckPackShieldFeedbackRuntime.GetRecoilOffset();
            targetRotation = targetRotation * Quaternion.Euler(MuckPackShieldFeedbackRuntime.GetRecoilRotation());
            var blend = Mathf.Clamp01(Time.deltaTime * 14f);
            holder.transform.localPosition = Vector3.Lerp(holder.transform.localPosition, targetPosition, blend);
            holder.transform.localRotation = Quaternion.Slerp(holder.transform.localRotation, targetRotation, blend);
        }

        /// <summary>
        /// Copies only the first particle system in the prefab, including inactive ones, and turns
        /// off its colliders and lights so the held torch cannot collide and its lighting comes
        /// only from AddIntentionalTorchLights.
        /// </summary>
        private static void CopyTorchParticles(Transform root, GameObject prefab)
        {
            if (prefab == null)
                return;
            var source = prefab.GetComponentInChildren<ParticleSystem>(true);
            if (source == null)
                return;

            var instance = UnityEngine.Object.Instantiate(source.gameObject, root);
            instance.name = "Dark Torch Held Flame";
            // Places the flame 0.48 up the torch at 0.45 scale.
            instance.transform.localPosition = Vector3.up * 0.48f;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one * 0.45f;
            foreach (var collider in instance.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (var light in instance.GetComponentsInChildren<Light>(true))
                light.enabled = false;
        }

        /// <summary>
        /// Adds a warm pixel-lit point light with a 27 range on the target itself and a weaker,
        /// shorter-range accent light on a child 0.38 up; neither casts shadows.
        /// </summary>
        private static void AddIntentionalTorchLights(GameObject target, int playerId)
        {
            var anchor = target.AddComponent<Light>();
            anchor.type = LightType.Point;
            anchor.color = new Color(1f, 0.55f, 0.22f, 1f);
            anchor.range = 27f;
            anchor.intensity = 4.5f;
            anchor.shadows = LightShadows.None;
            anchor.renderMode = LightRenderMode.ForcePixel;

            var accentObject = new GameObject("Dark Torch Player Accent");
            accentObject.transform.SetParent(target.transform, false);
            accentObject.transform.localPosition = Vector3.up * 0.38f;
            var accent = accentObject.AddComponent<Light>();
            accent.type = LightType.Point;
            // The accent colour comes from MuckPackTorchAccentPolicy, given the world seed and the
            // player id.
            accent.color = MuckPackTorchAccentPolicy.GetAccentColor(GameManager.GetSeed(), playerId);
            accent.range = 13.5f;
            accent.intensity = 1.35f;
            accent.shadows = LightShadows.None;
        }

        /// <summary>
        /// Prefers the camera held by MoveCamera and falls back to Camera.main; the result may
        /// still be null.
        /// </summary>
        private static Camera ResolveMainCamera()
        {
            if (MoveCamera.Instance != null && MoveCamera.Instance.mainCam != null)
                return MoveCamera.Instance.mainCam;
            return Camera.main;
        }

        /// <summary>
        /// Searches inactive children too, returning null for a null prefab or when no filter
        /// exists.
        /// </summary>
        private static Mesh ResolvePrefabMesh(GameObject prefab)
        {
            var filter = prefab != null ? prefab.GetComponentInChildren<MeshFilter>(true) : null;
            return filter != null ? filter.sharedMesh : null;
        }

        private static Material ResolvePrefabMaterial(GameObject prefab)
        {
            var renderer = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
            return renderer != null ? renderer.sharedMaterial : null;
        }

        /// <summary>
        /// Always removes the player's current remote visual first, so an itemId of -1 or an
        /// unknown item just clears it. The local player, missing managers, unknown players or
        /// items, and items that are not torches, shields or daggers get no new visual.
        /// </summary>
        public static void ApplyRemoteOffhandVisual(int playerId, int itemId)
        {
            if (RemoteVisuals.TryGetValue(playerId, out var existing) && existing != null)
            {
                // Deactivated before the deferred Destroy so it disappears this frame.
                existing.SetActive(false);
                UnityEngine.Object.Destroy(existing);
            }
            RemoteVisuals.Remove(playerId);
            RemoteShieldPlayers.Remove(playerId);

            if (LocalClient.instance != null && playerId == LocalClient.instance.myId)
                return;
            if (itemId < 0 || ItemManager.Instance == null || GameManager.players == null)
                return;
            if (!GameManager.players.TryGetValue(playerId, out var player) || player == null)
                return;
            if (!ItemManager.Instance.allItems.TryGetValue(itemId, out var item) || item == null)
                return;

            var dagger = MuckPackOffhandPolicy.IsDagger(item.name, item.type, item.tag);
            if (!MuckPackOffhandPolicy.IsDarkTorch(item.name) && !MuckPackOffhandPolicy.IsShield(item.name, item.type) && !dagger)
                return;

            var rig = MuckPackRemoteRig.GetPlayer(player);
            var leftHand = MuckPackRemoteRig.Bone(rig, HumanBodyBones.LeftHand);
            // Entries were already removed above, so a missing bone leaves the player with no
            // offhand until the next apply.
            if (leftHand == null)
            {
                MuckPackRuntime.LogInfo("Remote offhand deferred: no left-hand bone for player " + playerId + ".");
                return;
            }

            var parentTransform = leftHand;
            var holder = new GameObject("MuckExpansionPack Remote Offhand " + playerId);
            holder.transform.SetParent(parentTransform, false);
            // Daggers are registered in RemoteVisuals but not in RemoteShieldPlayers, so shield
            // pose and impact calls skip them.
            if (dagger)
            {
                holder.transform.localPosition = leftHand != null ? Vector3.zero : new Vector3(-0.5f, 0.8f, 0f);
                holder.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                AddDaggerModel(holder, item, false);
                holder.AddComponent<MuckPackRemoteDaggerController>().Configure(player);
                RemoteVisuals[playerId] = holder;
                return;
            }

            var shield = MuckPackOffhandPolicy.IsShield(item.name, item.type);
            holder.transform.localPosition = shield
                ? MuckPackOffhandPolicy.GetRemoteShieldPosition(false)
                : MuckPackOffhandPolicy.GetRemoteDarkTorchPosition();
            holder.transform.localRotation = Quaternion.Euler(shield
                ? MuckPackOffhandPolicy.GetRemoteShieldRotation(false)
                : MuckPackOffhandPolicy.GetRemoteDarkTorchRotation());
            // Passes the hand bone's world scale to MuckPackRemoteGripPolicy so it can set the
            // holder's local scale relative to the rig.
            holder.transform.localScale = MuckPackRemoteGripPolicy.LocalScale(shield
                ? MuckPackOffhandPolicy.GetRemoteShieldScale()
                : MuckPackOffhandPolicy.GetRemoteDarkTorchScale(),
                leftHand.lossyScale);

            // The grip carries the authored model pose; shields get one more child so the mesh and
            // its feedback controller sit under the grip.
            var grip = new GameObject("Authored Model Grip");
            grip.transform.SetParent(holder.transform, false);
            (shield ? MuckPackAuthoredPose.RemoteShield : MuckPackAuthoredPose.RemoteTorch).SetLocal(grip.transform);
            var modelRoot = grip;
            if (shield)
            {
                modelRoot = new GameObject("Shield Model");
                modelRoot.transform.SetParent(grip.transform, false);
            }
            var mesh = item.mesh != null ? item.mesh : ResolvePrefabMesh(item.prefab);
            var material = item.material != null ? item.material : ResolvePrefabMaterial(item.prefab);
            if (mesh != null)
            {
                modelRoot.AddComponent<MeshFilter>().sharedMesh = mesh;
                var meshRenderer = modelRoot.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = material;
                if (shield)
                    modelRoot.AddComponent<MuckPackRemoteShieldFeedbackController>().Configure(meshRenderer);
            }

            // Registered even when no mesh was found, so a shield player still gets the arm
            // controller and the shield set entry.
            RemoteVisuals[playerId] = holder;
            if (shield)
            {
                RemoteShieldPlayers.Add(playerId);
                holder.AddComponent<MuckPackRemoteShieldArmController>().Configure(player);
            }
        }

        /// <summary>
        /// Finds the first item whose canonical key matches, ignoring case; no match passes -1 and
        /// clears the player's visual. Torches found this way also get flame particles and lights
        /// on their grip, which the id-based call does not add.
        /// </summary>
        public static void ApplyRemoteOffhandVisualByKey(int playerId, string canonicalKey)
        {
            var item = ItemManager.Instance != null && ItemManager.Instance.allItems != null
                ? ItemManager.Instance.allItems.Values.FirstOrDefault(candidate =>
                    candidate != null && string.Equals(MuckPackItemCatalog.GetCanonicalKey(candidate.name),
                        canonicalKey, StringComparison.OrdinalIgnoreCase))
                : null;
            ApplyRemoteOffhandVisual(playerId, item != null ? item.id : -1);
            if (item == null || !MuckPackOffhandPolicy.IsDarkTorch(item.name)
                || !RemoteVisuals.TryGetValue(playerId, out var visual) || visual == null)
                return;
            var grip = visual.transform.Find("Authored Model Grip");
            if (grip == null)
                return;
            CopyTorchParticles(grip, item.prefab);
            AddIntentionalTorchLights(grip.gameObject, playerId);
        }

        /// <summary>
        /// Ignored unless the player's current remote visual is a shield; a null arm controller is
        /// skipped.
        /// </summary>
        public static void ApplyRemoteShieldBlockingPose(int playerId, bool blocking)
        {
            if (!RemoteShieldPlayers.Contains(playerId) || !RemoteVisuals.TryGetValue(playerId, out var visual)
                || visual == null)
            {
                return;
            }

            visual.GetComponent<MuckPackRemoteShieldArmController>()?.SetBlocking(blocking);
        }

        /// <summary>
        /// Looks in inactive children too, because the feedback controller sits on the shield model
        /// under the grip.
        /// </summary>
        public static void PlayRemoteShieldImpact(int playerId, MuckPackShieldImpactKind kind)
        {
            if (!RemoteShieldPlayers.Contains(playerId) || !RemoteVisuals.TryGetValue(playerId, out var visual)
                || visual == null)
            {
                return;
            }

            var feedback = visual.GetComponentInChildren<MuckPackRemoteShieldFeedbackController>(true);
            if (feedback != null)
                feedback.Play(kind);
        }

        private static InventoryItem GetCurrentOffhandItem()
        {
            return GetActiveOffhandItem();
        }

        /// <summary>
        /// Returns null while stowed or without the inventory UI, so callers treat a stowed offhand
        /// the same as an empty slot.
        /// </summary>
        internal static InventoryItem GetActiveOffhandItem()
        {
            if (IsOffhandStowed || InventoryUI.Instance == null || InventoryUI.Instance.leftHand == null)
                return null;

            return InventoryUI.Instance.leftHand.currentItem;
        }
    }
}
