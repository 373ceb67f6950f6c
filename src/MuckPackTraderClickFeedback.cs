/*
 * Adds audio feedback to the trader window. A click-feedback component is attached to trade rows,
 * their buttons and other trader buttons. On press it records whether the press hit the button and
 * whether a buy would be unaffordable, and on click it plays the error or header confirm cue.
 * Patches around TradeUi.BuySell capture money before the trade and skip buys the inventory cannot
 * hold, showing a popup. Afterwards they pick a cue from how the money changed. The game's own
 * click sound is suppressed inside the trader root so these cues replace it.
 */
using System;
using System.Linq;
using HarmonyLib;
using TheOtherMuck;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MuckExpansionPack
{
    internal sealed class MuckPackTraderClickFeedback : MonoBehaviour, IPointerDownHandler, IPointerClickHandler
    {
        /// <summary>
        /// Set only when a left press lands inside the button rectangle; a click without it plays
        /// nothing.
        /// </summary>
        private bool pressed;
        private bool errorAtPress;
        private bool headerAtPress;

        public void OnPointerDown(PointerEventData data)
        {
            pressed = false;
            if (data.button != PointerEventData.InputButton.Left) return;
            TradeUi row = GetComponentInParent<TradeUi>();
            // Rows use their trade button, and header buttons use the Button on this object.
            Button button = row != null && row.button != null ? row.button.GetComponent<Button>()
                : GetComponent<Button>();
            RectTransform rect = button != null ? button.transform as RectTransform : null;
            if (rect == null || !RectTransformUtility.RectangleContainsScreenPoint(rect, data.position, data.pressEventCamera))
                return;
            pressed = true;
            // Only interactable non-row buttons confirm on click; row purchases get their cue from
            // TradeFinished instead.
            headerAtPress = row == null && button.IsInteractable();
            errorAtPress = false;
            if (row == null || InventoryUI.Instance == null) return;
            // The trade and the buy/sell flag are private on TradeUi, so they are read by
            // reflection.
            Traverse traverse = Traverse.Create(row);
            WoodmanTrades.Trade trade = traverse.Field("trade").GetValue<WoodmanTrades.Trade>();
            bool buying = traverse.Field("buy").GetValue<bool>();
            MuckPackAbility ability = trade != null && trade.item != null
                ? MuckPackAbilityPolicy.ParseAbilityName(trade.item.name)
                : MuckPackAbility.None;
            bool innate = ability != MuckPackAbility.None && MuckPackAbilityRuntime.IsUnlocked(ability);
            // Unlocked ability trades never count as unaffordable. Example: buying at price 50
            // with 40 money flags an error.
            errorAtPress = buying && trade != null && !innate &&
                InventoryUI.Instance.GetMoney() < trade.price;
        }

        public void OnPointerClick(PointerEventData data)
        {
            if (!pressed || data.button != PointerEventData.InputButton.Left) return;
            pressed = false;
            if (errorAtPress)
            {
                MuckPackTraderAudioRuntime.Play(MuckPackTraderAudioCue.InsufficientFunds);
                return;
            }
            if (headerAtPress) MuckPackTraderAudioRuntime.Play(MuckPackTraderAudioCue.Confirm);
        }
    }

    [HarmonyPatch]
    internal static class MuckPackTraderAudioPatches
    {
        internal sealed class TradeState
        {
            public bool Buying; public int Before; public int Price; public bool HasInventorySpace = true;
        }

        [HarmonyPatch(typeof(TradeUi), "BuySell"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool CaptureTrade(TradeUi __instance, out TradeState __state)
        {
            __state = null;
            if (__instance == null || InventoryUI.Instance == null) return true;
            Traverse traverse = Traverse.Create(__instance);
            WoodmanTrades.Trade trade = traverse.Field("trade").GetValue<WoodmanTrades.Trade>();
            if (trade == null) return true;
            MuckPackAbility ability = trade.item != null
                ? MuckPackAbilityPolicy.ParseAbilityName(trade.item.name)
                : MuckPackAbility.None;
            if (ability != MuckPackAbility.None && MuckPackAbilityRuntime.IsUnlocked(ability)) return true;
            __state = new TradeState { Buying = traverse.Field("buy").GetValue<bool>(),
                Before = InventoryUI.Instance.GetMoney(), Price = trade.price };
            if (OtherMuckTraderUiRuntime.IsCurrentOtherMuckTrader && __state.Buying &&
                ability == MuckPackAbility.None && trade.item != null && __state.Before >= trade.price)
            {
                // A temporary copy with the trade's amount tests CanPickup without touching the
                // real item, and finally destroys it even if the check throws.
                InventoryItem candidate = UnityEngine.Object.Instantiate(trade.item);
                try { candidate.amount = trade.amount; __state.HasInventorySpace = InventoryUI.Instance.CanPickup(candidate); }
                finally { UnityEngine.Object.Destroy(candidate); }
                // Only affordable item buys at this mod's trader reach this check, and a full
                // inventory cancels the trade.
                if (!__state.HasInventorySpace) { MuckPackTraderPopup.Show(); return false; }
            }
            return true;
        }

        [HarmonyPatch(typeof(TradeUi), "BuySell"), HarmonyPostfix]
        private static void TradeFinished(TradeState __state)
        {
            if (__state == null || InventoryUI.Instance == null) return;
            // The cue is decided from money before and after, so the policy can tell a completed
            // trade from one that changed nothing.
            MuckPackTraderAudioRuntime.Play(MuckPackTraderAudioPolicy.GetTransactionCue(
                __state.Buying, __state.Before, InventoryUI.Instance.GetMoney(), __state.Price, __state.HasInventorySpace));
        }

        [HarmonyPatch(typeof(TradeUi), "SetTrade"), HarmonyPostfix]
        private static void AttachRow(TradeUi __instance)
        {
            Attach(__instance.gameObject);
            if (__instance.button != null) Attach(__instance.button);
        }

        [HarmonyPatch(typeof(TraderUI), "FillTrades"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void AttachHeader(TraderUI __instance)
        {
            if (__instance.root == null) return;
            foreach (Button button in __instance.root.GetComponentsInChildren<Button>(true))
                if (button.GetComponentInParent<TradeUi>() == null) Attach(button.gameObject);
        }

        [HarmonyPatch(typeof(ButtonSfx), "OnPointerClick"), HarmonyPrefix]
        private static bool SuppressDuplicateVanillaClick(ButtonSfx __instance) =>
            TraderUI.Instance == null || TraderUI.Instance.root == null ||
            !__instance.transform.IsChildOf(TraderUI.Instance.root.transform);

        private static void Attach(GameObject obj)
        {
            // The presence check keeps repeated SetTrade or FillTrades calls from stacking
            // components.
            if (obj.GetComponent<MuckPackTraderClickFeedback>() == null) obj.AddComponent<MuckPackTraderClickFeedback>();
        }
    }
}
