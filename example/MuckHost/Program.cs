// The host's part of the stand-in and no more: what BepInEx does (load the mod's assembly and create
// its [BepInPlugin] class on a GameObject, so that Awake runs) and what Unity does (step frames, so
// that Update, Invoke and coroutines run, until the game asks to quit) and the scenes Unity loads
// (MuckScenes: the menu at start; the game loads the game scene when a match starts). The plugin's log goes to the console.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class MuckHost
{
    public const float DefaultSeconds = 60f;

    public static BaseUnityPlugin StartPlugin()
    {
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "MuckExpansionPack.dll"));
        Type pluginType = assembly.GetTypes().Single(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false));
        var host = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(host);
        return (BaseUnityPlugin)host.AddComponent(pluginType);
    }

    public static void Main(string[] args)
    {
        SteamClient.SteamId = 100UL;
        SteamClient.Name = "Host";
        SteamClient.IsValid = true;
        StartPlugin();
        MuckScenes.AddToBuild();
        SceneManager.LoadScene(0);
        for (float t = 0f; t < DefaultSeconds && !Application.QuitRequested; t += Time.deltaTime)
        {
            FrameLoop.Step();
        }
    }
}
