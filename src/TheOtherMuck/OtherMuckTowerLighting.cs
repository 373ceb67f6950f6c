/*
 * Builds decorative torch fixtures for a summoned tower from its baked geometry. Initialize places
 * torches on stair treads, along the spiral ramp, inside the gate tunnels and beside each room
 * interior, each with a box body, a low-poly flame and a point light. ResolveTorch later swaps the
 * placeholder bodies for a loaded torch item's mesh and particle flame, and Update retries it
 * every two seconds until it succeeds. ReconcilePlinths raises one glowing platform with corner
 * torches under each room's chests, rebuilding them when the manifest generation changes.
 * Generated meshes and materials are destroyed with the component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckTowerLighting : MonoBehaviour
    {
        /// <summary>
        /// Keyed by room index. A room with an entry already has its platform and is skipped by
        /// ReconcilePlinths until ClearPlinths empties this.
        /// </summary>
        readonly Dictionary<int, GameObject> plinths = new Dictionary<int, GameObject>();
        readonly Dictionary<int, GameObject> platformTorches = new Dictionary<int, GameObject>();
        /// <summary>
        /// Light of every fixture, flickered in Update. Lights destroyed with their platform
        /// torches are pruned there each frame.
        /// </summary>
        readonly List<Light> lights = new List<Light>();
        /// <summary>
        /// Meshes and materials this component generated, destroyed in OnDestroy.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        Material stone, iron, glow;
        Mesh bodyMesh, flameMesh, torchMesh, edgeMesh;
        Material torchMaterial;
        /// <summary>
        /// torchResolved is reset by every new fixture, so the next ResolveTorch pass also converts
        /// that fixture's body.
        /// </summary>
        bool initialized, torchResolved;
        /// <summary>
        /// Unscaled time of the next ResolveTorch retry from Update.
        /// </summary>
        float nextResolve;
        Transform fixtureRoot;
        OtherMuckTowerRoomAnchor[] rooms;
        /// <summary>
        /// -1 marks that no manifest generation has been applied yet. ClearPlinths resets it to
        /// this.
        /// </summary>
        int generation = -1;

        public void Initialize(OtherMuckSummonTowerInstance tower)
        {
            // One-shot guard. Later calls keep the fixtures and room anchors from the first tower.
            if (initialized) return;
            initialized = true;
            rooms = tower.Rooms;
            stone = Material(new Color(0.16f, 0.14f, 0.18f));
            iron = Material(new Color(0.07f, 0.065f, 0.075f));
            glow = Material(new Color(0.75f, 0.12f, 0.025f), true);
            bodyMesh = BevelledBox();
            owned.Add(bodyMesh);
            flameMesh = Flame();
            owned.Add(flameMesh);
            edgeMesh = EdgeRing();
            owned.Add(edgeMesh);
            fixtureRoot = new GameObject("Tower Decorative Lighting").transform;
            fixtureRoot.SetParent(transform, false);

            // The baked tower has rounded geometry rather than separate
            // decorative sockets. Read the actual stair treads and place
            // torches from the lowest and highest upward-facing parts of each
            // step run.
            foreach (var stepMesh in tower.Root.GetComponentsInChildren<MeshFilter>(true).Where(m =>
                m.name == "Cube.006" || m.name == "Cube.007"))
            {
                // Vertices are local, so each triangle is transformed to world space before its
                // normal and heights are compared.
                var localVertices = stepMesh.sharedMesh.vertices;
                var triangles = stepMesh.sharedMesh.triangles;
                var upperTopVertices = new List<Vector3>();
                for (var tri = 0; tri < triangles.Length; tri += 3)
                {
                    var p0 = stepMesh.transform.TransformPoint(localVertices[triangles[tri]]);
                    var p1 = stepMesh.transform.TransformPoint(localVertices[triangles[tri + 1]]);
                    var p2 = stepMesh.transform.TransformPoint(localVertices[triangles[tri + 2]]);
                    // The world-space face normal. A normalized y above 0.2 keeps faces tilted
                    // less than about 78 degrees from straight up, which are the treads, and drops
                    // risers and undersides.
                    var normal = Vector3.Cross(p1 - p0, p2 - p0);
                    if (normal.normalized.y > 0.2f) upperTopVertices.AddRange(new[] { p0, p1, p2 });
                }
                var ordered = upperTopVertices.OrderBy(p => p.y).ToArray();
                // Any upward face adds three points, so this only skips step meshes with no upward
                // faces at all.
                if (ordered.Length < 2) continue;
                // Points within 1 cm of the lowest and highest tread heights form the bottom and
                // top tread. Their averaged centroids mark where the run starts and ends.
                var lower = ordered.Where(p => p.y <= ordered[0].y + 0.01f).ToArray();
                var upper = ordered.Where(p => p.y >= ordered[ordered.Length - 1].y - 0.01f).ToArray();
                var lowerCentroid = new Vector3(lower.Average(p => p.x), lower.Average(p => p.y), lower.Average(p => p.z));
                var upperCentroid = new Vector3(upper.Average(p => p.x), upper.Average(p => p.y), upper.Average(p => p.z));
                // The policy spreads rail positions between the two centroids. The 2 cm lift sets
                // each base just above the tread.
                foreach (var position in OtherMuckTowerLightingPolicy.StairRailPositions(lowerCentroid, upperCentroid))
                    Fixture("Stair Torch", position + Vector3.up * 0.02f, false, Quaternion.identity);
            }
            var ramp = tower.Root.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(m => m.name == "Continuous spiral ramp - three turns");
            if (ramp != null)
            {
                // World-space vertices, so heights and distances match the tower root's world
                // position.
                var vertices = ramp.sharedMesh.vertices.Select(v => ramp.transform.TransformPoint(v)).ToArray();
                var rampBounds = OtherMuckTowerGeometry.WorldBounds(ramp.transform);
                var center = tower.Root.position;
                foreach (float fraction in OtherMuckTowerLightingPolicy.RampFractions())
                {
                    // Each fraction maps into the ramp's world height range. For example, a range
                    // of 0 to 30 at fraction 0.5 gives y = 15.
                    float y = Mathf.Lerp(rampBounds.min.y, rampBounds.max.y, fraction);
                    // Vertices within 5 cm of the closest height band are candidates. The one
                    // farthest from the tower's vertical axis is the ramp's outer edge.
                    float nearest = vertices.Min(v => Mathf.Abs(v.y - y));
                    var point = vertices.Where(v => Mathf.Abs(v.y - y) <= nearest + 0.05f)
                        .OrderByDescending(v => new Vector2(v.x - center.x, v.z - center.z).sqrMagnitude)
                        .First();
                    var toCenter = new Vector3(center.x - point.x, 0f, center.z - point.z);
                    var normal = toCenter.normalized;
                    // The contact steps 0.65 inward from the outer edge onto the ramp. It is then
                    // snapped onto the collider by a downward ray from 8 units above, reaching 20
                    // units. Without a collider or a hit, the unsnapped point is kept.
                    var contact = point + normal * 0.65f;
                    var rampCollider = ramp.GetComponent<Collider>();
                    if (rampCollider != null &&
                        rampCollider.Raycast(new Ray(contact + Vector3.up * 8f, Vector3.down), out var collisionHit, 20f))
                        contact = collisionHit.point;
                    Fixture("Ramp Torch", contact, false, Quaternion.identity);
                }
            }

            // Gate tunnels are outside the ramp footprint. Collision is the
            // sculpted Tunnel shell itself, not its enclosing trigger volume.
            var tunnelColliders = tower.Root.GetComponentsInChildren<MeshFilter>(true)
                .Where(m => m.name == "Tunnel - inner solid wall" || m.name == "Tunnel - outer solid wall")
                .Select(m => m.GetComponent<Collider>()).Where(c => c != null).ToArray();
            // Tunnel torches are placed only when both wall solids have colliders.
            if (tunnelColliders.Length == 2)
            {
                var leftSocket = tower.LeftHinge.GetComponent<Collider>().bounds;
                var rightSocket = tower.RightHinge.GetComponent<Collider>().bounds;
                // The gate center is midway between the hinge sockets and 2.5 units above the
                // lower socket's bottom.
                var gateCenter = (leftSocket.center + rightSocket.center) * 0.5f;
                gateCenter.y = Mathf.Min(leftSocket.min.y, rightSocket.min.y) + 2.5f;
                // Horizontal unit axis running from the left hinge toward the right one.
                var axis = rightSocket.center - leftSocket.center;
                axis.y = 0f;
                axis.Normalize();
                // Cast into both tunnel wall solids and mount each torch on
                // the nearest wall hit.
                var rightNormal = Vector3.Cross(axis, Vector3.up).normalized;
                foreach (var wallCenter in OtherMuckTowerLightingPolicy.GateTorchPositions(gateCenter, rightNormal, axis, 1f))
                {
                    // sideSign says which side of the gate a position lies on along the axis, and
                    // Mathf.Sign gives 1 for zero. The ray starts one unit back toward the gate
                    // and casts outward along that side. The nearest hit across both wall
                    // colliders is kept.
                    float sideSign = Mathf.Sign(Vector3.Dot(wallCenter - gateCenter, axis));
                    var origin = wallCenter - axis * sideSign;
                    var hit = default(RaycastHit); bool found = false;
                    foreach (var collider in tunnelColliders)
                        if (collider.Raycast(new Ray(origin, axis * sideSign), out var candidate, 100f) &&
                            (!found || candidate.distance < hit.distance)) { found = true; hit = candidate; }
                    // The torch sits 0.22 off the wall along the surface normal and faces it, and
                    // the wall flag adds an iron backplate.
                    if (found) Fixture("Tunnel Torch", hit.point + hit.normal * 0.22f, true, Quaternion.LookRotation(hit.normal));
                    else Debug.LogWarning("[TheOtherMuck] Gate torch wall contact missing at " + wallCenter);
                }
            }

            // Two torches flank each room interior.
            foreach (var anchor in tower.Rooms)
                foreach (var side in new[] { -1, 1 })
                {
                    // Torches stand at 80% of the interior's half-width either side of center on
                    // x, on the interior floor, centered on z.
                    var p = new Vector3(anchor.Interior.center.x + side * anchor.Interior.extents.x * 0.8f,
                        anchor.Interior.min.y, anchor.Interior.center.z);
                    Fixture("Room Torch " + anchor.Room, p, false, Quaternion.identity);
                }
            // First attempt to use the real torch model. If no item is loaded yet, Update keeps
            // retrying.
            ResolveTorch();
        }

        Material Material(Color color, bool emissive = false)
        {
            // Emissive materials glow with 65% of their base color.
            var material = new Material(Shader.Find("Standard")) { color = color };
            if (emissive) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", color * 0.65f); }
            owned.Add(material); return material;
        }

        /// <summary>
        /// The position is applied in world space after parenting. Dividing by the parent's x lossy
        /// scale keeps world size close to the given scale for uniformly scaled parents. For
        /// example, a parent scale of 2 with a scale of (0.75, 6, 0.75) gives local (0.375, 3,
        /// 0.375). The 0.001 floor avoids dividing by zero.
        /// </summary>
        GameObject MeshObject(string name, Transform parent, Mesh mesh, Material material, Vector3 position, Vector3 scale)
        {
            var o = new GameObject(name); o.transform.SetParent(parent, false);
            o.transform.position = position;
            o.transform.localScale = scale / Mathf.Max(0.001f, parent.lossyScale.x);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = material;
            return o;
        }

        GameObject Fixture(string name, Vector3 position, bool wall, Quaternion facing)
        {
            var o = new GameObject(name); o.transform.SetParent(fixtureRoot, false); o.transform.position = position; o.transform.rotation = facing;
            // Cancels fixtureRoot's scale, so child sizes below are in world units.
            o.transform.localScale = Vector3.one / Mathf.Max(0.001f, fixtureRoot.lossyScale.x);
            // The backplate sits 0.12 behind the fixture along its facing direction.
            if (wall) MeshObject("Iron Sconce Backplate", o.transform, bodyMesh, iron,
                position - facing * Vector3.forward * 0.12f, new Vector3(0.55f, 1.2f, 0.16f));
            // The unit box is centered, so a height of 6 centered 3 up spans the base to 6 units.
            // The flame mesh spans -0.5 to 1, and at scale 2 and 6.75 up it covers about 5.75 to
            // 8.75.
            MeshObject("Torch Visual", o.transform, bodyMesh, iron, position + Vector3.up * 3f, new Vector3(0.75f, 6f, 0.75f));
            var flame = MeshObject("Amber Flame", o.transform, flameMesh, glow, position + Vector3.up * 6.75f, Vector3.one * 2f);
            var light = flame.AddComponent<Light>(); light.type = LightType.Point; light.color = new Color(1f, 0.55f, 0.22f);
            light.range = 36f; light.intensity = 6.5f; light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            lights.Add(light);
            torchResolved = false;
            return o;
        }

        void ResolveTorch()
        {
            if (torchResolved || fixtureRoot == null) return;
            // Searches every loaded InventoryItem, inactive assets included. It prefers "Dark
            // Torch" over "Torch" and accepts only items with a mesh or a prefab holding a
            // MeshFilter.
            var item = Resources.FindObjectsOfTypeAll<InventoryItem>()
                .Where(i => i != null && (i.name == "Dark Torch" || i.name == "Torch"))
                .OrderBy(i => i.name == "Dark Torch" ? 0 : 1)
                .FirstOrDefault(i => i.mesh != null || (i.prefab != null && i.prefab.GetComponentInChildren<MeshFilter>() != null));
            // Returns without setting torchResolved, so Update tries again later.
            if (item == null) return;
            torchMesh = item.mesh != null ? item.mesh : item.prefab.GetComponentInChildren<MeshFilter>().sharedMesh;
            torchMaterial = item.material;
            if (torchMaterial == null && item.prefab != null) torchMaterial = item.prefab.GetComponentInChildren<Renderer>()?.sharedMaterial;
            if (torchMesh == null || torchMaterial == null) return;
            // Visuals already showing the torch mesh are skipped, so repeated passes only convert
            // fixtures added since the last one.
            foreach (var mf in fixtureRoot.GetComponentsInChildren<MeshFilter>().Where(m => m.name == "Torch Visual" && m.sharedMesh != torchMesh))
            {
                var bounds = torchMesh.bounds;
                // Align the mesh's longest axis with the visual's vertical run
                // and scale it to the same height.
                Vector3 handleAxis = bounds.size.x > bounds.size.y && bounds.size.x > bounds.size.z ? Vector3.right :
                                     bounds.size.y > bounds.size.z ? Vector3.up : Vector3.forward;
                float scale = 6f / Mathf.Max(0.001f, bounds.size[bounds.size.x > bounds.size.y && bounds.size.x > bounds.size.z ? 0 : (bounds.size.y > bounds.size.z ? 1 : 2)]);
                mf.sharedMesh = torchMesh;
                mf.GetComponent<Renderer>().sharedMaterial = torchMaterial;
                mf.transform.localRotation = Quaternion.FromToRotation(handleAxis, Vector3.up);
                mf.transform.localScale = Vector3.one * scale;
                // Offsetting by the rotated, scaled bounds center puts the mesh's middle at 3
                // units up, where the placeholder box was centered.
                mf.transform.localPosition = Vector3.up * 3f - mf.transform.localRotation * (bounds.center * scale);
                var pickupFlame = item.prefab != null
                    ? item.prefab.GetComponentInChildren<ParticleSystem>(true)
                    : null;
                if (pickupFlame != null)
                {
                    var flameObject = UnityEngine.Object.Instantiate(
                        pickupFlame.gameObject, mf.transform.parent);
                    flameObject.name = "Decorative Dark Torch Flame";
                    flameObject.transform.localPosition = Vector3.up * 6.3f;
                    flameObject.transform.localRotation = Quaternion.identity;
                    flameObject.transform.localScale = Vector3.one * 2.25f;
                    // Copied colliders are disabled so the decorative flames take no part in
                    // physics.
                    foreach (var collider in flameObject.GetComponentsInChildren<Collider>(true))
                        collider.enabled = false;
                    // The fixture already has its own light; the copied flame
                    // must not add another one per torch.
                    foreach (var flameLight in flameObject.GetComponentsInChildren<Light>(true))
                        flameLight.enabled = false;
                    // Copied scripts have pending invokes cancelled and are disabled, so only the
                    // particle visuals run.
                    foreach (var script in flameObject.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        script.CancelInvoke();
                        script.enabled = false;
                    }
                    // Activated in case the prefab's particle object was inactive, before its
                    // particle systems are started.
                    flameObject.SetActive(true);
                    foreach (var particle in flameObject.GetComponentsInChildren<ParticleSystem>(true))
                        particle.Play();
                    // Hide the placeholder flame mesh now that a real flame is shown.
                    var visualFlame = mf.transform.parent.Find("Amber Flame");
                    // The placeholder flame mesh is hidden but keeps its light, which still
                    // flickers.
                    if (visualFlame != null) visualFlame.GetComponent<Renderer>().enabled = false;
                }
            }
            // Set even when no visuals needed converting, which stops the Update retries.
            torchResolved = true;
        }

        public void ReconcilePlinths(OtherMuckTowerRoomManifest manifest, Func<int, Bounds?> chestBounds = null)
        {
            // Does nothing before Initialize. A new manifest generation destroys the old platforms
            // so they are rebuilt.
            if (!initialized || manifest == null) return;
            if (generation != manifest.Generation) { ClearPlinths(); generation = manifest.Generation; }
            // Only rooms 0 and 1 are handled.
            for (int room = 0; room < 2; room++)
            {
                if (plinths.ContainsKey(room)) continue;
                Bounds? bounds = null;
                float chestY = 0f;
                bool complete = true;
                foreach (var chest in manifest.Chests.Where(c => c.Room == room))
                {
                    var sourceBounds = chestBounds == null ? null : chestBounds(chest.LogicalId);
                    // Every chest in the room needs non-empty bounds from the callback, or the
                    // room waits for a later call. Without a callback, a room with chests is never
                    // built. A room with no chests has no bounds and is skipped.
                    if (!sourceBounds.HasValue || sourceBounds.Value.size.sqrMagnitude < 0.001f) { complete = false; break; }
                    // The first chest's Y sets the platform top, and later chests only widen the
                    // merged bounds.
                    if (!bounds.HasValue) { bounds = sourceBounds.Value; chestY = chest.Y; }
                    else { var merged = bounds.Value; merged.Encapsulate(sourceBounds.Value); bounds = merged; }
                }
                if (!complete || !bounds.HasValue || rooms == null || rooms.Length <= room) continue;
                float floorY = rooms[room].FloorCenter.y;
                float height = chestY - floorY;
                // A chest at or below the room floor gets no platform.
                if (height <= 0f) continue;
                var size = OtherMuckTowerLightingPolicy.SharedPlatformSize(bounds.Value.size, height);
                // Vertically centered halfway between the room floor and the chest height, under
                // the merged chest footprint.
                var center = new Vector3(bounds.Value.center.x, floorY + height * 0.5f, bounds.Value.center.z);
                var o = MeshObject("Shared Glowing Chest Platform Room " + room, transform, bodyMesh, glow, center, size);
                // Uses the Ground layer when it exists, otherwise keeps the default layer.
                int ground = LayerMask.NameToLayer("Ground");
                if (ground >= 0) o.layer = ground;
                // The BoxCollider sizes itself to the unit mesh. A unit NavMeshObstacle box
                // likewise matches it through the object's scale, and carving cuts the platform
                // out of the navmesh.
                o.AddComponent<BoxCollider>();
                var navObstacle = o.AddComponent<UnityEngine.AI.NavMeshObstacle>();
                navObstacle.shape = UnityEngine.AI.NavMeshObstacleShape.Box;
                navObstacle.size = Vector3.one;
                navObstacle.carving = true;
                plinths.Add(room, o);
                // Corner torches share a group, so ClearPlinths removes them in one Destroy.
                // SetParent keeps their world positions.
                var corners = new GameObject("Platform Corner Torches Room " + room);
                corners.transform.SetParent(fixtureRoot, false);
                foreach (var position in OtherMuckTowerLightingPolicy.PlatformTorchPositions(center, size))
                    Fixture("Platform Corner Torch", position, false, Quaternion.identity)
                        .transform.SetParent(corners.transform, true);
                platformTorches.Add(room, corners);
                // The new fixtures cleared torchResolved, so this converts their bodies right away
                // when an item is available.
                ResolveTorch();
                Debug.Log("[TheOtherMuck] Shared rear chest platform: room=" + room + ", center=" + center + ", size=" + size);
            }
        }

        void Update()
        {
            // Destroyed lights are compared as null and removed first.
            lights.RemoveAll(light => light == null);
            for (int i = 0; i < lights.Count; i++)
                if (lights[i] != null) lights[i].intensity = 6.5f * (0.94f + 0.06f * Mathf.Sin(Time.time * 3.7f + i * 1.6f));
            if (!torchResolved && Time.unscaledTime >= nextResolve)
            {
                // Unscaled time keeps the two-second retry running even when the time scale is
                // zero.
                nextResolve = Time.unscaledTime + 2f;
                ResolveTorch();
            }
        }

        public void ClearPlinths()
        {
            // Destroy takes effect at the end of the frame, but the maps and generation reset
            // immediately, so the next ReconcilePlinths rebuilds every room.
            foreach (var plinth in plinths.Values) if (plinth != null) Destroy(plinth);
            foreach (var group in platformTorches.Values) if (group != null) Destroy(group);
            platformTorches.Clear();
            plinths.Clear();
            generation = -1;
        }

        /// <summary>
        /// An octagonal prism from a unit square with corners cut 0.1 in, from y -0.5 to 0.5. Its
        /// unit extents make a scale argument equal the world size. Shared vertices give smoothed
        /// normals.
        /// </summary>
        static Mesh BevelledBox()
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var cornerOffsets = new[]
            {
                new Vector2(-0.4f,-0.5f), new Vector2(0.4f,-0.5f), new Vector2(0.5f,-0.4f), new Vector2(0.5f,0.4f),
                new Vector2(0.4f,0.5f), new Vector2(-0.4f,0.5f), new Vector2(-0.5f,0.4f), new Vector2(-0.5f,-0.4f)
            };
            for (int y = 0; y < 2; y++)
                foreach (var offset in cornerOffsets)
                    vertices.Add(new Vector3(offset.x, y - 0.5f, offset.y));
            // Each side quad joins bottom vertex i and top vertex i + 8 to their neighbours,
            // wrapping 7 to 0.
            for (int i = 0; i < 8; i++)
            {
                int j = (i + 1) % 8;
                triangles.AddRange(new[] { i, i + 8, j, j, i + 8, j + 8 });
            }
            // Caps are fans from vertex 0 and vertex 8 with opposite winding, so the bottom and
            // top both face outward.
            for (int i = 1; i < 7; i++)
                triangles.AddRange(new[] { 0, i, i + 1, 8, 9 + i, 8 + i });
            var mesh = new Mesh { name = "Tower Bevelled Stone" };
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        static Mesh Flame()
        {
            var mesh = new Mesh { name = "Low Poly Amber Flame" };
            // A double pyramid with its apex 1 up, its tail 0.5 down and four points 0.35 out,
            // joined by eight triangles.
            mesh.vertices = new[] { Vector3.up, Vector3.down * 0.5f, Vector3.right * 0.35f, Vector3.forward * 0.35f, Vector3.left * 0.35f, Vector3.back * 0.35f };
            mesh.triangles = new[] { 0,3,2, 0,4,3, 0,5,4, 0,2,5, 1,2,3, 1,3,4, 1,4,5, 1,5,2 };
            mesh.RecalculateNormals(); return mesh;
        }

        static Mesh EdgeRing()
        {
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            for (int y = 0; y < 2; y++)
                for (int i = 0; i < 8; i++)
                {
                    // Two 8-vertex rings at y = 0 with radii 0.51 and 0.485, rotated 22.5 degrees.
                    // Together they form a thin flat band.
                    float angle = i * Mathf.PI / 4f + Mathf.PI / 8f; float radius = y == 0 ? 0.51f : 0.485f;
                    vertices.Add(new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius));
                }
            for (int i = 0; i < 8; i++) { int j = (i + 1) % 8; triangles.AddRange(new[] { i, i + 8, j, j, i + 8, j + 8 }); }
            var mesh = new Mesh { name = "Narrow Emissive Plinth Rim" };
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); return mesh;
        }

        /// <summary>
        /// Destroys only the generated assets. The fixture and platform GameObjects are children of
        /// this object and go with it.
        /// </summary>
        void OnDestroy() { foreach (var o in owned) if (o != null) Destroy(o); }
    }
}
