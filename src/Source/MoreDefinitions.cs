/*
 * Central table of the added items, plus the station and item names that other code refers to.
 * Each MoreItemDefinition is built from positional arguments whose meaning lives in that type's
 * constructor. The four bars, four ores and Ebony Wood are then grouped into the Bars, Ores and
 * Materials lists.
 */
namespace MoreMod
{
    using System.Collections.Generic;

    public static class MoreDefinitions
    {
        /// <summary>
        /// Shared names used as strings elsewhere: BobsHeartName keys the debug resource grant, and
        /// BlastFurnaceName is passed to two ore definitions.
        /// </summary>
        public const string BlastFurnaceName = "Blast Furnace";
        public const string DarkAnvilName = "Dark Anvil";
        public const string BobsHeartName = "Bob's Heart";
        public const string EbonyWoodName = "Ebony Wood";

        /// <summary>
        /// Bars use ProcessType.None and ItemType.Item, while the ores below use ProcessType.Smelt
        /// and ItemType.Pickaxe.
        /// </summary>
        public static readonly MoreItemDefinition TitaniumBar = new(
            "Titanium Bar",
            "Adamantite bar",
            "block of titanium",
            new UnityEngine.Color(0.84f, 0.86f, 0.86f, 0.9f),
            false,
            null,
            InventoryItem.ProcessType.None,
            InventoryItem.ItemType.Item,
            0,
            1,
            "Adamantite bar",
            0f,
            0f);

        public static readonly MoreItemDefinition RuneBar = new(
            "Rune Bar",
            "Mithril bar",
            "block of rune",
            new UnityEngine.Color(0.2f, 0.78f, 1f, 0.62f),
            false,
            null,
            InventoryItem.ProcessType.None,
            InventoryItem.ItemType.Item,
            0,
            1,
            "Mithril bar",
            0f,
            0f);

        public static readonly MoreItemDefinition DragonBar = new(
            "Dragon Bar",
            "Obamium bar",
            "block of dragon",
            new UnityEngine.Color(1f, 0.08f, 0.02f, 0.62f),
            false,
            null,
            InventoryItem.ProcessType.None,
            InventoryItem.ItemType.Item,
            0,
            1,
            "Mithril bar",
            0f,
            0f);

        public static readonly MoreItemDefinition ObsidianBar = new(
            "Obsidian Bar",
            "Obamium bar",
            "block of obsidian",
            new UnityEngine.Color(0.055f, 0.065f, 0.085f, 0.95f),
            false,
            null,
            InventoryItem.ProcessType.None,
            InventoryItem.ItemType.Item,
            0,
            1,
            "Obamium bar",
            0f,
            0f);

        /// <summary>
        /// Static fields initialize in declaration order, so the bars must stay above the ores.
        /// Each ore reads its bar's Color and ItemName, and a bar moved below would still be null
        /// here and throw during type initialization.
        /// </summary>
        public static readonly MoreItemDefinition TitaniumOre = new(
            "Titanium Ore",
            "Adamantite Ore",
            "its silver rock",
            TitaniumBar.Color,
            true,
            TitaniumBar.ItemName,
            InventoryItem.ProcessType.Smelt,
            InventoryItem.ItemType.Pickaxe,
            4,
            1,
            "Adamantite Ore",
            1f,
            1f);

        public static readonly MoreItemDefinition RuniteOre = new(
            "Runite Ore",
            "Mithril Ore",
            "its blue rock",
            RuneBar.Color,
            true,
            RuneBar.ItemName,
            InventoryItem.ProcessType.Smelt,
            InventoryItem.ItemType.Pickaxe,
            5,
            1,
            "Mithril Ore",
            1.5f,
            1f);

        /// <summary>
        /// Dragon and Obsidian ores pass BlastFurnaceName as an extra final argument; the Titanium
        /// and Runite ores omit it.
        /// </summary>
        public static readonly MoreItemDefinition DragonOre = new(
            "Dragon Ore",
            "Obamium ore",
            "its red rock",
            DragonBar.Color,
            true,
            DragonBar.ItemName,
            InventoryItem.ProcessType.Smelt,
            InventoryItem.ItemType.Pickaxe,
            6,
            1,
            "Obamium ore",
            2f,
            1f,
            BlastFurnaceName);

        public static readonly MoreItemDefinition ObsidianOre = new(
            "Obsidian Ore",
            "Coal",
            "big, black, hard",
            ObsidianBar.Color,
            true,
            ObsidianBar.ItemName,
            InventoryItem.ProcessType.Smelt,
            InventoryItem.ItemType.Pickaxe,
            5,
            1,
            "Coal",
            1.75f,
            1f,
            BlastFurnaceName);

        /// <summary>
        /// Built like the bars, with no process and ItemType.Item, and named through EbonyWoodName
        /// so the constant and the item cannot drift apart.
        /// </summary>
        public static readonly MoreItemDefinition EbonyWood = new(
            EbonyWoodName,
            "Dark Oak Wood",
            "its black wood",
            new UnityEngine.Color(0.025f, 0.022f, 0.02f, 1f),
            false,
            null,
            InventoryItem.ProcessType.None,
            InventoryItem.ItemType.Item,
            0,
            1,
            "Dark Oak Wood",
            0f,
            0f);

        /// <summary>
        /// Built after every item field, so the arrays hold initialized instances rather than
        /// nulls. Keep them below any new item they list.
        /// </summary>
        public static readonly IReadOnlyList<MoreItemDefinition> Bars = new[]
        {
            TitaniumBar,
            RuneBar,
            DragonBar,
            ObsidianBar,
        };

        public static readonly IReadOnlyList<MoreItemDefinition> Ores = new[]
        {
            TitaniumOre,
            RuniteOre,
            DragonOre,
            ObsidianOre,
        };

        public static readonly IReadOnlyList<MoreItemDefinition> Materials = new[]
        {
            EbonyWood,
        };
    }
}
