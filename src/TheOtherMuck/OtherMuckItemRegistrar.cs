/*
 * Adds the mod's items to the game's item table after ItemManager.InitAllItems runs, and puts
 * Scuba Gear into a crafting tab when CraftingUI wakes. Each new item is built from an existing
 * one (Coal, a blue gem, a helmet) and given the next free id. It is then appended to both
 * allItems and allScriptableItems and cached by name in RegisteredItems. Each register step first
 * looks its name up and reuses an existing item, so rerunning InitAllItems adds no duplicates.
 * Scuba Gear's recipe points at Black Lung, so Black Lung is registered first.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace TheOtherMuck
{
    [HarmonyPatch]
    internal static class OtherMuckItemRegistrar
    {
        [HarmonyPatch(typeof(ItemManager), "InitAllItems"), HarmonyPostfix]
        private static void RegisterItems()
        {
            ItemManager manager = ItemManager.Instance;
            // Returns on an empty table because every item here is built from an existing entry.
            if (manager == null || manager.allItems == null || manager.allItems.Count == 0)
                return;
            RegisterCoalLikeItem("Obsidian Ore", "big, black, hard", false);
            RegisterCoalLikeItem("Black Lung", "the children yearn for the mines", true);
            RegisterPortalKey();
            RegisterScubaGear();
            MuckshroomRuntime.Register();
        }

        [HarmonyPatch(typeof(CraftingUI), "Awake"), HarmonyPostfix]
        private static void AddScubaGearToCrafting(CraftingUI __instance)
        {
            InventoryItem scuba = FindRegisteredItem("Scuba Gear");
            if (__instance == null || scuba == null || __instance.tabs == null)
                return;
            // A tab labelled Armor (S) wins. Otherwise the first tab that lacks Scuba Gear but
            // already holds a helmet-tagged item receives it.
            if (TryAddScubaToTab(FindTabByName(__instance, "Armor (S)"), scuba))
            {
                Debug.Log("[TheOtherMuck] Added Scuba Gear to Armor (S) crafting tab.");
                return;
            }
            foreach (CraftingUI.Tab tab in __instance.tabs)
                if (tab != null && tab.items != null && !tab.items.Any(item => item != null && item.id == scuba.id)
                    && tab.items.Any(item => item != null && item.tag == InventoryItem.ItemTag.ArmorHelmet))
                {
                    TryAddScubaToTab(tab, scuba);
                    Debug.Log("[TheOtherMuck] Added Scuba Gear to helmet crafting tab.");
                    return;
                }
        }

        public static InventoryItem FindRegisteredItem(string name)
        {
            InventoryItem item;
            // Checks the cache first, then searches the live table case-insensitively, so items
            // this class never registers, such as Obsidian Bar, are still found.
            return RegisteredItems.TryGetValue(name, out item) ? item : FindItem(name);
        }

        private static void RegisterCoalLikeItem(string itemName, string description, bool important)
        {
            InventoryItem existing = FindItem(itemName);
            // Reusing the existing entry keeps a repeated InitAllItems from adding a second copy
            // under a new id.
            if (existing != null) { RegisteredItems[itemName] = existing; return; }
            InventoryItem coal = FindItem("Coal");
            if (coal == null) { Debug.LogWarning("[TheOtherMuck] Could not add " + itemName + " because Coal was missing."); return; }
            ItemManager manager = ItemManager.Instance;
            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            // The fields below are set explicitly after Copy, overriding what Coal carries for
            // recipe, processing and fuel.
            item.Copy(coal, 1);
            item.name = itemName;
            item.description = description;
            // The next id is one past the largest key: keys 0 to 120 give 121, and an empty table
            // would give 0 through DefaultIfEmpty(-1).
            item.id = manager.allItems.Keys.DefaultIfEmpty(-1).Max() + 1;
            item.amount = 1;
            item.max = 69;
            item.stackable = true;
            item.craftable = false;
            item.requirements = new InventoryItem.CraftRequirement[0];
            item.stationRequirement = null;
            item.processable = false;
            item.processedItem = null;
            item.processTime = 0f;
            item.fuel = null;
            item.tag = InventoryItem.ItemTag.None;
            item.important = important;
            item.rarity = important ? InventoryItem.ItemRarity.Rare : InventoryItem.ItemRarity.Common;
            AddItem(manager, item);
            RegisteredItems[itemName] = item;
            Debug.Log("[TheOtherMuck] Added item: " + item.name + " (id " + item.id + ").");
        }
        private static void RegisterScubaGear()
        {
            InventoryItem existing = FindItem("Scuba Gear");
            if (existing != null) { RegisteredItems["Scuba Gear"] = existing; return; }
            // The helmet serves as the template and the Anvil as the crafting station, and the
            // recipe needs Black Lung and Obsidian Bar. If any of them is missing, the item is
            // skipped.
            InventoryItem helmet = FindHelmetTemplate(), anvil = FindItem("Anvil");
            InventoryItem bar = FindRegisteredItem("Obsidian Bar"), black = FindRegisteredItem("Black Lung");
            if (helmet == null || anvil == null || bar == null || black == null)
            { Debug.LogWarning("[TheOtherMuck] Could not add Scuba Gear because helmet, Anvil, Obsidian Bar, or Black Lung was missing."); return; }
            ItemManager manager = ItemManager.Instance;
            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            item.Copy(helmet, 1);
            item.name = "Scuba Gear";
            item.description = "like gills but for people";
            item.id = manager.allItems.Keys.DefaultIfEmpty(-1).Max() + 1;
            item.amount = 1;
            item.max = 1;
            item.stackable = false;
            item.craftable = true;
            item.unlockWithFirstRequirementOnly = false;
            // Amounts come from the ScubaGearRequirements table, keyed by item name.
            item.requirements = new[]{
                new InventoryItem.CraftRequirement{ item=black, amount=OtherMuckSpecialItems.ScubaGearRequirements["Black Lung"] },
                new InventoryItem.CraftRequirement{ item=bar, amount=OtherMuckSpecialItems.ScubaGearRequirements["Obsidian Bar"] }};
            item.craftAmount = 1;
            item.stationRequirement = anvil;
            item.tag = InventoryItem.ItemTag.ArmorHelmet;
            item.type = InventoryItem.ItemType.Armor;
            // Builds a new near-black material from the helmet's, so the template helmet keeps its
            // own look.
            item.material = CreateBlackMaterial(helmet.material);
            item.rarity = InventoryItem.ItemRarity.Rare;
            item.important = true;
            AddItem(manager, item);
            RegisteredItems["Scuba Gear"] = item;
            Debug.Log("[TheOtherMuck] Added craftable Scuba Gear (id " + item.id + ").");
        }
        private static void RegisterPortalKey()
        {
            InventoryItem existing = FindItem("Portal Key");
            if (existing != null) { RegisteredItems["Portal Key"] = existing; return; }
            // Tries three spellings of the gem's name in turn.
            InventoryItem blueGem = FindItem("Blue Gem") ?? FindItem("Gem Blue") ?? FindItem("Blue_Gem");
            if (blueGem == null) { Debug.LogWarning("[TheOtherMuck] Could not add Portal Key because Blue Gem was missing."); return; }
            ItemManager manager = ItemManager.Instance;
            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            item.Copy(blueGem, 1);
            item.name = "Portal Key";
            item.description = "a chunk of Smeagull";
            item.id = manager.allItems.Keys.DefaultIfEmpty(-1).Max() + 1;
            item.amount = 1; item.max = 1; item.stackable = false; item.craftable = false;
            item.requirements = new InventoryItem.CraftRequirement[0];
            item.stationRequirement = null;
            item.tag = InventoryItem.ItemTag.None;
            // The icon is drawn at runtime instead of being taken from the gem.
            item.sprite = CreatePortalKeySprite();
            item.material = CreatePortalKeyMaterial(blueGem.material);
            item.rarity = InventoryItem.ItemRarity.Rare;
            item.important = true;
            AddItem(manager, item);
            RegisteredItems["Portal Key"] = item;
            Debug.Log("[TheOtherMuck] Added item: " + item.name + " (id " + item.id + ").");
        }

        private static InventoryItem FindHelmetTemplate()
        {
            // Tries the named helmets from first to last, then any item tagged ArmorHelmet. It
            // returns null if neither search finds one.
            foreach (string name in new[] { "Obamium Helmet", "Adamantite Helmet", "Mithril Helmet", "Iron Helmet" })
            { InventoryItem item = FindItem(name); if (item != null) return item; }
            return ItemManager.Instance.allItems.Values.FirstOrDefault(item => item != null && item.tag == InventoryItem.ItemTag.ArmorHelmet);
        }
        private static void AddItem(ItemManager manager, InventoryItem item)
        {
            // Because ids are one past the current maximum, this Add does not meet an existing
            // key.
            manager.allItems.Add(item.id, item);
            // Rebuilds the array with the item appended, since arrays cannot grow in place.
            manager.allScriptableItems = manager.allScriptableItems.Concat(new[] { item }).ToArray();
        }
        private static CraftingUI.Tab FindTabByName(CraftingUI craftingUi, string tabName)
        {
            if (craftingUi == null || craftingUi.tabs == null || craftingUi.tabParent == null || string.IsNullOrEmpty(tabName)) return null;
            // Tabs are paired with tabParent children by index. The smaller of the two counts
            // bounds the loop, so neither index runs past its end.
            int count = Math.Min(craftingUi.tabs.Length, craftingUi.tabParent.childCount);
            for (int i = 0; i < count; i++)
            {
                TextMeshProUGUI label = craftingUi.tabParent.GetChild(i).GetComponentInChildren<TextMeshProUGUI>();
                if (label != null && string.Equals(label.text, tabName, StringComparison.OrdinalIgnoreCase)) return craftingUi.tabs[i];
            }
            return null;
        }
        private static bool TryAddScubaToTab(CraftingUI.Tab tab, InventoryItem scuba)
        {
            // Returns false when the item is already in the tab, so a second Awake does not add it
            // twice.
            if (tab == null || tab.items == null || scuba == null || tab.items.Any(item => item != null && item.id == scuba.id)) return false;
            tab.items = tab.items.Concat(new[] { scuba }).ToArray();
            return true;
        }
        private static Material CreateBlackMaterial(Material source)
        {
            // Copies the source material so the template's material stays unaltered. With no
            // source, it builds one on the Standard shader.
            Material material = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
            material.name = "Scuba Gear Material";
            material.color = new Color(0.02f, 0.025f, 0.03f, 1f);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            return material;
        }
        private static Material CreatePortalKeyMaterial(Material source)
        {
            Material material = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
            material.name = "Portal Key Material";
            material.color = new Color(0.42f,0.43f,0.45f,1f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic",0.35f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness",0.82f);
            // Only properties the shader has are set, and emission needs its keyword enabled to
            // show.
            if (material.HasProperty("_EmissionColor")) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor",new Color(0.08f,0.10f,0.12f,1f)); }
            return material;
        }
        private static Sprite CreatePortalKeySprite()
        {
            Texture2D texture = new Texture2D(64,64,TextureFormat.RGBA32,false);
            texture.name="Portal Key Icon";
            Vector2 center=new Vector2(31.5f,31.5f);
            // Draws a 64x64 diamond. A pixel is inside when nx + ny is at most 1, so the corner
            // pixel (0,0), with nx = ny = 1, stays transparent.
            for(int y=0;y<64;y++)for(int x=0;x<64;x++)
            {
                float nx=Mathf.Abs(x-center.x)/31.5f,ny=Mathf.Abs(y-center.y)/31.5f,diamond=nx+ny;
                if(diamond>1f){texture.SetPixel(x,y,Color.clear);continue;}
                // Brightness falls from 0.78 at the center to 0.28 at the edge. The left half is
                // raised by 0.08 and the right half lowered by 0.04, so the pixel just left of
                // center comes to about 0.84.
                float value=Mathf.Lerp(0.78f,0.28f,diamond)+(x<center.x?0.08f:-0.04f);
                texture.SetPixel(x,y,new Color(value,value,value+0.02f,1f));
            }
            // Uploads without mipmaps and frees the CPU copy, so the pixels cannot be read back
            // afterward.
            texture.Apply(false,true);
            // At 64 pixels per unit, the sprite is one unit wide, pivoted at its center.
            return Sprite.Create(texture,new Rect(0,0,64,64),new Vector2(0.5f,0.5f),64f);
        }
        private static InventoryItem FindItem(string name)
        {
            if (string.IsNullOrEmpty(name) || ItemManager.Instance == null || ItemManager.Instance.allItems == null) return null;
            // Linear, case-insensitive search by name, where the first match wins.
            return ItemManager.Instance.allItems.Values.FirstOrDefault(item => item != null && string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Static and case-insensitive, so entries persist across item-table rebuilds and are
        /// overwritten whenever a name is registered again.
        /// </summary>
        private static readonly Dictionary<string, InventoryItem> RegisteredItems = new Dictionary<string, InventoryItem>(StringComparer.OrdinalIgnoreCase);
    }
}
