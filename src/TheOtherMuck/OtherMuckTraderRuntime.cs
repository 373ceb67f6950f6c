/*
 * Identifies Other Muck traders and lazily fills a TraderInteract's private "buy" and "sell"
 * fields through Harmony's Traverse. The trades come from OtherMuckTraderPolicy and are matched by
 * name against ItemManager's item table. The OtherMuckTraderMarker on the trader holds the world
 * seed and a configured flag, so trades are built at most once per trader, and only after
 * ItemManager has its items.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TheOtherMuck
{
    internal static class OtherMuckTraderRuntime
    {
        public static bool IsOtherMuckTrader(TraderInteract trader)
        {
            return trader != null && trader.GetComponent<OtherMuckTraderMarker>() != null;
        }

        /// <summary>
        /// Matches on any of three signs: a combat-runtime component, a known mob id, or a marker
        /// anywhere in the children, including inactive ones.
        /// </summary>
        public static bool IsOtherMuckTrader(Mob mob)
        {
            return mob != null && (mob.GetComponent<OtherMuckTraderCombatRuntime>() != null
                || TheOtherMuckRuntime.IsOtherMuckTraderMobId(mob.id)
                || mob.GetComponentInChildren<OtherMuckTraderMarker>(true) != null);
        }

        /// <summary>
        /// Returns false when there is no marker or items are not loaded yet, leaving the flag
        /// unset so a later call can try again. Returns true once configured.
        /// </summary>
        public static bool EnsureTradesConfigured(TraderInteract trader)
        {
            if (trader == null)
            {
                return false;
            }

            var marker = trader.GetComponent<OtherMuckTraderMarker>();
            if (marker == null)
            {
                return false;
            }

            if (marker.TradesConfigured)
            {
                return true;
            }

            if (ItemManager.Instance == null || ItemManager.Instance.allItems == null)
            {
                return false;
            }

            var inventory = OtherMuckTraderPolicy.BuildInventory(marker.WorldSeed);
            var traverse = Traverse.Create(trader);
            // The trader's "buy" list gets the policy's sale offers, which the player buys. "sell"
            // gets the buyback offers.
            traverse.Field("buy").SetValue(ResolveTrades(inventory.SaleOffers, "sale"));
            traverse.Field("sell").SetValue(ResolveTrades(inventory.BuybackOffers, "buyback"));
            // Set even when some offers failed to resolve and were skipped, so those offers are
            // never retried for this trader.
            marker.MarkTradesConfigured();
            return true;
        }

        /// <summary>
        /// The side text appears only in the warning. The result can be shorter than offers, or
        /// empty.
        /// </summary>
        private static List<WoodmanTrades.Trade> ResolveTrades(
            IReadOnlyList<OtherMuckTraderOffer> offers,
            string side)
        {
            var trades = new List<WoodmanTrades.Trade>();
            foreach (var offer in offers)
            {
                var item = ResolveItem(offer);
                if (item == null)
                {
                    Debug.LogWarning($"[TheOtherMuck] Could not resolve Other Muck Trader {side} item '{offer.ItemName}'; skipping offer.");
                    continue;
                }

                trades.Add(new WoodmanTrades.Trade
                {
                    item = item,
                    amount = offer.Amount,
                    price = offer.Price
                });
            }

            return trades;
        }

        /// <summary>
        /// Tries CandidateNames in order and returns the first item whose name matches ignoring
        /// case. Each name scans all items linearly.
        /// </summary>
        private static InventoryItem ResolveItem(OtherMuckTraderOffer offer)
        {
            if (offer == null || ItemManager.Instance == null || ItemManager.Instance.allItems == null)
            {
                return null;
            }

            foreach (var candidateName in offer.CandidateNames)
            {
                var item = ItemManager.Instance.allItems.Values.FirstOrDefault(candidate =>
                    candidate != null && string.Equals(candidate.name, candidateName, System.StringComparison.OrdinalIgnoreCase));
                if (item != null)
                {
                    return item;
                }
            }

            return null;
        }
    }
}
