using Steamworks;
using UnityEngine;

namespace MuckExpansionPack.Tests
{
    /// <summary>Frame stepping and a fresh game scene for each test; the plugin's own object stays.</summary>
    public static class Scene
    {
        /// <summary>
        /// Destroys every root object, and its children with it, except BepInEx_Manager, which
        /// carries the plugin.
        /// </summary>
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

        /// <summary>Loads the scene of that build index (0 = the menu, 1 = the game) through the game's loader, as the next frame does.</summary>
        public static void Load(int buildIndex)
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene(buildIndex);
            Step();
        }

        /// <summary>The game's network objects (Steam, lobby, client, packets) for the given local Steam user.</summary>
        public static GameObject Network(ulong steamId, string name = "Player")
        {
            // The Steam identity is set before the components are added, so that they see this
            // user from the start.
            SteamClient.SteamId = steamId;
            SteamClient.Name = name;
            SteamClient.IsValid = true;
            var net = new GameObject("Net");
            net.AddComponent<SteamManager>();
            net.AddComponent<SteamLobby>();
            net.AddComponent<LocalClient>();
            net.AddComponent<SteamPacketManager>();
            return net;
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
