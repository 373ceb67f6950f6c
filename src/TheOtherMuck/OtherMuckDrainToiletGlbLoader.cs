/*
 * Builds a Unity GameObject hierarchy from a glTF 2.0 binary (GLB) embedded as a manifest
 * resource, and wraps the toilet model together with its lid transform. LoadAsset parses each
 * resource name at most once: ReadGlb reads the header, the JSON chunk and the binary chunk, and
 * BuildAsset turns them into materials, one merged Mesh per glTF mesh, and node records whose
 * transforms are mirrored on Z. The resulting SceneAsset is kept in static state, so every
 * instantiation shares the same Mesh and Material objects. TryInstantiateResource creates one
 * GameObject per node, links the node tree, attaches parentless nodes to the caller's parent and
 * picks a root. TryInstantiate then searches beneath that root for the lid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace TheOtherMuck
{
    internal static class OtherMuckDrainToiletGlbLoader
    {
        /// <summary>
        /// Parsed scenes keyed by resource name. Only successful loads are stored, so a name whose
        /// load failed has no entry here.
        /// </summary>
        private static readonly Dictionary<string, SceneAsset> CachedAssets
            = new Dictionary<string, SceneAsset>();
        /// <summary>
        /// Every name LoadAsset has tried, whether it succeeded or not. Together with CachedAssets
        /// this makes a failed load return null on later calls without reading the resource again.
        /// </summary>
        private static readonly HashSet<string> AttemptedResources
            = new HashSet<string>();

        /// <summary>
        /// The header and chunk-type words are compared exactly as BinaryReader returns them, as
        /// little-endian unsigned 32-bit values read straight from the stream.
        /// </summary>
        private const uint GlbMagic = 0x46546C67u;
        private const uint JsonChunk = 0x4E4F534Au;
        private const uint BinaryChunk = 0x004E4942u;

        /// <summary>
        /// Builds the model under parent and succeeds only when a transform named exactly
        /// LidNodeName exists under the chosen root or is the root itself. Inactive children are
        /// searched too, because of the true argument. On failure instance is null.
        /// </summary>
        public static bool TryInstantiate(Transform parent, out OtherMuckDrainToiletInstance instance)
        {
            instance = null;
            GameObject root;
            if (!TryInstantiateResource(
                    parent,
                    OtherMuckDrainToiletPolicy.ResourceName,
                    OtherMuckDrainToiletPolicy.RootNodeName,
                    out root))
            {
                return false;
            }

            Transform lid = null;
            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
            {
                if (string.Equals(
                        transform.name,
                        OtherMuckDrainToiletPolicy.LidNodeName,
                        StringComparison.Ordinal))
                {
                    lid = transform;
                    break;
                }
            }

            // Without a lid the hierarchy is not returned, so the chosen root and its children are
            // destroyed first. The cached Mesh and Material objects are not destroyed by this,
            // because they are only referenced as shared assets.
            if (lid == null)
            {
                UnityEngine.Object.Destroy(root);
                return false;
            }

            instance = new OtherMuckDrainToiletInstance
            {
                Root = root,
                Lid = lid
            };
            return true;
        }

        /// <summary>
        /// Instantiates a cached scene as fresh GameObjects. Returns false only when the asset
        /// failed to load or has no nodes. Otherwise rootObject is the first node named exactly
        /// preferredRootName, or node 0 when none matches. The work is split into passes because a
        /// child index can refer to a node that is created later in the array.
        /// </summary>
        internal static bool TryInstantiateResource(
            Transform parent,
            string resourceName,
            string preferredRootName,
            out GameObject rootObject)
        {
            rootObject = null;
            SceneAsset asset = LoadAsset(resourceName);
            if (asset == null || asset.Nodes == null || asset.Nodes.Length == 0)
            {
                return false;
            }

            // objects[i] corresponds to asset.Nodes[i], so glTF child indices can be used directly
            // as array indices. hasParent records which nodes another node has claimed.
            GameObject[] objects = new GameObject[asset.Nodes.Length];
            bool[] hasParent = new bool[asset.Nodes.Length];
            for (int i = 0; i < asset.Nodes.Length; i++)
            {
                NodeAsset node = asset.Nodes[i];
                // An unnamed node gets its index in its name, so node 3 becomes "Drain Toilet Node
                // 3".
                GameObject nodeObject = new GameObject(
                        string.IsNullOrEmpty(node.Name)
                                ? "Drain Toilet Node " + i
                                : node.Name);
                objects[i] = nodeObject;

                // A node with MeshIndex -1, or with an index past the mesh list, stays an empty
                // transform.
                if (node.MeshIndex >= 0 && node.MeshIndex < asset.Meshes.Length)
                {
                    MeshAsset meshAsset = asset.Meshes[node.MeshIndex];
                    // sharedMesh and sharedMaterials reference the cached objects, so every
                    // instance draws the same Mesh and Materials. Editing one of them changes all
                    // instances.
                    MeshFilter filter = nodeObject.AddComponent<MeshFilter>();
                    filter.sharedMesh = meshAsset.Mesh;
                    MeshRenderer renderer = nodeObject.AddComponent<MeshRenderer>();
                    // There is one material slot per submesh, in primitive order. An out-of-range
                    // index falls back to material 0. That material always exists because
                    // BuildMaterials creates at least one, and BuildMesh has already clamped the
                    // indices.
                    Material[] materials = new Material[meshAsset.MaterialIndices.Length];
                    for (int materialSlot = 0; materialSlot < materials.Length; materialSlot++)
                    {
                        int materialIndex = meshAsset.MaterialIndices[materialSlot];
                        materials[materialSlot] = materialIndex >= 0
                                && materialIndex < asset.Materials.Length
                                        ? asset.Materials[materialIndex]
                                        : asset.Materials[0];
                    }
                    renderer.sharedMaterials = materials;
                }
            }

            // Second pass: children are attached once all objects exist. Invalid child indices are
            // ignored. If two parents list the same node, the parent that comes later in array
            // order keeps it.
            for (int parentIndex = 0; parentIndex < asset.Nodes.Length; parentIndex++)
            {
                int[] children = asset.Nodes[parentIndex].Children;
                if (children == null)
                {
                    continue;
                }

                for (int childSlot = 0; childSlot < children.Length; childSlot++)
                {
                    int childIndex = children[childSlot];
                    if (childIndex < 0 || childIndex >= objects.Length)
                    {
                        continue;
                    }

                    // Passing false keeps the current local values instead of preserving the world
                    // pose.
                    objects[childIndex].transform.SetParent(objects[parentIndex].transform, false);
                    hasParent[childIndex] = true;
                }
            }

            // Third pass: each node that no other node claimed becomes a child of the caller's
            // parent, and every node gets its glTF local transform. Because the local values are
            // set after SetParent, they are relative to the final parent. A null parent leaves the
            // node at scene root.
            for (int i = 0; i < asset.Nodes.Length; i++)
            {
                if (!hasParent[i])
                {
                    objects[i].transform.SetParent(parent, false);
                }
                ApplyLocalTransform(objects[i].transform, asset.Nodes[i]);
            }

            // The match is ordinal and uses the source node name, not the generated GameObject
            // name.
            for (int i = 0; i < asset.Nodes.Length; i++)
            {
                if (string.Equals(
                        asset.Nodes[i].Name,
                        preferredRootName,
                        StringComparison.Ordinal))
                {
                    rootObject = objects[i];
                    break;
                }
            }
            // Node 0 is the fallback root, wherever it sits in the tree.
            if (rootObject == null)
            {
                rootObject = objects[0];
            }

            return true;
        }

        /// <summary>
        /// Loads and parses a manifest resource at most once per name. The name is marked as
        /// attempted before parsing starts. An exception anywhere in ReadGlb or BuildAsset is
        /// therefore logged once as a warning, and null is returned on that call and on every later
        /// one.
        /// </summary>
        private static SceneAsset LoadAsset(string resourceName)
        {
            if (AttemptedResources.Contains(resourceName))
            {
                SceneAsset existing;
                CachedAssets.TryGetValue(resourceName, out existing);
                return existing;
            }
            AttemptedResources.Add(resourceName);

            try
            {
                // The resource is looked up in the assembly that contains this class, so the name
                // must be the embedded resource's full manifest name.
                using (Stream source = Assembly.GetExecutingAssembly()
                                                .GetManifestResourceStream(resourceName))
                {
                    if (source == null)
                    {
                        throw new InvalidDataException(
                                "Embedded Drain Toilet GLB was not found.");
                    }

                    SceneAsset asset = ReadGlb(source);
                    CachedAssets[resourceName] = asset;
                    return asset;
                }
            }
            catch (Exception exception)
            {
                // Every failure ends here as one warning, including a missing resource, a bad
                // header, JSON errors, the checked casts and exceptions thrown while building
                // meshes, materials or textures.
                Debug.LogWarning(
                        "[TheOtherMuck] Could not load Drain Toilet GLB: "
                        + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the GLB layout in order: a 12-byte header (magic, version, total length), then the
        /// JSON chunk header and body, then the binary chunk header and body. The binary chunk is
        /// expected to follow the JSON body directly, so jsonLength must include any padding for
        /// the reader to land on the next chunk header.
        /// </summary>
        private static SceneAsset ReadGlb(Stream source)
        {
            // Disposing the reader also closes source.
            using (BinaryReader reader = new BinaryReader(source))
            {
                if (reader.ReadUInt32() != GlbMagic)
                {
                    throw new InvalidDataException("Invalid GLB magic.");
                }
                if (reader.ReadUInt32() != 2)
                {
                    throw new InvalidDataException("Only glTF 2.0 is supported.");
                }
                uint totalLength = reader.ReadUInt32();
                // A declared length larger than the stream is rejected. A shorter one is accepted
                // and is not used afterwards.
                if (totalLength > source.Length)
                {
                    throw new InvalidDataException(
                            "GLB length exceeds resource length.");
                }

                uint jsonLength = reader.ReadUInt32();
                if (reader.ReadUInt32() != JsonChunk)
                {
                    throw new InvalidDataException("GLB JSON chunk is missing.");
                }
                // checked throws OverflowException for lengths above int.MaxValue instead of
                // wrapping them to a negative count. ReadBytes returns fewer bytes, without
                // throwing, if the stream ends early.
                byte[] jsonBytes = reader.ReadBytes(checked((int)jsonLength));

                GltfRoot root;
                // UseSimpleDictionaryFormat lets a JSON object such as {"POSITION":0,"NORMAL":1}
                // under "attributes" map onto Dictionary<string, int>.
                DataContractJsonSerializer serializer
                        = new DataContractJsonSerializer(
                                typeof(GltfRoot),
                                new DataContractJsonSerializerSettings
                                {
                                    UseSimpleDictionaryFormat = true
                                });
                using (MemoryStream jsonStream = new MemoryStream(jsonBytes))
                {
                    root = serializer.ReadObject(jsonStream) as GltfRoot;
                }
                // Nodes and meshes are required. Materials, images and textures may be absent, and
                // the builders below substitute defaults or empty slots for them.
                if (root == null || root.Nodes == null || root.Meshes == null)
                {
                    throw new InvalidDataException("GLB scene data is incomplete.");
                }

                // Reads the chunk header that follows the JSON body.
                uint binaryLength = reader.ReadUInt32();
                if (reader.ReadUInt32() != BinaryChunk)
                {
                    throw new InvalidDataException("GLB binary chunk is missing.");
                }
                byte[] binaryBytes = reader.ReadBytes(checked((int)binaryLength));
                return BuildAsset(root, binaryBytes);
            }
        }

        /// <summary>
        /// Materials are built first because each mesh clamps its material indices to the material
        /// count. Node data is converted once here, so each instantiation only copies values.
        /// </summary>
        private static SceneAsset BuildAsset(GltfRoot root, byte[] binary)
        {
            Material[] materials = BuildMaterials(root, binary);
            MeshAsset[] meshes = new MeshAsset[root.Meshes.Length];
            for (int i = 0; i < meshes.Length; i++)
            {
                meshes[i] = BuildMesh(
                        root,
                        binary,
                        root.Meshes[i],
                        materials.Length,
                        i);
            }

            NodeAsset[] nodes = new NodeAsset[root.Nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                GltfNode source = root.Nodes[i];
                nodes[i] = new NodeAsset
                {
                    Name = source.Name,
                    MeshIndex = source.Mesh.HasValue ? source.Mesh.Value : -1,
                    Children = source.Children,
                    Translation = ReadTranslation(source.Translation),
                    Rotation = ReadRotation(source.Rotation),
                    Scale = ReadScale(source.Scale)
                };
            }

            return new SceneAsset
            {
                Nodes = nodes,
                Meshes = meshes,
                Materials = materials
            };
        }

        /// <summary>
        /// Combines every primitive of one glTF mesh into a single Unity Mesh, with one submesh per
        /// primitive and the vertex lists appended in primitive order. Each primitive's indices are
        /// shifted by the number of vertices before it. For example, if primitive 0 has 24
        /// vertices, primitive 1's index 5 becomes 29. Missing NORMAL or TEXCOORD_0 data yields
        /// zero vectors, while missing POSITION data throws.
        /// </summary>
        private static MeshAsset BuildMesh(
            GltfRoot root,
            byte[] binary,
            GltfMesh sourceMesh,
            int materialCount,
            int meshIndex)
        {
            GltfPrimitive[] primitives = sourceMesh.Primitives ?? new GltfPrimitive[0];
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int[]> subMeshes = new List<int[]>();
            // Holds one entry per primitive, parallel to subMeshes. TryInstantiateResource later
            // reads these entries as material slots.
            int[] materialIndices = new int[primitives.Length];

            for (int primitiveIndex = 0; primitiveIndex < primitives.Length; primitiveIndex++)
            {
                GltfPrimitive primitive = primitives[primitiveIndex];
                int positionAccessor;
                if (primitive.Attributes == null
                        || !primitive.Attributes.TryGetValue("POSITION", out positionAccessor))
                {
                    throw new InvalidDataException(
                            "Drain Toilet mesh is missing POSITION data.");
                }

                int vertexOffset = vertices.Count;
                Vector3[] positions = ReadVector3(
                        root,
                        binary,
                        positionAccessor,
                        false);
                Vector3[] meshNormals;
                int normalAccessor;
                if (primitive.Attributes.TryGetValue("NORMAL", out normalAccessor))
                {
                    meshNormals = ReadVector3(root, binary, normalAccessor, true);
                }
                else
                {
                    // The zero normals keep the normal list the same length as the vertex list,
                    // which Mesh requires.
                    meshNormals = new Vector3[positions.Length];
                }

                Vector2[] meshUvs;
                int uvAccessor;
                if (primitive.Attributes.TryGetValue("TEXCOORD_0", out uvAccessor))
                {
                    meshUvs = ReadVector2(root, binary, uvAccessor);
                }
                else
                {
                    meshUvs = new Vector2[positions.Length];
                }

                for (int vertex = 0; vertex < positions.Length; vertex++)
                {
                    vertices.Add(positions[vertex]);
                    // If an attribute accessor is shorter than POSITION, the missing entries
                    // become zero.
                    normals.Add(vertex < meshNormals.Length
                            ? meshNormals[vertex]
                            : Vector3.zero);
                    uvs.Add(vertex < meshUvs.Length ? meshUvs[vertex] : Vector2.zero);
                }

                // ReadIndices always runs and uses primitive.Indices as an accessor index.
                int[] sourceIndices = ReadIndices(root, binary, primitive.Indices);
                int[] triangles = new int[sourceIndices.Length];
                // Swaps the second and third index of every triangle, so (0, 1, 2) becomes (0, 2,
                // 1). Mirroring Z in ReadVector3 flips handedness, which would otherwise reverse
                // the winding and cull each face from the wrong side.
                for (int i = 0; i + 2 < sourceIndices.Length; i += 3)
                {
                    triangles[i] = vertexOffset + sourceIndices[i];
                    triangles[i + 1] = vertexOffset + sourceIndices[i + 2];
                    triangles[i + 2] = vertexOffset + sourceIndices[i + 1];
                }
                subMeshes.Add(triangles);
                // An absent material becomes 0, and every value is clamped into range. With 3
                // materials, material 7 becomes 2. materialCount is at least 1, so the upper bound
                // is never negative.
                materialIndices[primitiveIndex] = Mathf.Clamp(
                        primitive.Material.GetValueOrDefault(),
                        0,
                        materialCount - 1);
            }

            // A mesh with no primitives, or with only empty ones, is rejected. The exception fails
            // the whole resource load.
            if (vertices.Count == 0 || subMeshes.Count == 0)
            {
                throw new InvalidDataException("Drain Toilet mesh contains no triangles.");
            }

            Mesh mesh = new Mesh
            {
                name = "Drain Toilet Mesh " + meshIndex
            };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = subMeshes.Count;
            for (int submesh = 0; submesh < subMeshes.Count; submesh++)
            {
                // After the per-submesh calls, RecalculateBounds sets the bounds from all the
                // vertices.
                mesh.SetTriangles(subMeshes[submesh], submesh, true);
            }
            mesh.RecalculateBounds();

            return new MeshAsset
            {
                Mesh = mesh,
                MaterialIndices = materialIndices
            };
        }

        /// <summary>
        /// Creates one Unity material per glTF material, or a single default material when the file
        /// has none, so index 0 always exists. The shader is Standard, or Diffuse if Standard is
        /// not found. The HasProperty checks skip any property the shader lacks.
        /// </summary>
        private static Material[] BuildMaterials(GltfRoot root, byte[] binary)
        {
            GltfMaterial[] sourceMaterials = root.Materials;
            Texture2D[] textures = BuildTextures(root, binary);
            int count = Math.Max(1, sourceMaterials != null ? sourceMaterials.Length : 0);
            Material[] materials = new Material[count];
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Diffuse");

            for (int i = 0; i < count; i++)
            {
                // An index past the source list occurs only in the single-default case. There
                // sourceMaterial is null and every default below applies.
                GltfMaterial sourceMaterial = sourceMaterials != null && i < sourceMaterials.Length
                        ? sourceMaterials[i]
                        : null;
                GltfPbr pbr = sourceMaterial != null ? sourceMaterial.Pbr : null;
                float[] factor = pbr != null ? pbr.BaseColorFactor : null;
                // The base color comes from baseColorFactor when it has four components. Otherwise
                // an off-white default is used.
                Material material = new Material(shader)
                {
                    name = sourceMaterial != null && !string.IsNullOrEmpty(sourceMaterial.Name)
                            ? sourceMaterial.Name
                            : "Drain Toilet Material " + i,
                    color = factor != null && factor.Length >= 4
                            ? new Color(factor[0], factor[1], factor[2], factor[3])
                            : new Color(0.82f, 0.80f, 0.73f, 1.0f)
                };

                if (material.HasProperty("_Metallic"))
                {
                    material.SetFloat(
                            "_Metallic",
                            pbr != null ? Mathf.Clamp01(pbr.MetallicFactor) : 0.0f);
                }
                // Standard uses smoothness rather than roughness, so the value is inverted:
                // roughness 0.3 gives glossiness 0.7. With no PBR block the roughness defaults to
                // 0.28, giving 0.72. A block without roughnessFactor gives 1.0, and so glossiness
                // 0.
                if (material.HasProperty("_Glossiness"))
                {
                    float roughness = pbr != null
                            ? Mathf.Clamp01(pbr.RoughnessFactor)
                            : 0.28f;
                    material.SetFloat("_Glossiness", 1.0f - roughness);
                }

                Texture2D baseColorTexture = ResolveTexture(textures, pbr != null ? pbr.BaseColorTexture : null);
                if (baseColorTexture != null)
                {
                    material.mainTexture = baseColorTexture;
                    // Without an explicit factor, the off-white default would tint the texture, so
                    // it is replaced by white. An explicit factor still multiplies the texture.
                    if (factor == null || factor.Length < 4)
                    {
                        material.color = Color.white;
                    }
                }
                Texture2D emissiveTexture = ResolveTexture(textures, sourceMaterial != null ? sourceMaterial.EmissiveTexture : null);
                // Emission is enabled by an emissive factor with at least three values or by a
                // resolved emissive texture. A texture alone leaves _EmissionColor at the shader's
                // value.
                if (sourceMaterial != null
                        && sourceMaterial.EmissiveFactor != null
                        && sourceMaterial.EmissiveFactor.Length >= 3
                        && material.HasProperty("_EmissionColor"))
                {
                    material.SetColor(
                            "_EmissionColor",
                            new Color(
                                    sourceMaterial.EmissiveFactor[0],
                                    sourceMaterial.EmissiveFactor[1],
                                    sourceMaterial.EmissiveFactor[2]));
                    material.EnableKeyword("_EMISSION");
                }
                if (emissiveTexture != null && material.HasProperty("_EmissionMap"))
                {
                    material.SetTexture("_EmissionMap", emissiveTexture);
                    material.EnableKeyword("_EMISSION");
                }

                // Culling is turned off for double-sided materials and for the default material.
                // The value 0 is Off in Unity's CullMode.
                if (sourceMaterial == null || sourceMaterial.DoubleSided)
                {
                    if (material.HasProperty("_Cull"))
                    {
                        material.SetInt("_Cull", 0);
                    }
                }
                materials[i] = material;
            }

            return materials;
        }

        /// <summary>
        /// Decodes embedded PNG or JPEG images into textures indexed like root.Textures. A texture
        /// leaves a null slot if its image is missing, has another MIME type, names an invalid
        /// buffer view or fails to decode. ResolveTexture then reports no texture for that slot.
        /// </summary>
        private static Texture2D[] BuildTextures(GltfRoot root, byte[] binary)
        {
            int count = root.Textures != null ? root.Textures.Length : 0;
            Texture2D[] textures = new Texture2D[count];
            for (int textureIndex = 0; textureIndex < count; textureIndex++)
            {
                int sourceIndex = root.Textures[textureIndex] != null
                        ? root.Textures[textureIndex].Source
                        : -1;
                if (root.Images == null || sourceIndex < 0 || sourceIndex >= root.Images.Length)
                {
                    continue;
                }
                GltfImage image = root.Images[sourceIndex];
                if (image == null || image.BufferView < 0 || image.BufferView >= root.BufferViews.Length)
                {
                    continue;
                }
                if (!string.Equals(image.MimeType, "image/png", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(image.MimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                GltfBufferView view = root.BufferViews[image.BufferView];
                // A null result skips this texture.
                byte[] imageBytes = OtherMuckGlbTexturePolicy.ExtractBufferView(
                        binary,
                        view.ByteOffset,
                        view.ByteLength);
                if (imageBytes == null)
                {
                    continue;
                }
                // The 2x2 size is only a placeholder, because LoadImage replaces the size and
                // format with those of the decoded image. Passing false keeps the pixel data
                // readable on the CPU.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, imageBytes, false))
                {
                    // The unused texture is destroyed so that it does not stay behind after a
                    // failed decode.
                    UnityEngine.Object.Destroy(texture);
                    continue;
                }
                texture.name = "Embedded GLB Texture " + textureIndex;
                texture.wrapMode = TextureWrapMode.Repeat;
                texture.filterMode = FilterMode.Bilinear;
                textures[textureIndex] = texture;
            }
            return textures;
        }

        /// <summary>
        /// Maps a glTF texture reference to its decoded texture. An absent reference, an
        /// out-of-range index or a slot that was never decoded all yield null.
        /// </summary>
        private static Texture2D ResolveTexture(
            Texture2D[] textures,
            GltfTextureInfo info)
        {
            if (info == null || info.Index < 0 || info.Index >= textures.Length)
            {
                return null;
            }
            return textures[info.Index];
        }

        /// <summary>
        /// Reads accessor.Count float triples from the binary chunk and rejects any accessor that
        /// is not float VEC3. Element i starts at the bufferView offset plus the accessor offset
        /// plus i times the stride, where the stride is 12 for tightly packed data. For example,
        /// offsets 100 and 0 with i = 2 read bytes 124 to 135. Z is negated to mirror glTF's
        /// right-handed space into Unity's left-handed one, and normals are normalized after the
        /// read.
        /// </summary>
        private static Vector3[] ReadVector3(
            GltfRoot root,
            byte[] data,
            int accessorIndex,
            bool normal)
        {
            GltfAccessor accessor = root.Accessors[accessorIndex];
            if (accessor.ComponentType != 5126 || accessor.Type != "VEC3")
            {
                throw new InvalidDataException("Expected float VEC3 accessor.");
            }
            GltfBufferView view = root.BufferViews[accessor.BufferView];
            int stride = view.ByteStride > 0 ? view.ByteStride : 12;
            int start = view.ByteOffset + accessor.ByteOffset;
            Vector3[] values = new Vector3[accessor.Count];
            for (int i = 0; i < values.Length; i++)
            {
                int offset = start + i * stride;
                values[i] = new Vector3(
                        BitConverter.ToSingle(data, offset),
                        BitConverter.ToSingle(data, offset + 4),
                        -BitConverter.ToSingle(data, offset + 8));
                if (normal)
                {
                    values[i].Normalize();
                }
            }
            return values;
        }

        /// <summary>
        /// Follows the same layout rules as ReadVector3, but with an 8-byte default stride. UV
        /// values are copied unchanged.
        /// </summary>
        private static Vector2[] ReadVector2(GltfRoot root, byte[] data, int accessorIndex)
        {
            GltfAccessor accessor = root.Accessors[accessorIndex];
            if (accessor.ComponentType != 5126 || accessor.Type != "VEC2")
            {
                throw new InvalidDataException("Expected float VEC2 accessor.");
            }
            GltfBufferView view = root.BufferViews[accessor.BufferView];
            int stride = view.ByteStride > 0 ? view.ByteStride : 8;
            int start = view.ByteOffset + accessor.ByteOffset;
            Vector2[] values = new Vector2[accessor.Count];
            for (int i = 0; i < values.Length; i++)
            {
                int offset = start + i * stride;
                values[i] = new Vector2(
                        BitConverter.ToSingle(data, offset),
                        BitConverter.ToSingle(data, offset + 4));
            }
            return values;
        }

        /// <summary>
        /// Converts index data of any supported width to int. Component type 5125 reads 4-byte
        /// unsigned values, 5123 reads 2-byte ones, and any other type reads single bytes. The
        /// default stride equals that size. The checked cast throws for 4-byte values above
        /// int.MaxValue.
        /// </summary>
        private static int[] ReadIndices(GltfRoot root, byte[] data, int accessorIndex)
        {
            GltfAccessor accessor = root.Accessors[accessorIndex];
            GltfBufferView view = root.BufferViews[accessor.BufferView];
            int componentSize = accessor.ComponentType == 5125
                    ? 4
                    : accessor.ComponentType == 5123 ? 2 : 1;
            int stride = view.ByteStride > 0 ? view.ByteStride : componentSize;
            int start = view.ByteOffset + accessor.ByteOffset;
            int[] values = new int[accessor.Count];
            for (int i = 0; i < values.Length; i++)
            {
                int offset = start + i * stride;
                values[i] = accessor.ComponentType == 5125
                        ? checked((int)BitConverter.ToUInt32(data, offset))
                        : accessor.ComponentType == 5123
                                ? BitConverter.ToUInt16(data, offset)
                                : data[offset];
            }
            return values;
        }

        /// <summary>
        /// A missing or short array gives no offset. Otherwise Z is negated like the vertex
        /// positions, so node offsets match the mirrored mesh data.
        /// </summary>
        private static Vector3 ReadTranslation(float[] values)
        {
            if (values == null || values.Length < 3)
            {
                return Vector3.zero;
            }
            return new Vector3(values[0], values[1], -values[2]);
        }

        /// <summary>
        /// Scale needs no mirroring, because flipping Z changes no magnitude along any axis. A
        /// missing array gives unit scale.
        /// </summary>
        private static Vector3 ReadScale(float[] values)
        {
            if (values == null || values.Length < 3)
            {
                return Vector3.one;
            }
            return new Vector3(values[0], values[1], values[2]);
        }

        /// <summary>
        /// glTF stores quaternions as x, y, z, w. Mirroring Z reverses the rotation sense about the
        /// X and Y axes, so x and y are negated while z and w are kept.
        /// </summary>
        private static Quaternion ReadRotation(float[] values)
        {
            if (values == null || values.Length < 4)
            {
                return Quaternion.identity;
            }
            return new Quaternion(-values[0], -values[1], values[2], values[3]);
        }

        private static void ApplyLocalTransform(Transform transform, NodeAsset node)
        {
            transform.localPosition = node.Translation;
            transform.localRotation = node.Rotation;
            transform.localScale = node.Scale;
        }

        /// <summary>
        /// The parsed scene for one resource, shared through CachedAssets by all of that resource's
        /// instances.
        /// </summary>
        private sealed class SceneAsset
        {
            public NodeAsset[] Nodes;
            public MeshAsset[] Meshes;
            public Material[] Materials;
        }

        /// <summary>
        /// A node record whose mesh index, child indices and local transform are already converted
        /// for Unity.
        /// </summary>
        private sealed class NodeAsset
        {
            public string Name;
            public int MeshIndex;
            public int[] Children;
            public Vector3 Translation;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        /// <summary>
        /// MaterialIndices holds one clamped material index for each submesh of Mesh.
        /// </summary>
        private sealed class MeshAsset
        {
            public Mesh Mesh;
            public int[] MaterialIndices;
        }

        /// <summary>
        /// These contracts cover only the glTF JSON members this loader reads. Each Name must match
        /// its JSON key exactly, and other keys are ignored.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class GltfRoot
        {
            [System.Runtime.Serialization.DataMember(Name = "nodes")]
            public GltfNode[] Nodes;
            [System.Runtime.Serialization.DataMember(Name = "materials")]
            public GltfMaterial[] Materials;
            [System.Runtime.Serialization.DataMember(Name = "meshes")]
            public GltfMesh[] Meshes;
            [System.Runtime.Serialization.DataMember(Name = "accessors")]
            public GltfAccessor[] Accessors;
            [System.Runtime.Serialization.DataMember(Name = "bufferViews")]
            public GltfBufferView[] BufferViews;
            [System.Runtime.Serialization.DataMember(Name = "images")]
            public GltfImage[] Images;
            [System.Runtime.Serialization.DataMember(Name = "textures")]
            public GltfTexture[] Textures;
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class GltfNode
        {
            [System.Runtime.Serialization.DataMember(Name = "name")]
            public string Name;
            [System.Runtime.Serialization.DataMember(Name = "mesh")]
            public int? Mesh;
            [System.Runtime.Serialization.DataMember(Name = "children")]
            public int[] Children;
            [System.Runtime.Serialization.DataMember(Name = "translation")]
            public float[] Translation;
            [System.Runtime.Serialization.DataMember(Name = "rotation")]
            public float[] Rotation;
            [System.Runtime.Serialization.DataMember(Name = "scale")]
            public float[] Scale;
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class GltfMaterial
        {
            [System.Runtime.Serialization.DataMember(Name = "name")]
            public string Name;
            [System.Runtime.Serialization.DataMember(Name = "doubleSided")]
            public bool DoubleSided;
            [System.Runtime.Serialization.DataMember(Name = "pbrMetallicRoughness")]
            public GltfPbr Pbr;
            [System.Runtime.Serialization.DataMember(Name = "emissiveTexture")]
            public GltfTextureInfo EmissiveTexture;
            [System.Runtime.Serialization.DataMember(Name = "emissiveFactor")]
            public float[] EmissiveFactor;
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class GltfPbr
        {
            [System.Runtime.Serialization.DataMember(Name = "baseColorFactor")]
            public float[] BaseColorFactor;
            [System.Runtime.Serialization.DataMember(Name = "metallicFactor")]
            public float MetallicFactor;
            [System.Runtime.Serialization.DataMember(Name = "baseColorTexture")]
            public GltfTextureInfo BaseColorTexture;
            [System.Runtime.Serialization.DataMember(Name = "roughnessFactor")]
            public float RoughnessFactor = 1.0f;

            /// <summary>
            /// The serializer creates objects without running constructors or field initializers,
            /// so this hook restores the roughness default of 1.0 when the JSON omits
            /// roughnessFactor.
            /// </summary>
            [System.Runtime.Serialization.OnDeserializing]
            private void SetDefaults(System.Runtime.Serialization.StreamingContext context)
            {
                RoughnessFactor = 1.0f;
            }
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class GltfTextureInfo
        {
            [System.Runtime.Serialization.DataMember(Name = "index")]
            public int Index = -1;
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class GltfTexture
        {
            [System.Runtime.Serialization.DataMember(Name = "source")]
            public int Source = -1;
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class GltfImage
        {
            [System.Runtime.Serialization.DataMember(Name = "mimeType")]
            public string MimeType;
            [System.Runtime.Serialization.DataMember(Name = "bufferView")]
            public int BufferView = -1;
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class GltfMesh
        {
            [System.Runtime.Serialization.DataMember(Name = "primitives")]
            public GltfPrimitive[] Primitives;
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class GltfPrimitive
        {
            [System.Runtime.Serialization.DataMember(Name = "attributes")]
            public Dictionary<string, int> Attributes;
            [System.Runtime.Serialization.DataMember(Name = "indices")]
            public int Indices;
            [System.Runtime.Serialization.DataMember(Name = "material")]
            public int? Material;
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class GltfAccessor
        {
            [System.Runtime.Serialization.DataMember(Name = "bufferView")]
            public int BufferView;
            [System.Runtime.Serialization.DataMember(Name = "byteOffset")]
            public int ByteOffset;
            [System.Runtime.Serialization.DataMember(Name = "componentType")]
            public int ComponentType;
            [System.Runtime.Serialization.DataMember(Name = "count")]
            public int Count;
            [System.Runtime.Serialization.DataMember(Name = "type")]
            public string Type;
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class GltfBufferView
        {
            [System.Runtime.Serialization.DataMember(Name = "byteOffset")]
            public int ByteOffset;
            [System.Runtime.Serialization.DataMember(Name = "byteStride")]
            public int ByteStride;
            [System.Runtime.Serialization.DataMember(Name = "byteLength")]
            public int ByteLength;
        }
    }
}
