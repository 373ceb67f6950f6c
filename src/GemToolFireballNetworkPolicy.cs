/*
 * Pure checks for fireball attack requests: a known sender with a confirmed weapon, a minimum
 * interval between attacks, a finite unit-length direction, an origin within 3 units of the
 * player, strictly increasing sequence numbers and a roll in a fixed range.
 */
using UnityEngine;

namespace IxdeTia
{
    public static class GemToolFireballNetworkPolicy
    {
        public const float MinimumAttackIntervalSeconds = 0.15f;
        public const float MaximumOriginDistance = 3f;

        private const float DirectionMagnitudeTolerance = 0.05f;

        public static bool ShouldAcceptBasic(bool senderKnown, bool weaponConfirmed, float secondsSinceLast)
        {
            return senderKnown && weaponConfirmed && secondsSinceLast >= MinimumAttackIntervalSeconds;
        }

        public static bool IsValidDirection(Vector3 direction)
        {
            // A magnitude from 0.95 to 1.05 passes; a zero vector fails, as does any NaN or
            // infinite component.
            return IsFinite(direction) && Mathf.Abs(direction.magnitude - 1f) <= DirectionMagnitudeTolerance;
        }

        public static bool IsOriginNearPlayer(Vector3 origin, Vector3 playerPosition)
        {
            return IsFinite(origin) && IsFinite(playerPosition) && Vector3.Distance(origin, playerPosition) <= MaximumOriginDistance;
        }

        public static bool IsNewSequence(long previous, long received)
        {
            // Equal or older sequence numbers are rejected, so repeats are ignored.
            return received > previous;
        }

        public static bool ShouldSpawnForRoll(float roll)
        {
            // Accepts rolls from 0 to 0.25 inclusive; NaN fails both comparisons.
            return roll >= 0f && roll <= 0.25f;
        }

        private static bool IsFinite(Vector3 value)
        {
            return !(float.IsNaN(value.x) || float.IsInfinity(value.x) ||
                float.IsNaN(value.y) || float.IsInfinity(value.y) ||
                float.IsNaN(value.z) || float.IsInfinity(value.z));
        }
    }
}
