/*
 * Keeps the boss health bar from capturing pointer input, and hides the boss name while the
 * inventory is open. The raycast settings are applied when a boss is set and again on every
 * Update, so graphics added later are covered too.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckExpansionPack
{
    [HarmonyPatch]
    public static class MuckPackBossUiPatches
    {
        [HarmonyPatch(typeof(BossUI), "SetBoss")]
        [HarmonyPostfix]
        private static void BossUiSetBossPostfix(BossUI __instance)
        {
            ApplyBossUiSafety(__instance);
        }

        [HarmonyPatch(typeof(BossUI), "Update")]
        [HarmonyPostfix]
        private static void BossUiUpdatePostfix(BossUI __instance)
        {
            ApplyBossUiSafety(__instance);
            ApplyBossNameMenuVisibility(__instance);
        }

        private static void ApplyBossUiSafety(BossUI bossUi)
        {
            if (bossUi == null)
            {
                return;
            }

            // Inactive children are included, so graphics that switch on later already have
            // raycasts off.
            foreach (Graphic graphic in bossUi.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic != null)
                {
                    graphic.raycastTarget = false;
                }
            }

            // A CanvasGroup is added if missing; with blocksRaycasts off, nothing under the boss
            // UI receives pointer events.
            CanvasGroup canvasGroup = bossUi.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = bossUi.gameObject.AddComponent<CanvasGroup>();
            }

            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        private static void ApplyBossNameMenuVisibility(BossUI bossUi)
        {
            if (bossUi == null || bossUi.bossName == null)
            {
                return;
            }

            // The inventory counts as open when its object is active in the hierarchy. A missing
            // inventory counts as closed, so the name stays visible.
            bool inventoryOpen = InventoryUI.Instance != null && InventoryUI.Instance.gameObject.activeInHierarchy;
            bossUi.bossName.enabled = !MuckPackBossUiPolicy.ShouldHideBossNameWhileMenuOpen(inventoryOpen);

            TextMeshProUGUI percentText = bossUi.hpText;
            if (percentText != null)
            {
                percentText.raycastTarget = false;
            }
        }
    }

    public static class MuckPackBossUiPolicy
    {
        public const bool DisableBossUiRaycasts = true;

        public static bool ShouldHideBossNameWhileMenuOpen(bool menuOpen)
        {
            return menuOpen;
        }
    }
}
