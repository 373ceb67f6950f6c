/*
 * Holds trader offers and inventories as read-only data, plus two components. A marker component
 * records the world seed that trades were set up for. A panel updater repositions the trade panel
 * whenever the screen size changes and refreshes all trade states every 0.15 seconds of unscaled
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TheOtherMuck
{
    public sealed class OtherMuckTraderOffer
    {
        public OtherMuckTraderOffer(string itemName, int amount, int price, params string[] aliases)
        {
            ItemName = itemName;
            Amount = amount;
            Price = price;
            // The item name always comes first, followed by aliases. Empty aliases and
            // case-insensitive duplicates are skipped. For example, ("Coin", 1, 5, "coin", "Gold",
            // "") yields ["Coin", "Gold"].
            List<string> names = new List<string> { itemName };
            if (aliases != null)
            {
                foreach (string alias in aliases)
                {
                    if (!string.IsNullOrEmpty(alias) &&
                        !names.Contains(alias, StringComparer.OrdinalIgnoreCase))
                    {
                        names.Add(alias);
                    }
                }
            }
            CandidateNames = names;
        }

        public string ItemName { get; private set; }
        public int Amount { get; private set; }
        public int Price { get; private set; }
        public IReadOnlyList<string> CandidateNames { get; private set; }
    }

    public sealed class OtherMuckTraderInventory
    {
        public OtherMuckTraderInventory(
            IReadOnlyList<OtherMuckTraderOffer> saleOffers,
            IReadOnlyList<OtherMuckTraderOffer> buybackOffers)
        {
            SaleOffers = saleOffers;
            BuybackOffers = buybackOffers;
        }

        public IReadOnlyList<OtherMuckTraderOffer> SaleOffers { get; private set; }
        public IReadOnlyList<OtherMuckTraderOffer> BuybackOffers { get; private set; }
    }

    internal sealed class OtherMuckTraderMarker : MonoBehaviour
    {
        public int WorldSeed { get; private set; }
        public bool TradesConfigured { get; private set; }

        public void Configure(int worldSeed)
        {
            // Only a change of seed, or a marker not yet configured, clears TradesConfigured.
            // MarkTradesConfigured must be called once setup is done.
            if (TradesConfigured && WorldSeed == worldSeed)
            {
                return;
            }

            WorldSeed = worldSeed;
            TradesConfigured = false;
        }

        public void MarkTradesConfigured()
        {
            TradesConfigured = true;
        }
    }

    internal sealed class OtherMuckTraderPanelUpdater : MonoBehaviour
    {
        private float nextRefresh;
        /// <summary>
        /// Width and height start at 0, so the first LateUpdate always positions the panel.
        /// </summary>
        private int width;
        private int height;

        private void LateUpdate()
        {
            if (width != Screen.width || height != Screen.height)
            {
                width = Screen.width;
                height = Screen.height;
                OtherMuckTraderUiRuntime.PositionBesideInventory();
            }

            // Unscaled time keeps the 0.15s refresh running while the time scale is 0.
            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }

            nextRefresh = Time.unscaledTime + 0.15f;
            OtherMuckTraderUiRuntime.RefreshAllTradeStates();
        }
    }
}
