/*
 * Sets up a debug test start for Other Muck: three preset powerup profiles, Obamium gear lists,
 * and the pure rules a host uses to deal profiles to clients and coordinate their replies.
 * AssignProfiles gives each of one to three distinct clients a different profile from a
 * seed-shuffled order. Clients reply with a single int that packs generation, profile and success,
 * which EncodeAcknowledgement and TryDecodeAcknowledgement convert. ShouldAcceptAcknowledgement
 * filters stale replies, and IsReadyToTravel decides when every expected client has acknowledged
 * without failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MuckExpansionPack
{
    /// <summary>
    /// The name is normalized to empty when null; the amount is stored as given, and negative
    /// amounts are ignored when stacks are totalled.
    /// </summary>
    public sealed class MuckPackOtherMuckTestPowerup
    {
        public MuckPackOtherMuckTestPowerup(string name, int amount)
        {
            Name = name ?? string.Empty;
            Amount = amount;
        }

        public string Name { get; }

        public int Amount { get; }
    }

    /// <summary>
    /// A null powerup list becomes empty, so Powerups is never null.
    /// </summary>
    public sealed class MuckPackOtherMuckTestProfile
    {
        public MuckPackOtherMuckTestProfile(int id, string name,
            IReadOnlyList<MuckPackOtherMuckTestPowerup> powerups)
        {
            Id = id;
            Name = name ?? string.Empty;
            Powerups = powerups ?? Array.Empty<MuckPackOtherMuckTestPowerup>();
        }

        public int Id { get; }

        public string Name { get; }

        public IReadOnlyList<MuckPackOtherMuckTestPowerup> Powerups { get; }

        /// <summary>
        /// Sums stack counts, treating negative amounts as 0.
        /// </summary>
        public int TotalPowerupStacks => Powerups.Sum(powerup => Math.Max(0, powerup.Amount));
    }

    public sealed class MuckPackOtherMuckTestAssignment
    {
        public MuckPackOtherMuckTestAssignment(int clientId, int profileId)
        {
            ClientId = clientId;
            ProfileId = profileId;
        }

        public int ClientId { get; }

        public int ProfileId { get; }
    }

    public static class MuckPackOtherMuckTestStartPolicy
    {
        public const int TargetVanillaDay = 17;
        public const int WeirdSoupAmount = 20;
        public const int MinimumPlayers = 1;
        /// <summary>
        /// Matches the number of profiles, so each player can receive a distinct profile.
        /// </summary>
        public const int MaximumPlayers = 3;
        public const float AcknowledgementTimeoutSeconds = 10.0f;

        public static readonly string[] HotbarItems = { "Obamium Sword", "Obamium Pickaxe", "Obamium Axe" };
        public static readonly string[] ArmorItems = { "Obamium Helmet", "Obamium Chestplate", "Obamium Pants", "Obamium Boots" };
        /// <summary>
        /// IDs must stay single digits 0..9, because the acknowledgement encoding recovers the
        /// profile with modulo 10.
        /// </summary>
        public static readonly IReadOnlyList<MuckPackOtherMuckTestProfile> Profiles =
            new MuckPackOtherMuckTestProfile[]
            {
                Profile(0, "Balanced Survivor",
                    Powerup("Peanut Butter", 3), Powerup("Sniper Scope", 1), Powerup("Sneaker", 2),
                    Powerup("Juice", 1), Powerup("Knuts Hammer", 2), Powerup("Robin Hood Hat", 3),
                    Powerup("Red Pill", 1), Powerup("Broccoli", 4), Powerup("Spooo Bean", 1),
                    Powerup("Horseshoe", 3), Powerup("Orange Juice", 3), Powerup("Blue Pill", 1),
                    Powerup("Janniks Frog", 1), Powerup("Jetpack", 2), Powerup("Crimson Dagger", 1),
                    Powerup("Danis Milk", 3), Powerup("Dumbbell", 3), Powerup("Bulldozer", 1),
                    Powerup("Dracula", 2)),
                Profile(1, "Aggressive Hoarder",
                    Powerup("Dumbbell", 4), Powerup("Horseshoe", 4), Powerup("Crimson Dagger", 4),
                    Powerup("Broccoli", 3), Powerup("Red Pill", 5), Powerup("Danis Milk", 5),
                    Powerup("Sneaker", 3), Powerup("Jetpack", 3), Powerup("Janniks Frog", 3),
                    Powerup("Peanut Butter", 6), Powerup("Spooo Bean", 6), Powerup("Piggybank", 10),
                    Powerup("Knuts Hammer", 3), Powerup("Orange Juice", 3), Powerup("Bulldozer", 3),
                    Powerup("Dracula", 3), Powerup("Sniper Scope", 1), Powerup("Wings of Glory", 2)),
                Profile(2, "Mobile Archer",
                    Powerup("Robin Hood Hat", 5), Powerup("Sneaker", 4), Powerup("Jetpack", 3),
                    Powerup("Janniks Frog", 3), Powerup("Blue Pill", 4), Powerup("Red Pill", 2),
                    Powerup("Danis Milk", 3), Powerup("Horseshoe", 4), Powerup("Enforcer", 2),
                    Powerup("Wings of Glory", 2), Powerup("Juice", 2), Powerup("Orange Juice", 3),
                    Powerup("Peanut Butter", 3), Powerup("Broccoli", 3), Powerup("Spooo Bean", 2),
                    Powerup("Dumbbell", 2), Powerup("Crimson Dagger", 2), Powerup("Dracula", 2),
                    Powerup("Sniper Scope", 1), Powerup("Knuts Hammer", 2), Powerup("Bulldozer", 2))
            };

        /// <summary>
        /// Returns an empty list for null input, duplicate IDs, or a count outside 1..3. A
        /// Fisher-Yates shuffle driven by the seed orders the profile IDs, and clients sorted
        /// ascending take them in turn. For example, clients {7, 3} with a shuffle of [2, 0, 1]
        /// give 3→2 and 7→0.
        /// </summary>
        public static IReadOnlyList<MuckPackOtherMuckTestAssignment> AssignProfiles(
            IReadOnlyList<int> clientIds, int seed)
        {
            if (clientIds == null) return Array.Empty<MuckPackOtherMuckTestAssignment>();
            int distinctCount = clientIds.Distinct().Count();
            if (distinctCount < MinimumPlayers || distinctCount > MaximumPlayers ||
                distinctCount != clientIds.Count) return Array.Empty<MuckPackOtherMuckTestAssignment>();
            int[] profileIds = Profiles.Select(profile => profile.Id).ToArray();
            var random = new System.Random(seed);
            for (int index = profileIds.Length - 1; index > 0; index--)
            {
                int other = random.Next(index + 1);
                int swap = profileIds[index];
                profileIds[index] = profileIds[other];
                profileIds[other] = swap;
            }
            int[] sortedClients = clientIds.OrderBy(clientId => clientId).ToArray();
            var assignments = new MuckPackOtherMuckTestAssignment[sortedClients.Length];
            for (int index = 0; index < sortedClients.Length; index++)
                assignments[index] = new MuckPackOtherMuckTestAssignment(
                    sortedClients[index], profileIds[index]);
            return assignments;
        }

        /// <summary>
        /// Every flag must hold, and the player count must lie within 1..3.
        /// </summary>
        public static bool CanStart(bool debugEnabled, bool isHost, bool rebalanced,
            bool expansionInactive, bool pending, int activePlayerCount)
        {
            return debugEnabled && isHost && rebalanced && expansionInactive && !pending &&
                   activePlayerCount >= MinimumPlayers && activePlayerCount <= MaximumPlayers;
        }

        /// <summary>
        /// Ignores the success flag; a matching failure reply is still accepted so IsReadyToTravel
        /// can see the failure.
        /// </summary>
        public static bool ShouldAcceptAcknowledgement(int expectedGeneration,
            int receivedGeneration, int expectedProfile, int receivedProfile, bool pending)
        {
            return pending && expectedGeneration == receivedGeneration &&
                   expectedProfile == receivedProfile;
        }

        /// <summary>
        /// Any failure blocks travel. Otherwise the acknowledged set must equal the expected set
        /// exactly, so an extra or a missing ID blocks it too, as does an empty expected set.
        /// </summary>
        public static bool IsReadyToTravel(IEnumerable<int> expectedClientIds,
            IEnumerable<int> acknowledgedClientIds, bool anyFailure)
        {
            if (anyFailure) return false;
            var expected = new HashSet<int>(expectedClientIds ?? Enumerable.Empty<int>());
            var acknowledged = new HashSet<int>(acknowledgedClientIds ?? Enumerable.Empty<int>());
            return expected.Count >= MinimumPlayers && expected.SetEquals(acknowledged);
        }

        // Acknowledgement failure is -(generation * 10 + profile + 1) and success is positive.
        public static int EncodeAcknowledgement(int generation, int profileId, bool success)
        {
            // The bound keeps generation*10+profile+1 within int range; 214748363*10+2+1 =
            // 2147483633. A result of 0 signals invalid input and is rejected on decode.
            if (generation <= 0 || generation > 214748363 || GetProfile(profileId) == null)
                return 0;
            int encoded = checked(generation * 10 + profileId + 1);
            return success ? encoded : -encoded;
        }

        /// <summary>
        /// For example, -43 gives magnitude 42, so generation 4, profile 2 and a failure.
        /// </summary>
        public static bool TryDecodeAcknowledgement(int payload, out int generation,
            out int profileId, out bool success)
        {
            generation = 0;
            profileId = -1;
            success = false;
            // int.MinValue is refused because Math.Abs cannot negate it.
            if (payload == 0 || payload == int.MinValue) return false;
            success = payload > 0;
            int magnitude = Math.Abs(payload) - 1;
            generation = magnitude / 10;
            profileId = magnitude % 10;
            // Generation 0 is refused, matching the encoder, which never produces it.
            return generation > 0 && GetProfile(profileId) != null;
        }

        /// <summary>
        /// Returns null for an unknown ID, which both acknowledgement helpers treat as invalid.
        /// </summary>
        public static MuckPackOtherMuckTestProfile GetProfile(int profileId)
        {
            return Profiles.FirstOrDefault(profile => profile.Id == profileId);
        }

        private static MuckPackOtherMuckTestProfile Profile(int id, string name,
            params MuckPackOtherMuckTestPowerup[] powerups)
        {
            return new MuckPackOtherMuckTestProfile(id, name, powerups);
        }

        private static MuckPackOtherMuckTestPowerup Powerup(string name, int amount)
        {
            return new MuckPackOtherMuckTestPowerup(name, amount);
        }
    }
}
