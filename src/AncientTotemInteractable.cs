/*
 * Runs an offering-gated combat trial at a totem. A player holding the required items interacts,
 * the host spawns four empowered enemies around the totem, and it polls until they are all gone.
 * It then drops a powerup and coins and plays a completion burst. Static registries map each totem
 * index to its live component and to a presentation flag (false once started, true once
 * completed), so network messages and totems configured later can replay the same state. The
 * Harmony patches reset the registries per game, place totems once after navmesh generation, and
 * enlarge brute spawns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TheOtherMuck;
using UnityEngine;

namespace MuckExpansionPack
{
    internal sealed class AncientTotemInteractable : MonoBehaviour, SharedObject, Interactable
    {
        private int id;
        /// <summary>
        /// Network ids of the trial's spawned enemies; -1 marks an empty slot or a failed spawn,
        /// which CheckMobs ignores.
        /// </summary>
        private int[] mobIds;
        /// <summary>
        /// Ensures the host drops the reward only once, even if CheckMobs runs again.
        /// </summary>
        private bool rewardDropped;
        /// <summary>
        /// Set by ExplodeAndRemove so the completion effect plays once and AllExecute shows the
        /// beacon in its finished state.
        /// </summary>
        private bool visualCompleted;
        /// <summary>
        /// Stays -1 until ConfigureIndex runs; while it is negative, index-based network paths and
        /// presentation tracking are skipped for this totem.
        /// </summary>
        private int totemIndex = -1;

        /// <summary>
        /// Live totem per index, used to route network start and completion messages to the right
        /// component; entries are removed on completion.
        /// </summary>
        private static readonly Dictionary<int, AncientTotemInteractable> TotemsByIndex =
            new Dictionary<int, AncientTotemInteractable>();
        /// <summary>
        /// Per-index state that outlives the component: no entry means untouched, false means the
        /// trial started, true means it completed. ConfigureIndex reads it to restore a totem.
        /// </summary>
        private static readonly Dictionary<int, bool> Presentation = new Dictionary<int, bool>();

        public bool started;
        public LayerMask whatIsGround;

        /// <summary>
        /// Returns the live presentation dictionary typed as a read-only sequence, so enumeration
        /// reflects later changes.
        /// </summary>
        public static IEnumerable<KeyValuePair<int, bool>> GetPresentation()
        {
            return Presentation;
        }

        /// <summary>
        /// Hooks assigned from outside; when the request hook is null, Interact falls back to the
        /// game's interact message, and null start, complete or consume hooks are simply skipped.
        /// </summary>
        public static Action<int> NetworkStartRequest { get; set; }
        public static Action<int> NetworkStartedBroadcast { get; set; }
        public static Action<int> NetworkCompletedBroadcast { get; set; }
        public static Action<int> NetworkConsumeOffering { get; set; }

        /// <summary>
        /// Checks run in order: a started totem ignores input, a missing offering only shows a
        /// message, and a valid offering sends a start request, by index if a request hook and
        /// index exist, otherwise by object id.
        /// </summary>
        public void Interact()
        {
            if (started)
            {
                return;
            }

            if (!HasOffering())
            {
                if (StatusMessage.Instance != null)
                {
                    StatusMessage.Instance.DisplayMessage(AncientTotemPolicy.MissingOfferingMessage);
                }

                return;
            }

            if (NetworkStartRequest != null && totemIndex >= 0)
            {
                NetworkStartRequest(totemIndex);
                return;
            }

            ClientSend.Interact(id);
        }

        public void LocalExecute()
        {
        }

        /// <summary>
        /// Records the started flag without overwriting an existing entry, so a completed (true)
        /// index stays completed.
        /// </summary>
        public void AllExecute()
        {
            started = true;
            if (totemIndex >= 0 && !Presentation.ContainsKey(totemIndex))
            {
                Presentation[totemIndex] = false;
            }

            OtherMuckPillarBeacon.Show(gameObject, visualCompleted);
            // Only a trigger collider is destroyed; a non-trigger collider is left in place.
            Collider collider = GetComponent<Collider>();
            if (collider != null && collider.isTrigger)
            {
                Destroy(collider);
            }
        }

        /// <summary>
        /// Host-side start; because of the started check it must run before AllExecute, which sets
        /// started.
        /// </summary>
        public void ServerExecute(int fromClient = -1)
        {
            if (started)
            {
                return;
            }

            StartEncounter();
        }

        public void RemoveObject()
        {
            ExplodeAndRemove();
        }

        public string GetName()
        {
            return started ? "Ancient trial" : AncientTotemPolicy.OfferPrompt;
        }

        public bool IsStarted()
        {
            return started;
        }

        public void SetId(int id)
        {
            this.id = id;
        }

        public int GetId()
        {
            return id;
        }

        /// <summary>
        /// Registers this component under its index, replacing any earlier one, then replays
        /// recorded state: completed runs the completion effect, started runs AllExecute, and no
        /// record leaves the totem untouched.
        /// </summary>
        public void ConfigureIndex(int index)
        {
            totemIndex = index;
            TotemsByIndex[index] = this;

            bool completed;
            if (!Presentation.TryGetValue(index, out completed))
            {
                return;
            }

            if (completed)
            {
                ExplodeAndRemove();
            }
            else
            {
                AllExecute();
            }
        }

        public static void ResetRegistry()
        {
            TotemsByIndex.Clear();
            Presentation.Clear();
        }

        /// <summary>
        /// Gives the position of a registered, unstarted totem; returns false with a zero vector
        /// for unknown, destroyed or started ones.
        /// </summary>
        public static bool TryGetInteractionPosition(int index, out Vector3 position)
        {
            position = Vector3.zero;
            AncientTotemInteractable totem;
            if (!TotemsByIndex.TryGetValue(index, out totem) || totem == null || totem.started)
            {
                return false;
            }

            position = totem.transform.position;
            return true;
        }

        /// <summary>
        /// Host entry point for a start request. It rejects invalid indices and unknown or started
        /// totems. Order matters: ServerExecute spawns the encounter while started is still false,
        /// and running AllExecute first would make ServerExecute return early. The offering is then
        /// consumed from the requesting client and the start is broadcast.
        /// </summary>
        public static bool TryStartAuthoritative(int index, int fromClient)
        {
            AncientTotemInteractable totem;
            if (!MuckPackMultiplayerPolicy.IsValidFirstIslandTotemIndex(index) ||
                !TotemsByIndex.TryGetValue(index, out totem) || totem == null || totem.started)
            {
                return false;
            }

            totem.ServerExecute(fromClient);
            totem.AllExecute();

            if (NetworkConsumeOffering != null)
            {
                NetworkConsumeOffering(fromClient);
            }

            if (NetworkStartedBroadcast != null)
            {
                NetworkStartedBroadcast(index);
            }

            return true;
        }

        /// <summary>
        /// Client side of a start broadcast. It records started without overwriting a completed
        /// flag, even when no totem is registered yet, so ConfigureIndex can apply the state later.
        /// </summary>
        public static void ApplyStartedFromNetwork(int index)
        {
            if (!Presentation.ContainsKey(index))
            {
                Presentation[index] = false;
            }

            AncientTotemInteractable totem;
            if (TotemsByIndex.TryGetValue(index, out totem) && totem != null)
            {
                totem.AllExecute();
                OtherMuckAudio.PlayAncientPillar();
            }
        }

        /// <summary>
        /// Marks the index completed first, so a totem configured later explodes immediately; a
        /// registered totem is unregistered and finished now.
        /// </summary>
        public static void ApplyCompletedFromNetwork(int index)
        {
            Presentation[index] = true;
            AncientTotemInteractable totem;
            if (!TotemsByIndex.TryGetValue(index, out totem) || totem == null)
            {
                return;
            }

            TotemsByIndex.Remove(index);
            totem.ExplodeAndRemove();
        }

        /// <summary>
        /// Fills four slots: BuffNormalEnemyCount (3) copies of one randomly chosen type at 1.35x,
        /// then BruteCount (1) of an independently chosen type at 5x. The two counts must sum to
        /// the array length, or mobIds[i++] throws.
        /// </summary>
        private void StartEncounter()
        {
            started = true;
            OtherMuckAudio.PlayAncientPillar();
            mobIds = new int[4];
            for (int k = 0; k < mobIds.Length; k++)
            {
                mobIds[k] = -1;
            }

            int i = 0;
            MobType normalMob = SelectNormalEnemy();

            for (int added = 0; added < AncientTotemPolicy.BuffNormalEnemyCount; added++)
            {
                mobIds[i++] = SpawnEnemy(normalMob, AncientTotemPolicy.BuffNormalHpMultiplier);
            }

            for (int added = 0; added < AncientTotemPolicy.BruteCount; added++)
            {
                mobIds[i++] = SpawnEnemy(SelectNormalEnemy(), AncientTotemPolicy.BruteHpMultiplier);
            }

            // Polling starts after 0.5 s and repeats every 0.5 s until CheckMobs cancels it.
            InvokeRepeating("CheckMobs", 0.5f, 0.5f);
        }

        private int SpawnEnemy(float multiplier)
        {
            return SpawnEnemy(SelectNormalEnemy(), multiplier);
        }

        /// <summary>
        /// Returns -1 without spawning when there is no type or spawner. Otherwise it reserves the
        /// next mob id and passes it to the spawner, so CheckMobs can look the enemy up later.
        /// </summary>
        private int SpawnEnemy(MobType mob, float multiplier)
        {
            if (mob == null || MobSpawner.Instance == null)
            {
                return -1;
            }

            Vector3 spawnPosition;
            // Falls back to one unit above the totem when the ground ray misses.
            if (!TryFindSpawnPosition(out spawnPosition))
            {
                spawnPosition = transform.position + Vector3.up * 1.0f;
            }

            int mobId = MobManager.Instance.GetNextId();
            MobSpawner.Instance.ServerSpawnNewMob(mobId, mob.id, spawnPosition, multiplier, 1f, Mob.BossType.None, -1);
            return mobId;
        }

        /// <summary>
        /// Prefers a uniform pick among all mobs accepted by the totem filter. If none qualify, it
        /// asks the game loop for one and still returns null unless that mob passes the same
        /// filter.
        /// </summary>
        private MobType SelectNormalEnemy()
        {
            List<MobType> valid = new List<MobType>();
            if (MobSpawner.Instance != null && MobSpawner.Instance.allMobs != null)
            {
                foreach (MobType mob in MobSpawner.Instance.allMobs)
                {
                    if (TotemMobSelectionPatches.IsValidNormalBattleTotemMob(mob))
                    {
                        valid.Add(mob);
                    }
                }
            }

            if (valid.Count > 0)
            {
                return valid[UnityEngine.Random.Range(0, valid.Count)];
            }

            MobType selected = GameLoop.Instance != null ? GameLoop.Instance.SelectMobToSpawn(true) : null;
            return TotemMobSelectionPatches.IsValidNormalBattleTotemMob(selected) ? selected : null;
        }

        private bool TryFindSpawnPosition(out Vector3 spawnPosition)
        {
            RaycastHit hit;
            // Picks a random point within 12 units on X and Z and casts from 100 units above; the
            // 240-unit ray reaches 140 units below the totem. Example: Range results 0.5 and -0.25
            // give an offset of (6, 100, -3).
            Vector3 origin = transform.position + new Vector3(UnityEngine.Random.Range(-1f, 1f) * 12f, 100f, UnityEngine.Random.Range(-1f, 1f) * 12f);
            if (Physics.Raycast(origin, Vector3.down, out hit, 240f, whatIsGround))
            {
                spawnPosition = hit.point;
                return true;
            }

            spawnPosition = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Any tracked id still present in the mob table keeps the trial running. Slots holding -1
        /// are skipped, so if every spawn failed, the trial completes on the first check.
        /// </summary>
        private void CheckMobs()
        {
            if (mobIds == null)
            {
                return;
            }

            for (int i = 0; i < mobIds.Length; i++)
            {
                int mobId = mobIds[i];
                if (mobId != -1 && MobManager.Instance.mobs.ContainsKey(mobId))
                {
                    return;
                }
            }

            CancelInvoke("CheckMobs");
            // Only the host drops the reward, and the flag limits it to one drop; the pickup
            // message carries the host's own client id and the totem id.
            if (!rewardDropped && LocalClient.serverOwner)
            {
                rewardDropped = true;
                DropReward();
                if (LocalClient.instance != null)
                {
                    ServerSend.PickupInteract(LocalClient.instance.myId, id);
                }
            }

            ResourceManager.Instance.RemoveInteractItem(id);
            if (LocalClient.serverOwner && totemIndex >= 0 && NetworkCompletedBroadcast != null)
            {
                NetworkCompletedBroadcast(totemIndex);
            }
            // Unregisters before the effect, so later completion messages for this index find no
            // totem and only update Presentation.
            TotemsByIndex.Remove(totemIndex);
            ExplodeAndRemove();
        }

        /// <summary>
        /// Drops one weighted powerup (white 0.15, blue 0.55, orange 0.3) two units above the totem
        /// and CoinReward coins 1.5 units to its right. Each drop is created locally and sent to
        /// clients under the same freshly reserved network id.
        /// </summary>
        private void DropReward()
        {
            Vector3 dropPosition = transform.position + Vector3.up * 2f;
            Powerup powerup = ItemManager.Instance.GetRandomPowerup(
                AncientTotemPolicy.PowerupWhiteWeight,
                AncientTotemPolicy.PowerupBlueWeight,
                AncientTotemPolicy.PowerupOrangeWeight);
            if (powerup != null)
            {
                int powerupNetworkId = ItemManager.Instance.GetNextId();
                ItemManager.Instance.DropPowerupAtPosition(powerup.id, dropPosition, powerupNetworkId);
                ServerSend.DropPowerupAtPosition(powerup.id, powerupNetworkId, dropPosition);
            }

            InventoryItem coin = ItemManager.Instance.GetItemByName("Coin");
            if (coin != null)
            {
                int networkId = ItemManager.Instance.GetNextId();
                Vector3 coinPosition = dropPosition + Vector3.right * 1.5f;
                ItemManager.Instance.DropItemAtPosition(coin.id, AncientTotemPolicy.CoinReward, coinPosition, networkId);
                ServerSend.DropItemAtPosition(coin.id, AncientTotemPolicy.CoinReward, networkId, coinPosition);
            }
        }

        /// <summary>
        /// Returns true only when every required item, copied with its required amount, is in the
        /// inventory; a missing manager or an unknown item name yields false.
        /// </summary>
        private bool HasOffering()
        {
            if (InventoryUI.Instance == null || ItemManager.Instance == null)
            {
                return false;
            }

            foreach (KeyValuePair<string, int> entry in AncientTotemPolicy.RequiredItems)
            {
                InventoryItem item = CreateRequirement(entry.Key, entry.Value);
                if (item == null || !InventoryUI.Instance.HasItem(item))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Removes each required item, in its required amount, from the local inventory; names with
        /// no item template are skipped.
        /// </summary>
        public static void RemoveLocalOffering()
        {
            foreach (KeyValuePair<string, int> entry in AncientTotemPolicy.RequiredItems)
            {
                InventoryItem template = ItemManager.Instance != null ? ItemManager.Instance.GetItemByName(entry.Key) : null;
                InventoryItem item = template != null ? ScriptableObject.CreateInstance<InventoryItem>() : null;
                if (item != null)
                {
                    item.Copy(template, entry.Value);
                }

                if (item != null)
                {
                    InventoryUI.Instance.RemoveItem(item);
                }
            }
        }

        /// <summary>
        /// Builds a temporary item of the given amount from the named template, or returns null if
        /// the name is unknown.
        /// </summary>
        private InventoryItem CreateRequirement(string itemName, int amount)
        {
            InventoryItem template = ItemManager.Instance.GetItemByName(itemName);
            if (template == null)
            {
                return null;
            }

            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            item.Copy(template, amount);
            return item;
        }

        /// <summary>
        /// The visualCompleted guard makes repeat calls do nothing. The method also marks the index
        /// completed and sets started, so later interactions and ConfigureIndex see the finished
        /// state.
        /// </summary>
        private void ExplodeAndRemove()
        {
            if (visualCompleted)
            {
                return;
            }

            visualCompleted = true;
            if (totemIndex >= 0)
            {
                Presentation[totemIndex] = true;
            }
            started = true;

            OtherMuckPillarBeacon.Show(gameObject, true);

            // Builds a standalone burst of 48 purple particles and destroys it after 1.5 s, which
            // outlasts their 0.8 s lifetime.
            GameObject burst = new GameObject("Ancient Totem Burst");
            burst.transform.position = transform.position + Vector3.up * 2f;
            ParticleSystem particles = burst.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.startLifetime = 0.8f;
            main.startSpeed = 12f;
            main.startSize = 0.45f;
            main.maxParticles = 60;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 48) });
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.2f;
            ParticleSystemRenderer renderer = burst.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.material = new Material(Shader.Find("Sprites/Default"))
                {
                    color = new Color(0.72f, 0.18f, 0.95f, 1f)
                };
            }

            Destroy(burst, 1.5f);
        }
    }

    [HarmonyPatch]
    internal static class AncientTotemPatches
    {
        /// <summary>
        /// Ensures totems are placed at most once between GameManager starts.
        /// </summary>
        private static bool placedThisGame;

        [HarmonyPatch(typeof(GameManager), "Start")]
        [HarmonyPostfix]
        private static void GameManagerStartPostfix()
        {
            placedThisGame = false;
            AncientTotemInteractable.ResetRegistry();
        }

        /// <summary>
        /// Places totems after navmesh generation, once per game and only when the game manager,
        /// resource manager and game loop all exist.
        /// </summary>
        [HarmonyPatch(typeof(GenerateNavmesh), "GenerateNavMesh")]
        [HarmonyPostfix]
        private static void GenerateNavMeshPostfix()
        {
            if (placedThisGame || GameManager.instance == null || ResourceManager.Instance == null || GameLoop.Instance == null)
            {
                return;
            }

            placedThisGame = true;
            AncientTotemSpawner.PlaceFirstIslandTotems();
        }

        /// <summary>
        /// Enlarges non-boss mobs spawned with the brute multiplier. The 0.01 tolerance matches 5x,
        /// so the 1.35x buffed enemies are left alone, while any spawn at about 5x is enlarged, not
        /// only totem brutes.
        /// </summary>
        [HarmonyPatch(typeof(MobSpawner), "SpawnMob")]
        [HarmonyPostfix]
        private static void SpawnMobPostfix(int mobId, float multiplier)
        {
            if (MobManager.Instance == null || !MobManager.Instance.mobs.ContainsKey(mobId))
            {
                return;
            }

            if (multiplier < AncientTotemPolicy.BruteHpMultiplier - 0.01f ||
                multiplier > AncientTotemPolicy.BruteHpMultiplier + 0.01f)
            {
                return;
            }

            Mob created = MobManager.Instance.mobs[mobId];
            if (created == null || created.mobType == null || created.mobType.boss)
            {
                return;
            }

            created.gameObject.name = "Brute " + created.mobType.name;
            created.transform.localScale *= 2.142857f;
        }
    }
}
