/*
 * Declares four armor sets and sixteen armor pieces as static, read-only data. Each
 * MoreArmorDefinition ties one piece to its set, a base item name, icon file, slot tag, fixed
 * armor value and crafting station, and it reads its bar item through the set.
 * MoreArmorDefinitions builds the sets first, then the pieces through the Armor helper, then the
 * All list. GetArmorValue returns a piece's own armor value when that value is positive, and
 * otherwise derives one from a supplied obamium armor figure and the set's multiplier.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreMod
{
    /// <summary>
    /// One armor piece as read-only data. The constructor stores every argument unchanged with no
    /// checks, so a null set only fails later, when BarItemName or GetArmorValue reads it.
    /// </summary>
    public sealed class MoreArmorDefinition
    {
        public MoreArmorDefinition(
            MoreArmorSetDefinition set,
            string itemName,
            string baseItemName,
            string description,
            string iconFileName,
            InventoryItem.ItemTag tag,
            int armorValue,
            string stationName)
        {
            Set = set;
            ItemName = itemName;
            BaseItemName = baseItemName;
            Description = description;
            IconFileName = iconFileName;
            Tag = tag;
            ArmorValue = armorValue;
            StationName = stationName;
        }

        public MoreArmorSetDefinition Set { get; }
        public string ItemName { get; }
        public string BaseItemName { get; }
        public string Description { get; }
        /// <summary>
        /// Read through Set on each access, so all four pieces of a set share that set's bar item.
        /// </summary>
        public string BarItemName { get { return Set.BarItemName; } }
        public string IconFileName { get; }
        public InventoryItem.ItemTag Tag { get; }
        public int ArmorValue { get; }
        public string StationName { get; }
        /// <summary>
        /// Fixed at one item per craft for every piece.
        /// </summary>
        public int CraftAmount { get { return 1; } }

        /// <summary>
        /// Returns ArmorValue when it is above zero. Otherwise it returns the larger of
        /// obamiumArmor + 1 and obamiumArmor times the set multiplier rounded up, so a derived
        /// value is at least one above the given figure. Example: ArmorValue 0, obamiumArmor 20 and
        /// multiplier 1.0 give max(21, 20) = 21; with multiplier 1.2 they give max(21, 24) = 24.
        /// </summary>
        public int GetArmorValue(int obamiumArmor)
        {
            return ArmorValue > 0 ? ArmorValue : Mathf.Max(obamiumArmor + 1, Mathf.CeilToInt(obamiumArmor * Set.ArmorMultiplier));
        }
    }

    /// <summary>
    /// Static readonly fields initialize in the order written: sets, then the pieces that read
    /// them, then All. Moving a piece above its set would throw during type initialization, because
    /// Armor reads set.SetName. Moving All above the pieces would fill it with nulls.
    /// </summary>
    public static class MoreArmorDefinitions
    {
        /// <summary>
        /// Titanium trades movement and attack speed for a flat armor bonus, extra strength and
        /// reduced knockback. setBonusText is a separate literal that is not derived from these
        /// numbers, so a change to one needs a matching change to the other.
        /// </summary>
        public static readonly MoreArmorSetDefinition TitaniumSet = new MoreArmorSetDefinition(
            "Titanium",
            "Titanium Bar",
            new Color(0.66f, 0.69f, 0.72f, 1f),
            armorMultiplier: 1.0f,
            staminaDrainMultiplier: 1.0f,
            speedMultiplier: 0.65f,
            staminaRegenMultiplier: 1.0f,
            jumpStaminaDrainMultiplier: 1.0f,
            attackSpeedMultiplier: 0.85f,
            strengthMultiplier: 1.05f,
            flatArmorBonus: 10,
            knockbackMultiplier: 0.7f,
            setBonusText: "<i><color=blue>Set Bonus: +10 armor, +5% strength, knockback resistance, -35% movement speed, -15% attack speed</color></i>");

        /// <summary>
        /// Rune changes only stamina figures: 0.8 for drain and jump drain, 1.2 for regeneration.
        /// Every other multiplier is a neutral 1.0, and there is no flat bonus.
        /// </summary>
        public static readonly MoreArmorSetDefinition RuneSet = new MoreArmorSetDefinition(
            "Rune",
            "Rune Bar",
            new Color(0.2f, 0.78f, 1f, 1f),
            armorMultiplier: 1.0f,
            staminaDrainMultiplier: 0.8f,
            speedMultiplier: 1.0f,
            staminaRegenMultiplier: 1.2f,
            jumpStaminaDrainMultiplier: 0.8f,
            attackSpeedMultiplier: 1.0f,
            strengthMultiplier: 1.0f,
            flatArmorBonus: 0,
            knockbackMultiplier: 1.0f,
            setBonusText: "<i><color=blue>Set Bonus: +20% stamina regen, 20% less stamina drain</color></i>");

        /// <summary>
        /// Dragon raises movement and attack speed by the same 1.15 factor and leaves every other
        /// stat neutral.
        /// </summary>
        public static readonly MoreArmorSetDefinition DragonSet = new MoreArmorSetDefinition(
            "Dragon",
            "Dragon Bar",
            new Color(1f, 0.08f, 0.02f, 1f),
            armorMultiplier: 1.0f,
            staminaDrainMultiplier: 1.0f,
            speedMultiplier: 1.15f,
            staminaRegenMultiplier: 1.0f,
            jumpStaminaDrainMultiplier: 1.0f,
            attackSpeedMultiplier: 1.15f,
            strengthMultiplier: 1.0f,
            flatArmorBonus: 0,
            knockbackMultiplier: 1.0f,
            setBonusText: "<i><color=blue>Set Bonus: +15% movement speed, +15% attack speed</color></i>");

        /// <summary>
        /// Obsidian repeats Titanium's multipliers, bonus and text exactly. Only its name, bar and
        /// color differ, and the color comes from MoreStationDefinitions.
        /// </summary>
        public static readonly MoreArmorSetDefinition ObsidianSet = new MoreArmorSetDefinition(
            "Obsidian",
            "Obsidian Bar",
            MoreStationDefinitions.ObsidianColor,
            armorMultiplier: 1.0f,
            staminaDrainMultiplier: 1.0f,
            speedMultiplier: 0.65f,
            staminaRegenMultiplier: 1.0f,
            jumpStaminaDrainMultiplier: 1.0f,
            attackSpeedMultiplier: 0.85f,
            strengthMultiplier: 1.05f,
            flatArmorBonus: 10,
            knockbackMultiplier: 0.7f,
            setBonusText: "<i><color=blue>Set Bonus: +10 armor, +5% strength, knockback resistance, -35% movement speed, -15% attack speed</color></i>");

        /// <summary>
        /// Builds the item name from the set's SetName, a space and the piece name, so a set named
        /// Titanium with the piece Helmet yields "Titanium Helmet". All other arguments pass
        /// through unchanged.
        /// </summary>
        private static MoreArmorDefinition Armor(
            MoreArmorSetDefinition set,
            string pieceName,
            string baseItemName,
            string description,
            string iconFileName,
            InventoryItem.ItemTag tag,
            int armorValue,
            string stationName)
        {
            return new MoreArmorDefinition(set, set.SetName + " " + pieceName, baseItemName, description, iconFileName, tag, armorValue, stationName);
        }

        /// <summary>
        /// Titanium pieces build on Adamantite items at the Anvil, the only set not made at the
        /// Dark Anvil. Their armor runs 10, 22, 17 and 8 from head to feet.
        /// </summary>
        public static readonly MoreArmorDefinition TitaniumHelmet = Armor(TitaniumSet, "Helmet", "Adamantite Helmet", "it protecc head", "titanium_helmet.png", InventoryItem.ItemTag.ArmorHelmet, 10, "Anvil");
        public static readonly MoreArmorDefinition TitaniumChestplate = Armor(TitaniumSet, "Chestplate", "Adamantite Chestplate", "it protecc chest", "titanium_chestplate.png", InventoryItem.ItemTag.ArmorChestplate, 22, "Anvil");
        public static readonly MoreArmorDefinition TitaniumPants = Armor(TitaniumSet, "Pants", "Adamantite Pants", "it protecc legs", "titanium_pants.png", InventoryItem.ItemTag.ArmorPants, 17, "Anvil");
        public static readonly MoreArmorDefinition TitaniumBoots = Armor(TitaniumSet, "Boots", "Adamantite Boots", "it protecc feet", "titanium_boots.png", InventoryItem.ItemTag.ArmorBoots, 8, "Anvil");

        /// <summary>
        /// Rune uses the same armor numbers as Titanium, but with Obamium base items and the Dark
        /// Anvil.
        /// </summary>
        public static readonly MoreArmorDefinition RuneHelmet = Armor(RuneSet, "Helmet", "Obamium Helmet", "it protecc head", "rune_helmet.png", InventoryItem.ItemTag.ArmorHelmet, 10, "Dark Anvil");
        public static readonly MoreArmorDefinition RuneChestplate = Armor(RuneSet, "Chestplate", "Obamium Chestplate", "it protecc chest", "rune_chestplate.png", InventoryItem.ItemTag.ArmorChestplate, 22, "Dark Anvil");
        public static readonly MoreArmorDefinition RunePants = Armor(RuneSet, "Pants", "Obamium Pants", "it protecc legs", "rune_pants.png", InventoryItem.ItemTag.ArmorPants, 17, "Dark Anvil");
        public static readonly MoreArmorDefinition RuneBoots = Armor(RuneSet, "Boots", "Obamium Boots", "it protecc feet", "rune_boots.png", InventoryItem.ItemTag.ArmorBoots, 8, "Dark Anvil");

        /// <summary>
        /// Each Dragon piece adds one or two armor over its Rune counterpart: 11, 23, 19 and 9.
        /// </summary>
        public static readonly MoreArmorDefinition DragonHelmet = Armor(DragonSet, "Helmet", "Obamium Helmet", "it protecc head", "dragon_helmet.png", InventoryItem.ItemTag.ArmorHelmet, 11, "Dark Anvil");
        public static readonly MoreArmorDefinition DragonChestplate = Armor(DragonSet, "Chestplate", "Obamium Chestplate", "it protecc chest", "dragon_chestplate.png", InventoryItem.ItemTag.ArmorChestplate, 23, "Dark Anvil");
        public static readonly MoreArmorDefinition DragonPants = Armor(DragonSet, "Pants", "Obamium Pants", "it protecc legs", "dragon_pants.png", InventoryItem.ItemTag.ArmorPants, 19, "Dark Anvil");
        public static readonly MoreArmorDefinition DragonBoots = Armor(DragonSet, "Boots", "Obamium Boots", "it protecc feet", "dragon_boots.png", InventoryItem.ItemTag.ArmorBoots, 9, "Dark Anvil");

        /// <summary>
        /// Obsidian pieces, with 12, 24, 20 and 9 armor, take Adamantite bases like Titanium but
        /// are crafted at the Dark Anvil.
        /// </summary>
        public static readonly MoreArmorDefinition ObsidianHelmet = Armor(ObsidianSet, "Helmet", "Adamantite Helmet", "it protecc head", "obsidian_helmet.png", InventoryItem.ItemTag.ArmorHelmet, 12, "Dark Anvil");
        public static readonly MoreArmorDefinition ObsidianChestplate = Armor(ObsidianSet, "Chestplate", "Adamantite Chestplate", "it protecc chest", "obsidian_chestplate.png", InventoryItem.ItemTag.ArmorChestplate, 24, "Dark Anvil");
        public static readonly MoreArmorDefinition ObsidianPants = Armor(ObsidianSet, "Pants", "Adamantite Pants", "it protecc legs", "obsidian_pants.png", InventoryItem.ItemTag.ArmorPants, 20, "Dark Anvil");
        public static readonly MoreArmorDefinition ObsidianBoots = Armor(ObsidianSet, "Boots", "Adamantite Boots", "it protecc feet", "obsidian_boots.png", InventoryItem.ItemTag.ArmorBoots, 9, "Dark Anvil");

        /// <summary>
        /// Holds all sixteen pieces, four per set, each set in helmet, chestplate, pants, boots
        /// order; this is the order in which callers enumerate them.
        /// </summary>
        public static readonly IReadOnlyList<MoreArmorDefinition> All = new[]
        {
            TitaniumHelmet,
            TitaniumChestplate,
            TitaniumPants,
            TitaniumBoots,
            RuneHelmet,
            RuneChestplate,
            RunePants,
            RuneBoots,
            DragonHelmet,
            DragonChestplate,
            DragonPants,
            DragonBoots,
            ObsidianHelmet,
            ObsidianChestplate,
            ObsidianPants,
            ObsidianBoots
        };
    }
}
