/*
 * Decides from the death-inventory setting whether items are kept; the vanilla drop runs exactly
 * otherwise.
 */
namespace MuckExpansionPack;

public static class MuckPackDeathInventoryPolicy
{
    public static bool ShouldKeepItems(MuckPackSettings settings)
    {
        // Null settings drop items.
        return settings != null && settings.DeathInventoryRule == PackDeathInventoryRule.KeepInventory;
    }

    public static bool ShouldRunVanillaInventoryDrop(MuckPackSettings settings)
    {
        return !ShouldKeepItems(settings);
    }
}
