// The host's part of the stand-in and no more: what BepInEx does (load the mod's assembly and create
// its [BepInPlugin] class on a GameObject, so that Awake runs) and what Unity does (step frames, so
// that Update, Invoke and coroutines run, until the game asks to quit) and the scenes Unity loads
// (MuckScenes: the menu at start, the game scene once a match has started). The plugin's log goes to the console.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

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
        StartPlugin();
        MuckScenes.LoadMenu();
        bool gameLoaded = false;
        for (float t = 0f; t < DefaultSeconds && !Application.QuitRequested; t += Time.deltaTime)
        {
            FrameLoop.Step();
            if (!gameLoaded && GameManager.state == GameManager.GameState.Game)
            {
                gameLoaded = true;
                MuckScenes.LoadGame();
            }
        }
    }
}
