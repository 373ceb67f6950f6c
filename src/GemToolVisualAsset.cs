/*
 * Handles a fireball's hits: an authoritative instance damages the first mob it touches, or stops
 * on Ground, Object or Terrain layers, reports the impact through its callback and destroys
 * itself. Every instance is destroyed after 8 seconds at the latest. GemToolVisualAsset only pairs
 * a mesh with a material.
 */
using UnityEngine;

namespace IxdeTia
{
    internal sealed class GemToolFireballProjectile : MonoBehaviour
    {
        /// <summary>
        /// Set on the first accepted hit so later collisions before the deferred Destroy takes
        /// effect cannot hit again.
        /// </summary>
        private bool done;

        public int Damage { get; set; }
        public InventoryItem Item { get; set; }
        public long Sequence { get; set; }
        public int OwnerPlayerId { get; set; }
        public bool Authoritative { get; set; }
        public System.Action<long, Vector3> Impact { get; set; }

        private void Awake()
        {
            Destroy(gameObject, 8f);
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (collision == null || collision.collider == null)
            {
                Destroy(gameObject);
                return;
            }
            // Uses the first contact point, or the projectile's own position when there are none.
            Vector3 point = collision.contacts != null && collision.contacts.Length > 0 ? collision.contacts[0].point : transform.position;
            TryHit(collision.collider, point);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other == null)
            {
                return;
            }
            TryHit(other, other.ClosestPoint(transform.position));
        }

        private void TryHit(Collider collider, Vector3 hitPoint)
        {
            if (done || collider == null || !Authoritative)
            {
                return;
            }

            // Searching from the collider's root means striking any part of a mob's hierarchy
            // counts as hitting the mob.
            HitableMob mob = collider.transform.root.GetComponentInChildren<HitableMob>();
            if (mob != null)
            {
                done = true;
                mob.Hit(Damage, 1f, 2, hitPoint, OwnerPlayerId);
                Impact?.Invoke(Sequence, hitPoint);
                Destroy(gameObject);
                return;
            }

            int layer = collider.gameObject.layer;
            // Colliders that are neither mobs nor on these layers are ignored and the projectile
            // keeps flying; a missing layer name maps to -1 and matches nothing.
            if (layer == LayerMask.NameToLayer("Ground") || layer == LayerMask.NameToLayer("Object") || layer == LayerMask.NameToLayer("Terrain"))
            {
                done = true;
                Impact?.Invoke(Sequence, hitPoint);
                Destroy(gameObject);
            }
        }
    }

    internal sealed class GemToolVisualAsset
    {
        public Mesh Mesh;
        public Material Material;
    }
}
