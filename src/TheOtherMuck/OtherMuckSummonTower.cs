/*
 * Builds a boss tower from Unity primitives plus one generated spiral-ramp mesh under a given
 * anchor, and returns the transforms and positions other code reads. Build lays out core, summit,
 * gated tunnel and stair flights in root-local coordinates, adds the ramp, places two rooms at
 * heights from RampHeight and creates two hinged gate leaves. All primitive parts go through Part
 * and SetLayer. CreateOrbInteraction later places the summon orb using the world-space summit
 * stored on the instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheOtherMuck
{
    /// <summary>The built summon tower and the anchors the gate, rooms, lighting and ambush runtimes read.</summary>
    internal sealed class OtherMuckSummonTowerInstance
    {
        public Transform Root;
        public OtherMuckTowerRoomAnchor[] Rooms;
        public Transform LeftHinge;
        public Transform RightHinge;
        public float ArenaOffset;
        public float FootprintRadius;
        /// <summary>
        /// Root-local points, unlike BeaconSummit and the room anchors, which are converted to
        /// world space.
        /// </summary>
        public Vector3[] GroundContacts;
        public Vector3 BeaconSummit;
        public bool Valid;
    }

    /// <summary>
    /// Builds Bob's Mommy's summon tower from primitives: a core with a three-turn spiral ramp to the summit,
    /// a staircase up to a gated tunnel at the foot of the ramp, and two boss rooms opening onto the ramp.
    /// Node names are the ones the tower runtimes look up.
    /// </summary>
    internal static class OtherMuckSummonTowerBuilder
    {
        private const float CoreRadius = 12f;
        /// <summary>
        /// The ramp spans from the core surface at 12 out to 20, so it is 8 wide, the same width as
        /// the gate floor and tunnel.
        /// </summary>
        private const float RampOuterRadius = 20f;
        /// <summary>
        /// The ramp climbs linearly from 4 to 55 over three turns, 17 per turn.
        /// </summary>
        private const float RampStartHeight = 4f;
        private const float SummitHeight = 55f;
        /// <summary>
        /// 144 segments over three turns: 7.5 degrees and about 0.35 of height each.
        /// </summary>
        private const int RampSegments = 144;
        private const float RoomSize = 44f;
        private const float RoomHeight = 12f;

        public static OtherMuckSummonTowerInstance Build(Transform anchor)
        {
            Transform root = new GameObject("Other Bob Summon Tower").transform;
            root.SetParent(anchor, false);
            Material stone = CreateMaterial(new Color(0.055f, 0.045f, 0.045f, 1f), false);
            Material iron = CreateMaterial(new Color(0.07f, 0.065f, 0.075f, 1f), false);

            // Unity's cylinder is 2 tall and 1 wide at unit scale, so scale (24, 27, 24) gives
            // radius 12 and height 54, spanning 0 to 54; the 1-thick summit slab then covers 54 to
            // 55.
            Part(root, PrimitiveType.Cylinder, "Tower Core", new Vector3(0f, (SummitHeight - 1f) * 0.5f, 0f),
                new Vector3(CoreRadius * 2f, (SummitHeight - 1f) * 0.5f, CoreRadius * 2f), stone);
            Part(root, PrimitiveType.Cube, "Tower Summit", new Vector3(0f, SummitHeight - 0.5f, 0f), new Vector3(32f, 1f, 32f), stone);
            CreateRamp(root, stone);
            // The gate floor fills x 12 to 20, y 0 to 4 and z -14 to 0, so its top meets the
            // ramp's first edge at angle zero on +x at height 4; tunnel walls stand just outside
            // it up to 12, under a roof from 12 to 13.
            Part(root, PrimitiveType.Cube, "Tower Gate Floor", new Vector3(16f, 2f, -7f), new Vector3(8f, 4f, 14f), stone);
            Part(root, PrimitiveType.Cube, "Tunnel - inner solid wall", new Vector3(11.5f, 8f, -7f), new Vector3(1f, 8f, 18f), stone);
            Part(root, PrimitiveType.Cube, "Tunnel - outer solid wall", new Vector3(20.5f, 8f, -7f), new Vector3(1f, 8f, 18f), stone);
            Part(root, PrimitiveType.Cube, "Tunnel Roof", new Vector3(16f, 12.5f, -7f), new Vector3(10f, 1f, 14f), stone);
            // Landing slab from y -1 to 1 over z -30 to -14; the two flights rise from 1 to 2.5
            // and from 2.5 to the gate floor's height of 4.
            Part(root, PrimitiveType.Cube, "Cube", new Vector3(16f, 0f, -22f), new Vector3(8f, 2f, 16f), stone);
            Flight(root, "Cube.006", new Vector3(16f, 1f, -30f), new Vector3(16f, 2.5f, -22f), stone);
            Flight(root, "Cube.007", new Vector3(16f, 2.5f, -22f), new Vector3(16f, RampStartHeight, -14f), stone);

            List<Vector3> contacts = new List<Vector3>();
            // Eight points on the core's base circle at 45-degree steps, then the four corners of
            // the landing slab's underside.
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI * 0.25f;
                contacts.Add(new Vector3(Mathf.Cos(angle) * CoreRadius, 0f, Mathf.Sin(angle) * CoreRadius));
            }
            contacts.AddRange(new[] { new Vector3(12f, -1f, -30f), new Vector3(20f, -1f, -30f), new Vector3(12f, -1f, -14f), new Vector3(20f, -1f, -14f) });

            // Room floors sit at 12.5 and 29.5; with 12 of headroom and a 1-thick ceiling, room 0
            // tops out at 25.5. The hinges at x 12 and 20 each carry a 4-wide leaf, together
            // closing the tunnel at z -7.
            return new OtherMuckSummonTowerInstance
            {
                Root = root,
                // Room floors meet the ramp where it passes the west side after a half and one and a half turns.
                Rooms = new[] { Room(root, 0, RampHeight(0.5f), stone), Room(root, 1, RampHeight(1.5f), stone) },
                LeftHinge = GateLeaf(root, 1, new Vector3(12f, RampStartHeight, -7f), 1f, iron),
                RightHinge = GateLeaf(root, 2, new Vector3(20f, RampStartHeight, -7f), -1f, iron),
                ArenaOffset = 45f,
                FootprintRadius = 69f,
                GroundContacts = contacts.ToArray(),
                BeaconSummit = root.TransformPoint(new Vector3(0f, SummitHeight, 0f)),
                Valid = true
            };
        }

        /// <summary>The summon orb above the summit; returns its interaction object, whose parent carries the orb mesh.</summary>
        public static GameObject CreateOrbInteraction(OtherMuckSummonTowerInstance tower, Vector3 shift)
        {
            GameObject orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            orb.name = "Summon Orb";
            orb.transform.SetParent(tower.Root, false);
            // World placement: summit plus the caller's shift plus 2.5 up; scale 2 makes the
            // sphere 2 across.
            orb.transform.position = tower.BeaconSummit + shift + Vector3.up * 2.5f;
            orb.transform.localScale = Vector3.one * 2f;
            Object.Destroy(orb.GetComponent<Collider>());
            orb.GetComponent<Renderer>().sharedMaterial = CreateMaterial(new Color(0.95f, 0.08f, 0.02f, 1f), true);

            GameObject interaction = new GameObject("Summon Orb Interaction");
            interaction.transform.SetParent(orb.transform, false);
            // The default radius of 0.5 under the parent's scale of 2 matches the orb's surface.
            interaction.AddComponent<SphereCollider>().isTrigger = true;
            return interaction;
        }

        private static float RampHeight(float turns)
        {
            // Linear share of the three turns, e.g. 1.5 turns gives 4 + 51 × 0.5 = 29.5.
            return Mathf.Lerp(RampStartHeight, SummitHeight, turns / 3f);
        }

        private static void CreateRamp(Transform root, Material material)
        {
            // Each of the 145 rings holds inner top, outer top, and the same two 1 unit lower for
            // the underside.
            Vector3[] vertices = new Vector3[(RampSegments + 1) * 4];
            int[] triangles = new int[RampSegments * 12];
            for (int i = 0; i <= RampSegments; i++)
            {
                float t = i / (float)RampSegments;
                // t from 0 to 1 sweeps 6π, starting on +x; a half turn reaches -x, where the rooms
                // stand.
                float angle = t * Mathf.PI * 6f;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 height = Vector3.up * Mathf.Lerp(RampStartHeight, SummitHeight, t);
                vertices[i * 4] = direction * CoreRadius + height;
                vertices[i * 4 + 1] = direction * RampOuterRadius + height;
                vertices[i * 4 + 2] = vertices[i * 4] + Vector3.down;
                vertices[i * 4 + 3] = vertices[i * 4 + 1] + Vector3.down;
            }
            // Four triangles join ring i (a) to ring i+1 (b): two on top and two underneath,
            // listed in opposite order so the surfaces face away from each other.
            for (int i = 0, tri = 0; i < RampSegments; i++)
            {
                int a = i * 4, b = a + 4;
                foreach (int index in new[] { a, b, a + 1, a + 1, b, b + 1, a + 2, a + 3, b + 2, a + 3, b + 3, b + 2 })
                {
                    triangles[tri++] = index;
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "Continuous spiral ramp - three turns";
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject ramp = new GameObject("Continuous spiral ramp - three turns");
            ramp.transform.SetParent(root, false);
            ramp.AddComponent<MeshFilter>().sharedMesh = mesh;
            ramp.AddComponent<MeshRenderer>().sharedMaterial = material;
            // The collider uses the drawn mesh, so the walkable surface matches the visible one.
            ramp.AddComponent<MeshCollider>().sharedMesh = mesh;
            SetLayer(ramp, "Ground");
        }

        private static void Flight(Transform root, string name, Vector3 bottom, Vector3 top, Material material)
        {
            Quaternion slope = Quaternion.LookRotation(top - bottom);
            // After rotation the slab's local up is perpendicular to the slope; shifting the
            // centre down half the 0.5 thickness puts the top surface on the bottom-to-top line,
            // and its z length is that distance.
            GameObject flight = Part(root, PrimitiveType.Cube, name, (bottom + top) * 0.5f - slope * Vector3.up * 0.25f,
                new Vector3(8f, 0.5f, Vector3.Distance(bottom, top)), material);
            flight.transform.localRotation = slope;
        }

        private static Transform GateLeaf(Transform root, int index, Vector3 hinge, float direction, Material material)
        {
            // Rotating the pivot swings both the trigger and the child leaf about the hinge;
            // direction +1 or -1 sends the leaf toward the tunnel's middle.
            GameObject pivot = new GameObject("Gate leaf " + index + " - hinge pivot");
            pivot.transform.SetParent(root, false);
            pivot.transform.localPosition = hinge;
            SetLayer(pivot, "Interact");
            BoxCollider collider = pivot.AddComponent<BoxCollider>();
            collider.center = new Vector3(2f * direction, 4f, 0f);
            collider.size = new Vector3(4f, 8f, 0.6f);
            collider.isTrigger = true;
            pivot.AddComponent<OtherMuckTowerGateInteractable>();
            Part(pivot.transform, PrimitiveType.Cube, "Gate leaf " + index, new Vector3(2f * direction, 4f, 0f),
                new Vector3(4f, 8f, 0.5f), material, "Object");
            return pivot.transform;
        }

        private static OtherMuckTowerRoomAnchor Room(Transform root, int index, float floorY, Material material)
        {
            // Centre at x -42, so the floor runs from -64 to -20 and its open +x side meets the
            // ramp's outer edge.
            float centerX = -(RampOuterRadius + RoomSize * 0.5f);
            string prefix = "Tower Room " + index + " ";
            Part(root, PrimitiveType.Cube, prefix + "Floor", new Vector3(centerX, floorY - 0.5f, 0f), new Vector3(RoomSize, 1f, RoomSize), material);
            Part(root, PrimitiveType.Cube, prefix + "North Wall", new Vector3(centerX, floorY + RoomHeight * 0.5f, RoomSize * 0.5f + 0.5f), new Vector3(RoomSize, RoomHeight, 1f), material);
            Part(root, PrimitiveType.Cube, prefix + "South Wall", new Vector3(centerX, floorY + RoomHeight * 0.5f, -RoomSize * 0.5f - 0.5f), new Vector3(RoomSize, RoomHeight, 1f), material);
            Part(root, PrimitiveType.Cube, prefix + "Rear Wall", new Vector3(centerX - RoomSize * 0.5f - 0.5f, floorY + RoomHeight * 0.5f, 0f), new Vector3(1f, RoomHeight, RoomSize + 2f), material);
            Part(root, PrimitiveType.Cube, prefix + "Ceiling", new Vector3(centerX, floorY + RoomHeight + 0.5f, 0f), new Vector3(RoomSize + 2f, 1f, RoomSize + 2f), material);

            Vector3 floorCenter = root.TransformPoint(new Vector3(centerX, floorY, 0f));
            // EntranceDirection is the root's +x in world space, pointing from the room toward the
            // ramp.
            return new OtherMuckTowerRoomAnchor
            {
                Room = index,
                Interior = new Bounds(floorCenter + Vector3.up * RoomHeight * 0.5f, new Vector3(RoomSize, RoomHeight, RoomSize)),
                BossPosition = floorCenter + Vector3.up,
                FloorCenter = floorCenter,
                EntranceDirection = root.TransformDirection(Vector3.right),
                FloorRadius = RoomSize * 0.5f,
                ChestPositions = new Vector3[0]
            };
        }

        private static GameObject Part(Transform parent, PrimitiveType shape, string name, Vector3 localPosition,
            Vector3 localScale, Material material, string layer = "Ground")
        {
            GameObject part = GameObject.CreatePrimitive(shape);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            part.GetComponent<Renderer>().sharedMaterial = material;
            SetLayer(part, layer);
            return part;
        }

        private static Material CreateMaterial(Color color, bool emission)
        {
            // Each call makes a new material; emissive ones glow at 1.4 times their base color.
            Material material = new Material(Shader.Find("Standard"));
            material.color = color;
            if (emission)
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color * 1.4f);
            }
            return material;
        }

        private static void SetLayer(GameObject obj, string layerName)
        {
            // NameToLayer gives -1 for an unknown name, and the object then keeps its current
            // layer.
            int layer = LayerMask.NameToLayer(layerName);
            if (layer >= 0)
            {
                obj.layer = layer;
            }
        }
    }
}
