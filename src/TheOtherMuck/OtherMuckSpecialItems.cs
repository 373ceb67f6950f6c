/*
 * Identifies scuba gear by a case-insensitive name match and checks whether it is in the first
 * armor slot. Two pure predicates turn the equipped, underwater and grounded flags into stamina
 * drain and regeneration decisions. A case-insensitive table maps item names to counts for scuba
 * gear.
 */
using System;
using System.Collections.Generic;

namespace TheOtherMuck;

public static class OtherMuckSpecialItems
{
    public const string CoalName = "Coal";
    public const string ObsidianOreName = "Obsidian Ore";
    public const string ObsidianBarName = "Obsidian Bar";
    public const string RubberName = ObsidianOreName;
    public const string BlackLungName = "Black Lung";
    public const string PortalKeyName = "Portal Key";
    public const string ScubaGearName = "Scuba Gear";

    public static bool IsScubaGear(InventoryItem item) => item != null &&
        string.Equals(item.name, ScubaGearName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only armor slot 0 counts; a null status, or a null or empty armor array, gives false.
    /// </summary>
    public static bool IsScubaEquipped(PlayerStatus status) => status != null &&
        status.armor != null && status.armor.Length > 0 && IsScubaGear(status.armor[0]);

    public static bool ShouldDrainUnderwaterStamina(bool scubaEquipped, bool underwater) =>
        underwater && !scubaEquipped;

    /// <summary>
    /// Being grounded always allows regeneration; otherwise it needs both scuba and water, so
    /// (true, true, false) gives true and (false, true, false) gives false.
    /// </summary>
    public static bool CanRegenerateStamina(bool scubaEquipped, bool underwater, bool grounded) =>
        grounded || (scubaEquipped && underwater);

    public static readonly IReadOnlyDictionary<string, int> ScubaGearRequirements =
        new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { BlackLungName, 1 },
            { ObsidianBarName, 5 }
        };
}
