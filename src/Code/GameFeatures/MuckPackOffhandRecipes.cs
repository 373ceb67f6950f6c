/*
 * Adds a Dark Torch and a set of shields to the game's item list and then to its crafting menus. A
 * Harmony postfix on ItemManager.InitAllItems builds each item by copying an existing template
 * item, overriding its name, id, recipe, station and visuals, and inserting it into both allItems
 * and allScriptableItems. Each result is cached in a name-keyed dictionary. A second postfix on
 * CraftingUI.Awake reads that cache to append the items to the matching crafting tabs. Items that
 * are never registered are skipped there, so the item list must be filled before the crafting UI
 * wakes for them to appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace MuckExpansionPack
{
    [HarmonyPatch]
    internal static class MuckPackOffhandItemRegistrar
    {
        /// <summary>
        /// Cache keyed by item name, ignoring case, holding either the item created here or an
        /// existing item with the same name; lookups fall back to scanning allItems on a miss.
        /// </summary>
        private static readonly Dictionary<string, InventoryItem> RegisteredItems =
            new Dictionary<string, InventoryItem>(StringComparer.OrdinalIgnoreCase);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemManager), "InitAllItems")]
        private static void RegisterItems()
        {
            ItemManager manager = ItemManager.Instance;
            // With no manager or an empty item list there are no templates to copy, so nothing is
            // registered.
            if (manager == null || manager.allItems == null || manager.allItems.Count == 0)
            {
                return;
            }

            RegisterDarkTorch(manager);
            RegisterShields(manager);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CraftingUI), "Awake")]
        private static void AddOffhandItemsToCraftingTabs(CraftingUI __instance)
        {
            if (__instance == null || __instance.tabs == null)
            {
                return;
            }

            // A missing torch only skips the torch tab; the shield loop below still runs.
            InventoryItem darkTorch = FindRegisteredItem("Dark Torch");
            if (darkTorch != null)
            {
                AddDarkTorchToTorchTab(__instance, darkTorch);
            }

            foreach (MuckPackShieldDefinition definition in MuckPackShieldDefinitions.All)
            {
                InventoryItem shield = FindRegisteredItem(definition.ItemName);
                if (shield != null)
                {
                    AddShieldToWeaponsTab(__instance, shield, definition.StationName);
                }
            }
        }

        public static InventoryItem FindRegisteredItem(string name)
        {
            // On a cache miss this scans allItems by name, so it can still return items not
            // created by this class.
            return RegisteredItems.TryGetValue(name, out InventoryItem cached)
                ? cached
                : FindItem(name);
        }

        private static void RegisterDarkTorch(ItemManager manager)
        {
            // Reusing an item of this name prevents a second insert, which would throw, since
            // AddItem calls Dictionary.Add on the id key.
            InventoryItem existing = FindItem("Dark Torch");
            if (existing != null)
            {
                RegisteredItems["Dark Torch"] = existing;
                return;
            }

            InventoryItem torch = FindItem("Torch");
            InventoryItem coal = FindItem("Coal");
            InventoryItem ebonyWood = FindItem("Ebony Wood");
            InventoryItem workbench = FindItem("Workbench");

            // All four items are required; if any is missing a warning is logged and no torch is
            // added.
            if (torch == null || coal == null || ebonyWood == null || workbench == null)
            {
                Debug.LogWarning("[MuckExpansionPack] Could not add Dark Torch because Torch, Coal, Ebony Wood, or Workbench was missing.");
                return;
            }

            InventoryItem darkTorch = ScriptableObject.CreateInstance<InventoryItem>();
            // Starts from the Torch item through Copy, then overwrites the fields that differ
            // below.
            darkTorch.Copy(torch, 1);

            darkTorch.name = "Dark Torch";
            darkTorch.description = "for advanced darkness";
            // The id comes from MuckPackItemIdPolicy using the name and becomes the key in
            // allItems.
            darkTorch.id = MuckPackItemIdPolicy.GetStableId(darkTorch.name);
            darkTorch.amount = 1;
            darkTorch.max = 69;
            darkTorch.stackable = true;
            darkTorch.craftable = true;
            darkTorch.unlockWithFirstRequirementOnly = false;
            // Recipe: 5 Coal plus 5 Ebony Wood, crafted at the Workbench set on the next lines.
            darkTorch.requirements = new InventoryItem.CraftRequirement[]
            {
                new InventoryItem.CraftRequirement { item = coal, amount = 5 },
                new InventoryItem.CraftRequirement { item = ebonyWood, amount = 5 }
            };
            darkTorch.craftAmount = 1;
            darkTorch.stationRequirement = workbench;
            darkTorch.type = InventoryItem.ItemType.Miscelaneous;
            darkTorch.tag = InventoryItem.ItemTag.None;
            darkTorch.buildable = false;
            darkTorch.grid = false;
            // Only the material is new, a darkened copy; sprite, mesh and prefab are the Torch's
            // own references.
            darkTorch.material = CreateDarkTorchMaterial(torch.material);
            darkTorch.sprite = torch.sprite;
            darkTorch.mesh = torch.mesh;
            darkTorch.prefab = torch.prefab;
            darkTorch.rarity = InventoryItem.ItemRarity.UNCOMMON;

            AddItem(manager, darkTorch);
            RegisteredItems[darkTorch.name] = darkTorch;
            Debug.Log("[MuckExpansionPack] Added craftable offhand item: " + darkTorch.name + " (id " + darkTorch.id + ").");
        }

        private static void RegisterShields(ItemManager manager)
        {
            // Wolfskin items are tried first and an item named "Shield" second; one template
            // serves every shield definition.
            InventoryItem template = FindWolfskinTemplate() ?? FindItem("Shield");
            if (template == null)
            {
                Debug.LogWarning("[MuckExpansionPack] Could not add shields because the wolfskin shield template was missing.");
                return;
            }

            foreach (MuckPackShieldDefinition definition in MuckPackShieldDefinitions.All)
            {
                RegisterShield(manager, template, definition);
            }
        }

        private static void RegisterShield(
            ItemManager manager,
            InventoryItem baseShield,
            MuckPackShieldDefinition definition)
        {
            InventoryItem existing = FindItem(definition.ItemName);
            if (existing != null)
            {
                RegisteredItems[definition.ItemName] = existing;
                return;
            }

            InventoryItem metal = FindItem(definition.MetalItemName);
            // An empty WoodItemName means the recipe has no wood, so no lookup is made.
            InventoryItem wood = string.IsNullOrEmpty(definition.WoodItemName)
                ? null
                : FindItem(definition.WoodItemName);
            InventoryItem station = FindItem(definition.StationName);

            // A wood name that is set but not found counts as missing, like a missing metal or
            // station, and skips only this shield.
            if (metal == null || station == null || (!string.IsNullOrEmpty(definition.WoodItemName) && wood == null))
            {
                Debug.LogWarning(
                    "[MuckExpansionPack] Could not add " + definition.ItemName +
                    " because a recipe item or station was missing.");
                return;
            }

            List<InventoryItem.CraftRequirement> requirements =
                new List<InventoryItem.CraftRequirement>
                {
                    new InventoryItem.CraftRequirement
                    {
                        item = metal,
                        amount = definition.MetalAmount
                    }
                };

            // Wood is added only when found and its amount is positive, so a definition naming a
            // wood with WoodAmount 0 yields a metal-only recipe.
            if (wood != null && definition.WoodAmount > 0)
            {
                requirements.Add(new InventoryItem.CraftRequirement
                {
                    item = wood,
                    amount = definition.WoodAmount
                });
            }

            InventoryItem shield = ScriptableObject.CreateInstance<InventoryItem>();
            shield.Copy(baseShield, 1);

            shield.name = definition.ItemName;
            shield.description = GetShieldDescription(definition);
            shield.id = MuckPackItemIdPolicy.GetStableId(shield.name);
            shield.amount = 1;
            // Shields are single, non-stackable items with armor 0.
            shield.max = 1;
            shield.stackable = false;
            shield.craftable = true;
            shield.unlockWithFirstRequirementOnly = false;
            shield.requirements = requirements.ToArray();
            shield.craftAmount = 1;
            shield.stationRequirement = station;
            shield.type = InventoryItem.ItemType.Shield;
            shield.tag = InventoryItem.ItemTag.None;
            shield.armor = 0;
            // Material and mesh fall back to the template independently, so a visual with a mesh
            // but no material gets the tinted template material together with its own mesh.
            MuckPackShieldVisualAsset visual = MuckPackShieldGlbLoader.Load(definition);
            shield.material = visual != null && visual.Material != null
                ? visual.Material
                : CreateMithrilShieldMaterial(baseShield.material);
            shield.sprite = baseShield.sprite;
            shield.mesh = visual != null && visual.Mesh != null
                ? visual.Mesh
                : baseShield.mesh;
            shield.prefab = baseShield.prefab;
            shield.rarity = InventoryItem.ItemRarity.UNCOMMON;

            AddItem(manager, shield);
            RegisteredItems[shield.name] = shield;
            Debug.Log("[MuckExpansionPack] Added craftable shield: " + shield.name + " (id " + shield.id + ").");
        }

        private static string GetShieldDescription(MuckPackShieldDefinition definition)
        {
            // For DamageReduction 0.6 and BlockingMovementSpeedMultiplier 0.7 this reads "Blocked
            // damage: 60%, Perfect block: 80%, Movement speed while blocking: -30%"; the perfect
            // block figure is fixed.
            return "Blocked damage: " +
                Mathf.RoundToInt(definition.DamageReduction * 100f) +
                "%, Perfect block: " +
                Mathf.RoundToInt(80f) +
                "%, Movement speed while blocking: -" +
                Mathf.RoundToInt((1f - definition.BlockingMovementSpeedMultiplier) * 100f) +
                "%";
        }

        private static InventoryItem FindWolfskinTemplate()
        {
            // Exact names are tried in this order, so the helmet wins when several exist.
            string[] names =
            {
                "Wolfskin Helmet",
                "Wolfskin Chestplate",
                "Wolfskin Pants",
                "Wolfskin Boots",
                "Wolfskin"
            };

            foreach (string name in names)
            {
                InventoryItem item = FindItem(name);
                if (item != null)
                {
                    return item;
                }
            }

            // If no exact name matches, the first item in dictionary enumeration order whose name
            // contains "Wolfskin" is used.
            foreach (InventoryItem item in ItemManager.Instance.allItems.Values)
            {
                if (item != null && item.name != null && item.name.IndexOf("Wolfskin", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return item;
                }
            }

            return null;
        }

        private static void AddDarkTorchToTorchTab(CraftingUI craftingUi, InventoryItem darkTorch)
        {
            foreach (CraftingUI.Tab tab in craftingUi.tabs)
            {
                if (tab == null || tab.items == null)
                {
                    continue;
                }

                bool alreadyPresent = tab.items.Any(item => item != null && item.id == darkTorch.id);
                // Only a tab that already lists Torch and lacks an item with the Dark Torch id
                // qualifies; tabs that already hold it are skipped rather than ending the search.
                if (alreadyPresent || !tab.items.Any(item => item != null && string.Equals(item.name, "Torch", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // Concat builds a new array with the torch appended last.
                tab.items = tab.items.Concat(new[] { darkTorch }).ToArray();
                Debug.Log("[MuckExpansionPack] Added Dark Torch to torch crafting tab.");
                // The torch goes into the first qualifying tab only.
                return;
            }
        }

        private static void AddShieldToWeaponsTab(CraftingUI craftingUi, InventoryItem shield, string stationName)
        {
            // The tab is located by its visible label, then accepted only if it holds weapons or
            // tools for this shield's station.
            int weaponsTab = FindTabIndexByName(craftingUi, "Weapons");
            if (weaponsTab < 0)
            {
                return;
            }

            CraftingUI.Tab tab = craftingUi.tabs[weaponsTab];
            bool alreadyPresent = tab != null &&
                tab.items != null &&
                tab.items.Any(item => item != null && item.id == shield.id);

            // A null tab, a missing item array or an id already present leaves the tab unchanged.
            if (tab == null ||
                tab.items == null ||
                alreadyPresent ||
                !LooksLikeStationWeaponsTab(tab, stationName))
            {
                return;
            }

            tab.items = tab.items.Concat(new[] { shield }).ToArray();
            Debug.Log("[MuckExpansionPack] Added " + shield.name + " to the " + stationName + " weapons crafting tab.");
        }

        private static bool LooksLikeStationWeaponsTab(CraftingUI.Tab tab, string stationName)
        {
            // True when at least one weapon or tool in the tab requires a station whose name
            // matches, ignoring case.
            return tab.items.Any(item =>
                item != null &&
                item.stationRequirement != null &&
                string.Equals(item.stationRequirement.name, stationName, StringComparison.OrdinalIgnoreCase) &&
                (item.type == InventoryItem.ItemType.Weapon || item.type == InventoryItem.ItemType.Tool));
        }

        private static int FindTabIndexByName(CraftingUI craftingUi, string tabName)
        {
            if (craftingUi == null || craftingUi.tabs == null || craftingUi.tabParent == null)
            {
                return -1;
            }

            // The loop is bounded by the smaller count so that index i is valid for both tabs and
            // tabParent's children. Labels are matched to tabs by position, so with 5 tabs and 4
            // children only indices 0 to 3 are checked.
            int count = Math.Min(craftingUi.tabs.Length, craftingUi.tabParent.childCount);
            for (int i = 0; i < count; i++)
            {
                TextMeshProUGUI label = craftingUi.tabParent.GetChild(i).GetComponentInChildren<TextMeshProUGUI>();
                if (label != null && string.Equals(label.text, tabName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        private static Material CreateDarkTorchMaterial(Material source)
        {
            // The source material is cloned so the template's shared material stays unchanged;
            // without a source, a Standard-shader material is created.
            Material material = source != null ? UnityEngine.Object.Instantiate(source) : new Material(Shader.Find("Standard"));
            material.name = "Dark Torch Material";
            material.color = new Color(0.025f, 0.023f, 0.022f, 1f);
            // Properties are set only when the shader declares them, so other shaders keep just
            // the new color.
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.35f);
            }

            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0.1f);
            }

            return material;
        }

        private static Material CreateMithrilShieldMaterial(Material source)
        {
            // Same approach as the torch material, with a blue tint and glossiness only.
            Material material = source != null ? UnityEngine.Object.Instantiate(source) : new Material(Shader.Find("Standard"));
            material.name = "Mithril Shield Material";
            material.color = new Color(0.42f, 0.72f, 0.82f, 1f);
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.45f);
            }

            return material;
        }

        private static InventoryItem FindItem(string name)
        {
            if (string.IsNullOrEmpty(name) || ItemManager.Instance == null || ItemManager.Instance.allItems == null)
            {
                return null;
            }

            // Linear scan ignoring case; with duplicate names the first in enumeration order wins.
            return ItemManager.Instance.allItems.Values.FirstOrDefault(item =>
                item != null &&
                string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static void AddItem(ItemManager manager, InventoryItem item)
        {
            // Dictionary.Add throws on a duplicate id, so callers check by name first;
            // allScriptableItems is rebuilt as a new array holding the added item at the end.
            manager.allItems.Add(item.id, item);
            manager.allScriptableItems = manager.allScriptableItems.Concat(new[] { item }).ToArray();
        }
    }
}
