/*
 * Adds custom items to the game's item catalog after ItemManager.InitAllItems runs, then places
 * the craftable ones into crafting-menu tabs each time a CraftingUI wakes. Registration walks the
 * definition lists in a fixed order: bars, ores, materials, special items, stations, equipment,
 * armor. Each new item is cloned from an existing base item, given the next free id, appended to
 * both allItems and allScriptableItems, and recorded in RegisteredItems. The Awake postfix reads
 * RegisteredItems to put stations into the workbench's "Stations" tab and equipment and armor into
 * other crafting UIs' tabs, so the catalog patch must have run before those tabs can change.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace MoreMod
{
    [HarmonyPatch]
    public static class MoreItemRegistrar
    {
        /// <summary>
        /// Maps each definition's ItemName to the item that represents it, either one newly created
        /// here or one already in the catalog under that name. Keys compare case-insensitively, so
        /// "Mithril Bar" and "mithril bar" share one entry. A non-empty map is what lets the
        /// CraftingUI postfix do any work.
        /// </summary>
        private static readonly Dictionary<string, InventoryItem> RegisteredItems =
            new Dictionary<string, InventoryItem>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Harmony postfix on ItemManager.InitAllItems, so it runs after the base catalog is
        /// filled. Priority.First puts it ahead of other postfixes on the same method. Each
        /// Register method first checks for an item with the same name, so running InitAllItems
        /// again reuses those items and adds no duplicates.
        /// </summary>
        [HarmonyPatch(typeof(ItemManager), "InitAllItems")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void RegisterItems()
        {
            ItemManager itemManager = ItemManager.Instance;
            // With no manager or an empty catalog there is nothing to clone from and no base
            // requirements to resolve, so registration is skipped completely.
            if (itemManager == null || itemManager.allItems == null || itemManager.allItems.Count == 0)
            {
                return;
            }

            // Bars are registered before ores so that an ore whose ProcessedItemName names a bar
            // can resolve it through FindRegisteredItem while the ore is being built.
            foreach (MoreItemDefinition definition in MoreDefinitions.Bars)
            {
                RegisterItem(definition);
            }

            foreach (MoreItemDefinition definition in MoreDefinitions.Ores)
            {
                RegisterItem(definition);
            }

            foreach (MoreItemDefinition definition in MoreDefinitions.Materials)
            {
                RegisterItem(definition);
            }

            foreach (MoreSpecialItemDefinition definition in MoreSpecialItemDefinitions.All)
            {
                RegisterSpecialItem(definition);
            }

            // Stations, equipment and armor come last because their craft requirements are looked
            // up by name in the catalog, and those names may point to bars or materials added in
            // the loops above.
            foreach (MoreStationDefinition definition in MoreStationDefinitions.All)
            {
                RegisterStation(definition);
            }

            foreach (MoreEquipmentDefinition definition in MoreEquipmentDefinitions.All)
            {
                RegisterEquipment(definition);
            }

            foreach (MoreArmorDefinition definition in MoreArmorDefinitions.All)
            {
                RegisterArmor(definition);
            }
        }

        /// <summary>
        /// Harmony postfix on every CraftingUI.Awake; __instance is the UI that just woke. The
        /// workbench gets station entries, handcrafts gets nothing, and any other crafting UI is
        /// handled as an anvil-style menu for equipment and armor.
        /// </summary>
        [HarmonyPatch(typeof(CraftingUI), "Awake")]
        [HarmonyPostfix]
        private static void AddEquipmentToAnvilCrafting(CraftingUI __instance)
        {
            // An empty RegisteredItems means the catalog patch added or found nothing, so there is
            // nothing to place in tabs.
            if (__instance == null || __instance.tabs == null || RegisteredItems.Count == 0)
            {
                return;
            }

            if (OtherInput.Instance != null && __instance == OtherInput.Instance.workbench)
            {
                AddStationsToWorkbench(__instance);
                return;
            }

            if (OtherInput.Instance != null && __instance == OtherInput.Instance.handcrafts)
            {
                return;
            }

            // Pulls the four named items out of whatever tabs hold them and puts them into the
            // "Armor (S)" tab, sorted. This does nothing when that tab label is not present in
            // this UI.
            MoveNamedArmorSetToTab(__instance, "Armor (S)", new[]
            {
                "Obamium Helmet",
                "Obamium Chestplate",
                "Obamium Pants",
                "Obamium Boots"
            });

            foreach (MoreEquipmentDefinition definition in MoreEquipmentDefinitions.All)
            {
                // Definitions whose registration failed have no map entry and are skipped, so a
                // missing base item or requirement only leaves that one item out of the menu.
                if (!RegisteredItems.TryGetValue(definition.ItemName, out InventoryItem item) || item == null)
                {
                    continue;
                }
                AddToMatchingAnvilTab(__instance, item);
            }

            foreach (MoreArmorDefinition definition in MoreArmorDefinitions.All)
            {
                if (!RegisteredItems.TryGetValue(definition.ItemName, out InventoryItem item) || item == null)
                {
                    continue;
                }
                // The policy picks the armor tab name from the definition. AddToMatchingArmorTab
                // falls back to any anvil armor tab that holds the same tag when that tab is
                // missing.
                AddToMatchingArmorTab(__instance, item, MoreStationPolicy.GetArmorCraftingTabName(definition));
            }
        }

        /// <summary>
        /// Appends every registered station to the workbench's "Stations" tab, skipping any whose
        /// id is already listed. Existing entries keep their order and new ones go at the end.
        /// </summary>
        private static void AddStationsToWorkbench(CraftingUI craftingUi)
        {
            int tabIndex = FindTabIndexByName(craftingUi, "Stations");
            if (tabIndex < 0 || craftingUi.tabs[tabIndex] == null)
            {
                return;
            }

            CraftingUI.Tab tab = craftingUi.tabs[tabIndex];
            // A tab whose items array is null is treated as empty, so stations can still be added
            // to it.
            IEnumerable<InventoryItem> existingItems = tab.items ?? new InventoryItem[0];
            foreach (MoreStationDefinition definition in MoreStationDefinitions.All)
            {
                if (!RegisteredItems.TryGetValue(definition.ItemName, out InventoryItem item) || item == null)
                {
                    continue;
                }
                // Each check runs against the growing sequence, which includes stations appended
                // earlier in this loop, so two definitions that resolve to the same item id add it
                // only once.
                if (!existingItems.Any(existing => existing != null && existing.id == item.id))
                {
                    existingItems = existingItems.Concat(new[] { item });
                }
            }
            // The chained Concat sequence is only turned into a real array here, and only this
            // single assignment replaces the tab's contents.
            tab.items = existingItems.ToArray();
        }

        /// <summary>
        /// Returns the mapped item for a definition name, or falls back to a case-insensitive scan
        /// of the whole catalog. This lets it also resolve base-game names that were never
        /// registered here.
        /// </summary>
        public static InventoryItem FindRegisteredItem(string name)
        {
            return RegisteredItems.TryGetValue(name, out InventoryItem item) ? item : FindItem(name);
        }

        /// <summary>
        /// Builds a plain stackable, non-craftable item such as a bar, ore or material. If the name
        /// already exists in the catalog, that item is adopted and nothing new is created.
        /// </summary>
        private static void RegisterItem(MoreItemDefinition definition)
        {
            InventoryItem existing = FindItem(definition.ItemName);
            if (existing != null)
            {
                RegisteredItems[definition.ItemName] = existing;
                return;
            }

            // FindBaseItem tries a chain of fallback names, so this warning only appears when none
            // of those candidates exist in the catalog.
            InventoryItem baseItem = FindBaseItem(definition.BaseItemName);
            if (baseItem == null)
            {
                Debug.LogWarning("[mORE] Could not add " + definition.ItemName + " because base item " + definition.BaseItemName + " was missing.");
                return;
            }
            // The icon can come from a different item than the one cloned for stats. When the
            // policy's name resolves to nothing, the base item's sprite is used instead.
            InventoryItem iconSource = FindBaseItem(MoreIconPolicy.GetSourceItemName(definition)) ?? baseItem;
            // The "Obamium ore" item, if it exists, is passed to the tuning policy as a second
            // input for working out the process time.
            InventoryItem obamiumSmeltable = FindBaseItem("Obamium ore");
            ItemManager itemManager = ItemManager.Instance;

            InventoryItem newItem = ScriptableObject.CreateInstance<InventoryItem>();
            // Copies the base item's fields first. The lines below then overwrite the identity,
            // stacking, crafting and processing fields, so only the fields not reset here keep the
            // base item's values.
            newItem.Copy(baseItem, 1);
            newItem.name = definition.ItemName;
            newItem.description = definition.Description;
            // Uses the next id after the highest key. For example, with keys 0 to 120 the new id
            // is 121, and an empty key set gives -1 + 1 = 0. Every Register method repeats this
            // just before adding, so ids registered in one pass are consecutive.
            newItem.id = itemManager.allItems.Keys.DefaultIfEmpty(-1).Max() + 1;
            newItem.amount = 1;
            // Keeps the base stack limit when it is larger but never drops below 69. A base max of
            // 50 becomes 69, while a base max of 100 stays 100.
            newItem.max = System.Math.Max(baseItem.max, 69);
            newItem.stackable = true;
            newItem.craftable = false;
            newItem.requirements = new InventoryItem.CraftRequirement[0];
            newItem.stationRequirement = null;
            newItem.processable = definition.Processable;
            newItem.processType = definition.ProcessType;
            // Items that cannot be processed get a process time of 0 rather than keeping whatever
            // time came over from the base item.
            newItem.processTime = definition.Processable
                ? MoreTuningPolicy.GetProcessTime(baseItem, obamiumSmeltable, definition)
                : 0f;
            // Resolved once at registration time. A target registered later in the same pass
            // resolves only if the catalog already contains that name.
            newItem.processedItem = string.IsNullOrEmpty(definition.ProcessedItemName)
                ? null
                : FindRegisteredItem(definition.ProcessedItemName);
            // A processable item has the fuel value copied from its base cleared.
            if (definition.Processable)
            {
                newItem.fuel = null;
            }
            newItem.material = MoreMaterials.CreateShinyTransparentMaterial(baseItem.material, definition.Color, definition.ItemName + " Material");
            newItem.sprite = MoreIcons.CreateIconSprite(definition, iconSource.sprite);
            newItem.rarity = InventoryItem.ItemRarity.Iron;
            newItem.tag = InventoryItem.ItemTag.None;

            // The item must go into both the id dictionary and the scriptable-items array. The
            // array is rebuilt with the new item appended because arrays cannot grow in place.
            itemManager.allItems.Add(newItem.id, newItem);
            itemManager.allScriptableItems = itemManager.allScriptableItems.Concat(new[] { newItem }).ToArray();
            RegisteredItems[definition.ItemName] = newItem;

            Debug.Log("[mORE] Added item: " + newItem.name + " (id " + newItem.id + ").");
        }

        /// <summary>
        /// Same flow as RegisterItem, but the item can never be processed, has a fixed stack limit
        /// of 69, carries the Important flag from its definition, and gets a solid material with a
        /// simple recolored icon.
        /// </summary>
        private static void RegisterSpecialItem(MoreSpecialItemDefinition definition)
        {
            InventoryItem existing = FindItem(definition.ItemName);
            if (existing != null)
            {
                RegisteredItems[definition.ItemName] = existing;
                return;
            }

            InventoryItem baseItem = FindBaseItem(definition.BaseItemName);
            // The icon source is looked up before the base item is checked. When it resolves to
            // nothing, the base item's sprite is used in its place.
            InventoryItem iconSource = FindBaseItem(definition.IconSourceItemName) ?? baseItem;
            if (baseItem == null)
            {
                Debug.LogWarning("[mORE] Could not add " + definition.ItemName + " because base item " + definition.BaseItemName + " was missing.");
                return;
            }

            ItemManager itemManager = ItemManager.Instance;
            InventoryItem newItem = ScriptableObject.CreateInstance<InventoryItem>();
            newItem.Copy(baseItem, 1);
            newItem.name = definition.ItemName;
            newItem.description = definition.Description;
            newItem.id = itemManager.allItems.Keys.DefaultIfEmpty(-1).Max() + 1;
            newItem.amount = 1;
            newItem.max = 69;
            newItem.stackable = true;
            newItem.craftable = false;
            newItem.requirements = new InventoryItem.CraftRequirement[0];
            newItem.stationRequirement = null;
            newItem.processable = false;
            newItem.processedItem = null;
            newItem.processTime = 0f;
            newItem.fuel = null;
            newItem.tag = InventoryItem.ItemTag.None;
            newItem.important = definition.Important;
            newItem.material = MoreMaterials.CreateSolidMaterial(baseItem.material, definition.Color, definition.ItemName + " Material", 0.18f, 0.6f);
            newItem.sprite = MoreIcons.CreateSimpleRecoloredSprite(definition.ItemName, definition.Color, iconSource != null ? iconSource.sprite : baseItem.sprite);
            newItem.rarity = InventoryItem.ItemRarity.Iron;

            itemManager.allItems.Add(newItem.id, newItem);
            itemManager.allScriptableItems = itemManager.allScriptableItems.Concat(new[] { newItem }).ToArray();
            RegisteredItems[definition.ItemName] = newItem;

            Debug.Log("[mORE] Added special item: " + newItem.name + " (id " + newItem.id + ").");
        }

        /// <summary>
        /// Builds a craftable, non-stackable placeable station made on the "Workbench" (or on its
        /// own base item when no "Workbench" exists), with a scaled and recolored clone of the base
        /// prefab.
        /// </summary>
        private static void RegisterStation(MoreStationDefinition definition)
        {
            InventoryItem existing = FindItem(definition.ItemName);
            if (existing != null)
            {
                RegisteredItems[definition.ItemName] = existing;
                return;
            }

            InventoryItem baseItem = FindBaseItem(definition.BaseItemName);
            InventoryItem station = FindItem("Workbench") ?? baseItem;
            // BuildRequirements leaves out requirement names it cannot find. Comparing its length
            // with RequiredItems.Count turns any missing ingredient into a skipped station instead
            // of a cheaper recipe.
            var requirements = BuildRequirements(definition);
            if (baseItem == null || station == null || requirements.Length != definition.RequiredItems.Count)
            {
                Debug.LogWarning("[mORE] Could not add " + definition.ItemName + " because base station or requirements were missing.");
                return;
            }

            ItemManager itemManager = ItemManager.Instance;
            InventoryItem newItem = ScriptableObject.CreateInstance<InventoryItem>();
            newItem.Copy(baseItem, 1);
            newItem.name = definition.ItemName;
            newItem.description = definition.Description;
            newItem.id = itemManager.allItems.Keys.DefaultIfEmpty(-1).Max() + 1;
            newItem.amount = 1;
            newItem.max = 1;
            newItem.stackable = false;
            newItem.craftable = true;
            newItem.unlockWithFirstRequirementOnly = false;
            newItem.requirements = requirements;
            newItem.craftAmount = 1;
            newItem.stationRequirement = station;
            // Stations the policy marks for the obsidian glow get that material; all others get a
            // solid tint built with the values 0.35 and 0.82.
            newItem.material = MoreStationPolicy.ShouldUseObsidianGlow(definition.ItemName)
                ? MoreMaterials.CreateObsidianStationMaterial(baseItem.material, definition.ItemName + " Material")
                : MoreMaterials.CreateSolidMaterial(baseItem.material, definition.Color, definition.ItemName + " Material", 0.35f, 0.82f);
            newItem.sprite = MoreIcons.CreateSimpleRecoloredSprite(definition.ItemName, definition.Color, baseItem.sprite);
            newItem.rarity = InventoryItem.ItemRarity.Iron;
            // The definition's Scale multiplies the base scale. A base scale of 1 with a Scale of
            // 1.5 gives 1.5, and the prefab below is scaled the same way.
            newItem.scale = baseItem.scale * definition.Scale;
            newItem.prefab = CloneStationPrefab(baseItem.prefab, definition);

            itemManager.allItems.Add(newItem.id, newItem);
            itemManager.allScriptableItems = itemManager.allScriptableItems.Concat(new[] { newItem }).ToArray();
            RegisteredItems[definition.ItemName] = newItem;

            Debug.Log("[mORE] Added craftable station: " + newItem.name + " (id " + newItem.id + ").");
        }

        /// <summary>
        /// Builds a craftable tool or weapon from a base item. It is made at the station named in
        /// its definition, and its damage values are scaled up from the base.
        /// </summary>
        private static void RegisterEquipment(MoreEquipmentDefinition definition)
        {
            InventoryItem existing = FindItem(definition.ItemName);
            if (existing != null)
            {
                RegisteredItems[definition.ItemName] = existing;
                return;
            }

            InventoryItem baseItem = FindBaseItem(definition.BaseItemName);
            // The station must match an existing catalog item exactly by name, without the
            // fallback chain that base items get.
            InventoryItem station = FindItem(definition.StationName);
            var requirements = BuildRequirements(definition);
            if (baseItem == null || station == null || requirements.Length != definition.RequiredItems.Count)
            {
                Debug.LogWarning("[mORE] Could not add " + definition.ItemName + " because a base item, Anvil, or requirement was missing.");
                return;
            }

            ItemManager itemManager = ItemManager.Instance;
            InventoryItem newItem = ScriptableObject.CreateInstance<InventoryItem>();
            // Copy receives the definition's CraftAmount here, and craftAmount is also set
            // explicitly further down.
            newItem.Copy(baseItem, definition.CraftAmount);
            newItem.name = definition.ItemName;
            newItem.description = definition.Description;
            newItem.id = itemManager.allItems.Keys.DefaultIfEmpty(-1).Max() + 1;
            newItem.amount = 1;
            newItem.max = 1;
            newItem.stackable = false;
            newItem.craftable = true;
            newItem.unlockWithFirstRequirementOnly = false;
            newItem.requirements = requirements;
            newItem.craftAmount = definition.CraftAmount;
            newItem.stationRequirement = station;
            // A positive FixedAttackDamage wins outright. Otherwise the base damage is scaled and
            // rounded up, but it is always at least one above the base. Base 10 with multiplier
            // 1.25 gives ceil(12.5) = 13; with multiplier 1.0 it gives max(10, 11) = 11.
            newItem.attackDamage = definition.FixedAttackDamage > 0
                ? definition.FixedAttackDamage
                : System.Math.Max((int)System.Math.Ceiling(baseItem.attackDamage * definition.AdamantiteStatMultiplier), baseItem.attackDamage + 1);
            // Resource damage uses the same rule: base 4 with multiplier 1.5 gives max(6, 5) = 6,
            // and a multiplier below 1 still yields base + 1.
            newItem.resourceDamage = System.Math.Max((int)System.Math.Ceiling(baseItem.resourceDamage * definition.AdamantiteStatMultiplier), baseItem.resourceDamage + 1);
            newItem.tier = definition.Tier;
            newItem.material = MoreMaterials.CreateEquipmentMaterial(baseItem.material, definition.Color, definition.ItemName + " Material");
            newItem.sprite = MoreIcons.CreateEquipmentIconSprite(definition, baseItem.sprite);
            newItem.mesh = baseItem.mesh;
            newItem.rarity = InventoryItem.ItemRarity.Iron;
            newItem.swingFx = true;

            itemManager.allItems.Add(newItem.id, newItem);
            itemManager.allScriptableItems = itemManager.allScriptableItems.Concat(new[] { newItem }).ToArray();
            RegisteredItems[definition.ItemName] = newItem;

            Debug.Log("[mORE] Added craftable equipment: " + newItem.name + " (id " + newItem.id + ").");
        }

        /// <summary>
        /// Builds a craftable armor piece. It takes stats from the base armor item, its armor value
        /// comes from the definition, and a set-bonus component is attached.
        /// </summary>
        private static void RegisterArmor(MoreArmorDefinition definition)
        {
            InventoryItem existing = FindItem(definition.ItemName);
            if (existing != null)
            {
                RegisteredItems[definition.ItemName] = existing;
                return;
            }

            // Unlike the other Register methods, the armor base uses an exact-name lookup with no
            // fallback chain, so a missing base armor item skips this definition.
            InventoryItem baseItem = FindItem(definition.BaseItemName);
            InventoryItem station = FindItem(definition.StationName);
            var requirements = BuildRequirements(definition);
            // The armor recipe always has exactly one bar requirement, so a length other than one
            // means the bar item was not found.
            if (baseItem == null || station == null || requirements.Length != 1)
            {
                Debug.LogWarning("[mORE] Could not add " + definition.ItemName + " because a base armor item, Anvil, or bar requirement was missing.");
                return;
            }

            ItemManager itemManager = ItemManager.Instance;
            InventoryItem newItem = ScriptableObject.CreateInstance<InventoryItem>();
            newItem.Copy(baseItem, definition.CraftAmount);
            newItem.name = definition.ItemName;
            newItem.description = definition.Description;
            newItem.id = itemManager.allItems.Keys.DefaultIfEmpty(-1).Max() + 1;
            newItem.amount = 1;
            newItem.max = 1;
            newItem.stackable = false;
            newItem.craftable = true;
            newItem.unlockWithFirstRequirementOnly = false;
            newItem.requirements = requirements;
            newItem.craftAmount = definition.CraftAmount;
            newItem.stationRequirement = station;
            // The definition works out the new armor value from the base item's armor value.
            newItem.armor = definition.GetArmorValue(baseItem.armor);
            newItem.tag = definition.Tag;
            newItem.type = InventoryItem.ItemType.Armor;
            newItem.material = CreateArmorMaterial(baseItem.material, definition, definition.ItemName + " Material");
            newItem.mesh = baseItem.mesh;
            newItem.rarity = InventoryItem.ItemRarity.Iron;
            newItem.armorComponent = CreateArmorComponent(definition);

            itemManager.allItems.Add(newItem.id, newItem);
            itemManager.allScriptableItems = itemManager.allScriptableItems.Concat(new[] { newItem }).ToArray();
            RegisteredItems[definition.ItemName] = newItem;

            Debug.Log("[mORE] Added craftable armor: " + newItem.name + " (id " + newItem.id + ").");
        }

        /// <summary>
        /// Turns the equipment's name-to-amount pairs into craft requirements in their listed
        /// order, logging and leaving out any name that is not in the catalog. The caller detects
        /// such gaps by comparing counts.
        /// </summary>
        private static InventoryItem.CraftRequirement[] BuildRequirements(MoreEquipmentDefinition definition)
        {
            var requirements = new List<InventoryItem.CraftRequirement>();
            foreach (var required in definition.RequiredItems)
            {
                InventoryItem item = FindItem(required.Key);
                if (item == null)
                {
                    Debug.LogWarning("[mORE] Missing " + definition.ItemName + " requirement item: " + required.Key);
                    continue;
                }

                requirements.Add(new InventoryItem.CraftRequirement
                {
                    item = item,
                    amount = required.Value
                });
            }

            return requirements.ToArray();
        }

        /// <summary>
        /// Builds a one-entry recipe made of the armor's bar. The amount is copied from the base
        /// armor's first requirement, so the new piece costs as many bars as its base costs of its
        /// first ingredient.
        /// </summary>
        private static InventoryItem.CraftRequirement[] BuildRequirements(MoreArmorDefinition definition)
        {
            InventoryItem barItem = FindItem(definition.BarItemName);
            if (barItem == null)
            {
                Debug.LogWarning("[mORE] Missing " + definition.ItemName + " requirement item: " + definition.BarItemName);
                // The empty array makes the caller's length-one check fail, so the armor is
                // skipped.
                return new InventoryItem.CraftRequirement[0];
            }

            InventoryItem baseItem = FindItem(definition.BaseItemName);
            int amount = 1;
            // When the base has no requirements, the amount stays at 1.
            if (baseItem != null && baseItem.requirements != null && baseItem.requirements.Length > 0)
            {
                amount = baseItem.requirements[0].amount;
            }

            return new[]
            {
                new InventoryItem.CraftRequirement
                {
                    item = barItem,
                    amount = amount
                }
            };
        }

        /// <summary>
        /// Same filtering as the equipment overload: ingredients that are not found are logged and
        /// left out, and RegisterStation rejects the shortened result.
        /// </summary>
        private static InventoryItem.CraftRequirement[] BuildRequirements(MoreStationDefinition definition)
        {
            var requirements = new List<InventoryItem.CraftRequirement>();
            foreach (var required in definition.RequiredItems)
            {
                InventoryItem item = FindItem(required.Key);
                if (item == null)
                {
                    Debug.LogWarning("[mORE] Missing " + definition.ItemName + " requirement item: " + required.Key);
                    continue;
                }

                requirements.Add(new InventoryItem.CraftRequirement
                {
                    item = item,
                    amount = required.Value
                });
            }

            return requirements.ToArray();
        }

        /// <summary>
        /// Tries the tab named for the item's type first ("Tools" or "Weapons"). If that fails, the
        /// item goes into the first tab that does not hold it yet and already contains an
        /// anvil-made item of the same type. If no tab qualifies, the item is not added.
        /// </summary>
        private static void AddToMatchingAnvilTab(CraftingUI craftingUi, InventoryItem item)
        {
            int preferredIndex = FindPreferredToolOrWeaponTabIndex(craftingUi, item);
            // AddItemToTab returns false both when the tab is unusable and when the item is
            // already there, and either case falls through to the scan below.
            if (preferredIndex >= 0 && AddItemToTab(craftingUi.tabs[preferredIndex], item))
            {
                Debug.Log("[mORE] Added " + item.name + " to anvil crafting.");
                return;
            }

            foreach (CraftingUI.Tab tab in craftingUi.tabs)
            {
                if (tab == null || tab.items == null)
                {
                    continue;
                }

                if (tab.items.Any(existing => existing != null && existing.id == item.id))
                {
                    continue;
                }

                if (!LooksLikeMatchingAnvilTab(tab, item.type))
                {
                    continue;
                }

                // The merged list is re-sorted by the policy key, so the new item ends up at its
                // sorted position instead of at the end.
                tab.items = SortNonArmorTabItems(tab.items.Concat(new[] { item }));
                Debug.Log("[mORE] Added " + item.name + " to anvil crafting.");
                return;
            }
        }

        /// <summary>
        /// Mirrors AddToMatchingAnvilTab for armor. It prefers the named tab, otherwise it uses the
        /// first tab holding an anvil-made item with the same tag, and on success the tab is sorted
        /// by grid key and then by armor value.
        /// </summary>
        private static void AddToMatchingArmorTab(CraftingUI craftingUi, InventoryItem item, string preferredTabName)
        {
            int preferredIndex = FindTabIndexByName(craftingUi, preferredTabName);
            if (preferredIndex >= 0 && AddArmorToTab(craftingUi.tabs[preferredIndex], item))
            {
                Debug.Log("[mORE] Added " + item.name + " to " + preferredTabName + " crafting.");
                return;
            }

            foreach (CraftingUI.Tab tab in craftingUi.tabs)
            {
                if (tab == null || tab.items == null)
                {
                    continue;
                }

                if (tab.items.Any(existing => existing != null && existing.id == item.id))
                {
                    continue;
                }

                if (!LooksLikeMatchingArmorTab(tab, item.tag))
                {
                    continue;
                }

                // The fallback sorts every entry with the literal tab name "Armor", while
                // AddArmorToTab asks the policy for each item's own tab name.
                tab.items = tab.items
                    .Concat(new[] { item })
                    .OrderBy(existing => MoreStationPolicy.GetArmorGridSortKey(existing != null ? existing.name : null, existing != null ? existing.tag : InventoryItem.ItemTag.None, "Armor"))
                    .ThenBy(existing => existing != null ? existing.armor : 0)
                    .ToArray();
                Debug.Log("[mORE] Added " + item.name + " to anvil armor crafting.");
                return;
            }
        }

        /// <summary>
        /// Adds one armor item and re-sorts the tab, returning false without changes when the tab
        /// or item is null or the id is already present.
        /// </summary>
        private static bool AddArmorToTab(CraftingUI.Tab tab, InventoryItem item)
        {
            if (tab == null || tab.items == null || item == null || tab.items.Any(existing => existing != null && existing.id == item.id))
            {
                return false;
            }

            // Items are ordered by the policy's grid key first and by armor value second, so
            // pieces with the same key go from lower to higher armor.
            tab.items = tab.items
                .Concat(new[] { item })
                .OrderBy(existing => MoreStationPolicy.GetArmorGridSortKey(existing != null ? existing.name : null, existing != null ? existing.tag : InventoryItem.ItemTag.None, MoreStationPolicy.GetArmorCraftingTabName(existing != null ? existing.name : null)))
                .ThenBy(existing => existing != null ? existing.armor : 0)
                .ToArray();
            return true;
        }

        /// <summary>
        /// Adds a non-armor item and re-sorts the tab; returns false and leaves the tab unchanged
        /// on null input or a duplicate id.
        /// </summary>
        private static bool AddItemToTab(CraftingUI.Tab tab, InventoryItem item)
        {
            if (tab == null || tab.items == null || item == null || tab.items.Any(existing => existing != null && existing.id == item.id))
            {
                return false;
            }

            tab.items = SortNonArmorTabItems(tab.items.Concat(new[] { item }));
            return true;
        }

        private static InventoryItem[] SortNonArmorTabItems(IEnumerable<InventoryItem> items)
        {
            // Null entries are dropped. The rest are ordered by policy key, then resource damage,
            // then attack damage, then name, so ties between tiers fall back to weaker tools first
            // and end in alphabetical order.
            return items
                .Where(existing => existing != null)
                .OrderBy(existing => MoreStationPolicy.GetNonArmorGridSortKey(existing.name, existing.type))
                .ThenBy(existing => existing.resourceDamage)
                .ThenBy(existing => existing.attackDamage)
                .ThenBy(existing => existing.name)
                .ToArray();
        }

        /// <summary>
        /// Returns -1 when the item's type has no preferred tab or the UI has no tab with that
        /// label.
        /// </summary>
        private static int FindPreferredToolOrWeaponTabIndex(CraftingUI craftingUi, InventoryItem item)
        {
            if (craftingUi == null || item == null)
            {
                return -1;
            }

            string preferredTabName = GetPreferredTabName(item);
            if (!string.IsNullOrEmpty(preferredTabName))
            {
                return FindTabIndexByName(craftingUi, preferredTabName);
            }

            return -1;
        }

        private static string GetPreferredTabName(InventoryItem item)
        {
            if (item == null)
            {
                return null;
            }

            // Only these four types have a preferred tab; any other type returns null, and the
            // caller goes on to the anvil-tab scan.
            switch (item.type)
            {
                case InventoryItem.ItemType.Axe:
                case InventoryItem.ItemType.Hoe:
                    return "Tools";
                case InventoryItem.ItemType.Melee:
                case InventoryItem.ItemType.Bow:
                    return "Weapons";
            }

            return null;
        }

        /// <summary>
        /// Moves each named item that exists into the target tab. Items are taken from the tabs
        /// first, then from the catalog, so names missing from the tabs can still be added to the
        /// target.
        /// </summary>
        private static void MoveNamedArmorSetToTab(CraftingUI craftingUi, string targetTabName, IEnumerable<string> itemNames)
        {
            int targetTabIndex = FindTabIndexByName(craftingUi, targetTabName);
            if (targetTabIndex < 0)
            {
                return;
            }

            CraftingUI.Tab targetTab = craftingUi.tabs[targetTabIndex];
            foreach (string itemName in itemNames)
            {
                InventoryItem item = FindInCraftingTabs(craftingUi, itemName) ?? FindItem(itemName);
                if (item == null)
                {
                    continue;
                }

                // Removing the item from every tab before adding it, including from the target tab
                // itself, leaves the item listed once, in sorted position.
                RemoveFromCraftingTabs(craftingUi, item.id);
                AddArmorToTab(targetTab, item);
            }
        }

        /// <summary>
        /// Returns the first item, in tab order, whose name matches case-insensitively, or null.
        /// </summary>
        private static InventoryItem FindInCraftingTabs(CraftingUI craftingUi, string itemName)
        {
            if (craftingUi == null || craftingUi.tabs == null)
            {
                return null;
            }

            foreach (CraftingUI.Tab tab in craftingUi.tabs)
            {
                if (tab == null || tab.items == null)
                {
                    continue;
                }

                InventoryItem existing = tab.items.FirstOrDefault(item => item != null && string.Equals(item.name, itemName, System.StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    return existing;
                }
            }

            return null;
        }

        private static void RemoveFromCraftingTabs(CraftingUI craftingUi, int itemId)
        {
            if (craftingUi == null || craftingUi.tabs == null)
            {
                return;
            }

            foreach (CraftingUI.Tab tab in craftingUi.tabs)
            {
                if (tab == null || tab.items == null)
                {
                    continue;
                }

                // Null entries are kept; only entries with the given id are removed from each tab.
                tab.items = tab.items.Where(existing => existing == null || existing.id != itemId).ToArray();
            }
        }

        /// <summary>
        /// Matches a tab by the text of the first TextMeshPro label under the tabParent child at
        /// the same index. This relies on tabs[i] and child i being the same tab.
        /// </summary>
        private static int FindTabIndexByName(CraftingUI craftingUi, string tabName)
        {
            if (craftingUi == null || craftingUi.tabs == null || craftingUi.tabParent == null || string.IsNullOrEmpty(tabName))
            {
                return -1;
            }

            // Bounded by the smaller count so that neither the tabs array nor the child list is
            // read past its end.
            int count = System.Math.Min(craftingUi.tabs.Length, craftingUi.tabParent.childCount);
            for (int i = 0; i < count; i++)
            {
                TextMeshProUGUI label = craftingUi.tabParent.GetChild(i).GetComponentInChildren<TextMeshProUGUI>();
                if (label != null && string.Equals(label.text, tabName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// A tab counts as a match when it already holds at least one item of the same type whose
        /// station requirement is named "Anvil", case-insensitively.
        /// </summary>
        private static bool LooksLikeMatchingAnvilTab(CraftingUI.Tab tab, InventoryItem.ItemType type)
        {
            return tab.items.Any(item =>
                item != null
                && item.type == type
                && item.stationRequirement != null
                && string.Equals(item.stationRequirement.name, "Anvil", System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Same test as LooksLikeMatchingAnvilTab, but it compares the item tag instead of the item
        /// type.
        /// </summary>
        private static bool LooksLikeMatchingArmorTab(CraftingUI.Tab tab, InventoryItem.ItemTag tag)
        {
            return tab.items.Any(item =>
                item != null
                && item.tag == tag
                && item.stationRequirement != null
                && string.Equals(item.stationRequirement.name, "Anvil", System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds the armor material from the set's visual policy. The policy can force a fresh
        /// Standard-shader material; otherwise the source is copied, or Standard is used when no
        /// source exists.
        /// </summary>
        private static Material CreateArmorMaterial(Material source, MoreArmorDefinition definition, string name)
        {
            MoreArmorSetDefinition set = definition != null ? definition.Set : null;
            Material material = MoreArmorVisualPolicy.ShouldForcePreviewSafeMaterial(set)
                ? new Material(Shader.Find("Standard"))
                : source != null ? new Material(source) : new Material(Shader.Find("Standard"));
            material.name = name;
            material.color = MoreArmorVisualPolicy.GetArmorColor(set);
            // Each property is set only if the shader has it, so copied materials from other
            // shaders do not get writes to properties they lack.
            if (material.HasProperty("_MainTex"))
            {
                // When the policy does not ask for a solid texture, the copied main texture is
                // cleared to null, and the item then shows the flat material color.
                material.mainTexture = MoreArmorVisualPolicy.ShouldUseSolidArmorTexture(set)
                    ? CreateSolidArmorTexture(MoreArmorVisualPolicy.GetArmorColor(set), name)
                    : null;
            }
            if (material.HasProperty("_EmissionColor"))
            {
                // Black emission removes any glow carried over from the copied source material.
                material.SetColor("_EmissionColor", Color.black);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", MoreArmorVisualPolicy.GetMetallic(set));
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", MoreArmorVisualPolicy.GetGlossiness(set));
            }
            return material;
        }

        /// <summary>
        /// Creates a tiny 4x4 single-color texture without mipmaps; 4 × 4 = 16 pixels, which
        /// matches the 16 colors repeated below.
        /// </summary>
        private static Texture2D CreateSolidArmorTexture(Color color, string name)
        {
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false)
            {
                name = name + " Solid Texture",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color[] pixels = Enumerable.Repeat(color, 16).ToArray();
            texture.SetPixels(pixels);
            // Apply uploads the pixels set above; without it the texture would not show the new
            // color.
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Makes a hidden, scene-surviving copy of the base station prefab. It is rescaled, every
        /// renderer is given a new material, it is stamped with the station name, and obsidian
        /// stations also get a shimmer component. Returns null when the base has no prefab.
        /// </summary>
        private static GameObject CloneStationPrefab(GameObject sourcePrefab, MoreStationDefinition definition)
        {
            if (sourcePrefab == null)
            {
                return null;
            }

            GameObject clone = Object.Instantiate(sourcePrefab);
            clone.name = definition.ItemName + " Prefab";
            // Instantiate places the copy in the current scene. DontDestroyOnLoad keeps it alive
            // across scene loads so the item's prefab reference stays valid.
            Object.DontDestroyOnLoad(clone);
            // Deactivating it keeps the template from appearing or running in the world; it is
            // only used as the item's prefab.
            clone.SetActive(false);
            clone.transform.localScale = clone.transform.localScale * definition.Scale;
            // Passing true includes renderers on inactive children, so the whole hierarchy is
            // recolored, not only the active parts.
            Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                // Assigning renderer.material gives each renderer its own material built from its
                // shared one, so the base prefab's materials are left untouched.
                renderer.material = MoreStationPolicy.ShouldUseObsidianGlow(definition.ItemName)
                    ? MoreMaterials.CreateObsidianStationMaterial(renderer.sharedMaterial, definition.ItemName + " World Material")
                    : MoreMaterials.CreateSolidMaterial(renderer.sharedMaterial, definition.Color, definition.ItemName + " World Material", 0.35f, 0.82f);
            }

            StampCustomStationIdentity(clone, definition.ItemName);

            if (MoreStationPolicy.ShouldUseObsidianGlow(definition.ItemName))
            {
                clone.AddComponent<MoreObsidianShimmer>();
            }

            return clone;
        }

        /// <summary>
        /// Passes the root object and station name to StationPlacementAudit.Apply with a third
        /// argument of 0.
        /// </summary>
        public static void StampCustomStationIdentity(GameObject root, string stationName)
        {
            StationPlacementAudit.Apply(root, stationName, 0);
        }

        /// <summary>
        /// Creates the armor's bonus component, named after the item and carrying the set-bonus
        /// text of the definition's Set.
        /// </summary>
        private static ArmorComponent CreateArmorComponent(MoreArmorDefinition definition)
        {
            ArmorComponent component = ScriptableObject.CreateInstance<ArmorComponent>();
            component.name = definition.ItemName + " Armor Bonus";
            component.setBonus = definition.Set.SetBonusText;
            return component;
        }

        /// <summary>
        /// Returns the first catalog item found among the preferred name and a fixed list of
        /// fallback names. A definition whose base name is missing is therefore built from the
        /// first fallback item that exists instead of failing.
        /// </summary>
        private static InventoryItem FindBaseItem(string preferredName)
        {
            string[] candidates =
            {
                preferredName,
                preferredName.Replace("Ore", "ore"),
                "Obamium ore",
                "Adamantite Ore",
                "Mithril Ore",
                "Gold Ore",
                "Iron Ore",
                "Rock",
                "Coal",
                "Spooo Bean",
                "Workbench",
                "Furnace",
                "Anvil"
            };

            foreach (string candidate in candidates)
            {
                InventoryItem item = FindItem(candidate);
                if (item != null)
                {
                    return item;
                }
            }

            return null;
        }

        private static InventoryItem FindItem(string name)
        {
            if (string.IsNullOrEmpty(name) || ItemManager.Instance == null || ItemManager.Instance.allItems == null)
            {
                return null;
            }

            // Linear, case-insensitive scan of every catalog value that returns the first match.
            // This is how the "already exists" checks in each Register method find earlier items
            // by name.
            return ItemManager.Instance.allItems.Values.FirstOrDefault(item =>
                item != null && string.Equals(item.name, name, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
