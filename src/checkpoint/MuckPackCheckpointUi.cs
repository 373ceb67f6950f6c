/*
 * Builds and drives the host-side checkpoint interface across the main menu, the lobby and the
 * game-over screen. It adds a New Game / Continue Mucking chooser beside the lobby's start button,
 * a six-slot save picker with rename, delete and a paged list of received saves, and a full-screen
 * overlay shown during an automatic restart. CurrentMode moves between Chooser, NewGame,
 * ContinueSlots and ContinueReady, and ApplyModePresentation turns that mode, host status and
 * checkpoint validity into visible and clickable controls. One slotPanel field holds whichever
 * picker screen is open, and activeLobbyGeneration lets buttons built for an older lobby ignore
 * clicks. Lobby creation goes through a guard with a 15 second timeout that keeps the originating
 * button disabled until completion or timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckExpansionPack
{
    internal static class MuckPackCheckpointUi
    {
        /// <summary>
        /// Background of the save picker and received list panels; alpha 0.97 keeps the menu behind
        /// almost fully hidden.
        /// </summary>
        private static readonly Color PanelColor = new Color(0.04f, 0.10f, 0.12f, 0.97f);
        /// <summary>
        /// Normal tint for every button built here, both the picker rows and the lobby mode
        /// buttons.
        /// </summary>
        private static readonly Color ButtonColor = new Color(0.22f, 0.24f, 0.24f, 0.98f);
        private static readonly Color AccentColor = new Color(0.58f, 0.44f, 0.22f, 1f);
        /// <summary>
        /// Root of whichever picker screen is open: the slot list, the received list or the rename
        /// prompt. Each builder destroys the previous root before making its own, so this field
        /// tracks at most one screen.
        /// </summary>
        private static GameObject slotPanel;
        /// <summary>
        /// The two lobby mode buttons are created together, and only while this is null.
        /// ResetLobbyNavigation destroys and clears them, so the next ConfigureLobbyChooser builds
        /// a fresh pair.
        /// </summary>
        private static GameObject newGameButton;
        private static GameObject continueLobbyButton;
        /// <summary>
        /// Lobby state machine for the host. ApplyModePresentation reads it, HandleLobbyBack steps
        /// it backwards, and ShowSlotScreen passes it to the picker policy.
        /// </summary>
        public static MuckPackLobbyMode CurrentMode { get; private set; } =
            MuckPackLobbyMode.Chooser;
        /// <summary>
        /// LobbySettings last passed to ConfigureLobbyChooser. Its startButton is relabelled, shown
        /// or hidden, and enabled or disabled, and checkpoint fields are applied to it.
        /// </summary>
        private static LobbySettings activeLobby;
        /// <summary>
        /// Set by MarkLobbyOpened, or on the regroup route from whether Steam reports a nonzero
        /// lobby id. Cleared on the default menu route and on reset. HasActiveLobby reads it.
        /// </summary>
        private static bool lobbySessionOpen;
        /// <summary>
        /// Rises whenever a different lobby is configured or navigation is reset. Picker click
        /// handlers capture the value at build time and do nothing once it has moved on.
        /// </summary>
        private static int activeLobbyGeneration;
        /// <summary>
        /// Frame on which a Back press was last consumed as an internal transition, passed to
        /// DecideBack with the current frame. -1 means none since the last reset.
        /// </summary>
        private static int lastConsumedBackFrame = -1;
        private static readonly MuckPackLobbyCreationGuard lobbyCreationGuard =
            new MuckPackLobbyCreationGuard();
        /// <summary>
        /// Button disabled while a lobby is being created. It is re-enabled on completion or on
        /// timeout, and then the reference is dropped.
        /// </summary>
        private static Button lobbyCreationButton;
        /// <summary>
        /// True from TryBeginLobbyCreation until completion or a detected timeout.
        /// RefreshLobbyCreationState uses it to tell a guard that expired without Complete from one
        /// that was never started.
        /// </summary>
        private static bool lobbyCreationWatchActive;
        /// <summary>
        /// The draft fields hold the vanilla lobby settings captured on entering Continue, so
        /// ShowChooser can write them back when the host returns to the chooser.
        /// </summary>
        private static bool hasLobbyDraft;
        private static int draftDifficulty;
        private static int draftGameMode;
        private static int draftFriendlyFire;
        private static string draftSeed = string.Empty;
        /// <summary>
        /// Last readiness result computed in ContinueReady. Null means unknown, so the next host
        /// refresh always updates the checkpoint summary.
        /// </summary>
        private static bool? lastHostContinuationReadiness;
        /// <summary>
        /// Set by the ChooseReplacement menu route. While set, the picker is parented under the
        /// main UI rather than the lobby, and the picker policy is told a replacement is required.
        /// </summary>
        private static bool replacementPicker;
        /// <summary>
        /// Steam lobby id for which invitations were last reopened, compared so reopening runs once
        /// per lobby. 0 means none.
        /// </summary>
        private static ulong reopenedLobby;
        private static GameObject automaticRestartOverlay;

        /// <summary>
        /// Uses unscaled time, so a changed Time.timeScale does not stretch or freeze the 15 second
        /// creation window.
        /// </summary>
        public static bool IsLobbyCreationPending =>
            lobbyCreationGuard.IsPending(UnityEngine.Time.unscaledTime);

        public static int LobbyCreationGeneration => lobbyCreationGuard.Generation;

        /// <summary>
        /// Callers pass the attempt number they read from LobbyCreationGeneration when they
        /// started. The guard decides, against the current unscaled time, whether that attempt may
        /// still complete.
        /// </summary>
        public static bool OwnsLobbyCreation(int attempt)
        {
            return lobbyCreationGuard.OwnsCompletion(
                attempt,
                UnityEngine.Time.unscaledTime);
        }

        /// <summary>
        /// Depends only on lobbySessionOpen; the second argument to the policy is always false
        /// here.
        /// </summary>
        public static bool HasActiveLobby =>
            MuckPackLobbyNavigationPolicy.IsLobbySessionActive(
                lobbySessionOpen,
                false);

        /// <summary>
        /// Runs when the main menu starts. It first clears leftovers from the previous session: the
        /// reopened-lobby id, replacement mode, any pending lobby creation, the picker, and a stale
        /// continue object found by name. It then consumes a single pending route and follows one
        /// of three paths: regroup into the existing lobby, pick a save to replace, or return to a
        /// plain chooser.
        /// </summary>
        public static void OnMenuStarted(MenuUI menu)
        {
            if (menu == null) { return; }
            // Reset so TryReopenRegroupInvitations treats whatever lobby comes next as new.
            reopenedLobby = 0;
            replacementPicker = false;
            // Releases any creation guard left from before and re-enables its button, so the
            // regroup branch below can begin a fresh attempt.
            CompleteLobbyCreation(false);
            DestroyOwnedObject(slotPanel); slotPanel = null;
            GameObject staleRecovery = GameObject.Find(
                "MuckExpansionPack_ContinueMucking");
            if (staleRecovery != null) { UnityEngine.Object.Destroy(staleRecovery); }
            // Consuming the route means it takes effect once; a later menu start with no new route
            // falls to the default branch.
            MuckPackCheckpointMenuRoute menuRoute = MuckPackCheckpointRuntime
                .ConsumePendingMenuRoute();

            if (menuRoute == MuckPackCheckpointMenuRoute.RegroupExistingLobby)
            {
                // Regroup: show the lobby view, count the session as open only if Steam holds a
                // real lobby id, and go straight to ContinueReady.
                menu.JoinLobby();
                lobbySessionOpen = SteamManager.Instance != null &&
                                   SteamManager.Instance.currentLobby.Id.Value != 0;
                CurrentMode = MuckPackLobbyMode.ContinueReady;
                ConfigureLobbyChooser(LobbySettings.Instance);
                // With no lobby open, only the server owner starts one, and only if the guard
                // accepts. Repeated menu starts inside the 15 second window therefore do not
                // create two Steam lobbies.
                if (!lobbySessionOpen && LocalClient.serverOwner &&
                    TryBeginLobbyCreation(menu.startBtn))
                {
                    SteamManager.Instance.StartLobby();
                }
                // Invitations are reopened before the overlay goes up and before the automatic
                // restart begins.
                TryReopenRegroupInvitations();
                ShowAutomaticRestartOverlay(menu);
                MuckPackCheckpointRuntime.BeginAutomaticRestartFromMenu();
            }
            else if (menuRoute == MuckPackCheckpointMenuRoute
                .ChooseReplacement)
            {
                replacementPicker = true;
                ShowSlotScreen(menu, true, false);
            }
            else
            {
                // Default route: any armed continuation is cancelled and the host starts from the
                // chooser.
                lobbySessionOpen = false;
                MuckPackCheckpointRuntime.CancelContinueSelection();
                CurrentMode = MuckPackLobbyMode.Chooser;
            }
        }

        public static void MarkLobbyOpened()
        {
            lobbySessionOpen = true;
        }

        /// <summary>
        /// Adds a checkpoint status line to the game-over screen, plus a continue button for the
        /// host. It does nothing unless the flow policy offers continuing for the current game-over
        /// context.
        /// </summary>
        public static void AddGameOverControls(GameoverUI gameover)
        {
            if (gameover == null || GameManager.instance == null ||
                !MuckPackCheckpointFlowPolicy.ShouldOfferGameOverContinue(
                    MuckPackCheckpointRuntime.GameOverContext)) { return; }

            Transform parent = gameover.transform;
            // Either child already existing means the controls were added earlier, so repeated
            // calls do not stack duplicates.
            if (parent.Find("ContinueFromCheckpointGameOver") != null ||
                parent.Find("CheckpointStatus") != null) { return; }

            string status = LocalClient.serverOwner
                ? "Checkpoint ready"
                : "Waiting for the host to choose...";
            TextMeshProUGUI label = CreateText(parent, "CheckpointStatus",
                status, 30f, new Vector2(0f, -205f), new Vector2(560f, 44f));
            label.color = new Color(1f, .63f, .31f, 1f);
            // Clients get only the waiting label; the button below is host-only.
            if (!LocalClient.serverOwner) { return; }

            GameObject button = CreateButton(parent,
                "ContinueFromCheckpointGameOver", "Continue from Checkpoint",
                new Vector2(0f, -300f), new Vector2(480f, 54f));
            button.GetComponent<Button>().onClick.AddListener(() =>
            {
                // The return to the menu happens only when preparation succeeds. On failure the
                // host stays on the game-over screen with the button still usable.
                if (MuckPackCheckpointRuntime.TryPrepareGameOverContinue())
                {
                    GameManager.instance.ReturnToMenu();
                }
            });
        }

        /// <summary>
        /// Replaces any earlier overlay with a new one stretched over the whole menu.
        /// </summary>
        public static void ShowAutomaticRestartOverlay(MenuUI menu)
        {
            DestroyOwnedObject(automaticRestartOverlay);
            automaticRestartOverlay = null;
            if (menu == null) { return; }

            automaticRestartOverlay = new GameObject(
                "MuckExpansionPack_AutomaticCheckpointRestart",
                typeof(RectTransform),
                typeof(Image));
            automaticRestartOverlay.transform.SetParent(menu.transform, false);
            RectTransform overlayRect = automaticRestartOverlay
                .GetComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            Image overlayImage = automaticRestartOverlay
                .GetComponent<Image>();
            overlayImage.color = new Color(0.015f, 0.025f, 0.035f, 0.96f);
            // Raycast target on a full-screen image swallows clicks, so menu buttons underneath
            // cannot be pressed during the restart.
            overlayImage.raycastTarget = true;

            CreateText(automaticRestartOverlay.transform,
                "AutomaticRestartTitle", "Restoring checkpoint...", 38f,
                new Vector2(0f, 25f), new Vector2(720f, 70f));
            TextMeshProUGUI detail = CreateText(
                automaticRestartOverlay.transform, "AutomaticRestartDetail",
                "Synchronizing the group",
                22f, new Vector2(0f, -35f), new Vector2(720f, 50f));
            detail.color = new Color(1f, .63f, .31f, 1f);
            // Moved to last sibling so it draws above every other menu element.
            automaticRestartOverlay.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Removes the overlay. The message is shown only when it has visible text and a
        /// StatusMessage instance exists.
        /// </summary>
        public static void HideAutomaticRestartOverlay(string message)
        {
            DestroyOwnedObject(automaticRestartOverlay);
            automaticRestartOverlay = null;
            if (!string.IsNullOrWhiteSpace(message) && StatusMessage.Instance != null)
            {
                StatusMessage.Instance.DisplayMessage(message);
            }
        }

        /// <summary>
        /// Builds the six-slot picker. mandatory hides Back and the received list. regroupLobby
        /// makes a pick commit into the current lobby as ContinueReady, instead of arming the slot
        /// and starting a new lobby from the menu. problem is shown as a red warning, which is how
        /// every failed click reports back by rebuilding this screen.
        /// </summary>
        public static void ShowSlotScreen(
            MenuUI menu,
            bool mandatory,
            bool regroupLobby,
            string problem = null)
        {
            DestroyOwnedObject(slotPanel); slotPanel = null;
            // With no menu passed, which is how SelectContinue calls it, the menu is taken from
            // LobbyVisuals.
            MenuUI ui = menu != null ? menu :
                LobbyVisuals.Instance != null ? LobbyVisuals.Instance.menuUi : null;
            bool lobbyShellActive = ui != null && ui.lobbyUi != null &&
                                    ui.lobbyUi.activeInHierarchy;
            // When the policy refuses, nothing is built and slotPanel stays null because it was
            // cleared just above.
            if (!MuckPackLobbyNavigationPolicy.CanShowSavePicker(
                    MuckPackLobbyUi.IsLobbyHost(),
                    lobbyShellActive,
                    CurrentMode,
                    replacementPicker &&
                    MuckPackCheckpointRuntime.MustChooseReplacement,
                    GameManager.instance != null)) { return; }
            // Replacement picking happens from the main menu, so the panel goes under mainUi.
            // Otherwise it goes under the lobby UI, and a regroup always forces the LobbyVisuals
            // lobby UI.
            Transform parent = replacementPicker && ui != null
                ? ui.mainUi.transform
                : ui != null && ui.lobbyUi != null
                    ? ui.lobbyUi.transform
                    : null;
            if (regroupLobby && LobbyVisuals.Instance != null &&
                LobbyVisuals.Instance.menuUi != null &&
                LobbyVisuals.Instance.menuUi.lobbyUi != null)
            {
                parent = LobbyVisuals.Instance.menuUi.lobbyUi.transform;
            }
            if (parent == null) { return; }

            slotPanel = new GameObject("MuckExpansionPack_CheckpointSlots",
                typeof(RectTransform), typeof(Image));
            slotPanel.transform.SetParent(parent, false);
            RectTransform panelRect = slotPanel.GetComponent<RectTransform>();
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(.5f, .5f);
            panelRect.pivot = new Vector2(.5f, .5f);
            panelRect.sizeDelta = new Vector2(760f, 650f);
            Image panelImage = slotPanel.GetComponent<Image>();
            panelImage.color = PanelColor;
            slotPanel.transform.SetAsLastSibling();

            string titleText = MuckPackCheckpointRuntime.MustChooseReplacement
                ? "CHOOSE A SAVE TO REPLACE" : "CONTINUE FROM CHECKPOINT";
            CreateText(slotPanel.transform, "Title", titleText,
                32f, new Vector2(0, 278f), new Vector2(700f, 50f));
            if (!string.IsNullOrEmpty(problem))
            {
                TextMeshProUGUI warning = CreateText(slotPanel.transform,
                    "CheckpointProblem", problem, 17f, new Vector2(0, -225f),
                    new Vector2(700f, 42f));
                warning.color = new Color(1f, .52f, .35f, 1f);
            }
            // pending is a checkpoint not yet stored in a slot. When one exists, every row offers
            // to replace that slot, and clicking stores the pending checkpoint there first.
            // received holds recovery saves, newest first, for the inbox button.
            List<CheckpointSlotInfo> saves = MuckPackCheckpointRuntime
                .GetAvailableSaves();
            CheckpointSlotInfo pending = saves.FirstOrDefault(
                save => save.IsPending);
            List<CheckpointSlotInfo> received = saves.Where(
                    save => save.IsRecovery)
                .OrderByDescending(save => save.CreatedUtc).ToList();
            // Captured once for all rows; every row's click compares it with the live value.
            int panelGeneration = activeLobbyGeneration;
            for (int i = 1; i <= 6; i++)
            {
                int selectedSlot = i;
                CheckpointSlotInfo info = saves.FirstOrDefault(
                    save => save.Slot == selectedSlot && !save.IsPending);
                // Rows step down 76 units from 205: slot 1 sits at 205 and slot 6 at 205 - 5 * 76
                // = -175.
                float y = 205f - ((i - 1) * 76f);
                string label = info == null
                    ? "Slot " + i + "  -  Empty"
                    : FormatSlot(info);
                if (pending != null) { label = "Replace with new checkpoint\n" + label; }
                GameObject row = CreateButton(slotPanel.transform,
                    "CheckpointSlot" + i, label,
                    new Vector2(-70f, y), new Vector2(520f, 64f));
                Button button = row.GetComponent<Button>();
                // An empty slot is clickable only while a pending checkpoint exists to fill it.
                button.interactable = pending != null || info != null;
                button.onClick.AddListener(() =>
                {
                    // Ignores clicks from a panel built for an earlier lobby, or once this player
                    // is no longer host.
                    if (panelGeneration != activeLobbyGeneration ||
                        !MuckPackLobbyUi.IsLobbyHost()) { return; }
                    if (pending != null)
                    {
                        // If storing the pending checkpoint fails, the screen is rebuilt with the
                        // warning and the slot is not armed.
                        if (!MuckPackCheckpointRuntime
                                .AssignPendingToSlot(selectedSlot))
                        {
                            ShowSlotScreen(menu, mandatory, regroupLobby,
                                "The pending checkpoint could not be saved to that slot.");
                            return;
                        }
                    }
                    if (!regroupLobby)
                    {
                        string open;
                        // Outside a regroup, the slot is armed and a new lobby is started from the
                        // menu. Replacement mode ends because the choice has been made.
                        if (!MuckPackCheckpointRuntime.TryArmContinueSlot(
                                selectedSlot, out open))
                        {
                            ShowSlotScreen(menu, mandatory, regroupLobby, open);
                            return;
                        }
                        replacementPicker = false;
                        menu.StartLobby();
                    }
                    else
                    {
                        bool currentPicker = panelGeneration
                            == activeLobbyGeneration;
                        bool startExists = activeLobby != null &&
                            activeLobby.startButton != null;
                        // Committing into a live lobby needs host status, a current picker and a
                        // start button. A refusal rebuilds the picker, with wording that depends
                        // on whether the panel is still the current one.
                        if (!MuckPackCheckpointFlowPolicy
                                .CanCommitLobbySelection(
                                    CurrentMode,
                                    MuckPackLobbyUi.IsLobbyHost(),
                                    currentPicker,
                                    startExists,
                                    true))
                        {
                            ShowSlotScreen(menu, mandatory, regroupLobby,
                                currentPicker
                                    ? "The lobby is still initializing. Please select the checkpoint again."
                                    : "This save picker belongs to an older lobby and has been refreshed.");
                            return;
                        }
                        string open;
                        if (!MuckPackCheckpointRuntime.TryArmContinueSlot(
                                selectedSlot, out open))
                        {
                            ShowSlotScreen(menu, mandatory, regroupLobby, open);
                            return;
                        }
                        // Commit: switch to ContinueReady, copy checkpoint values into the lobby,
                        // relabel Start, redraw the mode controls, and broadcast the mode to
                        // clients.
                        CurrentMode = MuckPackLobbyMode.ContinueReady;
                        MuckPackCheckpointRuntime
                            .ApplyCheckpointLobbyFields(activeLobby);
                        SetButtonLabel(activeLobby.startButton, "Start Game");
                        ApplyModePresentation();
                        MuckPackCheckpointRuntime
                            .BroadcastLobbyMode(true);
                    }
                    if (MuckPackCheckpointFlowPolicy
                            .ShouldDismissSlotPicker(true) && slotPanel != null)
                    {
                        UnityEngine.Object.Destroy(slotPanel);
                        slotPanel = null;
                    }
                });

                // Rename and Delete appear only for occupied slots, and only when no pending
                // checkpoint is waiting, so they never compete with a replace pick.
                if (pending == null && info != null)
                {
                    GameObject rename = CreateButton(slotPanel.transform,
                        "RenameSlot" + i, "Rename", new Vector2(242f, y + 16f),
                        new Vector2(92f, 30f));
                    rename.GetComponent<Button>().onClick.AddListener(
                        () => ShowRenamePrompt(menu, selectedSlot,
                            info.DisplayName, regroupLobby));
                    GameObject delete = CreateButton(slotPanel.transform,
                        "DeleteSlot" + i, "Delete", new Vector2(242f, y - 18f),
                        new Vector2(92f, 30f));
                    delete.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        // A successful delete rebuilds the list as non-mandatory; a failed delete
                        // leaves the screen as it was.
                        if (MuckPackCheckpointRuntime.DeleteSlot(selectedSlot))
                        {
                            ShowSlotScreen(menu, false, regroupLobby);
                        }
                    });
                }
            }

            if (!mandatory)
            {
                float y = -280f;
                // With received saves, Back moves to x 125 and the Received button takes x -125.
                // Otherwise Back is centred.
                float x = received.Count > 0 ? 125f : 0f;
                GameObject back = CreateButton(slotPanel.transform, "CloseSlots",
                    "Back", new Vector2(x, y), new Vector2(220f, 46f));
                back.GetComponent<Button>().onClick.AddListener(() =>
                {
                    DestroyOwnedObject(slotPanel); slotPanel = null;
                    // In a regroup, Back returns to the chooser and re-shows the lobby view.
                    // Otherwise closing the panel is enough.
                    if (regroupLobby)
                    {
                        ShowChooser();
                        RestoreLobbyViewAfterInternalBack();
                    }
                });

                if (received.Count > 0)
                {
                    GameObject inbox = CreateButton(slotPanel.transform,
                        "ReceivedCheckpoints", "Received (" + received.Count + ")",
                        new Vector2(-125f, y), new Vector2(220f, 46f));
                    inbox.GetComponent<Button>().onClick.AddListener(
                        () => ShowReceivedCheckpoints(
                            menu, regroupLobby));
                }
            }
        }

        /// <summary>
        /// Paged list of received recovery saves, six per page and newest first. It reuses
        /// slotPanel as its root and falls back to the main UI when no lobby UI exists.
        /// </summary>
        private static void ShowReceivedCheckpoints(
            MenuUI menu,
            bool regroupLobby,
            int page = 0)
        {
            DestroyOwnedObject(slotPanel);
            MenuUI ui = menu != null ? menu :
                LobbyVisuals.Instance != null ?
                LobbyVisuals.Instance.menuUi : null;
            Transform parent = ui != null && ui.lobbyUi != null
                ? ui.lobbyUi.transform
                : ui != null ? ui.mainUi.transform : null;
            if (parent == null) { return; }

            slotPanel = new GameObject("MuckExpansionPack_ReceivedCheckpoints",
                typeof(RectTransform), typeof(Image));
            slotPanel.transform.SetParent(parent, false);
            RectTransform panelRect = slotPanel.GetComponent<RectTransform>();
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(.5f, .5f);
            panelRect.pivot = new Vector2(.5f, .5f);
            panelRect.sizeDelta = new Vector2(760f, 650f);
            slotPanel.GetComponent<Image>().color = PanelColor;
            slotPanel.transform.SetAsLastSibling();
            CreateText(slotPanel.transform, "Title", "RECEIVED CHECKPOINTS",
                32f, new Vector2(0, 278f), new Vector2(700f, 50f));
            List<CheckpointSlotInfo> received = MuckPackCheckpointRuntime
                .GetAvailableSaves()
                .Where(save => save.IsRecovery)
                .OrderByDescending(save => save.CreatedUtc).ToList();
            // Ceiling division with a floor of one page: 13 saves give (13 + 5) / 6 = 3 pages, and
            // 0 saves still give 1. The requested page is then clamped into 0..pageCount-1.
            int pageCount = Math.Max(1, (received.Count + 5) / 6);
            page = UnityEngine.Mathf.Clamp(page, 0, pageCount - 1);
            List<CheckpointSlotInfo> visibleSaves = received
                .Skip(page * 6).Take(6).ToList();
            CreateText(slotPanel.transform, "Page",
                "Page " + (page + 1) + " of " + pageCount,
                18f, new Vector2(0f, 245f), new Vector2(260f, 30f));
            int panelGeneration = activeLobbyGeneration;
            for (int index = 0; index < visibleSaves.Count; index++)
            {
                CheckpointSlotInfo selected = visibleSaves[index];
                // Same 76-unit spacing as the slot list, counted from the first visible row.
                float y = 205f - (index * 76f);
                GameObject row = CreateButton(slotPanel.transform,
                    "ReceivedCheckpoint" + index, FormatSlot(selected),
                    new Vector2(0f, y), new Vector2(650f, 64f));
                row.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // Same stale-lobby and host check as the slot rows.
                    if (panelGeneration != activeLobbyGeneration ||
                        !MuckPackLobbyUi.IsLobbyHost()) { return; }
                    string open;
                    // If arming fails, the host is sent back to the slot screen with the reason
                    // rather than left on this page.
                    if (!MuckPackCheckpointRuntime.TryArmContinueSave(
                            selected, out open))
                    {
                        ShowSlotScreen(menu, false, regroupLobby, open);
                        return;
                    }
                    if (!regroupLobby)
                    {
                        replacementPicker = false;
                        menu.StartLobby();
                        return;
                    }
                    // Regroup commit mirrors the slot screen's: ContinueReady, lobby fields, Start
                    // label, presentation and broadcast. It then closes the panel.
                    CurrentMode = MuckPackLobbyMode.ContinueReady;
                    MuckPackCheckpointRuntime
                        .ApplyCheckpointLobbyFields(activeLobby);
                    SetButtonLabel(activeLobby.startButton, "Start Game");
                    ApplyModePresentation();
                    MuckPackCheckpointRuntime.BroadcastLobbyMode(true);
                    DestroyOwnedObject(slotPanel);
                    slotPanel = null;
                });
            }
            GameObject back = CreateButton(slotPanel.transform, "BackFromReceived",
                "Back", new Vector2(0f, -280f), new Vector2(220f, 46f));
            back.GetComponent<Button>().onClick.AddListener(() => ShowSlotScreen(
                menu, false, regroupLobby));

            if (page > 0)
            {
                GameObject previous = CreateButton(slotPanel.transform,
                    "PreviousReceived", "Previous", new Vector2(-245f, -280f),
                    new Vector2(180f, 46f));
                // The target page is copied into a local so each closure keeps its own fixed
                // number.
                int previousPage = page - 1;
                previous.GetComponent<Button>().onClick.AddListener(() =>
                    ShowReceivedCheckpoints(menu, regroupLobby, previousPage));
            }
            if (page + 1 < pageCount)
            {
                GameObject next = CreateButton(slotPanel.transform,
                    "NextReceived", "Next", new Vector2(245f, -280f),
                    new Vector2(180f, 46f));
                int nextPage = page + 1;
                next.GetComponent<Button>().onClick.AddListener(() =>
                    ShowReceivedCheckpoints(menu, regroupLobby, nextPage));
            }
        }

        /// <summary>
        /// Attaches the mode chooser to a lobby and shows the view that matches the current state.
        /// A lobby different from the previous one bumps the generation, which makes any open
        /// picker's buttons inert.
        /// </summary>
        public static void ConfigureLobbyChooser(LobbySettings lobby)
        {
            if (lobby == null || lobby.startButton == null) { return; }
            if (activeLobby != lobby)
            {
                activeLobby = lobby;
                activeLobbyGeneration++;
            }
            bool host = MuckPackLobbyUi.IsLobbyHost();
            Transform rowParent = lobby.startButton.transform.parent;
            RectTransform row = rowParent as RectTransform;
            if (row != null)
            {
                // The start button's parent row is made 820 units tall so the mode buttons,
                // anchored 52 and 118 units up from its bottom, fit inside it.
                row.SetSizeWithCurrentAnchors(
                    RectTransform.Axis.Vertical,
                    820f);
            }
            if (MuckPackLobbyNavigationPolicy.ShouldShowModeChooser(host) &&
                newGameButton == null)
            {
                newGameButton = CreateLobbyModeButton(rowParent,
                    "MuckExpansionPack_NewGameMode", "New Game", 118f);
                newGameButton.GetComponent<Button>().onClick
                    .AddListener(SelectNewGame);
                continueLobbyButton = CreateLobbyModeButton(rowParent,
                    "MuckExpansionPack_ContinueMode", "Continue Mucking", 52f);
                continueLobbyButton.GetComponent<Button>().onClick
                    .AddListener(SelectContinue);
            }
            // Non-hosts never see the chooser; their view follows the host's broadcast mode
            // instead.
            if (!host)
            {
                RefreshClientPresentation();
                return;
            }
            // Host view: an armed continuation or ContinueReady shows the ready state,
            // ContinueSlots reopens the picker, and anything else shows the chooser.
            if (MuckPackCheckpointRuntime.IsContinuing ||
                CurrentMode == MuckPackLobbyMode.ContinueReady) { ShowContinueReady(); }
            else if (CurrentMode == MuckPackLobbyMode.ContinueSlots)
            {
                SelectContinue();
            }
            else { ShowChooser(); }
        }

        /// <summary>
        /// Routes a lobby Back press. Any decision other than ConsumeTransition is logged and
        /// returned for the caller to act on. A consumed press records its frame, steps the mode
        /// back, rebuilds that view, and re-shows the lobby so the press stays inside the lobby.
        /// </summary>
        public static MuckPackLobbyBackDecision HandleLobbyBack(int frame)
        {
            MuckPackLobbyBackDecision decision =
                MuckPackLobbyNavigationPolicy.DecideBack(
                    CurrentMode,
                    HasActiveLobby,
                    frame,
                    lastConsumedBackFrame);
            if (decision != MuckPackLobbyBackDecision.ConsumeTransition)
            {
                MuckPackRuntime.LogInfo(
                    "Lobby Back decision: mode=" + CurrentMode +
                    ", active=" + HasActiveLobby +
                    ", result=" + decision + ".");
                return decision;
            }
            lastConsumedBackFrame = frame;
            MuckPackLobbyMode previousMode = CurrentMode;
            MuckPackLobbyMode expectedMode =
                MuckPackLobbyNavigationPolicy.Back(previousMode);
            MuckPackRuntime.LogInfo(
                "Lobby Back transition: " + previousMode + " -> " +
                expectedMode + "; clearsContinuation=" +
                MuckPackLobbyNavigationPolicy.ShouldClearContinuationOnBack(
                    previousMode) + ".");
            // Only ContinueSlots gets its own path, since it must reopen the picker. Every other
            // target mode is handled by ShowChooser.
            if (expectedMode == MuckPackLobbyMode.ContinueSlots)
            {
                SelectContinue();
            }
            else
            {
                ShowChooser();
            }
            RestoreLobbyViewAfterInternalBack();
            return decision;
        }

        /// <summary>
        /// Tears down every object this class owns and returns all state to its starting values.
        /// The generation bump makes click handlers on any surviving picker buttons do nothing.
        /// </summary>
        public static void ResetLobbyNavigation()
        {
            replacementPicker = false;
            reopenedLobby = 0;
            DestroyOwnedObject(slotPanel);
            DestroyOwnedObject(newGameButton);
            DestroyOwnedObject(continueLobbyButton);
            DestroyOwnedObject(automaticRestartOverlay);
            CurrentMode = MuckPackLobbyMode.Chooser;
            activeLobby = null; newGameButton = continueLobbyButton = null;
            automaticRestartOverlay = slotPanel = null;
            lastConsumedBackFrame = -1;
            lobbySessionOpen = false;
            activeLobbyGeneration++;
            ClearLobbyDraft();
            lastHostContinuationReadiness = null;
            // Also releases the creation guard and re-enables its button, so a reset never leaves
            // Host Lobby locked.
            CompleteLobbyCreation(false);
            MuckPackLobbyUi.SetLobbyContentVisible(false);
            MuckPackLobbyUi.SetLobbyShellVisible(false);
        }

        /// <summary>
        /// Turns CurrentMode, host status and checkpoint validity into what the lobby shows. It
        /// also removes the picker when the policy no longer allows it.
        /// </summary>
        private static void ApplyModePresentation()
        {
            bool host = MuckPackLobbyUi.IsLobbyHost();
            MenuUI ui = LobbyVisuals.Instance != null
                ? LobbyVisuals.Instance.menuUi
                : null;
            bool lobbyShell = ui != null && ui.lobbyUi != null &&
                              ui.lobbyUi.activeInHierarchy;
            if (!MuckPackLobbyNavigationPolicy.CanShowSavePicker(
                    host,
                    lobbyShell,
                    CurrentMode,
                    replacementPicker &&
                    MuckPackCheckpointRuntime.MustChooseReplacement,
                    GameManager.instance != null))
            {
                DestroyOwnedObject(slotPanel);
                slotPanel = null;
            }
            // Checkpoint validity is only checked for the host; clients always pass false.
            bool hasValidCheckpoint = host &&
                                      MuckPackCheckpointRuntime
                                          .HasValidCheckpoint();
            MuckPackLobbyPresentation presentation =
                MuckPackLobbyNavigationPolicy.GetPresentation(
                    CurrentMode,
                    host,
                    hasValidCheckpoint);
            if (newGameButton != null)
            {
                newGameButton.SetActive(presentation.ShowNewGame);
            }
            if (continueLobbyButton != null)
            {
                continueLobbyButton.SetActive(presentation.ShowContinue);
                Button continueButton = continueLobbyButton
                    .GetComponent<Button>();
                if (continueButton != null)
                {
                    // Continue stays visible when the presentation asks for it but cannot be
                    // clicked without a valid checkpoint.
                    continueButton.interactable = hasValidCheckpoint;
                }
            }
            if (activeLobby != null && activeLobby.startButton != null)
            {
                activeLobby.startButton.SetActive(presentation.ShowStartGame);
                Button startButton = activeLobby.startButton.GetComponent<Button>();
                // Outside ContinueReady this is always true, so readiness only limits Start in the
                // continue flow. In ContinueReady with a client not yet ready, Start is shown but
                // disabled.
                bool activeContinueReady =
                    CurrentMode != MuckPackLobbyMode.ContinueReady ||
                    MuckPackCheckpointRuntime.AreContinuationClientsReady(out
                        string _);
                if (CurrentMode == MuckPackLobbyMode.ContinueReady)
                {
                    // Recorded so RefreshHostPresentation refreshes the summary only when
                    // readiness actually changes.
                    lastHostContinuationReadiness =
                        activeContinueReady;
                }
                bool continueReady = activeContinueReady;
                if (startButton != null)
                {
                    startButton.interactable = presentation.ShowStartGame &&
                                              continueReady;
                }
                if (presentation.ShowStartGame)
                {
                    SetButtonLabel(activeLobby.startButton, "Start Game");
                }
            }
            // The lobby shell stays visible if either the vanilla settings or the checkpoint
            // summary is shown. The settings content is visible only with settings.
            MuckPackLobbyUi.SetLobbyShellVisible(
                presentation.ShowSettings || presentation.ShowCheckpointSummary);
            MuckPackLobbyUi.SetLobbyContentVisible(presentation.ShowSettings);
            if (presentation.ShowCheckpointSummary)
            {
                MuckPackLobbyUi.ShowCheckpointSummary();
            }
        }

        /// <summary>
        /// Returns the host to the chooser: restores the captured vanilla settings and drops any
        /// armed continuation.
        /// </summary>
        private static void ShowChooser()
        {
            if (!MuckPackLobbyUi.IsLobbyHost()) { RefreshClientPresentation(); return; }
            CurrentMode = MuckPackLobbyMode.Chooser;
            RestoreLobbyDraft();
            // Read before cancelling, so the broadcast goes out only when a continuation was armed
            // beforehand.
            bool wasContinuing = MuckPackCheckpointRuntime.IsContinuing;
            MuckPackCheckpointRuntime.CancelContinueSelection();
            if (wasContinuing)
            {
                MuckPackCheckpointRuntime.BroadcastLobbyMode(true);
            }
            DestroyOwnedObject(slotPanel); slotPanel = null;
            ApplyModePresentation();
        }

        private static void SelectNewGame()
        {
            if (!MuckPackLobbyUi.IsLobbyHost()) { RefreshClientPresentation(); return; }
            // The mode is set before the seed policy runs because the policy receives CurrentMode.
            CurrentMode = MuckPackLobbyMode.NewGame;
            MuckPackCheckpointRuntime.CancelContinueSelection();
            if (MuckPackLobbyNavigationPolicy.ShouldClearSeedForNewGame(
                    CurrentMode,
                    MuckPackLobbyUi.IsLobbyHost()))
            {
                MuckPackLobbyUi.ClearSeedForNewGame();
            }
            DestroyOwnedObject(slotPanel); slotPanel = null;
            ApplyModePresentation();
        }

        private static void SelectContinue()
        {
            if (!MuckPackLobbyUi.IsLobbyHost()) { RefreshClientPresentation(); return; }
            // Captured before the mode changes, because ShouldCaptureLobbyDraft judges the mode
            // the host is leaving.
            CaptureLobbyDraft();
            CurrentMode = MuckPackLobbyMode.ContinueSlots;
            ApplyModePresentation();
            // A null menu makes ShowSlotScreen find the menu through LobbyVisuals, and regroup
            // mode keeps the pick inside the current lobby.
            ShowSlotScreen(null, false, true);
        }

        /// <summary>
        /// Enters the ready state: writes checkpoint fields into the lobby, redraws the controls,
        /// and makes sure the continuation revision is published.
        /// </summary>
        private static void ShowContinueReady()
        {
            CurrentMode = MuckPackLobbyMode.ContinueReady;
            MuckPackCheckpointRuntime.ApplyCheckpointLobbyFields(activeLobby);
            ApplyModePresentation();
            MuckPackCheckpointRuntime
                .EnsureContinuationRevisionPublished();
        }

        /// <summary>
        /// Client-only view refresh. The client is placed in ContinueReady when a continuation is
        /// active, and in NewGame otherwise.
        /// </summary>
        public static void RefreshClientPresentation()
        {
            if (activeLobby == null || MuckPackLobbyUi.IsLobbyHost()) { return; }
            if (slotPanel != null) { UnityEngine.Object.Destroy(slotPanel); }
            if (MuckPackCheckpointRuntime.IsContinuing)
            {
                CurrentMode = MuckPackLobbyMode.ContinueReady;
                MuckPackCheckpointRuntime.ApplyCheckpointLobbyFields(activeLobby);
            }
            else { CurrentMode = MuckPackLobbyMode.NewGame; }
            ApplyModePresentation();
            MuckPackLobbyUi.RefreshAuthorityUi();
        }

        /// <summary>
        /// Tries to reopen invitations before any host checks, since that step has its own
        /// conditions. The rest applies only to a host in ContinueReady with a start button.
        /// </summary>
        public static void RefreshHostPresentation()
        {
            TryReopenRegroupInvitations();
            if (!MuckPackLobbyUi.IsLobbyHost() ||
                CurrentMode != MuckPackLobbyMode.ContinueReady ||
                activeLobby == null || activeLobby.startButton == null) { return; }
            bool ready = MuckPackCheckpointRuntime.AreContinuationClientsReady(
                out string _);
            Button startButton = activeLobby.startButton.GetComponent<Button>();
            if (startButton != null) { startButton.interactable = ready; }
            // A Steam join can change readiness without an input event. Refresh
            // the existing panel copy in place without rebuilding the flashing
            // Continue row.
            if (!lastHostContinuationReadiness.HasValue ||
                lastHostContinuationReadiness.Value != ready)
            {
                lastHostContinuationReadiness = ready;
                MuckPackLobbyUi.RefreshCheckpointPresentation();
            }
        }

        /// <summary>
        /// Starts a guarded lobby creation with a 15 second window. A second attempt inside the
        /// window shows a wait message and returns false. On success the source button is disabled
        /// and the timeout watch starts.
        /// </summary>
        public static bool TryBeginLobbyCreation(GameObject source)
        {
            if (!lobbyCreationGuard.TryBegin(UnityEngine.Time.unscaledTime, 15f))
            {
                if (StatusMessage.Instance != null)
                {
                    StatusMessage.Instance.DisplayMessage(
                        "A lobby is already being created. Please wait.");
                }
                return false;
            }

            lobbyCreationButton = source != null
                ? source.GetComponent<Button>()
                : null;
            if (lobbyCreationButton != null)
            {
                lobbyCreationButton.interactable = false;
            }
            lobbyCreationWatchActive = true;
            MuckPackCheckpointRuntime.StartLobbyCreationTimeoutWatch();
            return true;
        }

        /// <summary>
        /// Ends a creation attempt on either outcome: releases the guard, stops the watch and
        /// re-enables the button. Only a successful creation logs and tries to reopen regroup
        /// invitations.
        /// </summary>
        public static void CompleteLobbyCreation(bool success)
        {
            lobbyCreationGuard.Complete();
            lobbyCreationWatchActive = false;
            if (lobbyCreationButton != null)
            {
                lobbyCreationButton.interactable = true;
            }
            lobbyCreationButton = null;

            if (success)
            {
                MuckPackRuntime.LogInfo(
                    "Steam lobby creation completed; lobby chooser is ready.");
            }

            if (success)
            {
                TryReopenRegroupInvitations();
            }
        }

        /// <summary>
        /// Reopens a regroup lobby to invitations once per lobby id, only when the navigation
        /// policy agrees. The policy is given whether a lobby exists, whether this player owns it,
        /// whether the lobby UI is showing, whether a GameManager exists, and whether the mode is
        /// ContinueReady.
        /// </summary>
        private static void TryReopenRegroupInvitations()
        {
            SteamManager manager = SteamManager.Instance;
            MenuUI ui = LobbyVisuals.Instance != null
                ? LobbyVisuals.Instance.menuUi : null;
            ulong lobby = manager != null ? manager.currentLobby.Id.Value : 0u;
            if (lobby == reopenedLobby ||
                !MuckPackLobbyNavigationPolicy.CanReopenInvitations(
                    lobby != 0,
                    manager != null &&
                    manager.currentLobby.Owner.Id.Value ==
                    manager.PlayerSteamId.Value,
                    ui != null && ui.lobbyUi != null &&
                    ui.lobbyUi.activeInHierarchy,
                    GameManager.instance != null,
                    CurrentMode == MuckPackLobbyMode.ContinueReady)) { return; }
            manager.currentLobby.SetJoinable(true);
            // Invitation acceptance only shows the normal serverless lobby;
            // StartLobby is not re-entered. Reset native peer/player snapshots
            // at our checkpoint boundary instead.
            AccessTools.Field(typeof(SteamLobby), "started")
                ?.SetValue(SteamLobby.Instance, false);
            // Each connected client's player is reset for the regroup; null clients pass a null
            // player to the policy.
            if (Server.clients != null)
            {
                foreach (Client client in Server.clients.Values)
                {
                    MuckPackCheckpointFlowPolicy.ResetPlayerForRegroup(
                        client?.player);
                }
            }
            // Stored before publishing, so later refreshes for the same lobby return at the first
            // check.
            reopenedLobby = lobby;
            MuckPackRuntime.LogInfo(
                "Checkpoint regroup lobby reopened for invitations: " +
                lobby + ".");
            MuckPackCheckpointRuntime.EnsureContinuationRevisionPublished();
        }

        /// <summary>
        /// Polled to detect a timeout. Complete clears the watch flag, so this path is reached only
        /// when the guard stopped being pending without Complete being called.
        /// </summary>
        public static void RefreshLobbyCreationState()
        {
            if (!lobbyCreationWatchActive ||
                lobbyCreationGuard.IsPending(UnityEngine.Time.unscaledTime))
            {
                return;
            }

            lobbyCreationWatchActive = false;
            if (lobbyCreationButton != null)
            {
                // Never leave Host Lobby permanently disabled if Steam's
                // callback stalls.
                lobbyCreationButton.interactable = true;
            }
            lobbyCreationButton = null;
            MuckPackRuntime.LogWarning(
                "Steam lobby creation timed out; Host Lobby input was restored.");
        }

        /// <summary>
        /// Captures once per draft and only in modes the policy allows. Re-entering Continue keeps
        /// the first values until a restore or reset clears them.
        /// </summary>
        private static void CaptureLobbyDraft()
        {
            if (hasLobbyDraft ||
                !MuckPackLobbyNavigationPolicy.ShouldCaptureLobbyDraft(
                    CurrentMode)) return;
            draftDifficulty = MuckPackLobbyUi.ReadVanillaDifficulty();
            draftGameMode = MuckPackLobbyUi.ReadVanillaGameMode();
            draftFriendlyFire = MuckPackLobbyUi.ReadFriendlyFireValue();
            draftSeed = MuckPackLobbyUi.ReadSeedText();
            hasLobbyDraft = true;
        }

        /// <summary>
        /// Writes the captured values back through the checkpoint settings path, then clears the
        /// draft so it is applied only once.
        /// </summary>
        private static void RestoreLobbyDraft()
        {
            if (!hasLobbyDraft) { return; }
            MuckPackLobbyUi.ApplyCheckpointVanillaSettings(draftDifficulty,
                draftGameMode, draftFriendlyFire, draftSeed);
            ClearLobbyDraft();
        }

        private static void ClearLobbyDraft()
        {
            hasLobbyDraft = false; draftSeed = string.Empty;
        }

        /// <summary>
        /// Deactivates input fields first so none keeps text focus while the object is removed. It
        /// also hides the object at once, because Unity's Destroy only takes effect at the end of
        /// the frame.
        /// </summary>
        private static void DestroyOwnedObject(GameObject value)
        {
            if (value == null) { return; }
            foreach (TMP_InputField field in value.GetComponentsInChildren<
                TMP_InputField>(true))
            {
                field.DeactivateInputField();
            }
            value.SetActive(false);
            UnityEngine.Object.Destroy(value);
        }

        /// <summary>
        /// Calls JoinLobby on the lobby's menu to show the lobby view again, and logs which of the
        /// two UI roots ended up active.
        /// </summary>
        private static void RestoreLobbyViewAfterInternalBack()
        {
            LobbyVisuals visuals = LobbyVisuals.Instance;
            if (visuals == null || visuals.menuUi == null) { return; }
            MenuUI ui = visuals.menuUi;
            ui.JoinLobby();
            MuckPackRuntime.LogInfo(
                "Restored active lobby view after internal Back transition. lobbyUi=" +
                (ui.lobbyUi != null && ui.lobbyUi.activeSelf) +
                ", mainUi=" +
                (ui.mainUi != null && ui.mainUi.activeSelf) + ".");
        }

        /// <summary>
        /// Uses the first TextMeshPro label under the button, inactive ones included. Auto-sizing
        /// down to 14 keeps longer text on one line.
        /// </summary>
        private static void SetButtonLabel(GameObject buttonObject, string value)
        {
            TextMeshProUGUI label = buttonObject != null
                ? buttonObject.GetComponentInChildren<TextMeshProUGUI>(true)
                : null;
            if (label == null) { return; }
            label.text = value; label.enableWordWrapping = false;
            label.enableAutoSizing = true; label.fontSizeMin = 14f;
        }

        /// <summary>
        /// Builds a chooser button anchored to the bottom centre of the parent, raised by bottom
        /// units. ignoreLayout keeps a layout group on the parent from repositioning it.
        /// </summary>
        private static GameObject CreateLobbyModeButton(
            Transform parent,
            string name,
            string label,
            float bottom)
        {
            GameObject row = new GameObject(name, typeof(RectTransform),
                typeof(Image), typeof(Button), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            RectTransform rect = row.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, 0f);
            rect.pivot = new Vector2(.5f, 0f);
            rect.sizeDelta = new Vector2(250f, 54f);
            rect.anchoredPosition = new Vector2(0f, bottom);
            // A white image makes the tint colours below appear exactly as set, because ColorTint
            // multiplies the graphic's colour.
            Image image = row.GetComponent<Image>(); image.color = Color.white;
            Button button = row.GetComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.ColorTint;
            var colors = button.colors;
            colors.normalColor = ButtonColor;
            colors.highlightedColor = new Color(.95f, .55f, .16f, 1f);
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = new Color(.72f, .34f, .08f, 1f);
            colors.disabledColor = new Color(.15f, .17f, .17f, .65f);
            colors.colorMultiplier = 1f; colors.fadeDuration = .08f;
            button.colors = colors;
            TextMeshProUGUI text = CreateText(row.transform, "Label",
                label, 24f, Vector2.zero, new Vector2(238f, 48f));
            text.enableWordWrapping = false; text.enableAutoSizing = false;
            row.GetComponent<LayoutElement>().ignoreLayout = true;
            return row;
        }

        /// <summary>
        /// Two-line row text: the name, then where the save came from, difficulty, seed, player
        /// count and local time. Difficulty 0 reads Easy, 2 reads Gamer and any other value reads
        /// Normal; a MinValue date reads Unknown date.
        /// </summary>
        private static string FormatSlot(CheckpointSlotInfo info)
        {
            string mode = info.Difficulty == 0 ? "Easy"
                : info.Difficulty == 2 ? "Gamer" : "Normal";
            string when = info.CreatedUtc == DateTime.MinValue
                ? "Unknown date" : info.CreatedUtc.ToLocalTime().ToString("g");
            string identity = info.IsRecovery
                ? "Received from " + (string.IsNullOrWhiteSpace(info.OriginalHostName)
                    ? "another host" : info.OriginalHostName)
                : "Slot " + info.Slot;
            return info.DisplayName + "\n" + identity + "  |  " + mode +
                   "  |  Seed " + info.Seed + "  |  " + info.PlayerCount +
                   " player(s)  |  " + when;
        }

        /// <summary>
        /// Replaces the picker's contents in place with a name field limited to 32 characters. Save
        /// and Cancel both rebuild the slot screen as non-mandatory, and Save calls RenameSlot with
        /// the typed text before rebuilding.
        /// </summary>
        private static void ShowRenamePrompt(
            MenuUI menu,
            int slot,
            string currentName,
            bool regroupLobby)
        {
            if (slotPanel == null) { return; }
            // The children are copied to an array first so destroying them does not disturb the
            // enumeration.
            foreach (Transform child in slotPanel.transform.Cast<Transform>()
                         .ToArray())
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
            CreateText(slotPanel.transform, "RenameTitle", "RENAME CHECKPOINT",
                30f, new Vector2(0f, 150f), new Vector2(600f, 48f));
            GameObject inputObject = new GameObject(
                "CheckpointNameInput", typeof(RectTransform), typeof(Image),
                typeof(TMP_InputField));
            inputObject.transform.SetParent(slotPanel.transform, false);
            RectTransform inputRect = inputObject.GetComponent<RectTransform>();
            inputRect.anchorMin = inputRect.anchorMax
                = new Vector2(.5f, .5f);
            inputRect.sizeDelta = new Vector2(520f, 58f);
            inputRect.anchoredPosition = new Vector2(0f, 55f);
            inputObject.GetComponent<Image>().color
                = new Color(.1f, .12f, .12f, 1f);
            TextMeshProUGUI inputText = CreateText(inputObject.transform, "Text",
                currentName, 22f, Vector2.zero, new Vector2(490f, 48f));
            inputText.alignment = TextAlignmentOptions.Left;
            inputText.raycastTarget = true;
            TMP_InputField input = inputObject.GetComponent<TMP_InputField>();
            input.textViewport = inputRect;
            input.targetGraphic = inputObject.GetComponent<Image>();
            input.textComponent = inputText;
            input.text = currentName;
            input.characterLimit = 32;
            GameObject save = CreateButton(slotPanel.transform, "SaveRename",
                "Save Name", new Vector2(-120f, -45f), new Vector2(220f, 48f));
            save.GetComponent<Button>().onClick.AddListener(() =>
            {
                MuckPackCheckpointRuntime.RenameSlot(slot, input.text);
                ShowSlotScreen(menu, false, regroupLobby);
            });
            GameObject cancel = CreateButton(slotPanel.transform, "CancelRename",
                "Cancel", new Vector2(120f, -45f), new Vector2(220f, 48f));
            cancel.GetComponent<Button>().onClick.AddListener(
                () => ShowSlotScreen(menu, false, regroupLobby));
        }

        /// <summary>
        /// Centre-anchored button with a label inset 16 by 8 units from its edges.
        /// </summary>
        private static GameObject CreateButton(
            Transform parent,
            string name,
            string label,
            Vector2 position,
            Vector2 size)
        {
            GameObject button = new GameObject(
                name,
                typeof(RectTransform),
                typeof(Image),
                typeof(Button));
            button.transform.SetParent(parent, false);
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Image image = button.GetComponent<Image>();
            image.color = ButtonColor;
            button.GetComponent<Button>().targetGraphic = image;
            CreateText(button.transform, "Label", label, 18f,
                Vector2.zero, size - new Vector2(16f, 8f));
            return button;
        }

        private static TextMeshProUGUI CreateText(
            Transform parent,
            string name,
            string value,
            float fontSize,
            Vector2 position,
            Vector2 size)
        {
            GameObject textObject = new GameObject(
                name,
                typeof(RectTransform),
                typeof(TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            text.text = value; text.fontSize = fontSize;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.enableWordWrapping = true;
            // Labels do not take raycasts, so clicks on button text still reach the button's
            // image.
            text.raycastTarget = false;
            return text;
        }
    }
}
