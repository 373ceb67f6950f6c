// Stand-in for Muck's world generation and world objects (MapGenerator, MeshGenerator, TextureGenerator, spawners, ResourceManager, World, DayCycle, ...), written from how the mod calls them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ConsistentRandom : System.Random
{
    public ConsistentRandom(int seed) : base(seed)
    {
    }
}

public class MapGenerator : MonoBehaviour
{
    public static int mapChunkSize = 241;
    public static float worldScale = 12f;

    // A random point on the ground plane inside the generated map.
    internal static Vector3 RandomPointOnMap(System.Random random)
    {
        float half = mapChunkSize * worldScale / 2f;
        return new Vector3(((float)random.NextDouble() * 2f - 1f) * half, 0f, ((float)random.NextDouble() * 2f - 1f) * half);
    }
}

public class MeshData
{
    public Vector3[] vertices;
    public Vector2[] uvs;
    public int[] triangles;
    private int triangleIndex;

    public MeshData(int meshWidth, int meshHeight)
    {
        vertices = new Vector3[meshWidth * meshHeight];
        uvs = new Vector2[meshWidth * meshHeight];
        triangles = new int[(meshWidth - 1) * (meshHeight - 1) * 6];
    }

    public void AddTriangle(int a, int b, int c)
    {
        triangles[triangleIndex] = a;
        triangles[triangleIndex + 1] = b;
        triangles[triangleIndex + 2] = c;
        triangleIndex += 3;
    }
}

public static class MeshGenerator
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static MeshData GenerateTerrainMesh(float[,] heightMap, float heightMultiplier, AnimationCurve heightCurve, int levelOfDetail)
    {
        int width = heightMap.GetLength(0);
        int height = heightMap.GetLength(1);
        float topLeftX = (width - 1) / -2f;
        float topLeftZ = (height - 1) / 2f;
        int increment = levelOfDetail == 0 ? 1 : levelOfDetail * 2;
        int verticesPerLine = (width - 1) / increment + 1;
        MeshData meshData = new MeshData(verticesPerLine, verticesPerLine);
        int vertexIndex = 0;
        for (int y = 0; y < height; y += increment)
        {
            for (int x = 0; x < width; x += increment)
            {
                meshData.vertices[vertexIndex] = new Vector3(topLeftX + x, heightMap[x, y] * heightMultiplier, topLeftZ - y);
                meshData.uvs[vertexIndex] = new Vector2(x / (float)width, y / (float)height);
                if (x < width - 1 && y < height - 1)
                {
                    meshData.AddTriangle(vertexIndex, vertexIndex + verticesPerLine + 1, vertexIndex + verticesPerLine);
                    meshData.AddTriangle(vertexIndex + verticesPerLine + 1, vertexIndex, vertexIndex + 1);
                }
                vertexIndex++;
            }
        }
        return meshData;
    }
}

public static class TextureGenerator
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Texture2D ColorTextureFromHeightMap(float[,] heightMap)
    {
        int width = heightMap.GetLength(0);
        int height = heightMap.GetLength(1);
        // Last index of a map chunk (mapChunkSize 241 - 1).
        int lastIndex = 240;
        Color[] colourMap = new Color[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float value = heightMap[Math.Min(x, lastIndex), Math.Min(y, lastIndex)];
                colourMap[y * width + x] = new Color(value, value, value, 1f);
            }
        }
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.SetPixels(colourMap);
        texture.Apply();
        return texture;
    }
}

public class DrawChunks : MonoBehaviour
{
    public int nChunks;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        // Chunk drawing is rendering: nothing visible in the stand-in.
    }
}

public class GenerateNavmesh : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNavMesh()
    {
        // Navigation is not simulated by the stand-in.
    }
}

public class World : MonoBehaviour
{
    public static World Instance;

    public Transform water;

    private void Awake()
    {
        Instance = this;
    }
}

public class DayCycle : MonoBehaviour
{
    public static float time;

    public static float totalTime { get; private set; }

    // The day clock: time is the fraction of the current day, totalTime the days passed; both advance with frames at the match's day length (seconds).
    private void Update()
    {
        float dayLength = GameManager.gameSettings != null ? GameManager.gameSettings.DayLength() : 0f;
        if (dayLength <= 0f) return;
        float step = Time.deltaTime / dayLength;
        totalTime += step;
        time = (time + step) % 1f;
    }

    public Color dayFog;
    public Color nightFog;
    public Color waterFog;
    public Light sunLight;
    public Light moonLight;
    public Material skybox;
}

public class ColorAtmosphere : MonoBehaviour
{
    public Material grass;
}

public class ResourceManager : MonoBehaviour
{
    public static ResourceManager Instance;
    public static int globalId;

    public Dictionary<int, GameObject> list = new Dictionary<int, GameObject>();

    private void Awake()
    {
        Instance = this;
    }

    public int GetNextId()
    {
        return globalId++;
    }

    public void AddObject(int id, GameObject obj)
    {
        list[id] = obj;
    }

    public void RemoveInteractItem(int id)
    {
        list.Remove(id);
    }
}

public class StructureSpawner : MonoBehaviour
{
    public class WeightedSpawn
    {
        public GameObject prefab;
        public float weight;
    }

    public WeightedSpawn[] structurePrefabs;
    public int nShrines;

    public float worldScale { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        SpawnStructures(transform, structurePrefabs, nShrines, new ConsistentRandom(GameManager.GetSeed()));
    }

    // Picks a prefab by weight.
    internal static GameObject PickWeighted(WeightedSpawn[] spawns, System.Random random)
    {
        float total = 0f;
        foreach (WeightedSpawn spawn in spawns)
        {
            total += spawn.weight;
        }
        float roll = (float)random.NextDouble() * total;
        foreach (WeightedSpawn spawn in spawns)
        {
            roll -= spawn.weight;
            if (roll <= 0f && spawn.weight > 0f)
            {
                return spawn.prefab;
            }
        }
        return null;
    }

    // Places count weighted picks on the map under parent.
    internal static List<GameObject> SpawnStructures(Transform parent, WeightedSpawn[] spawns, int count, System.Random random)
    {
        List<GameObject> spawned = new List<GameObject>();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = PickWeighted(spawns, random);
            if (prefab != null)
            {
                spawned.Add(Instantiate(prefab, MapGenerator.RandomPointOnMap(random), Quaternion.identity, parent));
            }
        }
        return spawned;
    }
}

public class CaveSpawner : MonoBehaviour
{
    public StructureSpawner.WeightedSpawn[] structurePrefabs;
    public int minCaves;
    public int maxCaves;

    public float worldScale { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ConsistentRandom random = new ConsistentRandom(GameManager.GetSeed());
        StructureSpawner.SpawnStructures(transform, structurePrefabs, random.Next(minCaves, maxCaves + 1), random);
    }
}

public class CampSpawner : MonoBehaviour
{
    public StructureSpawner.WeightedSpawn[] structurePrefabs;
    public int minCaves;
    public int maxCaves;

    public float worldScale { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ConsistentRandom random = new ConsistentRandom(GameManager.GetSeed());
        StructureSpawner.SpawnStructures(transform, structurePrefabs, random.Next(minCaves, maxCaves + 1), random);
    }
}

public class GuardianSpawner : MonoBehaviour
{
}

public class BillySpawner : MonoBehaviour
{
}

public class GenerateCamp : MonoBehaviour
{
    public GameObject fireplace;
}

public class ResourceGenerator : MonoBehaviour
{
    public StructureSpawner.WeightedSpawn[] resourcePrefabs;
    public float spawnThreshold;
    public float minSpawnHeight;
    public float maxSpawnHeight;
    public int minSpawnAmount;
    public int randPos;
    public int forceSeedOffset;
    public Vector3 randomRotation;
    public Vector2 randomScale;

    public float worldScale { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ConsistentRandom random = new ConsistentRandom(GameManager.GetSeed() + forceSeedOffset);
        foreach (GameObject resource in StructureSpawner.SpawnStructures(transform, resourcePrefabs, minSpawnAmount, random))
        {
            HitableResource hitable = resource.GetComponent<HitableResource>();
            if (hitable != null && ResourceManager.Instance != null)
            {
                int id = ResourceManager.Instance.GetNextId();
                hitable.SetId(id);
                ResourceManager.Instance.AddObject(id, resource);
            }
        }
    }
}

public class SpawnChestsInLocations : MonoBehaviour
{
    public class WeightedTable
    {
        public LootDrop table;
        public float weight;
    }

    public Transform[] positions;
    public WeightedTable[] lootTables;
}

public class SpawnPowerupsInLocations : MonoBehaviour
{
    public Transform[] positions;
    public StructureSpawner.WeightedSpawn[] powerupChests;
}

// The game's vector helpers.
public static class VectorExtensions
{
    public static Vector3 XZVector(this Vector3 v)
    {
        return new Vector3(v.x, 0f, v.z);
    }
}
