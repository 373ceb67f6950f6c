/*
 * Runs the host-authoritative two-choice powerup offer and the client side that shows it and
 * receives the result. On the host, TryOpenChestOffer rolls a tier, picks two powerups, stores the
 * offer under its id and its owner's SteamID, and sends it. A choice arrives through
 * RequestChoice, locally or by packet, and is checked before ResolveOffer grants it. Tick resolves
 * expired offers at random. Clients record the shown offer in localOfferId and raise the Local*
 * callbacks, and confirmations are deduplicated by offer id. All state is static, shared between
 * the host and local-client paths, and wiped by ResetSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MuckExpansionPack.Networking;
using UnityEngine;

namespace MuckExpansionPack
{
    /// <summary>
    /// Host-side record of one offer. Resolved is set only after the grant has been committed to
    /// the player.
    /// </summary>
    internal sealed class MuckPackPendingPowerupOffer
    {
        public int OfferId;
        public int OwnerClientId;
        public ulong OwnerSteamId;
        public int FirstPowerupId;
        public int SecondPowerupId;
        public int Generation;
        public float ExpiresAt;
        public Vector3 ChestPosition;
        public bool Resolved;
    }

    internal static class MuckPackPowerupRewardRuntime
    {
        private const string ClientSessionId = "muck.expansionpack.powerup-rewards.client";
        private const string ServerSessionId = "muck.expansionpack.powerup-rewards.server";
        private const string ClientPacketName = "ClientHandlePowerupReward";
        private const string ServerPacketName = "ServerHandlePowerupChoice";
        /// <summary>
        /// The first int of every packet names its kind. The offer and confirmation kinds travel to
        /// clients, and the choice kind travels to the server.
        /// </summary>
        private const int ChoicePacketType = 15;
        private const int PresentOfferPacketType = 19;
        private const int ConfirmRewardPacketType = 20;

        private static readonly Session ClientSession = new Session(ClientSessionId);
        private static readonly Session ServerSession = new Session(ServerSessionId);
        /// <summary>
        /// The two dictionaries hold at most one unresolved offer per SteamID. OfferByPlayer finds
        /// a player's current offer id, and OffersById holds the record itself.
        /// </summary>
        private static readonly Dictionary<int, MuckPackPendingPowerupOffer> OffersById =
            new Dictionary<int, MuckPackPendingPowerupOffer>();
        private static readonly Dictionary<ulong, int> OfferByPlayer = new Dictionary<ulong, int>();
        /// <summary>
        /// Highest accepted choice sequence per SteamID, used to reject replayed or out-of-order
        /// choice packets.
        /// </summary>
        private static readonly Dictionary<ulong, long> LastChoiceSequences = new Dictionary<ulong, long>();
        /// <summary>
        /// Client-side set of offer ids already confirmed, so a repeated confirmation raises
        /// LocalRewardConfirmed only once.
        /// </summary>
        private static readonly HashSet<int> AppliedLocalConfirmations = new HashSet<int>();

        private static int nextOfferId = 1;
        /// <summary>
        /// Stamped onto each offer and bumped by ResetSession. An offer carrying an older value
        /// fails ValidateSelection.
        /// </summary>
        private static int generation = 1;
        private static long localChoiceSequence;
        /// <summary>
        /// Offer currently shown to this machine's player, or -1 when none is shown.
        /// </summary>
        private static int localOfferId = -1;

        /// <summary>
        /// The parameters are offer id, first powerup id, second powerup id, remaining seconds, and
        /// chest position.
        /// </summary>
        public static Action<int, int, int, float, Vector3> LocalOfferReceived { get; set; }
        public static Action<int, int, Vector3> LocalRewardConfirmed { get; set; }
        public static Action LocalCleanup { get; set; }
        public static bool HasPendingLocalOffer => localOfferId >= 0;
        public static bool HasPendingOffer(int clientId)
        {
            return TryResolveServerIdentity(clientId, out var steamId) &&
                   OfferByPlayer.TryGetValue(steamId, out var offerId) &&
                   OffersById.TryGetValue(offerId, out var offer) &&
                   !offer.Resolved;
        }

        /// <summary>
        /// Re-sends an unresolved offer unchanged. Its remaining time comes from the stored
        /// ExpiresAt, so a retry does not extend the deadline.
        /// </summary>
        internal static void RetryPendingOfferPresentation(int clientId)
        {
            if (TryResolveServerIdentity(clientId, out var steamId) &&
                OfferByPlayer.TryGetValue(steamId, out var offerId) &&
                OffersById.TryGetValue(offerId, out var offer) &&
                !offer.Resolved)
            {
                SendOffer(offer);
            }
        }

        public static void BindClientPackets()
        {
            MuckPackPacketBinding.BindClient(
                ClientSession,
                ClientPacketName,
                HandleClientPacket);
            // The client also needs the send mapping for the server packet name, because
            // RequestChoice sends through ServerSession.
            MuckPackPacketBinding.EnsureSendMapping(ServerSession, ServerPacketName);
        }

        public static void BindServerPackets()
        {
            MuckPackPacketBinding.BindServer(
                ServerSession,
                ServerPacketName,
                HandleServerPacket);
        }

        /// <summary>
        /// True means the request was handled: a new offer was sent, an existing one is still
        /// pending, or a fallback powerup was granted. False means nothing was granted, because
        /// this machine is not the host, ItemManager is missing, the identity check failed, or no
        /// fallback could be found.
        /// </summary>
        public static bool TryOpenChestOffer(
            int fromClient,
            float whiteWeight,
            float blueWeight,
            float orangeWeight,
            Vector3 chestPosition)
        {
            if (!LocalClient.serverOwner || ItemManager.Instance == null ||
                !TryResolveServerIdentity(fromClient, out var steamId))
            {
                return false;
            }

            // A second chest opened while an offer is still pending is absorbed without creating a
            // new offer or granting anything.
            if (OfferByPlayer.TryGetValue(steamId, out var existingOfferId) &&
                OffersById.TryGetValue(existingOfferId, out var existingOffer) &&
                !existingOffer.Resolved)
            {
                MuckPackRuntime.LogWarning(
                    "Ignored a second powerup chest request for client " + fromClient +
                    " while offer " + existingOfferId + " was unresolved.");
                return true;
            }

            var tier = MuckPackPowerupRewardPolicy.ResolveTier(
                UnityEngine.Random.value,
                whiteWeight,
                blueWeight,
                orangeWeight);
            var options = GetTierOptions(tier);
            // A tier with fewer than two entries, including the null list returned for Invalid,
            // cannot offer a choice, so one powerup is granted directly from the game's own
            // weighted pick.
            if (options == null || options.Length < 2)
            {
                var fallback = TryGetFallbackPowerup(whiteWeight, blueWeight, orangeWeight);
                if (fallback == null)
                    return false;
                GrantDirect(fromClient, steamId, fallback.id, chestPosition, "single-option fallback");
                return true;
            }

            // Random.Range with int bounds excludes the maximum, so the rolls fall in [0, n) and
            // [0, n−1), matching the ranges ChooseDistinctIndices reduces into.
            var indexes = MuckPackPowerupRewardPolicy.ChooseDistinctIndices(
                options.Length,
                UnityEngine.Random.Range(0, options.Length),
                UnityEngine.Random.Range(0, options.Length - 1));
            if (indexes.First < 0 || indexes.Second < 0 ||
                options[indexes.First] == null || options[indexes.Second] == null)
            {
                var fallback = options.FirstOrDefault(powerup => powerup != null);
                if (fallback == null)
                    return false;
                GrantDirect(fromClient, steamId, fallback.id, chestPosition, "invalid-option fallback");
                return true;
            }

            // The deadline uses unscaled time, the same clock that Tick and HandleChoiceRequest
            // compare against.
            var offer = new MuckPackPendingPowerupOffer
            {
                OfferId = AllocateOfferId(),
                OwnerClientId = fromClient,
                OwnerSteamId = steamId,
                FirstPowerupId = options[indexes.First].id,
                SecondPowerupId = options[indexes.Second].id,
                Generation = generation,
                ExpiresAt = Time.unscaledTime + MuckPackPowerupRewardPolicy.ChoiceDurationSeconds,
                ChestPosition = chestPosition,
            };
            // Both maps are filled before sending, because on the host the offer may be handled
            // locally at once.
            OffersById[offer.OfferId] = offer;
            OfferByPlayer[steamId] = offer.OfferId;
            SendOffer(offer);
            MuckPackRuntime.LogInfo(
                "Created powerup choice offer " + offer.OfferId + " for client " +
                fromClient + " with options " + offer.FirstPowerupId + "/" +
                offer.SecondPowerupId + ", selected tier " + tier +
                " from chest weights " + whiteWeight + "/" + blueWeight + "/" +
                orangeWeight + " (common/rare/legendary).");
            return true;
        }

        /// <summary>
        /// Choices for any offer other than the one currently shown, and indices other than 0 or 1,
        /// are dropped before the sequence advances.
        /// </summary>
        public static void RequestChoice(int offerId, int choiceIndex)
        {
            if (offerId != localOfferId || (choiceIndex != 0 && choiceIndex != 1))
                return;

            // The counter is incremented before use, so the first choice carries 1, which is above
            // the host's default previous value of 0.
            localChoiceSequence++;
            if (LocalClient.serverOwner)
            {
                HandleChoiceRequest(LocalClient.instance.myId, offerId, choiceIndex, localChoiceSequence);
                return;
            }

            // The checked cast throws instead of wrapping once the sequence exceeds the int range.
            var data = new Data { ints = new[] { ChoicePacketType, offerId, choiceIndex, checked((int)localChoiceSequence) } };
            ServerSession.SendPacketToServer(ServerPacketName, data);
        }

        public static void Tick()
        {
            if (!LocalClient.serverOwner || OffersById.Count == 0)
                return;

            var now = Time.unscaledTime;
            // The values are copied first, because ResolveOffer removes entries from OffersById
            // while this loop runs.
            foreach (var offer in OffersById.Values.ToArray())
            {
                if (!offer.Resolved && now >= offer.ExpiresAt)
                    ResolveOffer(offer, UnityEngine.Random.Range(0, 2), "timeout");
            }
        }

        /// <summary>
        /// Clears host and client state together and invalidates any offer object still held
        /// elsewhere through the generation bump.
        /// </summary>
        public static void ResetSession()
        {
            generation++;
            nextOfferId = 1;
            localChoiceSequence = 0;
            localOfferId = -1;
            OffersById.Clear();
            OfferByPlayer.Clear();
            LastChoiceSequences.Clear();
            AppliedLocalConfirmations.Clear();
            LocalCleanup?.Invoke();
        }

        /// <summary>
        /// Drops the player's pending offer without granting it and forgets their choice sequence.
        /// </summary>
        public static void RemovePlayer(ulong steamId)
        {
            LastChoiceSequences.Remove(steamId);
            if (!OfferByPlayer.TryGetValue(steamId, out var offerId))
                return;
            OfferByPlayer.Remove(steamId);
            OffersById.Remove(offerId);
        }

        /// <summary>
        /// Unlike ResetSession, also detaches the UI callbacks, so later offers and confirmations
        /// reach no listener.
        /// </summary>
        public static void Cleanup()
        {
            ResetSession();
            LocalOfferReceived = null;
            LocalRewardConfirmed = null;
            LocalCleanup = null;
        }

        private static void SendOffer(MuckPackPendingPowerupOffer offer)
        {
            // Only the time left is sent, clamped at 0, so a late resend can never show negative
            // time.
            var duration = Mathf.Max(0f, offer.ExpiresAt - Time.unscaledTime);
            // The host's own offer skips the network and goes straight to the local callback.
            if (LocalClient.instance != null && offer.OwnerClientId == LocalClient.instance.myId)
            {
                ApplyLocalOffer(
                    offer.OfferId,
                    offer.FirstPowerupId,
                    offer.SecondPowerupId,
                    duration,
                    offer.ChestPosition);
                return;
            }

            var data = new Data
            {
                ints = new[]
                {
                    PresentOfferPacketType,
                    offer.OfferId,
                    offer.FirstPowerupId,
                    offer.SecondPowerupId,
                    Mathf.RoundToInt(duration * 1000f),
                    FloatToInt(offer.ChestPosition.x),
                    FloatToInt(offer.ChestPosition.y),
                    FloatToInt(offer.ChestPosition.z),
                },
            };
            ClientSession.SendPacketToClient(offer.OwnerClientId, ClientPacketName, data);
        }

        private static void SendConfirmation(
            int clientId,
            int offerId,
            int powerupId,
            Vector3 chestPosition)
        {
            // A confirmation for the host's own client is applied directly, as in SendOffer.
            if (LocalClient.instance != null && clientId == LocalClient.instance.myId)
            {
                ApplyLocalConfirmation(offerId, powerupId, chestPosition);
                return;
            }

            var data = new Data
            {
                ints = new[]
                {
                    ConfirmRewardPacketType,
                    offerId,
                    powerupId,
                    FloatToInt(chestPosition.x),
                    FloatToInt(chestPosition.y),
                    FloatToInt(chestPosition.z),
                },
            };
            ClientSession.SendPacketToClient(clientId, ClientPacketName, data);
        }

        private static void HandleClientPacket(Packet packet)
        {
            // Fields must be read in exactly the order SendOffer and SendConfirmation write them.
            // Packet kinds other than offer and confirmation are ignored.
            var packetType = packet.ReadInt();
            if (!MuckPackMultiplayerPolicy.IsValidEvent(packetType))
                return;

            if (packetType == PresentOfferPacketType)
            {
                var offerId = packet.ReadInt();
                var first = packet.ReadInt();
                var second = packet.ReadInt();
                var duration = Mathf.Max(0f, packet.ReadInt() / 1000f);
                var position = new Vector3(
                    IntToFloat(packet.ReadInt()),
                    IntToFloat(packet.ReadInt()),
                    IntToFloat(packet.ReadInt()));
                ApplyLocalOffer(offerId, first, second, duration, position);
                return;
            }

            if (packetType == ConfirmRewardPacketType)
            {
                var offerId = packet.ReadInt();
                var powerupId = packet.ReadInt();
                var position = new Vector3(
                    IntToFloat(packet.ReadInt()),
                    IntToFloat(packet.ReadInt()),
                    IntToFloat(packet.ReadInt()));
                ApplyLocalConfirmation(offerId, powerupId, position);
            }
        }

        private static void HandleServerPacket(int fromClient, Packet packet)
        {
            var packetType = packet.ReadInt();
            if (packetType != ChoicePacketType)
                return;
            var offerId = packet.ReadInt();
            var choiceIndex = packet.ReadInt();
            // The sequence arrives as an int and widens to long for the comparison.
            var sequence = packet.ReadInt();
            HandleChoiceRequest(fromClient, offerId, choiceIndex, sequence);
        }

        private static void HandleChoiceRequest(
            int fromClient,
            int offerId,
            int choiceIndex,
            long sequence)
        {
            // Requests are dropped silently if the sender's identity cannot be verified or the
            // offer id is unknown, for example because it was already resolved and removed.
            if (!TryResolveServerIdentity(fromClient, out var steamId) ||
                !OffersById.TryGetValue(offerId, out var offer))
            {
                return;
            }

            var previousSequence = LastChoiceSequences.TryGetValue(steamId, out var value) ? value : 0L;
            var valid = MuckPackPowerupRewardPolicy.ValidateSelection(
                offer.OwnerClientId == fromClient && offer.OwnerSteamId == steamId,
                offer.Generation == generation,
                !offer.Resolved,
                choiceIndex,
                previousSequence,
                sequence,
                Time.unscaledTime,
                offer.ExpiresAt);
            if (!valid)
            {
                MuckPackRuntime.LogWarning(
                    "Rejected powerup choice for offer " + offerId + " from client " + fromClient + ".");
                return;
            }

            // The sequence is recorded only after validation, so a rejected request does not raise
            // the bar for the next one.
            LastChoiceSequences[steamId] = sequence;
            ResolveOffer(offer, choiceIndex, "selection");
        }

        private static void ResolveOffer(
            MuckPackPendingPowerupOffer offer,
            int choiceIndex,
            string reason)
        {
            if (offer == null || offer.Resolved)
                return;
            // Any index other than 0 takes the second option. Callers pass only 0 or 1.
            var powerupId = choiceIndex == 0 ? offer.FirstPowerupId : offer.SecondPowerupId;
            // The grant is attempted before anything changes, so if the player state is
            // unavailable the offer remains pending and can still be chosen or time out again.
            if (!TryCommitServerGrant(offer.OwnerClientId, powerupId))
            {
                MuckPackRuntime.LogWarning(
                    "Could not commit powerup offer " + offer.OfferId +
                    " because the authoritative player state was unavailable.");
                return;
            }
            offer.Resolved = true;
            OffersById.Remove(offer.OfferId);
            OfferByPlayer.Remove(offer.OwnerSteamId);
            SendConfirmation(offer.OwnerClientId, offer.OfferId, powerupId, offer.ChestPosition);
            MuckPackRuntime.LogInfo(
                "Resolved powerup offer " + offer.OfferId + " for client " +
                offer.OwnerClientId + " with powerup " + powerupId + " by " + reason + ".");
        }

        private static void GrantDirect(
            int clientId,
            ulong steamId,
            int powerupId,
            Vector3 chestPosition,
            string reason)
        {
            // A fresh id is taken even though no offer record exists, so the client's duplicate
            // check treats the confirmation as new. The id is used up even when the commit fails.
            var offerId = AllocateOfferId();
            if (!TryCommitServerGrant(clientId, powerupId))
                return;
            // Clears any leftover mapping for the player, since a direct grant leaves no offer
            // pending.
            OfferByPlayer.Remove(steamId);
            SendConfirmation(clientId, offerId, powerupId, chestPosition);
            MuckPackRuntime.LogInfo(
                "Granted fallback powerup " + powerupId + " to client " + clientId + " by " + reason + ".");
        }

        private static bool TryCommitServerGrant(int clientId, int powerupId)
        {
            // The powerup id must index the player's powerup count array. The Powerups stat is
            // incremented only if that key exists.
            if (Server.clients == null || !Server.clients.TryGetValue(clientId, out var client) ||
                client?.player?.powerups == null || powerupId < 0 || powerupId >= client.player.powerups.Length)
            {
                return false;
            }
            client.player.powerups[powerupId]++;
            if (client.player.stats != null && client.player.stats.ContainsKey("Powerups"))
                client.player.stats["Powerups"]++;
            return true;
        }

        private static void ApplyLocalOffer(
            int offerId,
            int firstPowerupId,
            int secondPowerupId,
            float duration,
            Vector3 chestPosition)
        {
            // A newer offer replaces the tracked id, so RequestChoice afterwards accepts choices
            // only for that newer offer.
            localOfferId = offerId;
            LocalOfferReceived?.Invoke(offerId, firstPowerupId, secondPowerupId, duration, chestPosition);
        }

        private static void ApplyLocalConfirmation(
            int offerId,
            int powerupId,
            Vector3 chestPosition)
        {
            // HashSet.Add returns false for an id already seen, which turns a repeated
            // confirmation into a no-op.
            if (!AppliedLocalConfirmations.Add(offerId))
                return;
            // The shown offer is cleared only when the confirmation is for it, so a fallback
            // confirmation with its own id leaves a different pending offer open.
            if (localOfferId == offerId)
                localOfferId = -1;
            LocalRewardConfirmed?.Invoke(offerId, powerupId, chestPosition);
        }

        private static Powerup[] GetTierOptions(MuckPackPowerupTier tier)
        {
            switch (tier)
            {
                case MuckPackPowerupTier.White:
                    return ItemManager.Instance.powerupsWhite;
                case MuckPackPowerupTier.Blue:
                    return ItemManager.Instance.powerupsBlue;
                case MuckPackPowerupTier.Orange:
                    return ItemManager.Instance.powerupsOrange;
                default:
                    return null;
            }
        }

        private static Powerup TryGetFallbackPowerup(
            float white,
            float blue,
            float orange)
        {
            // Any exception from the game's random pick counts as no fallback.
            try
            {
                return ItemManager.Instance.GetRandomPowerup(white, blue, orange);
            }
            catch
            {
                return null;
            }
        }

        private static bool TryResolveServerIdentity(int clientId, out ulong steamId)
        {
            steamId = 0;
            if (Server.clients == null || !Server.clients.TryGetValue(clientId, out var client) ||
                client?.player == null)
            {
                return false;
            }
            // A client counts as verified only with a non-zero SteamID that the lobby maps back to
            // this same client id, so a mismatched or stale slot yields false.
            steamId = client.player.steamId.Value;
            return steamId != 0 && SteamLobby.steamIdToClientId != null &&
                   SteamLobby.steamIdToClientId.TryGetValue(steamId, out var mappedClientId) &&
                   mappedClientId == clientId;
        }

        private static int AllocateOfferId()
        {
            // Wraps to 1 before overflow, so ids stay between 1 and int.MaxValue − 1 and never
            // equal the -1 that means no offer.
            if (nextOfferId == int.MaxValue)
                nextOfferId = 1;
            return nextOfferId++;
        }

        private static int FloatToInt(float value)
        {
            // Reinterprets the float's bits as an int, with no numeric conversion. IntToFloat
            // reverses this exactly.
            return BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
        }

        private static float IntToFloat(int value)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(value), 0);
        }
    }
}
