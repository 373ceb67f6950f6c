// Stand-in for the Unity engine's navigation (UnityEngine.AI: NavMesh, NavMeshAgent, NavMeshObstacle,
// NavMeshBuilder and their data types), written from how the mod calls them. Nothing is baked or
// walked: the stand-in's navmesh is taken to cover every point, so a sample lands on the point itself,
// an agent warps to where it is asked and counts as on the navmesh while it is enabled. Not Unity's code.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public class NavMeshData : Object { }

    public struct NavMeshDataInstance
    {
        public bool valid { get; internal set; }
        public void Remove() => valid = false;
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
    }

    public enum NavMeshBuildSourceShape { Mesh, Box }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Object sourceObject { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public int area { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public static class NavMesh
    {
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings { agentTypeID = agentTypeID, agentRadius = 0.5f, agentHeight = 2f };
        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData) => new NavMeshDataInstance { valid = true };

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }

    public static class NavMeshBuilder
    {
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation) => new NavMeshData();
    }

    public class NavMeshAgent : Behaviour
    {
        public int agentTypeID { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool isStopped { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled;

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            return true;
        }

        public void ResetPath() { }
    }

    public enum NavMeshObstacleShape { Capsule, Box }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
    }
}
