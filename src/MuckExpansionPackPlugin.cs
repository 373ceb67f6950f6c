/*
 * Runs as the mod loader's component for the pack. Awake binds config entries and configures the
 * runtime classes in a set order: MuckPackRuntime first, because the map runtime reads its current
 * settings. It then applies each Harmony patch class in the assembly separately and wires the
 * cross-module delegates. Update ticks the runtimes every frame, and runs the debug hotkeys only
 * while their config entry is on. OnDestroy cleans up the runtimes and removes the patches
 * registered under this plugin's id.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using IxdeTia;
using MoreMod;
using TheOtherMuck;

namespace MuckExpansionPack
{
    /// <summary>
    /// The pack's BepInEx entry point: binds the config, hands the logger and settings to the
    /// runtimes, patches every Harmony class of the assembly and drives the per-frame ticks.
    /// </summary>
    [BepInPlugin(MuckPackIdentity.PluginGuid, "Muck Expansion Pack", PluginVersion)]
    public sealed class MuckExpansionPackPlugin : BaseUnityPlugin
    {
        public const string PluginVersion = "0.1.88";
        private const string OtherMuckSection = "The Other Muck";

        private Harmony harmony;
        private ConfigEntry<bool> enableDebugHotkeys;

        private void Awake()
        {
            // The hotkey entry is kept as an entry, not a value, so Update sees config changes
            // while the game runs; shieldDiagnostics and the section's entries below are read once
            // here.
            enableDebugHotkeys = Config.Bind(TheOtherMuckDebugHotkeys.ConfigSection, TheOtherMuckDebugHotkeys.ConfigKey, TheOtherMuckDebugHotkeys.EnabledByDefault, "Enables the F3-F12 debug hotkeys.");
            ConfigEntry<bool> shieldDiagnostics = Config.Bind("Debug", "ShieldDiagnostics", false, "Logs every shield block evaluation.");

            // EvenBetterBiggerMapsRuntime reads MuckPackRuntime.CurrentSettings, so it must be
            // configured after MuckPackRuntime.Configure.
            MuckPackRuntime.Configure(MuckPackSettings.CreateDefault(true), Logger);
            EvenBetterBiggerMapsRuntime.Configure(MuckPackRuntime.CurrentSettings.MapSettings, Logger);
            // Each value is read once from its entry and passed in as a plain value, together with
            // the info and warning log callbacks.
            TheOtherMuckRuntime.Configure(
                Config.Bind(OtherMuckSection, "EnableTheOtherMuck", TheOtherMuckConfigDefaults.EnableTheOtherMuck, "Continue the run after Bob on The Other Muck.").Value,
                Config.Bind(OtherMuckSection, "ReviveAllPlayersAfterBob", TheOtherMuckConfigDefaults.ReviveAllPlayersAfterBob, "Revive dead players when Bob dies.").Value,
                Config.Bind(OtherMuckSection, "OtherMuckOceanGap", TheOtherMuckConfigDefaults.OtherMuckOceanGap, "Sea between the first island and The Other Muck.").Value,
                Config.Bind(OtherMuckSection, "OtherMuckMobDifficultyMultiplier", TheOtherMuckConfigDefaults.OtherMuckMobDifficultyMultiplier, "Enemy multiplier before arrival scaling locks.").Value,
                Config.Bind(OtherMuckSection, "OtherBobBossMultiplier", TheOtherMuckConfigDefaults.OtherBobBossMultiplier, "Bob's Mommy multiplier before arrival scaling locks.").Value,
                Logger.LogInfo, Logger.LogWarning);
            MuckPackOffhandRuntime.ConfigureDiagnostics(shieldDiagnostics.Value, Logger.LogInfo);
            MuckPackOtherMuckTestStartRuntime.Configure(Logger.LogInfo, Logger.LogWarning);
            // The checkpoint runtime is also given the plugin instance itself.
            MuckPackCheckpointRuntime.Configure(Logger.LogInfo, Logger.LogWarning, this);

            // The Harmony id is the plugin GUID; OnDestroy passes the same id to UnpatchAll, so
            // only the patches made under it are removed.
            harmony = new Harmony(MuckPackIdentity.PluginGuid);
            // Each matching class is handed to TryRunPatchStep on its own, with its full name, a
            // delegate that patches just that class, and both log callbacks.
            foreach (Type type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()).Where(IsPatchClass))
            {
                MuckPackPatchRunner.TryRunPatchStep(type.FullName, () => harmony.CreateClassProcessor(type).Patch(), Logger.LogInfo, Logger.LogWarning);
            }

            MuckPackPowerupRewardPatches.ConfigureBridges();
            MuckPackMultiplayerPatches.ConfigureBridges();
            // light picks the choice-card sprite and otherwise the choice-root sprite; an offer
            // counts as unlocked when the ability parsed from its name is unlocked.
            OtherMuckTraderUiRuntime.PanelSpriteProvider = light => MuckPackPowerupRewardUiAssets.GetPanelSprite(light ? MuckPackPowerupPanelKind.ChoiceCard : MuckPackPowerupPanelKind.ChoiceRoot);
            OtherMuckTraderUiRuntime.IsOfferUnlocked = name => MuckPackAbilityRuntime.IsUnlocked(MuckPackAbilityPolicy.ParseAbilityName(name));
            Logger.LogInfo("Muck Expansion Pack " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// The runtime ticks run every frame in this fixed order; the hotkey handlers follow only
        /// while the config entry is true, and that check is made each frame.
        /// </summary>
        private void Update()
        {
            MuckPackPowerupRewardRuntime.Tick();
            MuckPackPowerupRewardUi.Tick();
            MuckPackLobbyChestRuntime.Tick();
            MuckPackPlayerPresentationRuntime.Tick();
            MuckPackOtherMuckScalingRuntime.Tick();
            MuckPackOtherMuckTestStartRuntime.Update();
            MuckPackMultiplayerPatches.Tick();
            if (!enableDebugHotkeys.Value)
            {
                return;
            }

            TheOtherMuckDebugHotkeys.Update(Logger.LogInfo, Logger.LogWarning);
            ThorHammerDebugHotkeys.Update(Logger.LogInfo, Logger.LogWarning);
            MoreDebugHotkeys.Update(Logger.LogInfo, Logger.LogWarning);
            MuckPackDebugHotkeys.Update(Logger.LogInfo, Logger.LogWarning);
        }

        private void OnDestroy()
        {
            MuckPackPowerupRewardRuntime.Cleanup();
            MuckPackPowerupRewardUi.Cleanup();
            MuckPackPowerupGrantService.Cleanup();
            MuckPackPlayerPresentationRuntime.Cleanup();
            MuckPackTraderAudioRuntime.Cleanup();
            TheOtherMuckRuntime.CleanupPersistentRunUiAndControllers();
            // harmony is still null if Awake stopped before creating it; ?. then skips the
            // unpatching.
            harmony?.UnpatchAll(harmony.Id);
        }

        /// <summary>
        /// A class counts if it carries a Harmony attribute itself (inherit false), or if any
        /// method declared directly on it, of any visibility, static or instance, carries
        /// [HarmonyPatch]. MuckPackLobbyUi meets both tests.
        /// </summary>
        private static bool IsPatchClass(Type type)
        {
            return type.IsDefined(typeof(HarmonyAttribute), false)
                || type.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Any(method => method.IsDefined(typeof(HarmonyPatch), false));
        }
    }
}
