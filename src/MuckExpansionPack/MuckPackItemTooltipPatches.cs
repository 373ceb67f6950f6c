/*
 * Adds a stat line under the game's item tooltip when the pointer enters an inventory cell; the
 * patch reads the hovered item, and MuckPackItemTooltipPolicy formats the text.
 */
using System.Globalization;
using HarmonyLib;

namespace MuckExpansionPack;

/// <summary>
/// Renders combat and bow statistics below the item tooltip.
/// </summary>
[HarmonyPatch]
internal static class MuckPackItemTooltipPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryCell), nameof(InventoryCell.OnPointerEnter))]
    private static void InventoryCellOnPointerEnterPostfix(InventoryCell __instance, UnityEngine.EventSystems.PointerEventData eventData)
    {
        // Crafting cells and a missing tooltip are skipped, which leaves the game's text as it
        // was.
        if (__instance == null || __instance.currentItem == null || __instance.cellType == InventoryCell.CellType.Crafting || ItemInfo.Instance == null || ItemInfo.Instance.text == null)
        {
            return;
        }

        InventoryItem item = __instance.currentItem;
        // Bows with a bow component show draw speed, taken from attackSpeed, and projectile speed;
        // any other item goes through GetStatLine.
        string statLine = item.type == InventoryItem.ItemType.Bow && item.bowComponent != null
            ? MuckPackItemTooltipPolicy.GetBowStatLine(item.attackSpeed, item.bowComponent.projectileSpeed)
            : MuckPackItemTooltipPolicy.GetStatLine(item.type, item.attackDamage, item.resourceDamage);
        if (!string.IsNullOrEmpty(statLine))
        {
            ItemInfo.Instance.SetText(ItemInfo.Instance.text.text + "\n" + statLine, false);
        }
    }
}

public static class MuckPackItemTooltipPolicy
{
    /// <summary>
    /// Values print with up to two decimals in invariant culture: 1.256 becomes "1.26x" and 2
    /// becomes "2x".
    /// </summary>
    public static string GetBowStatLine(float drawSpeed, float projectileSpeed) =>
        "Draw Speed: " + drawSpeed.ToString("0.##", CultureInfo.InvariantCulture) + "x\n" +
        "Projectile Speed: " + projectileSpeed.ToString("0.##", CultureInfo.InvariantCulture) + "x";

    public static string GetStatLine(InventoryItem.ItemType itemType, int attackDamage, int resourceDamage) =>
        GetStatLine(itemType, attackDamage, resourceDamage, null, 1f);

    /// <summary>
    /// Bows yield an empty string here, so callers handle them separately. A sword yields "Damage:
    /// 12", and an axe with 12 and 30 yields "Damage: 12" and "Resource Damage: 30" on two lines.
    /// Other types yield nothing, which the patch skips.
    /// </summary>
    public static string GetStatLine(InventoryItem.ItemType itemType, int attackDamage, int resourceDamage, int? arrowDamage, float bowPowerupMultiplier)
    {
        if (itemType == InventoryItem.ItemType.Bow)
        {
            return string.Empty;
        }

        if (itemType == InventoryItem.ItemType.Sword)
        {
            return "Damage: " + attackDamage;
        }

        if (itemType == InventoryItem.ItemType.Pickaxe || itemType == InventoryItem.ItemType.Axe)
        {
            return "Damage: " + attackDamage + "\nResource Damage: " + resourceDamage;
        }

        return string.Empty;
    }
}
