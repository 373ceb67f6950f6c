/*
 * Gathers an offense score and a sustain effective-HP figure for each living player so the host
 * can lock a scaling snapshot for an Other Muck arrival. The host starts a collection for a
 * generation, records its own figures, and broadcasts a request carrying that generation. Clients
 * reply with their figures as integers in thousandths. Tick finalizes once every expected player
 * has answered or the deadline passes, then hands the snapshot to the Other Muck runtime. All
 * state is static and shared by the host and client paths. Both sides defer while checkpoint
 * loadout restoration is unfinished, and Tick replays the deferred work later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MuckExpansionPack.Networking;
using UnityEngine;

namespace MuckExpansionPack
{
    /// <summary>
    /// Pure acceptance and finalization rules, kept free of game state so they can be checked in
    /// isolation.
    /// </summary>
    public static class MuckPackOtherMuckScalingNetworkPolicy
    {
        public const float ContributionTimeoutSeconds = 3.0f;
        /// <summary>
        /// Offense arrives in thousandths, so this caps the score at 100000.0.
        /// </summary>
        public const int MaximumOffenseMilli = 100000000;
        /// <summary>
        /// Sustain also arrives in thousandths, so this caps it at 1000000.0.
        /// </summary>
        public const int MaximumSustainMilli = 1000000000;

        /// <summary>
        /// Every condition must hold. For example, with active generation 4, a packet for
        /// generation 3 is dropped, and so is a zero or negative value such as an offense of 0.
        /// </summary>
        public static bool ShouldAcceptContribution(bool expectedSender, int activeGeneration,
            int receivedGeneration, bool duplicate, int offenseMilli, int sustainMilli)
        {
            return expectedSender && activeGeneration == receivedGeneration && !duplicate &&
                   offenseMilli > 0 && offenseMilli <= MaximumOffenseMilli &&
                   sustainMilli > 0 && sustainMilli <= MaximumSustainMilli;
        }

        /// <summary>
        /// Finalizes once the expected count is reached or the deadline passes. With zero expected
        /// players, 0 &gt;= 0 finalizes at once.
        /// </summary>
        public static bool ShouldFinalize(float now, float deadline, int receivedContributions,
            int expectedContributions)
        {
            return receivedContributions >= expectedContributions || now >= deadline;
        }
    }

    internal static class MuckPackOtherMuckScalingRuntime
    {
        private const string SessionId = "daltetra.other_muck_scaling";
        private const string RequestPacket = "request_contribution";
        private const string SubmitPacket = "submit_contribution";
        private static readonly Session Session = new Session(SessionId);
        /// <summary>
        /// Holds the Steam IDs of living, connected players, plus the host when its own
        /// contribution is valid. Being a set, a repeated add has no effect.
        /// </summary>
        private static readonly HashSet<ulong> ExpectedSteamIds = new HashSet<ulong>();
        /// <summary>
        /// Keyed by Steam ID, so each player holds at most one contribution.
        /// </summary>
        private static readonly Dictionary<ulong, TheOtherMuck.OtherMuckArrivalContribution> Contributions = new Dictionary<ulong, TheOtherMuck.OtherMuckArrivalContribution>();
        /// <summary>
        /// Reflection lookups can yield null, and every use checks for that before reading.
        /// </summary>
        private static readonly FieldInfo PowerupsField = AccessTools.Field(typeof(PowerupInventory), "powerups");
        private static readonly FieldInfo PlayerDeadField = AccessTools.Field(typeof(PlayerStatus), "dead");
        /// <summary>
        /// Generation arrives as a long but travels in int packet slots, so it is narrowed when
        /// stored.
        /// </summary>
        private static int activeGeneration;
        private static float deadline;
        private static bool collecting;
        private static long? deferredHostGeneration;
        private static int? deferredClientGeneration;

        /// <summary>
        /// Lets the Other Muck runtime start a host collection by calling BeginHostCollection with
        /// its arrival generation.
        /// </summary>
        public static void ConfigureBridge()
        {
            TheOtherMuck.TheOtherMuckRuntime.NetworkArrivalScalingBegin =
                BeginHostCollection;
        }

        /// <summary>
        /// On clients, binds the request handler and prepares the submission packet for sending
        /// back to the server.
        /// </summary>
        public static void BindClientPackets()
        {
            MuckPackPacketBinding.BindClient(Session, RequestPacket,
                HandleContributionRequest);
            MuckPackPacketBinding.EnsureSendMapping(Session, SubmitPacket);
        }

        public static void BindServerPackets()
        {
            MuckPackPacketBinding.BindServer(Session, SubmitPacket,
                HandleContributionSubmission);
        }

        /// <summary>
        /// Host-only, and only while the rebalanced mode is active; on other peers this returns
        /// without effect.
        /// </summary>
        public static void BeginHostCollection(long generation)
        {
            if (!LocalClient.serverOwner || !MuckPackRuntime.IsRebalancedActive()) return;
            if (!MuckPackCheckpointScalingPolicy.CanSampleLoadout(
                    MuckPackCheckpointRuntime.SessionState))
            {
                // Only the latest deferred generation is kept; Tick restarts it once loadout
                // sampling is allowed.
                deferredHostGeneration = generation;
                MuckPackRuntime.LogInfo("Deferring Other Muck arrival scaling until checkpoint loadout restoration completes.");
                return;
            }

            // Clears the previous round's players and contributions, including any deferred client
            // generation.
            ResetSession();
            activeGeneration = (int)generation;
            CollectExpectedPlayers();
            // Without a local client the host ID is 0, so the host neither expects nor supplies a
            // contribution of its own.
            ulong hostSteamId = LocalClient.instance == null
                ? 0UL
                : LocalClient.instance.serverHost.Value;
            var localContribution = BuildLocalContribution();
            // An invalid local contribution also leaves the host out of the expected set, so it
            // cannot hold up finalization.
            if (hostSteamId != 0UL &&
                TheOtherMuck.OtherMuckArrivalScalingPolicy.IsValidContribution(localContribution))
            {
                ExpectedSteamIds.Add(hostSteamId);
                Contributions[hostSteamId] = localContribution;
            }

            collecting = true;
            // Uses unscaled time so a changed time scale neither stretches nor shrinks the wait.
            // The checkpoint policy chooses the timeout, given 3 seconds as the default.
            deadline = Time.unscaledTime +
                MuckPackCheckpointScalingPolicy.ContributionTimeoutSeconds(
                    MuckPackCheckpointRuntime.SessionState,
                    MuckPackOtherMuckScalingNetworkPolicy.ContributionTimeoutSeconds);
            Session.SendPacketToAllClients(RequestPacket, new Data { ints = new[] { activeGeneration } });
            MuckPackRuntime.LogInfo("Requested Other Muck arrival contributions for generation " +
                                    activeGeneration + " from " + ExpectedSteamIds.Count +
                                    " active players.");
            // Ticks at once so a lone host (1 expected, 1 received) locks without waiting for the
            // deadline.
            Tick();
        }

        // Host scaling must wait until checkpoint restoration has finished delegated item loading.
        public static void Tick()
        {
            // Each deferred generation is cleared before it is replayed, so the replayed call can
            // defer it again if needed.
            if (MuckPackCheckpointScalingPolicy.CanSampleLoadout(
                    MuckPackCheckpointRuntime.SessionState))
            {
                if (deferredHostGeneration != null)
                {
                    long generation = deferredHostGeneration.Value;
                    deferredHostGeneration = null;
                    BeginHostCollection(generation);
                }

                if (deferredClientGeneration != null)
                {
                    int generation = deferredClientGeneration.Value;
                    deferredClientGeneration = null;
                    SubmitLocalContribution(generation);
                }
            }

            // Runs on every call but only proceeds on the host, during a collection, and once the
            // finalize rule is met.
            if (!collecting || !LocalClient.serverOwner ||
                !MuckPackOtherMuckScalingNetworkPolicy.ShouldFinalize(
                    Time.unscaledTime, deadline, Contributions.Count,
                    ExpectedSteamIds.Count)) return;

            // Cleared before the snapshot is built so later Ticks cannot lock it a second time.
            collecting = false;
            var difficulty = GameManager.gameSettings == null
                ? GameSettings.Difficulty.Normal
                : GameManager.gameSettings.difficulty;
            // Builds the snapshot only from the contributions that arrived; expected players who
            // did not answer are simply absent.
            var snapshot = TheOtherMuck.OtherMuckArrivalScalingPolicy.CreateSnapshot(
                activeGeneration, difficulty, Contributions.Values);
            TheOtherMuck.TheOtherMuckRuntime.SetArrivalScalingSnapshot(snapshot);
            // Lists the players who never answered so the log shows who was left out.
            ulong[] missing = ExpectedSteamIds.Where(id => !Contributions.ContainsKey(id)).ToArray();
            MuckPackRuntime.LogInfo("Locked Other Muck arrival scaling: contributors=" +
                                    Contributions.Count + "/" + ExpectedSteamIds.Count +
                                    ", offense=" + snapshot.MedianOffense.ToString("0.0") +
                                    ", sustainEhp=" + snapshot.MedianSustainEhp.ToString("0.0") +
                                    ", commonHp=" + snapshot.CommonHpAtArrival.ToString("0.0") +
                                    ", commonDamage=" + snapshot.CommonRawDamageAtArrival.ToString("0.0") +
                                    (missing.Length == 0 ? string.Empty : ", missing=" + string.Join(",", missing)) + ".");
        }

        public static void ResetSession()
        {
            deferredHostGeneration = null;
            deferredClientGeneration = null;
            collecting = false;
            deadline = 0.0f;
            activeGeneration = 0;
            ExpectedSteamIds.Clear();
            Contributions.Clear();
        }

        /// <summary>
        /// Client side: the request carries only the generation, which is echoed back with the
        /// answer.
        /// </summary>
        private static void HandleContributionRequest(Packet packet)
        {
            int generation = packet.ReadInt();
            if (!MuckPackCheckpointScalingPolicy.CanSampleLoadout(
                    MuckPackCheckpointRuntime.SessionState))
            {
                deferredClientGeneration = generation;
                return;
            }

            SubmitLocalContribution(generation);
        }

        private static void SubmitLocalContribution(int generation)
        {
            // The host is skipped because it records its own contribution directly; dead players
            // and absent player status send nothing.
            if (LocalClient.serverOwner || !MuckPackRuntime.IsRebalancedActive() ||
                PlayerStatus.Instance == null || IsLocalPlayerDead()) return;
            var contribution = BuildLocalContribution();
            if (!TheOtherMuck.OtherMuckArrivalScalingPolicy.IsValidContribution(contribution)) return;
            // Fixed point in thousandths. For example, an offense of 12.3456 is sent as 12346 and
            // the server reads it back as 12.346.
            Session.SendPacketToServer(SubmitPacket, new Data
            {
                ints = new[]
                {
                    generation,
                    Mathf.RoundToInt(contribution.OffenseScore * 1000.0f),
                    Mathf.RoundToInt(contribution.SustainEhp * 1000.0f),
                }
            });
        }

        /// <summary>
        /// The sender is identified by mapping its server client ID to a Steam ID, not by anything
        /// in the packet.
        /// </summary>
        private static void HandleContributionSubmission(int fromClient, Packet packet)
        {
            int generation = packet.ReadInt();
            int offenseMilli = packet.ReadInt();
            int sustainMilli = packet.ReadInt();
            ulong steamId = ResolveSteamId(fromClient);
            // An unknown sender resolves to 0, which is never expected, so its packet is rejected.
            bool expectedSender = steamId != 0UL && ExpectedSteamIds.Contains(steamId);
            // The first accepted submission wins; later ones from the same player are duplicates.
            bool duplicate = steamId != 0UL && Contributions.ContainsKey(steamId);
            if (!collecting || !MuckPackOtherMuckScalingNetworkPolicy.ShouldAcceptContribution(
                    expectedSender, activeGeneration, generation, duplicate,
                    offenseMilli, sustainMilli)) return;

            Contributions[steamId] = new TheOtherMuck.OtherMuckArrivalContribution(
                offenseMilli / 1000.0f, sustainMilli / 1000.0f);
            // Ticks straight away so the snapshot locks as soon as the last expected player
            // answers.
            Tick();
        }

        /// <summary>
        /// A client counts only if it has both a server entry with a player and a game-manager
        /// entry under the same key, is neither dead nor disconnected, and has a nonzero Steam ID.
        /// </summary>
        private static void CollectExpectedPlayers()
        {
            if (Server.clients == null) return;
            foreach (var entry in Server.clients)
            {
                var managedPlayer = entry.Value == null ? null : entry.Value.player;
                var playerManager = GameManager.players != null &&
                                   GameManager.players.TryGetValue(entry.Key, out var foundManager)
                    ? foundManager : null;
                if (managedPlayer != null && playerManager != null && !playerManager.dead &&
                    !playerManager.disconnected && managedPlayer.steamId.Value != 0UL)
                    ExpectedSteamIds.Add(managedPlayer.steamId.Value);
            }
        }

        private static TheOtherMuck.OtherMuckArrivalContribution BuildLocalContribution()
        {
            // Without inventory UI or player status, the fixed per-difficulty fallback is
            // returned, with Normal used when no settings exist.
            if (InventoryUI.Instance == null || PlayerStatus.Instance == null)
                return TheOtherMuck.OtherMuckArrivalScalingPolicy.GetFallbackContribution(
                    GameManager.gameSettings == null ? GameSettings.Difficulty.Normal
                        : GameManager.gameSettings.difficulty);

            // Stack counts are read from an int array indexed by powerup ID; GetStacks maps names
            // to those indices.
            var powerups = PowerupInventory.Instance != null && PowerupsField != null
                ? PowerupsField.GetValue(PowerupInventory.Instance) as int[]
                : null;
            int dumbbell = GetStacks(powerups, "Dumbbell");
            int robin = GetStacks(powerups, "Robin Hood Hat");
            int enforcer = GetStacks(powerups, "Enforcer");
            int fall = GetStacks(powerups, "Wings of Glory");
            int clover = GetStacks(powerups, "Horseshoe");
            int danis = GetStacks(powerups, "Danis Milk");
            int broccoli = GetStacks(powerups, "Broccoli");
            int dagger = GetStacks(powerups, "Crimson Dagger");

            float maxMelee = 0.0f, maxBow = 0.0f, activeSpeed = 1.0f;
            InventoryItem selectedArrow = InventoryUI.Instance.arrows == null
                ? null : InventoryUI.Instance.arrows.currentItem;
            // Gathers every inventory list plus the left hand. Distinct keeps a cell listed in
            // several places from being visited twice.
            var cells = (InventoryUI.Instance.allCells ?? new InventoryCell[0])
                .Concat(InventoryUI.Instance.cells ?? new List<InventoryCell>())
                .Concat(InventoryUI.Instance.hotkeyCells ?? new InventoryCell[0])
                .Concat(new[] { InventoryUI.Instance.leftHand });
            bool usableAmmo = selectedArrow != null && selectedArrow.amount > 0 &&
                              selectedArrow.attackDamage > 0;
            foreach (var cell in cells.Distinct())
            {
                var item = cell == null ? null : cell.currentItem;
                if (item == null || !TheOtherMuck.OtherMuckLoadoutPolicy.IsUsableWeapon(
                        item.type, item.amount, item.attackDamage, usableAmmo)) continue;
                if (item.bowComponent != null)
                {
                    // Bow damage is multiplied by the selected arrow's damage (at least 1), or by
                    // 1 when no arrow is loaded. For example, a bow of 10 with arrows of 3 gives
                    // 30 before the Robin Hood bonus.
                    float arrowDamage = item.attackDamage * (selectedArrow == null ||
                        selectedArrow.amount <= 0 ? 1.0f : Mathf.Max(1, selectedArrow.attackDamage));
                    float score = arrowDamage * (1.0f +
                        RebalancedPowerupPolicy.CumulativeDistribution(robin, 0.06f, 2.0f));
                    // activeSpeed follows whichever weapon last raised either the bow or the melee
                    // maximum, so it depends on cell order rather than on a melee-versus-bow
                    // comparison.
                    if (score > maxBow) { maxBow = score; activeSpeed = Mathf.Max(0.1f, item.attackSpeed); }
                }
                else
                {
                    float score = item.attackDamage * RebalancedPowerupPolicy.GetDumbbellStrengthMultiplier(dumbbell);
                    if (score > maxMelee) { maxMelee = score; activeSpeed = Mathf.Max(0.1f, item.attackSpeed); }
                }
            }

            float enforcerMultiplier = TheOtherMuck.OtherMuckArrivalScalingPolicy
                .GetPartialMultiplier(RebalancedPowerupPolicy.GetEnforcerMultiplier(enforcer, 24.0f), 0.25f);
            float fallMultiplier = TheOtherMuck.OtherMuckArrivalScalingPolicy
                .GetPartialMultiplier(RebalancedPowerupPolicy.GetFallWingsMultiplier(fall), 0.25f);
            float critMultiplier = TheOtherMuck.OtherMuckArrivalScalingPolicy.GetExpectedCritMultiplier(
                RebalancedPowerupPolicy.GetCritChance(clover), 2.0f);
            // Enforcer and wing bonuses count only partially (weight 0.25), and both combine with
            // the expected crit multiplier.
            float bonusMultiplier = enforcerMultiplier * fallMultiplier * critMultiplier;
            var obamium = ItemManager.Instance == null
                ? null : ItemManager.Instance.GetItemByName("Obamium Sword");
            // With no usable weapon, the Obamium Sword's speed (or 1.0) is used; its damage, or 70
            // when it is missing, feeds the baseline passed to BaseOffense.
            if (maxMelee <= 0.0f && maxBow <= 0.0f)
            {
                activeSpeed = obamium == null ? 1.0f : Mathf.Max(0.1f, obamium.attackSpeed);
                MuckPackRuntime.LogInfo("Other Muck scaling: no usable inventory weapon; using Obamium Sword baseline.");
            }
            float baseOffense = TheOtherMuck.OtherMuckLoadoutPolicy.BaseOffense(maxMelee, maxBow,
                (obamium != null && obamium.attackDamage > 0 ? obamium.attackDamage : 70) *
                RebalancedPowerupPolicy.GetDumbbellStrengthMultiplier(dumbbell)) * bonusMultiplier;
            float berserker = RebalancedPowerupPolicy.CumulativeDistribution(dagger, 0.1f, 0.5f);
            // Regen is Broccoli healing plus Crimson Dagger lifesteal over 20 units. For example,
            // 4 Broccoli gives 20, and offense 100 at speed 1 with berserker 0.2 adds 200, for 220
            // in total.
            float regen = broccoli * 0.25f * 20.0f + baseOffense / activeSpeed * berserker * 0.5f * 20.0f;
            // Armor is a percent sum turned into a fraction and clamped to 0..1. For example, a
            // ratio of 0.4 plus a milk bonus of 10 gives 0.5.
            float armor = Mathf.Clamp01((PlayerStatus.Instance.GetArmorRatio() * 100.0f +
                RebalancedPowerupPolicy.GetDanisMilkDefenseBonus(danis)) / 100.0f);
            float sustainEhp = TheOtherMuck.OtherMuckArrivalScalingPolicy.GetSustainEhp(
                new TheOtherMuck.OtherMuckDurabilityInputs(
                PlayerStatus.Instance.maxHp, PlayerStatus.Instance.maxShield, armor, regen));
            return new TheOtherMuck.OtherMuckArrivalContribution(baseOffense, sustainEhp);
        }

        /// <summary>
        /// Reports alive when the reflected field was not found.
        /// </summary>
        private static bool IsLocalPlayerDead()
        {
            return PlayerDeadField != null && PlayerStatus.Instance != null &&
                   (bool)PlayerDeadField.GetValue(PlayerStatus.Instance);
        }

        /// <summary>
        /// Returns 0 for an unknown name, a missing manager, or an ID outside the array; negative
        /// counts are floored at 0.
        /// </summary>
        private static int GetStacks(int[] powerups, string name)
        {
            return powerups != null && ItemManager.Instance != null &&
                   ItemManager.Instance.stringToPowerupId != null &&
                   ItemManager.Instance.stringToPowerupId.TryGetValue(name, out int id) &&
                   id >= 0 && id < powerups.Length ? Mathf.Max(0, powerups[id]) : 0;
        }

        /// <summary>
        /// Returns 0 when the client or its player is missing, which the submission checks treat as
        /// an unexpected sender.
        /// </summary>
        private static ulong ResolveSteamId(int clientId)
        {
            return Server.clients != null && Server.clients.TryGetValue(clientId, out var client) &&
                   client != null && client.player != null ? client.player.steamId.Value : 0UL;
        }
    }
}
