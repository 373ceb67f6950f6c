/*
 * Saves, shares and restores a multiplayer run checkpoint as JSON files. On the host,
 * CreateCheckpointAfterBob captures the host player, asks clients for snapshots, merges their
 * replies in HandleServerRequest, and finalizes the save with PublishRecoveryCheckpoint. That
 * method also sends a copy to each accepted client, which TryPersistRecoveryCheckpoint stores.
 * Continuing a run arms a save into loadedCheckpoint and then moves sessionState through
 * ContinueReady, Starting, Restoring and Active, with ResumeCheckpointRoutine doing the restore.
 * Failures go through FailRestore back to the retained lobby. Packet handlers, coroutines and menu
 * calls all share the static fields below.
 */
using MuckExpansionPack.Networking;
using BepInEx;
using Steamworks;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TheOtherMuck;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MuckExpansionPack {
    /// <summary>
    /// Static, so every field below lives for the whole process across scene loads until
    /// ResetSession or CancelContinueSelection clears it.
    /// </summary>
    internal static class MuckPackCheckpointRuntime {
        private const string ClientSessionId = "muck.expansionpack.checkpoint.client";
        private const string ServerSessionId = "muck.expansionpack.checkpoint.server";
        private const string ClientPacketName = "ClientHandleCheckpointEvent";
        private const string ServerPacketName = "ServerHandleCheckpointRequest";
        /// <summary>
        /// Host-to-client event codes, sent as the first int of a client packet and dispatched by
        /// HandleClientEvent.
        /// </summary>
        private const int EventCaptureRequested = 1;
        private const int EventContinueMode = 2;
        private const int EventRestoreState = 3;
        private const int EventRegroupLobby = 4;
        private const int EventRecoveryCheckpoint = 5;
        private const int EventAutomaticRestart = 6;
        private const int EventAutomaticRestartFallback = 7;
        private const int EventHostQuit = 8;
        /// <summary>
        /// Client-to-host request codes, dispatched by HandleServerRequest. The numbers overlap the
        /// event codes, so a code only has meaning on its own session.
        /// </summary>
        private const int RequestSubmitSnapshot = 1;
        private const int RequestRestoreState = 2;
        private const int RequestAcknowledgeContinuation = 3;
        private const int RequestAcknowledgeRecovery = 4;
        private const int RequestAcknowledgeAutomaticRestart = 5;
        private const int RequestAutomaticRestartFailure = 6;
        /// <summary>
        /// Client events travel on this session under ClientPacketName, and server requests travel
        /// on ServerSession under ServerPacketName.
        /// </summary>
        private static readonly global::MuckExpansionPack.Networking.Session ClientSession = new global::MuckExpansionPack.Networking.Session("muck.expansionpack.checkpoint.client");
        private static readonly MuckExpansionPack.Networking.Session ServerSession = new MuckExpansionPack.Networking.Session("muck.expansionpack.checkpoint.server");
        /// <summary>
        /// These fields are looked up by name through reflection and may be null. Every use in this
        /// class checks for null before reading or writing them.
        /// </summary>
        private static readonly FieldInfo PowerupsField = AccessTools.Field(typeof(PowerupInventory), "powerups");
        private static readonly FieldInfo PowerupUiField = AccessTools.Field(typeof(PowerupUI), "powerups");
        /// <summary>
        /// Backing field of DayCycle.totalTime. RestoreVanillaDayClock and TrySetVanillaDayForDebug
        /// write it directly through reflection as a static field.
        /// </summary>
        private static readonly FieldInfo DayCycleTotalTimeField = AccessTools.Field(typeof(DayCycle), "<totalTime>k__BackingField");
        /// <summary>
        /// The logging delegates do nothing until Configure supplies real ones. Passing null to
        /// Configure keeps the current delegate.
        /// </summary>
        private static Action<string> logInfo = message => {};
        private static Action<string> logWarning = message => {};
        /// <summary>
        /// Persistent MonoBehaviour that runs every coroutine here. While it is null, restores,
        /// timeout watchers and automatic restarts are simply not started.
        /// </summary>
        private static MonoBehaviour coroutineHost;
        /// <summary>
        /// Set by OnGameStarted and reported as GameManagerReady in the readiness gate. It is
        /// cleared on success (just before arrival positioning) and in FailRestore.
        /// </summary>
        private static GameManager restoreGameManager;
        /// <summary>
        /// The save being captured on the host or being continued. Most flows read or mutate it in
        /// place, and SaveCheckpoint writes it to SavePath.
        /// </summary>
        private static MuckPackCheckpointSave loadedCheckpoint;
        /// <summary>
        /// Filled by the host's own identity lookup or by the EventRestoreState handler on clients.
        /// ResumeCheckpointRoutine polls it until it is non-null or the wait times out.
        /// </summary>
        private static MuckPackPlayerCheckpoint pendingLocalRestore;
        private static MuckPackCheckpointSessionState sessionState = MuckPackCheckpointSessionState.Idle;
        /// <summary>
        /// Replaced with a new gate whenever a save is armed or the session resets, so its state
        /// covers only one continued run.
        /// </summary>
        private static MuckPackPowerupRestoreGate serverPowerupRestore = new MuckPackPowerupRestoreGate();
        /// <summary>
        /// Null means SavePath falls back to the pending file.
        /// </summary>
        private static string activeSavePath;
        private static readonly MuckPackCheckpointMenuRouteLatch menuRoute = new MuckPackCheckpointMenuRouteLatch();
        /// <summary>
        /// Summary text received from the host's lobby-mode broadcast, shown when this machine
        /// holds no checkpoint of its own.
        /// </summary>
        private static string remoteCheckpointSummary = string.Empty;
        private static MuckPackGameOverContext gameOverContext;
        /// <summary>
        /// Host-side lobby revision counter. receivedContinuationRevision below is the client-side
        /// copy of the last revision applied.
        /// </summary>
        private static int continuationRevision;
        private static int receivedContinuationRevision;
        private static readonly MuckPackContinuationReadiness continuationReadiness =
            new MuckPackContinuationReadiness();
        private static readonly MuckPackCheckpointDistributionTracker recoveryDistribution =
            new MuckPackCheckpointDistributionTracker();
        /// <summary>
        /// Monotonic distribution revision. PublishRecoveryCheckpoint keeps it above both its
        /// previous value and the save's own stored revision.
        /// </summary>
        private static int recoveryRevision;
        private static readonly MuckPackAutomaticRestartGate automaticRestart =
            new MuckPackAutomaticRestartGate();
        /// <summary>
        /// Generation counter shared by restart, regroup and fallback messages. Receivers drop
        /// messages whose generation does not match their current one.
        /// </summary>
        private static int automaticRestartGeneration;
        private static bool automaticRestartPending;
        private static bool automaticRestartRoutineRunning;
        private static bool hostQuitPublished;
        /// <summary>
        /// Last regroup generation applied on a client, so a repeated regroup event does not reload
        /// the menu twice.
        /// </summary>
        private static int receivedRegroupGeneration;
        /// <summary>
        /// Makes sure only the first restore failure of a session starts the group fallback. Later
        /// failures are only logged.
        /// </summary>
        private static bool restoreFallbackStarted;
        private static readonly MuckPackCheckpointCaptureTracker checkpointCapture =
            new MuckPackCheckpointCaptureTracker();
        /// <summary>
        /// Identifies one capture round, so a timeout coroutine from an older capture exits without
        /// publishing.
        /// </summary>
        private static int checkpointCaptureGeneration;
        public static MuckPackCheckpointSessionState SessionState { get { return sessionState; } }
        /// <summary>
        /// Any state other than Idle counts as continuing, including Restoring and Active.
        /// </summary>
        public static bool IsContinuing { get { return sessionState != MuckPackCheckpointSessionState.Idle; } }
        public static bool CheckpointAvailableForCurrentRun { get; private set; }
        public static string SaveDirectory { get { return Path.Combine(Paths.ConfigPath, "MuckExpansionPack", "checkpoints"); } }
        public static string LegacySavePath { get { return Path.Combine(Paths.ConfigPath, "MuckExpansionPack", "phase-two-checkpoint.json"); } }
        public static string PendingSavePath { get { return Path.Combine(SaveDirectory, "pending-checkpoint.json"); } }
        public static string RecoveryDirectory { get { return Path.Combine(SaveDirectory, "received"); } }
        public static string SavePath { get { return activeSavePath ?? PendingSavePath; } }
        public static bool HasPendingCheckpoint { get { return File.Exists(PendingSavePath); } }
        /// <summary>
        /// True when an unassigned pending save exists and the slot policy says every slot is
        /// taken, so the player must pick one to overwrite.
        /// </summary>
        public static bool MustChooseReplacement { get { return HasPendingCheckpoint && MuckPackCheckpointPolicy.RequiresReplacement(GetOccupiedSlots()); } }
        /// <summary>
        /// Consume reads the route and clears it, unlike ShouldRedirectLobbyScene, which only
        /// peeks.
        /// </summary>
        public static MuckPackCheckpointMenuRoute ConsumePendingMenuRoute()
        {
            return menuRoute.Consume();
        }
            public static MuckPackGameOverContext GameOverContext { get { return gameOverContext; } }
        /// <summary>
        /// Compare-and-set: the state changes only if it still equals expected and the flow policy
        /// allows expected to next. Otherwise it returns false and nothing changes.
        /// </summary>
        public static bool TryTransitionSession(MuckPackCheckpointSessionState expected,
            MuckPackCheckpointSessionState next, string reason)
        {
            if (sessionState != expected || !MuckPackCheckpointFlowPolicy.CanTransition(expected, next))
            {
                return false;
            }
            sessionState = next;
            logInfo("Checkpoint session transition: " + expected + " -> " + next + " (" + reason + ").");
            return true;
        }
        /// <summary>
        /// On a false result every out value is left at null or zero. The settings come from the
        /// saved packet ints, with the runtime fallback settings filling gaps.
        /// </summary>
        public static bool TryGetSelectedLobbySettings(out MuckPackSettings settings, out int difficulty,
            out int gameMode, out int friendlyFire, out int seed)
        {
            settings = null;
            difficulty = 0;
            gameMode = 0;
            friendlyFire = 0;
            seed = 0;
            if (!MuckPackCheckpointFlowPolicy.ShouldUseCheckpointSettings(sessionState, loadedCheckpoint != null))
            {
                return false;
            }
            settings = MuckPackSettings.FromPacketInts(loadedCheckpoint.PackSettings,
                MuckPackRuntime.GetFallbackSettings());
            difficulty = loadedCheckpoint.VanillaDifficulty;
            gameMode = loadedCheckpoint.VanillaGameMode;
            friendlyFire = loadedCheckpoint.FriendlyFire;
            seed = loadedCheckpoint.Seed;
            return true;
        }

        /// <summary>
        /// Registers CreateCheckpointAfterBob as the callback TheOtherMuckRuntime invokes when a
        /// checkpoint is due.
        /// </summary>
        public static void Configure(Action<string> info, Action<string> warning, MonoBehaviour host) {
            logInfo = info ?? logInfo; logWarning = warning ?? logWarning; coroutineHost = host;
            TheOtherMuckRuntime.CheckpointRequested = CreateCheckpointAfterBob;
        }

        /// <summary>
        /// Migration runs first so a legacy file already counts as slot 1 in the result.
        /// </summary>
        public static bool HasValidCheckpoint() {
            MigrateLegacyCheckpoint();
            return GetAvailableSaves().Count > 0;
        }
        /// <summary>
        /// Arms the currently selected or in-memory checkpoint for a lobby continuation, preferring
        /// the file at activeSavePath.
        /// </summary>
        public static bool ArmContinueLobby() {
            MuckPackCheckpointSave loaded;
            bool loadedFromDisk = TryLoadCheckpoint(activeSavePath, out loaded);
            string selectedPath = MuckPackCheckpointFlowPolicy.ChooseExactContinuationPath(
                activeSavePath, loadedFromDisk, loadedCheckpoint != null);
            // When the file cannot be read but a checkpoint is still held in memory and the policy
            // picked a path, the memory copy is written out to SavePath before the path is
            // reloaded below.
            if (!loadedFromDisk && loadedCheckpoint != null && !string.IsNullOrWhiteSpace(selectedPath))
            {
                SaveCheckpoint();
            }
            string problem;
            return TryArmContinuePath(selectedPath, out problem);
        }
        public static bool ArmContinueSlot(int slot) {
            string problem;
            return TryArmContinueSlot(slot, out problem);
        }

        public static bool TryArmContinueSlot(int slot, out string problem)
        {
            // Slot 0 means the pending, not yet assigned, checkpoint file.
            return TryArmContinuePath(slot == 0 ? PendingSavePath : GetSlotPath(slot), out problem);
        }

        public static bool TryArmContinueSave(CheckpointSlotInfo info, out string problem)
        {
            if (info == null)
            {
                problem = "That checkpoint is no longer available.";
                return false;
            }
            return TryArmContinuePath(info.Path, out problem);
        }

        /// <summary>
        /// Always rereads the file, so a save deleted since the list was built fails with the
        /// refresh message. Fields change only after both checks pass. The host then republishes so
        /// clients receive the newly armed save.
        /// </summary>
        private static bool TryArmContinuePath(string path, out string problem)
        {
            MuckPackCheckpointSave save;
            if (!TryLoadCheckpoint(path, out save))
            {
                problem = "That checkpoint is missing or could not be read. The save list has been refreshed.";
                return false;
            }
            if (!MuckPackCheckpointFlowPolicy.CanSelectCheckpoint(sessionState, LocalClient.serverOwner,
                GameManager.instance != null && GameManager.state == GameManager.GameState.GameOver))
            {
                problem = "A checkpoint cannot be selected while the current run is starting or restoring.";
                return false;
            }
            loadedCheckpoint = save;
            activeSavePath = path;
            // A fresh powerup gate so server-side powerup restores from a previous attempt do not
            // carry over.
            serverPowerupRestore = new MuckPackPowerupRestoreGate();
            sessionState = MuckPackCheckpointSessionState.ContinueReady;
            if (LocalClient.serverOwner)
            {
                PublishRecoveryCheckpoint();
            }
            problem = string.Empty;
            return true;
        }

        /// <summary>
        /// Builds the menu list: the pending file, then slots 1 to MaxSaveSlots, then received
        /// recovery files. Unreadable files are skipped. The merge policy decides which candidates
        /// stay visible, using the current item catalog fingerprint.
        /// </summary>
        public static List<CheckpointSlotInfo> GetAvailableSaves()
        {
            MigrateLegacyCheckpoint();
            var loadedSaves = new List<MuckPackCheckpointCandidate>();
            MuckPackCheckpointSave save;
            if (TryLoadCheckpoint(PendingSavePath, out save))
            {
                loadedSaves.Add(new MuckPackCheckpointCandidate(PendingSavePath, save, false));
            }
            for (int slot = 1; slot <= MuckPackCheckpointPolicy.MaxSaveSlots; slot++)
            {
                string path = GetSlotPath(slot);
                if (TryLoadCheckpoint(path, out save))
                {
                    loadedSaves.Add(new MuckPackCheckpointCandidate(path, save, false));
                }
            }
            var recoveries = new List<MuckPackCheckpointCandidate>();
            try
            {
                if (Directory.Exists(RecoveryDirectory))
                {
                    foreach (string path in Directory.GetFiles(RecoveryDirectory, "recovery-*.json"))
                    {
                        MuckPackCheckpointSave recoverySave;
                        if (TryLoadCheckpoint(path, out recoverySave))
                        {
                            recoveries.Add(new MuckPackCheckpointCandidate(path, recoverySave, true));
                        }
                    }
                }
            }
            catch (Exception ex) { logWarning("Could not enumerate received checkpoints: " + ex.Message); }
            IReadOnlyList<MuckPackCheckpointCandidate> visible = MuckPackCheckpointRecoveryPolicy.MergeCandidates(
                loadedSaves, recoveries, MuckPackHandshakePolicy.GetItemCatalogFingerprint());
            var result = new List<CheckpointSlotInfo>();
            foreach (MuckPackCheckpointCandidate candidate in visible)
            {
                // Slot is 0 for the pending file, the slot number for slot files, and -1 for
                // recovery files. ResolveNormalSlot returns -1 for any path outside the slot set.
                int slot = candidate.Path == PendingSavePath ? 0 : ResolveNormalSlot(candidate.Path);
                result.Add(CreateSlotInfo(slot, candidate.Save,
                    slot == 0 && !candidate.IsRecovery, candidate.Path, candidate.IsRecovery));
            }
            return result;
        }
        /// <summary>
        /// Moves the pending save into a numbered slot. The slot file is written before the pending
        /// file is deleted, so a write failure leaves the pending file in place. Any existing slot
        /// file is overwritten.
        /// </summary>
        public static bool AssignPendingToSlot(int slot) {
            MuckPackCheckpointSave save;
            if (slot < 1 || slot > MuckPackCheckpointPolicy.MaxSaveSlots || !TryLoadCheckpoint(PendingSavePath, out save)) return false;
            try {
                if (String.IsNullOrWhiteSpace(save.DisplayName))
                {
                    // A blank name gets the default name for this slot, stamped with the current
                    // local time.
                    save.DisplayName = MuckPackCheckpointPolicy.GetDefaultSaveName(slot, DateTime.Now);
                }
                Directory.CreateDirectory(SaveDirectory);
                string path = GetSlotPath(slot);
                File.WriteAllText(path, MuckPackCheckpointSerializer.Serialize(save));
                File.Delete(PendingSavePath);
                loadedCheckpoint = save; activeSavePath = path; return true;
            } catch (Exception ex) { logWarning("Could not assign pending checkpoint to slot " + slot + ": " + ex.Message); return false; }
        }
        /// <summary>
        /// Also returns true when the slot file was already absent. Only out-of-range slots or IO
        /// exceptions give false.
        /// </summary>
        public static bool DeleteSlot(int slot) {
            if (slot < 1 || slot > MuckPackCheckpointPolicy.MaxSaveSlots) return false;
            try { string path = GetSlotPath(slot); if (File.Exists(path)) File.Delete(path); return true; }
            catch (Exception ex) { logWarning("Could not delete checkpoint slot " + slot + ": " + ex.Message); return false; }
        }
        /// <summary>
        /// Renames in place. A blank name falls back to the default slot name, and any other name
        /// is trimmed. If the slot is the active save, the memory copy is replaced and the host
        /// republishes, so clients receive the new name under a higher revision.
        /// </summary>
        public static bool RenameSlot(int slot, string displayName) {
            MuckPackCheckpointSave save;
            if (slot < 1 || slot > MuckPackCheckpointPolicy.MaxSaveSlots || !TryLoadCheckpoint(GetSlotPath(slot), out save)) return false;
            try {
                save.DisplayName = String.IsNullOrWhiteSpace(displayName) ? MuckPackCheckpointPolicy.GetDefaultSaveName(slot, DateTime.Now) : displayName.Trim();
                File.WriteAllText(GetSlotPath(slot), MuckPackCheckpointSerializer.Serialize(save));
                if (activeSavePath == GetSlotPath(slot))
                {
                    loadedCheckpoint = save;
                    if (LocalClient.serverOwner) PublishRecoveryCheckpoint();
                }
                return true;
            }
            catch (Exception ex) { logWarning("Could not rename checkpoint slot " + slot + ": " + ex.Message); return false; }
        }
        /// <summary>
        /// Builds the multi-line lobby summary. Negative amounts count as zero. For example, two
        /// players whose slots hold 5 and 3 items give "Inventory items: 8". Any difficulty other
        /// than Easy or Gamer shows as Normal.
        /// </summary>
        public static string GetLoadedCheckpointSummary() {
            if (loadedCheckpoint == null)
            {
                if (!String.IsNullOrEmpty(remoteCheckpointSummary)) return remoteCheckpointSummary;
                return "Checkpoint run";
            }
            string diff = loadedCheckpoint.VanillaDifficulty == (int)GameSettings.Difficulty.Easy ? "Easy" : loadedCheckpoint.VanillaDifficulty == (int)GameSettings.Difficulty.Gamer ? "Gamer" : "Normal";
            DateTime createdLocal;
            // An unparsable CreatedUtc shows "Unknown date" rather than failing the summary.
            string created = DateTime.TryParse(loadedCheckpoint.CreatedUtc, out createdLocal)
                ? createdLocal.ToLocalTime().ToString("g")
                : "Unknown date";
            int players = loadedCheckpoint.Players != null ? loadedCheckpoint.Players.Count : 0;
            int items = loadedCheckpoint.Players == null ? 0 : loadedCheckpoint.Players.Sum(player => player == null || player.Slots == null ? 0 : player.Slots.Sum(slot => Math.Max(0, slot.Amount)));
            int powerups = loadedCheckpoint.Players == null ? 0 : loadedCheckpoint.Players.Sum(player => player == null || player.Powerups == null ? 0 : player.Powerups.Sum(powerup => Math.Max(0, powerup.Amount)));
            string name = String.IsNullOrWhiteSpace(loadedCheckpoint.DisplayName)
                ? "Continued Run"
                : loadedCheckpoint.DisplayName;
            return name + "\n\nSeed: " + loadedCheckpoint.Seed + "\nDifficulty: " + diff + "\nSaved players: " + players + "\nInventory items: " + items + "\nPowerups: " + powerups + "\nCheckpoint created: " + created;
        }

        /// <summary>
        /// Only clears state while Idle, so a continuation already armed survives the creation of a
        /// new lobby.
        /// </summary>
        public static void PrepareLobbyStart() {
            if (sessionState != MuckPackCheckpointSessionState.Idle) return;
            loadedCheckpoint = null; CheckpointAvailableForCurrentRun = false; gameOverContext = null;
        }

        /// <summary>
        /// Host start gate. Handshake validation runs first. Idle starts a normal game, any state
        /// except ContinueReady means a start is already in flight, and a continuation also needs a
        /// loaded checkpoint and acknowledgements from all connected clients.
        /// </summary>
        public static bool TryPrepareActualGameStart(out string problem)
        {
            string hostProblem;
            if (!MuckPackHandshakeRuntime.TryValidateHostStart(out hostProblem))
            {
                problem = hostProblem;
                return false;
            }

            if (sessionState == MuckPackCheckpointSessionState.Idle)
            {
                problem = string.Empty;
                return true;
            }

            if (sessionState != MuckPackCheckpointSessionState.ContinueReady)
            {
                problem = "The continued run is already starting. Please wait.";
                return false;
            }

            // Active memory is the preferred source; rereading from disk is only a
            // fallback when no checkpoint is held in memory.
            if (loadedCheckpoint == null && !string.IsNullOrEmpty(activeSavePath) &&
                TryLoadCheckpoint(activeSavePath, out loadedCheckpoint))
            {
                logInfo("Rehydrated selected checkpoint before starting the continued run.");
            }
            else if (loadedCheckpoint == null)
            {
                problem = "The selected checkpoint could not be reloaded. Choose the save again.";
                return false;
            }

            // clientProblem is empty when clients are ready, which the policy receives as its
            // ready flag.
            string clientProblem;
            if (!AreContinuationClientsReady(out clientProblem) ||
                !MuckPackCheckpointFlowPolicy.CanBeginContinuationStart(sessionState,
                    loadedCheckpoint != null, true, string.IsNullOrEmpty(clientProblem)))
            {
                problem = clientProblem;
                return false;
            }
            // The compare-and-set catches a state change between these checks and the transition,
            // such as a packet handler moving the session.
            if (!TryTransitionSession(MuckPackCheckpointSessionState.ContinueReady,
                MuckPackCheckpointSessionState.Starting, "actual game start"))
            {
                problem = "The checkpoint session changed before the game could start. Please try again.";
                return false;
            }
            problem = string.Empty;
            return true;
        }

        /// <summary>
        /// Clears the selection and lobby readiness, but leaves restart, recovery and capture
        /// bookkeeping for ResetSession.
        /// </summary>
        public static void CancelContinueSelection()
        {
            if (sessionState != MuckPackCheckpointSessionState.Idle)
            {
                sessionState = MuckPackCheckpointSessionState.Idle;
            }
            loadedCheckpoint = null; activeSavePath = null; remoteCheckpointSummary = string.Empty;
            receivedContinuationRevision = 0; continuationReadiness.Reset();
        }

        /// <summary>
        /// Full reset of every session field, including restart generations and capture tracking,
        /// and hides any loading overlay this class raised.
        /// </summary>
        public static void ResetSession() {
            serverPowerupRestore = new MuckPackPowerupRestoreGate();
            sessionState = MuckPackCheckpointSessionState.Idle; loadedCheckpoint = null; pendingLocalRestore = null;
            activeSavePath = null;
            CheckpointAvailableForCurrentRun = false;
            remoteCheckpointSummary = string.Empty;
            menuRoute.Set(MuckPackCheckpointMenuRoute.None);
            gameOverContext = null;
            continuationRevision = 0; receivedContinuationRevision = 0;
            continuationReadiness.Reset();
            recoveryDistribution.Reset(); recoveryRevision = 0; automaticRestart.Reset();
            automaticRestartGeneration = 0; automaticRestartPending = false;
            automaticRestartRoutineRunning = false; hostQuitPublished = false;
            receivedRegroupGeneration = 0; restoreFallbackStarted = false;
            checkpointCapture.Reset(); checkpointCaptureGeneration = 0;
            ReleaseLoadingOverlay();
        }

        /// <summary>
        /// Returns true when the candidate should initialize normally. It returns false only after
        /// pointing ItemManager.Instance at the ItemManager under the persistent NetworkController,
        /// when the policy says that surviving manager with items should be reused.
        /// </summary>
        public static bool PrepareItemManagerInitialization(ItemManager candidate)
        {
            if (candidate == null || NetworkController.Instance == null)
            {
                return true;
            }
            NetworkController owner = candidate.GetComponentInParent<NetworkController>();
            ItemManager persistent = NetworkController.Instance.GetComponentInChildren<ItemManager>(true);
            bool isPersistentCandidate = owner == NetworkController.Instance;
            bool hasValidItems = persistent != null && persistent.allItems != null && persistent.allItems.Count > 0;
            if (!MuckPackCheckpointFlowPolicy.ShouldReusePersistentItemManager(isPersistentCandidate, hasValidItems))
            {
                return true;
            }

            ItemManager.Instance = persistent;
            logInfo("Rebound ItemManager to the surviving persistent NetworkController before duplicate menu initialization.");
            return false;
        }
        /// <summary>
        /// Pushes the saved vanilla settings into the lobby UI, passing the seed as text.
        /// </summary>
        public static void ApplyCheckpointLobbyFields(LobbySettings lobby) {
            if (!IsContinuing || loadedCheckpoint == null || lobby == null) return;
            MuckPackLobbyUi.ApplyCheckpointVanillaSettings(loadedCheckpoint.VanillaDifficulty, loadedCheckpoint.VanillaGameMode, loadedCheckpoint.FriendlyFire, loadedCheckpoint.Seed.ToString());
        }
        /// <summary>
        /// Host only. Sends "flag|revision|summary". For example, a continuing lobby at revision 3
        /// sends "1|3|" followed by the summary with escaped newlines. Advancing the revision
        /// restarts readiness tracking, so acknowledgements of older revisions no longer count.
        /// </summary>
        public static void BroadcastLobbyMode(bool advanceRevision = false)
        {
            if (!MuckPackLobbyUi.IsLobbyHost())
            {
                return;
            }
            if (advanceRevision)
            {
                continuationRevision++;
                continuationReadiness.Begin(continuationRevision);
            }
            SendClientEvent(EventContinueMode, -1,
                (IsContinuing ? "1" : "0") + "|" + continuationRevision + "|" +
                (IsContinuing ? GetSummaryPayload() : string.Empty));
        }

        /// <summary>
        /// Always ready when not continuing. Otherwise readiness is checked against the remote
        /// client IDs connected at this moment, so players who left are not waited on.
        /// </summary>
        public static bool AreContinuationClientsReady(out string problem)
        {
            if (!IsContinuing || continuationReadiness.IsReady(GetConnectedRemoteClientIds()))
            {
                problem = string.Empty;
                return true;
            }
            problem = "Waiting for connected players to receive the selected checkpoint.";
            return false;
        }
        /// <summary>
        /// The watcher waits in real time, unaffected by timeScale, and then asks the UI to refresh
        /// its lobby-creation state.
        /// </summary>
        public static void StartLobbyCreationTimeoutWatch() { if (coroutineHost != null) coroutineHost.StartCoroutine(WatchLobbyCreationTimeout()); }
        private static IEnumerator WatchLobbyCreationTimeout() { yield return new WaitForSecondsRealtime(15.1f); MuckPackCheckpointUi.RefreshLobbyCreationState(); }

        /// <summary>
        /// Publishes a first revision if none exists yet; otherwise rebroadcasts the current
        /// revision unchanged.
        /// </summary>
        public static void EnsureContinuationRevisionPublished()
        {
            if (!MuckPackLobbyUi.IsLobbyHost() || !IsContinuing)
            {
                return;
            }
            BroadcastLobbyMode(continuationRevision <= 0);
        }

        /// <summary>
        /// Clients also ensure a send mapping for the server packet, which SendServerRequest
        /// depends on.
        /// </summary>
        public static void BindClientPackets() {
            MuckPackPacketBinding.BindClient(ClientSession, ClientPacketName, HandleClientEvent);
            MuckPackPacketBinding.EnsureSendMapping(ServerSession, ServerPacketName);
        }
            public static void BindServerPackets() { MuckPackPacketBinding.BindServer(ServerSession, ServerPacketName, HandleServerRequest); }
        /// <summary>
        /// Host only. It builds a new save from the live game settings and day clock, stores the
        /// host's own snapshot, then starts a capture round that collects every accepted client's
        /// snapshot before the save is finalized and distributed.
        /// </summary>
        public static void CreateCheckpointAfterBob() {
            if (!LocalClient.serverOwner || GameManager.gameSettings == null) return;
            loadedCheckpoint = new MuckPackCheckpointSave {
                CreatedUtc = DateTime.UtcNow.ToString("o"),
                Seed = GameManager.gameSettings.Seed,
                VanillaDifficulty = (int)GameManager.gameSettings.difficulty,
                VanillaGameMode = (int)GameManager.gameSettings.gameMode,
                FriendlyFire = (int)GameManager.gameSettings.friendlyFire,
                VanillaDay = GameManager.instance != null ? Mathf.Max(0, GameManager.instance.currentDay) : 0,
                VanillaTotalTime = Mathf.Max(0f, DayCycle.totalTime),
                PackSettings = MuckPackRuntime.GetFallbackSettings().ToPacketInts(),
                ShieldAbilityUnlocked = MuckPackAbilityRuntime.ShieldUnlocked,
                DualWieldAbilityUnlocked = MuckPackAbilityRuntime.DualWieldUnlocked
            };
            CheckpointAvailableForCurrentRun = true;
            activeSavePath = PendingSavePath;
            // The host snapshot is written to the pending file first. It is then moved into the
            // first open slot when one exists; otherwise it stays pending and
            // MustChooseReplacement later asks the player to pick a slot.
            UpsertPlayer(CaptureLocalPlayer()); SaveCheckpoint();
            int slot = MuckPackCheckpointPolicy.FindFirstOpenSlot(GetOccupiedSlots());
            if (slot > 0)
            {
                AssignPendingToSlot(slot);
            }
            // A new generation makes any still-running timeout coroutine from an older capture
            // exit without publishing.
            checkpointCaptureGeneration++;
            int generation = checkpointCaptureGeneration;
            checkpointCapture.Begin(generation, GetConnectedHandshakenRemoteClientIds());
            // With no accepted remote clients the round is already complete, so the save is
            // finalized and distributed at once.
            if (checkpointCapture.IsComplete)
            {
                PublishRecoveryCheckpoint();
                checkpointCapture.Reset();
            }
            else
            {
                // Clients answer with RequestSubmitSnapshot carrying "generation|playerJson". The
                // timeout coroutine publishes whatever arrived if some clients never answer.
                SendClientEvent(EventCaptureRequested, -1, generation.ToString());
                if (coroutineHost != null)
                {
                    coroutineHost.StartCoroutine(FinalizeCheckpointCaptureAfterTimeout(generation));
                }
            }
            try
            {
                ServerSend.SendChatMessage(-1, string.Empty, "<color=orange>Checkpoint Reached: Save Created");
            }
            catch
            {
                // The checkpoint persists even if a chat packet is unavailable.
            }
            logInfo("Created Phase Two checkpoint after Bob.");
        }
        /// <summary>
        /// Records the outcome at game over. winnerId falls back to -1 when no GameManager exists,
        /// and HasValidCheckpoint also runs the legacy migration.
        /// </summary>
        public static void CaptureGameOverContext()
        {
            gameOverContext = new MuckPackGameOverContext(
                GameManager.instance != null ? GameManager.instance.winnerId : -1,
                OtherMuckProgressionState.HasEnteredOtherMuck,
                TheOtherMuckRuntime.State == TheOtherMuckState.FinalComplete,
                CheckpointAvailableForCurrentRun,
                HasValidCheckpoint());
        }

        /// <summary>
        /// Late joiners get the current finalized checkpoint once their handshake is accepted.
        /// force skips the distribution tracker's ShouldSend check, so the copy goes out even if
        /// that revision was sent before.
        /// </summary>
        public static void OnClientHandshakeAccepted(int clientId)
        {
            if (!LocalClient.serverOwner || loadedCheckpoint == null ||
                !MuckPackHandshakePolicy.CanDistributeRecoveryCheckpoint(
                    MuckPackHandshakeRuntime.IsClientAccepted(clientId), HasFinalizedRecoveryCheckpoint()))
            {
                return;
            }
            SendRecoveryCheckpointToClient(clientId, true);
        }
        /// <summary>
        /// Host-side game-over continue. It moves a fresh pending save into a free slot, arms it,
        /// broadcasts a new lobby revision, then starts a restart generation that clients
        /// acknowledge while they regroup into the retained lobby.
        /// </summary>
        public static bool TryPrepareGameOverContinue()
        {
            bool hadCompleteCheckpoint = MuckPackCheckpointFlowPolicy.ShouldOfferGameOverContinue(gameOverContext);
            if (!MuckPackCheckpointFlowPolicy.CanChooseGroupContinuation(LocalClient.serverOwner, hadCompleteCheckpoint))
            {
                return false;
            }
            // Assigning first points activeSavePath at the numbered slot, so ArmContinueLobby
            // reloads that file.
            if (HasPendingCheckpoint && !MustChooseReplacement)
            {
                int open = MuckPackCheckpointPolicy.FindFirstOpenSlot(GetOccupiedSlots());
                if (open > 0) AssignPendingToSlot(open);
            }
            if (!ArmContinueLobby()) return false;
            // Finalize before notifying clients so they receive the same recovery
            // identity, revision, timestamp, and integrity state as the host.
            menuRoute.Set(MuckPackCheckpointMenuRoute.RegroupExistingLobby);
            BroadcastLobbyMode(true);
            // The restart gate waits for acknowledgements from the currently connected remote
            // clients until 15 seconds of unscaled time have passed.
            automaticRestartGeneration++;
            automaticRestart.Begin(automaticRestartGeneration, GetConnectedRemoteClientIds(),
                Time.unscaledTime + 15f);
            automaticRestartPending = true;
            // The restart event goes before the regroup event. Both carry the same generation, so
            // a client marks the restart pending and acknowledges it before returning to the menu.
            SendClientEvent(EventAutomaticRestart, -1, automaticRestartGeneration.ToString());
            SendClientEvent(EventRegroupLobby, -1, automaticRestartGeneration.ToString());
            return true;
        }

        /// <summary>
        /// Called once the menu is up. It hides the restart overlay when nothing is pending, and
        /// the running flag stops a second routine from starting.
        /// </summary>
        public static void BeginAutomaticRestartFromMenu()
        {
            if (!automaticRestartPending) MuckPackCheckpointUi.HideAutomaticRestartOverlay(null);
            if (!automaticRestartPending || automaticRestartRoutineRunning || coroutineHost == null) return;
            automaticRestartRoutineRunning = true;
            coroutineHost.StartCoroutine(AutomaticRestartRoutine());
        }

        /// <summary>
        /// Polls once per frame while a restart is pending. The host prunes departed clients and
        /// asks the gate to start, wait or show the lobby. A client gives up after its own
        /// 15-second deadline. The loop also ends when a fallback event clears the pending flag.
        /// </summary>
        private static IEnumerator AutomaticRestartRoutine()
        {
            float localDeadline = Time.unscaledTime + 15f;
            while (automaticRestartPending)
            {
                if (LocalClient.serverOwner)
                {
                    // Clients still listed in Server.clients but without a player object, or with
                    // a null entry, are removed from the gate so they cannot hold up the decision.
                    // The local ID is never removed.
                    var activeClients = new HashSet<int>(GetConnectedRemoteClientIds());
                    if (Server.clients != null)
                    {
                        foreach (int clientId in Server.clients.Keys.ToList())
                        {
                            if (!activeClients.Contains(clientId))
                            {
                                int localId = LocalClient.instance != null ? LocalClient.instance.myId : 0;
                                if (clientId != localId) automaticRestart.Remove(clientId);
                            }
                        }
                    }
                    string restoreProblem;
                    bool restoreConfirmed = AreContinuationClientsReady(out restoreProblem);
                    MuckPackAutomaticRestartDecision decision = automaticRestart.Evaluate(
                        Time.unscaledTime, restoreConfirmed);
                    if (decision == MuckPackAutomaticRestartDecision.Start)
                    {
                        try
                        {
                            // An environmental exception must degrade to the visible lobby,
                            // not leave the non-host clients indefinitely masked.
                            if (SteamLobby.Instance == null)
                            {
                                throw new InvalidOperationException("The retained Steam lobby was unavailable.");
                            }
                            // Both flags are cleared before StartGame, so a later call to
                            // BeginAutomaticRestartFromMenu does not start another routine.
                            automaticRestartPending = false; automaticRestartRoutineRunning = false;
                            logInfo("Automatic checkpoint restart preflight completed; starting the retained lobby.");
                            SteamLobby.Instance.StartGame();
                        }
                        catch (Exception ex)
                        {
                            automaticRestartPending = true;
                            FallbackToVisibleContinuationLobby(
                                "Automatic restart could not start the lobby: " + ex.Message);
                        }
                        yield break;
                    }
                    if (decision == MuckPackAutomaticRestartDecision.ShowLobby)
                    {
                        FallbackToVisibleContinuationLobby("A player did not finish checkpoint restart preflight.");
                        yield break;
                    }
                }
                else if (Time.unscaledTime > localDeadline)
                {
                    automaticRestartPending = false; automaticRestartRoutineRunning = false;
                    MuckPackCheckpointUi.HideAutomaticRestartOverlay(
                        "Automatic restart timed out. The checkpoint lobby is ready.");
                    yield break;
                }
                yield return null;
            }
            automaticRestartRoutineRunning = false;
        }

        /// <summary>
        /// Clears the flags, tells clients to drop their overlays, and shows the reason locally.
        /// The payload is "generation|reason", and clients ignore it unless the generation matches
        /// theirs.
        /// </summary>
        private static void FallbackToVisibleContinuationLobby(string reason)
        {
            automaticRestartPending = false; automaticRestartRoutineRunning = false;
            SendClientEvent(EventAutomaticRestartFallback, -1,
                automaticRestartGeneration + "|" + (reason ?? string.Empty));
            MuckPackCheckpointUi.HideAutomaticRestartOverlay(reason);
            logWarning("Automatic checkpoint restart fell back to the visible lobby: " + reason);
        }

        /// <summary>
        /// Host only. It puts the group back in a visible ContinueReady lobby. The generation is
        /// advanced so clients treat the regroup as new: the regroup handler adopts the generation,
        /// and the fallback event that follows then matches it and hides their overlay. The host
        /// then returns to the menu itself.
        /// </summary>
        private static void BeginGroupRestoreFallback(string reason)
        {
            if (!LocalClient.serverOwner)
            {
                return;
            }

            restoreFallbackStarted = true;

            // Do not arm the automatic restart; the retained lobby stays visible.
            automaticRestartPending = false;
            automaticRestartRoutineRunning = false;
            // Set directly, without TryTransitionSession, because it may run from any state,
            // including Restoring.
            sessionState = MuckPackCheckpointSessionState.ContinueReady;
            automaticRestartGeneration++;
            menuRoute.Set(MuckPackCheckpointMenuRoute.RegroupExistingLobby);

            string message = string.IsNullOrWhiteSpace(reason)
                ? "Checkpoint restore could not finish. The retained lobby is ready."
                : reason;
            SendClientEvent(EventRegroupLobby, -1, automaticRestartGeneration.ToString());
            SendClientEvent(EventAutomaticRestartFallback, -1,
                automaticRestartGeneration + "|" + message);
            MuckPackCheckpointUi.HideAutomaticRestartOverlay(message);

            if (GameManager.instance != null)
            {
                GameManager.instance.ReturnToMenu();
            }
            else
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(0);
            }
        }

        /// <summary>
        /// Waits up to 10 real seconds. It exits quietly if a newer capture began or all snapshots
        /// arrived; otherwise it logs the missing client IDs and publishes with the snapshots
        /// received so far.
        /// </summary>
        private static IEnumerator FinalizeCheckpointCaptureAfterTimeout(int generation)
        {
            float deadline = Time.realtimeSinceStartup + 10f;
            while (checkpointCapture.Generation == generation &&
                !checkpointCapture.IsComplete && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            if (checkpointCapture.Generation != generation || checkpointCapture.IsComplete)
            {
                yield break;
            }
            string missing = string.Join(", ",
                checkpointCapture.MissingClients.Select(id => id.ToString()).ToArray());
            logWarning("Checkpoint capture timed out waiting for client IDs " + missing +
                "; distributing the complete snapshots that were received.");
            PublishRecoveryCheckpoint();
            checkpointCapture.Reset();
        }

        /// <summary>
        /// Peek leaves the route in place for the later Consume.
        /// </summary>
        public static bool ShouldRedirectLobbyScene(string sceneName)
        {
            return MuckPackCheckpointFlowPolicy.ShouldRedirectToShippedMenu(sceneName, menuRoute.Peek());
        }
        /// <summary>
        /// The winner ID is ignored; the decision uses the stored game-over context.
        /// </summary>
        public static bool TryPrepareGameOverContinue(int winnerId) { return TryPrepareGameOverContinue(); }
        /// <summary>
        /// Runs when the player quits from game over. It does nothing once a route such as a
        /// regroup is already set. The host tells clients to leave, at most once until
        /// ResetSession. A winnerId of -3 is passed to the policy as the restore-failure flag.
        /// </summary>
        public static void PrepareGameOverQuit()
        {
            if (menuRoute.Peek() != MuckPackCheckpointMenuRoute.None) return;
            if (LocalClient.serverOwner && !hostQuitPublished && gameOverContext != null)
            {
                hostQuitPublished = true; SendClientEvent(EventHostQuit, -1, "host quit");
            }
            bool restoreFailure = (GameManager.instance != null ? GameManager.instance.winnerId : -1) == -3;
            menuRoute.Set(MuckPackCheckpointFlowPolicy.ChooseMenuRoute(false, MustChooseReplacement, restoreFailure));
        }

        public static void ClearMenuRoutingFlags() { menuRoute.Set(MuckPackCheckpointMenuRoute.None); }
        /// <summary>
        /// Moves an armed continuation to Starting when the start packet arrives. The restore
        /// itself waits for OnGameStarted to supply the GameManager.
        /// </summary>
        public static void OnGameStartRequested()
        {
            if (sessionState == MuckPackCheckpointSessionState.ContinueReady)
            {
                TryTransitionSession(MuckPackCheckpointSessionState.ContinueReady,
                    MuckPackCheckpointSessionState.Starting, "synchronized continued-game start");
            }
            logInfo("Checkpoint game-start packet: continuing=" + IsContinuing + ", loaded=" + (loadedCheckpoint != null) + ", session=" + sessionState + "; waiting for GameManager owner.");
        }
        /// <summary>
        /// Schedules the restore only when the policy accepts the current state and a checkpoint, a
        /// manager and a persistent host exist. The Starting-to-Restoring compare-and-set means a
        /// second call for the same start does nothing.
        /// </summary>
        public static void OnGameStarted(GameManager manager)
        {
            bool hasManager = manager != null;
            bool hasHost = coroutineHost != null;
            bool schedule = MuckPackCheckpointFlowPolicy.ShouldScheduleRestore(
                sessionState, loadedCheckpoint != null, hasManager && hasHost);
            logInfo("Checkpoint game-start manager hook: continuing=" + IsContinuing + ", loaded=" + (loadedCheckpoint != null) + ", session=" + sessionState + ", managerSupplied=" + hasManager + ", persistentHost=" + hasHost + ", scheduling=" + schedule + ".");
            if (!schedule)
            {
                return;
            }
            if (!TryTransitionSession(MuckPackCheckpointSessionState.Starting,
                MuckPackCheckpointSessionState.Restoring, "scheduled checkpoint restore"))
            {
                return;
            }
            CheckpointAvailableForCurrentRun = true; restoreFallbackStarted = false;
            restoreGameManager = manager; HoldLoadingOverlay(); coroutineHost.StartCoroutine(ResumeCheckpointRoutine());
        }

        /// <summary>
        /// Restores in stages. It waits for world dependencies, applies host abilities and
        /// regenerates The Other Muck, then restores the day clock. After that it waits for player
        /// dependencies, obtains this player's snapshot, validates it and applies it, then waits
        /// for enemy scaling and positioning. Each failed step calls FailRestore and ends.
        /// </summary>
        private static IEnumerator ResumeCheckpointRoutine()
        {
            logInfo("Checkpoint restore coroutine entered on persistent plugin host.");
            // Each wait stage allows 30 real seconds. nextDiagnostic starts at 0 so missing
            // dependencies are logged at once and then every 5 seconds.
            float timeout = Time.realtimeSinceStartup + 30f;
            float nextDiagnostic = 0f;
            MuckPackCheckpointRestoreReadiness readiness = GetRestoreReadiness();
            while (!MuckPackCheckpointFlowPolicy.IsWorldRestoreStageReady(readiness) &&
                Time.realtimeSinceStartup < timeout)
            {
                if (Time.realtimeSinceStartup >= nextDiagnostic)
                {
                    LogMissingRestoreDependencies("world", readiness);
                    nextDiagnostic = Time.realtimeSinceStartup + 5f;
                }
                yield return null;
                readiness = GetRestoreReadiness();
            }
            if (!MuckPackCheckpointFlowPolicy.IsWorldRestoreStageReady(readiness))
            {
                FailRestore("Checkpoint restore timed out waiting for " +
                    string.Join(", ", MuckPackCheckpointFlowPolicy
                        .GetMissingRestoreDependencies(readiness).ToArray()));
                yield break;
            }
            // Only the host applies abilities here. Clients apply the abilities carried in their
            // EventRestoreState payload instead.
            if (LocalClient.serverOwner) ApplySavedAbilities(loadedCheckpoint);

            logInfo("Checkpoint resume initialized; generating The Other Muck before restoring player state.");
            yield return TheOtherMuckRuntime.ResumeFromCheckpoint();

            // totalTime is distinct from the day-progress fraction.
            RestoreVanillaDayClock();

            timeout = Time.realtimeSinceStartup + 30f;
            nextDiagnostic = 0f;
            readiness = GetRestoreReadiness();
            while (!MuckPackCheckpointFlowPolicy.IsPlayerRestoreStageReady(readiness) &&
                Time.realtimeSinceStartup < timeout)
            {
                if (Time.realtimeSinceStartup >= nextDiagnostic)
                {
                    LogMissingRestoreDependencies("player", readiness);
                    nextDiagnostic = Time.realtimeSinceStartup + 5f;
                }
                yield return null;
                readiness = GetRestoreReadiness();
            }
            if (!MuckPackCheckpointFlowPolicy.IsPlayerRestoreStageReady(readiness))
            {
                FailRestore("Checkpoint restore timed out waiting for " +
                    string.Join(", ", MuckPackCheckpointFlowPolicy
                        .GetMissingRestoreDependencies(readiness).ToArray()));
                yield break;
            }

            LocalRestorePlan plan;
            // The host resolves its own snapshot directly. If there is no match by Steam ID or
            // username fallback, it starts as a new player with an empty loadout. A client instead
            // asks the host, which answers through EventRestoreState.
            if (LocalClient.serverOwner)
            {
                string localSteamId = GetLocalSteamId();
                bool matchedByUsername;
                if (!MuckPackCheckpointPolicy.TryResolveExistingPlayer(
                    loadedCheckpoint, localSteamId, GetLocalUsername(),
                    out pendingLocalRestore, out matchedByUsername))
                {
                    pendingLocalRestore = CreateNewPlayerCheckpoint(localSteamId, GetLocalUsername());
                    logInfo("Checkpoint restore classified an absent successor host as a new player.");
                }
                else
                {
                    logInfo("Checkpoint player snapshot matched by " +
                        (matchedByUsername ? "legacy username fallback" : "exact identity") + ".");
                }
            }
            else
            {
                SendServerRequest(RequestRestoreState, string.Empty);
            }
            // 15 real seconds for the snapshot. This also covers a host that refuses to answer
            // because its server-side powerup restore failed.
            float restoreTimeout = Time.realtimeSinceStartup + 15f;
            while (pendingLocalRestore == null && Time.realtimeSinceStartup < restoreTimeout) yield return null;
            if (pendingLocalRestore == null) { FailRestore("Timed out waiting for host-confirmed checkpoint player state."); yield break; }

            string preflightFailure;
            // Validation resolves every item, cell and powerup before anything is cleared, so a
            // bad snapshot fails while the current inventory is still untouched.
            if (!TryPrepareLocalRestore(pendingLocalRestore, out plan, out preflightFailure))
            {
                FailRestore(preflightFailure);
                yield break;
            }

            // The host also sets its own server-side powerup counts. For clients this happens in
            // HandleServerRequest before their snapshot is sent.
            if (LocalClient.serverOwner &&
                !RestoreServerPowerups(LocalClient.instance.myId, pendingLocalRestore))
            {
                FailRestore("Could not restore host authoritative powerups.");
                yield break;
            }

            ApplyLocalRestore(plan);
            // The session is Active from here on. A later failure still goes through FailRestore,
            // which sets it back to ContinueReady.
            pendingLocalRestore = null; sessionState = MuckPackCheckpointSessionState.Active;
            MuckPackOtherMuckScalingRuntime.Tick();
            // In rebalanced mode it waits for the arrival scaling snapshot, then yields one more
            // frame before positioning.
            if (MuckPackRuntime.IsRebalancedActive())
            {
                float scalingDeadline = Time.realtimeSinceStartup + 30f;
                while (TheOtherMuckRuntime.ArrivalScalingSnapshot == null &&
                    Time.realtimeSinceStartup < scalingDeadline)
                {
                    yield return null;
                }
                if (TheOtherMuckRuntime.ArrivalScalingSnapshot == null)
                {
                    FailRestore("Timed out waiting for restored-loadout enemy scaling.");
                    yield break;
                }
                yield return null;
            }
            restoreGameManager = null;
            if (!TheOtherMuckRuntime.TryPositionLocalCheckpointPlayer())
            {
                FailRestore("Checkpoint player restored, but Other Muck arrival positioning was not ready.");
                yield break;
            }
            ReleaseLoadingOverlay(); logInfo("Checkpoint restore completed successfully.");
        }

        /// <summary>
        /// Each flag only checks that a singleton or lookup is present. The flow policy decides
        /// which flags each stage needs.
        /// </summary>
        private static MuckPackCheckpointRestoreReadiness GetRestoreReadiness()
        {
            return new MuckPackCheckpointRestoreReadiness
            {
                WorldReady = World.Instance != null,
                GameManagerReady = restoreGameManager != null,
                ItemManagerReady = ItemManager.Instance != null,
                PlayerManagerReady = GetLocalPlayerManager() != null,
                PlayerMovementReady = PlayerMovement.Instance != null,
                PlayerStatusReady = PlayerStatus.Instance != null,
                InventoryUiReady = InventoryUI.Instance != null,
                HotbarReady = Hotbar.Instance != null,
                PowerupInventoryReady = PowerupInventory.Instance != null,
                PowerupUiReady = PowerupUI.Instance != null
            };
        }

        private static void LogMissingRestoreDependencies(
            string stage, MuckPackCheckpointRestoreReadiness readiness)
        {
            logInfo("Checkpoint restore waiting at " + stage + " stage for: " +
                string.Join(", ", MuckPackCheckpointFlowPolicy
                    .GetMissingRestoreDependencies(readiness).ToArray()) + ".");
        }

        /// <summary>
        /// Host only. If the saved total time is zero or negative, it is rebuilt as day plus 0.25.
        /// For example, day 4 gives 4.25 and DayCycle.time 0.25, while a saved 7.6 gives
        /// DayCycle.time 0.6. The day is then set on GameLoop and the manager and broadcast.
        /// </summary>
        private static void RestoreVanillaDayClock()
        {
            if (loadedCheckpoint == null || !LocalClient.serverOwner) return;
            int day = Mathf.Max(0, loadedCheckpoint.VanillaDay);
            float totalTime = loadedCheckpoint.VanillaTotalTime > 0f
                ? loadedCheckpoint.VanillaTotalTime : day + 0.25f;
            DayCycle.time = totalTime - Mathf.Floor(totalTime);
            DayCycleTotalTimeField?.SetValue(null, totalTime);
            if (GameLoop.Instance != null)
            {
                GameLoop.Instance.currentDay = day;
            }
            GameManager manager = restoreGameManager != null ? restoreGameManager : GameManager.instance;
            if (manager != null)
            {
                manager.UpdateDay(day);
            }
            // A broadcast failure is only logged; the local clock stays restored.
            try { ServerSend.NewDay(day); }
            catch (Exception ex) { logWarning("Could not broadcast restored day: " + ex.Message); }
            logInfo("Restored checkpoint day clock: day=" + day + ", totalTime=" + totalTime.ToString("0.00") + ".");
        }

        /// <summary>
        /// Snapshot of the local player. Status values default to 100 and Dracula stacks to 0 when
        /// PlayerStatus is missing.
        /// </summary>
        private static MuckPackPlayerCheckpoint CaptureLocalPlayer() {
            var state = new MuckPackPlayerCheckpoint {
                SteamId = GetLocalSteamId(), Username = GetLocalUsername(),
                Hp = PlayerStatus.Instance != null ? PlayerStatus.Instance.hp : 100f,
                Stamina = PlayerStatus.Instance != null ? PlayerStatus.Instance.stamina : 100f,
                Hunger = PlayerStatus.Instance != null ? PlayerStatus.Instance.hunger : 100f,
                DraculaStacks = PlayerStatus.Instance != null ? PlayerStatus.Instance.draculaStacks : 0
            };
            var ui = InventoryUI.Instance;
            if (ui != null)
            {
                var reserved = new HashSet<InventoryCell>();
                AddSlots(state.Slots, "hotbar", ui.hotkeyCells, reserved);
                AddSlots(state.Slots, "armor", ui.armorCells, reserved);
                AddSingleSlot(state.Slots, "left", ui.leftHand, reserved);
                AddSingleSlot(state.Slots, "arrows", ui.arrows, reserved);
                InventoryCell[] mainCells = ui.cells != null
                    ? ui.cells.Where(cell => cell != null && !reserved.Contains(cell)).ToArray()
                    : new InventoryCell[0];
                AddSlots(state.Slots, "inventory", mainCells, reserved);
            }
            // Powerup counts are indexed by ID but saved by name. Restore maps them back through
            // stringToPowerupId, so a changed ID order still resolves.
            int[] powerups = PowerupsField != null && PowerupInventory.Instance != null ? PowerupsField.GetValue(PowerupInventory.Instance) as int[] : null;
            if (powerups != null && ItemManager.Instance != null)
            {
                for (int i = 0; i < powerups.Length; i++)
                {
                    Powerup powerup;
                    if (powerups[i] > 0 && ItemManager.Instance.allPowerups.TryGetValue(i, out powerup) && powerup != null)
                    {
                        state.Powerups.Add(new MuckPackPowerupCheckpoint { Name = powerup.name, Amount = powerups[i] });
                    }
                }
            }
            return state;
        }
        /// <summary>
        /// The saved index is the position in the given array, so null cells are skipped but still
        /// count. A gap at position 1 means the next item is saved at index 2.
        /// </summary>
        private static void AddSlots(List<MuckPackSlotCheckpoint> output, string area, InventoryCell[] cells, HashSet<InventoryCell> reserved) {
            if (cells == null) return;
            for (int i = 0; i < cells.Length; i++) { var cell = cells[i]; if (cell == null) continue; reserved.Add(cell); AddSlot(output, area, i, cell.currentItem); }
        }
        private static void AddSingleSlot(List<MuckPackSlotCheckpoint> output, string area, InventoryCell cell, HashSet<InventoryCell> reserved) { if (cell == null) return; reserved.Add(cell); AddSlot(output, area, 0, cell.currentItem); }
        /// <summary>
        /// Empty names and non-positive amounts are dropped. ItemKey is set only for pack items,
        /// and restore prefers it over ItemName.
        /// </summary>
        private static void AddSlot(List<MuckPackSlotCheckpoint> output, string area, int index, InventoryItem item) {
            if (item != null && !String.IsNullOrEmpty(item.name) && item.amount > 0)
                output.Add(new MuckPackSlotCheckpoint {
                    Area = area,
                    Index = index,
                    ItemName = item.name,
                    ItemKey = MuckPackItemCatalog.IsPackItem(item.name) ? MuckPackItemCatalog.GetCanonicalKey(item.name) : string.Empty,
                    Amount = item.amount
                });
        }

        /// <summary>
        /// Builds a plan without changing anything. Null entries are skipped. New players may have
        /// null lists, but existing players must have both lists. It fails on unknown items or
        /// powerups, unresolvable cells, two items for one cell, or two entries for one powerup
        /// type.
        /// </summary>
        private static bool TryPrepareLocalRestore(MuckPackPlayerCheckpoint state, out LocalRestorePlan plan, out string failure)
        {
            plan = null; failure = string.Empty;
            if (state == null) { failure = "Checkpoint player snapshot is missing."; return false; }
            if (!state.IsNewPlayer && (state.Slots == null || state.Powerups == null))
            {
                failure = "Checkpoint player snapshot has missing inventory or power-up collections."; return false;
            }
            plan = new LocalRestorePlan { Player = state };
            var usedCells = new HashSet<InventoryCell>();
            var usedPowerups = new HashSet<int>();
            foreach (MuckPackSlotCheckpoint saved in state.Slots ?? new List<MuckPackSlotCheckpoint>())
            {
                if (saved == null) continue;
                if (saved.Amount <= 0) { failure = "Checkpoint restore preflight found a non-positive inventory amount."; return false; }
                // A pack item's canonical key is turned back into its current display name before
                // lookup, so saves survive display-name changes.
                string itemName = !String.IsNullOrWhiteSpace(saved.ItemKey)
                    ? MuckPackItemCatalog.GetDisplayName(saved.ItemKey)
                    : saved.ItemName;
                InventoryItem item = ItemManager.Instance.GetItemByName(itemName);
                if (item == null) { failure = "Checkpoint restore preflight could not resolve item " + itemName + "."; return false; }
                InventoryCell cell = ResolveCell(saved.Area, saved.Index);
                if (cell == null) { failure = "Checkpoint restore preflight could not resolve an inventory destination."; return false; }
                if (!usedCells.Add(cell)) { failure = "Checkpoint restore preflight found duplicate inventory destinations."; return false; }
                plan.Slots.Add(new LocalRestoreSlot { Saved = saved, Item = item, Cell = cell });
            }
            foreach (MuckPackPowerupCheckpoint saved in state.Powerups ?? new List<MuckPackPowerupCheckpoint>())
            {
                if (saved == null) continue;
                if (saved.Amount < 0) { failure = "Checkpoint restore preflight found a negative power-up amount."; return false; }
                int id;
                if (!ItemManager.Instance.stringToPowerupId.TryGetValue(saved.Name, out id)) { failure = "Checkpoint restore preflight could not resolve power-up " + saved.Name + "."; return false; }
                if (!usedPowerups.Add(id)) { failure = "Checkpoint restore preflight found duplicate power-up types."; return false; }
                plan.Powerups.Add(new LocalRestorePowerup { Id = id, Amount = saved.Amount });
            }
            return true;
        }

        /// <summary>
        /// Clears inventory and powerups, fills cells, then sets powerups before UpdateStats. That
        /// order lets the max values include restored powerups before clamping. For example, saved
        /// hp 0 becomes 1, and saved hp 250 with maxHp 200 becomes 200.
        /// </summary>
        private static void ApplyLocalRestore(LocalRestorePlan plan)
        {
            MuckPackPlayerCheckpoint state = plan.Player;
            ClearLocalInventory(); ClearLocalPowerups();
            foreach (LocalRestoreSlot slot in plan.Slots)
            {
                slot.Cell.ForceAddItem(slot.Item, slot.Saved.Amount);
                if (String.Equals(slot.Saved.Area, "armor", StringComparison.OrdinalIgnoreCase))
                {
                    // Some vanilla cell paths do not update equipped player armor.
                    PlayerStatus.Instance.UpdateArmor(slot.Saved.Index, slot.Item.id);
                }
            }
            RestorePowerups(plan.Powerups);
            if (PlayerStatus.Instance != null)
            {
                PlayerStatus.Instance.draculaStacks = Mathf.Max(0, state.DraculaStacks);
                PlayerStatus.Instance.UpdateStats();
                PlayerStatus.Instance.hp = Mathf.Clamp(state.Hp, 1f, PlayerStatus.Instance.maxHp);
                PlayerStatus.Instance.stamina = Mathf.Clamp(state.Stamina, 0f, PlayerStatus.Instance.maxStamina);
                PlayerStatus.Instance.hunger = Mathf.Clamp(state.Hunger, 0f, PlayerStatus.Instance.maxHunger);
            }
            if (Hotbar.Instance != null) Hotbar.Instance.UpdateHotbar();
              logInfo(state.IsNewPlayer
                  ? "Started new checkpoint player with an empty loadout."
                  : "Restored checkpoint player " + state.Username + ".");
        }

        /// <summary>
        /// Applies a preset snapshot through the same validation and apply path, after checking the
        /// same local singletons the player restore stage reads.
        /// </summary>
        public static bool TryApplyLocalDebugPreset(MuckPackPlayerCheckpoint state, out string failure)
        {
            failure = string.Empty;
            if (ItemManager.Instance == null || GetLocalPlayerManager() == null ||
                PlayerMovement.Instance == null || PlayerStatus.Instance == null ||
                InventoryUI.Instance == null || Hotbar.Instance == null ||
                PowerupInventory.Instance == null || PowerupUI.Instance == null)
            {
                failure = "The local player inventory, equipment, or powerup UI is not ready.";
                return false;
            }

            LocalRestorePlan plan;
            if (!TryPrepareLocalRestore(state, out plan, out failure))
            {
                return false;
            }
            ApplyLocalRestore(plan);
            return true;
        }

        /// <summary>
        /// Host-only debug day set. The fraction is clamped to 0 through 1, so day 3 with 0.5 gives
        /// totalTime 3.5, and with 1.7 gives 4.0. Unlike the restore, a broadcast failure is
        /// returned as a failure.
        /// </summary>
        public static bool TrySetVanillaDayForDebug(int day, float dayFraction, out string failure)
        {
            failure = string.Empty;
            if (LocalClient.instance == null || !LocalClient.serverOwner ||
                GameManager.instance == null || GameLoop.Instance == null)
            {
                failure = "Only a fully initialized host can set the shared debug day.";
                return false;
            }
            day = Mathf.Max(0, day);
            float fraction = Mathf.Clamp01(dayFraction);
            float totalTime = day + fraction;
            DayCycle.time = fraction;
            DayCycleTotalTimeField?.SetValue(null, totalTime);
            GameLoop.Instance.currentDay = day;
            GameManager.instance.UpdateDay(day);
            try { ServerSend.NewDay(day); }
            catch (Exception ex)
            {
                failure = "The day was set locally but could not be broadcast: " + ex.Message;
                return false;
            }
            logInfo("Set debug day clock: day=" + day + ", totalTime=" + totalTime.ToString("0.00") + ".");
            return true;
        }

        /// <summary>
        /// Always returns to ContinueReady and hides the overlay. Only the first failure after a
        /// restore starts the fallback: the host regroups everyone directly, and a client reports
        /// "generation|reason" to the host.
        /// </summary>
        private static void FailRestore(string reason) {
            sessionState = MuckPackCheckpointSessionState.ContinueReady; pendingLocalRestore = null; restoreGameManager = null;
            ReleaseLoadingOverlay();
            logWarning("Checkpoint restore failed: " + reason);
            if (restoreFallbackStarted)
            {
                return;
            }
            restoreFallbackStarted = true;
            if (LocalClient.serverOwner)
            {
                BeginGroupRestoreFallback(reason);
            }
            else
            {
                SendServerRequest(RequestAutomaticRestartFailure,
                    automaticRestartGeneration + "|" + (reason ?? string.Empty));
            }
        }
        /// <summary>
        /// Cancels the loading screen's pending HideStuff invoke so the overlay stays up until
        /// ReleaseLoadingOverlay.
        /// </summary>
        private static void HoldLoadingOverlay() {
            if (!MuckPackCheckpointFlowPolicy.ShouldHoldLoadingOverlay(sessionState) || LoadingScreen.Instance == null) return;
            LoadingScreen.Instance.CancelInvoke("HideStuff");
            LoadingScreen.Instance.SetText("Restoring checkpoint...", 1f); LoadingScreen.Instance.Show(0f);
        }
        private static void ReleaseLoadingOverlay() { if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide(0.35f); }

        /// <summary>
        /// A set removes duplicates where the cell lists overlap, so each cell is emptied once. The
        /// four armor slots are reset to -1 afterwards.
        /// </summary>
        private static void ClearLocalInventory() {
            var ui = InventoryUI.Instance; if (ui == null) return;
            var cells = new HashSet<InventoryCell>();
            if (ui.cells != null) foreach (var cell in ui.cells) if (cell != null) cells.Add(cell);
            if (ui.armorCells != null) foreach (var cell in ui.armorCells) if (cell != null) cells.Add(cell);
            if (ui.hotkeyCells != null) foreach (var cell in ui.hotkeyCells) if (cell != null) cells.Add(cell);
            if (ui.leftHand != null) cells.Add(ui.leftHand);
            if (ui.arrows != null) cells.Add(ui.arrows);
            foreach (var cell in cells) cell.RemoveItem();
            ui.currentMouseItem = null;
            for (int i = 0; i < 4; i++) if (PlayerStatus.Instance != null) PlayerStatus.Instance.UpdateArmor(i, -1);
        }
        /// <summary>
        /// Area names must match those written by CaptureLocalPlayer exactly. Unknown areas and
        /// negative indexes give null, which validation reports as an unresolved destination.
        /// </summary>
        private static InventoryCell ResolveCell(string area, int index)
        {
            var ui = InventoryUI.Instance;
            if (ui == null || index < 0) return null;
            if (area == "hotbar") return At(ui.hotkeyCells, index);
            if (area == "armor") return At(ui.armorCells, index);
            if (area == "left") return ui.leftHand;
            if (area == "arrows") return ui.arrows;
            if (area == "inventory")
            {
                var reserved = new HashSet<InventoryCell>((ui.hotkeyCells ?? new InventoryCell[0]).Where(cell => cell != null));
                foreach (var cell in ui.armorCells ?? new InventoryCell[0]) if (cell != null) reserved.Add(cell);
                if (ui.leftHand != null) reserved.Add(ui.leftHand);
                if (ui.arrows != null) reserved.Add(ui.arrows);
                return At((ui.cells ?? new List<InventoryCell>()).Where(cell => cell != null && !reserved.Contains(cell)).ToArray(), index);
            }
            return null;
        }
        /// <summary>
        /// Returns null for an out-of-range index instead of throwing.
        /// </summary>
        private static InventoryCell At(InventoryCell[] cells, int index) { return cells != null && index >= 0 && index < cells.Length ? cells[index] : null; }
        /// <summary>
        /// Replaces the count array with zeros sized to the powerup catalog. It destroys every icon
        /// and installs an empty icon dictionary, so AddPowerup rebuilds the icons from scratch.
        /// </summary>
        private static void ClearLocalPowerups() {
            if (PowerupInventory.Instance != null && PowerupsField != null && ItemManager.Instance != null) PowerupsField.SetValue(PowerupInventory.Instance, new int[ItemManager.Instance.allPowerups.Count]);
            if (PowerupUI.Instance != null && PowerupUiField != null) { var ui = PowerupUiField.GetValue(PowerupUI.Instance) as Dictionary<int, GameObject>; if (ui != null) foreach (var icon in ui.Values) if (icon != null) { icon.SetActive(false); UnityEngine.Object.Destroy(icon); } ui = new Dictionary<int, GameObject>(); PowerupUiField.SetValue(PowerupUI.Instance, ui); }
        }
        /// <summary>
        /// Writes a fresh count array, creating UI entries only when the policy says an amount
        /// needs one and then setting the icon label to the saved amount.
        /// </summary>
        private static void RestorePowerups(List<LocalRestorePowerup> saved) {
            if (PowerupInventory.Instance == null || PowerupsField == null || ItemManager.Instance == null) return;
            int[] next = new int[ItemManager.Instance.allPowerups.Count];
            foreach (var power in saved ?? new List<LocalRestorePowerup>()) { next[power.Id] = power.Amount; if (MuckPackCheckpointFlowPolicy.GetPowerupUiEntryCreationCount(power.Amount) > 0 && PowerupUI.Instance != null) { PowerupUI.Instance.AddPowerup(power.Id); SetPowerupUiAmount(power.Id, power.Amount); } }
            PowerupsField.SetValue(PowerupInventory.Instance, next);
        }
            /// <summary>
            /// Adds one of a named powerup. The array grows to at least catalog size or ID plus
            /// one, keeping existing counts. A UI entry is created only when the count goes from 0
            /// to 1; for example, a second grant only relabels the icon to 2.
            /// </summary>
            public static bool TryGrantLocalPowerup(string powerupName)
            {
                int id;
                if (PowerupInventory.Instance == null || PowerupsField == null || PowerupUI.Instance == null ||
                    ItemManager.Instance == null || ItemManager.Instance.stringToPowerupId == null ||
                    !ItemManager.Instance.stringToPowerupId.TryGetValue(powerupName, out id))
                {
                    return false;
                }
                int[] powerups = PowerupsField.GetValue(PowerupInventory.Instance) as int[];
                int requiredLength = Math.Max(ItemManager.Instance.allPowerups.Count, id + 1);
                if (powerups == null || powerups.Length < requiredLength)
                {
                    int[] expanded = new int[requiredLength];
                    if (powerups != null) Array.Copy(powerups, expanded, powerups.Length);
                    powerups = expanded;
                }
                int previous = powerups[id];
                powerups[id] = previous + 1;
                PowerupsField.SetValue(PowerupInventory.Instance, powerups);
                if (previous == 0) PowerupUI.Instance.AddPowerup(id);
                SetPowerupUiAmount(id, powerups[id]);
                if (PlayerStatus.Instance != null) PlayerStatus.Instance.UpdateStats();
                return true;
            }
        /// <summary>
        /// Finds the icon by powerup ID and sets its first TextMeshPro child. Negative amounts show
        /// as 0.
        /// </summary>
        private static void SetPowerupUiAmount(int powerupId, int amount) {
            if (PowerupUI.Instance == null || PowerupUiField == null) return;
            var ui = PowerupUiField.GetValue(PowerupUI.Instance) as Dictionary<int, GameObject>;
            GameObject icon;
            if (ui == null || !ui.TryGetValue(powerupId, out icon) || icon == null) return;
            var text = icon.GetComponentInChildren<TMPro.TextMeshProUGUI>(); if (text != null) text.text = Mathf.Max(0, amount).ToString();
        }
        /// <summary>
        /// Packet layout is an int event code, an int target client (-1 for broadcasts), and a
        /// string payload. Several branches return early on the host, which keeps its own state.
        /// </summary>
        private static void HandleClientEvent(Packet rawPacket)
        {
            int code = rawPacket.ReadInt();
            int target = rawPacket.ReadInt();
            string payload = rawPacket.ReadString();
            if (code == EventContinueMode)
            {
                // Split into at most three parts so the summary may itself contain '|'. A missing
                // or non-numeric revision reads as 0.
                string[] parts = (payload ?? string.Empty).Split(new char[] { '|' }, 3);
                bool active = parts.Length > 0 && parts[0] == "1";
                int revision; revision = parts.Length > 1 && Int32.TryParse(parts[1], out revision) ? revision : 0;
                if (!MuckPackCheckpointFlowPolicy.ShouldApplyLobbyModeRevision(receivedContinuationRevision, revision))
                {
                    logInfo("Ignored stale checkpoint lobby revision " + revision +
                        " because revision " + receivedContinuationRevision + " is already active.");
                    return;
                }
                receivedContinuationRevision = revision;
                MuckPackCheckpointSessionState requested = active
                    ? MuckPackCheckpointSessionState.ContinueReady
                    : MuckPackCheckpointSessionState.Idle;
                MuckPackCheckpointSessionState resolved =
                    MuckPackCheckpointFlowPolicy.ResolveLobbyModeSignal(sessionState, active);
                // Logs when the policy kept the current state instead of switching, but still
                // records the revision and summary.
                if (resolved == sessionState && requested != sessionState)
                {
                    logInfo("Ignored checkpoint lobby-mode signal requesting " + requested +
                        " while session is " + sessionState + ".");
                }
                sessionState = resolved;
                // Turns the escaped newlines written by GetSummaryPayload back into real line
                // breaks.
                remoteCheckpointSummary = parts.Length > 2 ? parts[2].Replace("\\n", "\n") : string.Empty;
                MuckPackLobbyUi.RefreshCheckpointPresentation(); MuckPackCheckpointUi.RefreshClientPresentation();
                // The acknowledgement echoes the applied revision, which the host's readiness
                // tracker matches against its current one.
                if (active && !LocalClient.serverOwner)
                {
                    SendServerRequest(RequestAcknowledgeContinuation, revision.ToString());
                }
                return;
            }
            if (code == EventRegroupLobby)
            {
                // Older or repeated regroups are ignored. A newer generation is adopted and
                // acknowledged, which also covers a regroup that arrives before its restart event.
                // The client then returns to the menu with the regroup route set.
                int generation; if (LocalClient.serverOwner || !Int32.TryParse(payload, out generation) || generation <= receivedRegroupGeneration) return;
                if (generation > automaticRestartGeneration) { automaticRestartGeneration = generation; automaticRestartPending = true; SendServerRequest(RequestAcknowledgeAutomaticRestart, generation.ToString()); }
                if (generation != automaticRestartGeneration) return;
                receivedRegroupGeneration = generation; sessionState = MuckPackCheckpointSessionState.ContinueReady;
                menuRoute.Set(MuckPackCheckpointMenuRoute.RegroupExistingLobby);
                if (GameManager.instance != null) GameManager.instance.ReturnToMenu();
                else SceneManager.LoadScene(0);
                return;
            }
            if (code == EventRecoveryCheckpoint)
            {
                // The local host's file was already written before distribution.
                if (LocalClient.serverOwner || LocalClient.instance == null ||
                    LocalClient.instance.myId != target) return;
                MuckPackCheckpointSave recovery; string problem;
                if (TryPersistRecoveryCheckpoint(payload, out recovery, out problem))
                {
                    SendServerRequest(RequestAcknowledgeRecovery, recovery.CheckpointId + "|" + recovery.DistributionRevision);
                    logInfo("Stored replicated recovery checkpoint " + recovery.CheckpointId +
                        " revision " + recovery.DistributionRevision + ".");
                }
                else logWarning("Rejected replicated recovery checkpoint: " + problem);
                return;
            }
            // Adopts a newer restart generation, re-enables the fallback for a later failure, and
            // acknowledges the generation to the host.
            if (code == EventAutomaticRestart)
            {
                int generation; if (LocalClient.serverOwner || !Int32.TryParse(payload, out generation) || generation <= 0) return;
                if (!MuckPackCheckpointFlowPolicy.ShouldApplyAutomaticRestartGeneration(
                    automaticRestartGeneration, generation))
                {
                    return;
                }
                automaticRestartGeneration = generation;
                automaticRestartPending = true; restoreFallbackStarted = false;
                SendServerRequest(RequestAcknowledgeAutomaticRestart, generation.ToString()); return;
            }
            // Ends the client's restart wait only when the generation matches its current one, and
            // shows the host's reason text.
            if (code == EventAutomaticRestartFallback)
            {
                if (LocalClient.serverOwner) return;
                string[] parts = (payload ?? string.Empty).Split(new char[] { '|' }, 2);
                int generation; if (parts.Length != 2 || !Int32.TryParse(parts[0], out generation) ||
                    generation != automaticRestartGeneration) return;
                automaticRestartPending = false; automaticRestartRoutineRunning = false;
                MuckPackCheckpointUi.HideAutomaticRestartOverlay(parts[1]); return;
            }
            // The host left after game over, so the client clears pending routes and leaves the
            // game.
            if (code == EventHostQuit)
            {
                if (LocalClient.serverOwner) return;
                automaticRestartPending = false; menuRoute.Set(MuckPackCheckpointMenuRoute.None);
                if (GameManager.instance != null) GameManager.instance.LeaveGame();
                else SceneManager.LoadScene(0);
                return;
            }
            // The two events below are handled only on non-host clients.
            if (LocalClient.serverOwner) return;
            if (code == EventCaptureRequested)
            {
                int generation;
                // A capture reply tags the snapshot with the host's generation, so late replies
                // from an older round fail the tracker's Accept.
                if (!Int32.TryParse(payload, out generation) || generation <= 0) return;
                CheckpointAvailableForCurrentRun = true;
                SendServerRequest(RequestSubmitSnapshot,
                    generation + "|" + SerializePlayer(CaptureLocalPlayer()));
            }
            else if (code == EventRestoreState && LocalClient.instance != null && LocalClient.instance.myId == target)
            {
                var save = DeserializePayload(payload);
                ApplySavedAbilities(save);
                pendingLocalRestore = save != null && save.Players != null ? save.Players.FirstOrDefault() : null;
            }
        }

        /// <summary>
        /// Sets the host's authoritative powerup counts for one connected player through the gate.
        /// It returns false when not host, when the client or player is missing, or when the gate
        /// refuses.
        /// </summary>
        private static bool RestoreServerPowerups(int clientId, MuckPackPlayerCheckpoint state)
        {
            Client client;
            if (!LocalClient.serverOwner || state == null || ItemManager.Instance == null ||
                Server.clients == null || !Server.clients.TryGetValue(clientId, out client) ||
                client == null || client.player == null)
            {
                return false;
            }
            bool restored = serverPowerupRestore.TryRestore(
                client.player, ref client.player.powerups, state.Powerups, ItemManager.Instance.stringToPowerupId);
            if (!restored)
            {
                logWarning("Checkpoint authoritative powerup restore failed for player " + clientId + ".");
            }
            return restored;
        }

        /// <summary>
        /// Packet layout is an int request code and a string payload, with fromClient supplied by
        /// the transport.
        /// </summary>
        private static void HandleServerRequest(int fromClient, Packet packet) {
            int code = packet.ReadInt(); string payload = packet.ReadString();
            int acknowledgedRevision;
            if (code == RequestSubmitSnapshot)
            {
                string[] parts = (payload ?? string.Empty).Split(new char[] { '|' }, 2);
                int generation;
                // The tracker rejects wrong generations and clients whose handshake was not
                // accepted.
                if (parts.Length != 2 || !Int32.TryParse(parts[0], out generation)) return;
                var player = DeserializePlayer(parts[1]);
                if (player == null || !checkpointCapture.Accept(fromClient, generation,
                    MuckPackHandshakeRuntime.IsClientAccepted(fromClient))) return;
                // Identity comes from the server's record of the sender, not from the payload, so
                // a client cannot overwrite another player's entry.
                player.SteamId = GetClientSteamId(fromClient); player.Username = GetClientUsername(fromClient);
                UpsertPlayer(player); SaveCheckpoint();
                if (checkpointCapture.IsComplete)
                {
                    PublishRecoveryCheckpoint();
                    checkpointCapture.Reset();
                }
            }
            else if (code == RequestRestoreState)
            {
                if (!LocalClient.serverOwner || loadedCheckpoint == null || !IsContinuing) return;
                string steamId = GetClientSteamId(fromClient), username = GetClientUsername(fromClient);
                MuckPackPlayerCheckpoint state; bool matchedByUsername;
                if (!MuckPackCheckpointPolicy.TryResolveExistingPlayer(
                    loadedCheckpoint, steamId, username, out state, out matchedByUsername))
                {
                    state = new MuckPackPlayerCheckpoint
                    {
                        SteamId = steamId,
                        Username = username,
                        IsNewPlayer = true,
                        Slots = new List<MuckPackSlotCheckpoint>(),
                        Powerups = new List<MuckPackPowerupCheckpoint>()
                    };
                    logInfo("Checkpoint restore classified absent non-host identity as an explicit new client.");
                }
                else
                {
                    logInfo("Checkpoint client snapshot matched by " +
                        (matchedByUsername ? "legacy username fallback" : "exact identity") + ".");
                }
                // The clone round-trips through the serializer so the username change does not
                // touch the stored checkpoint. If the server-side powerup restore fails, no reply
                // is sent and the client times out.
                var clone = ClonePlayerCheckpoint(state);
                clone.Username = username;
                if (!RestoreServerPowerups(fromClient, clone)) return;
                SendClientEvent(EventRestoreState, fromClient, SerializePlayer(clone));
            }
            else if (code == RequestAcknowledgeContinuation
                && Int32.TryParse(payload, out acknowledgedRevision)
                && continuationReadiness.Acknowledge(fromClient, acknowledgedRevision))
            {
                logInfo("Client " + fromClient + " automatically acknowledged checkpoint lobby revision " + acknowledgedRevision + ".");
                MuckPackCheckpointUi.RefreshHostPresentation();
            }
            else if (code == RequestAcknowledgeRecovery)
            {
                string[] parts = (payload ?? string.Empty).Split(new char[] { '|' });
                int revision;
                if (parts.Length == 2 && loadedCheckpoint != null
                    && String.Equals(parts[0], loadedCheckpoint.CheckpointId, StringComparison.OrdinalIgnoreCase)
                    && Int32.TryParse(parts[1], out revision)
                    && recoveryDistribution.Acknowledge(fromClient, revision))
                {
                    logInfo("Client " + fromClient + " acknowledged recovery checkpoint revision " + revision + ".");
                }
            }
            else if (code == RequestAcknowledgeAutomaticRestart)
            {
                int generation;
                if (Int32.TryParse(payload, out generation) && automaticRestart.Acknowledge(fromClient, generation))
                {
                    logInfo("Client " + fromClient + " automatically acknowledged restart generation " + generation + ".");
                }
            }
            else if (code == RequestAutomaticRestartFailure && LocalClient.serverOwner)
            {
                string[] parts = (payload ?? string.Empty).Split(new char[] { '|' }, 2);
                int generation;
                if (parts.Length == 2 && Int32.TryParse(parts[0], out generation)
                    && generation == automaticRestartGeneration
                    && MuckPackHandshakeRuntime.IsClientAccepted(fromClient))
                {
                    BeginGroupRestoreFallback(parts[1]);
                }
            }
        }
        /// <summary>
        /// Evaluated lazily, each time it is enumerated. It skips the local ID and entries without
        /// a player, so half-connected clients are left out.
        /// </summary>
        private static IEnumerable<int> GetConnectedRemoteClientIds()
        {
            int localId = LocalClient.instance != null ? LocalClient.instance.myId : 0;
            if (Server.clients == null) yield break;
            foreach (var pair in Server.clients)
            {
                if (pair.Key != localId && pair.Value != null && pair.Value.player != null) yield return pair.Key;
            }
        }

        /// <summary>
        /// Narrows the connected list to clients whose handshake was accepted. This defines who a
        /// capture round waits for.
        /// </summary>
        private static IEnumerable<int> GetConnectedHandshakenRemoteClientIds()
        {
            foreach (var clientId in GetConnectedRemoteClientIds())
            {
                if (MuckPackHandshakeRuntime.IsClientAccepted(clientId)) yield return clientId;
            }
        }

        /// <summary>
        /// Target -1 marks a broadcast; receivers filter on the target themselves. Send exceptions
        /// are logged, not thrown, so callers continue.
        /// </summary>
        private static void SendClientEvent(int eventCode, int targetClient, string payload) {
            try {
                ClientSession.SendPacketToAllClients(ClientPacketName,
                    new global::MuckExpansionPack.Networking.Data { ints = new int[] { eventCode, targetClient },
                        strings = new string[] { payload ?? String.Empty } });
            }
                catch (Exception ex) { logWarning("Checkpoint event send failed: " + ex.Message); }
        }
        private static void SendServerRequest(int requestCode, string payload) {
            try {
                ServerSession.SendPacketToServer(ServerPacketName,
                    new global::MuckExpansionPack.Networking.Data { ints = new int[] { requestCode },
                        strings = new string[] { payload ?? String.Empty } });
            }
                catch (Exception ex) { logWarning("Checkpoint request send failed: " + ex.Message); }
        }
        /// <summary>
        /// Removes every entry matching the new player by Steam ID or, ignoring case, by username,
        /// then appends. A resubmitted snapshot therefore replaces the old one instead of
        /// duplicating it.
        /// </summary>
        private static void UpsertPlayer(MuckPackPlayerCheckpoint player) {
            if (loadedCheckpoint == null || player == null) return;
            loadedCheckpoint.Players.RemoveAll(existing => existing != null &&
                ((!String.IsNullOrEmpty(player.SteamId) && existing.SteamId == player.SteamId) ||
                 (!String.IsNullOrEmpty(player.Username) && String.Equals(existing.Username, player.Username, StringComparison.OrdinalIgnoreCase))));
            loadedCheckpoint.Players.Add(player);
        }
        /// <summary>
        /// Writes loadedCheckpoint to SavePath, creating the directory. Errors are logged only.
        /// </summary>
        private static void SaveCheckpoint() {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
                File.WriteAllText(SavePath, MuckPackCheckpointSerializer.Serialize(loadedCheckpoint));
            } catch (Exception ex) { logWarning("Could not save Phase Two checkpoint: " + ex.Message); }
        }

        /// <summary>
        /// A checkpoint counts as finalized when its integrity data matches the current item
        /// catalog fingerprint.
        /// </summary>
        private static bool HasFinalizedRecoveryCheckpoint()
        {
            return loadedCheckpoint != null && MuckPackCheckpointRecoveryPolicy.HasValidIntegrity(
                loadedCheckpoint, MuckPackHandshakePolicy.GetItemCatalogFingerprint());
        }

        /// <summary>
        /// Host only. It picks a revision above both the local counter and the stored one; for
        /// example, a counter of 2 and a saved revision of 5 give 6. The save is finalized with the
        /// host identity and fingerprint, keeping an existing CheckpointId, then saved locally and
        /// sent to connected clients.
        /// </summary>
        private static void PublishRecoveryCheckpoint()
        {
            if (!LocalClient.serverOwner || loadedCheckpoint == null) return;
            recoveryRevision = Math.Max(recoveryRevision + 1, loadedCheckpoint.DistributionRevision + 1);
            MuckPackCheckpointRecoveryPolicy.FinalizeForDistribution(
                loadedCheckpoint, GetLocalSteamId(), GetLocalUsername(),
                MuckPackHandshakePolicy.GetItemCatalogFingerprint(), recoveryRevision,
                string.IsNullOrWhiteSpace(loadedCheckpoint.CheckpointId)
                    ? null : loadedCheckpoint.CheckpointId);
            SaveCheckpoint();
            recoveryDistribution.Begin(recoveryRevision);
            foreach (int clientId in GetConnectedRemoteClientIds()) SendRecoveryCheckpointToClient(clientId, false);
        }

        /// <summary>
        /// Sends to accepted clients only. Unless forced, the tracker skips clients that already
        /// have this revision. Payloads over 4 MiB of UTF-8 are logged and not sent.
        /// </summary>
        private static void SendRecoveryCheckpointToClient(int clientId, bool force)
        {
            bool handshakeAccepted = MuckPackHandshakeRuntime.IsClientAccepted(clientId);
            if (!HasFinalizedRecoveryCheckpoint() || !handshakeAccepted ||
                (!force && !recoveryDistribution.ShouldSend(
                    clientId, loadedCheckpoint.DistributionRevision, true))) return;
            string payload = MuckPackCheckpointSerializer.Serialize(loadedCheckpoint);
            if (Encoding.UTF8.GetByteCount(payload) > 4194304)
            {
                logWarning("Recovery checkpoint exceeded the maximum network payload size."); return;
            }
            SendClientEvent(EventRecoveryCheckpoint, clientId, payload);
            recoveryDistribution.MarkSent(clientId, loadedCheckpoint.DistributionRevision);
        }

        /// <summary>
        /// Checks size, derives a file name from the checkpoint ID, and classifies the copy against
        /// any existing file. A duplicate counts as success, so the client still acknowledges it.
        /// </summary>
        private static bool TryPersistRecoveryCheckpoint(
            string payload, out MuckPackCheckpointSave recovery, out string problem)
        {
            recovery = null; problem = string.Empty;
            if (String.IsNullOrWhiteSpace(payload) ||
                Encoding.UTF8.GetByteCount(payload) > 4194304)
            { problem = "payload was empty or too large"; return false; }
            try
            {
                recovery = MuckPackCheckpointSerializer.Deserialize(payload);
                string fileName = MuckPackCheckpointRecoveryPolicy.GetRecoveryFileName(recovery.CheckpointId);
                if (fileName == null) { problem = "checkpoint identity was invalid"; return false; }
                Directory.CreateDirectory(RecoveryDirectory);
                string path = Path.Combine(RecoveryDirectory, fileName);
                MuckPackCheckpointSave existing = null;
                TryLoadCheckpoint(path, out existing);
                MuckPackRecoveryWriteDecision decision = MuckPackCheckpointRecoveryPolicy.ClassifyIncoming(
                    existing, recovery, MuckPackHandshakePolicy.GetItemCatalogFingerprint());
                if (decision == MuckPackRecoveryWriteDecision.Duplicate) return true;
                if (decision != MuckPackRecoveryWriteDecision.Replace)
                { problem = "integrity, compatibility, or revision validation failed"; return false; }
                // Unique temporary and backup names keep concurrent or leftover writes from
                // colliding.
                string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
                string backup = path + ".bak-" + Guid.NewGuid().ToString("N");
                try {
                    File.WriteAllText(temporary, payload);
                    MuckPackCheckpointSave validated;
                    // The temporary file is reloaded and integrity-checked before it can replace a
                    // stored copy. The finally block removes it if anything fails.
                    if (!TryLoadCheckpoint(temporary, out validated) || !MuckPackCheckpointRecoveryPolicy
                        .HasValidIntegrity(validated, MuckPackHandshakePolicy.GetItemCatalogFingerprint()))
                        throw new InvalidDataException("Temporary recovery checkpoint failed validation.");
                    if (File.Exists(path)) {
                        File.Replace(temporary, path, backup, true);
                        try { if (File.Exists(backup)) File.Delete(backup); }
                        catch (Exception ex) { logWarning("Could not delete recovery checkpoint backup: " + ex.Message); }
                    }
                    else File.Move(temporary, path);
                } finally { if (File.Exists(temporary)) File.Delete(temporary); }
                return true;
            } catch (Exception ex) { problem = ex.Message; recovery = null; return false; }
        }
        /// <summary>
        /// Missing files, parse errors and a null result all give false with save set to null. Only
        /// exceptions are logged.
        /// </summary>
        private static bool TryLoadCheckpoint(string path, out MuckPackCheckpointSave save) {
            save = null;
            try { if (String.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                save = MuckPackCheckpointSerializer.Deserialize(File.ReadAllText(path));
                return save != null;
            } catch (Exception ex) { logWarning("Could not load Phase Two checkpoint: " + ex.Message); return false; }
        }

        private static string GetSlotPath(int slot)
        {
            return Path.Combine(SaveDirectory, "checkpoint-slot-" + slot + ".json");
        }

        /// <summary>
        /// Lazily yields the slot numbers whose files exist at the moment of enumeration.
        /// </summary>
        private static IEnumerable<int> GetOccupiedSlots()
        {
            for (int slot = 1; slot <= MuckPackCheckpointPolicy.MaxSaveSlots; slot++)
            {
                if (File.Exists(GetSlotPath(slot))) yield return slot;
            }
        }

        /// <summary>
        /// Copies the legacy file into slot 1 only when slot 1 is empty, then deletes the legacy
        /// file in both cases.
        /// </summary>
        private static void MigrateLegacyCheckpoint() {
            try {
                if (!File.Exists(LegacySavePath)) return;
                Directory.CreateDirectory(SaveDirectory);
                string destination = GetSlotPath(1);
                // Preserve an already-migrated or independently placed Slot 1.
                if (!File.Exists(destination)) File.Copy(LegacySavePath, destination);
                File.Delete(LegacySavePath);
            }
            catch (Exception ex) { logWarning("Could not migrate legacy checkpoint: " + ex.Message); }
        }

        /// <summary>
        /// Compares paths without regard to case; -1 means the path is not a numbered slot.
        /// </summary>
        private static int ResolveNormalSlot(string path)
        {
            for (int slot = 1; slot <= MuckPackCheckpointPolicy.MaxSaveSlots; slot++)
            {
                if (String.Equals(path, GetSlotPath(slot), StringComparison.OrdinalIgnoreCase)) return slot;
            }
            return -1;
        }

        /// <summary>
        /// An unparsable creation time becomes DateTime.MinValue. The default name then uses the
        /// current time, with the slot raised to at least 1 for pending and recovery entries.
        /// </summary>
        private static CheckpointSlotInfo CreateSlotInfo(
            int slot, MuckPackCheckpointSave save, bool pending, string path, bool recovery)
        {
            DateTime createdUtc;
            if (!DateTime.TryParse(save.CreatedUtc, out createdUtc))
            {
                createdUtc = DateTime.MinValue;
            }
            return new CheckpointSlotInfo
            {
                Slot = slot,
                IsPending = pending,
                IsRecovery = recovery,
                Path = path,
                OriginalHostName = save.OriginalHostName ?? String.Empty,
                CreatedUtc = createdUtc.ToUniversalTime(),
                Seed = save.Seed,
                Difficulty = save.VanillaDifficulty,
                PlayerCount = save.Players != null ? save.Players.Count : 0,
                DisplayName = String.IsNullOrWhiteSpace(save.DisplayName)
                    ? MuckPackCheckpointPolicy.GetDefaultSaveName(Math.Max(1, slot),
                        createdUtc == DateTime.MinValue ? DateTime.Now : createdUtc.ToLocalTime())
                    : save.DisplayName
            };
        }

        /// <summary>
        /// Escapes newlines and drops carriage returns so the summary travels as one line in the
        /// lobby-mode payload.
        /// </summary>
        private static string GetSummaryPayload() { return GetLoadedCheckpointSummary().Replace("\r", String.Empty).Replace("\n", "\\n"); }
        /// <summary>
        /// Clears all unlocked abilities and then unlocks those saved. A null save leaves abilities
        /// unchanged.
        /// </summary>
        private static void ApplySavedAbilities(MuckPackCheckpointSave save)
        {
            if (save == null)
            {
                return;
            }
            MuckPackAbilityRuntime.Reset();
            if (save.ShieldAbilityUnlocked)
            {
                MuckPackAbilityRuntime.UnlockLocal(MuckPackAbility.Shield, false);
            }
            if (save.DualWieldAbilityUnlocked)
            {
                MuckPackAbilityRuntime.UnlockLocal(MuckPackAbility.DualWield, false);
            }
        }

        private static string GetLocalSteamId() { return SteamManager.Instance != null ? SteamManager.Instance.PlayerSteamIdString : String.Empty; }
        /// <summary>
        /// Looks the local player up in Server.clients and returns an empty string when no record
        /// is found.
        /// </summary>
        private static string GetLocalUsername() { var p = GetServerPlayer(LocalClient.instance != null ? LocalClient.instance.myId : 0); return p != null ? p.username ?? String.Empty : String.Empty; }
        /// <summary>
        /// Reads the player's steamId field through reflection on each call and returns it as text,
        /// or an empty string.
        /// </summary>
        private static string GetClientSteamId(int clientId) { Player p = GetServerPlayer(clientId); object value = p != null ? AccessTools.Field(typeof(Player), "steamId")?.GetValue(p) : null; return value != null ? value.ToString() : String.Empty; }
        private static string GetClientUsername(int clientId) { var p = GetServerPlayer(clientId); return p != null ? p.username ?? String.Empty : String.Empty; }
        private static Player GetServerPlayer(int clientId) { Client client; return Server.clients != null && Server.clients.TryGetValue(clientId, out client) && client != null ? client.player : null; }
        private static PlayerManager GetLocalPlayerManager() { int id = LocalClient.instance != null ? LocalClient.instance.myId : 0; PlayerManager manager; return GameManager.players != null && GameManager.players.TryGetValue(id, out manager) ? manager : null; }
        /// <summary>
        /// Wraps one player in a minimal save that also carries the loaded checkpoint's ability
        /// flags. That is how EventRestoreState delivers abilities to clients.
        /// </summary>
        private static string SerializePlayer(MuckPackPlayerCheckpoint player) {
            var save = new MuckPackCheckpointSave
            {
                ShieldAbilityUnlocked = loadedCheckpoint != null && loadedCheckpoint.ShieldAbilityUnlocked,
                DualWieldAbilityUnlocked = loadedCheckpoint != null && loadedCheckpoint.DualWieldAbilityUnlocked,
                Players = new List<MuckPackPlayerCheckpoint> { player }
            };
            return MuckPackCheckpointSerializer.Serialize(save);
        }
        private static MuckPackPlayerCheckpoint ClonePlayerCheckpoint(MuckPackPlayerCheckpoint player)
        {
            return DeserializePlayer(SerializePlayer(player));
        }
        /// <summary>
        /// Starting values for a player absent from the save: full status bars and empty lists,
        /// flagged as new so validation accepts the empty loadout.
        /// </summary>
        private static MuckPackPlayerCheckpoint CreateNewPlayerCheckpoint(string steamId, string username)
        {
            return new MuckPackPlayerCheckpoint
            {
                SteamId = steamId ?? String.Empty,
                Username = username ?? String.Empty,
                IsNewPlayer = true,
                Hp = 100f,
                Stamina = 100f,
                Hunger = 100f,
                Slots = new List<MuckPackSlotCheckpoint>(),
                Powerups = new List<MuckPackPowerupCheckpoint>()
            };
        }
        /// <summary>
        /// Returns the first player of a serialized save, or null on any parse failure.
        /// </summary>
        private static MuckPackPlayerCheckpoint DeserializePlayer(string json) {
            try { var save = DeserializePayload(json); return save != null && save.Players != null ? save.Players.FirstOrDefault() : null; }
            catch (Exception ex) { logWarning("Invalid checkpoint player payload: " + ex.Message); return null; }
        }
        private static MuckPackCheckpointSave DeserializePayload(string json) { try { return MuckPackCheckpointSerializer.Deserialize(json); } catch (Exception ex) { logWarning("Invalid checkpoint payload: " + ex.Message); return null; } }

        /// <summary>
        /// One validated restore step: the saved entry, its resolved item and its destination cell.
        /// </summary>
        private sealed class LocalRestoreSlot
        {
            public MuckPackSlotCheckpoint Saved;
            public InventoryItem Item;
            public InventoryCell Cell;
        }

        private sealed class LocalRestorePowerup
        {
            public int Id;
            public int Amount;
        }

        /// <summary>
        /// Output of TryPrepareLocalRestore, consumed only by ApplyLocalRestore.
        /// </summary>
        private sealed class LocalRestorePlan
        {
            public MuckPackPlayerCheckpoint Player;
            public List<LocalRestoreSlot> Slots = new List<LocalRestoreSlot>();
            public List<LocalRestorePowerup> Powerups = new List<LocalRestorePowerup>();
        }
    }

}
