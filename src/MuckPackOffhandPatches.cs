/*
 * Adds an offhand slot to the game through Harmony patches on inventory, camera, movement, weapon
 * use, hitboxes and damage. It covers left-hand cell compatibility and artwork, shield blocking
 * that scales movement speed and pauses stamina gain, and local damage mitigation. It also sets
 * remote weapon and first-person poses, and routes use and hits through the local dagger
 * controller when one exists. Offhand state is refreshed after camera LateUpdate and hotbar
 * updates. On the server, a mitigated hit is held per player between Player.Damage and the
 * HitPlayer send.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MuckExpansionPack
{
    [HarmonyPatch]
    internal static class MuckPackOffhandPatches
    {
        /// <summary>
        /// Found by name among loaded textures and kept once found. While it is missing, the search
        /// repeats on every left-hand cell update.
        /// </summary>
        private static Texture2D inventorySlotFrame;

        [HarmonyPatch(typeof(InventoryCell), nameof(InventoryCell.IsItemCompatibleWithCell))]
        [HarmonyPostfix]
        private static void InventoryCellIsItemCompatibleWithCellPostfix(InventoryCell __instance, InventoryItem item, ref bool __result)
        {
            // Only the left-hand cell is affected, and its native answer is replaced outright, so
            // the offhand policy alone decides what it accepts.
            if (__instance == null || item == null || InventoryUI.Instance == null || __instance != InventoryUI.Instance.leftHand)
            {
                return;
            }

            __result = MuckPackOffhandPolicy.CanEquipInOffhand(
                item.name,
                item.type,
                item.tag,
                MuckPackAbilityRuntime.ShieldUnlocked,
                MuckPackAbilityRuntime.DualWieldUnlocked);
        }

        [HarmonyPatch(typeof(InventoryCell), nameof(InventoryCell.UpdateCell))]
        [HarmonyPostfix]
        private static void InventoryCellUpdateCellPostfix(InventoryCell __instance)
        {
            if (__instance == null || InventoryUI.Instance == null || __instance != InventoryUI.Instance.leftHand)
            {
                return;
            }

            RawImage itemImage = __instance.GetComponent<RawImage>();
            if (inventorySlotFrame == null)
            {
                Texture2D[] textures = Resources.FindObjectsOfTypeAll<Texture2D>();
                foreach (Texture2D texture in textures)
                {
                    if (texture.name == "InventorySlot")
                    {
                        inventorySlotFrame = texture;
                        break;
                    }
                }
            }

            // If the frame or the icon is missing the cell is left unchanged, but the offhand
            // visual is still refreshed below.
            if (itemImage != null && inventorySlotFrame != null)
            {
                Sprite icon = MuckPackCustomIconPatches.LoadSprite(
                    "offhand_icon.png",
                    "Offhand Slot");
                if (icon != null)
                {
                    itemImage.texture = inventorySlotFrame;
                    itemImage.color = Color.white;

                    // The artwork is a passive sibling placed at the native
                    // icon's position and shown only while the slot is empty.
                    Transform artwork = __instance.transform.Find("KUCK Offhand Slot Artwork");
                    RawImage artworkImage = artwork != null ? artwork.GetComponent<RawImage>() : null;
                    // The artwork child is created once and found by name afterwards. Zero offsets
                    // on 0–1 anchors stretch it over the whole cell. With raycastTarget off,
                    // pointer events are not captured by the artwork.
                    if (artworkImage == null)
                    {
                        GameObject artworkObject = new GameObject(
                            "KUCK Offhand Slot Artwork",
                            typeof(RectTransform));
                        artworkObject.layer = __instance.gameObject.layer;
                        artworkObject.transform.SetParent(__instance.transform, false);

                        RectTransform rectTransform = (RectTransform)artworkObject.transform;
                        rectTransform.anchorMin = Vector2.zero;
                        rectTransform.anchorMax = Vector2.one;
                        rectTransform.offsetMin = Vector2.zero;
                        rectTransform.offsetMax = Vector2.zero;

                        artworkImage = artworkObject.AddComponent<RawImage>();
                        artworkImage.raycastTarget = false;
                        if (__instance.itemImage != null)
                        {
                            // Taking the item image's sibling index pushes that image one place
                            // later, so an equipped item's image draws above the artwork.
                            artworkObject.transform.SetSiblingIndex(
                                __instance.itemImage.transform.GetSiblingIndex());
                        }
                    }

                    artworkImage.texture = icon.texture;
                    artworkImage.color = Color.white;
                    artworkImage.enabled = __instance.currentItem == null;
                }
            }

            MuckPackOffhandRuntime.RefreshOffhandVisual();
        }

        [HarmonyPatch(typeof(MoveCamera), "LateUpdate")]
        [HarmonyPostfix]
        private static void MoveCameraLateUpdatePostfix(MoveCamera __instance)
        {
            // Refreshes offhand state after the camera's LateUpdate, only while the camera is in
            // its player state.
            if (__instance == null || __instance.state != MoveCamera.CameraState.Player)
            {
                return;
            }

            MuckPackOffhandRuntime.UpdateFromInventory();
        }

        [HarmonyPatch(typeof(PlayerMovement), "Movement")]
        [HarmonyPrefix]
        private static void PlayerMovementMovementPrefix(ref float ___maxWalkSpeed, ref float ___maxRunSpeed, out Vector2 __state)
        {
            // The original speeds are saved in __state and scaled only for this Movement call
            // while a block is possible. The postfix restores them, so the multiplier never
            // compounds. For example, walk speed 6 with multiplier 0.5 is 3 during Movement and 6
            // again afterwards.
            __state = new Vector2(___maxWalkSpeed, ___maxRunSpeed);
            if (!MuckPackAbilityRuntime.ShieldUnlocked || !MuckPackOffhandRuntime.CanBlockCombatDamage())
            {
                return;
            }

            float multiplier = MuckPackShieldBlockPolicy.GetMovementSpeedMultiplier(MuckPackOffhandRuntime.CurrentShieldName);
            ___maxWalkSpeed *= multiplier;
            ___maxRunSpeed *= multiplier;
        }

        [HarmonyPatch(typeof(PlayerMovement), "Movement")]
        [HarmonyPostfix]
        private static void PlayerMovementMovementPostfix(ref float ___maxWalkSpeed, ref float ___maxRunSpeed, Vector2 __state)
        {
            ___maxWalkSpeed = __state.x;
            ___maxRunSpeed = __state.y;
        }

        [HarmonyPatch(typeof(UseInventory), "Use")]
        [HarmonyPrefix]
        private static bool UseInventoryUsePrefix(UseInventory __instance)
        {
            // The dagger controller gets first claim; returning false skips the native Use.
            if (MuckPackDaggerController.Local != null && MuckPackDaggerController.Local.HandleUse(__instance)) return false;
            if (__instance == null || Hotbar.Instance == null || Hotbar.Instance.currentItem == null)
            {
                return true;
            }

            // Native Use is skipped only for a bow while a shield is held for bow blocking. Every
            // other item, or no current item, runs it normally.
            if (Hotbar.Instance.currentItem.type != InventoryItem.ItemType.Bow ||
                !MuckPackOffhandRuntime.HasShieldEquippedForBowBlock())
            {
                return true;
            }

            return false;
        }

        [HarmonyPatch(typeof(HitBox), nameof(HitBox.UseHitbox))]
        [HarmonyPrefix]
        private static bool HitBoxUseHitboxPrefix(HitBox __instance)
        {
            // The native hitbox runs unless the local dagger controller declines it.
            return MuckPackDaggerController.Local == null || MuckPackDaggerController.Local.HandleNativeHit(__instance);
        }

        [HarmonyPatch(typeof(Hotbar), "UpdateHotbar")]
        [HarmonyPostfix]
        private static void HotbarUpdateHotbarPostfix()
        {
            MuckPackOffhandRuntime.UpdateFromInventory();
        }


        [HarmonyPatch(typeof(OnlinePlayer), nameof(OnlinePlayer.UpdateWeapon))]
        [HarmonyPostfix]
        private static void OnlinePlayerUpdateWeaponPostfix(OnlinePlayer __instance, int objectID)
        {
            if (__instance == null || __instance.weapon == null) return;
            // An unknown id leaves remoteItem null. An existing pose is then reapplied with every
            // flag false and no name, while a missing pose is not added.
            InventoryItem remoteItem = null;
            if (ItemManager.Instance != null && ItemManager.Instance.allItems != null)
            {
                ItemManager.Instance.allItems.TryGetValue(objectID, out remoteItem);
            }
            MuckPackRemoteWeaponPose pose = __instance.weapon.GetComponent<MuckPackRemoteWeaponPose>();
            bool bolt = remoteItem != null && remoteItem.name == "Captain Bolt";
            bool dagger = remoteItem != null && MuckPackOffhandPolicy.IsDagger(remoteItem.name, remoteItem.type, remoteItem.tag);
            bool magicDagger = remoteItem != null && remoteItem.name == "Charizard's Arch Nemesis";
            bool authoredTool = remoteItem != null && MuckPackAuthoredPose.RemoteTool(remoteItem.name) != null;
            // A pose component is added only for the special item kinds tested above, then reused
            // on later weapon changes.
            if (pose == null && (bolt || dagger || magicDagger || authoredTool)) pose = __instance.weapon.AddComponent<MuckPackRemoteWeaponPose>();
            if (pose != null) pose.Apply(bolt, dagger, magicDagger, remoteItem != null ? remoteItem.name : null);
        }


        [HarmonyPatch(typeof(UseInventory), "SetWeapon")]
        [HarmonyPostfix]
        private static void ApplyAuthoredFirstPersonPose(UseInventory __instance, InventoryItem item)
        {
            if (__instance == null || __instance.renderTransform == null || item == null) return;
            // The dark torch is excluded from authored first-person poses. Other items get one
            // appended only when a pose exists for their name.
            if (item.name == MuckPackOffhandPolicy.DarkTorchName) return;
            var pose = MuckPackAuthoredPose.FirstPerson(item.name); if (pose != null) pose.AppendTo(__instance.renderTransform);
        }

        [HarmonyPatch(typeof(PlayerStatus), "DealDamage")]
        [HarmonyPrefix]
        private static void PlayerStatusDealDamagePrefix(ref int damage, int damageType, bool ignoreProtection)
        {
            // Protection-ignoring damage bypasses blocking. Otherwise the amount is replaced by
            // the mitigated value whenever a block resolves.
            if (ignoreProtection) return;
            MuckPackShieldImpactResult impact;
            if (MuckPackOffhandRuntime.TryResolveBlockImpact(damage, damageType, out impact)) damage = impact.FinalDamage;
        }

        [HarmonyPatch(typeof(PlayerStatus), "Damage")]
        [HarmonyPrefix]
        private static void PlayerStatusDamagePrefix(ref int newHp, int damageType, bool ignoreProtection)
        {
            if (ignoreProtection || PlayerStatus.Instance == null) return;
            // This method receives a target value, not a damage amount, so the damage is rebuilt
            // from hp plus shield. For example, hp 80 and shield 20 with newHp 70 gives damage 30;
            // a block resolving to 10 makes newHp 90. Non-positive differences pass unchanged.
            int current = Mathf.RoundToInt(PlayerStatus.Instance.hp + PlayerStatus.Instance.shield);
            int damage = current - newHp;
            if (damage <= 0) return;
            MuckPackShieldImpactResult impact;
            if (MuckPackOffhandRuntime.TryResolveBlockImpact(damage, damageType, out impact)) newHp = current - impact.FinalDamage;
        }

        // Party health is server authoritative. A mitigated hit is remembered
        // per player until its HitPlayer packet is sent.
        private static readonly Dictionary<int, MuckPackShieldImpactResult> PendingAuthoritativeImpacts =
            new Dictionary<int, MuckPackShieldImpactResult>();

        [HarmonyPatch(typeof(Player), "Damage")]
        [HarmonyPrefix]
        private static void PlayerDamagePrefix(Player __instance, ref int damageDone)
        {
            int targetClientId;
            string shieldName;
            float reduction;
            // Runs only on the server owner, for positive damage to a player whose client id and
            // authoritative shield state are both known.
            if (!LocalClient.serverOwner || __instance == null || damageDone <= 0 ||
                !TryResolveServerPlayerId(__instance, out targetClientId) ||
                !MuckPackPlayerPresentationRuntime.TryGetAuthoritativeShieldState(
                    targetClientId, out shieldName, out reduction)) return;

            int stamina;
            // The looked-up shield stamina and the reported reduction decide the kind of impact
            // and the final damage.
            MuckPackShieldImpactResult impact = MuckPackShieldBlockPolicy.ResolveAuthoritativeImpact(
                damageDone, shieldName, MuckPackPlayerPresentationRuntime.AuthoritativeShieldStamina(
                    targetClientId, shieldName, out stamina), MuckPackAbilityRuntime.ShieldUnlocked, true,
                reduction, stamina);
                if (impact.Kind == MuckPackShieldImpactKind.None) return;
                damageDone = impact.FinalDamage;
                // Kept for the following HitPlayer send, replacing any earlier unsent impact for
                // the same player.
                PendingAuthoritativeImpacts[targetClientId] = impact;
                MuckPackPlayerPresentationRuntime.ReportAuthoritativeShieldImpact(targetClientId, impact);
        }

        [HarmonyPatch(typeof(ServerSend), "HitPlayer")]
        [HarmonyPrefix]
        private static void ServerSendHitPlayerPrefix(int hurtPlayerId, ref int damage)
        {
            MuckPackShieldImpactResult impact;
            if (!PendingAuthoritativeImpacts.TryGetValue(hurtPlayerId, out impact)) return;
            // Removed before use so each stored impact changes exactly one outgoing packet.
            PendingAuthoritativeImpacts.Remove(hurtPlayerId);
            damage = impact.FinalDamage;
        }

        /// <summary>
        /// Linear search of server clients by reference. Yields -1 and false when no client owns
        /// the player.
        /// </summary>
        private static bool TryResolveServerPlayerId(Player player, out int playerId)
        {
            playerId = -1;
            if (Server.clients == null) return false;
            foreach (var entry in Server.clients)
                if (entry.Value != null && ReferenceEquals(entry.Value.player, player))
                {
                    playerId = entry.Key;
                    return true;
                }
            return false;
        }

        [HarmonyPatch(typeof(PlayerStatus), "Stamina")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void PauseBlockingStaminaRegenPrefix(PlayerStatus __instance, out float __state)
        {
            // With the lowest priority, this prefix runs after other prefixes and records stamina
            // just before the native update while a block is possible; -1 marks no block.
            __state = MuckPackOffhandRuntime.CanBlockCombatDamage()
                ? __instance.stamina : -1f;
        }

        [HarmonyPatch(typeof(PlayerStatus), "Stamina")]
        [HarmonyPostfix]
        private static void RestoreBlockingStaminaRegenPostfix(PlayerStatus __instance, float __state)
        {
            // Stamina may fall but not rise during the call. From 40, a gain to 42 is reset to 40,
            // while a drain to 35 stays.
            if (__state >= 0f) __instance.stamina = Mathf.Min(__state, __instance.stamina);
        }
    }

    // Picks the animation hitbox when usable, otherwise the legacy one.
    public static class MuckPackDaggerHitboxPolicy
    {
        /// <summary>
        /// The animation hitbox is preferred, the legacy one is the fallback, and null means
        /// neither is usable. usable is never called with null.
        /// </summary>
        public static T Select<T>(T animationHitbox, T legacyHitbox, Func<T, bool> usable) where T : class
        {
            if (animationHitbox != null && usable(animationHitbox)) return animationHitbox;
            return legacyHitbox != null && usable(legacyHitbox) ? legacyHitbox : null;
        }
    }
}
