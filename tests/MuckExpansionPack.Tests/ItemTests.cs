/*
 * Exercises the expansion pack's item content against a scripted game scene. It covers smelting
 * chains, station recipes and placement, furnace speed, armor set bonuses, anvil screen filtering,
 * resource node weights, gem and lightning weapons, stable ids, tooltips, recipe discovery,
 * cauldron doubling, and trade and chest filtering. Each test first calls Init to register the
 * items, then looks items up by name with Get and builds only the components it needs on fresh
 * GameObjects. Network effects are checked by draining the packets the local client sent to Host
 * and splitting each one into 32-bit ints. Client must therefore run before the action under test,
 * so that older packets are already cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;
using static MuckExpansionPack.Tests.ItemContent;

namespace MuckExpansionPack.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, which matters because every test
    /// here rewrites shared singletons such as ItemManager.Instance, Hotbar.Instance and
    /// LocalClient.instance.
    /// </summary>
    [Collection(GameCollection.Name)]
    public sealed class ItemTests
    {
        /// <summary>
        /// The same id serves as the client's serverHost and as the destination SentAll reads
        /// packets for, so the two stay in step.
        /// </summary>
        private const ulong Host = 906UL;

        [Fact]
        public void NewMaterialsSmeltIntoTheirBarsWithOwnMaterialAndIcon()
        {
            Init();
            // Each pair is ore then bar. Runite Ore must yield Rune Bar, so the bar name is not
            // always the ore name with Ore replaced by Bar.
            string[][] pairs = { new[] { "Titanium Ore", "Titanium Bar" }, new[] { "Runite Ore", "Rune Bar" }, new[] { "Dragon Ore", "Dragon Bar" }, new[] { "Obsidian Ore", "Obsidian Bar" } };
            foreach (string[] pair in pairs)
            {
                Assert.True(Get(pair[0]).processable);
                Assert.Same(Get(pair[1]), Get(pair[0]).processedItem);
            }
            // Ores, bars, the wood and the heart each need a material named after the item plus "
            // Material", and a non-null sprite that is not the same object as the Adamantite bar's
            // sprite.
            foreach (string name in new[] { "Titanium Bar", "Rune Bar", "Dragon Bar", "Obsidian Bar", "Titanium Ore", "Ebony Wood", "Bob's Heart" })
            {
                Assert.Equal(name + " Material", Get(name).material.name);
                Assert.NotNull(Get(name).sprite);
                Assert.NotSame(Get("Adamantite bar").sprite, Get(name).sprite);
            }
            Assert.True(Get("Bob's Heart").important);
            // Assert.Single over all registered items fails if Obsidian Ore ends up in allItems
            // more than once, for example under two ids.
            Assert.Single(ItemManager.Instance.allItems.Values, item => item.name == "Obsidian Ore");
        }

        [Fact]
        public void StationsAreCraftedAtTheWorkbenchPlacedNamedAndUnlocked()
        {
            Init();
            InventoryItem blast = Get("Blast Furnace"), dark = Get("Dark Anvil");
            // Requirements are projected to "name:amount" strings and compared in order, so a
            // changed amount or a reordered recipe both fail.
            Assert.Equal(new[] { "Obsidian Ore:15", "Bob's Heart:1" }, blast.requirements.Select(r => r.item.name + ":" + r.amount));
            Assert.Equal(new[] { "Obsidian Bar:5" }, dark.requirements.Select(r => r.item.name + ":" + r.amount));
            Assert.Same(Get("Workbench"), dark.stationRequirement);
            Assert.True(blast.buildable && dark.buildable);

            OtherInput input = new GameObject("Input").AddComponent<OtherInput>();
            // The Stations tab is seeded with only Furnace and Anvil. The two new stations are
            // asserted only after SetActive(true), so they must be added when the workbench UI
            // activates.
            input.workbench = Crafting("Workbench", Tab("Stations", Get("Furnace"), Get("Anvil")));
            input.workbench.gameObject.SetActive(true);
            Assert.Contains(blast, input.workbench.tabs[0].items);
            Assert.Contains(dark, input.workbench.tabs[0].items);

            World();
            // The second argument is the build id. The furnace is then expected in
            // ChestManager.chests under 7001, which is why World must create ChestManager before
            // building.
            GameObject furnace = BuildManager.Instance.BuildItem(blast.id, 7001, Vector3.zero);
            GameObject anvil = BuildManager.Instance.BuildItem(dark.id, 7002, Vector3.one);
            ChestInteract furnaceInteract = furnace.GetComponent<ChestInteract>();
            Assert.Equal(OtherInput.CraftingState.BlastFurnace, furnaceInteract.state);
            Assert.Same(furnace.GetComponent<FurnaceSync>(), ChestManager.Instance.chests[7001]);
            Assert.StartsWith("Blast Furnace", furnaceInteract.GetName());
            // The newline after the anvil's name shows that GetName appends further text on a
            // second line.
            Assert.StartsWith("Dark Anvil\n", anvil.GetComponent<CraftingInteract>().GetName());

            // UiEvents is created before Interact so the anvil interaction has an instance to
            // record its unlock in. The private stationsUnlocked array is read through Traverse
            // and indexed by the station's item id.
            UiEvents events = new GameObject("UiEvents").AddComponent<UiEvents>();
            Inventory();
            anvil.GetComponent<CraftingInteract>().Interact();
            Assert.True(Traverse.Create(events).Field("stationsUnlocked").GetValue<bool[]>()[dark.id]);
        }

        [Fact]
        public void DragonAndObsidianOreSmeltOnlyInTheBlastFurnaceTwiceAsFast()
        {
            Init();
            World();
            FurnaceSync blast = BuildManager.Instance.BuildItem(Get("Blast Furnace").id, 7101, Vector3.zero).GetComponent<FurnaceSync>();
            FurnaceSync plain = BuildManager.Instance.BuildItem(Get("Furnace").id, 7102, Vector3.one).GetComponent<FurnaceSync>();
            // Slot 0 holds coal, slot 1 the ore, and slot 2 is left empty. The same layout is used
            // for both furnaces so that only the station and the ore differ.
            blast.cells = new[] { Get("Coal"), Get("Dragon Ore"), null };
            plain.cells = new[] { Get("Coal"), Get("Obsidian Ore"), null };
            // The plain Furnace must refuse Obsidian Ore while the Blast Furnace accepts Dragon
            // Ore.
            Assert.False(plain.CanProcess());
            Assert.True(blast.CanProcess());
            blast.StartProcessing();
            // timeToProcess is private and is read through Traverse. In the Blast Furnace it must
            // equal half the ore's processTime, so an ore with processTime 10 would take 5,
            // compared to three decimal places.
            Assert.Equal(Get("Dragon Ore").processTime / 2f, Traverse.Create(blast).Field("timeToProcess").GetValue<float>(), 3);
            // The same plain furnace accepts Titanium Ore at its full processTime, which shows the
            // halving belongs to the Blast Furnace and is not applied to every new ore.
            plain.cells[1] = Get("Titanium Ore");
            Assert.True(plain.CanProcess());
            plain.StartProcessing();
            Assert.Equal(Get("Titanium Ore").processTime, Traverse.Create(plain).Field("timeToProcess").GetValue<float>(), 3);
        }

        [Fact]
        public void RuneAndDragonGearGetTheirStatsRecipesAndAnvilTabs()
        {
            Init();
            Assert.Equal(107, Get("Rune Sword").attackDamage);
            Assert.Equal(125, Get("Dragon Sword").attackDamage);
            Assert.Equal(50, Get("Rune Pickaxe").resourceDamage);
            Assert.Equal(65, Get("Dragon Axe").resourceDamage);
            Assert.Equal(7, Get("Dragon Axe").tier);
            Assert.Equal(new[] { "Dragon Bar:5", "Ebony Wood:10", "Bark:5" }, Get("Dragon Axe").requirements.Select(r => r.item.name + ":" + r.amount));
            Assert.Same(Get("Dark Anvil"), Get("Dragon Sword").stationRequirement);

            // The anvil is seeded with Adamantite gear only, Weapons at tab 0 and Tools at tab 1.
            // Rune and Dragon items must be added to the matching tab index when the UI activates.
            CraftingUI anvil = Crafting("Anvil", Tab("Weapons", Get("Adamantite Sword")), Tab("Tools", Get("Adamantite Pickaxe"), Get("Adamantite Axe")));
            anvil.gameObject.SetActive(true);
            Assert.Contains(Get("Rune Sword"), anvil.tabs[0].items);
            Assert.Contains(Get("Dragon Pickaxe"), anvil.tabs[1].items);
            Assert.Contains(Get("Rune Axe"), anvil.tabs[1].items);
        }

        [Fact]
        public void FullArmorSetsGiveTheBonusTheirTextStates()
        {
            Init();
            PlayerStatus status = new GameObject("Player").AddComponent<PlayerStatus>();
            PowerupInventory powerups = status.gameObject.AddComponent<PowerupInventory>();
            PlayerMovement movement = status.gameObject.AddComponent<PlayerMovement>();
            movement.grounded = true;
            Wear(status, "Titanium");
            // setArmor is the ratio with all four Titanium pieces worn.
            float setArmor = status.GetArmorRatio();
            // Swapping the helmet for a plain item with the same armor value breaks the set
            // without changing the raw armor. The ratio must then drop by exactly 0.10, so the set
            // bonus is worth 0.10 of armor ratio and needs all four pieces.
            status.armor[0] = MuckScenes.Make("Plain Helmet");
            status.armor[0].armor = Get("Titanium Helmet").armor;
            Assert.Equal(setArmor - 0.10f, status.GetArmorRatio(), 3);
            // The full set is worn again before the multipliers are read.
            Wear(status, "Titanium");
            Assert.Contains("+10 armor, +5% strength", Get("Titanium Helmet").armorComponent.setBonus);
            // An empty powerup array is passed, so no powerups contribute and the 0.65 speed, 0.85
            // attack speed and 1.05 strength come from the worn set alone.
            Assert.Equal(0.65f, powerups.GetSpeedMultiplier(new int[0]), 3);
            Assert.Equal(0.85f, powerups.GetAttackSpeedMultiplier(new int[0]), 3);
            Assert.Equal(1.05f, powerups.GetStrengthMultiplier(new int[0]), 3);

            // Wear replaces the whole armor array, so the Dragon values of 1.15 are measured
            // without any Titanium bonus left over.
            Wear(status, "Dragon");
            Assert.Equal(1.15f, powerups.GetSpeedMultiplier(new int[0]), 3);
            Assert.Equal(1.15f, powerups.GetAttackSpeedMultiplier(new int[0]), 3);

            Wear(status, "Rune");
            // Starting from 50, the Rune set must add 12 stamina over 60 steps, with the private
            // staminaRegenRate read as 10; stamina is compared to zero decimals.
            status.stamina = 50f;
            Scene.Step(60);
            Assert.Equal(50f + 12f, status.stamina, 0);
            Assert.Equal(10f, Traverse.Create(status).Field("staminaRegenRate").GetValue<float>());
        }

        [Fact]
        public void AnvilScreensShowTheirOwnGridsAndRefuseOtherStationsItems()
        {
            Init();
            World();
            OtherInput input = new GameObject("Input").AddComponent<OtherInput>();
            // The screen has four tabs. Tab 3, "Armor (S)", is expected hidden for the plain anvil
            // and shown for the Dark Anvil.
            CraftingUI screen = Crafting("Anvil UI", Tab("Weapons", Get("Adamantite Sword")), Tab("Tools", Get("Adamantite Axe")), Tab("Armor"), Tab("Armor (S)"));
            screen.gameObject.SetActive(true);
            InventoryUI inventory = Inventory();
            // CraftItem is expected to check the recipe against the station behind this
            // CraftingUi, which is why the screen is attached to the inventory.
            inventory.CraftingUi = screen;
            // A StatusMessage with its own text is needed to observe the rejection message.
            StatusMessage status = new GameObject("Status").AddComponent<StatusMessage>();
            status.text = new GameObject("Text").AddComponent<TextMeshProUGUI>();

            // The helper activates the copy, so the instantiated anvil is live when Interact runs.
            CraftingInteract plainAnvil = Instantiate(Get("Anvil").prefab).GetComponent<CraftingInteract>();
            plainAnvil.Interact();
            // The plain anvil's Tools tab must list exactly these four items in this order: each
            // Adamantite tool followed by its Obamium counterpart, with no Rune or Dragon tools.
            Assert.Equal(new[] { "Adamantite Axe", "Obamium Axe", "Adamantite Pickaxe", "Obamium Pickaxe" }, screen.tabs[1].items.Select(item => item.name));
            Assert.False(screen.tabParent.GetChild(3).gameObject.activeSelf);
            // Crafting a Dark Anvil item at the plain anvil must post the rejection text and leave
            // the single inventory cell empty.
            inventory.CraftItem(Get("Rune Axe"));
            Assert.Equal("Not available at Anvil", status.text.text);
            Assert.Null(inventory.cells[0].currentItem);
            plainAnvil.Interact();

            // The text is cleared so that the later equality check proves no new message was
            // posted at the Dark Anvil.
            status.text.text = string.Empty;
            CraftingInteract darkAnvil = BuildManager.Instance.BuildItem(Get("Dark Anvil").id, 7201, Vector3.zero).GetComponent<CraftingInteract>();
            darkAnvil.Interact();
            Assert.Contains(Get("Rune Axe"), screen.tabs[1].items);
            Assert.True(screen.tabParent.GetChild(3).gameObject.activeSelf);
            // The Dark Anvil's tab 3 must list Scuba Gear.
            Assert.Contains(Get("Scuba Gear"), screen.tabs[3].items);
            inventory.CraftItem(Get("Rune Axe"));
            Assert.Equal(string.Empty, status.text.text);
            // The successful craft puts the Rune Axe into the only inventory cell.
            Assert.Equal("Rune Axe", inventory.cells[0].currentItem.name);
        }

        [Fact]
        public void OreGeneratorsGetObamiumAndTitaniumNodesAndCoalYieldsThree()
        {
            Init();
            GameManager.gameSettings = new GameSettings(1, 0, 0, 0, 0, 0);
            GameObject generator = new GameObject("Resources");
            // Because the object is inactive, Unity defers the generator's Awake and OnEnable
            // until SetActive(true), so they see the seeded prefab list rather than an empty one.
            generator.SetActive(false);
            ResourceGenerator resources = generator.AddComponent<ResourceGenerator>();
            resources.resourcePrefabs = new[] { Node("Adamantite Ore", 100f, 1), Node("Obamium ore", 5f, 1), Node("Coal", 20f, 1) };
            generator.SetActive(true);
            // One step lets the generator's start-up logic run before the weights are read.
            Scene.Step();

            // ToDictionary keys each spawn by its drop item's name and would throw if two nodes
            // dropped the same item.
            Dictionary<string, StructureSpawner.WeightedSpawn> byDrop = resources.resourcePrefabs.ToDictionary(spawn => spawn.prefab.GetComponent<HitableResource>().dropItem.name);
            // Seeded weights were Adamantite 100, Obamium 5 and Coal 20. They must become
            // Adamantite 80, Obamium 10 and Coal 20, plus a new Titanium node at 10.
            Assert.Equal(new[] { 80f, 10f, 10f, 20f }, new[] { "Adamantite Ore", "Obamium ore", "Titanium Ore", "Coal" }.Select(name => byDrop[name].weight));
            HitableResource titanium = byDrop["Titanium Ore"].prefab.GetComponent<HitableResource>();
            Assert.Same(Get("Titanium Ore"), titanium.dropItem);
            Assert.Equal(InventoryItem.ItemType.Pickaxe, titanium.compatibleItem);
            // Coal nodes are seeded with amount 1 and must come out yielding 3.
            Assert.Equal(3, byDrop["Coal"].prefab.GetComponent<HitableResource>().amount);
        }

        [Fact]
        public void GemToolsCarryGlbVisualsIconsHitEffectsAndHeldGlow()
        {
            Init();
            InventoryItem sword = Get("Charizard's Arch Nemesis"), pick = Get("Pop's Pick"), axe = Get("Pink Pony Axe");
            Assert.All(new[] { sword, pick, axe }, item => Assert.Equal(InventoryItem.ItemRarity.Ultra, item.rarity));
            Assert.Equal(new[] { "Red Gem:1", "Obamium bar:5", "Dragon Bar:5", "Fireball:1" }, sword.requirements.Select(r => r.item.name + ":" + r.amount));
            Assert.Equal(7, pick.tier);
            // Each gem tool needs a non-empty mesh that differs from the Adamantite Sword mesh.
            Assert.All(new[] { sword, pick, axe }, item => Assert.True(item.mesh.vertices.Length > 0 && item.mesh != Get("Adamantite Sword").mesh));
            Assert.All(new[] { sword, pick, axe }, item => Assert.NotSame(Get("Adamantite Sword").sprite, item.sprite));

            Hold(sword);
            // Client clears previously sent packets, so Sent only sees the damage packet produced
            // by the call below.
            Client();
            ClientSend.PlayerDamageMob(4, 10, 1f, 0, Vector3.zero, 0);
            int[] sent = Sent(ClientPacketsPlayerDamageMob);
            // The packet carries 50 and 2 at int indices 3 and 5, which differ from the arguments
            // passed. The held sword therefore changes the outgoing values, and the test also
            // expects a RedGemSwordHit object to be spawned.
            Assert.Equal(50, sent[3]);
            Assert.Equal(2, sent[5]);
            Assert.NotNull(GameObject.Find("RedGemSwordHit"));

            Hold(axe);
            // Hitting an object while holding the axe must spawn its spark effect object.
            ClientSend.PlayerHitObject(10, 3, 0, Vector3.zero, 0);
            Assert.NotNull(GameObject.Find("PinkGemAxeResourceSparks"));

            UseInventory use = UseInventory.Instance;
            use.renderTransform = new GameObject("Held").transform;
            // Equipping a gem tool must attach a child with a Light under renderTransform.
            use.SetWeapon(pick);
            Assert.NotNull(use.renderTransform.Find("CodexGemToolHeldEffect").GetComponent<Light>());
            use.SetWeapon(Get("Rock"));
            // Unity destroys objects at the end of the frame, so one step is needed before the
            // held effect can be found missing.
            Scene.Step();
            Assert.Null(use.renderTransform.Find("CodexGemToolHeldEffect"));
        }

        [Fact]
        public void CaptainBoltHitsForAtLeast200WithLightningAndSlowsItsHolder()
        {
            Init();
            InventoryItem bolt = Get("Captain Bolt");
            Assert.Equal(new[] { 200f, 0.55f }, new[] { bolt.attackDamage, bolt.attackSpeed });
            // Hold returns the hotbar, so the PowerupInventory sits on the same object and can see
            // the held item's speed penalty of 0.8.
            PowerupInventory powerups = Hold(bolt).gameObject.AddComponent<PowerupInventory>();
            Assert.Equal(0.8f, powerups.GetSpeedMultiplier(new int[0]), 3);

            PowerupCalculations calculations = new GameObject("Powerups").AddComponent<PowerupCalculations>();
            // A single on-hit effect object is supplied to PowerupCalculations.
            calculations.onHitEffects = new[] { new GameObject("Lightning") };
            Client();
            int lightning = 0;
            // Across 200 hits each damage call must send exactly one damage packet whose index 3
            // reads 200, even though 10 is passed.
            for (int i = 0; i < 200; i++)
            {
                ClientSend.PlayerDamageMob(4, 10, 1f, 0, Vector3.zero, 0);
                List<int[]> sent = SentAll();
                Assert.Equal(200, sent.Single(packet => packet[1] == ClientPacketsPlayerDamageMob)[3]);
                // Packets with id 8 are counted. Accepting 20 to 80 of them over 200 hits allows
                // an observed rate between 10% and 40%.
                lightning += sent.Count(packet => packet[1] == 8);
            }
            Assert.InRange(lightning, 20, 80);

            Hold(Get("Rock"));
            // Swapping the held item to Rock must restore the speed multiplier to 1.
            Assert.Equal(1f, powerups.GetSpeedMultiplier(new int[0]), 3);
        }

        [Fact]
        public void ObamiumToolsAreTierFiveWithDoubleAdamantiteStatsAtTheAnvil()
        {
            Init();
            InventoryItem pickaxe = Get("Obamium Pickaxe"), axe = Get("Obamium Axe");
            // Tier, attack damage and resource damage are checked in one array: both tools are
            // tier 5 and both damages are 40.
            Assert.Equal(new[] { 5, 40, 40, 5 }, new[] { pickaxe.tier, pickaxe.attackDamage, axe.resourceDamage, axe.tier });
            Assert.Equal(InventoryItem.ItemRarity.Epic, axe.rarity);
            Assert.Same(Get("Anvil"), pickaxe.stationRequirement);
            CraftingUI anvil = Crafting("Anvil", Tab("Tools", Get("Adamantite Pickaxe"), Get("Adamantite Axe")));
            anvil.gameObject.SetActive(true);
            Assert.Contains(pickaxe, anvil.tabs[0].items);
            Assert.Contains(axe, anvil.tabs[0].items);
        }

        [Fact]
        public void OffhandItemsHaveStableIdsRecipesAndGlbMeshes()
        {
            Init();
            InventoryItem torch = Get("Dark Torch");
            Assert.Equal(new[] { "Coal:5", "Ebony Wood:5" }, torch.requirements.Select(r => r.item.name + ":" + r.amount));
            Assert.Same(Get("Workbench"), torch.stationRequirement);
            foreach (string name in new[] { "Mithril Shield", "Adamantite Shield", "Obamium Shield", "Rune Shield", "Dragon Shield" })
            {
                InventoryItem shield = Get(name);
                // Each shield's id must equal the stable id derived from its name, and allItems
                // must map that id back to the very same instance.
                Assert.Equal(MuckPackItemIdPolicy.GetStableId(name), shield.id);
                Assert.Same(shield, ItemManager.Instance.allItems[shield.id]);
                Assert.Equal(InventoryItem.ItemType.Shield, shield.type);
                Assert.NotSame(Get("Wolfskin Helmet").mesh, shield.mesh);
            }
            Assert.Same(Get("Rune Bar"), Get("Rune Shield").requirements[0].item);
            Assert.Same(Get("Dark Anvil"), Get("Dragon Shield").stationRequirement);
        }

        [Fact]
        public void OtherMuckItemsAreRegisteredWithScubaGearFromObsidianBars()
        {
            Init();
            Assert.True(Get("Black Lung").important);
            Assert.True(Get("Portal Key").important);
            InventoryItem scuba = Get("Scuba Gear");
            Assert.Equal(new[] { "Black Lung", "Obsidian Bar" }, scuba.requirements.Select(r => r.item.name));
            Assert.Equal(InventoryItem.ItemTag.ArmorHelmet, scuba.tag);
            Assert.Same(Get("Anvil"), scuba.stationRequirement);
            InventoryItem shroom = Get("Muckshroom");
            Assert.Equal(InventoryItem.ItemTag.Food, shroom.tag);
            Assert.Equal(new[] { 50f, 50f, 50f }, new[] { shroom.heal, shroom.stamina, shroom.hunger });
            Assert.True(shroom.mesh.vertices.Length > 0);
        }

        [Fact]
        public void PackItemsGetStableIdsInTheirRangeAndDuplicatesAreRemoved()
        {
            // Init receives two extra Titanium Bar instances, so duplicate removal is exercised.
            // Afterwards allScriptableItems must hold only one.
            Init(MuckScenes.Make("Titanium Bar"), MuckScenes.Make("Titanium Bar"));
            IReadOnlyList<string> names = MuckPackItemCatalog.GetPackItemNames();
            foreach (string name in names)
            {
                int id = MuckPackItemIdPolicy.GetStableId(name);
                // Every pack id must fall in 1,000,000 to 1,899,999, and the item stored under it
                // must carry both that name and that id.
                Assert.InRange(id, 1_000_000, 1_899_999);
                Assert.Equal(name, ItemManager.Instance.allItems[id].name);
                Assert.Equal(id, ItemManager.Instance.allItems[id].id);
            }
            // Comparing the count of distinct ids with the name count fails if any two pack names
            // map to the same id.
            Assert.Equal(names.Count, names.Select(MuckPackItemIdPolicy.GetStableId).Distinct().Count());
            Assert.Single(ItemManager.Instance.allScriptableItems, item => item.name == "Titanium Bar");
            Assert.Equal("daltetra:item/green-gem-pickaxe", MuckPackItemCatalog.GetCanonicalKey("Pop's Pick"));
            // The fingerprint must be exactly eight uppercase hex digits.
            Assert.Matches("^[0-9A-F]{8}$", MuckPackHandshakePolicy.GetItemCatalogFingerprint());
        }

        [Fact]
        public void CustomIconsReplaceSpritesAndTooltipsShowStats()
        {
            Init();
            // Custom icons are identified by the texture name behind the sprite.
            Assert.Equal("DragonBarCustomIcon", Get("Dragon Bar").sprite.texture.name);
            Assert.Equal("DarkAnvilCustomIcon", Get("Dark Anvil").sprite.texture.name);
            ItemInfo info = new GameObject("ItemInfo").AddComponent<ItemInfo>();
            info.text = new GameObject("Text").AddComponent<TextMeshProUGUI>();
            InventoryCell cell = new GameObject("Cell").AddComponent<InventoryCell>();
            cell.currentItem = Get("Dragon Pickaxe");
            // ItemInfo exists before the pointer event, so the tooltip has a text to write into.
            // Null event data is passed because the test does not use it.
            cell.OnPointerEnter(null);
            // The tooltip shows the name, a Damage line from attackDamage, and a Resource Damage
            // line of 65 for this pickaxe.
            Assert.Equal("Dragon Pickaxe\nDamage: " + Get("Dragon Pickaxe").attackDamage + "\nResource Damage: 65", info.text.text);
        }

        [Fact]
        public void RecipesWithSparseIdsAreDiscoveredFromPickups()
        {
            Init();
            UiEvents events = new GameObject("UiEvents").AddComponent<UiEvents>();
            // One step runs UiEvents' start-up before any unlocks are recorded.
            Scene.Step();
            InventoryItem bar = Get("Obsidian Bar"), darkAnvil = Get("Dark Anvil");
            events.StationUnlock(Get("Workbench").id);
            events.AddPickup(bar);
            bool[] soft = Traverse.Create(events).Field("unlockedSoft").GetValue<bool[]>();
            // Pack ids are around a million, so the private unlockedSoft array must be long enough
            // to index them.
            Assert.True(soft.Length > darkAnvil.id);
            // With the Workbench unlocked, picking up an Obsidian Bar soft-unlocks the Dark Anvil,
            // whose recipe is five Obsidian Bars at the Workbench. The Blast Furnace stays locked
            // because it needs Obsidian Ore and Bob's Heart.
            Assert.True(soft[darkAnvil.id]);
            Assert.False(soft[Get("Blast Furnace").id]);
        }

        [Fact]
        public void DoughTakesTwoWheatAndTheHostDoublesSoupAndPie()
        {
            Init();
            Assert.Equal(2, Get("Dough").requirements[0].amount);
            Assert.Equal(2, Get("Meat Soup").craftAmount);
            Assert.Equal(2, Get("Apple Pie").craftAmount);

            Client();
            // serverOwner is true only around ProcessItem so that the host path runs. It is reset
            // before the assertions so later code does not see this client as host.
            LocalClient.serverOwner = true;
            CauldronSync cauldron = new GameObject("Cauldron").AddComponent<CauldronSync>();
            cauldron.cells = new InventoryItem[6];
            // Slot 5 is given its own copy of Meat Soup with amount 1. Processing must double it
            // to 2 and send an update packet whose ints 3 to 5 are the slot, the item id and the
            // new amount.
            cauldron.cells[5] = ScriptableObject.CreateInstance<InventoryItem>();
            cauldron.cells[5].Copy(Get("Meat Soup"), 1);
            cauldron.ProcessItem();
            LocalClient.serverOwner = false;
            Assert.Equal(2, cauldron.cells[5].amount);
            int[] update = Sent(7);
            Assert.Equal(new[] { 5, Get("Meat Soup").id, 2 }, update.Skip(3).Take(3));
        }

        [Fact]
        public void VillagersAndChestsDropHighTierAndPackItemsAndRepriceTools()
        {
            Init();
            WoodmanTrades trader = new GameObject("Trader").AddComponent<WoodmanTrades>();
            trader.trades = new[] { Trade("Rune Sword", 500), Trade("Adamantite Sword", 300), Trade("Mithril Shield", 90), Trade("Wood", 5) };
            // GetTrades(1f) must drop the Rune Sword and Mithril Shield trades, reprice the
            // Adamantite Sword from 300 to 75, and keep Wood at 5 in its original order.
            Assert.Equal(new[] { "Adamantite Sword:75", "Wood:5" }, trader.GetTrades(1f).Select(t => t.item.name + ":" + t.price));
            Chest chest = new GameObject("Chest").AddComponent<Chest>();
            chest.cells = new InventoryItem[3];
            // Of Dragon Bar, Captain Bolt and Wood, only Wood may be placed: it lands in cell 0
            // and cell 1 stays empty.
            chest.InitChest(new List<InventoryItem> { Get("Dragon Bar"), Get("Captain Bolt"), Get("Wood") });
            Assert.Equal("Wood", chest.cells[0].name);
            Assert.Null(chest.cells[1]);
        }

        /// <summary>
        /// This is the packet id Sent and SentAll's callers match at int index 1 to find damage
        /// packets.
        /// </summary>
        private const int ClientPacketsPlayerDamageMob = 3;

        private static WoodmanTrades.Trade Trade(string name, int price)
        {
            return new WoodmanTrades.Trade { item = Get(name), amount = 1, price = price };
        }

        private static void Wear(PlayerStatus status, string set)
        {
            // Armor is always rebuilt as four pieces in helmet, chestplate, pants, boots order, so
            // armor[0] is the helmet replaced in the armor test.
            status.armor = new[] { "Helmet", "Chestplate", "Pants", "Boots" }.Select(piece => Get(set + " " + piece)).ToArray();
        }

        private static StructureSpawner.WeightedSpawn Node(string drop, float weight, int amount)
        {
            // Each node prefab is named after its drop and kept inactive, so it stays a template
            // rather than a live resource in the scene.
            GameObject prefab = new GameObject(drop + " Node");
            HitableResource resource = prefab.AddComponent<HitableResource>();
            resource.dropItem = Get(drop);
            resource.amount = amount;
            resource.compatibleItem = InventoryItem.ItemType.Pickaxe;
            prefab.SetActive(false);
            return new StructureSpawner.WeightedSpawn { prefab = prefab, weight = weight };
        }

        private static GameObject Instantiate(GameObject prefab)
        {
            // This hides UnityEngine.Object.Instantiate inside the class and activates the copy,
            // in case the registered prefab is stored inactive.
            GameObject copy = UnityEngine.Object.Instantiate(prefab);
            copy.SetActive(true);
            return copy;
        }

        private static void World()
        {
            // BuildItem, resource handling and chest registration all reach these three
            // singletons, so World runs before any building.
            GameObject world = new GameObject("World");
            world.AddComponent<BuildManager>();
            world.AddComponent<ResourceManager>();
            world.AddComponent<ChestManager>();
        }

        private static InventoryUI Inventory()
        {
            GameObject go = new GameObject("Inventory");
            InventoryUI inventory = go.AddComponent<InventoryUI>();
            // The single cell is the one the crafting tests inspect as cells[0].
            inventory.cells.Add(new GameObject("Cell").AddComponent<InventoryCell>());
            go.SetActive(false);
            return inventory;
        }

        private static Hotbar Hold(InventoryItem item)
        {
            // The existing Hotbar singleton is reused when present, and UseInventory is added only
            // when none exists, so repeated calls only change currentItem.
            Hotbar hotbar = Hotbar.Instance != null ? Hotbar.Instance : new GameObject("Hotbar").AddComponent<Hotbar>();
            if (UseInventory.Instance == null)
            {
                hotbar.gameObject.AddComponent<UseInventory>();
            }
            hotbar.currentItem = item;
            return hotbar;
        }

        private static void Client()
        {
            // The existing LocalClient is reused. The closing SentAll call drains packets left by
            // earlier steps or tests.
            LocalClient client = LocalClient.instance != null ? LocalClient.instance : new GameObject("Client").AddComponent<LocalClient>();
            client.serverHost = Host;
            SentAll();
        }

        private static int[] Sent(int packetId)
        {
            // Only the first packet with a matching id is returned. Others drained in the same
            // call are discarded, and the test fails if none matches.
            int[] packet = SentAll().FirstOrDefault(ints => ints[1] == packetId);
            Assert.NotNull(packet);
            return packet;
        }

        private static List<int[]> SentAll()
        {
            List<int[]> packets = new List<int[]>();
            // Reading removes packets, so each call sees only what was sent to Host on channel 1
            // since the previous drain.
            for (Steamworks.Data.P2Packet? packet = Steamworks.SteamNetworking.ReadP2PPacketSentTo(Host, 1); packet.HasValue; packet = Steamworks.SteamNetworking.ReadP2PPacketSentTo(Host, 1))
            {
                byte[] data = packet.Value.Data;
                // Each packet is cut into 32-bit ints with BitConverter, and leftover bytes beyond
                // a multiple of four are dropped; for example, a 10-byte packet yields two ints.
                packets.Add(Enumerable.Range(0, data.Length / 4).Select(i => BitConverter.ToInt32(data, i * 4)).ToArray());
            }
            return packets;
        }
    }
}
