/*
 * Connects local fireball attacks to a network layer and tracks projectiles spawned for confirmed
 * attacks. RequestAttack hands a valid request to whatever handler is assigned to
 * NetworkAttackRequest; SpawnConfirmed builds and registers the projectile for a sequence number;
 * ResolveImpact and Cleanup destroy registered projectiles. The registry and handler are static
 * and shared by all callers until Cleanup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeTia
{
    public static class GemToolFireballNetworkRuntime
    {
        /// <summary>
        /// Keyed by sequence; an entry stays after its object self-destructs until ResolveImpact or
        /// Cleanup removes it.
        /// </summary>
        private static readonly Dictionary<long, GameObject> Projectiles = new Dictionary<long, GameObject>();
        public static Action<Vector3, Vector3> NetworkAttackRequest { get; set; }

        public static void RequestAttack(Vector3 origin, Vector3 direction)
        {
            if (!GemToolFireballNetworkPolicy.IsValidDirection(direction))
            {
                return;
            }

            // With no handler assigned, the request is silently dropped.
            NetworkAttackRequest?.Invoke(origin, direction);
        }

        public static void SpawnConfirmed(long sequence, int ownerPlayerId, Vector3 position, Vector3 direction, int damage, bool authoritative, Action<long, Vector3> impact)
        {
            // A sequence already registered is not spawned again, so a duplicate confirmation
            // creates no second projectile; the entry is added only after a successful spawn, so a
            // missing prefab leaves the sequence unregistered.
            if (Projectiles.ContainsKey(sequence) || ItemManager.Instance == null)
            {
                return;
            }

            InventoryItem fireball = ItemManager.Instance.GetItemByName("Fireball");
            if (fireball == null || fireball.prefab == null)
            {
                return;
            }

            GameObject shot = UnityEngine.Object.Instantiate(fireball.prefab, position, Quaternion.LookRotation(direction));
            shot.name = "Charizard Arch Nemesis Fireball " + sequence;

            Renderer renderer = shot.GetComponent<Renderer>();
            if (renderer != null && fireball.material != null)
            {
                renderer.material = fireball.material;
            }

            EnemyProjectile enemyProjectile = shot.GetComponent<EnemyProjectile>();
            if (enemyProjectile != null)
            {
                enemyProjectile.enabled = false;
                UnityEngine.Object.Destroy(enemyProjectile);
            }

            Fireball fireballComponent = shot.GetComponent<Fireball>();
            if (fireballComponent != null)
            {
                fireballComponent.fireball = fireball;
                fireballComponent.enabled = false;
            }

            GemToolFireballProjectile projectile = shot.GetComponent<GemToolFireballProjectile>();
            if (projectile == null)
            {
                projectile = shot.AddComponent<GemToolFireballProjectile>();
            }
            projectile.Sequence = sequence;
            projectile.OwnerPlayerId = ownerPlayerId;
            projectile.Damage = damage;
            projectile.Item = fireball;
            // Only authoritative projectiles resolve hits and invoke impact; the others fly
            // without applying damage or reporting impacts.
            projectile.Authoritative = authoritative;
            projectile.Impact = impact;

            Rigidbody body = shot.GetComponent<Rigidbody>();
            if (body != null)
            {
                float speed = fireball.bowComponent != null ? fireball.bowComponent.projectileSpeed : 45f;
                // Half the projectile speed with a floor of 42.5; the 45 fallback gives 42.5.
                // Direction is used as given, so the velocity's magnitude equals the speed only
                // for a unit vector.
                speed = Mathf.Max(speed * 0.5f, 42.5f);
                body.velocity = direction * speed;
                body.angularVelocity = Vector3.zero;
                body.useGravity = false;
            }

            Projectiles[sequence] = shot;
        }

        public static void ResolveImpact(long sequence)
        {
            // A destroyed object compares equal to null in Unity and is skipped, but its entry is
            // still removed.
            if (Projectiles.TryGetValue(sequence, out GameObject projectile) && projectile != null)
            {
                UnityEngine.Object.Destroy(projectile);
            }
            Projectiles.Remove(sequence);
        }

        public static void Cleanup()
        {
            foreach (GameObject projectile in Projectiles.Values)
            {
                if (projectile != null)
                {
                    UnityEngine.Object.Destroy(projectile);
                }
            }
            Projectiles.Clear();
            // Clearing the handler makes later RequestAttack calls do nothing until a new handler
            // is assigned.
            NetworkAttackRequest = null;
        }
    }
}
