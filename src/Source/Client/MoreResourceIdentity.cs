/*
 * Derives display names and builds loot tables for ore resources. Each table is a fresh
 * ScriptableObject instance in which the given item replaces whatever a template dropped. dropOne
 * is off, so entries are not reduced to a single pick.
 */
using UnityEngine;

namespace MoreMod
{
    public static class MoreResourceIdentity
    {
        public static string GetEntityName(MoreItemDefinition definition)
        {
            if (definition == null || string.IsNullOrEmpty(definition.ItemName))
            {
                return string.Empty;
            }

            // Only a trailing, case-sensitive " Ore" is removed. "Titanium Ore" becomes
            // "Titanium", while "Obamium ore" stays unchanged.
            return definition.ItemName.EndsWith(" Ore")
                ? definition.ItemName.Substring(0, definition.ItemName.Length - " Ore".Length)
                : definition.ItemName;
        }

        public static bool ShouldUseSingleDropTable(MoreItemDefinition definition)
        {
            return definition != null && definition.Processable;
        }

        public static bool ShouldForceDropOne(MoreItemDefinition definition)
        {
            // Never force drops.
            return false;
        }

        public static LootDrop CreateSingleDropTable(InventoryItem dropItem, int amount)
        {
            LootDrop lootDrop = ScriptableObject.CreateInstance<LootDrop>();
            // dropItem must not be null, because its name is read here.
            lootDrop.name = dropItem.name + " Drop Table";
            lootDrop.dropOne = false;
            lootDrop.loot = new LootDrop.LootItems[]
            {
                new LootDrop.LootItems
                {
                    // This is a single entry with chance 1.0 and equal min and max, so every drop
                    // yields exactly amount items.
                    item = dropItem,
                    amountMin = amount,
                    amountMax = amount,
                    dropChance = 1.0f
                }
            };
            return lootDrop;
        }

        public static LootDrop CreateDropTableLikeTemplate(InventoryItem dropItem, HitableResource templateResource, int fallbackAmount)
        {
            // With a usable template table, every entry is copied with its amounts and chance kept
            // but its item replaced, so the new ore inherits the template's drop odds.
            if (templateResource != null && templateResource.dropTable != null && templateResource.dropTable.loot != null && templateResource.dropTable.loot.Length > 0)
            {
                LootDrop lootDrop = ScriptableObject.CreateInstance<LootDrop>();
                lootDrop.name = dropItem.name + " Drop Table";
                lootDrop.dropOne = false;
                lootDrop.loot = new LootDrop.LootItems[templateResource.dropTable.loot.Length];
                for (int i = 0; i < lootDrop.loot.Length; i++)
                {
                    LootDrop.LootItems source = templateResource.dropTable.loot[i];
                    lootDrop.loot[i] = new LootDrop.LootItems
                    {
                        item = dropItem,
                        amountMin = source.amountMin,
                        amountMax = source.amountMax,
                        dropChance = source.dropChance
                    };
                }
                return lootDrop;
            }

            // Otherwise the amount is the template's positive amount, or else the fallback, but
            // never below 1, and the range widens to amount + 2. A template amount of 4 gives 4 to
            // 6; a missing template with a fallback of 0 gives 1 to 3.
            int resolvedAmount = Mathf.Max(1, templateResource != null && templateResource.amount > 0 ? templateResource.amount : fallbackAmount);
            LootDrop fallbackDrop = CreateSingleDropTable(dropItem, resolvedAmount);
            if (fallbackDrop.loot != null && fallbackDrop.loot.Length > 0)
            {
                fallbackDrop.loot[0].amountMax = Mathf.Max(fallbackDrop.loot[0].amountMin, resolvedAmount + 2);
            }

            return fallbackDrop;
        }
    }
}
