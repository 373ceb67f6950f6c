// Stand-in for the Unity engine's physics (Physics, colliders, Rigidbody, Collision, RaycastHit,
// LayerMask), written from how the mod calls them. There is no physics world: ray and sphere casts
// are plain queries against the world bounds of the colliders in the scene (a mesh collider's
// triangles for a mesh collider), other queries return no
// hit, colliders keep their shape and report bounds from it, a Rigidbody keeps its velocity without
// moving anything. Not Unity's code.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Raycast and RaycastAll feed Cast, which scans every collider in the scene, lets each one's
    /// Intersect decide the hit and sorts the hits by distance; Collider.Raycast calls the same
    /// Intersect for one collider. Box, sphere and capsule colliders only supply local bounds that
    /// Collider.bounds turns into world space, while a mesh collider tests its triangles once its
    /// bounds are hit.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public static class Physics
    {
        /// <summary>
        /// Because the bounds test counts a start inside a box as a hit, a ray that begins inside a
        /// collider hits it here, whereas Unity's raycasts do not report colliders that contain the
        /// ray's origin.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction != QueryTriggerInteraction.Ignore);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask) => Cast(origin, direction, radius, maxDistance, layerMask, true);

        // A query, not a simulation: the ray (widened by radius) against the world bounds of every enabled collider in the mask, nearest first.
        private static RaycastHit[] Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, bool triggers)
        {
            Vector3 dir = direction.normalized;
            var hits = new System.Collections.Generic.List<RaycastHit>();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (collider.isTrigger && !triggers) || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.Intersect(origin, dir, radius, out float distance, out Vector3 normal) && distance <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = collider });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        // Slab test; a ray starting inside hits at distance 0.
        internal static bool Intersect(Bounds bounds, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            float near = 0f, far = float.PositiveInfinity;
            normal = -dir;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(dir[axis]) < 1e-8f)
                {
                    if (origin[axis] < bounds.min[axis] || origin[axis] > bounds.max[axis]) return false;
                    continue;
                }
                float enter = (bounds.min[axis] - origin[axis]) / dir[axis], exit = (bounds.max[axis] - origin[axis]) / dir[axis];
                float side = -1f;
                if (enter > exit) { (enter, exit) = (exit, enter); side = 1f; }
                if (enter > near) { near = enter; normal = Vector3.zero; normal[axis] = side; }
                far = Mathf.Min(far, exit);
                if (near > far) return false;
            }
            distance = near;
            return true;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => new Collider[0];
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => new Collider[0];
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore) { }
        public static void SyncTransforms() { }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    public struct LayerMask
    {
        // The stand-in's layer table: the engine's built-in layers and the game layers the mod names.
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Ground", "Player", "Object", "Interact", "Terrain" };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] ?? string.Empty : string.Empty;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>A ray (widened by radius) against the collider's shape: its world bounds.</summary>
        internal virtual bool Intersect(Vector3 origin, Vector3 dir, float radius, out float distance, out Vector3 normal)
        {
            Bounds box = bounds;
            box.Expand(radius * 2f);
            return Physics.Intersect(box, origin, dir, out distance, out normal);
        }

        /// <summary>World-space box around the collider's shape.</summary>
        public Bounds bounds => transform.TransformBounds(LocalBounds);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !Intersect(ray.origin, ray.direction.normalized, 0f, out float distance, out Vector3 normal) || distance > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(distance), normal = normal, distance = distance, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds
        {
            get
            {
                var size = Vector3.one * (radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;

        /// <summary>The ray against the mesh's triangles (either side), nearest first; the normal faces the ray.</summary>
        internal override bool Intersect(Vector3 origin, Vector3 dir, float radius, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity;
            normal = -dir;
            // Back faces are hit too, while Unity's queries skip them by default; the radius
            // widens only this bounds check and not the triangle test, unlike Unity's sphere
            // casts.
            if (sharedMesh == null || !base.Intersect(origin, dir, radius, out _, out _)) return false;
            Matrix4x4 toWorld = transform.localToWorldMatrix, toLocal = toWorld.inverse;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(dir); // local ray whose parameter is the world distance
            Vector3[] v = sharedMesh.vertices;
            int[] t = sharedMesh.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], e1 = v[t[i + 1]] - a, e2 = v[t[i + 2]] - a, p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-9f) continue;
                Vector3 s = o - a, q = Vector3.Cross(s, e1);
                float u = Vector3.Dot(s, p) / det, w = Vector3.Dot(d, q) / det, hit = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || hit < 0f || hit >= distance) continue;
                distance = hit;
                normal = Vector3.Cross(toWorld.MultiplyVector(e1), toWorld.MultiplyVector(e2)).normalized;
                if (Vector3.Dot(normal, dir) > 0f) normal = -normal;
            }
            return distance < float.PositiveInfinity;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        /// <summary>
        /// Setting position moves the transform at once, where Unity's Rigidbody.position moves the
        /// body and updates the transform after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>A force applied for one physics step changes the velocity (unit mass); nothing moves.</summary>
        public void AddForce(Vector3 force) => velocity += force * Time.fixedDeltaTime;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public class Collision
    {
        public Collider collider { get; set; }
        public ContactPoint[] contacts { get; set; } = new ContactPoint[0];
        public GameObject gameObject => collider?.gameObject;
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }
}
