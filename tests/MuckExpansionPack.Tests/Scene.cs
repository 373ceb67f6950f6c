using UnityEngine;

namespace MuckExpansionPack.Tests
{
    /// <summary>Frame stepping and a fresh game scene for each test; the plugin's own object stays.</summary>
    public static class Scene
    {
        public static void Clear()
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>(true))
            {
                if (go.transform.parent == null && go.name != "BepInEx_Manager")
                {
                    Object.Destroy(go);
                }
            }
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                FrameLoop.Step();
            }
        }
    }
}
