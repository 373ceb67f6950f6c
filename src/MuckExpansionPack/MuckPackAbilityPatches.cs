/*
 * Adds two buyable unlocks, shield use and dagger dual-wielding, to the trader and keeps every
 * player's unlock state in step over the network. When the item catalog is built, two ability
 * items are created or reused and cached by name. When a trader is set up, those items are
 * appended to its buy list, and each trade row is restyled with an Unlock or Unlocked label, a
 * wider button and a lock overlay. Buying an ability spends coins locally, then either broadcasts
 * the unlock directly when this machine hosts, or sends a request that the host checks and
 * rebroadcasts. Unlock flags live in MuckPackAbilityRuntime and are cleared whenever the game
 * manager wakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MuckExpansionPack.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckExpansionPack
{
    [HarmonyPatch]
    internal static class MuckPackAbilityPatches
    {
        /// <summary>
        /// Two packet sessions are used: the client session carries host-to-clients unlock notices,
        /// and the server session carries client-to-host unlock requests.
        /// </summary>
        private const string ClientSessionId = "muck.expansionpack.abilities.client";
        private const string ServerSessionId = "muck.expansionpack.abilities.server";
        private const string AbilityUnlockPacketName = "ClientHandlePackAbilityUnlock";
        private const string AbilityUnlockRequestPacketName = "ServerHandlePackAbilityUnlockRequest";

        private static readonly Session clientSession = new Session(ClientSessionId);
        private static readonly Session serverSession = new Session(ServerSessionId);
        /// <summary>
        /// Maps an ability display name to its catalog item, case-insensitively like FindItem. It
        /// is filled by RegisterAbilityItem and RefreshAbilityItemSprite and read when trader lists
        /// are built.
        /// </summary>
        private static readonly Dictionary<string, InventoryItem> AbilityItems = new Dictionary<string, InventoryItem>(StringComparer.OrdinalIgnoreCase);

        [HarmonyPatch(typeof(GameManager), "Awake")]
        [HarmonyPostfix]
        private static void GameManagerAwakePostfix()
        {
            // Each time the game manager wakes, both abilities start locked again.
            MuckPackAbilityRuntime.Reset();
        }

        [HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
        [HarmonyPostfix]
        private static void LocalClientInitializeClientDataPostfix()
        {
            try
            {
                // The client needs the unlock handler bound to receive host broadcasts, and a send
                // mapping for the request packet so RequestAbilityUnlock can reach the host. A
                // failure is logged rather than thrown, so the game's own initialization is not
                // interrupted.
                MuckPackPacketBinding.BindClient(clientSession, AbilityUnlockPacketName, ClientHandleAbilityUnlock);
                MuckPackPacketBinding.EnsureSendMapping(serverSession, AbilityUnlockRequestPacketName);
                MuckPackRuntime.LogInfo("Registered Muck Expansion Pack ability client packet.");
            }
            catch (Exception exception)
            {
                MuckPackRuntime.LogWarning("Could not register Muck Expansion Pack ability unlock packet: " + exception.Message);
            }
        }

        [HarmonyPatch(typeof(Server), "InitializeServerPackets")]
        [HarmonyPostfix]
        private static void ServerInitializeServerPacketsPostfix()
        {
            try
            {
                // If binding fails, client unlock requests reach no handler, and only the warning
                // records it.
                MuckPackPacketBinding.BindServer(serverSession, AbilityUnlockRequestPacketName, ServerHandleAbilityUnlockRequest);
                MuckPackRuntime.LogInfo("Registered Muck Expansion Pack ability server packet.");
            }
            catch (Exception exception)
            {
                MuckPackRuntime.LogWarning("Could not register Muck Expansion Pack ability server packet: " + exception.Message);
            }
        }

        [HarmonyPatch(typeof(ItemManager), "InitAllItems")]
        [HarmonyPostfix]
        private static void RegisterAbilityItems()
        {
            ItemManager manager = ItemManager.Instance;
            // A missing or empty catalog leaves the cache untouched, because template lookup and
            // id assignment both need existing items.
            if (manager == null || manager.allItems == null || manager.allItems.Count == 0)
            {
                return;
            }

            // The cache is rebuilt on every catalog init. RegisterAbilityItem then finds items
            // added by an earlier pass by name and reuses them instead of adding duplicates.
            AbilityItems.Clear();
            RegisterAbilityItem(manager, MuckPackAbility.Shield, ResolveTemplate(MuckPackAbilityPolicy.GetIconTemplateNames(MuckPackAbility.Shield)));
            RegisterAbilityItem(manager, MuckPackAbility.DualWield, ResolveTemplate(MuckPackAbilityPolicy.GetIconTemplateNames(MuckPackAbility.DualWield)));
        }

        [HarmonyPatch(typeof(TraderInteract), "SetType")]
        [HarmonyPostfix]
        private static void TraderInteractSetTypePostfix(TraderInteract __instance, WoodmanBehaviour.WoodmanType type)
        {
            if (__instance == null || type != WoodmanBehaviour.WoodmanType.Trader)
            {
                return;
            }

            // The other trader's own trades are configured before the ability trades are appended,
            // so both end up in the same list.
            if (TheOtherMuck.OtherMuckTraderRuntime.IsOtherMuckTrader(__instance))
            {
                TheOtherMuck.OtherMuckTraderRuntime.EnsureTradesConfigured(__instance);
            }

            // The buy list is a private field, read and written back through Harmony reflection. A
            // null list is replaced so the two ability trades still appear.
            Traverse traverse = Traverse.Create(__instance);
            List<WoodmanTrades.Trade> buy = traverse.Field("buy").GetValue<List<WoodmanTrades.Trade>>();
            if (buy == null)
            {
                buy = new List<WoodmanTrades.Trade>();
            }

            AddAbilityTrade(buy, MuckPackAbility.Shield);
            AddAbilityTrade(buy, MuckPackAbility.DualWield);
            traverse.Field("buy").SetValue(buy);
        }

        [HarmonyPatch(typeof(TraderInteract), "GetName")]
        [HarmonyPostfix]
        private static void TraderInteractGetNamePostfix(TraderInteract __instance, ref string __result)
        {
            // Only the trader type gets the rewritten prompt; other woodman types keep the text
            // the game's method produced.
            WoodmanBehaviour.WoodmanType type = Traverse.Create(__instance)
                .Field("type")
                .GetValue<WoodmanBehaviour.WoodmanType>();

            if (type == WoodmanBehaviour.WoodmanType.Trader)
            {
                __result = "Press " + InputManager.interact + " to trade with Trader";
            }
        }

        [HarmonyPatch(typeof(TraderUI), "SetTrades")]
        [HarmonyPostfix]
        private static void TraderUISetTradesPostfix(TraderUI __instance, WoodmanBehaviour.WoodmanType type)
        {
            if (__instance != null && __instance.title != null && type == WoodmanBehaviour.WoodmanType.Trader)
            {
                __instance.title.text = "Trader";
            }
        }

        [HarmonyPatch(typeof(TradeUi), "SetTrade")]
        [HarmonyPostfix]
        private static void TradeUiSetTradePostfix(TradeUi __instance, WoodmanTrades.Trade t, bool buy)
        {
            if (__instance == null || t == null || t.item == null)
            {
                return;
            }

            // Icon handling runs for buy and sell rows alike. The ability restyling below applies
            // only to buy rows whose item name parses to an ability.
            TheOtherMuck.OtherMuckTraderUiRuntime.ApplyTradeIcon(__instance, t);

            if (!buy)
            {
                return;
            }

            MuckPackAbility ability = MuckPackAbilityPolicy.ParseAbilityName(t.item.name);
            if (ability == MuckPackAbility.None)
            {
                return;
            }

            if (__instance.name != null)
            {
                __instance.name.text = MuckPackAbilityPolicy.GetAbilityName(ability);
            }

            if (__instance.buyText != null)
            {
                // Wrapping is turned off and overflow allowed so the label stays on one line in
                // the widened button.
                __instance.buyText.enableWordWrapping = false;
                __instance.buyText.overflowMode = TextOverflowModes.Overflow;
                __instance.buyText.text = MuckPackAbilityPolicy.GetButtonLabel(MuckPackAbilityRuntime.IsUnlocked(ability));
            }

            if (__instance.button != null)
            {
                RectTransform rectTransform = __instance.button.GetComponent<RectTransform>();
                if (rectTransform != null)
                {
                    // Both the rect width and a layout element are set, so layout-driven sizing
                    // also uses the ability width; a flexibleWidth of 0 stops the button
                    // stretching.
                    rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, MuckPackAbilityPolicy.AbilityButtonWidth);
                }

                LayoutElement layout = __instance.button.GetComponent<LayoutElement>();
                if (layout == null)
                {
                    layout = __instance.button.AddComponent<LayoutElement>();
                }

                layout.minWidth = MuckPackAbilityPolicy.AbilityButtonWidth;
                layout.preferredWidth = MuckPackAbilityPolicy.AbilityButtonWidth;
                layout.flexibleWidth = 0f;
            }

            if (__instance.overlay != null)
            {
                // The overlay blocks the row when the ability is already unlocked, when there is
                // no inventory to pay from, or when coins are short. For example, Shield costs
                // 250: with 200 coins the overlay shows, and with 250 it does not.
                bool locked = MuckPackAbilityRuntime.IsUnlocked(ability)
                    || InventoryUI.Instance == null
                    || InventoryUI.Instance.GetMoney() < MuckPackAbilityPolicy.GetAbilityPrice(ability);

                __instance.overlay.SetActive(locked);
            }
        }

        [HarmonyPatch(typeof(TradeUi), "BuySell")]
        [HarmonyPrefix]
        private static bool TradeUiBuySellPrefix(TradeUi __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            Traverse traverse = Traverse.Create(__instance);
            WoodmanTrades.Trade trade = traverse.Field("trade").GetValue<WoodmanTrades.Trade>();
            bool buy = traverse.Field("buy").GetValue<bool>();
            MuckPackAbility ability = trade != null && trade.item != null
                ? MuckPackAbilityPolicy.ParseAbilityName(trade.item.name)
                : MuckPackAbility.None;

            if (!buy || ability == MuckPackAbility.None)
            {
                return true;
            }

            // Both refusals return false, so the game's BuySell never runs for an ability trade.
            if (MuckPackAbilityRuntime.IsUnlocked(ability))
            {
                ShowStatus(MuckPackAbilityPolicy.GetAbilityName(ability) + " is already unlocked.");
                return false;
            }

            int price = MuckPackAbilityPolicy.GetAbilityPrice(ability);
            if (InventoryUI.Instance == null || InventoryUI.Instance.GetMoney() < price)
            {
                ShowStatus("Not enough coins.");
                return false;
            }

            // Coins are taken before the request is sent. The row is locked and relabelled at
            // once, without waiting for any reply from the host.
            InventoryUI.Instance.UseMoney(price);
            RequestAbilityUnlock(ability);

            if (__instance.overlay != null)
            {
                __instance.overlay.SetActive(true);
            }

            if (__instance.buyText != null)
            {
                __instance.buyText.text = MuckPackAbilityPolicy.GetButtonLabel(true);
            }

            return false;
        }

        private static void RequestAbilityUnlock(MuckPackAbility ability)
        {
            if (ability == MuckPackAbility.None)
            {
                return;
            }

            // The local flag is set first. When the host's broadcast arrives, UnlockLocal sees the
            // flag already set and returns without a second status message.
            MuckPackAbilityRuntime.UnlockLocal(ability, true);

            // The host has no server to ask, so it notifies all clients itself.
            if (LocalClient.serverOwner)
            {
                BroadcastAbilityUnlock(ability);
                BroadcastChatStatus(ability);
                return;
            }

            try
            {
                MuckExpansionPack.Networking.Data payload = new MuckExpansionPack.Networking.Data();
                payload.ints = new int[] { (int)ability };
                serverSession.SendPacketToServer(AbilityUnlockRequestPacketName, payload);
            }
            catch (Exception exception)
            {
                MuckPackRuntime.LogWarning("Could not send ability unlock request to host: " + exception.Message);
            }
        }

        private static void ServerHandleAbilityUnlockRequest(int fromClient, Packet packet)
        {
            // Only the two known ability values are accepted; anything else, including None, is
            // dropped without a reply.
            MuckPackAbility ability = (MuckPackAbility)packet.ReadInt(true);
            if (ability != MuckPackAbility.Shield && ability != MuckPackAbility.DualWield)
            {
                return;
            }

            // The host applies the unlock to itself before broadcasting, so its own flag agrees
            // with what clients receive.
            MuckPackAbilityRuntime.UnlockLocal(ability, true);
            BroadcastAbilityUnlock(ability);
            BroadcastChatStatus(ability);
        }

        private static void BroadcastAbilityUnlock(MuckPackAbility ability)
        {
            try
            {
                MuckExpansionPack.Networking.Data payload = new MuckExpansionPack.Networking.Data();
                payload.ints = new int[] { (int)ability };
                clientSession.SendPacketToAllClients(AbilityUnlockPacketName, payload);
            }
            catch (Exception exception)
            {
                MuckPackRuntime.LogWarning("Could not broadcast ability unlock: " + exception.Message);
            }
        }

        private static void BroadcastChatStatus(MuckPackAbility ability)
        {
            try
            {
                ServerSend.SendChatMessage(-1, "", "<color=orange>" + MuckPackAbilityPolicy.GetUnlockMessage(ability));
            }
            catch (Exception exception)
            {
                MuckPackRuntime.LogWarning("Could not broadcast ability chat status: " + exception.Message);
            }
        }

        private static void ClientHandleAbilityUnlock(Packet packet)
        {
            // A repeated broadcast is harmless, because UnlockLocal ignores abilities that are
            // already unlocked.
            MuckPackAbilityRuntime.UnlockLocal((MuckPackAbility)packet.ReadInt(true), true);
        }

        private static void AddAbilityTrade(List<WoodmanTrades.Trade> buy, MuckPackAbility ability)
        {
            InventoryItem item = FindAbilityItem(ability);
            // Nothing is added when the ability item was never registered, or when a trade with
            // the same item id is already listed. This way, running SetType again adds no
            // duplicate rows.
            if (item == null || buy.Any(trade => trade != null && trade.item != null && trade.item.id == item.id))
            {
                return;
            }

            buy.Add(new WoodmanTrades.Trade
            {
                item = item,
                amount = 1,
                price = MuckPackAbilityPolicy.GetAbilityPrice(ability)
            });
        }

        private static InventoryItem FindAbilityItem(MuckPackAbility ability)
        {
            InventoryItem item;
            return AbilityItems.TryGetValue(MuckPackAbilityPolicy.GetAbilityName(ability), out item) ? item : null;
        }

        /// <summary>
        /// Re-applies icons from the current template items. An ability not yet cached is looked up
        /// by name in the catalog and then cached.
        /// </summary>
        internal static void RefreshAbilityItemSprites()
        {
            RefreshAbilityItemSprite(MuckPackAbility.Shield);
            RefreshAbilityItemSprite(MuckPackAbility.DualWield);
        }

        private static void RefreshAbilityItemSprite(MuckPackAbility ability)
        {
            string name = MuckPackAbilityPolicy.GetAbilityName(ability);
            InventoryItem item = FindAbilityItem(ability) ?? FindItem(name);
            InventoryItem template = ResolveTemplate(MuckPackAbilityPolicy.GetIconTemplateNames(ability));
            // No change is made unless both the item and a template with a sprite exist, so a
            // missing template never blanks the icon.
            if (item == null || template == null || template.sprite == null)
            {
                return;
            }

            item.sprite = template.sprite;
            AbilityItems[name] = item;
        }

        private static void RegisterAbilityItem(ItemManager manager, MuckPackAbility ability, InventoryItem template)
        {
            string name = MuckPackAbilityPolicy.GetAbilityName(ability);
            // An empty name (ability None), or a name already cached in this pass, is skipped.
            if (string.IsNullOrEmpty(name) || AbilityItems.ContainsKey(name))
            {
                return;
            }

            // An item with this name already in the catalog, such as one added by an earlier
            // InitAllItems, is reused and only its sprite is refreshed.
            InventoryItem existing = FindItem(name);
            if (existing != null)
            {
                if (template != null)
                {
                    existing.sprite = template.sprite;
                }

                AbilityItems[name] = existing;
                return;
            }

            if (template == null)
            {
                return;
            }

            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            // The new item starts as a copy of the template, so it takes on the template's sprite.
            // The assignments below then make it a single, non-stackable, non-craftable rare item.
            item.Copy(template, 1);
            item.name = name;
            item.description = ability == MuckPackAbility.Shield
                ? "Unlocks shield usage for everyone"
                : "Unlocks dagger dual-wielding for everyone";
            // The id is one past the largest existing key, so it cannot clash: with keys 0 to 120
            // the new id is 121, and an empty key set would give 0.
            item.id = manager.allItems.Keys.DefaultIfEmpty(-1).Max() + 1;
            item.amount = 1;
            item.max = 1;
            item.stackable = false;
            item.craftable = false;
            item.buildable = false;
            item.grid = false;
            item.requirements = new InventoryItem.CraftRequirement[0];
            item.type = InventoryItem.ItemType.Item;
            item.tag = InventoryItem.ItemTag.None;
            item.rarity = InventoryItem.ItemRarity.Rare;

            manager.allItems.Add(item.id, item);
            // The scriptable item array is rebuilt with the new item appended, since arrays cannot
            // grow in place.
            manager.allScriptableItems = manager.allScriptableItems.Concat(new InventoryItem[] { item }).ToArray();
            AbilityItems[name] = item;
        }

        private static InventoryItem ResolveTemplate(params string[] names)
        {
            // Names are tried in order, and the first one found in the catalog wins.
            foreach (string name in names)
            {
                InventoryItem item = FindItem(name);
                if (item != null)
                {
                    return item;
                }
            }

            if (ItemManager.Instance != null && ItemManager.Instance.allItems != null)
            {
                // If no listed name exists, any catalog item with a sprite is used so the ability
                // still gets an icon. The result is null only when the catalog is missing or no
                // item has a sprite.
                return ItemManager.Instance.allItems.Values.FirstOrDefault(item => item != null && item.sprite != null);
            }

            return null;
        }

        private static InventoryItem FindItem(string name)
        {
            if (string.IsNullOrEmpty(name) || ItemManager.Instance == null || ItemManager.Instance.allItems == null)
            {
                return null;
            }

            return ItemManager.Instance.allItems.Values.FirstOrDefault(item => item != null && string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static void ShowStatus(string message)
        {
            if (StatusMessage.Instance != null)
            {
                StatusMessage.Instance.DisplayMessage(message);
            }
        }
    }
}
