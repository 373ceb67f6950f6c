/*
 * Turns a shield model stored as an embedded GLB resource into a Unity mesh and a palette
 * material, and caches the result per resource name. Load reads the resource, ReadGlb checks the
 * binary header and splits the JSON and binary chunks, and BuildAsset merges every primitive of
 * the first mesh into one mesh. Vertex data is read from the binary chunk through accessor and
 * buffer-view offsets, and Z is mirrored into Unity's axes. Each material becomes one texel of a
 * palette texture that vertices sample through a fixed UV. A nonzero import yaw makes BuildAsset
 * load the Mithril Shield, which it recenters the mesh against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace MuckExpansionPack
{
    internal static class MuckPackShieldGlbLoader
    {
        /// <summary>
        /// Keyed by resource name with ordinal comparison. A failed load stores null here, so later
        /// calls return null from the cache instead of trying again.
        /// </summary>
        private static readonly Dictionary<string, MuckPackShieldVisualAsset> Cache =
            new Dictionary<string, MuckPackShieldVisualAsset>(StringComparer.Ordinal);
        private const uint GlbMagic = 0x46546C67, JsonChunk = 0x4E4F534A, BinaryChunk = 0x004E4942;

        public static MuckPackShieldVisualAsset Load(MuckPackShieldDefinition definition)
        {
            if (definition == null) return null;
            // A cached null from an earlier failure also returns here.
            if (Cache.TryGetValue(definition.ModelResourceName, out MuckPackShieldVisualAsset cached)) return cached;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(definition.ModelResourceName))
                {
                    if (stream == null) throw new InvalidDataException("Embedded resource was not found.");
                    MuckPackShieldVisualAsset asset = ReadGlb(stream, definition.ItemName);
                    Cache[definition.ModelResourceName] = asset;
                    return asset;
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[MuckExpansionPack] Could not load " + definition.ItemName + " GLB: " + exception.Message);
                Cache[definition.ModelResourceName] = null;
                return null;
            }
        }

        private static MuckPackShieldVisualAsset ReadGlb(Stream source, string itemName)
        {
            // The header is read in file order: magic word, version, total length, then the first
            // chunk's length and type.
            using (BinaryReader reader = new BinaryReader(source))
            {
                if (reader.ReadUInt32() != GlbMagic) throw new InvalidDataException("Invalid GLB magic.");
                if (reader.ReadUInt32() != 2) throw new InvalidDataException("Only glTF 2.0 is supported.");
                // The declared total length may not exceed the resource size. A shorter declared
                // length is accepted.
                if (reader.ReadUInt32() > source.Length) throw new InvalidDataException("GLB length exceeds resource length.");
                uint jsonLength = reader.ReadUInt32();
                if (reader.ReadUInt32() != JsonChunk) throw new InvalidDataException("GLB JSON chunk is missing.");
                // The checked cast throws when a chunk length does not fit in an int, rather than
                // wrapping to a negative count.
                byte[] jsonBytes = reader.ReadBytes(checked((int)jsonLength));
                GltfRoot root;
                // Simple dictionary format lets a JSON object such as a primitive's attributes map
                // directly onto Dictionary<string, int>.
                DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(GltfRoot), settings);
                using (MemoryStream json = new MemoryStream(jsonBytes)) root = serializer.ReadObject(json) as GltfRoot;
                if (root == null || root.Meshes == null || root.Meshes.Length == 0) throw new InvalidDataException("GLB has no mesh.");
                // The binary chunk is expected to follow the JSON chunk directly. The mesh check
                // above runs before it is read.
                uint binaryLength = reader.ReadUInt32();
                if (reader.ReadUInt32() != BinaryChunk) throw new InvalidDataException("GLB binary chunk is missing.");
                byte[] data = reader.ReadBytes(checked((int)binaryLength));
                return BuildAsset(root, data, itemName);
            }
        }

        private static MuckPackShieldVisualAsset BuildAsset(GltfRoot root, byte[] binary, string itemName)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> triangles = new List<int>();
            // Only the first node's transform is applied, and only the first mesh is read.
            GltfNode node = root.Nodes != null && root.Nodes.Length > 0 ? root.Nodes[0] : null;
            // The import yaw is applied after the node transform, so the model is rotated about
            // the Y axis in its already-placed space.
            Matrix4x4 transform = Matrix4x4.Rotate(Quaternion.Euler(0, MuckPackShieldMeshPolicy.GetImportYawDegrees(itemName), 0)) * GetNodeTransform(node);
            // Normals use the inverse transpose so they stay perpendicular to surfaces when the
            // node has non-uniform scale.
            Matrix4x4 normalTransform = transform.inverse.transpose;
            // At least 1, so paletteU never divides by zero when the file has no materials.
            int materialCount = Math.Max(1, root.Materials != null ? root.Materials.Length : 0);
            foreach (GltfPrimitive primitive in root.Meshes[0].Primitives ?? new GltfPrimitive[0])
            {
                int position;
                if (primitive.Attributes == null || !primitive.Attributes.TryGetValue("POSITION", out position)) continue;
                // Where this primitive's vertices start in the combined lists. It is passed with
                // each triangle because the indices from the file count from zero within the
                // primitive.
                int offset = vertices.Count;
                Vector3[] source = ReadVector3(root, binary, position, false);
                Vector3[] sourceNormals; int normal;
                // Without a NORMAL attribute the array holds zero vectors, which stay zero after
                // normalizing.
                sourceNormals = primitive.Attributes.TryGetValue("NORMAL", out normal) ? ReadVector3(root, binary, normal, true) : new Vector3[source.Length];
                // Centre of this material's texel in the palette row. With 3 materials, material 1
                // gives (1 + 0.5) / 3 = 0.5, and out-of-range indices are clamped to the first or
                // last texel.
                float paletteU = (Mathf.Clamp(primitive.Material, 0, materialCount - 1) + .5f) / materialCount;
                for (int i = 0; i < source.Length; i++)
                {
                    vertices.Add(transform.MultiplyPoint3x4(source[i]));
                    normals.Add(normalTransform.MultiplyVector(sourceNormals[i]).normalized);
                    uv.Add(new Vector2(paletteU, .5f));
                }
                int[] indices = ReadIndices(root, binary, primitive.Indices);
                // Trailing indices that do not fill a whole triangle are ignored.
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    // The second and third indices are swapped because negating Z mirrors the
                    // geometry, which reverses the facing of every triangle.
                    int[] winding = { indices[i], indices[i + 2], indices[i + 1] };
                    triangles.AddRange(MuckPackShieldMeshPolicy.MakeDoubleSidedTriangles(winding, offset));
                }
            }
            if (vertices.Count == 0 || triangles.Count == 0) throw new InvalidDataException("GLB mesh contains no triangles.");
            Mesh mesh = new Mesh { name = itemName + " Mesh" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0, true);
            mesh.RecalculateBounds();
            if (MuckPackShieldMeshPolicy.GetImportYawDegrees(itemName) != 0f)
            {
                // The reference mesh comes through Load, so it is read from the cache when it was
                // built earlier.
                MuckPackShieldVisualAsset reference = Load(MuckPackShieldDefinitions.Get("Mithril Shield"));
                if (reference == null || reference.Mesh == null) throw new InvalidDataException("Mithril shield grip reference could not be loaded.");
                // Shifts the rotated mesh so its bounding-box centre matches the reference mesh's,
                // which keeps the shield in the same place relative to the hand.
                Vector3 offset = reference.Mesh.bounds.center - mesh.bounds.center;
                for (int index = 0; index < vertices.Count; index++) vertices[index] += offset;
                mesh.SetVertices(vertices);
                mesh.RecalculateBounds();
            }
            Material material = CreatePaletteMaterial(root.Materials, itemName);
            return new MuckPackShieldVisualAsset { Mesh = mesh, Material = material };
        }

        private static Vector3[] ReadVector3(GltfRoot root, byte[] data, int accessorIndex, bool normal)
        {
            GltfAccessor accessor = root.Accessors[accessorIndex];
            // Only float three-component accessors are accepted for positions and normals.
            if (accessor.ComponentType != 5126 || accessor.Type != "VEC3") throw new InvalidDataException("Expected float VEC3 accessor.");
            GltfBufferView view = root.BufferViews[accessor.BufferView];
            // A stride of 0 means tightly packed, which is 12 bytes for three floats.
            int stride = view.ByteStride > 0 ? view.ByteStride : 12;
            int offset = view.ByteOffset + accessor.ByteOffset;
            Vector3[] output = new Vector3[accessor.Count];
            for (int index = 0; index < output.Length; index++)
            {
                // Example: view offset 0, accessor offset 24 and stride 12 put element 2 at byte
                // 48.
                int valueOffset = offset + index * stride;
                // Z is negated to move from glTF's right-handed axes to Unity's left-handed ones.
                output[index] = new Vector3(BitConverter.ToSingle(data, valueOffset), BitConverter.ToSingle(data, valueOffset + 4), -BitConverter.ToSingle(data, valueOffset + 8));
                if (normal) output[index].Normalize();
            }
            return output;
        }

        private static int[] ReadIndices(GltfRoot root, byte[] data, int accessorIndex)
        {
            GltfAccessor accessor = root.Accessors[accessorIndex];
            GltfBufferView view = root.BufferViews[accessor.BufferView];
            // Component type 5125 is read as 4-byte values and 5123 as 2-byte values. Every other
            // type is read as single bytes.
            int width = accessor.ComponentType == 5125 ? 4 : (accessor.ComponentType == 5123 ? 2 : 1);
            int stride = view.ByteStride > 0 ? view.ByteStride : width;
            int offset = view.ByteOffset + accessor.ByteOffset;
            int[] output = new int[accessor.Count];
            for (int index = 0; index < output.Length; index++)
            {
                int valueOffset = offset + index * stride;
                // The checked cast throws on 32-bit indices above int.MaxValue.
                output[index] = accessor.ComponentType == 5125 ? checked((int)BitConverter.ToUInt32(data, valueOffset)) : (accessor.ComponentType == 5123 ? BitConverter.ToUInt16(data, valueOffset) : data[valueOffset]);
            }
            return output;
        }

        private static Matrix4x4 GetNodeTransform(GltfNode node)
        {
            if (node == null) return Matrix4x4.identity;
            // Translation and rotation are mirrored to match the Z negation used for vertices.
            // Negating the quaternion's X and Y components mirrors the rotation across the XY
            // plane, and scale needs no change.
            Vector3 position = node.Translation != null && node.Translation.Length >= 3
                ? new Vector3(node.Translation[0], node.Translation[1], -node.Translation[2])
                : Vector3.zero;
            Vector3 scale = node.Scale != null && node.Scale.Length >= 3 ? new Vector3(node.Scale[0], node.Scale[1], node.Scale[2]) : Vector3.one;
            Quaternion rotation = node.Rotation != null && node.Rotation.Length >= 4
                ? new Quaternion(-node.Rotation[0], -node.Rotation[1], node.Rotation[2], node.Rotation[3])
                : Quaternion.identity;
            return Matrix4x4.TRS(position, rotation, scale);
        }

        private static Material CreatePaletteMaterial(GltfMaterial[] materials, string itemName)
        {
            // One texel per material, with at least one so an asset without materials still gets a
            // gray texel.
            int size = Math.Max(1, materials != null ? materials.Length : 0);
            Texture2D palette = new Texture2D(size, 1, TextureFormat.RGBA32, false, true) { name = itemName + " Palette" };
            // Point filtering and clamping keep each texel-centre UV from blending with
            // neighbouring colours.
            palette.filterMode = FilterMode.Point;
            palette.wrapMode = TextureWrapMode.Clamp;
            float metallic = 0f, roughness = 0f;
            for (int index = 0; index < size; index++)
            {
                // A missing material or missing PBR block gives a gray texel, metallic 0 and
                // roughness 0.5.
                GltfPbr pbr = materials != null && index < materials.Length ? materials[index] != null ? materials[index].Pbr : null : null;
                float[] color = pbr != null ? pbr.BaseColorFactor : null;
                palette.SetPixel(index, 0, color != null && color.Length >= 4 ? new Color(color[0], color[1], color[2], color[3]) : Color.gray);
                // The sums are averaged below because a single material must represent every
                // palette entry.
                metallic += pbr != null ? pbr.MetallicFactor : 0f; roughness += pbr != null ? pbr.RoughnessFactor : .5f;
            }
            // The second argument frees the CPU-side copy, so SetPixel can't be used on this
            // texture afterwards.
            palette.Apply(false, true);
            Material material = new Material(Shader.Find("Standard")) { name = itemName + " Material" };
            // White leaves the palette colours untinted.
            material.color = Color.white;
            material.mainTexture = palette;
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic / size);
            // Standard's glossiness is the opposite of roughness. An average roughness of 0.3
            // gives glossiness 0.7.
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 1f - Mathf.Clamp01(roughness / size));
            // Culling is turned off only where the shader exposes _Cull.
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", 0);
            return material;
        }

        /// <summary>
        /// Only the glTF fields this loader reads are declared, and unknown JSON members are
        /// ignored.
        /// </summary>
        [DataContract] private sealed class GltfRoot
        {
            [DataMember(Name = "nodes")] public GltfNode[] Nodes;
            [DataMember(Name = "materials")] public GltfMaterial[] Materials;
            [DataMember(Name = "meshes")] public GltfMesh[] Meshes;
            [DataMember(Name = "accessors")] public GltfAccessor[] Accessors;
            [DataMember(Name = "bufferViews")] public GltfBufferView[] BufferViews;
        }

        [DataContract] private sealed class GltfNode
        {
            [DataMember(Name = "translation")] public float[] Translation;
            [DataMember(Name = "rotation")] public float[] Rotation;
            [DataMember(Name = "scale")] public float[] Scale;
        }

        [DataContract] private sealed class GltfMaterial
        {
            [DataMember(Name = "pbrMetallicRoughness")] public GltfPbr Pbr;
        }

        [DataContract] private sealed class GltfPbr
        {
            [DataMember(Name = "baseColorFactor")] public float[] BaseColorFactor;
            [DataMember(Name = "metallicFactor")] public float MetallicFactor;
            [DataMember(Name = "roughnessFactor")] public float RoughnessFactor = .5f;
            /// <summary>
            /// DataContractJsonSerializer does not run field initializers, so this callback
            /// supplies the 0.5 default when roughnessFactor is absent. MetallicFactor has no
            /// callback and stays 0 when absent.
            /// </summary>
            [OnDeserializing] private void SetDefaults(StreamingContext context) { RoughnessFactor = .5f; }
        }

        [DataContract] private sealed class GltfMesh { [DataMember(Name = "primitives")] public GltfPrimitive[] Primitives; }

        [DataContract] private sealed class GltfPrimitive
        {
            /// <summary>
            /// Maps attribute names such as POSITION and NORMAL to accessor indices.
            /// </summary>
            [DataMember(Name = "attributes")] public Dictionary<string, int> Attributes;
            /// <summary>
            /// Indices and Material are 0 when the JSON omits them.
            /// </summary>
            [DataMember(Name = "indices")] public int Indices;
            [DataMember(Name = "material")] public int Material;
        }

        [DataContract] private sealed class GltfAccessor
        {
            [DataMember(Name = "bufferView")] public int BufferView;
            [DataMember(Name = "byteOffset")] public int ByteOffset;
            [DataMember(Name = "componentType")] public int ComponentType;
            [DataMember(Name = "count")] public int Count;
            [DataMember(Name = "type")] public string Type;
        }

        [DataContract] private sealed class GltfBufferView
        {
            [DataMember(Name = "byteOffset")] public int ByteOffset;
            /// <summary>
            /// 0 when absent, which makes both readers fall back to tightly packed elements.
            /// </summary>
            [DataMember(Name = "byteStride")] public int ByteStride;
        }
    }
}
