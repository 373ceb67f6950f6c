// What Unity loads for the game and no more: the objects of the game's menu scene (Steam, the lobby, the
// network client, the game manager, the item table and the menu) and, once a match has started, of its
// game scene (the local player, the hotbar and inventory, the world managers). The game's content is not
// in the stand-in: the base items listed here are the run's input, the ones the pack copies by name.
using System.Linq;
using Steamworks;
using UnityEngine;

public static class MuckScenes
{
    public static readonly string[] BaseItemNames =
    {
        "Coal", "Apple", "Wolfskin Helmet", "Mithril bar", "Adamantite bar", "Obamium bar", "Iron bar", "Anvil", "Furnace", "Workbench",
        "Dark Oak Wood", "Wood", "Rock", "Red Gem", "Green Gem", "Pink Gem", "Yellow Gem", "Blue Gem", "Lightningball", "Fireball",
        "Adamantite Sword", "Adamantite Pickaxe", "Adamantite Axe", "Torch", "Coin",
    };

    public static void LoadMenu()
    {
        SteamClient.SteamId = 100UL;
        SteamClient.Name = "Host";
        SteamClient.IsValid = true;
        var network = new GameObject("SteamManager");
        Object.DontDestroyOnLoad(network);
        network.AddComponent<SteamManager>();
        network.AddComponent<SteamLobby>();
        network.AddComponent<LocalClient>();
        network.AddComponent<SteamPacketManager>();
        new GameObject("GameManager").AddComponent<GameManager>();
        ItemManager items = new GameObject("ItemManager").AddComponent<ItemManager>();
        items.allScriptableItems = BaseItemNames.Select(name =>
        {
            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            item.name = name;
            item.mesh = new Mesh { name = name };
            item.material = new Material(Shader.Find("Standard")) { name = name };
            if (name == "Apple") item.tag = InventoryItem.ItemTag.Food;
            return item;
        }).ToArray();
        items.InitAllItems();
        var menu = new GameObject("Menu");
        MenuUI menuUi = menu.AddComponent<MenuUI>();
        menuUi.mainUi = new GameObject("Main");
        menuUi.lobbyUi = new GameObject("Lobby UI");
        menuUi.mainUi.transform.SetParent(menu.transform, false);
        menuUi.lobbyUi.transform.SetParent(menu.transform, false);
        menuUi.lobbyUi.SetActive(false);
        menu.AddComponent<LobbyVisuals>().menuUi = menuUi;
        menu.AddComponent<LobbySettings>();
    }

    public static void LoadGame()
    {
        var world = new GameObject("World");
        world.AddComponent<GameLoop>();
        world.AddComponent<MobManager>();
        world.AddComponent<MobSpawner>();
        world.AddComponent<ResourceManager>();
        var player = new GameObject("Player");
        player.AddComponent<PlayerStatus>();
        player.AddComponent<PlayerMovement>();
        player.AddComponent<PowerupInventory>();
        var hud = new GameObject("UI");
        InventoryUI inventory = hud.AddComponent<InventoryUI>();
        inventory.inventoryParent = Cells("Inventory", hud.transform, 24);
        inventory.hotkeysTransform = Cells("Hotkeys", hud.transform, 7);
        inventory.hotkeyCells = inventory.hotkeysTransform.GetComponentsInChildren<InventoryCell>();
        inventory.FillCellList();
        hud.AddComponent<UseInventory>();
        hud.AddComponent<Hotbar>();
    }

    private static Transform Cells(string name, Transform parent, int count)
    {
        var holder = new GameObject(name);
        holder.transform.SetParent(parent, false);
        for (int i = 0; i < count; i++)
        {
            var cell = new GameObject("Cell " + i);
            cell.transform.SetParent(holder.transform, false);
            cell.AddComponent<InventoryCell>().cellId = i;
        }
        return holder.transform;
    }
}
