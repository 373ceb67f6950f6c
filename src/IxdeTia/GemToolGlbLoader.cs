/*
 * Turns GLB models embedded in the assembly into Unity meshes and materials, and adds gem tools
 * built from them to the game's item list and anvil crafting tabs. GemToolGlbLoader checks the
 * binary container and deserializes its JSON scene description. It then walks the node tree from
 * its roots and flattens every triangle primitive into one mesh, coloured through
 * one-texel-per-material textures that each vertex picks by UV. Results are cached per resource.
 * GemToolItemRegistrar's Harmony postfixes clone base items into the new tools after item
 * initialization, then insert the registered tools into a matching anvil tab once the crafting UI
 * wakes; the crafting patch does nothing until registration has filled RegisteredItems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxdeTia
{
    internal static class GemToolGlbLoader
    {
        public const string RedSwordResourceName = "IxdeTia.Assets.charizards.glb";
        /// <summary>
        /// Compared in Read against the container header and the type fields of the two chunks.
        /// </summary>
        private const uint Magic = 0x46546C67;
        private const uint JsonChunk = 0x4E4F534A;
        private const uint BinaryChunk = 0x004E4942;
        /// <summary>
        /// Keyed by manifest resource name. A null value marks a resource whose load failed or is
        /// still in progress, and such a resource is not read again.
        /// </summary>
        private static readonly Dictionary<string, GemToolVisualAsset> Cache = new Dictionary<string, GemToolVisualAsset>();

        public static GemToolVisualAsset LoadRedSword() { return LoadTool(GemToolDefinitions.RedSword); }

        /// <summary>
        /// Maps the three known definitions to resource names and returns null for any other, so
        /// the caller falls back to generated visuals.
        /// </summary>
        public static GemToolVisualAsset LoadTool(GemToolDefinition definition)
        {
            string resourceName =
                definition == GemToolDefinitions.RedSword ? RedSwordResourceName
                : definition == GemToolDefinitions.GreenPickaxe ? "IxdeTia.Assets.pickaxe.glb"
                : definition == GemToolDefinitions.PinkAxe ? "IxdeTia.Assets.axe.glb"
                : null;
            if (resourceName == null) return null;
            GemToolVisualAsset cached;
            if (Cache.TryGetValue(resourceName, out cached)) return cached;
            // The null entry is stored before reading. If loading throws, later calls find it in
            // the cache and return null at once instead of reading and warning again.
            Cache[resourceName] = null;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // A missing resource is raised as an exception so it takes the same
                    // warning-and-null path as a malformed file.
                    if (stream == null) throw new InvalidDataException("Embedded tool GLB was not found: " + resourceName);
                    cached = Read(stream, definition);
                    Cache[resourceName] = cached;
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[GemWeapons] Could not load " + definition.ItemName + " GLB; using generated fallback: " + exception.Message);
            }
            return cached;
        }

        /// <summary>
        /// Reads the stream strictly in sequence: a three-field header, then the JSON chunk's
        /// length, type and bytes, then the binary chunk's length, type and bytes. Any mismatch
        /// throws InvalidDataException, which LoadTool catches.
        /// </summary>
        private static GemToolVisualAsset Read(Stream source, GemToolDefinition definition)
        {
            using (BinaryReader reader = new BinaryReader(source))
            {
                // Only version 2 is accepted. The || short-circuits, so the version is not read
                // when the magic already fails.
                if (reader.ReadUInt32() != Magic || reader.ReadUInt32() != 2U) throw new InvalidDataException("Invalid GLB header.");
                // The declared total length is only checked against the stream size; it does not
                // bound the reads below.
                uint length = reader.ReadUInt32(); if (length > source.Length) throw new InvalidDataException("Invalid GLB length.");
                uint jsonLength = reader.ReadUInt32(); if (reader.ReadUInt32() != JsonChunk) throw new InvalidDataException("Missing JSON chunk.");
                Root root;
                // The simple dictionary format lets the JSON object under "attributes" deserialize
                // straight into Primitive.Attributes as name-to-accessor pairs.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Root), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                using (MemoryStream jsonStream = new MemoryStream(reader.ReadBytes((int)jsonLength))) root = serializer.ReadObject(jsonStream) as Root;
                uint binaryLength = reader.ReadUInt32(); if (reader.ReadUInt32() != BinaryChunk) throw new InvalidDataException("Missing binary chunk.");
                // The binary chunk becomes one array, and accessor and view byte offsets index
                // into it directly.
                return Build(root, reader.ReadBytes((int)binaryLength), definition);
            }
        }

        /// <summary>
        /// Appends positions, normals, UVs and indices from every primitive of every node into
        /// shared lists. It then rescales non-sword tools and packs everything into one Mesh with a
        /// single submesh.
        /// </summary>
        private static GemToolVisualAsset Build(Root root, byte[] data, GemToolDefinition definition)
        {
            if (root == null || root.Nodes == null || root.Meshes == null) throw new InvalidDataException("Incomplete GLB scene.");
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // At least one slot, so the UV slot division in AddNode never divides by zero when the
            // file has no materials.
            int materialCount = Math.Max(1, root.Materials != null ? root.Materials.Length : 0);
            // A node listed in any other node's children is not a root. Only roots are walked
            // here; children are reached through AddNode's recursion. Example: node 0 with
            // children [1, 2] leaves node 0 as the only root, and nodes 1 and 2 inherit its
            // matrix.
            bool[] childNode = new bool[root.Nodes.Length];
            foreach (Node node in root.Nodes)
                if (node.Children != null)
                    foreach (int child in node.Children) if (child >= 0 && child < childNode.Length) childNode[child] = true;
            bool redSword = definition == GemToolDefinitions.RedSword;
            // The sword is turned by the policy's Euler angles and scaled to 0.32. Other tools are
            // turned 90 degrees about x here and resized to a fixed length below.
            Matrix4x4 sceneTransform = redSword
                ? Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(GemToolGlbTransformPolicy.ModelEuler), Vector3.one * 0.32f)
                : Matrix4x4.Rotate(Quaternion.Euler(90, 0, 0));
            for (int i = 0; i < root.Nodes.Length; i++) if (!childNode[i]) AddNode(root, data, i, sceneTransform, materialCount, vertices, normals, uvs, triangles);
            // Also thrown when no primitive had a POSITION attribute.
            if (vertices.Count == 0 || triangles.Count == 0) throw new InvalidDataException("GLB contains no triangles.");
            if (!redSword)
            {
                // The z bounds are taken after sceneTransform, so they measure the tool's extent
                // in item space.
                float minimumZ = float.MaxValue, maximumZ = float.MinValue;
                foreach (Vector3 vertex in vertices) { minimumZ = Mathf.Min(minimumZ, vertex.z); maximumZ = Mathf.Max(maximumZ, vertex.z); }
                // Target extent along z: 2.0 for the pickaxe, 1.9 for the axe.
                float length = definition == GemToolDefinitions.GreenPickaxe ? 2.0f : 1.9f;
                for (int index = 0; index < vertices.Count; index++) vertices[index] = GemToolGlbTransformPolicy.NormalizeImportedToolVertex(vertices[index], minimumZ, maximumZ, length);
            }
            // 16-bit indices cannot address more than 65536 vertices, so larger meshes switch to
            // 32-bit indices.
            Mesh mesh = new Mesh { name = definition.MeshName, indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            // Normals come from the file and are not recalculated. The lists stay index-aligned
            // because AddNode adds exactly one normal and one UV per vertex.
            mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0, true); mesh.RecalculateBounds();
            // One material serves the whole mesh; primitives with different materials are told
            // apart only by their UV slot.
            Material material = BuildMaterial(root.Materials);
            material.name = definition.MaterialName;
            return new GemToolVisualAsset { Mesh = mesh, Material = material };
        }

        /// <summary>
        /// Depth-first walk: appends this node's primitives transformed by the parent matrix times
        /// the node's own matrix, then recurses into each in-range child with the combined matrix.
        /// A node listed under several parents is emitted once per parent.
        /// </summary>
        private static void AddNode(Root root, byte[] data, int nodeIndex, Matrix4x4 parent, int materialCount, List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<int> triangles)
        {
            Node node = root.Nodes[nodeIndex];
            Matrix4x4 matrix = parent * NodeMatrix(node);
            // A node without a mesh, or with an out-of-range mesh index, only passes its transform
            // on to its children.
            if (node.Mesh.HasValue && node.Mesh.Value >= 0 && node.Mesh.Value < root.Meshes.Length)
                foreach (Primitive primitive in root.Meshes[node.Mesh.Value].Primitives ?? new Primitive[0])
                {
                    int positionAccessor;
                    // A primitive without positions is skipped entirely and adds neither vertices
                    // nor triangles.
                    if (primitive.Attributes == null || !primitive.Attributes.TryGetValue("POSITION", out positionAccessor)) continue;
                    // The file's indices are local to the primitive, so they are offset by the
                    // vertex count before it.
                    int firstVertex = vertices.Count;
                    Vector3[] positions = ReadV3(root, data, positionAccessor, false);
                    // Without a NORMAL attribute each vertex gets a zero normal, which stays zero
                    // after transforming.
                    Vector3[] sourceNormals = primitive.Attributes.TryGetValue("NORMAL", out int normalAccessor) ? ReadV3(root, data, normalAccessor, true) : new Vector3[positions.Length];
                    // UV x lands on the centre of this material's texel in BuildMaterial's strip
                    // textures. Example: with 4 materials and material 2, slot = (2 + 0.5) / 4 =
                    // 0.625. An absent material counts as 0, and out-of-range values are clamped.
                    float slot = (Mathf.Clamp(primitive.Material ?? 0, 0, materialCount - 1) + 0.5f) / materialCount;
                    // MultiplyVector applies rotation and scale without translation; normalizing
                    // afterwards removes any scale from the normal's length.
                    for (int i = 0; i < positions.Length; i++) { vertices.Add(matrix.MultiplyPoint3x4(positions[i])); normals.Add(matrix.MultiplyVector(sourceNormals[i]).normalized); uvs.Add(new Vector2(slot, 0.5f)); }
                    int[] indices = ReadIndices(root, data, primitive.Indices);
                    for (int i = 0; i + 2 < indices.Length; i += 3)
                    {
                        // Taking corners 0, 2, 1 reverses the file's winding to match the z
                        // mirroring in ReadV3 and NodeMatrix.
                        int a = firstVertex + indices[i], b = firstVertex + indices[i + 2], c = firstVertex + indices[i + 1];
                        // Each triangle is then added in both windings, so both faces are drawn
                        // and a primitive with n indices adds 2n. The loop bound drops one or two
                        // trailing indices that do not form a full triangle.
                        triangles.Add(a); triangles.Add(b); triangles.Add(c); triangles.Add(a); triangles.Add(c); triangles.Add(b);
                    }
                }
            if (node.Children != null) foreach (int child in node.Children) if (child >= 0 && child < root.Nodes.Length) AddNode(root, data, child, matrix, materialCount, vertices, normals, uvs, triangles);
        }

        /// <summary>
        /// Builds two one-pixel-high strip textures, base colour and emission, with one texel per
        /// material, and a material that samples them through the UV slot. Metallic and roughness
        /// are averaged across materials because the material takes one value of each.
        /// </summary>
        private static Material BuildMaterial(MaterialDef[] sources)
        {
            int length = Math.Max(1, sources != null ? sources.Length : 0);
            // Point filtering and clamping make each UV slot read exactly its own texel, without
            // blending with its neighbours.
            Texture2D baseMap = new Texture2D(length, 1, TextureFormat.RGBA32, false, true) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp }, emissionMap = new Texture2D(length, 1, TextureFormat.RGBA32, false, true) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            float metallic = 0, roughness = 0;
            for (int i = 0; i < length; i++)
            {
                MaterialDef source = sources != null && i < sources.Length ? sources[i] : null; Pbr pbr = source != null ? source.Pbr : null;
                // A material without a base colour factor shows grey; one without an emissive
                // factor gets black emission.
                baseMap.SetPixel(i, 0, ColorFrom(pbr != null ? pbr.BaseColor : null, Color.gray));
                emissionMap.SetPixel(i, 0, ColorFrom(source != null ? source.Emissive : null, Color.black));
                // A material without a pbr block counts as roughness 0.5, while a pbr block that
                // omits roughness counts as 1 through Pbr.SetDefaults. Example: roughness 1 and
                // 0.5 average to 0.75, giving glossiness 0.25.
                metallic += pbr != null ? pbr.Metallic : 0; roughness += pbr != null ? pbr.Roughness : 0.5f;
            }
            // Passing true uploads the texels and releases the CPU copy, so these textures can no
            // longer be written with SetPixel.
            baseMap.Apply(false, true); emissionMap.Apply(false, true);
            // A white colour leaves the base map unchanged. Build later replaces this name with
            // the definition's material name.
            Material material = new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse")) { name = "Charizard GLB Material", color = Color.white, mainTexture = baseMap };
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic / length);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 1f - Mathf.Clamp01(roughness / length));
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", emissionMap);
            material.EnableKeyword("_EMISSION");
            // The emission map's texels are multiplied by this colour, so each emissive factor is
            // raised 1.45 times.
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.white * 1.45f);
            // Culling is turned off wherever the shader exposes it; the mesh already carries both
            // windings.
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)CullMode.Off);
            return material;
        }

        /// <summary>
        /// Needs at least three components. A fourth, when present, becomes alpha; otherwise alpha
        /// is 1.
        /// </summary>
        private static Color ColorFrom(float[] values, Color fallback)
        { return values == null || values.Length < 3 ? fallback : new Color(values[0], values[1], values[2], values.Length >= 4 ? values[3] : 1); }
        /// <summary>
        /// Mirrors along z to match ReadV3: translation z is negated, as are the quaternion's x and
        /// y, which keeps node rotations consistent with the mirrored vertices. Missing fields fall
        /// back to zero translation, identity rotation and unit scale.
        /// </summary>
        private static Matrix4x4 NodeMatrix(Node n) { return Matrix4x4.TRS(n.Translation != null ? new Vector3(n.Translation[0], n.Translation[1], -n.Translation[2]) : Vector3.zero, n.Rotation != null ? new Quaternion(-n.Rotation[0], -n.Rotation[1], n.Rotation[2], n.Rotation[3]) : Quaternion.identity, n.Scale != null ? new Vector3(n.Scale[0], n.Scale[1], n.Scale[2]) : Vector3.one); }

        /// <summary>
        /// Reads float triples starting at view offset plus accessor offset, stepping by the view
        /// stride or by 12 bytes when none is given, and negates z. Example: view offset 100,
        /// accessor offset 24 and no stride put element 2 at byte 148. The component type is not
        /// consulted here.
        /// </summary>
        private static Vector3[] ReadV3(Root r, byte[] data, int index, bool normal) { Accessor a = r.Accessors[index]; View v = r.Views[a.View]; int stride = v.Stride > 0 ? v.Stride : 12, start = v.Offset + a.Offset; Vector3[] values = new Vector3[a.Count]; for (int i = 0; i < values.Length; i++) { int p = start + i * stride; values[i] = new Vector3(BitConverter.ToSingle(data, p), BitConverter.ToSingle(data, p + 4), -BitConverter.ToSingle(data, p + 8)); if (normal) values[i].Normalize(); } return values; }
        /// <summary>
        /// Component type 5125 is read as a 4-byte unsigned value, 5123 as 2-byte unsigned, and any
        /// other as a single byte. That width also serves as the stride when the view gives none.
        /// </summary>
        private static int[] ReadIndices(Root r, byte[] data, int index) { Accessor a = r.Accessors[index]; View v = r.Views[a.View]; int width = a.Component == 5125 ? 4 : a.Component == 5123 ? 2 : 1, stride = v.Stride > 0 ? v.Stride : width, start = v.Offset + a.Offset; int[] values = new int[a.Count]; for (int i = 0; i < values.Length; i++) { int p = start + i * stride; values[i] = (int)(a.Component == 5125 ? BitConverter.ToUInt32(data, p) : a.Component == 5123 ? BitConverter.ToUInt16(data, p) : data[p]); } return values; }

        [DataContract] private sealed class Root
        {
            [DataMember(Name = "nodes")] public Node[] Nodes; [DataMember(Name = "meshes")] public MeshDef[] Meshes;
            [DataMember(Name = "materials")] public MaterialDef[] Materials; [DataMember(Name = "accessors")] public Accessor[] Accessors; [DataMember(Name = "bufferViews")] public View[] Views;
        }
        [DataContract] private sealed class Node { [DataMember(Name = "mesh")] public int? Mesh; [DataMember(Name = "children")] public int[] Children; [DataMember(Name = "translation")] public float[] Translation; [DataMember(Name = "rotation")] public float[] Rotation; [DataMember(Name = "scale")] public float[] Scale; }
        [DataContract] private sealed class MeshDef { [DataMember(Name = "primitives")] public Primitive[] Primitives; }
        [DataContract] private sealed class Primitive { [DataMember(Name = "attributes")] public Dictionary<string, int> Attributes; [DataMember(Name = "indices")] public int Indices; [DataMember(Name = "material")] public int? Material; }
        [DataContract] private sealed class MaterialDef { [DataMember(Name = "pbrMetallicRoughness")] public Pbr Pbr; [DataMember(Name = "emissiveFactor")] public float[] Emissive; }
        /// <summary>
        /// DataContract deserialization does not run field initializers, so this callback restores
        /// the roughness default of 1 for materials that omit it.
        /// </summary>
        [DataContract] private sealed class Pbr { [DataMember(Name = "baseColorFactor")] public float[] BaseColor; [DataMember(Name = "metallicFactor")] public float Metallic; [DataMember(Name = "roughnessFactor")] public float Roughness = 1; [OnDeserializing] private void SetDefaults(StreamingContext context) { Roughness = 1; } }
        [DataContract] private sealed class Accessor { [DataMember(Name = "bufferView")] public int View; [DataMember(Name = "byteOffset")] public int Offset; [DataMember(Name = "componentType")] public int Component; [DataMember(Name = "count")] public int Count; }
        /// <summary>
        /// Offset and stride read as 0 when absent, which the readers treat as the start of the
        /// buffer and as tight packing.
        /// </summary>
        [DataContract] private sealed class View { [DataMember(Name = "byteOffset")] public int Offset; [DataMember(Name = "byteStride")] public int Stride; }
    }

    /// <summary>Small pure transform rules kept outside Unity's runtime object construction.</summary>
    public static class GemToolGlbTransformPolicy
    {
        /// <summary>
        /// A 180 degree turn about x, applied to the sword in Build.
        /// </summary>
        public static Vector3 ModelEuler { get { return new Vector3(180.0f, 0.0f, 0.0f); } }

        /// <summary>
        /// Negating y and z is the same 180 degree turn about x that ModelEuler describes, applied
        /// to a direction.
        /// </summary>
        public static Vector3 TransformSourceDirection(Vector3 direction)
        {
            return new Vector3(direction.x, -direction.y, -direction.z);
        }

        /// <summary>
        /// Centres z between the bounds and scales all three axes by one factor so the z extent
        /// equals length. Example: bounds −1 and 3 with length 2 give scale 0.5 and centre 1, so z
        /// 3 maps to 1 and z −1 maps to −1. Extents under 0.001 are treated as 0.001.
        /// </summary>
        public static Vector3 NormalizeImportedToolVertex(
            Vector3 localZVertex,
            float minimumZ,
            float maximumZ,
            float length)
        {
            float scale = length / Math.Max(0.001f, maximumZ - minimumZ);
            float itemZ = (localZVertex.z - (minimumZ + maximumZ) * 0.5f) * scale;
            return new Vector3(localZVertex.x * scale, localZVertex.y * scale, itemZ);
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class GemToolItemRegistrar
    {
        /// <summary>
        /// Maps definition item names, compared without case, to the item in use, whether it was
        /// created here or already existed.
        /// </summary>
        public static readonly Dictionary<string, InventoryItem> RegisteredItems = new Dictionary<string, InventoryItem>(StringComparer.OrdinalIgnoreCase);

        public static bool IsGemTool(InventoryItem item, GemToolDefinition definition)
        { return item != null && string.Equals(item.name, definition.ItemName, StringComparison.OrdinalIgnoreCase); }

        [HarmonyLib.HarmonyPatch(typeof(ItemManager), "InitAllItems")]
        [HarmonyLib.HarmonyPostfix]
        private static void RegisterGemTools()
        {
            ItemManager manager = ItemManager.Instance;
            // Returns early while items are not loaded, so no tool is cloned from an empty list.
            if (manager == null || manager.allItems == null || manager.allItems.Count == 0) return;
            foreach (GemToolDefinition definition in GemToolDefinitions.All) RegisterGemTool(definition);
        }

        [HarmonyLib.HarmonyPatch(typeof(CraftingUI), "Awake")]
        [HarmonyLib.HarmonyPostfix]
        private static void AddGemToolsToAnvilCrafting(CraftingUI __instance)
        {
            // Nothing can be added until RegisterGemTools has filled RegisteredItems.
            if (__instance == null || __instance.tabs == null || RegisteredItems.Count == 0) return;
            foreach (GemToolDefinition definition in GemToolDefinitions.All)
            {
                InventoryItem item;
                if (definition.Craftable && RegisteredItems.TryGetValue(definition.ItemName, out item) && item != null) AddToMatchingAnvilTab(__instance, item);
            }
        }

        /// <summary>
        /// Clones the definition's base item into a new InventoryItem, sets its recipe, station,
        /// stats and visuals, and appends it to both of the manager's item collections. If an item
        /// with that name already exists, it is reused instead, so a repeated InitAllItems adds no
        /// second copy.
        /// </summary>
        private static void RegisterGemTool(GemToolDefinition definition)
        {
            InventoryItem existing = FindItem(definition.ItemName);
            if (existing != null) { RegisteredItems[definition.ItemName] = existing; return; }

            InventoryItem baseItem = FindItem(definition.BaseItemName), anvil = FindItem(definition.StationName);
            InventoryItem.CraftRequirement[] requirements = BuildRequirements(definition);
            // BuildRequirements drops ingredients it cannot find, so a shorter array means at
            // least one is missing and the tool is not added.
            if (baseItem == null || anvil == null || requirements.Length != definition.RequiredItems.Count)
            {
                Debug.LogWarning("[GemWeapons] Could not add " + definition.ItemName + " because its base item, Anvil, or requirements were missing.");
                return;
            }

            ItemManager manager = ItemManager.Instance;
            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            item.Copy(baseItem, definition.CraftAmount);
            item.tier = definition.ResolveHarvestTier(item.tier);
            item.name = definition.ItemName;
            item.description = definition.Description;
            // One more than the largest existing key, so the id never collides with an existing
            // one. With no items, -1 + 1 gives 0; keys 3, 7 and 12 give 13.
            item.id = manager.allItems.Keys.DefaultIfEmpty(-1).Max() + 1;
            item.amount = 1; item.max = 1; item.stackable = false; item.craftable = definition.Craftable;
            item.unlockWithFirstRequirementOnly = false;
            item.requirements = requirements; item.craftAmount = definition.CraftAmount;
            item.stationRequirement = anvil; item.resourceDamage = definition.ResourceDamage;
            item.attackDamage = definition.AttackDamage; item.attackTypes = definition.AttackTypes;
            item.rotationOffset = baseItem.rotationOffset + definition.HeldRotationOffset;
            item.rarity = InventoryItem.ItemRarity.Ultra;
            GemToolVisualAsset visual = GemToolGlbLoader.LoadTool(definition);
            // Without a loaded GLB, the material and the mesh below are generated from the base
            // item's.
            item.material = visual != null ? visual.Material : GemToolAssets.CreateGemMaterial(baseItem.material, definition);
            item.sprite = GemToolAssets.CreateIconSprite(definition) ?? baseItem.sprite;
            item.mesh = visual != null ? visual.Mesh : GemToolAssets.CreateGemMesh(baseItem.mesh, definition); item.swingFx = true;
            manager.allItems.Add(item.id, item);
            // The array is rebuilt with the new item appended, because arrays cannot grow in
            // place.
            manager.allScriptableItems = manager.allScriptableItems.Concat(new[] { item }).ToArray();
            RegisteredItems[definition.ItemName] = item;
            Debug.Log("[GemWeapons] Added craftable gem tool: " + item.name + " (id " + item.id + ").");
        }

        /// <summary>
        /// Looks up each ingredient by name and keeps the definition's order. Each missing
        /// ingredient is logged and left out of the recipe.
        /// </summary>
        private static InventoryItem.CraftRequirement[] BuildRequirements(GemToolDefinition definition)
        {
            List<InventoryItem.CraftRequirement> recipe = new List<InventoryItem.CraftRequirement>();
            foreach (KeyValuePair<string, int> requirement in definition.RequiredItems)
            {
                InventoryItem ingredient = FindItem(requirement.Key);
                if (ingredient == null) Debug.LogWarning("[GemWeapons] Missing " + definition.ItemName + " requirement item: " + requirement.Key);
                else recipe.Add(new InventoryItem.CraftRequirement { item = ingredient, amount = requirement.Value });
            }
            return recipe.ToArray();
        }

        /// <summary>
        /// First tries the tab labelled "Weapons" for swords and spears, or "Tools" for everything
        /// else. If that tab is not found or already holds this id, it falls back to the first tab
        /// that has an Anvil item of the same type and lacks this id. When neither matches, the
        /// item is left out without a message.
        /// </summary>
        private static void AddToMatchingAnvilTab(CraftingUI craftingUi, InventoryItem item)
        {
            int tabIndex = FindTabIndexByName(craftingUi, item.type == InventoryItem.ItemType.Sword || item.type == InventoryItem.ItemType.Spear ? "Weapons" : "Tools");
            if (tabIndex >= 0 && AddItemToTab(craftingUi.tabs[tabIndex], item)) { Debug.Log("[GemWeapons] Added " + item.name + " to anvil crafting."); return; }
            foreach (CraftingUI.Tab tab in craftingUi.tabs)
                if (tab != null && tab.items != null && !tab.items.Any(existing => existing != null && existing.id == item.id) && LooksLikeMatchingAnvilTab(tab, item.type)) { tab.items = SortItems(tab.items.Concat(new[] { item })); Debug.Log("[GemWeapons] Added " + item.name + " to anvil crafting."); return; }
        }

        /// <summary>
        /// Returns false when the tab already holds an item with the same id, so repeated Awake
        /// calls add no duplicates.
        /// </summary>
        private static bool AddItemToTab(CraftingUI.Tab tab, InventoryItem item)
        { if (tab == null || tab.items == null || item == null || tab.items.Any(existing => existing != null && existing.id == item.id)) return false; tab.items = SortItems(tab.items.Concat(new[] { item })); return true; }

        /// <summary>
        /// Orders by grid key, then resource damage, attack damage and name; null entries are
        /// dropped from the tab.
        /// </summary>
        private static InventoryItem[] SortItems(IEnumerable<InventoryItem> items)
        { return items.Where(existing => existing != null).OrderBy(GetNonArmorGridSortKey).ThenBy(existing => existing.resourceDamage).ThenBy(existing => existing.attackDamage).ThenBy(existing => existing.name).ToArray(); }

        /// <summary>
        /// A pickaxe or axe whose name carries a known metal scores row * 7 + column, so pickaxes
        /// fill 0–6 and axes 7–13. Everything else sorts after them, grouped by type at 1000 + type
        /// * 100. Example: an axe named with "Iron" scores 1 * 7 + 1 = 8.
        /// </summary>
        private static int GetNonArmorGridSortKey(InventoryItem item)
        {
            if (item == null) return int.MaxValue;
            int row = GetToolRow(item.type);
            if (row >= 0) { int column = GetToolColumn(item.name); if (column >= 0) return row * 7 + column; }
            return 1000 + (int)item.type * 100;
        }

        private static int GetToolRow(InventoryItem.ItemType type)
        { return type == InventoryItem.ItemType.Pickaxe ? 0 : type == InventoryItem.ItemType.Axe ? 1 : -1; }

        /// <summary>
        /// The first matching substring in this order wins, ignoring case; two of the patterns
        /// share column 1.
        /// </summary>
        private static int GetToolColumn(string itemName)
        {
            return Contains(itemName, "Gold") ? 0 : (Contains(itemName, "Iron") || Contains(itemName, "Steel")) ? 1 :
                Contains(itemName, "Mithril") ? 2 : Contains(itemName, "Adamantite") ? 3 :
                Contains(itemName, "Obamium") ? 4 : Contains(itemName, "Rune") ? 5 : Contains(itemName, "Dragon") ? 6 : -1;
        }

        private static bool Contains(string value, string pattern)
        { return !string.IsNullOrEmpty(value) && value.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// Pairs tab i with the i-th child of tabParent and checks only as many as both have.
        /// </summary>
        private static int FindTabIndexByName(CraftingUI craftingUi, string tabName)
        {
            if (craftingUi == null || craftingUi.tabs == null || craftingUi.tabParent == null || string.IsNullOrEmpty(tabName)) return -1;
            int count = Math.Min(craftingUi.tabs.Length, craftingUi.tabParent.childCount);
            for (int i = 0; i < count; i++) if (string.Equals(ReadTabLabel(craftingUi.tabParent.GetChild(i)), tabName, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// Finds the text component by type name and reads its text property through reflection. It
        /// returns the first match among the transform and its descendants, inactive ones included.
        /// </summary>
        private static string ReadTabLabel(Transform tabTransform)
        {
            if (tabTransform == null) return null;
            Component[] components = tabTransform.GetComponentsInChildren<Component>(true);
            foreach (Component component in components)
                if (component != null && string.Equals(component.GetType().Name, "TextMeshProUGUI", StringComparison.Ordinal))
                { PropertyInfo textProperty = component.GetType().GetProperty("text"); if (textProperty != null) return textProperty.GetValue(component, null) as string; }
            return null;
        }
        /// <summary>
        /// Requires an item of the same type whose station is named Anvil, ignoring case.
        /// </summary>
        private static bool LooksLikeMatchingAnvilTab(CraftingUI.Tab tab, InventoryItem.ItemType type)
        { return tab.items.Any(item => item != null && item.type == type && item.stationRequirement != null && string.Equals(item.stationRequirement.name, "Anvil", StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Linear search by name, ignoring case, returning the first match in dictionary order, or
        /// null when the manager or its items are not ready.
        /// </summary>
        private static InventoryItem FindItem(string name)
        { return ItemManager.Instance == null || ItemManager.Instance.allItems == null ? null : ItemManager.Instance.allItems.Values.FirstOrDefault(item => item != null && string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase)); }
    }
}
