/*
 * Builds the sealed final portal on the island and marks it and the drain pillar with objective
 * pings. It also recognises and restyles the Smeagull golem, picks random island points and
 * weighted prefabs, and drops host-only boss rewards. The portal builders share static state
 * across calls: finalPortalObject, portalPosition and the marker controller objects are created
 * once and guard later calls. smeagullMobId remembers the restyled golem, and bobsHeartsDropped
 * stops a second Bob's Heart payout. Each reward drop spawns the item locally through ItemManager
 * and then sends the same item id, amount, drop id and position to clients, so both sides refer to
 * one object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace TheOtherMuck
{
    public static partial class TheOtherMuckRuntime
    {
        private static void EnsureFinalPortal()
        {
            // Only one portal is ever built; once the object exists, later calls return at once.
            // finalPortalSpawned is set before construction, not after it.
            if (finalPortalObject != null)
                return;

            finalPortalSpawned = true;
            // The stored portalPosition is reused by IsSmeagullCandidate as a distance reference
            // whenever finalPortalObject is missing.
            portalPosition = GetValidatedGroundPosition(islandCenter, TheOtherMuckPlacementPolicy.GetPortalPosition(islandCenter), 0.5f);
            finalPortalObject = new GameObject("Sealed Portal to The Balance of Muck");
            finalPortalObject.transform.position = portalPosition;
            // Facing world forward makes local Z the thin axis of the ring, which the collider
            // sizes and the seal and swirl offsets below rely on.
            finalPortalObject.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            SetLayerIfExists(finalPortalObject, "Interact");

            // The root box is a trigger on the Interact layer. It is 8.4 units square and centred
            // 4.2 up, so its bottom edge sits at the portal's ground position.
            var portalCollider = finalPortalObject.AddComponent<BoxCollider>();
            portalCollider.center = new Vector3(0f, 4.2f, 0f);
            portalCollider.size = new Vector3(8.4f, 8.4f, 2.4f);
            portalCollider.isTrigger = true;

            // Solid collision needs a second box because the root box is a trigger. This child box
            // is slightly larger (8.8) but only 0.65 deep, and it is pushed 0.12 back on Z.
            var physicalCollider = new GameObject("Portal Physical Collider", typeof(BoxCollider));
            physicalCollider.transform.SetParent(finalPortalObject.transform, false);
            physicalCollider.transform.localPosition = new Vector3(0f, 4.2f, 0.12f);
            physicalCollider.transform.localRotation = Quaternion.identity;
            SetLayerIfExists(physicalCollider, "Object");
            var physicalBox = physicalCollider.GetComponent<BoxCollider>();
            physicalBox.size = new Vector3(8.8f, 8.8f, 0.65f);
            physicalBox.isTrigger = false;

            Material stoneMaterial = CreateMaterial("Smeagull Portal Stone", new Color(0.16f, 0.18f, 0.21f, 1f), false);
            Material sealMaterial = CreateMaterial("Smeagull Portal Seal", new Color(0.045f, 0.06f, 0.075f, 0.86f), true);
            Material glowMaterial = CreateMaterial("Smeagull Portal Swirl", new Color(0.18f, 0.62f, 1f, 0.72f), true);
            // The ring has 14 blocks spaced 2π/14 ≈ 0.449 rad (about 25.7°) apart, on a 3.7 radius
            // around a centre 4.2 up. Heights therefore run from 0.5 to 7.9. Each block is rotated
            // by its own angle, so its long 1.15 axis points outward from the centre.
            for (int i = 0; i < 14; i++)
            {
                float angle = Mathf.PI * 2f * i / 14f;
                var stone = GameObject.CreatePrimitive(PrimitiveType.Cube);
                stone.name = "Portal Stone Segment";
                stone.transform.SetParent(finalPortalObject.transform);
                stone.transform.localPosition = new Vector3(Mathf.Cos(angle) * 3.7f, 4.2f + Mathf.Sin(angle) * 3.7f, 0f);
                stone.transform.localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg);
                stone.transform.localScale = new Vector3(1.15f, 0.52f, 0.62f);
                // The cube primitives keep their colliders enabled and solid on the Object layer,
                // so the stone ring blocks movement like the physical box does.
                Collider collider = stone.GetComponent<Collider>();
                if (collider != null)
                {
                    SetLayerIfExists(stone, "Object");
                    collider.enabled = true;
                    collider.isTrigger = false;
                }
                Renderer renderer = stone.GetComponent<Renderer>();
                if (renderer != null) renderer.material = stoneMaterial;
            }

            // The cylinder is turned 90° about X so its flat faces point along Z. With a 3.25
            // scale it fills the ring's opening as a disc. Its collider is turned off so only the
            // trigger and physical boxes register contact.
            var seal = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            seal.name = "Portal Sealed Disc";
            seal.transform.SetParent(finalPortalObject.transform);
            seal.transform.localPosition = new Vector3(0f, 4.2f, 0.04f);
            seal.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            seal.transform.localScale = new Vector3(3.25f, 0.08f, 3.25f);
            var sealCollider = seal.GetComponent<Collider>();
            if (sealCollider != null) sealCollider.enabled = false;
            var sealRenderer = seal.GetComponent<Renderer>();
            if (sealRenderer != null) sealRenderer.material = sealMaterial;

            // The swirl sits 0.02 in front of the seal so the two discs do not share a plane. It
            // starts inactive, and the shown code never activates it; only the
            // OtherMuckPortalSwirl component is attached here.
            var swirl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            swirl.name = "Portal Swirl";
            swirl.transform.SetParent(finalPortalObject.transform);
            swirl.transform.localPosition = new Vector3(0f, 4.2f, -0.02f);
            swirl.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            swirl.transform.localScale = new Vector3(3f, 0.06f, 3f);
            var swirlCollider = swirl.GetComponent<Collider>();
            if (swirlCollider != null) swirlCollider.enabled = false;
            var swirlRenderer = swirl.GetComponent<Renderer>();
            if (swirlRenderer != null) swirlRenderer.material = glowMaterial;
            swirl.SetActive(false);
            swirl.AddComponent<OtherMuckPortalSwirl>();

            var interactable = finalPortalObject.AddComponent<OtherMuckPortalInteractable>();
            // Without a ResourceManager the id is -1. The interactable then keeps no id and is not
            // registered as an object.
            int id = ResourceManager.Instance != null ? ResourceManager.Instance.GetNextId() : -1;
            if (id >= 0)
            {
                interactable.SetId(id);
                ResourceManager.Instance.AddObject(id, finalPortalObject);
            }
            // The ping must come after finalPortalObject is assigned, because
            // CreatePortalObjectivePing returns early when the portal is null.
            CreatePortalObjectivePing();
            logInfo("Created sealed final portal at " + FormatVector(portalPosition) + ".");
        }

        private static void CreatePortalObjectivePing()
        {
            // The ping is made at most once: it needs the boat's objectivePing prefab and the
            // portal, and it stops if a marker controller already exists.
            if (portalMarkerControllerObject != null || Boat.Instance == null ||
                Boat.Instance.objectivePing == null || finalPortalObject == null)
                return;

            // The ping is placed 6 units above the portal and is not parented to it; only the
            // controller created below is a child of the portal.
            GameObject pingObj = UnityEngine.Object.Instantiate(
                Boat.Instance.objectivePing,
                finalPortalObject.transform.position + Vector3.up * 6f,
                Quaternion.identity);
            ObjectivePing ping = pingObj.GetComponent<ObjectivePing>();
            // If the prefab has no ObjectivePing component, the controller field stays null, so a
            // later call will instantiate again.
            if (ping == null)
                return;

            ping.SetText("Portal");
            // The controller is parented to the portal, so Unity destroys it along with the
            // portal. It is handed the ping object through Attach.
            portalMarkerControllerObject = new GameObject("The Other Muck Portal Marker Controller");
            portalMarkerControllerObject.transform.SetParent(finalPortalObject.transform);
            var controller = portalMarkerControllerObject.AddComponent<OtherMuckPortalMarkerController>();
            controller.Attach(ping.gameObject);
        }

        /// <summary>
        /// Works the same way as the portal ping, but sits 5 units above the drain pillar, reads
        /// "Drain Muck" and uses the drain pillar's controller field.
        /// </summary>
        private static void CreateDrainPillarObjectivePing()
        {
            if (drainPillarMarkerControllerObject != null || Boat.Instance == null ||
                Boat.Instance.objectivePing == null || drainPillarObject == null)
                return;

            GameObject pingObj = UnityEngine.Object.Instantiate(
                Boat.Instance.objectivePing,
                drainPillarObject.transform.position + Vector3.up * 5f,
                Quaternion.identity);
            ObjectivePing ping = pingObj.GetComponent<ObjectivePing>();
            if (ping == null)
                return;

            ping.SetText("Drain Muck");
            drainPillarMarkerControllerObject = new GameObject("The Other Muck Drain Pillar Marker Controller");
            drainPillarMarkerControllerObject.transform.SetParent(drainPillarObject.transform);
            var controller = drainPillarMarkerControllerObject.AddComponent<OtherMuckDrainPillarMarkerController>();
            controller.Attach(ping.gameObject);
        }

        /// <summary>
        /// A mob qualifies only if its type name contains "Golem" (any case) and it stands on the
        /// island. After that, the remembered Smeagull id or the multiplier and distance test
        /// decides.
        /// </summary>
        private static bool IsSmeagullCandidate(Mob mob, float multiplier)
        {
            if (mob == null || mob.mobType == null || string.IsNullOrEmpty(mob.mobType.name) ||
                mob.mobType.name.IndexOf("Golem", StringComparison.OrdinalIgnoreCase) < 0 ||
                !IsPositionOnOtherMuck(mob.transform.position))
                return false;

            // Once an id is remembered, that mob passes whatever multiplier is given and wherever
            // it has moved.
            if (smeagullMobId >= 0 && mob.GetId() == smeagullMobId)
                return true;

            if (!TheOtherMuckTuningPolicy.IsSmeagullMultiplier(multiplier))
                return false;

            // A zero reference counts as unknown, so any golem with a Smeagull multiplier
            // qualifies. Otherwise it must be under 130 units away: a golem 100 units from the
            // portal passes, and one 150 units away fails.
            Vector3 reference = finalPortalObject != null ? finalPortalObject.transform.position : portalPosition;
            return reference == Vector3.zero || Vector3.Distance(mob.transform.position, reference) < 130f;
        }

        /// <summary>
        /// Records the mob as Smeagull, plays its sound, renames it for hits and the scene,
        /// enlarges it, tints its materials and puts it on the boss bar.
        /// </summary>
        private static void ApplySmeagullVisuals(Mob mob)
        {
            if (mob == null)
                return;

            smeagullMobId = mob.GetId();
            OtherMuckAudio.PlaySmeagull();

            Hitable hitable = mob.GetComponent<Hitable>();
            if (hitable != null)
                hitable.entityName = "Smeagull";
            mob.gameObject.name = "Smeagull";

            // The marker component makes the 5x enlargement happen only once. A second call leaves
            // a scale of 1 at 5 rather than 25.
            if (mob.GetComponent<OtherMuckSmeagullMarker>() == null)
            {
                mob.gameObject.AddComponent<OtherMuckSmeagullMarker>();
                mob.transform.localScale *= 5f;
            }

            foreach (Renderer renderer in mob.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                // Reading renderer.material gives each renderer its own material instance, so the
                // tint below does not change other mobs that share the asset.
                Material material = renderer.material;
                if (material == null) continue;

                // Each property is set only if the shader has it, so renderers with other shaders
                // keep whatever they lack.
                if (material.HasProperty("_Color"))
                    material.color = new Color(0.24f, 0.7f, 0.95f, 0.74f);
                if (material.HasProperty("_Metallic"))
                    material.SetFloat("_Metallic", 0.45f);
                if (material.HasProperty("_Glossiness"))
                    material.SetFloat("_Glossiness", 0.95f);
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", new Color(0.12f, 0.42f, 0.75f, 1f));
                }
            }

            // The boss bar switches to this mob first. The name is overwritten only after the bar
            // really shows this mob.
            if (BossUI.Instance != null && BossUI.Instance.currentBoss != mob)
                BossUI.Instance.SetBoss(mob);
            if (BossUI.Instance != null && BossUI.Instance.currentBoss == mob && BossUI.Instance.bossName != null)
                BossUI.Instance.bossName.text = "Smeagull";
        }

        /// <summary>
        /// With no arena position recorded (zero), every mob counts. Otherwise it must be within
        /// 260 units of the arena.
        /// </summary>
        private static bool IsOtherBobCandidate(Mob mob)
        {
            return bossArenaPosition == Vector3.zero ||
                   Vector3.Distance(mob.transform.position, bossArenaPosition) < 260f;
        }

        private static Vector2 RandomPointOnOtherMuck(ConsistentRandom random, float radius)
        {
            // Taking the square root of the uniform value spreads points evenly over the disc's
            // area instead of bunching them at the centre. For example, a draw of 0.25 gives half
            // the radius.
            float angle = (float)random.NextDouble() * Mathf.PI * 2f;
            float distance = Mathf.Sqrt((float)random.NextDouble()) * radius;
            return new Vector2(Mathf.Cos(angle) * distance, Mathf.Sin(angle) * distance);
        }

        /// <summary>
        /// Adds up the weights of non-null entries; the list overload below does the same for a
        /// List.
        /// </summary>
        private static float CalculateWeight(StructureSpawner.WeightedSpawn[] spawns)
        {
            float total = 0f;
            foreach (StructureSpawner.WeightedSpawn spawn in spawns)
            {
                if (spawn != null)
                    total += spawn.weight;
            }
            return total;
        }

        private static float CalculateWeight(List<StructureSpawner.WeightedSpawn> spawns)
        {
            float total = 0f;
            foreach (StructureSpawner.WeightedSpawn spawn in spawns)
            {
                if (spawn != null)
                    total += spawn.weight;
            }
            return total;
        }

        /// <summary>
        /// Roulette selection: weights are added in order until the running fraction passes the
        /// random wheel value. With weights 1 and 3 (total 4), a wheel of 0.2 falls under 0.25 and
        /// picks the first, while 0.6 picks the second.
        /// </summary>
        private static GameObject FindWeightedPrefab(StructureSpawner.WeightedSpawn[] spawns, float totalWeight, ConsistentRandom random)
        {
            if (spawns == null || spawns.Length == 0)
                return null;

            float wheel = (float)random.NextDouble();
            float checkpoint = 0f;
            for (int i = 0; i < spawns.Length; i++)
            {
                StructureSpawner.WeightedSpawn spawn = spawns[i];
                if (spawn == null) continue;

                checkpoint += spawn.weight;
                // A total of zero or less makes the first non-null entry win straight away.
                if (totalWeight <= 0f || wheel < checkpoint / totalWeight)
                    return spawn.prefab;
            }
            // Reached only when no checkpoint passes the wheel, for example when the given total
            // is larger than the real sum. The first entry is then used.
            return spawns[0].prefab;
        }

        /// <summary>
        /// Same roulette selection as the array overload, over a List.
        /// </summary>
        private static GameObject FindWeightedPrefab(List<StructureSpawner.WeightedSpawn> spawns, float totalWeight, ConsistentRandom random)
        {
            if (spawns == null || spawns.Count == 0)
                return null;

            float wheel = (float)random.NextDouble();
            float checkpoint = 0f;
            for (int i = 0; i < spawns.Count; i++)
            {
                StructureSpawner.WeightedSpawn spawn = spawns[i];
                if (spawn == null) continue;

                checkpoint += spawn.weight;
                if (totalWeight <= 0f || wheel < checkpoint / totalWeight)
                    return spawn.prefab;
            }
            return spawns[0].prefab;
        }

        private static void SendHostChat(string message)
        {
            // The host broadcasts through the server so every player sees the message. A non-host
            // client only appends it to its own chat box.
            if (LocalClient.serverOwner)
            {
                ServerSend.SendChatMessage(-1, "", "<color=orange>" + message);
                return;
            }

            if (ChatBox.Instance != null)
                ChatBox.Instance.AppendMessage(-1, "<color=orange>" + message, "");
        }

        /// <summary>
        /// Only the host drops coins, and the amount comes from the tuning policy based on how many
        /// players are still connected. A reward of zero or less drops nothing.
        /// </summary>
        private static void DropBossCoinReward(Vector3 bossPosition, string bossName)
        {
            if (!LocalClient.serverOwner || ItemManager.Instance == null || GameManager.players == null)
                return;

            int connectedPlayers = GameManager.players.Values.Count(p => p != null && !p.disconnected);
            int reward = TheOtherMuckTuningPolicy.GetBossCoinReward(connectedPlayers);
            if (reward <= 0)
                return;

            InventoryItem coin = ItemManager.Instance.GetItemByName("Coin");
            if (coin == null)
            {
                logWarning("Could not drop boss coins: Coin item missing.");
                return;
            }

            // The coin pile is moved to validated island ground near the boss, so it does not
            // float or sink where the boss died.
            Vector3 dropPosition = GetValidatedGroundPosition(islandCenter, bossPosition, 2f);
            int dropId = ItemManager.Instance.GetNextId();
            // The local spawn and the client message share dropId so all players see the same
            // pickup.
            ItemManager.Instance.DropItemAtPosition(coin.id, reward, dropPosition, dropId);
            ServerSend.DropItemAtPosition(coin.id, reward, dropId, dropPosition);
            logInfo(bossName + " shared coin reward=" + reward + "; connected players=" +
                    connectedPlayers + "; drop=" + FormatVector(dropPosition) + ".");
        }

        /// <summary>
        /// Drops one Black Lung per connected player around the boss, each with a beacon. Only the
        /// host does this.
        /// </summary>
        private static void DropBlackLungRewards(Vector3 bossPosition)
        {
            if (!LocalClient.serverOwner || ItemManager.Instance == null || GameManager.players == null)
                return;

            InventoryItem blackLung = OtherMuckItemRegistrar.FindRegisteredItem("Black Lung");
            if (blackLung == null)
            {
                logWarning("Could not drop Black Lung rewards because the item was not registered.");
                return;
            }

            int dropped = 0;
            foreach (KeyValuePair<int, PlayerManager> pair in GameManager.players)
            {
                PlayerManager player = pair.Value;
                if (player == null || player.disconnected)
                    continue;

                // Drops are fanned out 53° apart on a 3.5 radius. For example, the third player's
                // drop is at 106°. Disconnected players are skipped without using up an angle.
                float angle = dropped * 53f * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle) * 3.5f, 0f, Mathf.Sin(angle) * 3.5f);
                Vector3 dropPosition = bossPosition + offset;
                // On ground, the drop is lifted 2 units above the hit point; with no ground found,
                // the placement policy supplies a fallback position.
                if (TryGetIslandGround(dropPosition, out RaycastHit hit))
                    dropPosition.y = hit.point.y + 2f;
                else
                    dropPosition = TheOtherMuckPlacementPolicy.GetSafePosition(islandCenter, dropPosition, 2f);

                int dropId = ItemManager.Instance.GetNextId();
                ItemManager.Instance.DropItemAtPosition(blackLung.id, 1, dropPosition, dropId);
                ServerSend.DropItemAtPosition(blackLung.id, 1, dropId, dropPosition);
                logInfo("Black Lung drop object=" + dropId + " position=" + FormatVector(dropPosition));
                CreateQuestDropBeacon(dropPosition, new Color(0.95f, 0.28f, 0.12f, 1f), 300f, 13f, dropId);
                dropped++;
            }

            logInfo("Dropped " + dropped + " Black Lung reward(s) near Bob's Mommy.");
        }

        /// <summary>
        /// Prefers the spot in front of the steering wheel, then a deck raycast from the boat's
        /// travel transform, then 5.5 above the boat, and finally 5.5 above the world origin.
        /// </summary>
        private static Vector3 GetBoatRewardDropPosition()
        {
            if (Boat.Instance != null && Boat.Instance.wheel != null)
                return GetSteeringWheelRewardPosition(0);

            Transform boatTransform = GetBoatTravelTransform();
            if (boatTransform != null)
                return GetBoatDeckDropPosition(0, boatTransform.TransformPoint(new Vector3(0f, 5.5f, 0.8f)));

            return Boat.Instance != null ? Boat.Instance.transform.position + Vector3.up * 5.5f : Vector3.up * 5.5f;
        }

        /// <summary>
        /// Spreads drops sideways in front of the wheel. Index 0 gives 0, 1 gives -1, 2 gives +1, 3
        /// gives -2 and 4 gives +2, each step 1.15 units along the wheel's right.
        /// </summary>
        private static Vector3 GetSteeringWheelRewardPosition(int index)
        {
            Transform wheelTransform = Boat.Instance != null && Boat.Instance.wheel != null
                ? Boat.Instance.wheel.transform
                : GetBoatTravelTransform();
            if (wheelTransform == null)
                return Vector3.up * 5.5f;

            float side = index == 0 ? 0f : ((index + 1) / 2 * ((index % 2 == 1) ? -1f : 1f));
            Vector3 riftTop = wheelTransform.position +
                              wheelTransform.right * (side * 1.15f) +
                              wheelTransform.forward * 1.35f;
            // The ray starts 8 units up and is 16 long, so it checks 8 units above and below the
            // point in front of the wheel.
            RaycastHit[] hits = Physics.RaycastAll(riftTop + Vector3.up * 8f, Vector3.down, 16f);
            Transform boatRoot = Boat.Instance != null ? Boat.Instance.transform : wheelTransform.root;
            // Only hits on the boat hierarchy count, and the nearest is taken. The cast to
            // nullable makes FirstOrDefault return null instead of an empty hit.
            RaycastHit? deckHit = hits
                .Where(hit => hit.collider != null && hit.collider.transform != null)
                .Where(hit => hit.collider.transform == boatRoot ||
                              hit.collider.transform.IsChildOf(boatRoot))
                .OrderBy(hit => hit.distance)
                .Cast<RaycastHit?>()
                .FirstOrDefault();

            // The item is placed 0.9 above the deck hit. If no deck is found, it goes 1.1 above
            // the unchecked point.
            return deckHit.HasValue ? deckHit.Value.point + Vector3.up * 0.9f : riftTop + Vector3.up * 1.1f;
        }

        private static Vector3 GetBoatDeckDropPosition(int index, Vector3 fallbackPosition)
        {
            Transform boatTransform = GetBoatTravelTransform();
            if (boatTransform == null)
                return fallbackPosition;

            // Positions step 55° apart on a 2.2 radius around local (0, 0.8). Each ray starts 11.5
            // units up in boat space and reaches 18 units down.
            float angle = index * 55f * Mathf.Deg2Rad;
            Vector3 localRay = new Vector3(Mathf.Cos(angle) * 2.2f, 11.5f, 0.8f + Mathf.Sin(angle) * 2.2f);
            Vector3 rayStart = boatTransform.TransformPoint(localRay);
            RaycastHit[] hits = Physics.RaycastAll(rayStart, Vector3.down, 18f);
            if (hits != null && hits.Length > 0)
            {
                Transform boatRoot = Boat.Instance != null ? Boat.Instance.transform : boatTransform;
                RaycastHit? deckHit = hits
                    .Where(hit => hit.collider != null && hit.collider.transform != null)
                    .Where(hit => hit.collider.transform == boatRoot ||
                                  hit.collider.transform.IsChildOf(boatRoot) ||
                                  hit.collider.transform.IsChildOf(boatTransform))
                    .OrderBy(hit => hit.distance)
                    .Cast<RaycastHit?>()
                    .FirstOrDefault();
                if (deckHit.HasValue)
                    return deckHit.Value.point + Vector3.up * 0.85f;
            }

            // Mathf.Max here always gives 7.25, so the fallback is 7.25 units up in boat space at
            // the same horizontal offset.
            return boatTransform.TransformPoint(new Vector3(localRay.x, Mathf.Max(5.5f, 7.25f), localRay.z));
        }

        /// <summary>
        /// Gives each connected player one Bob's Heart, at most once, because of bobsHeartsDropped.
        /// </summary>
        private static void DropBobsHeartRewards(Vector3 basePosition)
        {
            if (bobsHeartsDropped || !LocalClient.serverOwner || ItemManager.Instance == null || GameManager.players == null)
                return;

            InventoryItem bobsHeart = MoreMod.MoreItemRegistrar.FindRegisteredItem("Bob's Heart");
            if (bobsHeart == null)
            {
                logWarning("Could not drop Bob's Heart rewards because the item was not registered.");
                return;
            }

            // The flag is set only after the item is found, so a missing registration leaves a
            // later call free to try again.
            bobsHeartsDropped = true;
            int dropped = 0;
            foreach (KeyValuePair<int, PlayerManager> pair in GameManager.players)
            {
                PlayerManager player = pair.Value;
                if (player == null || player.disconnected)
                    continue;

                // Without a wheel, the hearts form a row 1.15 apart centred for four players:
                // indices 0 to 3 land at -1.725, -0.575, 0.575 and 1.725 on X.
                Vector3 dropPosition = Boat.Instance != null && Boat.Instance.wheel != null
                    ? GetSteeringWheelRewardPosition(dropped)
                    : basePosition + new Vector3((dropped - 1.5f) * 1.15f, 0.9f, 0f);
                int dropId = ItemManager.Instance.GetNextId();
                ItemManager.Instance.DropItemAtPosition(bobsHeart.id, 1, dropPosition, dropId);
                ServerSend.DropItemAtPosition(bobsHeart.id, 1, dropId, dropPosition);
                CreateQuestDropBeacon(dropPosition, new Color(1f, 0.16f, 0.12f, 1f), 300f, 12f, dropId);
                dropped++;
            }

            logInfo("Dropped " + dropped + " Bob's Heart reward(s) on the boat.");
        }

        /// <summary>
        /// Unlike the boat payout, this has no once-only flag, so each call drops a new heart for
        /// every connected player.
        /// </summary>
        private static void DropCheckpointBobsHeartRewards()
        {
            if (!LocalClient.serverOwner || ItemManager.Instance == null || GameManager.players == null)
                return;

            InventoryItem bobsHeart = MoreMod.MoreItemRegistrar.FindRegisteredItem("Bob's Heart");
            if (bobsHeart == null)
            {
                logWarning("Could not drop checkpoint Bob's Heart rewards because the item was not registered.");
                return;
            }

            List<PlayerManager> players = GameManager.players.Values.Where(player => player != null && !player.disconnected).ToList();
            if (players.Count == 0)
                return;

            // The group's average position is moved 4 units along world forward and then snapped
            // to validated ground before the hearts are placed around it.
            Vector3 centroid = Vector3.zero;
            foreach (PlayerManager player in players)
                centroid += player.transform.position;
            centroid /= players.Count;
            centroid = GetValidatedGroundPosition(islandCenter, centroid + Vector3.forward * 4f, 1.1f);

            for (int i = 0; i < players.Count; i++)
            {
                // Hearts are spaced evenly on a 1.6 radius, 0.5 up. With three players they land
                // at 0°, 120° and 240°.
                float angle = i * 360f / players.Count * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle) * 1.6f, 0.5f, Mathf.Sin(angle) * 1.6f);
                Vector3 dropPosition = centroid + offset;
                int dropId = ItemManager.Instance.GetNextId();
                ItemManager.Instance.DropItemAtPosition(bobsHeart.id, 1, dropPosition, dropId);
                ServerSend.DropItemAtPosition(bobsHeart.id, 1, dropId, dropPosition);
                CreateQuestDropBeacon(dropPosition, new Color(1f, 0.16f, 0.12f, 1f), 300f, 12f, dropId);
            }

            logInfo("Dropped " + players.Count + " checkpoint Bob's Heart reward(s) near The Other Muck arrival point.");
        }

        private static void DropPortalKeyReward(Vector3 bossPosition)
        {
            if (!LocalClient.serverOwner || ItemManager.Instance == null)
                return;

            InventoryItem portalKey = OtherMuckItemRegistrar.FindRegisteredItem("Portal Key");
            if (portalKey == null)
            {
                logWarning("Could not drop Portal Key because the item was not registered.");
                return;
            }

            // The key is placed 2.5 above the boss position with no ground check, and its beacon
            // uses the larger 420 and 15 values.
            Vector3 dropPosition = bossPosition + new Vector3(0f, 2.5f, 0f);
            int dropId = ItemManager.Instance.GetNextId();
            ItemManager.Instance.DropItemAtPosition(portalKey.id, 1, dropPosition, dropId);
            ServerSend.DropItemAtPosition(portalKey.id, 1, dropId, dropPosition);
            CreateQuestDropBeacon(dropPosition, new Color(0.82f, 0.9f, 1f, 1f), 420f, 15f, dropId);
        }

        /// <summary>
        /// Plays a one-off blue burst of 96 particles at portal-ring height and shakes the camera
        /// if a shaker exists.
        /// </summary>
        private static void PlayPortalOpenEffect(Vector3 position)
        {
            GameObject burst = new GameObject("Smeagull Portal Open Burst");
            burst.transform.position = position + Vector3.up * 4f;
            ParticleSystem particles = burst.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.startLifetime = 1.1f;
            main.startSpeed = 16f;
            main.startSize = 0.68f;
            main.maxParticles = 120;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 96) });
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.8f;

            var renderer = burst.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
                renderer.material = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.18f, 0.64f, 1f, 1f) };

            if (CameraShaker.Instance != null)
                CameraShaker.Instance.StepShake(0.85f);
            // Destroying after 1.8 seconds lets the 1.1-second particles finish first.
            UnityEngine.Object.Destroy(burst, 1.8f);
        }
    }
}
