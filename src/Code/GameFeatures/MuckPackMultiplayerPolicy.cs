/*
 * Static checks that gate multiplayer traffic: range checks for event and request codes and for
 * totem and pillar indices, readiness and role gates, and one combined test for world interactions
 * that adds a distance limit and a strictly increasing sequence number. TryPeekResourceTarget is
 * the only method that looks at packet data, pulling one integer out of the unread bytes. Every
 * check returns false when any condition fails.
 */
using System;

namespace MuckExpansionPack
{
    /// <summary>
    /// Fail-closed rules for validating multiplayer events, requests and indices.
    /// </summary>
    public static class MuckPackMultiplayerPolicy
    {
        public const int FirstIslandAncientTotemCount = 4;
        public const int OtherMuckAncientPillarCount = 4;

        public const float WorldInteractionDistance = 8f;

        public static bool TryPeekResourceTarget(Packet packet, out int target)
        {
            target = -1;

            // A null packet or fewer than 28 unread bytes returns false with target left at -1.
            if (packet == null || packet.UnreadLength() < 28)
            {
                return false;
            }

            byte[] bytes = packet.ToArray();
            // The read position is derived from the array length minus the unread count, so a
            // 40-byte packet with 30 unread gives offset 10 and the target comes from bytes 14 to
            // 17.
            int offset = bytes.Length - packet.UnreadLength();
            target = BitConverter.ToInt32(bytes, offset + 4);
            return true;
        }

        public static bool CanProcessPlayerDamage(
            bool serverPlayerReady,
            bool scenePlayerReady,
            bool hostViewReady)
        {
            return serverPlayerReady && scenePlayerReady && hostViewReady;
        }

        public static bool IsValidEvent(int value)
        {
            // Accepted codes run from 1 to 29 inclusive, so 0 and negatives are rejected.
            return value >= 1 &&
                value <= 29;
        }

        public static bool IsValidRequest(int value)
        {
            return value >= 1 &&
                value <= 18;
        }

        public static bool IsValidFirstIslandTotemIndex(int index)
        {
            return index >= 0 && index < FirstIslandAncientTotemCount;
        }

        public static bool IsValidOtherMuckPillarIndex(int index)
        {
            return index >= 0 && index < OtherMuckAncientPillarCount;
        }

        public static bool ShouldResetPresentationSession(
            MuckPackLobbyLifecycleSignal signal)
        {
            return signal == MuckPackLobbyLifecycleSignal.LobbyOpened;
        }

        public static bool ShouldRequestProgressionSnapshot(
            bool isHost,
            bool gameplayStarted,
            bool snapshotReceived)
        {
            // Only a non-host that has started gameplay and still lacks a snapshot asks for one.
            return !isHost && gameplayStarted && !snapshotReceived;
        }

        public static bool IsNewRequestSequence(
            long previousSequence,
            long receivedSequence)
        {
            // The comparison is strict, so a repeated sequence number counts as old and is
            // rejected.
            return receivedSequence > previousSequence;
        }

        public static bool ShouldAcceptWorldInteractionRequest(
            bool senderKnown,
            bool targetExists,
            bool eligible,
            float senderDistance,
            long previousSequence,
            long receivedSequence)
        {
            // NaN and both infinities are rejected explicitly; negative infinity would otherwise
            // pass the distance test. A distance of exactly 8 is accepted, and 8.01 is not.
            return senderKnown &&
                targetExists &&
                eligible &&
                !float.IsNaN(senderDistance) &&
                !float.IsInfinity(senderDistance) &&
                senderDistance <= WorldInteractionDistance &&
                IsNewRequestSequence(previousSequence, receivedSequence);
        }
    }
}
