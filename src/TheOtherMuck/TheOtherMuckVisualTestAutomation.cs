/*
 * Runs an unattended visual test when a command-line flag is present, and does nothing otherwise.
 * Harmony postfixes on menu start, lobby start and hotbar start each launch a coroutine. Together
 * they chain menu, lobby, game, voyage, screenshot and quit. Three static flags make each stage
 * fire at most once per process, even if a patched method runs again. If the game scene never
 * becomes ready, the last stage quits after roughly 90 seconds.
 */
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TheOtherMuck
{
    public static class TheOtherMuckVisualTestAutomation
    {
        // MUCK_DIST_DIR points the screenshot at a folder of this machine; the default is the developer's own.
        public static readonly string ScreenshotPath = Path.Combine(
            System.Environment.GetEnvironmentVariable("MUCK_DIST_DIR") ?? @"C:\Users\player\OneDrive\Documents\Muck\dist",
            "the-other-muck-visual-test.png");
        /// <summary>
        /// Each argument is compared whole and case-insensitively.
        /// "--CODEX-THE-OTHER-MUCK-VISUAL-TEST" matches, but the flag with "=1" appended does not.
        /// </summary>
        public const string CommandLineFlag = "--codex-the-other-muck-visual-test";

        /// <summary>
        /// Nothing resets these flags, so a second visit to the menu does not start another lobby.
        /// </summary>
        private static bool lobbyStarted;
        private static bool gameStarted;
        private static bool voyageStarted;

        public static bool IsEnabled()
        {
            return System.Environment.GetCommandLineArgs()
                .Any(arg => string.Equals(
                    arg,
                    CommandLineFlag,
                    System.StringComparison.OrdinalIgnoreCase));
        }

        [HarmonyPatch(typeof(MenuUI), "Start")]
        private static class MenuStartPatch
        {
            /// <summary>
            /// Runs after `MenuUI.Start`, and hosts the delay coroutine on the menu object itself.
            /// </summary>
            private static void Postfix(MenuUI __instance)
            {
                if (!IsEnabled()) return;
                __instance.StartCoroutine(StartLobbyAfterMenuReady(__instance));
            }
        }

        private static IEnumerator StartLobbyAfterMenuReady(MenuUI menu)
        {
            yield return new WaitForSeconds(1.5f);
            // The flag is set before `StartLobby`, so a coroutine started again later stops here
            // instead of opening a second lobby.
            if (!IsEnabled() || lobbyStarted) yield break;
            lobbyStarted = true;
            Debug.Log("[TheOtherMuck] Visual test: starting lobby.");
            menu.StartLobby();
        }

        [HarmonyPatch(typeof(SteamLobby), "StartLobby")]
        private static class SteamLobbyStartPatch
        {
            private static void Postfix(SteamLobby __instance)
            {
                if (!IsEnabled()) return;
                __instance.StartCoroutine(StartGameAfterLobbyReady());
            }
        }

        private static IEnumerator StartGameAfterLobbyReady()
        {
            yield return new WaitForSeconds(2.5f);
            // `gameStarted` is set only after these checks pass. A missing `SteamLobby.Instance`
            // therefore leaves the stage open for a later lobby start.
            if (!IsEnabled() || gameStarted || SteamLobby.Instance == null) yield break;
            gameStarted = true;
            Debug.Log("[TheOtherMuck] Visual test: starting game.");
            SteamLobby.Instance.StartGame();
        }

        [HarmonyPatch(typeof(Hotbar), "Start")]
        private static class HotbarStartPatch
        {
            private static void Postfix(Hotbar __instance)
            {
                if (!IsEnabled()) return;
                __instance.StartCoroutine(TravelCaptureAndQuit());
            }
        }

        private static IEnumerator TravelCaptureAndQuit()
        {
            // Polls every 0.5 s for up to 180 attempts, which is about 90 s in total.
            for (int attempt = 0; attempt < 180; attempt++)
            {
                // Covers a second `Hotbar` start during the same run, which finds the voyage
                // already begun and exits.
                if (voyageStarted) yield break;

                if (CanStartVoyage())
                {
                    voyageStarted = true;
                    Debug.Log("[TheOtherMuck] Visual test: starting direct voyage.");
                    TheOtherMuckRuntime.HandleBobDefeated();
                    TheOtherMuckRuntime.BeginVoyage();
                    // Allows 16 s for the voyage before logging and capturing.
                    yield return new WaitForSeconds(16f);
                    LogLocalPlayerPosition("after 16 seconds");
                    LogActiveEnemies("after 16 seconds");
                    CaptureScreenshot();
                    // `ScreenCapture` writes the image at the end of a frame. The extra second
                    // lets the write finish before the application quits.
                    yield return new WaitForSeconds(1f);
                    Application.Quit();
                    yield break;
                }

                yield return new WaitForSeconds(0.5f);
            }

            Debug.LogWarning("[TheOtherMuck] Visual test: timed out waiting for game scene.");
            Application.Quit();
        }

        private static bool CanStartVoyage()
        {
            // The checks short-circuit in order, so `players.Count` is read only when `players` is
            // non-null.
            return GameManager.instance != null
                && GameManager.state == GameManager.GameState.Game
                && GameManager.players != null
                && GameManager.players.Count > 0
                && PlayerMovement.Instance != null
                && ResourceManager.Instance != null;
        }

        private static void LogLocalPlayerPosition(string label)
        {
            if (PlayerMovement.Instance == null)
            {
                Debug.LogWarning(
                    "[TheOtherMuck] Visual test: no local player " + label + ".");
                return;
            }

            Vector3 position = PlayerMovement.Instance.transform.position;
            Debug.Log(
                "[TheOtherMuck] Visual test: local player " + label
                    + " at " + FormatVector(position) + ".");
        }

        private static void LogActiveEnemies(string label)
        {
            if (MobManager.Instance == null)
            {
                Debug.LogWarning(
                    "[TheOtherMuck] Visual test: no mob manager " + label + ".");
                return;
            }

            Debug.Log(
                "[TheOtherMuck] Visual test: active enemies " + label + ": "
                    + MobManager.Instance.GetActiveEnemies() + ".");
        }

        private static void CaptureScreenshot()
        {
            // Creates the target folder if it is missing. It also removes any earlier image, so
            // the file at this path comes only from this run's capture.
            Directory.CreateDirectory(Path.GetDirectoryName(ScreenshotPath));
            if (File.Exists(ScreenshotPath)) File.Delete(ScreenshotPath);
            ScreenCapture.CaptureScreenshot(ScreenshotPath);
            Debug.Log("[TheOtherMuck] Visual test: captured screenshot at "
                + ScreenshotPath + ".");
        }

        private static string FormatVector(Vector3 vector)
        {
            // Each component is rounded to two decimals in the current culture. For example, (1.5,
            // 2, -3.456) becomes "(1.50, 2.00, -3.46)".
            return "(" + vector.x.ToString("0.00") + ", "
                + vector.y.ToString("0.00") + ", "
                + vector.z.ToString("0.00") + ")";
        }
    }
}
