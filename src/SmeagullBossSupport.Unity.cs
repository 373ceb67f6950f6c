/*
 * Runs the boss's support waves on the host and the shield those waves raise, and mirrors the same
 * shield and glow presentation on other clients. Begin picks health thresholds. Each frame, Update
 * either waits for all marked support mobs to die and then drops the shield, or checks whether
 * boss health has fallen to the next threshold. If it has, Update raises the shield, spawns the
 * wave and tags each spawned mob with SmeagullSupportMobMarker. IsShielded and ActiveWaveIndex are
 * static, and the boulder loop and the remote-apply methods read them. Non-host clients reach the
 * shield state through ApplyRemoteShieldState.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckSmeagullSupportController : MonoBehaviour
    {
        private int smeagullId = -1;
        /// <summary>
        /// Ascending wave triggers as boss health fractions. Its length bounds how many waves can
        /// ever start.
        /// </summary>
        private float[] healthThresholds;
        /// <summary>
        /// Index of the next threshold to watch. It only moves forward, so each wave starts at most
        /// once.
        /// </summary>
        private int nextWaveIndex;
        /// <summary>
        /// Static, so it is shared by every instance and read by the boulder loop to skip volleys.
        /// </summary>
        public static bool IsShielded { get; private set; }
        public static int ActiveWaveIndex { get; private set; } = -1;

        public void Begin(int bossMobId)
        {
            smeagullId = bossMobId;
            nextWaveIndex = 0;
            // Four random draws are handed to the scaling policy, which turns them into the
            // thresholds.
            healthThresholds = OtherMuckArrivalScalingPolicy
                .CreateSmeagullSupportThresholds(new float[] {
                    UnityEngine.Random.value, UnityEngine.Random.value,
                    UnityEngine.Random.value, UnityEngine.Random.value
                });
        }

        private void Update()
        {
            // On a non-host, or outside the summoned state, the controller removes itself.
            // OnDestroy then clears the shield and the wave index.
            if (!LocalClient.serverOwner || TheOtherMuckRuntime.State != TheOtherMuckState.SmeagullSummoned)
            {
                Destroy(gameObject);
                return;
            }
            if (IsShielded)
            {
                // No wave can start while shielded. The shield drops only once no mob anywhere in
                // the mob table carries the support marker.
                if (CountActiveSupportMobs() == 0) SetShielded(false);
                return;
            }
            TryStartEligibleWave();
        }

        private void TryStartEligibleWave()
        {
            // A wave starts when health is at or below the next threshold. For example, with
            // thresholds 0.75 then 0.5 and health at 0.6, only wave 0 starts, and wave 1 waits
            // until 0.5. At most one wave starts per call.
            if (healthThresholds == null || nextWaveIndex >= healthThresholds.Length ||
                GetHealthFraction() > healthThresholds[nextWaveIndex]) return;

            int count = OtherMuckArrivalScalingPolicy.GetSmeagullSupportWaveCount(
                GameManager.gameSettings != null ? GameManager.gameSettings.difficulty : GameSettings.Difficulty.Normal,
                nextWaveIndex,
                CountActivePlayers());
            // The shield is the barrier for the entire wave, so every ordinary
            // and limited-boss member of the volley must be accounted for.
            ActiveWaveIndex = nextWaveIndex++;
            // The shield and wave index are set before spawning, so TrySpawnSupportMob already
            // glows each mob in this wave's color.
            SetShielded(true);
            SpawnSupportWave(count);
            // If no marked mob ended up in the mob table, the shield drops at once instead of
            // waiting on an empty wave.
            if (CountActiveSupportMobs() == 0) SetShielded(false);
        }

        private void SpawnSupportWave(int count)
        {
            // Counts only successful boss spawns in this wave, and CanAddSmeagullSupportBoss
            // checks it before each boss roll.
            int bossCount = 0;
            for (int index = 0; index < count; index++)
            {
                SmeagullSupportCategory category = OtherMuckArrivalScalingPolicy
                    .GetSmeagullSupportCategory(UnityEngine.Random.value);
                // A Boss roll turns into Heavy once the per-wave boss allowance is used up.
                if (category == SmeagullSupportCategory.Boss &&
                    !OtherMuckArrivalScalingPolicy.CanAddSmeagullSupportBoss(bossCount))
                {
                    category = SmeagullSupportCategory.Heavy;
                }
                MobType mobType = SelectSupportMobType(category);
                // A Boss roll with no eligible boss type also turns into Heavy. Any category that
                // still has no type falls back to Common below.
                if (mobType == null && category == SmeagullSupportCategory.Boss)
                {
                    category = SmeagullSupportCategory.Heavy;
                    mobType = SelectSupportMobType(category);
                }
                if (mobType == null) mobType = SelectSupportMobType(SmeagullSupportCategory.Common);
                // A member with no eligible type even among Common is skipped, so a wave can spawn
                // fewer than count mobs. bossCount grows only when the category is still Boss.
                if (mobType != null && TrySpawnSupportMob(mobType) &&
                    category == SmeagullSupportCategory.Boss) bossCount++;
            }
        }

        private bool TrySpawnSupportMob(MobType supportType)
        {
            if (MobSpawner.Instance == null || MobManager.Instance == null) return false;
            Vector3 center = GetSmeagullPosition();
            // The spawn point is 12 to 24 units from the boss horizontally and 5 units above it.
            // If the boss is gone, the portal position is used instead.
            Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(12f, 24f);
            Vector3 target = center + new Vector3(offset.x, 5f, offset.y);
            // A ray cast from 15 units above the point, reaching 60 units down, moves the spawn to
            // 1.5 above any raycastable surface it hits. On a miss, the raised point is used as it
            // is.
            if (Physics.Raycast(target + Vector3.up * 15f, Vector3.down, out RaycastHit hit, 60f, MobManager.Instance.whatIsRaycastable)) target = hit.point + Vector3.up * 1.5f;
            // The id is taken before the spawn call so that the new mob can be looked up right
            // afterwards.
            int mobId = MobManager.Instance.GetNextId();
            MobSpawner.Instance.ServerSpawnNewMob(
                mobId,
                supportType.id,
                target,
                TheOtherMuckRuntime.GetOtherMuckSpawnMultiplier(supportType),
                1f,
                Mob.BossType.None,
                -1);
            if (MobManager.Instance.mobs != null && MobManager.Instance.mobs.TryGetValue(mobId, out Mob spawned) && spawned != null)
            {
                spawned.gameObject.AddComponent<SmeagullSupportMobMarker>();
                ApplyGlow(spawned.gameObject, true, ActiveWaveIndex);
                TheOtherMuckRuntime.NotifySmeagullSupportMobSpawned(mobId);
            }
            // Returns true once the spawn call is made, even if the lookup above failed.
            return true;
        }

        private float GetHealthFraction()
        {
            if (MobManager.Instance == null || MobManager.Instance.mobs == null ||
                !MobManager.Instance.mobs.TryGetValue(smeagullId, out Mob mob) || mob == null ||
                mob.hitable == null || mob.hitable.maxHp <= 0) return 1f;
            // For example, 300 of 1200 hp gives 0.25.
            return Mathf.Clamp01((float)mob.hitable.hp / mob.hitable.maxHp);
        }

        private void SetShielded(bool shielded)
        {
            // A repeated call with the same value still reapplies the presentation but skips the
            // host notification.
            if (IsShielded == shielded)
            {
                ApplyRemoteShieldState(smeagullId, shielded, ActiveWaveIndex);
                return;
            }
            IsShielded = shielded;
            ApplyRemoteShieldState(smeagullId, shielded, ActiveWaveIndex);
            // The barrier itself is purely local. Only the authoritative
            // invulnerability state must be synchronized to non-hosts.
            if (LocalClient.serverOwner)
                TheOtherMuckRuntime.NotifySmeagullShieldChanged();
        }

        /// <summary>
        /// Sets the glow and barrier on the boss for the given state, using the wave color of
        /// ActiveWaveIndex.
        /// </summary>
        internal static void ApplyRemoteShieldState(
            int bossMobId, bool shielded, int waveIndex = -1)
        {
            // On the host, IsShielded is owned by SetShielded, so this line only writes it for
            // other clients.
            if (!LocalClient.serverOwner) IsShielded = shielded;
            // A negative index keeps the last known wave, so the color stays that wave's.
            if (waveIndex >= 0) ActiveWaveIndex = waveIndex;
            if (MobManager.Instance != null && MobManager.Instance.mobs != null &&
                MobManager.Instance.mobs.TryGetValue(bossMobId, out Mob mob) && mob != null)
            {
                ApplyGlow(mob.gameObject, shielded, ActiveWaveIndex);
                OtherMuckSmeagullBarrierVisual barrier =
                    mob.GetComponent<OtherMuckSmeagullBarrierVisual>();
                // The barrier component is added only when the shield turns on. Turning it off on
                // a boss that never had one does nothing.
                if (barrier == null && shielded)
                    barrier = mob.gameObject
                        .AddComponent<OtherMuckSmeagullBarrierVisual>();
                if (barrier != null)
                    barrier.SetBarrier(shielded, GetWaveColor(ActiveWaveIndex));
            }
        }

        /// <summary>
        /// For a given mob id, adds the support marker once and applies the current wave's glow, as
        /// TrySpawnSupportMob does for the mobs it spawns.
        /// </summary>
        internal static void ApplyRemoteSupportPresentation(int mobId)
        {
            if (MobManager.Instance == null || MobManager.Instance.mobs == null ||
                !MobManager.Instance.mobs.TryGetValue(mobId, out Mob mob) || mob == null) return;
            if (mob.GetComponent<SmeagullSupportMobMarker>() == null)
                mob.gameObject.AddComponent<SmeagullSupportMobMarker>();
            ApplyGlow(mob.gameObject, true, ActiveWaveIndex);
        }

        private Vector3 GetSmeagullPosition()
        {
            if (MobManager.Instance != null && MobManager.Instance.mobs != null &&
                MobManager.Instance.mobs.TryGetValue(smeagullId, out Mob mob) && mob != null)
                return mob.transform.position;
            // Used when the boss can no longer be found.
            return TheOtherMuckRuntime.PortalPosition;
        }

        private static int CountActivePlayers()
        {
            int count = 0;
            // A missing player table counts as one player, and the result is never below 1, so
            // wave sizing never sees zero.
            if (GameManager.players == null) return 1;
            foreach (PlayerManager player in GameManager.players.Values)
                if (player != null && !player.dead && !player.disconnected &&
                    TheOtherMuckRuntime.IsPlayerOnOtherMuck(player)) count++;
            return Mathf.Max(1, count);
        }

        private static int CountActiveSupportMobs()
        {
            int count = 0;
            if (MobManager.Instance == null || MobManager.Instance.mobs == null) return count;
            foreach (Mob mob in MobManager.Instance.mobs.Values)
                if (mob != null && mob.GetComponent<SmeagullSupportMobMarker>() != null) count++;
            return count;
        }

        /// <summary>
        /// Collects the ids of every marked mob in the table, using the same test as
        /// CountActiveSupportMobs. Returns an empty array when the table is missing.
        /// </summary>
        internal static int[] GetActiveSupportMobIds()
        {
            List<int> ids = new List<int>();
            if (MobManager.Instance == null || MobManager.Instance.mobs == null)
                return ids.ToArray();
            foreach (Mob mob in MobManager.Instance.mobs.Values)
                if (mob != null &&
                    mob.GetComponent<SmeagullSupportMobMarker>() != null)
                    ids.Add(mob.GetId());
            return ids.ToArray();
        }

        private static MobType SelectSupportMobType(SmeagullSupportCategory category)
        {
            List<MobType> eligible = new List<MobType>();
            if (MobSpawner.Instance == null || MobSpawner.Instance.allMobs == null) return null;
            foreach (MobType mob in MobSpawner.Instance.allMobs)
                if (IsEligibleSupportMob(mob, category)) eligible.Add(mob);
            // Picks one eligible type uniformly at random. Returns null when none qualify or the
            // spawner is missing.
            return eligible.Count > 0 ? eligible[UnityEngine.Random.Range(0, eligible.Count)] : null;
        }

        private static bool IsEligibleSupportMob(MobType mob, SmeagullSupportCategory category)
        {
            // Types with invalid or Flying behaviour, and the Woodman, are excluded from every
            // category.
            if (mob == null || mob.behaviour == MobType.MobBehaviour.invalid ||
                mob.behaviour == MobType.MobBehaviour.Flying ||
                string.Equals(mob.name, "Woodman", StringComparison.OrdinalIgnoreCase)) return false;
            string name = mob.name ?? string.Empty;
            // Boss accepts boss types except those whose names contain Bob or Dragon. Every other
            // category accepts only non-boss types.
            if (category == SmeagullSupportCategory.Boss)
                return mob.boss &&
                    name.IndexOf("Bob", StringComparison.OrdinalIgnoreCase) < 0 &&
                    name.IndexOf("Dragon", StringComparison.OrdinalIgnoreCase) < 0;
            if (mob.boss) return false;
            // Dave variants count as elemental when their names also contain Fire, Water, Electric
            // or Lightning.
            bool select = name.IndexOf("Dave", StringComparison.OrdinalIgnoreCase) >= 0;
            bool elemental = select && (name.IndexOf("Fire", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Electric", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Lightning", StringComparison.OrdinalIgnoreCase) >= 0);
            // Common takes non-elemental Daves, Goblins and Wolves. Elemental takes elemental
            // Daves and Golems.
            if (category == SmeagullSupportCategory.Common)
                return (select && !elemental) ||
                    name.IndexOf("Goblin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Wolf", StringComparison.OrdinalIgnoreCase) >= 0;
            if (category == SmeagullSupportCategory.Elemental)
                return elemental || name.IndexOf("Golem", StringComparison.OrdinalIgnoreCase) >= 0;
            // Any remaining category, Heavy included, takes Wyverns and Brutes.
            return name.IndexOf("Wyvern", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Brute", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void ApplyGlow(GameObject root, bool enabled, int waveIndex)
        {
            if (root == null) return;
            OtherMuckEncounterGlow light = root.GetComponent<OtherMuckEncounterGlow>();
            // The glow component is added only when enabling, so disabling never creates one.
            if (light == null && enabled) light = root.AddComponent<OtherMuckEncounterGlow>();
            if (light != null) light.SetGlow(enabled, GetWaveColor(waveIndex));
        }

        internal static Color GetWaveColor(int waveIndex)
        {
            // A negative index is clamped to 0, and colors cycle every four waves: cyan, red,
            // purple, green. For example, wave 5 gives 5 % 4 = 1, which is red.
            switch (Mathf.Max(0, waveIndex) % 4)
            {
                case 1: return new Color(1f, 0.1f, 0.06f, 1f);
                case 2: return new Color(0.68f, 0.1f, 1f, 1f);
                case 3: return new Color(0.1f, 1f, 0.28f, 1f);
                default: return new Color(0.05f, 0.85f, 1f, 1f);
            }
        }

        private void OnDestroy()
        {
            // Drops the shield, notifying only if it was up and this client is the host.
            // ActiveWaveIndex is reset afterwards, so the off-state still uses the last wave's
            // color.
            SetShielded(false);
            ActiveWaveIndex = -1;
        }
    }
}
