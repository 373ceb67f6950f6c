using System.Linq;
using TMPro;
using UnityEngine;
using T = InventoryItem.ItemType;
using G = InventoryItem.ItemTag;

namespace MuckExpansionPack.Tests
{
    /// <summary>The base game items the pack copies by name, and a fresh ItemManager filled with them.</summary>
    internal static class ItemContent
    {
        public static ItemManager Init(params InventoryItem[] extra)
        {
            Scene.Clear();
            InventoryItem workbench = Make("Workbench", T.Buildable), anvil = Make("Anvil", T.Buildable), furnace = Make("Furnace", T.Buildable);
            furnace.prefab = new GameObject("Furnace Prefab");
            furnace.prefab.AddComponent<FurnaceSync>();
            furnace.prefab.AddComponent<ChestInteract>();
            anvil.prefab = new GameObject("Anvil Prefab");
            anvil.prefab.AddComponent<CraftingInteract>().state = OtherInput.CraftingState.Anvil;
            InventoryItem adamantiteBar = Make("Adamantite bar"), obamiumBar = Make("Obamium bar"), wheat = Make("Wheat");
            InventoryItem[] items =
            {
                Make("Coin"), Make("Rock"), Make("Coal"), Make("Iron Ore"), Make("Gold Ore"), Make("Mithril Ore"), Make("Adamantite Ore"), Make("Obamium ore"),
                Make("Iron bar"), Make("Mithril bar"), adamantiteBar, obamiumBar, Make("Wood"), Make("Dark Oak Wood"), Make("Bark"), Make("Apple", tag: G.Food),
                Make("Red Gem"), Make("Green Gem"), Make("Blue Gem"), Make("Pink Gem"), Make("Yellow Gem"), Make("Fireball"), Make("Lightningball"),
                workbench, anvil, furnace, Make("Cauldron", T.Buildable), Make("Torch"), Make("Wolfskin Helmet", T.Armor, G.ArmorHelmet),
                wheat, Make("Dough", req: new[] { Req(wheat, 1) }), Make("Meat Soup", tag: G.Food), Make("Apple Pie", tag: G.Food),
                Make("Adamantite Sword", T.Sword, damage: 40, station: anvil), Make("Adamantite Pickaxe", T.Pickaxe, damage: 20, station: anvil), Make("Adamantite Axe", T.Axe, damage: 20, station: anvil),
                Make("Adamantite Helmet", T.Armor, G.ArmorHelmet, station: anvil, req: new[] { Req(adamantiteBar, 5) }),
                Make("Adamantite Chestplate", T.Armor, G.ArmorChestplate, station: anvil, req: new[] { Req(adamantiteBar, 8) }),
                Make("Adamantite Pants", T.Armor, G.ArmorPants, station: anvil, req: new[] { Req(adamantiteBar, 7) }),
                Make("Adamantite Boots", T.Armor, G.ArmorBoots, station: anvil, req: new[] { Req(adamantiteBar, 4) }),
                Make("Obamium Helmet", T.Armor, G.ArmorHelmet, station: anvil, req: new[] { Req(obamiumBar, 5) }),
                Make("Obamium Chestplate", T.Armor, G.ArmorChestplate, station: anvil, req: new[] { Req(obamiumBar, 8) }),
                Make("Obamium Pants", T.Armor, G.ArmorPants, station: anvil, req: new[] { Req(obamiumBar, 7) }),
                Make("Obamium Boots", T.Armor, G.ArmorBoots, station: anvil, req: new[] { Req(obamiumBar, 4) }),
            };
            items = items.Concat(extra).ToArray();
            foreach (InventoryItem ore in items.Where(item => item.name.EndsWith("Ore") || item.name.EndsWith("ore")))
            {
                ore.processable = true;
                ore.processType = InventoryItem.ProcessType.Smelt;
                ore.processTime = 10f;
            }
            ItemManager manager = new GameObject("ItemManager").AddComponent<ItemManager>();
            manager.allScriptableItems = items;
            manager.InitAllItems();
            return manager;
        }

        public static InventoryItem Make(string name, T type = T.Item, G tag = G.None, int damage = 0, InventoryItem station = null, InventoryItem.CraftRequirement[] req = null)
        {
            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            item.name = name;
            item.type = type;
            item.tag = tag;
            item.attackDamage = damage;
            item.resourceDamage = damage;
            item.armor = tag == G.None ? 0 : 5;
            item.max = 69;
            item.amount = 1;
            item.stationRequirement = station;
            item.requirements = req ?? new InventoryItem.CraftRequirement[0];
            item.craftable = req != null;
            item.craftAmount = 1;
            item.material = new Material(Shader.Find("Standard"));
            item.sprite = Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
            item.mesh = new Mesh();
            return item;
        }

        public static CraftingUI.Tab Tab(string label, params InventoryItem[] items)
        {
            CraftingUI.Tab tab = new CraftingUI.Tab { items = items };
            TabLabels[tab] = label;
            return tab;
        }

        /// <summary>A crafting screen (inactive, so its Awake runs when the caller activates it) with one labelled header per tab.</summary>
        public static CraftingUI Crafting(string name, params CraftingUI.Tab[] tabs)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            CraftingUI ui = go.AddComponent<CraftingUI>();
            ui.tabParent = new GameObject("Tabs", typeof(RectTransform)).transform;
            ui.tabParent.SetParent(go.transform, false);
            foreach (CraftingUI.Tab tab in tabs)
            {
                GameObject header = new GameObject(TabLabels[tab], typeof(RectTransform));
                header.transform.SetParent(ui.tabParent, false);
                TextMeshProUGUI label = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                label.transform.SetParent(header.transform, false);
                label.text = TabLabels[tab];
            }
            ui.tabs = tabs;
            return ui;
        }

        private static readonly System.Collections.Generic.Dictionary<CraftingUI.Tab, string> TabLabels = new System.Collections.Generic.Dictionary<CraftingUI.Tab, string>();

        public static InventoryItem.CraftRequirement Req(InventoryItem item, int amount)
        {
            return new InventoryItem.CraftRequirement { item = item, amount = amount };
        }

        public static InventoryItem Get(string name)
        {
            return ItemManager.Instance.GetItemByName(name);
        }
    }
}
