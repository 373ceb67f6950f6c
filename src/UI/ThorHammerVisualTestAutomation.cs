/*
 * Runs an unattended in-game screenshot of a held item whenever one of four command-line flags is
 * present. Harmony postfixes on MenuUI.Start, SteamLobby.StartLobby and Hotbar.Start each start a
 * coroutine, so control passes from menu to lobby to game to hotbar. The menu coroutine opens a
 * lobby, the lobby coroutine starts the game, and the hotbar coroutine places the item in slot
 * one, captures the screen and quits. Static flags stop the lobby and game steps from running
 * twice and stop re-equipping after capture. The flag present selects both the item and the
 * screenshot file.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxdeTia
{
    public static class ThorHammerVisualTestAutomation
    {
        /// <summary>
        /// Flags are matched against whole arguments, ignoring case.
        /// </summary>
        public const string CommandLineFlag = "--codex-thor-hammer-visual-test";
        public const string RedSwordCommandLineFlag = "--codex-red-sword-visual-test";
        public const string GreenPickaxeCommandLineFlag = "--codex-green-pickaxe-visual-test";
        public const string PinkAxeCommandLineFlag = "--codex-pink-axe-visual-test";
        // MUCK_DIST_DIR points the screenshots at a folder of this machine; the default is the developer's own.
        private static readonly string DistDirectory =
            Environment.GetEnvironmentVariable("MUCK_DIST_DIR") ?? @"C:\Users\galrefen\OneDrive\Documents\Muck\dist";
        /// <summary>
        /// Paths are combined once, when the type initializes, so MUCK_DIST_DIR must be set before
        /// the type is first used.
        /// </summary>
        public static readonly string ScreenshotPath =
            System.IO.Path.Combine(DistDirectory, "captain-bolt-held.png");
        public static readonly string RedSwordScreenshotPath =
            System.IO.Path.Combine(DistDirectory, "red-gem-sword-held.png");
        public static readonly string GreenPickaxeScreenshotPath =
            System.IO.Path.Combine(DistDirectory, "green-gem-pickaxe-held.png");
        public static readonly string PinkAxeScreenshotPath =
            System.IO.Path.Combine(DistDirectory, "pink-gem-axe-held.png");
        /// <summary>
        /// Process-wide stage guards that are never reset once set.
        /// </summary>
        private static bool lobbyStarted;
        private static bool gameStarted;
        private static bool captured;

        /// <summary>
        /// Rereads the command line on each call and returns true if any argument equals any of the
        /// four flags.
        /// </summary>
        public static bool IsEnabled()
        {
            return Environment.GetCommandLineArgs().Any(arg =>
                string.Equals(arg, CommandLineFlag, StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, RedSwordCommandLineFlag, StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, GreenPickaxeCommandLineFlag, StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, PinkAxeCommandLineFlag, StringComparison.OrdinalIgnoreCase));
        }

        [HarmonyPatch(typeof(MenuUI), "Start")]
        private static class MenuStartPatch
        {
            /// <summary>
            /// The postfix runs after the original Start, so the menu exists before the coroutine
            /// is queued on it.
            /// </summary>
            static void Postfix(MenuUI __instance)
            {
                if (IsEnabled())
                {
                    __instance.StartCoroutine(StartLobbyAfterMenuReady(__instance));
                }
            }
        }

        [HarmonyPatch(typeof(SteamLobby), "StartLobby")]
        private static class SteamLobbyStartPatch
        {
            static void Postfix(SteamLobby __instance)
            {
                if (IsEnabled())
                {
                    __instance.StartCoroutine(StartGameAfterLobbyReady());
                }
            }
        }

        [HarmonyPatch(typeof(Hotbar), "Start")]
        private static class HotbarStartPatch
        {
            static void Postfix(Hotbar __instance)
            {
                if (IsEnabled())
                {
                    __instance.StartCoroutine(EquipAndCaptureWhenReady());
                }
            }
        }

        /// <summary>
        /// Waits 1.5 s, then rechecks the guard so a second MenuUI.Start cannot open another lobby.
        /// </summary>
        private static IEnumerator StartLobbyAfterMenuReady(MenuUI menu)
        {
            yield return new WaitForSeconds(1.5f);
            if (!IsEnabled() || lobbyStarted)
            {
                yield break;
            }

            lobbyStarted = true;
            Debug.Log("[GemWeapons] Visual test: starting lobby.");
            menu.StartLobby();
        }

        /// <summary>
        /// Waits 2.5 s and gives up if no SteamLobby instance exists, which leaves gameStarted
        /// false.
        /// </summary>
        private static IEnumerator StartGameAfterLobbyReady()
        {
            yield return new WaitForSeconds(2.5f);
            if (!IsEnabled() || gameStarted || SteamLobby.Instance == null)
            {
                yield break;
            }

            gameStarted = true;
            Debug.Log("[GemWeapons] Visual test: starting game.");
            SteamLobby.Instance.StartGame();
        }

        /// <summary>
        /// Tries up to 120 times at 0.5 s intervals, about 60 s, and quits either way. After
        /// equipping, it waits 2 s before capturing and 1 s more before Application.Quit.
        /// </summary>
        private static IEnumerator EquipAndCaptureWhenReady()
        {
            for (var attempt = 0; attempt < 120; attempt++)
            {
                if (TryEquipTargetItem())
                {
                    yield return new WaitForSeconds(2f);
                    CaptureScreenshot();
                    yield return new WaitForSeconds(1f);
                    Application.Quit();
                    yield break;
                }

                yield return new WaitForSeconds(0.5f);
            }

            Debug.LogWarning("[GemWeapons] Visual test: timed out waiting to equip " + GetTargetItemName() + ".");
            Application.Quit();
        }

        private static bool TryEquipTargetItem()
        {
            // Returns false once a capture has been taken, so a later Hotbar.Start cannot equip
            // again.
            if (captured || InventoryUI.Instance == null || InventoryUI.Instance.hotkeyCells == null || InventoryUI.Instance.hotkeyCells.Length == 0)
            {
                return false;
            }

            if (Hotbar.Instance == null || UseInventory.Instance == null)
            {
                return false;
            }

            var item = ItemManager.Instance?.GetItemByName(GetTargetItemName());
            if (item == null)
            {
                return false;
            }

            // Forces one of the item into the first hotkey cell, then calls UpdateHotbar.
            InventoryUI.Instance.hotkeyCells[0].ForceAddItem(item, 1);
            Hotbar.Instance.UpdateHotbar();

            Debug.Log("[GemWeapons] Visual test: equipped " + item.name + " in hotbar slot 1.");
            return true;
        }

        private static void CaptureScreenshot()
        {
            // captured is set before writing, so the guard holds even if the file operations below
            // throw.
            captured = true;
            var path = GetScreenshotPath();
            var directory = System.IO.Path.GetDirectoryName(path);
            System.IO.Directory.CreateDirectory(directory);
            // The existing file is deleted first, so a failed capture leaves no old file at this
            // path.
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }

            ScreenCapture.CaptureScreenshot(path);

            Debug.Log("[GemWeapons] Visual test: captured screenshot at " + path + ".");
        }

        /// <summary>
        /// The red sword wins over the green pickaxe, then the pink axe. The default item is used
        /// only when none of these flags is present, which means the generic flag.
        /// GetScreenshotPath checks in the same order, so the item and the file match.
        /// </summary>
        private static string GetTargetItemName()
        {
            if (HasCommandLineFlag(RedSwordCommandLineFlag))
            {
                return GemToolDefinitions.RedSword.ItemName;
            }

            if (HasCommandLineFlag(GreenPickaxeCommandLineFlag))
            {
                return GemToolDefinitions.GreenPickaxe.ItemName;
            }

            if (HasCommandLineFlag(PinkAxeCommandLineFlag))
            {
                return GemToolDefinitions.PinkAxe.ItemName;
            }

            return "Captain Bolt";
        }

        private static string GetScreenshotPath()
        {
            if (HasCommandLineFlag(RedSwordCommandLineFlag))
            {
                return RedSwordScreenshotPath;
            }

            if (HasCommandLineFlag(GreenPickaxeCommandLineFlag))
            {
                return GreenPickaxeScreenshotPath;
            }

            if (HasCommandLineFlag(PinkAxeCommandLineFlag))
            {
                return PinkAxeScreenshotPath;
            }

            return ScreenshotPath;
        }

        private static bool HasCommandLineFlag(string flag)
        {
            return Environment.GetCommandLineArgs().Any(arg =>
                string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase));
        }
    }
}
