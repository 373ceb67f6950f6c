using System.Linq;
using TMPro;
using UnityEngine;

namespace MuckExpansionPack.Tests
{
    /// <summary>A fresh menu scene, whose item table holds the base game items the pack copies by name, and crafting screens.</summary>
    internal static class ItemContent
    {
        /// <summary>
        /// The scene is cleared and reloaded every time, so the item table starts from the game's
        /// content. Extra items are added after that.
        /// </summary>
        public static ItemManager Init(params InventoryItem[] extra)
        {
            Scene.Clear();
            Scene.Load(0);
            if (extra.Length > 0)
            {
                Add(extra);
            }
            return ItemManager.Instance;
        }

        /// <summary>Adds items the game's content lacks to its item table, which is filled again as at start.</summary>
        public static void Add(params InventoryItem[] items)
        {
            ItemManager.Instance.allScriptableItems = ItemManager.Instance.allScriptableItems.Concat(items).ToArray();
            // InitAllItems rebuilds allItems from allScriptableItems, so ids and lookups see the
            // added items.
            ItemManager.Instance.InitAllItems();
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
            // Deactivated before AddComponent, so Awake waits until the caller activates it. By
            // then tabs and headers are in place.
            go.SetActive(false);
            CraftingUI ui = go.AddComponent<CraftingUI>();
            ui.tabParent = new GameObject("Tabs", typeof(RectTransform)).transform;
            ui.tabParent.SetParent(go.transform, false);
            foreach (CraftingUI.Tab tab in tabs)
            {
                // One header per tab, in tab order, so tabParent child i belongs to tabs[i].
                GameObject header = new GameObject(TabLabels[tab], typeof(RectTransform));
                header.transform.SetParent(ui.tabParent, false);
                TextMeshProUGUI label = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                label.transform.SetParent(header.transform, false);
                label.text = TabLabels[tab];
            }
            ui.tabs = tabs;
            return ui;
        }

        /// <summary>
        /// Static, so labels pile up across tests and are never removed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<CraftingUI.Tab, string> TabLabels = new System.Collections.Generic.Dictionary<CraftingUI.Tab, string>();

        public static InventoryItem Get(string name)
        {
            return ItemManager.Instance.GetItemByName(name);
        }
    }
}
