// What Unity loads for the game and no more, handed to the stand-in's scene loader in build order: the
// game's menu scene (build index 0: the menu, the lobby and its settings; the first time, the persistent
// network controller with Steam, the network client and the item table) and the game scene that the
// start packet loads (the game manager, the local player, the hotbar and inventory, the world managers).
// The game's content is not in the stand-in: the base items (the ones the pack copies by name, with the
// type and tag it reads), powerups and mobs listed here are the run's input.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using T = InventoryItem.ItemType;
using G = InventoryItem.ItemTag;

/// <summary>
/// Builds every scene object in code: AddToBuild registers the two scene loaders, and BaseItems,
/// Powerups and Mobs make the item, powerup and mob lists that LoadMenu and LoadGame hand to the
/// game's managers.
/// </summary>
public static class MuckScenes
{
    public static void AddToBuild()
    {
        // Position in the array is the build index, so LoadScene(0) runs LoadMenu; the second
        // entry takes its name from GameManager.GameSceneName, the game's own constant, rather
        // than from a literal.
        SceneManager.BuildScenes = new (string, System.Action)[] { ("Menu", LoadMenu), (GameManager.GameSceneName, LoadGame) };
    }

    /// <summary>
    /// Each call returns new instances. The stations and the bars and wheat are made before the
    /// array because later recipes refer to these exact objects, not to names. Only the furnace and
    /// the anvil get prefabs, and those carry interaction components.
    /// </summary>
    public static InventoryItem[] BaseItems()
    {
        InventoryItem workbench = Make("Workbench", T.Buildable), anvil = Make("Anvil", T.Buildable), furnace = Make("Furnace", T.Buildable);
        furnace.prefab = new GameObject("Furnace Prefab") { isPrefabAsset = true };
        furnace.prefab.AddComponent<FurnaceSync>();
        furnace.prefab.AddComponent<ChestInteract>();
        anvil.prefab = new GameObject("Anvil Prefab") { isPrefabAsset = true };
        // The anvil's crafting interaction is set to the Anvil state; the weapons and armor below
        // name this same anvil instance as their station.
        anvil.prefab.AddComponent<CraftingInteract>().state = OtherInput.CraftingState.Anvil;
        // Kept in locals so that Req can point at these instances; a second Make call with the
        // same name would make a separate object that no recipe uses.
        InventoryItem adamantiteBar = Make("Adamantite bar"), obamiumBar = Make("Obamium bar"), wheat = Make("Wheat");
        // An entry is craftable only when it is given req: Dough and the eight armor pieces. The
        // three Adamantite weapons name the anvil as their station but have no requirements, so
        // they stay uncraftable.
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
        // Smelting is given by name suffix, and both "Ore" and lowercase "ore" are checked so that
        // all five ore entries match; bars, coal and the other items do not.
        foreach (InventoryItem ore in items.Where(item => item.name.EndsWith("Ore") || item.name.EndsWith("ore")))
        {
            ore.processable = true;
            ore.processType = InventoryItem.ProcessType.Smelt;
            ore.processTime = 10f;
        }
        return items;
    }

    /// <summary>
    /// Every field the game reads gets a uniform default. damage sets both attack and resource
    /// damage. armor is 5 for any tagged item, food included, and 0 for untagged ones. craftable
    /// follows whether req was passed. A null req becomes an empty array, so code that walks
    /// requirements never meets null. Each call makes its own material, 16x16 sprite and mesh, all
    /// named after the item.
    /// </summary>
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
        item.material = new Material(Shader.Find("Standard")) { name = name };
        item.sprite = Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
        item.mesh = new Mesh { name = name };
        return item;
    }

    /// <summary>
    /// Makes one Powerup per name, in argument order; a call with no names returns an empty array.
    /// </summary>
    private static Powerup[] Powerups(params string[] names)
    {
        return names.Select(name => { Powerup powerup = ScriptableObject.CreateInstance<Powerup>(); powerup.name = name; return powerup; }).ToArray();
    }

    /// <summary>The game's one set of mob kinds, one name a kind, as every part of the mod reads them: the Wyvern flies, the Cow is passive, Bob is the grounded dragon, the rest are hostile ground mobs.</summary>
    public static MobType.MobBehaviour Kind(string name) => name == "Bob" ? MobType.MobBehaviour.GroundedDragon : name == "Wyvern" ? MobType.MobBehaviour.Flying : name == "Cow" ? MobType.MobBehaviour.Passive : MobType.MobBehaviour.Enemy;

    /// <summary>
    /// Ids come from each name's position (Goblin 0 through Cow 8), so reordering the array changes
    /// every mob id. Gronk, Chief and Bob are bosses, and behaviour comes from Kind.
    /// </summary>
    public static MobType[] Mobs()
    {
        string[] names = { "Goblin", "Wolf", "Dave", "Golem", "Gronk", "Chief", "Bob", "Wyvern", "Cow" };
        return names.Select((name, id) =>
        {
            MobType type = ScriptableObject.CreateInstance<MobType>();
            type.name = name;
            type.id = id;
            type.boss = name == "Gronk" || name == "Chief" || name == "Bob";
            type.behaviour = Kind(name);
            type.mobPrefab = new GameObject(name + " Prefab") { isPrefabAsset = true };
            // Only Bob's prefab gets BobMob. Every prefab, Bob's included, gets a HitableMob with
            // 100 max HP.
            if (name == "Bob") type.mobPrefab.AddComponent<BobMob>();
            type.mobPrefab.AddComponent<HitableMob>().maxHp = 100;
            return type;
        }).ToArray();
    }

    private static InventoryItem.CraftRequirement Req(InventoryItem item, int amount)
    {
        return new InventoryItem.CraftRequirement { item = item, amount = amount };
    }

    /// <summary>
    /// Runs on every load of scene 0. The persistent network object and the item manager are
    /// created only while NetworkController.Instance is null. Later loads rebuild only the menu,
    /// the lobby visuals and the settings objects.
    /// </summary>
    public static void LoadMenu()
    {
        if (NetworkController.Instance == null)
        {
            var network = new GameObject("NetworkController");
            Object.DontDestroyOnLoad(network);
            network.AddComponent<NetworkController>();
            network.AddComponent<SteamManager>();
            network.AddComponent<SteamLobby>();
            network.AddComponent<LocalClient>();
            network.AddComponent<SteamPacketManager>();
            // The item manager is parented under the network object, which is marked
            // DontDestroyOnLoad. Its item and powerup lists are all assigned before InitAllItems
            // is called.
            ItemManager items = new GameObject("ItemManager").AddComponent<ItemManager>();
            items.transform.SetParent(network.transform, false);
            items.allScriptableItems = BaseItems();
            items.powerupsWhite = Powerups("Dumbbell");
            items.powerupsBlue = Powerups("Orange Juice");
            items.powerupsOrange = Powerups("Berserk");
            items.InitAllItems();
        }
        var menu = new GameObject("Menu");
        MenuUI menuUi = menu.AddComponent<MenuUI>();
        menuUi.mainUi = Child("Main", menu.transform);
        menuUi.lobbyUi = Child("Lobby UI", menu.transform);
        // Lobby UI starts inactive, so only the main UI with its HostButton is shown at first.
        menuUi.lobbyUi.SetActive(false);
        menuUi.startBtn = Child("HostButton", menuUi.mainUi.transform, typeof(Button));
        LobbyVisuals visuals = menu.AddComponent<LobbyVisuals>();
        visuals.menuUi = menuUi;
        // There are four lobby slots. For each one the player object is placed 3 units further
        // along x, gets a body renderer with two materials named Skin and Eye, and starts
        // inactive; a name text and a name tag are also made.
        visuals.lobbyPlayers = new GameObject[4];
        visuals.playerNames = new TextMeshProUGUI[4];
        visuals.lobbyPlayerNames = new LobbyPlayerName[4];
        for (int i = 0; i < 4; i++)
        {
            visuals.lobbyPlayers[i] = Child("LobbyPlayer" + i, menu.transform);
            visuals.lobbyPlayers[i].transform.position = new Vector3(i * 3f, 0f, 0f);
            Child("Body", visuals.lobbyPlayers[i].transform).AddComponent<MeshRenderer>().materials = new[] { new Material(Shader.Find("Standard")) { name = "Skin" }, new Material(Shader.Find("Standard")) { name = "Eye" } };
            visuals.lobbyPlayers[i].SetActive(false);
            visuals.playerNames[i] = Child("Name" + i, menu.transform).AddComponent<TextMeshProUGUI>();
            visuals.lobbyPlayerNames[i] = Child("Tag" + i, menu.transform).AddComponent<LobbyPlayerName>();
        }
        // The pack's lobby panel builds its shell under this LobbySettings object
        // (MuckPackLobbyUi.TryCreate).
        LobbySettings settings = Child("LobbySettings", menu.transform).AddComponent<LobbySettings>();
        // StartButton sits under an extra StartRow object, so it is a grandchild of LobbySettings,
        // not a direct child.
        settings.startButton = Child("StartButton", Child("StartRow", settings.transform).transform, typeof(Button));
        Child("Label", settings.startButton.transform).AddComponent<TextMeshProUGUI>();
        // The status text object is a sibling of StatusMessage, not its child; the component holds
        // it only by reference.
        Child("StatusMessage", menu.transform).AddComponent<StatusMessage>().text = Child("StatusText", menu.transform).AddComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// Builds the game scene from nothing on every load: the game manager, the world with its
    /// managers, a local player and the HUD. None of these objects is marked DontDestroyOnLoad.
    /// </summary>
    public static void LoadGame()
    {
        GameManager game = new GameObject("GameManager").AddComponent<GameManager>();
        // Mask with only the Ground layer's bit set. If no layer has that name, NameToLayer
        // returns -1, and 1 << -1 in C# gives only the top bit.
        game.whatIsGround = 1 << LayerMask.NameToLayer("Ground");
        game.gameoverUi = Child("GameoverUI", game.transform, typeof(GameoverUI));
        game.gameoverUi.SetActive(false);
        var world = new GameObject("World");
        world.AddComponent<World>().water = Child("Water", world.transform).transform;
        world.AddComponent<GameLoop>();
        world.AddComponent<MobManager>();
        // MobSpawner gets a new Mobs() array on each game load, so the mob type objects are new
        // for every match while their ids stay 0-8.
        world.AddComponent<MobSpawner>().allMobs = Mobs();
        world.AddComponent<MobZoneManager>();
        world.AddComponent<ResourceManager>();
        var player = new GameObject("Player");
        player.AddComponent<PlayerStatus>();
        player.AddComponent<PlayerMovement>();
        player.AddComponent<PowerupInventory>();
        var hud = new GameObject("UI");
        InventoryUI inventory = hud.AddComponent<InventoryUI>();
        // There are 24 inventory cells and 7 hotkey cells, and each holder numbers its cells from
        // 0.
        inventory.inventoryParent = Cells("Inventory", hud.transform, 24);
        inventory.hotkeysTransform = Cells("Hotkeys", hud.transform, 7);
        // hotkeyCells is read from the hotkey holder's children. allCells is copied from cells
        // only after FillCellList has run, so the copy sees what it filled.
        inventory.hotkeyCells = inventory.hotkeysTransform.GetComponentsInChildren<InventoryCell>();
        inventory.FillCellList();
        inventory.allCells = inventory.cells.ToArray();
        hud.AddComponent<UseInventory>();
        hud.AddComponent<Hotbar>();
        hud.AddComponent<PowerupUI>();
    }

    /// <summary>
    /// SetParent(parent, false) keeps the new object's local transform, so its local position stays
    /// at the origin of the parent.
    /// </summary>
    private static GameObject Child(string name, Transform parent, params System.Type[] components)
    {
        var child = new GameObject(name, components);
        child.transform.SetParent(parent, false);
        return child;
    }

    /// <summary>
    /// Returns the holder's transform, not the cells; callers read the cells back through
    /// GetComponentsInChildren.
    /// </summary>
    private static Transform Cells(string name, Transform parent, int count)
    {
        Transform holder = Child(name, parent).transform;
        for (int i = 0; i < count; i++)
        {
            Child("Cell " + i, holder).AddComponent<InventoryCell>().cellId = i;
        }
        return holder;
    }
}
