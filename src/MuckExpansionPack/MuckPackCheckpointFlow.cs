/*
 * Drives the checkpoint-continuation flow for a Harmony-patched Muck session.
 * MuckPackCheckpointFlowPolicy holds pure predicates for the session state machine (Idle to
 * ContinueReady to Starting to Restoring to Active, with any non-Idle state able to fall back to
 * Idle), restore readiness, game-over offers and menu routing. MuckPackCheckpointPatches hooks
 * game, menu, Steam lobby and networking methods and hands them to runtime and UI helpers. Its
 * static flags are shared between prefixes, postfixes and finalizers, so a lobby close that passes
 * through MenuUI.LeaveLobby, LobbyVisuals.CloseLobby and SteamManager.leaveLobby resets state
 * once, and a short frame window stops a deferred vanilla close from undoing an internal Back
 * transition.
 */
namespace MuckExpansionPack
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using HarmonyLib;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// Immutable pairing of a save path, its loaded save and a recovery flag; a null path is stored
    /// as an empty string, so readers of Path need no null check.
    /// </summary>
    public sealed class MuckPackCheckpointCandidate
    {
        public MuckPackCheckpointCandidate(
            string path,
            MuckPackCheckpointSave save,
            bool isRecovery)
        {
            Path = path ?? string.Empty;
            Save = save;
            IsRecovery = isRecovery;
        }

        public string Path { get; }
        public MuckPackCheckpointSave Save { get; }
        public bool IsRecovery { get; }
    }

    public sealed class MuckPackCheckpointSelection
    {
        /// <summary>
        /// A null source path becomes an empty string, as in the candidate class.
        /// </summary>
        public MuckPackCheckpointSelection(string sourcePath, bool isRecovery)
        {
            SourcePath = sourcePath ?? string.Empty;
            IsRecovery = isRecovery;
        }

        public string SourcePath { get; }
        public bool IsRecovery { get; }
        public bool WritesNormalSlot { get; }
    }

    public static class MuckPackCheckpointFlowPolicy
    {
        /// <summary>
        /// Only the host may choose a group continuation, and only when eligible; a client always
        /// gets false.
        /// </summary>
        public static bool CanChooseGroupContinuation(
            bool isHost,
            bool eligible)
        {
            return isHost && eligible;
        }

        /// <summary>
        /// A host quitting ends the whole session; any other player leaves only locally.
        /// </summary>
        public static MuckPackGameOverQuitScope GetQuitScope(bool isHost)
        {
            return isHost
                ? MuckPackGameOverQuitScope.WholeSession
                : MuckPackGameOverQuitScope.LocalPlayer;
        }

        /// <summary>
        /// Returns activePath unchanged when it is non-blank and either the file is valid or an
        /// in-memory checkpoint can stand in for it; otherwise null, which callers must read as no
        /// exact continuation. Example: ("slot", false, true) gives "slot", while ("  ", true,
        /// true) gives null.
        /// </summary>
        public static string ChooseExactContinuationPath(
            string activePath,
            bool activeValid,
            bool inMemoryCheckpointAvailable)
        {
            return string.IsNullOrWhiteSpace(activePath)
                   || !(activeValid || inMemoryCheckpointAvailable)
                ? null
                : activePath;
        }

        /// <summary>
        /// Generations must be positive and strictly rising: an incoming 0 or negative value is
        /// ignored, and with current 3 an incoming 3 is treated as a duplicate and rejected while 4
        /// is applied.
        /// </summary>
        public static bool ShouldApplyAutomaticRestartGeneration(
            int currentGeneration,
            int incomingGeneration)
        {
            return incomingGeneration > 0
                   && incomingGeneration > currentGeneration;
        }

        /// <summary>
        /// Returns a player to a fresh lobby entry before regroup: all four flags off, hp 100,
        /// total armor 0, every powerup count zeroed, every armor slot -1 and every stat 0. A null
        /// player or any null array or dictionary is skipped.
        /// </summary>
        public static void ResetPlayerForRegroup(Player player)
        {
            if (player == null)
            {
                return;
            }

            player.joined = false;
            player.ready = false;
            player.loading = false;
            player.dead = false;
            player.currentHp = 100;
            player.totalArmor = 0;
            if (player.powerups != null)
            {
                Array.Clear(player.powerups, 0, player.powerups.Length);
            }

            if (player.armor != null)
            {
                for (var index = 0; index < player.armor.Length; index++)
                {
                    player.armor[index] = -1;
                }
            }

            if (player.stats != null)
            {
                // The keys are copied into a list first, because assigning into the dictionary
                // while enumerating its live Keys view can invalidate the enumerator and throw.
                foreach (var key
                    in new List<string>(player.stats.Keys))
                {
                    player.stats[key] = 0;
                }
            }
        }

        /// <summary>
        /// Selection is open while Idle or ContinueReady; during an Active run only the host may
        /// reselect, and only after game over. Starting and Restoring always refuse.
        /// </summary>
        public static bool CanSelectCheckpoint(
            MuckPackCheckpointSessionState state,
            bool host,
            bool gameOver)
        {
            return state == MuckPackCheckpointSessionState.Idle
                   || state == MuckPackCheckpointSessionState.ContinueReady
                   || (state == MuckPackCheckpointSessionState.Active
                       && host
                       && gameOver);
        }

        /// <summary>
        /// Transition table. Every state except Idle may reset to Idle, so Idle to Idle reports
        /// false. Otherwise each state has a fixed set of next states: Idle to ContinueReady,
        /// ContinueReady to Starting, Starting to Restoring, Restoring to Active or back to
        /// ContinueReady, and Active to ContinueReady for another continuation. Any other pair
        /// falls through to false.
        /// </summary>
        public static bool CanTransition(
            MuckPackCheckpointSessionState from,
            MuckPackCheckpointSessionState to)
        {
            if (to == MuckPackCheckpointSessionState.Idle)
            {
                return from != MuckPackCheckpointSessionState.Idle;
            }

            switch (from)
            {
                case MuckPackCheckpointSessionState.Idle:
                    return to == MuckPackCheckpointSessionState.ContinueReady;
                case MuckPackCheckpointSessionState.ContinueReady:
                    return to == MuckPackCheckpointSessionState.Starting;
                case MuckPackCheckpointSessionState.Starting:
                    return to == MuckPackCheckpointSessionState.Restoring;
                case MuckPackCheckpointSessionState.Restoring:
                    return to == MuckPackCheckpointSessionState.Active
                           || to == MuckPackCheckpointSessionState.ContinueReady;
                case MuckPackCheckpointSessionState.Active:
                    return to == MuckPackCheckpointSessionState.ContinueReady;
            }

            return false;
        }

        public static bool ShouldStartRestore(
            MuckPackCheckpointSessionState state)
        {
            return state == MuckPackCheckpointSessionState.Starting;
        }

        /// <summary>
        /// Scheduling needs both the Starting state, checked through ShouldStartRestore, and a
        /// coroutine owner to run the restore on.
        /// </summary>
        public static bool ShouldScheduleRestore(
            MuckPackCheckpointSessionState state,
            bool hasLoadedCheckpoint,
            bool hasCoroutineOwner)
        {
            return ShouldStartRestore(state) && hasCoroutineOwner;
        }

        /// <summary>
        /// First restore stage: world, GameManager and ItemManager must all be ready; a null
        /// readiness object counts as not ready.
        /// </summary>
        public static bool IsWorldRestoreStageReady(
            MuckPackCheckpointRestoreReadiness readiness)
        {
            return readiness != null
                   && readiness.WorldReady
                   && readiness.GameManagerReady
                   && readiness.ItemManagerReady;
        }

        /// <summary>
        /// Second stage, gated separately from the world stage on the seven player and UI
        /// components; a null readiness object gives false.
        /// </summary>
        public static bool IsPlayerRestoreStageReady(
            MuckPackCheckpointRestoreReadiness readiness)
        {
            return readiness != null
                   && readiness.PlayerManagerReady
                   && readiness.PlayerMovementReady
                   && readiness.PlayerStatusReady
                   && readiness.InventoryUiReady
                   && readiness.HotbarReady
                   && readiness.PowerupInventoryReady
                   && readiness.PowerupUiReady;
        }

        /// <summary>
        /// The initialized persistent item manager is reused only for a candidate that does not
        /// belong to the active network controller; a candidate tied to the active controller is
        /// never redirected, and an uninitialized persistent manager is never reused.
        /// </summary>
        public static bool ShouldReusePersistentItemManager(
            bool candidateBelongsToActiveNetworkController,
            bool persistentManagerInitialized)
        {
            return !candidateBelongsToActiveNetworkController
                   && persistentManagerInitialized;
        }

        /// <summary>
        /// The loading overlay is held only while Restoring, so it drops once the state moves to
        /// Active or back to ContinueReady.
        /// </summary>
        public static bool ShouldHoldLoadingOverlay(
            MuckPackCheckpointSessionState state)
        {
            return state == MuckPackCheckpointSessionState.Restoring;
        }

        /// <summary>
        /// Any positive powerup count maps to one UI entry and zero or negative to none, so a stack
        /// of 5 creates 1 entry, not 5.
        /// </summary>
        public static int GetPowerupUiEntryCreationCount(int amount)
        {
            return amount > 0 ? 1 : 0;
        }

        /// <summary>
        /// Builds readable names of every unmet dependency for logging, in a fixed order that
        /// follows the two stage checks. A null readiness object reports all ten names, and an
        /// empty list means both stage checks would pass.
        /// </summary>
        public static IReadOnlyList<string> GetMissingRestoreDependencies(
            MuckPackCheckpointRestoreReadiness readiness)
        {
            var missing = new List<string>();
            if (readiness == null || !readiness.WorldReady)
            {
                missing.Add("World");
            }

            if (readiness == null || !readiness.GameManagerReady)
            {
                missing.Add("GameManager");
            }

            if (readiness == null || !readiness.ItemManagerReady)
            {
                missing.Add("ItemManager");
            }

            if (readiness == null || !readiness.PlayerManagerReady)
            {
                missing.Add("PlayerManager");
            }

            if (readiness == null || !readiness.PlayerMovementReady)
            {
                missing.Add("PlayerMovement");
            }

            if (readiness == null || !readiness.PlayerStatusReady)
            {
                missing.Add("PlayerStatus");
            }

            if (readiness == null || !readiness.InventoryUiReady)
            {
                missing.Add("InventoryUI");
            }

            if (readiness == null || !readiness.HotbarReady)
            {
                missing.Add("Hotbar");
            }

            if (readiness == null || !readiness.PowerupInventoryReady)
            {
                missing.Add("PowerupInventory");
            }

            if (readiness == null || !readiness.PowerupUiReady)
            {
                missing.Add("PowerupUI");
            }

            return missing;
        }

        /// <summary>
        /// A lobby-mode signal cannot interrupt a continuation that is Starting, Restoring or
        /// Active; those states come back unchanged. From Idle or ContinueReady the signal decides:
        /// continuing gives ContinueReady, otherwise Idle.
        /// </summary>
        public static MuckPackCheckpointSessionState ResolveLobbyModeSignal(
            MuckPackCheckpointSessionState current,
            bool continuing)
        {
            if (current == MuckPackCheckpointSessionState.Starting
                || current == MuckPackCheckpointSessionState.Restoring
                || current == MuckPackCheckpointSessionState.Active)
            {
                return current;
            }

            return continuing
                ? MuckPackCheckpointSessionState.ContinueReady
                : MuckPackCheckpointSessionState.Idle;
        }

        /// <summary>
        /// Checkpoint settings apply only when a checkpoint is selected and the session has left
        /// Idle.
        /// </summary>
        public static bool ShouldUseCheckpointSettings(
            MuckPackCheckpointSessionState state,
            bool hasSelectedCheckpoint)
        {
            return hasSelectedCheckpoint
                   && state != MuckPackCheckpointSessionState.Idle;
        }

        /// <summary>
        /// Offers Continue only when winnerId is exactly -2, the checkpoint belongs to the current
        /// run and the save is valid.
        /// </summary>
        public static bool ShouldOfferGameOverContinue(
            int winnerId,
            bool checkpointForCurrentRun,
            bool validSave)
        {
            return winnerId == -2
                   && checkpointForCurrentRun
                   && validSave;
        }

        /// <summary>
        /// A null context and a winner id of -3 are rejected; any other id passes the id test. The
        /// run must also have entered the other Muck, not be finally complete, and have a valid
        /// checkpoint for the current run.
        /// </summary>
        public static bool ShouldOfferGameOverContinue(
            MuckPackGameOverContext context)
        {
            return context != null
                   && context.WinnerId != -3
                   && context.EnteredOtherMuck
                   && !context.FinalComplete
                   && context.CheckpointForCurrentRun
                   && context.ValidSave;
        }

        /// <summary>
        /// Victory overrides everything and gives no route. Otherwise a prepared game-over continue
        /// regroups in the existing lobby, and the replacement chooser opens only when no continue
        /// is prepared. Example: (true, true, false) gives RegroupExistingLobby, not
        /// ChooseReplacement.
        /// </summary>
        public static MuckPackCheckpointMenuRoute ChooseMenuRoute(
            bool gameOverContinuePrepared,
            bool replacementRequired,
            bool victory)
        {
            if (victory)
            {
                return MuckPackCheckpointMenuRoute.None;
            }

            if (gameOverContinuePrepared)
            {
                return MuckPackCheckpointMenuRoute.RegroupExistingLobby;
            }

            return replacementRequired
                ? MuckPackCheckpointMenuRoute.ChooseReplacement
                : MuckPackCheckpointMenuRoute.None;
        }

        /// <summary>
        /// Redirects only when the regroup route is active and the scene name matches
        /// TestSteamLobby exactly, with case-sensitive comparison; every other scene or route loads
        /// normally.
        /// </summary>
        public static bool ShouldRedirectToShippedMenu(
            string sceneName,
            MuckPackCheckpointMenuRoute route)
        {
            return route == MuckPackCheckpointMenuRoute.RegroupExistingLobby
                   && string.Equals(
                       sceneName,
                       "TestSteamLobby",
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// All four conditions must hold: ContinueReady state, a selected checkpoint, a ready
        /// handshake and client acknowledgement.
        /// </summary>
        public static bool CanBeginContinuationStart(
            MuckPackCheckpointSessionState state,
            bool hasSelectedCheckpoint,
            bool handshakeReady,
            bool clientsAcknowledged)
        {
            return state == MuckPackCheckpointSessionState.ContinueReady
                   && hasSelectedCheckpoint
                   && handshakeReady
                   && clientsAcknowledged;
        }

        /// <summary>
        /// Normal start settings apply in Idle, for a fresh game, and in Starting; ContinueReady,
        /// Restoring and Active skip them.
        /// </summary>
        public static bool ShouldApplyStartSettings(
            MuckPackCheckpointSessionState state)
        {
            return state == MuckPackCheckpointSessionState.Idle
                   || state == MuckPackCheckpointSessionState.Starting;
        }

        /// <summary>
        /// A slot choice commits only in ContinueSlots mode, on the host, for the matching
        /// generation, once the lobby is ready and the save has loaded.
        /// </summary>
        public static bool CanCommitLobbySelection(
            MuckPackLobbyMode mode,
            bool isHost,
            bool generationMatches,
            bool lobbyReady,
            bool saveLoaded)
        {
            return mode == MuckPackLobbyMode.ContinueSlots
                   && isHost
                   && generationMatches
                   && lobbyReady
                   && saveLoaded;
        }

        /// <summary>
        /// The picker closes exactly when a selection has committed.
        /// </summary>
        public static bool ShouldDismissSlotPicker(bool selectionCommitted)
        {
            return selectionCommitted;
        }

        /// <summary>
        /// Revisions at or above the current one apply, so a re-sent equal revision is accepted
        /// again while older ones are dropped. With current 5, incoming 5 applies and 4 does not.
        /// </summary>
        public static bool ShouldApplyLobbyModeRevision(
            int currentRevision,
            int incomingRevision)
        {
            return incomingRevision >= currentRevision;
        }

        /// <summary>
        /// A found snapshot always gives Existing, for host and client alike; without one, only an
        /// explicit allowance turns the player into a new joining client, otherwise Failure.
        /// </summary>
        public static MuckPackCheckpointPlayerResolution
            ClassifyPlayerResolution(
                bool isHost,
                bool snapshotFound,
                bool explicitlyAllowNewClient)
        {
            if (snapshotFound)
            {
                return MuckPackCheckpointPlayerResolution.Existing;
            }

            return explicitlyAllowNewClient
                ? MuckPackCheckpointPlayerResolution.NewJoiningClient
                : MuckPackCheckpointPlayerResolution.Failure;
        }
    }

    [HarmonyPatch]
    internal static class MuckPackCheckpointPatches
    {
        /// <summary>
        /// Set while a CloseLobby of ours is running, so the nested MenuUI.LeaveLobby and
        /// CloseLobby prefixes let vanilla run instead of routing Back again; the CloseLobby
        /// finalizer clears it.
        /// </summary>
        private static bool lobbyVisualCloseInProgress;
        /// <summary>
        /// Together with fullCloseCleanupDone, arms CompleteFullCloseCleanup so it runs at most
        /// once per armed close, whichever postfix reaches it first.
        /// </summary>
        private static bool fullCloseResetPending;
        private static bool fullCloseCleanupDone;
        /// <summary>
        /// Depth of nested GameManager.LeaveGame calls; while above zero, every lobby prefix lets
        /// vanilla run untouched.
        /// </summary>
        private static int gameExitDepth;
        /// <summary>
        /// The suppression window starts at the arming frame and ends at the until-frame; -1 means
        /// disarmed.
        /// </summary>
        private static int internalBackSuppressionFrame = -1;
        private static int internalBackSuppressionUntilFrame = -1;

        [HarmonyPatch(
            typeof(ItemManager),
            nameof(ItemManager.InitAllItems))]
        [HarmonyPrefix]
        private static bool ItemManagerInitAllItemsPrefix(
            ItemManager __instance)
        {
            // A false result from the runtime skips vanilla InitAllItems, while true lets it run.
            return MuckPackCheckpointRuntime
                .PrepareItemManagerInitialization(__instance);
        }

        [HarmonyPatch(typeof(MenuUI), nameof(MenuUI.Start))]
        [HarmonyPostfix]
        private static void MenuStartPostfix(MenuUI __instance)
        {
            MuckPackCheckpointUi.OnMenuStarted(__instance);
        }

        [HarmonyPatch(typeof(GameoverUI), nameof(GameoverUI.Awake))]
        [HarmonyPostfix]
        private static void GameoverAwakePostfix(GameoverUI __instance)
        {
            MuckPackCheckpointUi.AddGameOverControls(__instance);
        }

        [HarmonyPatch(
            typeof(GameManager),
            nameof(GameManager.ShowEndScreen))]
        [HarmonyPrefix]
        private static void ShowEndScreenPrefix()
        {
            // Runs before vanilla ShowEndScreen, so the game-over context is captured before the
            // end screen is built; the postfix then adds the controls.
            MuckPackCheckpointRuntime.CaptureGameOverContext();
        }

        [HarmonyPatch(
            typeof(GameManager),
            nameof(GameManager.ShowEndScreen))]
        [HarmonyPostfix]
        private static void ShowEndScreenPostfix()
        {
            // Skips adding controls when there is no game manager or game-over UI object.
            if (GameManager.instance?.gameoverUi == null)
            {
                return;
            }

            MuckPackCheckpointUi.AddGameOverControls(
                GameManager.instance.gameoverUi.GetComponent<GameoverUI>());
        }

        [HarmonyPatch(
            typeof(GameManager),
            nameof(GameManager.ReturnToMenu))]
        [HarmonyPrefix]
        private static void ReturnToMenuPrefix()
        {
            // Offhand state is cleaned before the checkpoint runtime prepares the quit.
            MuckPackOffhandRuntime.CleanupSession();
            MuckPackCheckpointRuntime.PrepareGameOverQuit();
        }

        [HarmonyPatch(
            typeof(SceneManager),
            nameof(SceneManager.LoadScene),
            typeof(string))]
        [HarmonyPrefix]
        private static bool SceneManagerLoadSceneByNamePrefix(
            string sceneName)
        {
            // Returning false skips the vanilla load of the named scene; build index 0 is loaded
            // instead.
            if (!MuckPackCheckpointRuntime.ShouldRedirectLobbyScene(sceneName))
            {
                return true;
            }

            MuckPackRuntime.LogInfo(
                "Redirecting unavailable TestSteamLobby scene to the shipped menu for checkpoint regroup.");
            SceneManager.LoadScene(0);
            return false;
        }

        [HarmonyPatch(
            typeof(GameManager),
            nameof(GameManager.LeaveGame))]
        [HarmonyPrefix]
        private static void LeaveGamePrefix()
        {
            // Entering a game exit clears any internal Back window, so a stale window cannot
            // swallow the lobby leave that leaving the game triggers, and arms the full-close
            // reset.
            gameExitDepth++;
            internalBackSuppressionFrame = -1;
            internalBackSuppressionUntilFrame = -1;
            ArmFullCloseCleanup();
            MuckPackOffhandRuntime.CleanupSession();
            // Quit preparation for checkpoints happens only when leaving from game over.
            if (GameManager.state == GameManager.GameState.GameOver)
            {
                MuckPackCheckpointRuntime.PrepareGameOverQuit();
            }
        }

        [HarmonyPatch(
            typeof(MenuUI),
            nameof(MenuUI.StartLobby))]
        [HarmonyPrefix]
        private static bool MenuStartLobbyPrefix()
        {
            // The currently selected UI object is passed for the check; a refusal skips both
            // vanilla StartLobby and lobby-start preparation.
            if (!MuckPackCheckpointUi.TryBeginLobbyCreation(
                UnityEngine.EventSystems.EventSystem.current != null
                    ? UnityEngine.EventSystems.EventSystem.current
                        .currentSelectedGameObject
                    : null))
            {
                return false;
            }

            MuckPackCheckpointRuntime.PrepareLobbyStart();
            return true;
        }

        [HarmonyPatch(
            typeof(GameManager),
            nameof(GameManager.LeaveGame))]
        [HarmonyFinalizer]
        private static Exception LeaveGameFinalizer(Exception __exception)
        {
            // Runs even when LeaveGame throws, so the depth always unwinds; Math.Max keeps it from
            // going below zero, and the exception is returned unchanged to be rethrown.
            gameExitDepth = Math.Max(0, gameExitDepth - 1);
            return __exception;
        }

        [HarmonyPatch(
            typeof(MenuUI),
            nameof(MenuUI.LeaveGame))]
        [HarmonyPrefix]
        private static bool MenuLeaveGamePrefix()
        {
            // During a game exit vanilla leaves without routing.
            if (gameExitDepth > 0)
            {
                return true;
            }

            var gameplayActive = MuckPackLobbyNavigationPolicy.IsGameplayActive(
                GameManager.instance != null,
                GameManager.instance != null
                && GameManager.state == GameManager.GameState.Game,
                GameManager.state == GameManager.GameState.GameOver);
            // For a host whose lobby navigation is intercepted, ConsumeTransition arms suppression
            // and skips vanilla, SuppressRepeatedAction skips vanilla, and any other decision lets
            // it run.
            if (MuckPackLobbyNavigationPolicy
                    .ShouldInterceptSteamLobbyLeave(
                        MuckPackCheckpointUi.CurrentMode,
                        MuckPackCheckpointUi.HasActiveLobby,
                        gameplayActive)
                && MuckPackLobbyUi.IsLobbyHost())
            {
                var decision = MuckPackCheckpointUi
                    .HandleLobbyBack(Time.frameCount);
                if (decision
                    == MuckPackLobbyBackDecision.ConsumeTransition)
                {
                    ArmInternalBackSuppression();
                    MuckPackRuntime.LogInfo(
                        "Intercepted MenuUI.LeaveGame for internal Back transition.");
                    return false;
                }

                return decision
                       != MuckPackLobbyBackDecision.SuppressRepeatedAction;
            }

            // A client leaving an active lobby arms the reset so a later postfix performs it.
            if (!MuckPackLobbyUi.IsLobbyHost()
                && MuckPackCheckpointUi.HasActiveLobby)
            {
                ArmFullCloseCleanup();
            }

            return true;
        }

        [HarmonyPatch(
            typeof(SteamManager),
            nameof(SteamManager.leaveLobby))]
        [HarmonyPrefix]
        private static bool SteamManagerLeaveLobbyPrefix()
        {
            if (gameExitDepth > 0)
            {
                return true;
            }

            var gameplayActive = MuckPackLobbyNavigationPolicy.IsGameplayActive(
                GameManager.instance != null,
                GameManager.instance != null
                && GameManager.state == GameManager.GameState.Game,
                GameManager.state == GameManager.GameState.GameOver);
            // An in-game leave arms the reset and always proceeds; it is checked before the
            // suppression window, so it is never swallowed.
            if (gameplayActive)
            {
                ArmFullCloseCleanup();
                return true;
            }

            // A deferred vanilla Steam leave arriving within the window after an internal Back is
            // skipped.
            if (TryConsumeInternalBackSuppression())
            {
                return false;
            }

            if (MuckPackLobbyNavigationPolicy
                    .ShouldInterceptSteamLobbyLeave(
                        MuckPackCheckpointUi.CurrentMode,
                        MuckPackCheckpointUi.HasActiveLobby,
                        gameplayActive)
                && MuckPackLobbyUi.IsLobbyHost())
            {
                var decision = MuckPackCheckpointUi
                    .HandleLobbyBack(Time.frameCount);
                if (decision
                    == MuckPackLobbyBackDecision.ConsumeTransition)
                {
                    ArmInternalBackSuppression();
                    MuckPackRuntime.LogInfo(
                        "Intercepted direct Steam lobby leave for internal Back transition.");
                    return false;
                }

                // Before the Steam leave runs, the lobby visuals are closed through CloseLobby;
                // its prefix lets the call pass because the in-progress flag is set, and its
                // postfix runs the reset. With no visuals the reset runs here directly. The Steam
                // leave itself still runs unless the action was a repeat.
                if (MuckPackLobbyNavigationPolicy
                        .ShouldForceVisualCloseBeforeSteamLeave(
                            MuckPackCheckpointUi.CurrentMode,
                            MuckPackCheckpointUi.HasActiveLobby,
                            GameManager.instance != null,
                            gameplayActive))
                {
                    fullCloseResetPending = true;
                    fullCloseCleanupDone = false;
                    if (LobbyVisuals.Instance != null
                        && !lobbyVisualCloseInProgress)
                    {
                        lobbyVisualCloseInProgress = true;
                        MuckPackRuntime.LogInfo(
                            "Forcing vanilla lobby visual cleanup before menu-state Steam lobby leave.");
                        LobbyVisuals.Instance.CloseLobby();
                    }
                    else if (LobbyVisuals.Instance == null)
                    {
                        CompleteFullCloseCleanup();
                    }
                }

                return decision
                       != MuckPackLobbyBackDecision.SuppressRepeatedAction;
            }

            if (!MuckPackLobbyUi.IsLobbyHost()
                && MuckPackCheckpointUi.HasActiveLobby)
            {
                ArmFullCloseCleanup();
            }

            return true;
        }

        [HarmonyPatch(
            typeof(SteamManager),
            nameof(SteamManager.leaveLobby))]
        [HarmonyPostfix]
        private static void SteamManagerLeaveLobbyPostfix(
            bool __runOriginal)
        {
            // __runOriginal is false when a prefix skipped the leave, so the reset waits for a
            // leave that really happened.
            if (__runOriginal)
            {
                CompleteFullCloseCleanup();
            }
        }

        [HarmonyPatch(
            typeof(MenuUI),
            nameof(MenuUI.LeaveLobby))]
        [HarmonyPrefix]
        private static bool MenuLeaveLobbyPrefix()
        {
            if (gameExitDepth > 0)
            {
                return true;
            }

            // Swallows the deferred vanilla LeaveLobby that follows an internal Back transition.
            if (TryConsumeInternalBackSuppression())
            {
                return false;
            }

            // A nested call during our own visual close passes straight to vanilla.
            if (lobbyVisualCloseInProgress)
            {
                return true;
            }

            if (!MuckPackLobbyUi.IsLobbyHost())
            {
                if (MuckPackCheckpointUi.HasActiveLobby)
                {
                    ArmFullCloseCleanup();
                }

                return true;
            }

            // For the host, any decision other than AllowFullClose blocks vanilla, and only
            // ConsumeTransition opens the suppression window.
            var decision = MuckPackCheckpointUi.HandleLobbyBack(Time.frameCount);
            if (decision != MuckPackLobbyBackDecision.AllowFullClose)
            {
                if (decision
                    == MuckPackLobbyBackDecision.ConsumeTransition)
                {
                    ArmInternalBackSuppression();
                }

                return false;
            }

            // On a full close with visuals present, CloseLobby is run directly and vanilla
            // LeaveLobby is skipped; the CloseLobby postfix performs the reset. Without visuals
            // vanilla runs and the LeaveLobby postfix resets.
            fullCloseResetPending = true;
            fullCloseCleanupDone = false;
            if (LobbyVisuals.Instance != null)
            {
                lobbyVisualCloseInProgress = true;
                LobbyVisuals.Instance.CloseLobby();
                return false;
            }

            return true;
        }

        [HarmonyPatch(
            typeof(LobbyVisuals),
            nameof(LobbyVisuals.CloseLobby))]
        [HarmonyPrefix]
        private static bool LobbyVisualsCloseLobbyPrefix()
        {
            if (gameExitDepth > 0)
            {
                return true;
            }

            if (TryConsumeInternalBackSuppression())
            {
                return false;
            }

            if (lobbyVisualCloseInProgress)
            {
                return true;
            }

            if (!MuckPackLobbyUi.IsLobbyHost())
            {
                if (MuckPackCheckpointUi.HasActiveLobby)
                {
                    ArmFullCloseCleanup();
                }

                return true;
            }

            var decision = MuckPackCheckpointUi.HandleLobbyBack(Time.frameCount);
            if (decision != MuckPackLobbyBackDecision.AllowFullClose)
            {
                if (decision
                    == MuckPackLobbyBackDecision.ConsumeTransition)
                {
                    ArmInternalBackSuppression();
                }

                return false;
            }

            // A host full close entering here directly marks the close as ours so nested leave
            // calls pass, and arms the reset for the postfix.
            lobbyVisualCloseInProgress = true;
            fullCloseResetPending = true;
            fullCloseCleanupDone = false;
            return true;
        }

        [HarmonyPatch(
            typeof(MenuUI),
            nameof(MenuUI.LeaveLobby))]
        [HarmonyPostfix]
        private static void MenuLeaveLobbyPostfix(bool __runOriginal)
        {
            if (__runOriginal)
            {
                CompleteFullCloseCleanup();
            }
        }

        [HarmonyPatch(
            typeof(LobbyVisuals),
            nameof(LobbyVisuals.CloseLobby))]
        [HarmonyPostfix]
        private static void LobbyVisualsCloseLobbyPostfix()
        {
            // Called unconditionally, but the cleanup does nothing unless a close has armed it.
            CompleteFullCloseCleanup();
        }

        [HarmonyPatch(
            typeof(MenuUI),
            nameof(MenuUI.LeaveLobby))]
        [HarmonyFinalizer]
        private static Exception MenuLeaveLobbyFinalizer(Exception __exception)
        {
            // On failure the reset is disarmed so an unrelated later postfix cannot reset state
            // for a close that did not complete.
            if (__exception != null)
            {
                MuckPackRuntime.LogWarning(
                    "Lobby menu-close routing failed: "
                    + __exception.Message);
                fullCloseResetPending = false;
                fullCloseCleanupDone = false;
                lobbyVisualCloseInProgress = false;
            }

            return __exception;
        }

        [HarmonyPatch(
            typeof(LobbyVisuals),
            nameof(LobbyVisuals.CloseLobby))]
        [HarmonyFinalizer]
        private static Exception LobbyVisualsCloseLobbyFinalizer(
            Exception __exception)
        {
            if (__exception != null)
            {
                MuckPackRuntime.LogWarning(
                    "Lobby full-close routing failed: "
                    + __exception.Message);
                fullCloseResetPending = false;
                fullCloseCleanupDone = false;
            }

            // Cleared whether CloseLobby succeeded or threw, because the call has finished either
            // way.
            lobbyVisualCloseInProgress = false;
            return __exception;
        }

        /// <summary>
        /// Resets checkpoint session, lobby navigation, avatar objects and colors, and handshake
        /// state, then disarms and clears the suppression window. fullCloseCleanupDone stays true
        /// until the next arm, so further postfixes in the same close do nothing.
        /// </summary>
        private static void CompleteFullCloseCleanup()
        {
            if (!fullCloseResetPending || fullCloseCleanupDone)
            {
                return;
            }

            fullCloseCleanupDone = true;
            MuckPackRuntime.LogInfo(
                "Lobby full-close cleanup: resetting checkpoint, UI, and avatar state.");
            MuckPackCheckpointRuntime.ResetSession();
            MuckPackCheckpointUi.ResetLobbyNavigation();
            MuckPackLobbyAvatarRuntime.Cleanup();
            MuckPackLobbyAvatarRuntime.ResetLobbySessionColors();
            MuckPackHandshakeRuntime.ResetLobbyState();
            fullCloseResetPending = false;
            internalBackSuppressionFrame = -1;
            internalBackSuppressionUntilFrame = -1;
        }

        private static void ArmFullCloseCleanup()
        {
            fullCloseResetPending = true;
            fullCloseCleanupDone = false;
        }

        /// <summary>
        /// Example: armed at frame 100, the window covers frames 100 to 102; a check at 103 finds
        /// it expired.
        /// </summary>
        private static void ArmInternalBackSuppression()
        {
            internalBackSuppressionFrame = Time.frameCount;
            internalBackSuppressionUntilFrame = Time.frameCount + 2;
        }

        /// <summary>
        /// One-shot: whether it suppresses or finds the window expired, the window is cleared, so
        /// at most one deferred close is swallowed per arming.
        /// </summary>
        private static bool TryConsumeInternalBackSuppression()
        {
            if (internalBackSuppressionUntilFrame < 0)
            {
                return false;
            }

            if (Time.frameCount > internalBackSuppressionUntilFrame)
            {
                internalBackSuppressionFrame = -1;
                internalBackSuppressionUntilFrame = -1;
                return false;
            }

            MuckPackRuntime.LogInfo(
                "Suppressed deferred vanilla lobby close after internal Back transition.");
            internalBackSuppressionFrame = -1;
            internalBackSuppressionUntilFrame = -1;
            return true;
        }

        [HarmonyPatch(
            typeof(LocalClient),
            nameof(LocalClient.InitializeClientData))]
        [HarmonyPostfix]
        private static void BindClientPostfix()
        {
            // Client checkpoint packet handlers are bound after vanilla client data setup.
            MuckPackCheckpointRuntime.BindClientPackets();
        }

        [HarmonyPatch(
            typeof(Server),
            nameof(Server.InitializeServerPackets))]
        [HarmonyPostfix]
        private static void BindServerPostfix()
        {
            // Server checkpoint packet handlers are bound after vanilla server packet setup.
            MuckPackCheckpointRuntime.BindServerPackets();
        }

        [HarmonyPatch(
            typeof(GameManager),
            nameof(GameManager.StartGame))]
        [HarmonyPostfix]
        private static void GameManagerStartGamePostfix(
            GameManager __instance)
        {
            // The runtime is notified after vanilla StartGame has run on the host's game manager.
            MuckPackCheckpointRuntime.OnGameStarted(__instance);
        }

        [HarmonyPatch(
            typeof(ClientHandle),
            nameof(ClientHandle.StartGame))]
        [HarmonyPostfix]
        private static void ClientHandleStartGamePostfix()
        {
            // Clients are notified after handling the server's start-game message.
            MuckPackCheckpointRuntime.OnGameStartRequested();
        }
    }
}
