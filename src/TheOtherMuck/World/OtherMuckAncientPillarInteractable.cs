/*
 * Runs an ancient pillar encounter. Interacting asks the server to start it, and the server spawns
 * a roster of enemies whose first slots are brutes. The server then polls until every tracked mob
 * is gone and drops a gem reward, retrying up to 30 times, followed by an optional powerup and a
 * particle burst. Two static maps keyed by pillar index tie instances to network messages:
 * PillarsByIndex finds the live component, and Presentation records started (false) or completed
 * (true) so a pillar configured later replays that state. Static action hooks carry start requests
 * and completion broadcasts, and ResetRegistry clears it all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckAncientPillarInteractable : MonoBehaviour, SharedObject, Interactable
    {
        /// <summary>
        /// pillarIndex stays -1 until ConfigureIndex. While it is negative, the pillar is kept out
        /// of Presentation and out of network routing.
        /// </summary>
        private int id, pillarIndex = -1;
        private int[] mobIds;
        private bool started, completed, visualCompleted;
        private OtherMuckPillarRewardDelivery rewardDelivery;
        /// <summary>
        /// rewardAttempts counts gem delivery attempts. rewardRun pins the run generation seen at
        /// the first attempt.
        /// </summary>
        private int rewardAttempts;
        private long rewardRun;
        public LayerMask whatIsGround;
        private static readonly Dictionary<int, OtherMuckAncientPillarInteractable> PillarsByIndex = new Dictionary<int, OtherMuckAncientPillarInteractable>();
        /// <summary>
        /// Maps index to a completed flag: false means started but unfinished, and a missing key
        /// means never started.
        /// </summary>
        private static readonly Dictionary<int, bool> Presentation = new Dictionary<int, bool>();
        public static IEnumerable<KeyValuePair<int, bool>> GetPresentation() { return Presentation; }
        public static System.Action<int> NetworkStartRequest { get; set; }
        public static System.Action<int> NetworkCompletedBroadcast { get; set; }

        public void Interact()
        {
            if (completed) return;
            // With a network hook and a known index, the start request goes through the hook.
            // Otherwise the generic interact message with this object's id is sent.
            if (NetworkStartRequest != null && pillarIndex >= 0) { NetworkStartRequest(pillarIndex); return; }
            ClientSend.Interact(id);
        }
        public void LocalExecute() { }
        public void AllExecute()
        {
            started = true;
            // Only adds a started entry, so it never downgrades an index already marked completed.
            if (pillarIndex >= 0 && !Presentation.ContainsKey(pillarIndex)) Presentation[pillarIndex] = false;
            OtherMuckPillarBeacon.Show(gameObject, visualCompleted);
        }
        public void ServerExecute(int fromClient = -1) { if (!started) StartEncounter(); }
        public void RemoveObject() { ExplodeAndRemove(); }
        public string GetName() { return started ? string.Empty : "Activate Ancient Pillar"; }
        public bool IsStarted() { return started; }
        public void SetId(int id) { this.id = id; }
        public int GetId() { return id; }
        public void ConfigureIndex(int index)
        {
            pillarIndex = index;
            PillarsByIndex[index] = this;
            TheOtherMuckMapRuntime.RegisterPillar(index, transform);
            // Replays state recorded before this instance existed. A completed index goes straight
            // to the finished visual, and a started one shows the active beacon.
            bool completedByPeer;
            if (Presentation.TryGetValue(index, out completedByPeer))
            {
                if (completedByPeer) ExplodeAndRemove();
                else AllExecute();
            }
        }
        public static void ResetRegistry() { OtherMuckPillarRewardNetworkRuntime.Reset(); PillarsByIndex.Clear(); Presentation.Clear(); }
        public static bool TryGetInteractionPosition(int index, out Vector3 position)
        {
            position = Vector3.zero;
            OtherMuckAncientPillarInteractable pillar;
            if (!PillarsByIndex.TryGetValue(index, out pillar) || pillar == null || pillar.completed) return false;
            position = pillar.transform.position; return true;
        }
        public static bool TryStartAuthoritative(int index)
        {
            if (!LocalClient.serverOwner) return false;
            OtherMuckAncientPillarInteractable pillar;
            if (!PillarsByIndex.TryGetValue(index, out pillar) || pillar == null || pillar.completed) return false;
            // A start request for a running pillar returns false. If its gem delivery gave up
            // after 30 attempts, the counter is cleared and mob checks resume once per second, so
            // a repeat interaction retries the reward.
            if (pillar.started)
            {
                if (pillar.rewardAttempts > 30) { pillar.rewardAttempts = 0; pillar.InvokeRepeating("CheckMobs", 0f, 1f); }
                return false;
            }
            pillar.StartEncounter(); return true;
        }
        public static void ApplyStartedFromNetwork(int index)
        {
            if (!Presentation.ContainsKey(index)) Presentation[index] = false;
            OtherMuckAncientPillarInteractable pillar;
            if (PillarsByIndex.TryGetValue(index, out pillar) && pillar != null) { pillar.AllExecute(); OtherMuckAudio.PlayAncientPillar(); }
        }
        public static void ApplyCompletedFromNetwork(int index)
        {
            // Marked completed before the instance lookup, so a pillar configured later for this
            // index still finishes.
            Presentation[index] = true; TheOtherMuckMapRuntime.MarkPillarCompleted(index);
            OtherMuckAncientPillarInteractable pillar;
            if (!PillarsByIndex.TryGetValue(index, out pillar) || pillar == null) return;
            // Removing the entry stops TryGetInteractionPosition and TryStartAuthoritative from
            // finding this pillar.
            PillarsByIndex.Remove(index); pillar.completed = true; pillar.ExplodeAndRemove();
        }
        public static void DebugCompleteAuthoritative()
        {
            if (!LocalClient.serverOwner) return;
            // Covers indices 0 to 3 and skips any already completed. Each remaining pillar stops
            // polling, loses its interact item, and is completed locally and broadcast.
            for (int index = 0; index < 4; index++)
            {
                bool completed;
                if (Presentation.TryGetValue(index, out completed) && completed) continue;
                OtherMuckAncientPillarInteractable pillar;
                if (PillarsByIndex.TryGetValue(index, out pillar) && pillar != null)
                {
                    pillar.CancelInvoke("CheckMobs"); if (ResourceManager.Instance != null) ResourceManager.Instance.RemoveInteractItem(pillar.id);
                }
                ApplyCompletedFromNetwork(index); if (NetworkCompletedBroadcast != null) NetworkCompletedBroadcast(index);
            }
        }
        private void StartEncounter()
        {
            AllExecute(); OtherMuckAudio.PlayAncientPillar();
            // Without game settings, the enemy counts fall back to Normal difficulty.
            GameSettings.Difficulty difficulty = GameManager.gameSettings != null ? GameManager.gameSettings.difficulty : GameSettings.Difficulty.Normal;
            int normalCount = TheOtherMuckTuningPolicy.GetAncientPillarNormalEnemyCount(difficulty);
            int bruteCount = TheOtherMuckTuningPolicy.GetAncientPillarBruteCount(difficulty);
            // Every slot starts at -1, which CheckMobs treats as no living mob. An unfilled slot
            // or a failed spawn therefore never blocks completion.
            mobIds = new int[normalCount + bruteCount];
            for (int i = 0; i < mobIds.Length; i++) mobIds[i] = -1;
            List<MobType> eligible = GetNormalEnemyCandidates();
            string[] roster = OtherMuckPillarBalancePolicy.BuildRoster(eligible.Select(mob => mob.name), difficulty, () => UnityEngine.Random.value);
            for (int i = 0; i < roster.Length; i++)
            {
                MobType mob = eligible.First(candidate => candidate.name == roster[i]);
                // The first bruteCount roster entries are brutes with a doubled spawn multiplier.
                // With 2 brutes and 4 normals, slots 0 and 1 spawn at twice the base multiplier
                // and are passed to MarkOtherMuckNightBrute.
                bool brute = i < bruteCount;
                mobIds[i] = SpawnEnemy(mob, TheOtherMuckRuntime.GetOtherMuckSpawnMultiplier(mob) * (brute ? 2f : 1f), brute);
                UnityEngine.Debug.Log("[TheOtherMuck] Ancient pillar " + pillarIndex + " spawned " + mob.name + ", id=" + mobIds[i] + ", brute=" + brute + ", difficulty=" + difficulty + ".");
            }
            // Polls twice a second after a half-second delay.
            InvokeRepeating("CheckMobs", 0.5f, 0.5f);
        }
        private int SpawnEnemy(MobType mob, float multiplier, bool brute)
        {
            if (mob == null || MobSpawner.Instance == null || MobManager.Instance == null) return -1;
            // When no ground is hit, the mob spawns one unit above the pillar.
            Vector3 spawnPosition; if (!TryFindSpawnPosition(out spawnPosition)) spawnPosition = transform.position + Vector3.up;
            int mobId = MobManager.Instance.GetNextId();
            MobSpawner.Instance.ServerSpawnNewMob(mobId, mob.id, spawnPosition, multiplier, 1f, Mob.BossType.None, -1);
            if (brute) TheOtherMuckRuntime.MarkOtherMuckNightBrute(mobId); return mobId;
        }
        private List<MobType> GetNormalEnemyCandidates()
        {
            List<MobType> candidates = new List<MobType>();
            if (MobSpawner.Instance != null && MobSpawner.Instance.allMobs != null)
                foreach (MobType mob in MobSpawner.Instance.allMobs) if (IsValidNormalMob(mob)) candidates.Add(mob);
            // If the full mob list yields no candidates, the single mob chosen by the game loop is
            // tried instead, so the result can still be empty.
            if (candidates.Count > 0) return candidates;
            MobType fallback = GameLoop.Instance != null ? GameLoop.Instance.SelectMobToSpawn(true) : null;
            if (IsValidNormalMob(fallback)) candidates.Add(fallback);
            return candidates;
        }
        private static bool IsValidNormalMob(MobType mob)
        {
            // Only non-boss mobs with Enemy or Defensive behaviour qualify. Names containing any
            // listed word are rejected, ignoring case.
            if (mob == null || mob.boss || (mob.behaviour != MobType.MobBehaviour.Enemy && mob.behaviour != MobType.MobBehaviour.Defensive)) return false;
            string n = mob.name ?? string.Empty;
            return n.IndexOf("Guardian", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Chief", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Gronk", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Chunk", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Bob", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Trader", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Villager", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Woodman", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Smith", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Chef", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Wildcard", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Woodcutter", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Archer", StringComparison.OrdinalIgnoreCase) < 0;
        }
        private bool TryFindSpawnPosition(out Vector3 spawnPosition)
        {
            // Casts down from 100 units above a random point within 15 units on each horizontal
            // axis, over 240 units. This finds ground up to 140 units below the pillar.
            RaycastHit hit; Vector3 origin = transform.position + new Vector3(UnityEngine.Random.Range(-1f, 1f) * 15f, 100f, UnityEngine.Random.Range(-1f, 1f) * 15f);
            if (Physics.Raycast(origin, Vector3.down, out hit, 240f, whatIsGround)) { spawnPosition = hit.point; return true; }
            spawnPosition = Vector3.zero; return false;
        }
        private void CheckMobs()
        {
            // Only the server owner polls, and polling stops mattering once the pillar is
            // completed.
            if (!LocalClient.serverOwner || completed || mobIds == null) return;
            for (int i = 0; i < mobIds.Length; i++)
            {
                int mobId = mobIds[i];
                // Any tracked mob still in the manager ends this tick early. The pillar completes
                // only after every spawned mob is gone.
                if (mobId != -1 && MobManager.Instance != null && MobManager.Instance.mobs.ContainsKey(mobId)) return;
            }
            // Completion waits for a delivered gem; a failed attempt leaves polling running for
            // the next tick.
            if (!TryDropGem()) return;
            // completed is set before the broadcast and removal, so a later tick or start request
            // already sees the pillar as done.
            completed = true; CancelInvoke("CheckMobs"); TheOtherMuckRuntime.RegisterAncientPillarCompleted(transform.position); if (NetworkCompletedBroadcast != null) NetworkCompletedBroadcast(pillarIndex); DropOptionalReward();
            if (LocalClient.serverOwner && LocalClient.instance != null) ServerSend.PickupInteract(LocalClient.instance.myId, id);
            if (ResourceManager.Instance != null) ResourceManager.Instance.RemoveInteractItem(id);
            ExplodeAndRemove();
        }

        private bool TryDropGem()
        {
            // The run generation is captured at the first attempt. If the run changes afterwards,
            // polling stops and no reward is dropped.
            if (rewardAttempts == 0) rewardRun = TheOtherMuckRuntime.RunGeneration;
            if (rewardRun != TheOtherMuckRuntime.RunGeneration) { CancelInvoke("CheckMobs"); return false; }
            // The 31st attempt stops polling. TryStartAuthoritative can reset the counter and
            // restart it.
            if (++rewardAttempts > 30) { CancelInvoke("CheckMobs"); UnityEngine.Debug.LogError("[TheOtherMuck] Pillar " + pillarIndex + " reward unavailable after 30 retries; completion preserved for retry."); return false; }
            if (ItemManager.Instance == null || ItemManager.Instance.list == null) return false;
            string gemName = OtherMuckPillarRewardPolicy.GetGemName(GameManager.GetSeed(), rewardRun, pillarIndex);
            InventoryItem gem = ItemManager.Instance.GetItemByName(gemName);
            if (gem == null) { UnityEngine.Debug.LogWarning("[TheOtherMuck] Pillar reward retry=" + rewardAttempts + " pillar=" + pillarIndex + " gem=" + gemName); return false; }
            // Without an anchor child, the gem goes 4 units to the right of the pillar.
            Transform anchor = transform.Find("AncientPillarRewardAnchor"); Vector3 position = anchor != null ? anchor.position : transform.position + Vector3.right * 4f;
            position = TheOtherMuckPlacementPolicy.GetSafePosition(TheOtherMuckRuntime.IslandCenter, position, 0f);
            // Probes for ground from 8 units above, 40 units down, ignoring triggers, and lifts
            // the drop point 1.5 units above the hit.
            RaycastHit hit; if (Physics.Raycast(position + Vector3.up * 8f, Vector3.down, out hit, 40f, whatIsGround, QueryTriggerInteraction.Ignore)) position = hit.point + Vector3.up * 1.5f; else position += Vector3.up * 1.5f;
            // If a 0.35-radius sphere at the drop point still touches ground, this attempt fails
            // and retries next tick.
            if (UnityEngine.Physics.CheckSphere(position, 0.35f, whatIsGround, QueryTriggerInteraction.Ignore)) return false;
            try
            {
            // Created once per pillar with the captured run, so later attempts reuse the same
            // delivery object and its object id.
            if (rewardDelivery == null) rewardDelivery = new OtherMuckPillarRewardDelivery(rewardRun);
            bool delivered = rewardDelivery.TryDeliver(LocalClient.serverOwner, TheOtherMuckRuntime.RunGeneration, ItemManager.Instance.GetNextId,
                delegate(int objectId) {
                    // The drop is skipped when the object id already exists, so a repeat call with
                    // the same id does not add a second gem.
                    if (!ItemManager.Instance.list.ContainsKey(objectId)) ItemManager.Instance.DropItemAtPosition(gem.id, 1, position, objectId);
                    UnityEngine.Debug.Log("[TheOtherMuck] Pillar gem created run=" + rewardRun + " pillar=" + pillarIndex + " name=" + gem.name + " asset=" + ((UnityEngine.Object)gem).name + " item=" + gem.id + " object=" + objectId + " position=" + position);
                },
                delegate(int objectId) { OtherMuckPillarRewardNetworkRuntime.Broadcast(gem, objectId, position); UnityEngine.Debug.Log("[TheOtherMuck] Pillar gem broadcast object=" + objectId); });
            return delivered;
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[TheOtherMuck] Pillar reward retry object=" + (rewardDelivery != null ? rewardDelivery.ObjectId : -1) + ": " + ex); return false; }
        }

        private void DropOptionalReward()
        {
            // Powerup loot happens only on the server owner. A null powerup drops nothing, and
            // errors are logged without affecting completion.
            if (!LocalClient.serverOwner || ItemManager.Instance == null) return;
            try
            {
                Powerup powerup = ItemManager.Instance.GetRandomPowerup(0.3f, 0.2f, 0.1f);
                Transform optionalAnchor = transform.Find("AncientPillarRewardAnchor");
                // The default offset includes 2.5 units of height because no ground probe is done
                // here.
                Vector3 position = optionalAnchor != null ? optionalAnchor.position : transform.position + new Vector3(4f, 2.5f, 0f);
                if (powerup != null)
                {
                    int objectId = ItemManager.Instance.GetNextId();
                    ItemManager.Instance.DropPowerupAtPosition(powerup.id, position, objectId);
                    ServerSend.DropPowerupAtPosition(powerup.id, objectId, position);
                }
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[TheOtherMuck] Optional pillar loot failed: " + ex); }
        }

        private void ExplodeAndRemove()
        {
            // visualCompleted makes this body run once. It also records completion in
            // Presentation, so a pillar configured later for the same index finishes immediately.
            if (visualCompleted) return; visualCompleted = true; if (pillarIndex >= 0) Presentation[pillarIndex] = true; completed = true; started = true; OtherMuckPillarBeacon.Show(gameObject, true);
            TheOtherMuckMapRuntime.MarkPillarCompleted(pillarIndex);
            GameObject burstObject = new GameObject("Other Muck Ancient Pillar Burst"); burstObject.transform.position = transform.position + Vector3.up * 2f;
            ParticleSystem burst = burstObject.AddComponent<ParticleSystem>(); ParticleSystem.MainModule main = burst.main; main.startLifetime = 2.2f; main.startSpeed = 11f; main.startSize = 0.7f; main.maxParticles = 180;
            // Bursts of 90, 55 and 35 particles at 0, 0.45 and 0.95 seconds total 180, which
            // matches maxParticles.
            ParticleSystem.EmissionModule emission = burst.emission; emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 90), new ParticleSystem.Burst(0.45f, 55), new ParticleSystem.Burst(0.95f, 35) });
            ParticleSystem.ShapeModule shape = burst.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 2.2f;
            ParticleSystemRenderer renderer = burstObject.GetComponent<ParticleSystemRenderer>(); if (renderer != null) renderer.material = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.22f, 0.04f, 1f) };
            // The last burst at 0.95 s plus its 2.2 s lifetime ends at 3.15 s, just before the
            // object is destroyed at 3.2 s.
            UnityEngine.Object.Destroy(burstObject, 3.2f);
        }
    }
}
