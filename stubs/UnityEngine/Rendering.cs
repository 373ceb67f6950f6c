// Stand-in for the Unity engine's rendering types (Renderer and its kinds, Material, Shader, Mesh,
// MeshFilter, Camera, Light, RenderSettings, UnityEngine.Rendering enums), written from how the mod calls
// them. Nothing is drawn: materials keep their properties and keywords, renderers keep their materials,
// meshes keep their geometry. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A Renderer holds an array of shared materials and a property block that it copies in and
    /// out; reading material replaces the first shared material with a copy made once for this
    /// renderer. Clones of a renderer, line renderer or mesh copy the block, the positions or the
    /// submesh index arrays rather than share them. A Mesh keeps its triangles as one index array
    /// per submesh, and Shader.PropertyToID numbers names from 1 in the order they are first asked
    /// for.
    /// </summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();

        /// <summary>The stand-in has every shader: this returns one with the given name.</summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            if (!PropertyIds.TryGetValue(name, out int id)) PropertyIds[name] = id = PropertyIds.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>The stand-in's shaders take any property, so every name is there.</summary>
        public bool HasProperty(string name) => true;

        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetInt(string name, int value) => properties[name] = (float)value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public float GetFloat(string name) => properties.TryGetValue(name, out object v) && v is float f ? f : 0f;
        private Texture GetTexture(string name) => properties.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        internal override Object CloneAsset() => new Material(this);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => values[nameID] = value;
    }

    public class Renderer : Component
    {
        private Material[] sharedMaterialsValue = new Material[0];
        private MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }

        private Material instancedMaterial;
        private Renderer instancedBy;

        public Material sharedMaterial
        {
            get => sharedMaterialsValue.Length > 0 ? sharedMaterialsValue[0] : null;
            set => sharedMaterialsValue = new[] { value };
        }

        /// <summary>As in the engine, the first read gives this renderer its own copy of the shared material (a clone makes its own).</summary>
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared != null && (instancedBy != this || !ReferenceEquals(shared, instancedMaterial)))
                {
                    instancedMaterial = new Material(shared);
                    instancedBy = this;
                    sharedMaterial = instancedMaterial;
                }
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                instancedMaterial = value;
                instancedBy = this;
            }
        }
        public Material[] sharedMaterials { get => (Material[])sharedMaterialsValue.Clone(); set => sharedMaterialsValue = (Material[])value.Clone(); }
        /// <summary>
        /// materials hands back the shared array without copying any material, unlike Unity, where
        /// reading it gives this renderer its own instances.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }

        /// <summary>World bounds of the object's mesh (a point at the position when it has none).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : transform.TransformBounds(mesh.bounds);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            foreach (var pair in block.values) properties.values[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.values.Clear();
            foreach (var pair in properties.values) block.values[pair.Key] = pair.Value;
        }

        internal override Component CloneComponent()
        {
            var copy = (Renderer)base.CloneComponent();
            copy.block = new MaterialPropertyBlock();
            copy.SetPropertyBlock(block);
            return copy;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Bounds localBounds { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public Vector3 GetPosition(int index) => positions[index];
        public void SetPosition(int index, Vector3 position) => positions[index] = position;

        internal override Component CloneComponent()
        {
            var copy = (LineRenderer)base.CloneComponent();
            copy.positions = (Vector3[])positions.Clone();
            return copy;
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// mesh returns the shared mesh itself, whereas Unity's mesh getter first gives the filter
        /// its own copy.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public class Mesh : Object
    {
        private List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here; in Unity a mesh imported without read/write access reports false.
        /// </summary>
        public bool isReadable => true;

        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }

        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set { subMeshes = new List<int[]> { (int[])value.Clone() }; RecalculateBounds(); }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Any channel other than 0 is dropped, unlike Unity, which keeps UVs for the other
        /// channels too.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            subMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex normal is the normalized sum of the normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            int[] all = triangles;
            for (int i = 0; i + 2 < all.Length; i += 3)
            {
                Vector3 n = Vector3.Cross(vertices[all[i + 1]] - vertices[all[i]], vertices[all[i + 2]] - vertices[all[i]]);
                sums[all[i]] += n;
                sums[all[i + 1]] += n;
                sums[all[i + 2]] += n;
            }
            normals = sums.Select(n => n.normalized).ToArray();
        }

        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.subMeshes = subMeshes.Select(s => (int[])s.Clone()).ToList();
            return copy;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        public float fieldOfView { get; set; } = 60f;
    }

    public enum LightType { Directional, Point }
    public enum LightShadows { None, Soft }
    public enum LightRenderMode { Auto, ForcePixel }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static Color ambientSkyColor { get; set; } = Color.gray;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CullMode { Off }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }
}
