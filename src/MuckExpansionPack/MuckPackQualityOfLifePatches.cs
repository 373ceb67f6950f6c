/*
 * Harmony patches that change several game behaviours. They rebuild the inventory cell list, scale
 * stamina rates and the revive timer from settings, and zoom the camera while a bow is aimed, with
 * a short on-screen hint. They also add shift-click depositing into an open chest, keep items on
 * death, force chests to report unused, grey out dead players' map markers and boost torch lights.
 * Static fields carry state between calls: the bow-hint fields persist from one LateUpdate frame
 * to the next, and ImprovedTorchPrefabs persists across item reloads. The PlayerDied prefix and
 * postfix hand the hidden inventory to each other through Harmony's __state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MoreMod;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MuckExpansionPack
{
    [HarmonyPatch]
    internal static class MuckPackQualityOfLifePatches
    {
        /// <summary>
        /// Baselines that the percentage settings scale, so 100 percent reproduces these values;
        /// for example, StaminaDrainPercent 50 gives 12 * 50 / 100 = 6.
        /// </summary>
        private const float VanillaStaminaDrain = 12f;
        private const float VanillaStaminaRegen = 15f;
        private const float VanillaJumpDrain = 10f;
        /// <summary>
        /// The zoomed FOV is max(40, normal * 0.68): a normal FOV of 90 gives 61.2, while 50 gives
        /// 34, which is clamped up to 40.
        /// </summary>
        private const float BowZoomFovMultiplier = 0.68f;
        private const float BowZoomMinFov = 40f;
        /// <summary>
        /// Multiplied by Time.deltaTime as the Lerp factor, so at 60 fps each frame closes about 17
        /// percent of the gap to the target FOV.
        /// </summary>
        private const float BowZoomSpeed = 10f;
        /// <summary>
        /// Applied through Mathf.Max, so a light's range or intensity is never lowered.
        /// </summary>
        private const float TorchRangeMultiplier = 1.75f;
        private const float TorchIntensityMultiplier = 1.25f;
        /// <summary>
        /// Id of the bow seen on the previous frame, or -1 when none; a change marks a fresh equip.
        /// </summary>
        private static int lastBowHintItemId = -1;
        /// <summary>
        /// Time.time deadline for the equip hint; 0 while no bow is selected.
        /// </summary>
        private static float bowHintVisibleUntil;
        /// <summary>
        /// Prefabs whose lights were already boosted, so reloading items does not multiply the same
        /// light again.
        /// </summary>
        private static readonly HashSet<GameObject> ImprovedTorchPrefabs = new HashSet<GameObject>();

        [HarmonyPatch(typeof(InventoryUI), "FillCellList")]
        [HarmonyPrefix]
        private static bool FillCellListPrefix(InventoryUI __instance)
        {
            if (__instance == null || __instance.hotkeysTransform == null || __instance.inventoryParent == null)
            {
                return true;
            }

            // A new list on every call keeps repeated fills from adding duplicate cells.
            __instance.cells = new List<InventoryCell>();
            foreach (var cell in __instance.hotkeysTransform.GetComponentsInChildren<InventoryCell>())
            {
                __instance.cells.Add(cell);
            }

            foreach (var cell in __instance.inventoryParent.GetComponentsInChildren<InventoryCell>())
            {
                __instance.cells.Add(cell);
            }

            return false;
        }

        [HarmonyPatch(typeof(PlayerStatus), "Stamina")]
        [HarmonyPrefix]
        private static void StaminaPrefix(
            ref float ___staminaDrainRate,
            ref float ___staminaRegenRate,
            ref float ___jumpDrain)
        {
            if (!MuckPackRuntime.AreCustomModifiersActive())
            {
                return;
            }

            var settings = MuckPackRuntime.GetFallbackSettings();
            ___staminaDrainRate = VanillaStaminaDrain * settings.StaminaDrainPercent / 100f;
            ___staminaRegenRate = VanillaStaminaRegen * settings.StaminaRegenPercent / 100f;
            ___jumpDrain = VanillaJumpDrain * settings.JumpStaminaCostPercent / 100f;
        }

        [HarmonyPatch(typeof(MoveCamera), "LateUpdate")]
        [HarmonyPostfix]
        private static void BowZoomPostfix(MoveCamera __instance)
        {
            // Outside the player camera state the hint is hidden and the FOV is left untouched.
            if (__instance == null || __instance.state != MoveCamera.CameraState.Player)
            {
                BowAimHint.SetVisible(false);
                return;
            }

            // Falls back to 90 when no settings instance exists.
            float normalFov = CurrentSettings.Instance != null ? CurrentSettings.Instance.fov : 90f;
            bool bowSelected = Hotbar.Instance != null
                && Hotbar.Instance.currentItem != null
                && Hotbar.Instance.currentItem.type == InventoryItem.ItemType.Bow;

            // A shield equipped for bow blocking turns off zoom and the hint, as if no bow were
            // held.
            if (bowSelected && MuckPackOffhandRuntime.HasShieldEquippedForBowBlock())
            {
                bowSelected = false;
            }

            int currentBowItemId = bowSelected && Hotbar.Instance.currentItem != null
                ? Hotbar.Instance.currentItem.id
                : -1;
            // True on the first frame a different bow id appears; also true when no bow is held,
            // but that case takes the reset branch below.
            bool equippedThisFrame = lastBowHintItemId != currentBowItemId || currentBowItemId < 0;

            if (!bowSelected)
            {
                lastBowHintItemId = -1;
                bowHintVisibleUntil = 0f;
            }
            else if (equippedThisFrame)
            {
                // The deadline is set only when the bow changes, so the hint expires instead of
                // being extended every frame.
                bowHintVisibleUntil = MuckPackBowHintPolicy.GetVisibleUntilOnEquip(false, true, Time.time);
                lastBowHintItemId = currentBowItemId;
            }

            bool menuOpen = OtherInput.Instance != null && OtherInput.Instance.IsAnyMenuOpen();
            // Aiming means holding right click with a bow while no menu is open.
            bool aiming = bowSelected && Input.GetKey(InputManager.rightClick) && !menuOpen;
            float targetFov = aiming
                ? Mathf.Max(BowZoomMinFov, normalFov * BowZoomFovMultiplier)
                : normalFov;

            // Eases from the camera's current FOV toward the target each frame; without a main
            // camera the start equals the target, so no easing happens.
            float currentFov = Mathf.Lerp(
                __instance.mainCam != null ? __instance.mainCam.fieldOfView : targetFov,
                targetFov,
                Time.deltaTime * BowZoomSpeed);

            if (__instance.mainCam != null)
            {
                __instance.mainCam.fieldOfView = currentFov;
            }

            // The gun camera gets the same FOV so the weapon view zooms in step with the world
            // view.
            if (__instance.gunCamera != null)
            {
                __instance.gunCamera.fieldOfView = currentFov;
            }

            BowAimHint.SetVisible(MuckPackBowHintPolicy.ShouldShowHint(
                bowSelected,
                menuOpen,
                GameManager.state == GameManager.GameState.Game,
                Time.time,
                bowHintVisibleUntil));
        }

        /// <summary>
        /// A screen-space overlay canvas with one label, created lazily on the first SetVisible
        /// call.
        /// </summary>
        private static class BowAimHint
        {
            private const string RootName = "Muck Expansion Bow Aim Hint";
            private static GameObject root;
            private static TextMeshProUGUI text;

            public static void SetVisible(bool visible)
            {
                Ensure();
                // SetActive is called only when the state actually changes.
                if (root != null && root.activeSelf != visible)
                {
                    root.SetActive(visible);
                }
            }

            private static void Ensure()
            {
                // A destroyed root compares equal to null under Unity's rules, so it is rebuilt.
                if (root != null)
                {
                    return;
                }

                root = new GameObject(
                    RootName,
                    typeof(RectTransform),
                    typeof(Canvas),
                    typeof(CanvasScaler),
                    typeof(CanvasGroup));
                // Persists across scene loads, so one hint object serves every scene.
                UnityEngine.Object.DontDestroyOnLoad(root);

                Canvas canvas = root.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A higher sorting order draws above overlay canvases with lower orders.
                canvas.sortingOrder = 180;

                CanvasScaler scaler = root.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);

                CanvasGroup group = root.GetComponent<CanvasGroup>();
                // The hint never catches clicks meant for the game UI underneath.
                group.blocksRaycasts = false;
                group.interactable = false;

                GameObject textObject = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
                textObject.transform.SetParent(root.transform, false);

                RectTransform textRect = textObject.GetComponent<RectTransform>();
                // Anchored at bottom centre, 150 units up in the 1920x1080 reference space.
                textRect.anchorMin = new Vector2(0.5f, 0f);
                textRect.anchorMax = new Vector2(0.5f, 0f);
                textRect.pivot = new Vector2(0.5f, 0f);
                textRect.anchoredPosition = new Vector2(0f, 150f);
                textRect.sizeDelta = new Vector2(360f, 46f);

                text = textObject.GetComponent<TextMeshProUGUI>();
                text.text = "Right click to aim";
                text.fontSize = 24f;
                text.fontStyle = FontStyles.Bold;
                text.alignment = TextAlignmentOptions.Center;
                text.color = new Color(1f, 1f, 1f, 0.88f);
                text.raycastTarget = false;

                // Starts hidden; SetVisible shows it when needed.
                root.SetActive(false);
            }
        }

        [HarmonyPatch(typeof(InventoryCell), "OnPointerDown")]
        [HarmonyPrefix]
        private static bool InventoryCellOnPointerDownPrefix(InventoryCell __instance, PointerEventData eventData)
        {
            if (__instance == null
                || __instance.cellType != InventoryCell.CellType.Inventory
                || __instance.currentItem == null
                || eventData == null
                || eventData.button != PointerEventData.InputButton.Left
                || (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)))
            {
                return true;
            }

            // Skipped while an item is held on the cursor, or when the chest crafting state or
            // chest references are missing.
            if (InventoryUI.Instance == null
                || InventoryUI.Instance.HoldingItem()
                || OtherInput.Instance == null
                || OtherInput.Instance.craftingState != OtherInput.CraftingState.Chest
                || OtherInput.Instance.currentChest == null
                || OtherInput.Instance.chest == null)
            {
                return true;
            }

            ChestUI openChest = OtherInput.Instance.chest as ChestUI;
            if (openChest == null || openChest.cells == null || openChest.cells.Length == 0)
            {
                return true;
            }

            // Returning false suppresses the original click; the deposit helper also reports true
            // when the chest is full, so that click is consumed too.
            return !TryDepositInventoryCellIntoOpenChest(__instance, openChest, OtherInput.Instance.currentChest);
        }

        /// <summary>
        /// Deposits in two passes: first it tops up matching stacks, then it fills empty cells.
        /// Example: 30 items with max 50 against a chest stack of 45 moves 5 in the first pass and
        /// places 25 in the first empty usable cell.
        /// </summary>
        private static bool TryDepositInventoryCellIntoOpenChest(
            InventoryCell sourceCell,
            ChestUI chestUi,
            Chest chest)
        {
            InventoryItem item = sourceCell.currentItem;
            if (item == null)
            {
                return false;
            }

            int remaining = item.amount;
            for (int i = 0; i < chestUi.cells.Length && remaining > 0; i++)
            {
                InventoryCell targetCell = chestUi.cells[i];
                if (!IsUsableChestCell(chest, targetCell))
                {
                    continue;
                }

                InventoryItem targetItem = targetCell.currentItem;
                if (targetItem == null || !targetItem.stackable || !targetItem.Compare(item) || targetItem.amount >= targetItem.max)
                {
                    continue;
                }

                // Moves no more than the target stack has room for.
                int moveAmount = Mathf.Min(remaining, targetItem.max - targetItem.amount);
                targetItem.amount += moveAmount;
                remaining -= moveAmount;
                targetCell.UpdateCell();
                SyncChestCell(chest, targetCell);
            }

            // Second pass: empty usable cells each receive a new stack.
            for (int i = 0; i < chestUi.cells.Length && remaining > 0; i++)
            {
                InventoryCell targetCell = chestUi.cells[i];
                if (!IsUsableChestCell(chest, targetCell) || targetCell.currentItem != null)
                {
                    continue;
                }

                InventoryItem placedItem = ScriptableObject.CreateInstance<InventoryItem>();
                // Each new stack holds at most item.max, so a large amount spreads over several
                // cells.
                int placedAmount = Mathf.Min(remaining, item.max);
                // A fresh InventoryItem instance is used so the chest cell does not share the
                // source item object.
                placedItem.Copy(item, placedAmount);
                targetCell.currentItem = placedItem;
                remaining -= placedAmount;
                targetCell.UpdateCell();
                SyncChestCell(chest, targetCell);
            }

            int depositedAmount = item.amount - remaining;
            // Nothing moved: the player gets a message and the click is still consumed.
            if (depositedAmount <= 0)
            {
                if (StatusMessage.Instance != null)
                {
                    StatusMessage.Instance.DisplayMessage("Chest is full.");
                }

                return true;
            }

            // Any leftover stays in the source cell with its amount reduced.
            if (remaining <= 0)
            {
                sourceCell.currentItem = null;
            }
            else
            {
                item.amount = remaining;
            }

            sourceCell.UpdateCell();
            if (Hotbar.Instance != null)
            {
                Hotbar.Instance.UpdateHotbar();
            }

            if (UiSfx.Instance != null)
            {
                UiSfx.Instance.PlayPickup();
            }

            return true;
        }

        /// <summary>
        /// A cell is usable when it is active in the hierarchy and not flagged in chest.locked; a
        /// cellId outside that array counts as unlocked.
        /// </summary>
        private static bool IsUsableChestCell(Chest chest, InventoryCell cell)
        {
            if (cell == null || !cell.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (chest != null
                && chest.locked != null
                && cell.cellId >= 0
                && cell.cellId < chest.locked.Length
                && chest.locked[cell.cellId])
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a copy of the cell's item into chest.cells and sends ChestUpdate. An empty cell
        /// is stored as null and sent as item id -1 with amount 0.
        /// </summary>
        private static void SyncChestCell(Chest chest, InventoryCell cell)
        {
            if (chest == null || cell == null)
            {
                return;
            }

            int itemId = -1;
            int amount = 0;
            if (cell.currentItem != null)
            {
                itemId = cell.currentItem.id;
                amount = cell.currentItem.amount;
            }

            if (chest.cells != null && cell.cellId >= 0 && cell.cellId < chest.cells.Length)
            {
                chest.cells[cell.cellId] = cell.currentItem == null
                    ? null
                    : UnityEngine.Object.Instantiate(cell.currentItem);
            }

            ClientSend.ChestUpdate(chest.id, cell.cellId, itemId, amount);
        }

        [HarmonyPatch(typeof(ItemManager), "InitAllItems")]
        [HarmonyPostfix]
        private static void InitAllItemsPostfix(ItemManager __instance)
        {
            if (__instance == null || __instance.allScriptableItems == null)
            {
                return;
            }

            foreach (var item in __instance.allScriptableItems)
            {
                // Items load again for every game; a prefab's lights are improved once.
                if (item != null && item.prefab != null && !ImprovedTorchPrefabs.Add(item.prefab))
                {
                    continue;
                }

                // Null items or prefabs still reach this call, which returns early on a null root.
                ImproveTorchLights(item != null ? item.prefab : null, item != null ? item.name : null);
            }
        }

        [HarmonyPatch(typeof(BuildManager), "BuildItem")]
        [HarmonyPostfix]
        private static void BuildItemPostfix(int itemID, GameObject __result)
        {
            if (__result == null)
            {
                return;
            }

            if (ItemManager.Instance == null || ItemManager.Instance.allItems == null)
            {
                return;
            }

            if (!ItemManager.Instance.allItems.TryGetValue(itemID, out InventoryItem item))
            {
                return;
            }

            if (item != null && MoreStationPolicy.IsCustomStation(item.name) && !__result.activeSelf)
            {
                __result.SetActive(true);
            }

            ImproveTorchLights(__result, item != null ? item.name : null);
        }

        [HarmonyPatch(typeof(GraveInteract), "SetTime")]
        [HarmonyPrefix]
        private static void GraveSetTimePrefix(ref float time)
        {
            if (!MuckPackRuntime.AreCustomModifiersActive())
            {
                return;
            }

            time = MuckPackRuntime.GetFallbackSettings().ReviveTimeSeconds;
        }

        /// <summary>
        /// The inventory cells and armor held back during PlayerDied, passed from prefix to
        /// postfix.
        /// </summary>
        private sealed class DeathInventoryState
        {
            public InventoryCell[] Cells;
            public InventoryItem[] Armor;
        }

        [HarmonyPatch(typeof(PlayerStatus), "PlayerDied")]
        [HarmonyPrefix]
        private static void PlayerDiedKeepInventoryPrefix(PlayerStatus __instance, out DeathInventoryState __state)
        {
            __state = null;
            if (!MuckPackDeathInventoryPolicy.ShouldKeepItems(MuckPackRuntime.GetFallbackSettings()))
            {
                return;
            }

            __state = new DeathInventoryState
            {
                Cells = InventoryUI.Instance != null ? InventoryUI.Instance.allCells : null,
                Armor = __instance != null ? __instance.armor : null
            };

            if (InventoryUI.Instance != null)
            {
                InventoryUI.Instance.allCells = Array.Empty<InventoryCell>();
            }

            if (__instance != null)
            {
                __instance.armor = Array.Empty<InventoryItem>();
            }
        }

        [HarmonyPatch(typeof(PlayerStatus), "PlayerDied")]
        [HarmonyPostfix]
        private static void PlayerDiedKeepInventoryPostfix(PlayerStatus __instance, DeathInventoryState __state)
        {
            if (__state == null)
            {
                return;
            }

            if (InventoryUI.Instance != null && __state.Cells != null)
            {
                InventoryUI.Instance.allCells = __state.Cells;
            }

            if (__instance != null && __state.Armor != null)
            {
                __instance.armor = __state.Armor;
            }

            if (Hotbar.Instance != null)
            {
                Hotbar.Instance.UpdateHotbar();
            }
        }

        [HarmonyPatch(typeof(Chest), "IsUsed")]
        [HarmonyPrefix]
        private static bool ChestIsUsedPrefix(ref bool __result)
        {
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(PlayerStatus), "PlayerDied")]
        [HarmonyPostfix]
        private static void LocalPlayerDiedPostfix()
        {
            if (LocalClient.instance != null && GameManager.players != null && GameManager.players.ContainsKey(LocalClient.instance.myId))
            {
                string username = GameManager.players[LocalClient.instance.myId].username;
                SetPlayerMapMarkerDead(username, true);
            }
        }

        [HarmonyPatch(typeof(GameManager), "KillPlayer")]
        [HarmonyPostfix]
        private static void KillPlayerPostfix(int id)
        {
            if (GameManager.players != null && GameManager.players.ContainsKey(id))
            {
                string username = GameManager.players[id].username;
                SetPlayerMapMarkerDead(username, true);
            }
        }

        [HarmonyPatch(typeof(GameManager), "RespawnPlayer")]
        [HarmonyPostfix]
        private static void RespawnPlayerPostfix(int id)
        {
            if (GameManager.players != null && GameManager.players.ContainsKey(id))
            {
                string username = GameManager.players[id].username;
                SetPlayerMapMarkerDead(username, false);
            }
        }

        /// <summary>
        /// Finds player markers whose label text equals the username and tints every match
        /// half-transparent grey when dead, or white otherwise. A marker without a label or
        /// RawImage is skipped.
        /// </summary>
        private static void SetPlayerMapMarkerDead(string username, bool dead)
        {
            if (Map.Instance == null || Map.Instance.mapMarkers == null)
            {
                return;
            }

            foreach (var marker in Map.Instance.mapMarkers)
            {
                if (marker == null || marker.marker == null || marker.type != Map.MarkerType.Player)
                {
                    continue;
                }

                var text = marker.marker.GetComponentInChildren<TextMeshProUGUI>();
                if (text == null || text.text != username)
                {
                    continue;
                }

                var icon = marker.marker.GetComponent<RawImage>();
                if (icon != null)
                {
                    icon.color = dead ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : Color.white;
                }
            }
        }

        private static void ImproveTorchLights(GameObject root, string itemName)
        {
            // Only items whose name contains "Torch", in any case, are changed.
            if (root == null || string.IsNullOrEmpty(itemName) || itemName.IndexOf("Torch", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            // Passing true includes lights on inactive children.
            foreach (var light in root.GetComponentsInChildren<Light>(true))
            {
                if (light == null)
                {
                    continue;
                }

                // Example: a range of 10 becomes 17.5 and an intensity of 2 becomes 2.5.
                light.range = Mathf.Max(light.range, light.range * TorchRangeMultiplier);
                light.intensity = Mathf.Max(light.intensity, light.intensity * TorchIntensityMultiplier);
            }
        }
    }
}
