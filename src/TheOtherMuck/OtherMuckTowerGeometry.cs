/*
 * Computes axis-aligned bounds of every mesh under a root, in world space or in the root's local
 * space, and defines a room anchor record whose positions can be translated together.
 */
using UnityEngine;

namespace TheOtherMuck
{
    internal static class OtherMuckTowerGeometry
    {
        public static Bounds WorldBounds(Transform root) => Measure(root, null);
        public static Bounds LocalBounds(Transform root) => Measure(root, root);
        /// <summary>
        /// Readable meshes contribute every vertex, while unreadable meshes and skinned renderers
        /// contribute the eight corners of their local bounds, which can be looser. With no meshes
        /// the result is an empty default Bounds at the origin.
        /// </summary>
        static Bounds Measure(Transform root, Transform space)
        {
            var bounds = new Bounds(); var first = true;
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter.sharedMesh; if (mesh == null) continue;
                if (mesh.isReadable) { foreach (var point in mesh.vertices) Add(ref bounds, ref first, filter.transform.TransformPoint(point), space); continue; }
                var b = mesh.bounds;
                // Each of x, y and z takes -1 and 1, giving the eight box corners.
                for (var x = -1; x <= 1; x += 2) for (var y = -1; y <= 1; y += 2) for (var z = -1; z <= 1; z += 2)
                            Add(ref bounds, ref first, filter.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(x, y, z))), space);
            }
            // Animated set pieces may remain SkinnedMeshRenderer objects instead of MeshFilter objects.
            foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh == null) continue;
                var b = renderer.localBounds;
                for (var x = -1; x <= 1; x += 2) for (var y = -1; y <= 1; y += 2) for (var z = -1; z <= 1; z += 2)
                            Add(ref bounds, ref first, renderer.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(x, y, z))), space);
            }
            return bounds;
        }
        static void Add(ref Bounds bounds, ref bool first, Vector3 point, Transform space)
        { if (space != null) point = space.InverseTransformPoint(point); if (first) { bounds = new Bounds(point, Vector3.zero); first = false; } else bounds.Encapsulate(point); }
    }
    internal sealed class OtherMuckTowerRoomAnchor
    {
        public int Room; public Bounds Interior; public Vector3 BossPosition; public Vector3 FloorCenter; public Vector3 EntranceDirection; public float FloorRadius;
        public Vector3[] ChestPositions;
        /// <summary>
        /// Moves the interior, boss, floor centre and every chest position; FloorRadius and
        /// EntranceDirection stay as they are. ChestPositions must be non-null.
        /// </summary>
        public void Shift(Vector3 delta)
        {
            Interior = new Bounds(Interior.center + delta, Interior.size); BossPosition += delta; FloorCenter += delta;
            for (var i = 0; i < ChestPositions.Length; i++) ChestPositions[i] += delta;
        }
    }
}
