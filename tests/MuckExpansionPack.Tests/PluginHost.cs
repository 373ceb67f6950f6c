using System;
using System.IO;
using BepInEx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MuckExpansionPack.Tests
{
    /// <summary>Starts the plugin once per test run, the way the host example starts it, with its config in a folder of its own.</summary>
    public sealed class PluginHost
    {
        public PluginHost()
        {
            // A fresh temp folder per run, so no config from an earlier run carries over.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "muck-pack-tests-" + Guid.NewGuid().ToString("N"));
            Plugin = MuckHost.StartPlugin();
            // Test scenes are added to the build after the plugin starts.
            MuckScenes.AddToBuild();
        }

        public BaseUnityPlugin Plugin { get; }
    }

    /// <summary>
    /// Every test class in the "Game" collection shares this one PluginHost.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class GameCollection : ICollectionFixture<PluginHost>
    {
        public const string Name = "Game";
    }
}
