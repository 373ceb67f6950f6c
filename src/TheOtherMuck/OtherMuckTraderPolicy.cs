/*
 * Builds a trader's stock from a world seed. The sale list is the fixed soup offer, then one arrow
 * offer drawn from the sale pool, then up to six further distinct sale offers. The buyback list is
 * up to six distinct offers drawn from the buyback pool. Sale and buyback draws use two separate
 * ConsistentRandom instances seeded with the world seed plus different offsets, so the number of
 * draws on one side never shifts the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TheOtherMuck
{
    public static class OtherMuckTraderPolicy
    {
        public const int SaleSeedOffset = 41731;
        public const int BuybackSeedOffset = 41737;

        /// <summary>
        /// Expression-bodied, so the filter over SalePool reruns on every access, including both
        /// uses on the arrow-pick line. The name match ignores case and currently yields the four
        /// arrow offers.
        /// </summary>
        private static IReadOnlyList<OtherMuckTraderOffer> ArrowPool => SalePool
            .Where(x => ArrowNames.Contains(x.ItemName, StringComparer.OrdinalIgnoreCase))
            .ToArray();

        /// <summary>
        /// Never enters the random draw; BuildInventory always puts it first in the sale list.
        /// </summary>
        public static readonly OtherMuckTraderOffer SoupOffer = new OtherMuckTraderOffer(
            "Soup_Sus", 5, 35, "Weird Soup");

        public static readonly IReadOnlyList<string> ArrowNames = new[]
        {
            "Adamantite Arrow", "Fire arrow", "Lightning Arrow", "Water Arrow"
        };

        /// <summary>
        /// Fifteen offers, four of them arrows. The chosen arrow is removed before the six-item
        /// draw; the other three arrows stay eligible.
        /// </summary>
        public static readonly IReadOnlyList<OtherMuckTraderOffer> SalePool = new[]
        {
            new OtherMuckTraderOffer("Rune Sword", 1, 175),
            new OtherMuckTraderOffer("Rune Pickaxe", 1, 150),
            new OtherMuckTraderOffer("Rune Axe", 1, 150),
            new OtherMuckTraderOffer("Dragon Sword", 1, 280),
            new OtherMuckTraderOffer("Dragon Pickaxe", 1, 230),
            new OtherMuckTraderOffer("Dragon Axe", 1, 230),
            new OtherMuckTraderOffer("Ebony Wood", 10, 75),
            new OtherMuckTraderOffer("Obsidian Ore", 5, 80),
            new OtherMuckTraderOffer("Obsidian Bar", 5, 125),
            new OtherMuckTraderOffer("Dragon Ore", 5, 100),
            new OtherMuckTraderOffer("Dragon Bar", 5, 160),
            new OtherMuckTraderOffer("Adamantite Arrow", 25, 75),
            new OtherMuckTraderOffer("Fire arrow", 25, 75),
            new OtherMuckTraderOffer("Lightning Arrow", 25, 75),
            new OtherMuckTraderOffer("Water Arrow", 25, 75),
        };

        /// <summary>
        /// Nine entries, of which six are drawn, so three buyback offers are left out of each
        /// inventory.
        /// </summary>
        public static readonly IReadOnlyList<OtherMuckTraderOffer> BuybackPool = new[]
        {
            new OtherMuckTraderOffer("Ebony Wood", 10, 50),
            new OtherMuckTraderOffer("Obsidian Ore", 5, 50),
            new OtherMuckTraderOffer("Obsidian Bar", 5, 80),
            new OtherMuckTraderOffer("Dragon Ore", 5, 70),
            new OtherMuckTraderOffer("Dragon Bar", 5, 110),
            new OtherMuckTraderOffer("Gold bar", 5, 20, "Bar_Gold"),
            new OtherMuckTraderOffer("Iron bar", 5, 20, "Bar_iron"),
            new OtherMuckTraderOffer("Adamantite bar", 5, 40, "Bar_Adamantite"),
            new OtherMuckTraderOffer("Obamium bar", 5, 60, "Bar_Obamium"),
        };

        public static OtherMuckTraderInventory BuildInventory(int worldSeed)
        {
            var saleRandom = new ConsistentRandom(worldSeed + SaleSeedOffset);
            var arrow = ArrowPool[saleRandom.Next(0, ArrowPool.Count)];
            // Drops only the chosen arrow by case-insensitive name, so it cannot appear twice.
            // This leaves 14 candidates, giving 2 + 6 = 8 sale offers.
            var saleCandidates = SalePool
                .Where(x => !string.Equals(x.ItemName, arrow.ItemName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var saleOffers = new List<OtherMuckTraderOffer> { SoupOffer, arrow };
            // Reuses saleRandom, so these picks continue the stream after the arrow pick and
            // depend on it.
            saleOffers.AddRange(SelectWithoutReplacement(saleCandidates, 6, saleRandom));

            var buybackRandom = new ConsistentRandom(worldSeed + BuybackSeedOffset);
            // ToList gives SelectWithoutReplacement a fresh mutable list, since it removes entries
            // as it goes. Without the copy, the fixed-size array would throw on RemoveAt.
            var buybackOffers = SelectWithoutReplacement(BuybackPool.ToList(), 6, buybackRandom);
            return new OtherMuckTraderInventory(saleOffers, buybackOffers);
        }

        /// <summary>
        /// Mutates candidates by removing each pick. It returns fewer than count offers when
        /// candidates run out, and an empty list when count is zero or candidates is empty.
        /// </summary>
        private static List<OtherMuckTraderOffer> SelectWithoutReplacement(
            List<OtherMuckTraderOffer> candidates,
            int count,
            ConsistentRandom random)
        {
            var selected = new List<OtherMuckTraderOffer>();
            while (selected.Count < count && candidates.Count > 0)
            {
                var index = random.Next(0, candidates.Count);
                selected.Add(candidates[index]);
                candidates.RemoveAt(index);
            }

            return selected;
        }
    }
}
