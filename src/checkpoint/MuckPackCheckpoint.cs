using System;
using System.Linq;
using System.Runtime.Serialization;

namespace MuckExpansionPack
{
    [DataContract]
    public sealed class MuckPackPlayerCheckpoint
    {
        [DataMember(Order = 1)] public string SteamId = string.Empty;
        [DataMember(Order = 2)] public string Username = string.Empty;
        [DataMember(Order = 3)] public System.Collections.Generic.List<MuckPackSlotCheckpoint> Slots = new System.Collections.Generic.List<MuckPackSlotCheckpoint>();
        [DataMember(Order = 4)] public System.Collections.Generic.List<MuckPackPowerupCheckpoint> Powerups = new System.Collections.Generic.List<MuckPackPowerupCheckpoint>();
        [DataMember(Order = 5)] public float Hp = 100f;
        [DataMember(Order = 6)] public float Stamina = 100f;
        [DataMember(Order = 7)] public float Hunger = 100f;
        [DataMember(Order = 8)] public int DraculaStacks = 0;
        /// <summary>
        /// True when the player is absent from the checkpoint and is entering as a new player.
        /// </summary>
        [DataMember(Order = 9)]
        public bool IsNewPlayer = false;
    }

    [DataContract]
    public sealed class MuckPackSlotCheckpoint
    {
        [DataMember(Order = 1)] public string Area = string.Empty;
        [DataMember(Order = 2)] public int Index;
        [DataMember(Order = 3)] public string ItemName = string.Empty;
        [DataMember(Order = 4)] public int Amount;
        [DataMember(Order = 5, EmitDefaultValue = false)] public string ItemKey = string.Empty;
    }

    [DataContract]
    public sealed class MuckPackPowerupCheckpoint
    {
        [DataMember(Order = 1)] public string Name = string.Empty;
        [DataMember(Order = 2)] public int Amount;
    }

    // Applies persisted powerup counts at most once for each loaded owner; it
    // never fights gameplay by rewriting counts on every frame or player update.
    public sealed class MuckPackPowerupRestoreGate
    {
        private readonly System.Collections.Generic.HashSet<object> restored = new System.Collections.Generic.HashSet<object>();

        public bool TryRestore(object owner, ref int[] counts, System.Collections.Generic.IEnumerable<MuckPackPowerupCheckpoint> saved,
            System.Collections.Generic.IDictionary<string, int> names)
        {
            if (owner == null || counts == null || names == null) return false;
            if (restored.Contains(owner)) return true;
            var next = new int[counts.Length];
            var used = new System.Collections.Generic.HashSet<int>();
            foreach (var entry in saved ?? System.Linq.Enumerable.Empty<MuckPackPowerupCheckpoint>())
            {
                if (entry == null || entry.Name == null || entry.Amount < 0 || !names.TryGetValue(entry.Name, out var index) ||
                    index < 0 || index >= next.Length || !used.Add(index)) return false;
                next[index] = entry.Amount;
            }
            counts = next;
            restored.Add(owner);
            return true;
        }
    }

    public static class MuckPackCheckpointPolicy
    {
        public const int MaxSaveSlots = 6;

        public static string GetDefaultSaveName(int slot, DateTime localDate)
        {
            return "Save" + slot.ToString() + "_" + localDate.ToString("yyyy-MM-dd");
        }

        // Slots are numbered from one; zero means every slot is occupied.
        public static int FindFirstOpenSlot(System.Collections.Generic.IEnumerable<int> occupiedSlots)
        {
            var occupied = new System.Collections.Generic.HashSet<int>(occupiedSlots ?? System.Linq.Enumerable.Empty<int>());
            for (int slot = 1; slot <= MaxSaveSlots; slot++)
            {
                if (!occupied.Contains(slot)) return slot;
            }
            return 0;
        }

        public static bool RequiresReplacement(System.Collections.Generic.IEnumerable<int> occupiedSlots)
        {
            return FindFirstOpenSlot(occupiedSlots) == 0;
        }

        public static MuckPackCheckpointSave FindNewest(System.Collections.Generic.IEnumerable<MuckPackCheckpointSave> saves)
        {
            return (saves ?? System.Linq.Enumerable.Empty<MuckPackCheckpointSave>())
                .Where(save => save != null)
                .OrderByDescending(save => ParseCreatedUtc(save.CreatedUtc))
                .FirstOrDefault();
        }

        private static DateTime ParseCreatedUtc(string value)
        {
            if (!DateTime.TryParse(value, out var parsed)) return DateTime.MinValue;
            return parsed.ToUniversalTime();
        }

        // Matches by Steam id first and falls back to a case-insensitive username.
        public static bool TryResolveExistingPlayer(MuckPackCheckpointSave save, string steamId, string username,
            out MuckPackPlayerCheckpoint player, out bool usedUsernameFallback)
        {
            player = null;
            usedUsernameFallback = false;
            string normalizedId = steamId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(normalizedId))
            {
                player = save?.Players?.FirstOrDefault(candidate => candidate != null &&
                    string.Equals(candidate.SteamId, normalizedId, StringComparison.Ordinal));
            }
            if (player == null && !string.IsNullOrWhiteSpace(username))
            {
                player = save?.Players?.FirstOrDefault(candidate => candidate != null &&
                    string.Equals(candidate.Username, username, StringComparison.OrdinalIgnoreCase));
                usedUsernameFallback = player != null;
            }
            if (player == null) return false;
            player.Slots = player.Slots ?? new System.Collections.Generic.List<MuckPackSlotCheckpoint>();
            player.Powerups = player.Powerups ?? new System.Collections.Generic.List<MuckPackPowerupCheckpoint>();
            return true;
        }

        public static MuckPackPlayerCheckpoint ResolvePlayer(MuckPackCheckpointSave save, string steamId, string username = null)
        {
            string normalizedId = steamId ?? string.Empty;
            TryResolveExistingPlayer(save, normalizedId, username, out var player, out _);
            if (player != null)
            {
                player.Slots = player.Slots ?? new System.Collections.Generic.List<MuckPackSlotCheckpoint>();
                player.Powerups = player.Powerups ?? new System.Collections.Generic.List<MuckPackPowerupCheckpoint>();
                return player;
            }
            return new MuckPackPlayerCheckpoint
            {
                SteamId = normalizedId,
                Username = username ?? string.Empty,
                IsNewPlayer = true,
                Slots = new System.Collections.Generic.List<MuckPackSlotCheckpoint>(),
                Powerups = new System.Collections.Generic.List<MuckPackPowerupCheckpoint>()
            };
        }
    }

    public readonly struct MuckPackLobbyPresentation
    {
        public MuckPackLobbyPresentation(bool showNewGame, bool showContinue, bool showStartGame,
            bool showSettings, bool showCheckpointSummary)
        {
            ShowNewGame = showNewGame; ShowContinue = showContinue; ShowStartGame = showStartGame;
            ShowSettings = showSettings; ShowCheckpointSummary = showCheckpointSummary;
        }

        public bool ShowNewGame { get; }
        public bool ShowContinue { get; }
        public bool ShowStartGame { get; }
        public bool ShowSettings { get; }
        public bool ShowCheckpointSummary { get; }
    }

    public static class MuckPackLobbyNavigationPolicy
    {
        public const bool UseFreshButtons = true;
        public const float ModeButtonFontSize = 24f;
        public const float PlayerPanelHeight = 820f;
        public const float NewGameBottom = 118f;
        public const float ContinueBottom = 52f;
        public const float CheckpointSummaryHeight = 260f;
        public const float CheckpointSummaryOffsetY = 190f;

        // A host that is already playing must not discard a txt save by
        // replacing it with an empty lobby.
        public static bool CanShowSavePicker(bool isHost, bool lobbyVisible, MuckPackLobbyMode mode,
            bool replacementRoute, bool gameplayActive)
        {
            return isHost && !gameplayActive && (replacementRoute ||
                lobbyVisible && mode == MuckPackLobbyMode.ContinueSlots);
        }

        public static bool CanReopenInvitations(bool lobbyExists, bool isHost, bool menuReady,
            bool gameplayActive, bool continuationReady)
        {
            return lobbyExists && isHost && menuReady && !gameplayActive && continuationReady;
        }

        public static bool ShouldShowModeChooser(bool isHost) => isHost;
        public static bool CanEditLobbySettings(bool isHost) => isHost;

        /// <summary>
        /// A save name is a deliberate host selection made only in fresh-run mode.
        /// Automatic lifecycle callers must not pass through this policy with a stale
        /// seed, or a later unnamed fresh run can replay an old seed.
        /// </summary>
        public static bool ShouldClearSeedForNewGame(MuckPackLobbyMode mode, bool isHost)
        {
            return isHost && mode == MuckPackLobbyMode.NewGame;
        }

        /// <summary>
        /// Text-only draft capture; callers must invoke the exact-commit path separately.
        /// </summary>
        public static bool ShouldCaptureLobbyDraft(MuckPackLobbyMode mode)
        {
            return mode == MuckPackLobbyMode.Chooser || mode == MuckPackLobbyMode.NewGame;
        }

        // Once Steam has acknowledged a lobby, the vanilla cancel/menu action is an
        // internal pack navigation step. Chooser is the only mode allowed to perform
        // the vanilla lobby close/Steam leave; every other step clears only pack state.
        public static bool IsInternalBack(MuckPackLobbyMode mode, bool hasActiveLobby)
        {
            return hasActiveLobby && mode != MuckPackLobbyMode.Chooser;
        }

        public static bool IsFullClose(MuckPackLobbyMode mode, bool hasActiveLobby)
        {
            return !hasActiveLobby || mode == MuckPackLobbyMode.Chooser;
        }

        // Entering a continue/new lifecycle step must discard any previous txt save.
        // Back from one of those steps has the same meaning: Chooser is the only
        // mode allowed to retain a save while advancing to Continue or New Game.
        public static bool ShouldClearContinuationOnBack(MuckPackLobbyMode mode)
        {
            return mode == MuckPackLobbyMode.NewGame || mode == MuckPackLobbyMode.ContinueSlots;
        }

        // Steam close input can arrive before the vanilla cancel/menu action. Once the
        // pack has acknowledged a lobby, any other step must stay internal until the
        // explicit Chooser back is reached. Gameplay is excluded so in-progress play
        // keeps its normal Steam semantics.
        public static bool ShouldInterceptSteamLobbyLeave(MuckPackLobbyMode mode,
            bool hasActiveLobby, bool gameplayActive)
        {
            return !gameplayActive && IsInternalBack(mode, hasActiveLobby);
        }

        /// <summary>True while a match is playing and also while the previous run's
        /// GameOver screen owns the UI.</summary>
        public static bool IsGameplayActive(bool hasGameManager, bool gameStateIsPlaying,
            bool gameStateIsGameOver = false)
        {
            return hasGameManager && (gameStateIsPlaying || gameStateIsGameOver);
        }

        // A callback that arrives after the player closed a lobby is stale and must not
        // resurrect the lifecycle or emit an unexpected sound/stale packet.
        public static bool IsLobbySessionActive(bool openLobbyCallbackSeen, bool fullCloseCompleted)
        {
            return openLobbyCallbackSeen && !fullCloseCompleted;
        }

        // The vanilla lobby object can remain active while this pack panel is hidden
        // by an in-game menu. A fresh open request must discard visual descriptors
        // that vanilla would skip as "already added"; any earlier live visual is
        // destroyed by the same Opening transition.
        public static bool ShouldClearStaleLobbyPlayersBeforeOpen(bool hasRenderedPlayers)
        {
            return hasRenderedPlayers;
        }

        // The lobby shell can persist between in-game/Main Menu visits while its
        // local player table has been cleared. A vanilla matchmaking listing is
        // keyed by that same Steam lobby ID, so re-entering Create Lobby must not
        // publish it a second time with fresh metadata.
        public static bool ShouldCreateSteamLobbyOnHostLobbyEntry(bool hasActiveLobby)
        {
            return !hasActiveLobby;
        }

        // Re-entering Host Lobby from the in-game menu is the same pack-owned
        // invitation transition, not Steam lobby deletion ownership. The player
        // table is pruned before this is called, so a stale departed host is
        // never made authoritative.
        public static bool ShouldReuseLobbyOnHostEntry(bool hasActiveLobby, bool localOwnsLobby)
        {
            return hasActiveLobby && localOwnsLobby;
        }

        // A close request may be a duplicate after the lobby has already left. Running
        // cleanup again after localOpenLobby was cleared can mutate a value that a
        // nested/re-entrant open has already assigned.
        public static bool RequiresFullCloseCleanup(bool originalCloseRan, bool hasActiveLobby)
        {
            return originalCloseRan && hasActiveLobby;
        }

        // The vanilla Done button can transition to WaitingForPlayers before its
        // async Steam leave finishes. A later menu state must still command a full
        // close rather than mistaking that lag for gameplay.
        public static bool ShouldForceVisualCloseBeforeSteamLeave(MuckPackLobbyMode mode,
            bool hasActiveLobby, bool hasGameManager, bool gameplayActive)
        {
            return hasGameManager && !gameplayActive && hasActiveLobby && IsFullClose(mode, hasActiveLobby);
        }

        public static MuckPackLobbyPresentation GetPresentation(MuckPackLobbyMode mode, bool isHost, bool hasValidCheckpoint)
        {
            if (!isHost) return new MuckPackLobbyPresentation(false, false, false,
                mode == MuckPackLobbyMode.NewGame, mode == MuckPackLobbyMode.ContinueReady);
            return new MuckPackLobbyPresentation(
                mode == MuckPackLobbyMode.Chooser,
                mode == MuckPackLobbyMode.Chooser && hasValidCheckpoint,
                mode == MuckPackLobbyMode.NewGame || mode == MuckPackLobbyMode.ContinueReady,
                mode == MuckPackLobbyMode.NewGame,
                mode == MuckPackLobbyMode.ContinueReady);
        }

        // The native left-bumper control and Muck's original Cancel action share one
        // frame. Keep that non-repeating native input as a single pack action; older
        // frames and every non-repeating input retain their own decision.
        public static MuckPackLobbyBackDecision DecideBack(MuckPackLobbyMode mode,
            bool hasActiveLobby, int frame, int lastConsumedFrame)
        {
            if (hasActiveLobby && frame == lastConsumedFrame)
                return MuckPackLobbyBackDecision.SuppressRepeatedAction;
            return !hasActiveLobby || mode == MuckPackLobbyMode.Chooser
                ? MuckPackLobbyBackDecision.AllowFullClose
                : MuckPackLobbyBackDecision.ConsumeTransition;
        }

        public static MuckPackLobbyMode Back(MuckPackLobbyMode mode)
        {
            if (mode == MuckPackLobbyMode.Chooser) return MuckPackLobbyMode.LeaveLobby;
            if (mode == MuckPackLobbyMode.ContinueReady) return MuckPackLobbyMode.ContinueSlots;
            return MuckPackLobbyMode.Chooser;
        }
    }

    /// <summary>
    /// Serialises asynchronous Steam PopulateLobbyData calls driven from the pack lobby.
    /// A new attempt is refused while an earlier one is pending and has not expired.
    /// </summary>
    public sealed class MuckPackLobbyCreationGuard
    {
        private int generation;
        private bool pending;
        private float expiresAt;
        public int Generation => generation;

        public bool OwnsCompletion(int attempt, float now) => attempt == generation && IsPending(now);

        public bool TryBegin(float now, float timeoutSeconds)
        {
            if (IsPending(now)) return false;
            generation++;
            pending = true;
            expiresAt = now + Math.Max(0.1f, timeoutSeconds);
            return true;
        }

        public bool IsPending(float now)
        {
            if (!pending) return false;
            if (now <= expiresAt) return true;
            Complete();
            return false;
        }

        public void Complete()
        {
            pending = false;
            expiresAt = 0f;
        }
    }

    /// <summary>
    /// Revision and acknowledgement policy for delaying a continuation packet
    /// until late joiners are known PlayerManager instances.
    /// </summary>
    public sealed class MuckPackContinuationReadiness
    {
        private readonly System.Collections.Generic.HashSet<int> acknowledgedClients =
            new System.Collections.Generic.HashSet<int>();

        public int Revision { get; private set; }

        public void Begin(int revision)
        {
            Revision = revision;
            acknowledgedClients.Clear();
        }

        public bool Acknowledge(int clientId, int revision)
        {
            if (revision != Revision) return false;
            acknowledgedClients.Add(clientId);
            return true;
        }

        public bool IsReady(System.Collections.Generic.IEnumerable<int> expectedClients)
        {
            return System.Linq.Enumerable.All(expectedClients ?? System.Linq.Enumerable.Empty<int>(),
                acknowledgedClients.Contains);
        }

        public void Reset()
        {
            Revision = 0;
            acknowledgedClients.Clear();
        }
    }

    public static class MuckPackCheckpointSerializer
    {
        public static string Serialize(MuckPackCheckpointSave save)
        {
            if (save == null) throw new ArgumentNullException(nameof(save));
            save.Version = 2;
            Normalize(save);
            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(MuckPackCheckpointSave));
            using (var stream = new System.IO.MemoryStream())
            {
                serializer.WriteObject(stream, save);
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static MuckPackCheckpointSave Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new SerializationException("Checkpoint JSON was empty.");
            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(MuckPackCheckpointSave));
            using (var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
            {
                if (!(serializer.ReadObject(stream) is MuckPackCheckpointSave save) ||
                    save.Version < 1 || save.Version > 2) throw new SerializationException("Unsupported checkpoint version.");
                save.Players = save.Players ?? new System.Collections.Generic.List<MuckPackPlayerCheckpoint>();
                save.PackSettings = save.PackSettings ?? new int[0];
                Normalize(save);
                save.Version = 2;
                return save;
            }
        }

        /// <summary>
        /// Enforces the exact save contract that checkpoint semantics depend on.
        /// </summary>
        private static void Normalize(MuckPackCheckpointSave save)
        {
            save.CheckpointId = save.CheckpointId ?? string.Empty;
            save.OriginalHostSteamId = save.OriginalHostSteamId ?? string.Empty;
            save.OriginalHostName = save.OriginalHostName ?? string.Empty;
            save.ItemCatalogFingerprint = save.ItemCatalogFingerprint ?? string.Empty;
            save.IntegrityHash = save.IntegrityHash ?? string.Empty;
            save.Players = save.Players ?? new System.Collections.Generic.List<MuckPackPlayerCheckpoint>();
            foreach (var player in save.Players.Where(player => player != null))
            {
                player.Slots = player.Slots ?? new System.Collections.Generic.List<MuckPackSlotCheckpoint>();
                player.Powerups = player.Powerups ?? new System.Collections.Generic.List<MuckPackPowerupCheckpoint>();
                foreach (var slot in player.Slots.Where(slot => slot != null))
                {
                    // Saves and live delta packets may retain native vanilla
                    // secondary-best keys, any display name spelling, or `mip`.
                    // Every accepted pack item has one portable authored form.
                    // Foreign keys are deliberately left untouched.
                    string rawItem = !string.IsNullOrWhiteSpace(slot.ItemKey)
                        ? slot.ItemKey
                        : slot.ItemName;
                    if (MuckPackItemCatalog.IsPackItem(rawItem) ||
                        MuckPackItemCatalog.IsPackItem(slot.ItemName))
                    {
                        slot.ItemKey = MuckPackItemCatalog.GetCanonicalKey(rawItem);
                        slot.ItemName = MuckPackItemCatalog.GetDisplayName(slot.ItemKey);
                    }
                }
            }
        }
    }

    public static class MuckPackCheckpointScalingPolicy
    {
        public static float ContributionTimeoutSeconds(MuckPackCheckpointSessionState state, float normalTimeout)
        {
            return state == MuckPackCheckpointSessionState.Active ? 25f : normalTimeout;
        }

        public static bool CanSampleLoadout(MuckPackCheckpointSessionState state)
        {
            return state == MuckPackCheckpointSessionState.Idle || state == MuckPackCheckpointSessionState.Active;
        }
    }

    /// <summary>
    /// Waits a bounded interval for client acknowledgements before the ordinary
    /// multiplayer match is permitted to start.
    /// </summary>
    public sealed class MuckPackAutomaticRestartGate
    {
        private readonly System.Collections.Generic.HashSet<int> expectedClients =
            new System.Collections.Generic.HashSet<int>();
        private readonly System.Collections.Generic.HashSet<int> acknowledgedClients =
            new System.Collections.Generic.HashSet<int>();
        private float deadline;

        public int Generation { get; private set; }

        public void Begin(int generation, System.Collections.Generic.IEnumerable<int> clients, float deadlineAt)
        {
            Generation = generation;
            deadline = deadlineAt;
            expectedClients.Clear();
            acknowledgedClients.Clear();
            foreach (int clientId in clients ?? new int[0]) expectedClients.Add(clientId);
        }

        public bool Acknowledge(int clientId, int generation)
        {
            if (generation != Generation || !expectedClients.Contains(clientId)) return false;
            acknowledgedClients.Add(clientId);
            return true;
        }

        public void Remove(int clientId)
        {
            expectedClients.Remove(clientId);
            acknowledgedClients.Remove(clientId);
        }

        public MuckPackAutomaticRestartDecision Evaluate(float now) => Evaluate(now, true);

        /// <summary>
        /// When packets are queued while native startup is still awakening the
        /// item manager or player manager, a late acknowledgement is normal, so the
        /// match starts only once every client has acknowledged and the
        /// prerequisites are ready.
        /// </summary>
        public MuckPackAutomaticRestartDecision Evaluate(float now, bool prerequisitesReady)
        {
            if (System.Linq.Enumerable.All(expectedClients, acknowledgedClients.Contains) &&
                prerequisitesReady)
                return MuckPackAutomaticRestartDecision.Start;
            return now > deadline ? MuckPackAutomaticRestartDecision.ShowLobby :
                MuckPackAutomaticRestartDecision.Wait;
        }

        public void Reset()
        {
            Generation = 0;
            deadline = 0f;
            expectedClients.Clear();
            acknowledgedClients.Clear();
        }
    }

    public sealed class MuckPackGameOverContext
    {
        public MuckPackGameOverContext(int winnerId, bool enteredOtherMuck,
            bool finalComplete, bool checkpointForCurrentRun, bool validSave)
        {
            WinnerId = winnerId;
            EnteredOtherMuck = enteredOtherMuck;
            FinalComplete = finalComplete;
            CheckpointForCurrentRun = checkpointForCurrentRun;
            ValidSave = validSave;
        }

        public int WinnerId { get; }
        public bool EnteredOtherMuck { get; }
        public bool FinalComplete { get; }
        public bool CheckpointForCurrentRun { get; }
        public bool ValidSave { get; }
    }

    public sealed class MuckPackCheckpointRestoreReadiness
    {
        public bool WorldReady, GameManagerReady, ItemManagerReady, PlayerManagerReady, PlayerMovementReady,
            PlayerStatusReady, InventoryUiReady, HotbarReady, PowerupInventoryReady, PowerupUiReady;
    }

    /// <summary>Host-owned UI decision published by the shell and consumed exactly once after World startup.</summary>
    public sealed class MuckPackCheckpointMenuRouteLatch
    {
        private MuckPackCheckpointMenuRoute pendingRoute;

        public void Set(MuckPackCheckpointMenuRoute route) => pendingRoute = route;

        public MuckPackCheckpointMenuRoute Consume()
        {
            var route = pendingRoute;
            pendingRoute = MuckPackCheckpointMenuRoute.None;
            return route;
        }

        public MuckPackCheckpointMenuRoute Peek() => pendingRoute;
    }
}
