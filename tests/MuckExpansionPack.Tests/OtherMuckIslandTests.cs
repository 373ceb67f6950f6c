/*
 * Checks the island's player-facing pieces on a hosted game: the map, the centre banner and its
 * mirroring to a client, island graves, muckshroom pickups, scuba gear under water, the coal and
 * obsidian nodes, the trader, and continuing a saved run. Each test builds the minimal game
 * objects it needs, often inside the setup callback given to ArriveOnOtherMuck, then steps frames
 * and checks the results. Network behaviour is checked by draining what the host queued for remote
 * 201 and by sending packets as if from it; because these reads consume the queues, each count
 * sees only packets sent since the previous read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Steamworks;
using Steamworks.Data;
using TheOtherMuck;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Run = MuckExpansionPack.Tests.OtherMuckRunTests;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class OtherMuckIslandTests
    {
        /// <summary>The host's own player moves and sees through PlayerMovement, as in the game.</summary>
        private static PlayerMovement AddLocalMovement()
        {
            // Reuses the game's PlayerMovement singleton and gives it an Orientation child; the
            // map icon's rotation follows that child's rotation.
            PlayerMovement movement = PlayerMovement.Instance;
            movement.orientation = new GameObject("Orientation").transform;
            movement.orientation.SetParent(movement.transform, false);
            return movement;
        }

        /// <summary>
        /// Builds the smallest Map the mod drives: a 400×400 map rect holding the render image and
        /// the player icon; 400 is the width that the scale ratio below assumes.
        /// </summary>
        private static Map AddMap()
        {
            GameObject ui = new GameObject("Map UI");
            Map map = ui.AddComponent<Map>();
            map.map = new GameObject("Map", typeof(RectTransform)).GetComponent<RectTransform>();
            map.map.SetParent(ui.transform, false);
            map.map.sizeDelta = new Vector2(400f, 400f);
            map.mapRender = new GameObject("Render").AddComponent<RawImage>();
            map.mapRender.transform.SetParent(map.map, false);
            map.playerIcon = new GameObject("Player Icon").transform;
            map.playerIcon.SetParent(map.map, false);
            return map;
        }

        [Fact]
        public void IslandMapShowsItsTexturePlayerAndPillars()
        {
            PlayerMovement movement = null;
            Map map = null;
            Run.ArriveOnOtherMuck(0, () =>
            {
                movement = AddLocalMovement();
                map = AddMap();
                Run.AddMobs("Goblin");
            });
            Vector3 center = TheOtherMuckRuntime.IslandCenter;
            Texture before = map.mapRender.texture;

            map.ToggleMap();
            movement.transform.position = center + new Vector3(40f, 10f, -20f);
            movement.orientation.rotation = Quaternion.Euler(0f, 90f, 0f);
            Scene.Step();

            Assert.Equal("The Other Muck Map Texture", map.mapRender.texture.name);
            Assert.Same(map.mapRender.texture, map.mapRender.material.mainTexture);
            // Map units per world metre: with the player 40 m east and 20 m south of the centre,
            // the icon sits at (40·ratio, −20·ratio), because world x maps to map x, world z maps
            // to map y, and height is ignored.
            float ratio = 400f / TheOtherMuckPlacementPolicy.TerrainSize;
            Assert.Equal(40f * ratio, map.playerIcon.localPosition.x, 3);
            Assert.Equal(-20f * ratio, map.playerIcon.localPosition.y, 3);
            // A yaw of 90° on the orientation gives the icon a z rotation of 270°.
            Assert.Equal(270f, map.playerIcon.localRotation.eulerAngles.z, 1);
            // WorldPositionToMap uses the same mapping relative to the island centre, so (−10, 5,
            // 30) becomes (−10·ratio, 30·ratio, 0).
            Assert.Equal(new Vector3(-10f * ratio, 30f * ratio, 0f), map.WorldPositionToMap(center + new Vector3(-10f, 5f, 30f)));
            // No pillar markers exist until a pillar encounter is won.
            Assert.Empty(map.mapMarkers);

            // The first pillar's encounter is won: every pillar shows on the map, the first one marked completed.
            Component[] pillars = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.GetType().Name == "OtherMuckAncientPillarInteractable").OrderBy(b => b.transform.position.x).ToArray();
            // Ordered by x, so pillars[0] is the pillar with the lowest x, whose position the
            // completed marker must match.
            Assert.Equal(4, pillars.Length);
            ((Interactable)pillars[0]).Interact();
            // The encounter's mobs are present straight after Interact, without a frame step.
            Assert.NotEmpty(MobManager.Instance.mobs);
            foreach (Mob mob in MobManager.Instance.mobs.Values.ToArray())
            {
                mob.hitable.Hit(100000, 1f, 0, mob.transform.position, 0);
            }
            FrameLoop.Run(1f, 0.25f);
            Assert.Equal(1, TheOtherMuckRuntime.AncientPillarsCompleted);
            // There is one marker per pillar and all are active; the won pillar is told apart by
            // its "(completed)" label and its gray colour.
            Assert.Equal(4, map.mapMarkers.Count);
            Assert.All(map.mapMarkers, m => Assert.True(m.marker.activeSelf));
            Map.MapMarker first = map.mapMarkers.Single(m => m.marker.GetComponentInChildren<TextMeshProUGUI>().text.EndsWith("(completed)"));
            Assert.Equal(Color.gray, first.marker.GetComponent<RawImage>().color);
            Assert.Equal(pillars[0].transform.position, first.worldObject.position);
        }
    
        private static string BannerText()
        {
            // SingleOrDefault returns null when no banner exists and throws if two do.
            Canvas banner = Object.FindObjectsOfType<Canvas>().SingleOrDefault(c => c.gameObject.name == "The Other Muck Ending Banner");
            return banner == null ? null : banner.GetComponentInChildren<TextMeshProUGUI>().text;
        }

        [Fact]
        public void CentreBannerIsMirroredToClients()
        {
            const string text = "Bob has been defeated but a greater threat to Muck remains.";
            Run.StartHostGame(1);
            // Destroying a Dragon named Bob raises the message, and by 15.2 s of frames the host
            // shows the banner.
            GameObject bob = new GameObject("Bob");
            bob.AddComponent<Dragon>();
            Object.Destroy(bob);
            // Empties the remote's queue so that only packets sent after Bob's death are
            // collected.
            while (SteamNetworking.ReadP2PPacketSentTo(201UL, 0).HasValue) { }
            FrameLoop.Run(15.2f, 0.1f);
            Assert.Equal(text, BannerText());
            List<byte[]> sent = new List<byte[]>();
            for (P2Packet? packet = SteamNetworking.ReadP2PPacketSentTo(201UL, 0); packet.HasValue; packet = SteamNetworking.ReadP2PPacketSentTo(201UL, 0))
            {
                sent.Add(packet.Value.Data);
            }
            // The banner text travels as UTF-8 inside at least one packet.
            Assert.Contains(sent, data => Encoding.UTF8.GetString(data).Contains(text));

            // The same packets reach a joined client, which shows the banner for the host's duration.
            Scene.Clear();
            // Rebuilds the scene as a client: a network object for 201 named P1 and a lobby owned
            // by 100, then replays the recorded host packets as sent from 100 to 201.
            Scene.Step();
            GameObject net = Scene.Network(201UL, "P1");
            SteamLobby.Instance.StartLobby(100UL, Lobby.Create(100UL, 8));
            Assert.Null(BannerText());
            sent.ForEach(data => SteamNetworking.SendP2PPacketFrom(100UL, 201UL, data, 0));
            Scene.Step();
            Assert.Equal(text, BannerText());
            // The banner is still up 6.8 s after the packets arrive and is gone 0.4 s later, so
            // the client keeps it for between 6.8 and 7.2 s.
            FrameLoop.Run(6.8f, 0.1f);
            Assert.Equal(text, BannerText());
            FrameLoop.Run(0.4f, 0.1f);
            Assert.Null(BannerText());
            // Puts the local SteamId back to 100 as server owner, so the shared game state is a
            // host again for the tests that follow.
            SteamClient.SteamId = 100UL;
            LocalClient.serverOwner = true;
        }
    
        /// <summary>
        /// Drains every channel-0 packet queued for steamId and returns those with packetId,
        /// already read past the length and id ints, so callers read the payload next; packets with
        /// other ids are discarded from the queue.
        /// </summary>
        private static List<Packet> SentTo(ulong steamId, int packetId)
        {
            List<Packet> found = new List<Packet>();
            for (P2Packet? sent = SteamNetworking.ReadP2PPacketSentTo(steamId, 0); sent.HasValue; sent = SteamNetworking.ReadP2PPacketSentTo(steamId, 0))
            {
                Packet packet = new Packet(sent.Value.Data);
                packet.ReadInt();
                if (packet.ReadInt() == packetId)
                {
                    found.Add(packet);
                }
            }
            return found;
        }

        [Fact]
        public void IslandGravesAreRestoredOncePerDeathAndLabelledWithHeight()
        {
            PlayerMovement movement = null;
            Run.ArriveOnOtherMuck(1, () => movement = AddLocalMovement());
            Vector3 center = TheOtherMuckRuntime.IslandCenter;
            PlayerManager remote = GameManager.players[1];
            remote.transform.position = center + new Vector3(12f, 30f, -8f);
            // Clears id-53 packets sent before the death under test.
            SentTo(201UL, 53);

            // The remote player dies on the island: the host sends the island grave once until they are revived.
            Vector3 grave = GameManager.instance.GetGravePosition(1);
            // The grave keeps the remote's x and z, with y at or below the remote's height.
            Assert.Equal(remote.transform.position.x, grave.x);
            Assert.Equal(remote.transform.position.z, grave.z);
            Assert.True(grave.y <= remote.transform.position.y);
            ServerSend.PlayerDied(1, grave);
            // The payload is read as player id 1, then one skipped int, then the grave position.
            Packet spawn = Assert.Single(SentTo(201UL, 53));
            Assert.Equal(1, spawn.ReadInt());
            spawn.ReadInt();
            Assert.Equal(grave, spawn.ReadVector3());
            // A second death report before a revive sends nothing; after RevivePlayer, the next
            // death sends one packet again.
            ServerSend.PlayerDied(1, grave);
            Assert.Empty(SentTo(201UL, 53));
            ServerSend.RevivePlayer(1);
            ServerSend.PlayerDied(1, grave);
            Assert.Single(SentTo(201UL, 53));
            // A death off the island keeps the game's own grave.
            ServerSend.PlayerDied(0, Vector3.zero);
            // Player 0 dying at the origin is off the island, so no island grave is sent.
            Assert.Empty(SentTo(201UL, 53));

            // The host sees the grave's ping with the time left and how far above it lies.
            movement.playerCam = new GameObject("Camera").transform;
            // The local player and camera are placed 20 m below the grave.
            movement.transform.position = grave + Vector3.down * 20f;
            movement.playerCam.position = movement.transform.position;
            GameObject root = new GameObject("Grave");
            root.transform.position = grave;
            GraveInteract interact = root.AddComponent<GraveInteract>();
            interact.username = "P1";
            interact.SetTime(12.7f);
            GravePing ping = new GameObject("Ping").AddComponent<GravePing>();
            ping.transform.SetParent(root.transform, false);
            ping.pingText = new GameObject("Text").AddComponent<TextMeshProUGUI>();
            new GameObject("Icon").transform.SetParent(ping.transform, false);
            Scene.Step();
            // SetTime(12.7f) is shown as 12, with the fraction dropped, followed by the height
            // difference.
            Assert.Equal("Revive P1 (12) · 20m above you", ping.pingText.text);
        }
    
        [Fact]
        public void MuckshroomPatchesAndTheirPickupRules()
        {
            InventoryUI inventory = null;
            Run.ArriveOnOtherMuck(1, () =>
            {
                // A single inventory cell, so one Rock fills the whole inventory.
                inventory = GameManager.players[0].gameObject.AddComponent<InventoryUI>();
                inventory.cells.Add(new GameObject("Cell").AddComponent<InventoryCell>());
            });
            InventoryItem muckshroom = ItemManager.Instance.GetItemByName("Muckshroom");
            Assert.Equal(InventoryItem.ItemType.Consumable, muckshroom.type);
            Assert.Equal(50f, muckshroom.heal);
            PickupInteract[] pickups = Object.FindObjectsOfType<PickupInteract>().Where(p => p.item == muckshroom).ToArray();
            Assert.True(pickups.Length >= 3);
            // Each patch is registered in ResourceManager under its own id and lies within half
            // the terrain size of the island centre.
            Assert.All(pickups, p => Assert.Same(p.gameObject, ResourceManager.Instance.list[p.GetId()]));
            Assert.All(pickups, p => Assert.True((p.transform.position - TheOtherMuckRuntime.IslandCenter).magnitude < TheOtherMuckPlacementPolicy.TerrainSize / 2f));
            Assert.Contains(Object.FindObjectsOfType<Light>(), l => l.gameObject.name == "Muckshroom Patch Light");

            // A full inventory refuses the pickup; with room it is taken.
            inventory.cells[0].ForceAddItem(ItemManager.Instance.GetItemByName("Rock"), 1);
            // With the only cell full, Interact leaves the pickup in place, and it is still there
            // after a frame.
            pickups[0].Interact();
            Assert.NotNull(pickups[0]);
            Scene.Step();
            Assert.NotNull(pickups[0]);
            // Emptying the cell lets the same pickup go straight into it.
            inventory.cells[0].currentItem = null;
            pickups[0].Interact();
            Assert.Same(muckshroom.name, inventory.cells[0].currentItem.name);

            // The host grants a client's pickup only to a living player within reach.
            PickupInteract target = pickups[1];
            PlayerManager remote = GameManager.players[1];
            // Clears earlier id-13 replies, sends an id-6 packet carrying the target's id as if
            // from remote 201 to host 100 on channel 1, steps once, and counts the id-13 packets
            // sent back to 201.
            System.Func<int> requestPickup = () =>
            {
                SentTo(201UL, 13);
                using (Packet packet = new Packet(6))
                {
                    packet.Write(target.GetId());
                    packet.WriteLength();
                    SteamNetworking.SendP2PPacketFrom(201UL, 100UL, packet.ToArray(), 1);
                }
                Scene.Step();
                return SentTo(201UL, 13).Count;
            };
            // 10 m away is refused, 4 m away while dead is refused, and 4 m away alive is granted
            // once, so the reach lies between 4 and 10 m.
            remote.transform.position = target.transform.position + new Vector3(10f, 0f, 0f);
            Assert.Equal(0, requestPickup());
            remote.transform.position = target.transform.position + new Vector3(4f, 0f, 0f);
            remote.dead = true;
            Assert.Equal(0, requestPickup());
            remote.dead = false;
            Assert.Equal(1, requestPickup());
        }
    
        [Fact]
        public void ScubaGearStopsTheUnderwaterDrainAndShowsTheMask()
        {
            Run.StartHostGame(0);
            PlayerMovement movement = AddLocalMovement();
            PlayerStatus status = PlayerStatus.Instance;
            InventoryItem scuba = ItemManager.Instance.GetItemByName("Scuba Gear");
            Assert.Equal(InventoryItem.ItemTag.ArmorHelmet, scuba.tag);
            Assert.Equal(new[] { "Black Lung", "Obsidian Bar" }, scuba.requirements.Select(r => r.item.name));
            // Reads the overlay's alpha; Single throws unless exactly one overlay exists.
            System.Func<float> mask = () => Object.FindObjectsOfType<CanvasGroup>().Single(g => g.gameObject.name == "The Other Muck Scuba Mask Overlay").alpha;

            // Underwater without the mask: stamina drains, no mask.
            movement.transform.position = new Vector3(0f, -5f, 0f);
            // At y −5 the player counts as under water, and at y 2 below as out of it.
            status.stamina = 50f;
            Scene.Step(60);
            // Sixty frames under water without the gear drain stamina from 50 to about 40.
            Assert.Equal(40f, status.stamina, 1);
            Assert.Equal(0f, mask());

            // With the mask: no drain (it refills as on land) and the mask fades in.
            status.UpdateArmor(0, scuba.id);
            // With the gear in armor slot 0, sixty frames keep stamina at 50 and bring the mask to
            // full alpha.
            Scene.Step(60);
            Assert.Equal(50f, status.stamina, 1);
            Assert.Equal(1f, mask());

            // Out of the water, swimming: no refill and the mask fades out.
            movement.transform.position = new Vector3(0f, 2f, 0f);
            Scene.Step(60);
            Assert.Equal(50f, status.stamina, 1);
            Assert.Equal(0f, mask());
        }
    
        // Held under water at zero stamina (the lobby's Stamina Regen % at 0): without the gear the player drowns and jump can't lift it; with it, no hp is lost and jump swims up.
        [Fact]
        public void ScubaGearKeepsAPlayerWithNoStaminaSwimmingUnderWater()
        {
            // Sets Stamina Regen % to 0 in a custom lobby before the game starts; RestoreDefaults
            // at the end puts the lobby back.
            OtherMuckRun.HostOnIsland(0, () => { LobbyKit.Click("Custom"); LobbyKit.Type("Stamina Regen %", "0"); });
            PlayerStatus status = PlayerStatus.Instance;
            Transform body = PlayerMovement.Instance.transform;
            Vector3 underWater = new Vector3(TheOtherMuckRuntime.IslandCenter.x, -5f, TheOtherMuckRuntime.IslandCenter.z);
            // Space stays held through both runs, so jump is pressed on every frame.
            Input.SetKey(KeyCode.Space, true);
            for (int gear = 0; gear < 2; gear++)
            {
                // Run 0 empties the helmet slot (−1) and run 1 equips Scuba Gear; each run
                // restarts at y −5 with 0 stamina and 100 hp.
                status.UpdateArmor(0, gear == 0 ? -1 : ItemManager.Instance.GetItemByName("Scuba Gear").id);
                body.position = underWater;
                status.stamina = 0f;
                status.hp = 100f;
                Scene.Step(60);
                Assert.Equal(gear == 0, status.hp < 100f);
                // Without the gear, the player loses hp and stays at −5; with it, no hp is lost
                // and the player rises to about −0.2 within 60 frames.
                Assert.Equal(gear == 0 ? -5f : -0.2f, body.position.y, 2);
            }
            Input.SetKey(KeyCode.Space, false);
            LobbyKit.RestoreDefaults();
        }

        [Fact]
        public void CoalAndObsidianNodesOnTheIsland()
        {
            // stone is the first rock prefab's shared material; the final check that it stays
            // white shows that the island tints do not write into the prefab's material.
            Material stone = null;
            Run.ArriveOnOtherMuck(0, () =>
            {
                ResourceGenerator rocks = Object.FindObjectsOfType<ResourceGenerator>().Single();
                stone = new Material(Shader.Find("Standard")) { color = Color.white };
                rocks.resourcePrefabs[0].prefab.AddComponent<MeshRenderer>().sharedMaterial = stone;
                GameObject obamium = new GameObject("Obamium Rock");
                HitableResource ore = obamium.AddComponent<HitableResource>();
                ore.dropItem = ScriptableObject.CreateInstance<InventoryItem>();
                ore.dropItem.name = "Obamium ore";
                ore.maxHp = ore.hp = 300;
                obamium.SetActive(false);
                // Adds an extra rock prefab with weight 0.01 that drops Obamium ore, alongside the
                // rock prefabs already there.
                rocks.resourcePrefabs = rocks.resourcePrefabs.Concat(new[] { new StructureSpawner.WeightedSpawn { prefab = obamium, weight = 0.01f } }).ToArray();
            });
            Scene.Step();
            // Island nodes are the nodes with a drop item within 300 m of the island centre.
            HitableResource[] island = Object.FindObjectsOfType<HitableResource>().Where(r => r.dropItem != null && (r.transform.position - TheOtherMuckRuntime.IslandCenter).magnitude < 300f).ToArray();
            HitableResource[] obsidian = island.Where(r => r.dropItem.name == "Obsidian Ore").ToArray();
            HitableResource[] coal = island.Where(r => r.dropItem.name == "Coal").ToArray();
            Assert.NotEmpty(obsidian);
            Assert.NotEmpty(coal);

            Assert.All(obsidian, r =>
            {
                // Obsidian nodes need minimum tier 5, have 525 hp at full, take the profile's
                // tint, and carry a shimmer whose emission blue matches the profile at the current
                // Time.time to five decimals.
                Assert.Equal(5, r.minTier);
                Assert.Equal(525, r.maxHp);
                Assert.Equal(525, r.hp);
                Material material = r.GetComponent<Renderer>().sharedMaterial;
                Assert.Equal(MoreMod.MoreObsidianVisualProfile.Tint, material.color);
                Assert.NotNull(r.GetComponents<MonoBehaviour>().FirstOrDefault(b => b.GetType().Name == "OtherMuckRubberShimmer"));
                Color shimmer = MoreMod.MoreObsidianVisualProfile.Emission(Time.time, false);
                Assert.Equal(shimmer.b, material.GetColor("_EmissionColor").b, 5);
            });
            // For example, coal black (0.005, 0.005, 0.006) lerped 45% toward basalt (0.12, 0.07,
            // 0.055) gives about (0.057, 0.034, 0.028).
            Assert.All(coal, r =>
            {
                // Coal black, then the island's basalt tint that every rock but Obsidian takes.
                Assert.Equal(Color.Lerp(new Color(0.005f, 0.005f, 0.006f, 1f), new Color(0.12f, 0.07f, 0.055f, 1f), 0.45f), r.GetComponent<Renderer>().sharedMaterial.color);
                Assert.Null(r.GetComponents<MonoBehaviour>().FirstOrDefault(b => b.GetType().Name == "OtherMuckRubberShimmer"));
            });
            Assert.Equal(Color.white, stone.color);
        }
    
        [Fact]
        public void OtherMuckTraderStockPanelAndEnragedCombat()
        {
            TraderUI panel = null;
            MobHpBar bar = null;
            Run.ArriveOnOtherMuck(0, () =>
            {
                // AddMobs returns the added types in order, so [1] is the Woodman.
                MobType woodman = Run.AddMobs("Goblin", "Woodman")[1];
                GameObject mobs = MobSpawner.Instance.gameObject;
                mobs.AddComponent<WoodmanTrades>();
                bar = mobs.AddComponent<MobHpBar>();
                GameObject interact = new GameObject("Interact");
                interact.transform.SetParent(woodman.mobPrefab.transform, false);
                // The Woodman prefab gets an Interact child; on the island, the trader's
                // TraderInteract ends up on that child.
                woodman.mobPrefab.AddComponent<WoodmanBehaviour>().interactObject = interact;
                panel = new GameObject("Trader UI").AddComponent<TraderUI>();
                panel.root = new GameObject("Root");
                panel.root.transform.SetParent(panel.transform);
                panel.listParent = new GameObject("List").transform;
                panel.listParent.SetParent(panel.root.transform);
                panel.tradePrefab = new GameObject("Trade Row");
                panel.tradePrefab.transform.SetParent(panel.transform);
                panel.tradePrefab.AddComponent<RectTransform>();
                panel.tradePrefab.AddComponent<TradeUi>();
            });
            // Exactly one Woodman spawns, and its id is recognised as the island trader.
            Mob trader = MobManager.Instance.mobs.Values.Single(m => m.mobType.name == "Woodman");
            Assert.True(TheOtherMuckRuntime.IsOtherMuckTraderMobId(trader.id));
            TraderInteract shop = trader.GetComponent<WoodmanBehaviour>().interactObject.GetComponent<TraderInteract>();
            Assert.NotNull(shop);
            Assert.Same(trader.transform, shop.transform.parent);

            // The stock is the seeded sale list, resolved to the items there are; the panel lists it (the pack's ability offers follow).
            string[] expected = OtherMuckTraderPolicy.BuildInventory(GameManager.GetSeed()).SaleOffers
                .Select(o => o.CandidateNames.FirstOrDefault(n => ItemManager.Instance.GetItemByName(n) != null))
                .Where(n => n != null).ToArray();
            // Each seeded sale offer resolves to its first candidate name that exists as an item;
            // offers with no such name are dropped.
            Assert.NotEmpty(expected);
            shop.Interact();
            Assert.True(panel.root.activeSelf);
            TradeUi[] rows = panel.listParent.GetComponentsInChildren<TradeUi>(true);
            // The first rows, read through TradeUi's private trade field, list exactly these items
            // in order; the rows after them are the pack's ability offers.
            Assert.Equal(expected, rows.Take(expected.Length).Select(r => ((WoodmanTrades.Trade)typeof(TradeUi).GetField("trade", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(r)).item.name));
            // Each row wears the pack's light panel texture, which the start hands to the trader panel.
            Assert.All(rows, r => Assert.Equal("PowerupPanelLightTexture", r.GetComponent<UnityEngine.UI.Image>().sprite.texture.name));

            // Its health bar stays hidden until a hit enrages it; then it grows to 2.25 times its size.
            System.Reflection.FieldInfo shown = typeof(MobHpBar).GetField("currentMob", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            bar.SetMob(trader.gameObject);
            // Before any hit, SetMob leaves currentMob null, so no bar shows.
            Assert.Null(shown.GetValue(bar));
            Vector3 size = trader.transform.localScale;
            // A 10-damage hit enrages the trader; 30 frames later its scale is exactly 2.25 times
            // the original, and SetMob now shows it.
            trader.hitable.Hit(10, 1f, 0, trader.transform.position, 0);
            Scene.Step(30);
            Assert.Equal(size * 2.25f, trader.transform.localScale);
            bar.SetMob(trader.gameObject);
            Assert.Same(trader.gameObject, shown.GetValue(bar));
        }
    
        [Fact]
        public void ContinuingTheSavedRunResumesOnTheIsland()
        {
            Run.StartHostGame(0);
            GameObject bob = new GameObject("Bob");
            // Bob's defeat writes the save that this test continues.
            bob.AddComponent<Dragon>();
            Object.Destroy(bob);
            Scene.Step();

            // A new session: the host picks the saved run and starts it again.
            LobbyKit.Host(0);
            // The host picks the save Bob's defeat wrote from the save list, as the checkpoint menu does.
            System.Type checkpoints = typeof(MuckPackRuntime).Assembly.GetTypes().Single(t => t.Name == "MuckPackCheckpointRuntime");
            // Takes the first available save; TryArmContinueSave reports failure through its out
            // argument, which is used here as the assertion message.
            object save = ((System.Collections.IEnumerable)checkpoints.GetMethod("GetAvailableSaves").Invoke(null, null)).Cast<object>().First();
            object[] args = { save, null };
            Assert.True((bool)checkpoints.GetMethod("TryArmContinueSave").Invoke(null, args), (string)args[1]);
            // Cleared so that the restore message checked later comes from this start.
            BepInEx.Logging.ManualLogSource.Lines.Clear();
            SteamLobby.Instance.StartGame();
            Scene.Step(2);
            Run.AddFirstIslandContent();
            // Gives the restore 20 s of 0.1 s frames to run.
            FrameLoop.Run(20f, 0.1f);

            Assert.Equal(TheOtherMuckState.OnOtherMuck, TheOtherMuckRuntime.State);
            Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("Checkpoint restore completed successfully."));
            // Only the horizontal distance from the centre is checked, against half the terrain
            // size.
            Vector3 flat = PlayerMovement.Instance.transform.position - TheOtherMuckRuntime.IslandCenter;
            flat.y = 0f;
            Assert.True(flat.magnitude < TheOtherMuckPlacementPolicy.TerrainSize / 2f, PlayerMovement.Instance.transform.position.ToString());
            // Leaving the continued run, as a full lobby close does, so later tests start unarmed.
            checkpoints.GetMethod("ResetSession").Invoke(null, null);
        }
    }
}
