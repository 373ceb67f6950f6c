using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TheOtherMuck
{
    /// <summary>
    /// Carries the local player off the summit after the meteor strike: applies the launch velocity change,
    /// lets the player pass through the tower in flight, and ends (destroying itself) after landing or after
    /// <see cref="OtherMuckSummitPolicy.TransferSeconds"/>. While it exists the local player takes no damage.
    /// </summary>
    internal sealed class OtherMuckSummitTransfer : MonoBehaviour
    {
        /// <summary>
        /// grounded may still read true on the launch frame. Landing therefore counts only after
        /// this much flight.
        /// </summary>
        private const float MinimumFlightSeconds = 0.5f;
        private readonly List<Collider> clearedColliders = new List<Collider>();
        private PlayerMovement player;
        private Collider playerCollider;
        private float elapsed;

        public void Begin(PlayerMovement player, Transform tower, Vector3 impulse)
        {
            this.player = player;
            playerCollider = player.GetComponent<Collider>();
            if (playerCollider != null)
            {
                // Inactive tower colliders are included too. Each one is recorded so OnDestroy
                // restores exactly these pairs.
                foreach (Collider towerCollider in tower.GetComponentsInChildren<Collider>(true))
                {
                    Physics.IgnoreCollision(playerCollider, towerCollider, true);
                    clearedColliders.Add(towerCollider);
                }
            }

            Rigidbody body = player.GetRb();
            if (body != null)
            {
                // The body is made non-kinematic so the added velocity actually moves the player.
                // The impulse adds to the current velocity rather than replacing it.
                body.isKinematic = false;
                body.velocity += impulse;
            }
            player.grounded = false;
            // fallSpeed is private and is set by reflection. If the field is not found, the ?.
            // skips the call.
            AccessTools.Field(typeof(PlayerMovement), "fallSpeed")?.SetValue(player, 0f);
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            if (player == null || player.dead || elapsed >= OtherMuckSummitPolicy.TransferSeconds ||
                (elapsed >= MinimumFlightSeconds && player.grounded))
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            // Colliders destroyed meanwhile are skipped.
            foreach (Collider towerCollider in clearedColliders)
            {
                if (playerCollider != null && towerCollider != null)
                {
                    Physics.IgnoreCollision(playerCollider, towerCollider, false);
                }
            }
        }
    }
}
