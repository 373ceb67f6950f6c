/*
 * Builds and runs a screen-space overlay that shows a timed two-card powerup choice and then a
 * queue of "powerup acquired" notifications. ShowOffer builds the chooser, SubmitChoice forwards a
 * click to the reward runtime, and HideChooser tears it down and restores the cursor.
 * EnqueueAcquisition queues notifications, and TryStartNextNotification shows them one at a time.
 * Tick must run every frame: it animates the chooser and countdown, animates and expires the
 * current notification, and keeps the primary-action suppression up to date. All state is static
 * and shared, and Cleanup resets it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MuckExpansionPack
{
    internal static class MuckPackPowerupRewardUi
    {
        /// <summary>
        /// Canvas sorting order, so this overlay draws above overlay canvases with a lower order.
        /// </summary>
        private const int SortingOrder = 10020;

        /// <summary>
        /// Panel colour used only when the inventory parchment sprite cannot be found.
        /// </summary>
        private static readonly Color Parchment = new Color(0.67f, 0.43f, 0.29f, 0.97f);
        /// <summary>
        /// Dark colour for the timer track and for every outline added by AddDepth.
        /// </summary>
        private static readonly Color Border = new Color(0.10f, 0.065f, 0.040f, 1f);
        /// <summary>
        /// Fill colour of the countdown bar.
        /// </summary>
        private static readonly Color Highlight = new Color(1f, 0.62f, 0.08f, 1f);
        private static readonly Color Improved = new Color(0.35f, 1f, 0.12f, 1f);
        /// <summary>
        /// Colour of the "Qty a → b" lines on cards and notifications.
        /// </summary>
        private static readonly Color Detail = new Color(0.37f, 0.78f, 1f, 1f);
        /// <summary>
        /// FIFO of pending notifications. The entry being shown is read with Peek and stays queued
        /// until CompleteCurrent runs when it expires.
        /// </summary>
        private static readonly MuckPackPowerupNotificationQueue Notifications =
            new MuckPackPowerupNotificationQueue();

        /// <summary>
        /// Lazily created root canvas shared by the chooser and the notifications; null until
        /// EnsureCanvas runs and again after Cleanup.
        /// </summary>
        private static GameObject canvasRoot;
        /// <summary>
        /// Non-null exactly while a chooser is on screen; Tick, HideChooser and
        /// ShouldBlockPrimaryAction all use this as the "chooser open" test.
        /// </summary>
        private static GameObject chooserRoot;
        private static GameObject notificationRoot;
        private static TextMeshProUGUI countdownText;
        private static RectTransform countdownFillRect;
        /// <summary>
        /// One text per visible stat row of the current notification; its length, not the
        /// notification's row count, bounds the update loop.
        /// </summary>
        private static TextMeshProUGUI[] notificationStatTexts = Array.Empty<TextMeshProUGUI>();
        private static CanvasGroup chooserCanvasGroup;
        private static CanvasGroup notificationCanvasGroup;
        private static RectTransform notificationIcon;
        /// <summary>
        /// Notification currently on screen, or null; TryStartNextNotification only builds a new
        /// one while this is null.
        /// </summary>
        private static MuckPackPowerupNotification currentNotification;
        /// <summary>
        /// Timestamps and durations use Time.unscaledTime, so the animations keep running while the
        /// game's time scale is paused.
        /// </summary>
        private static float notificationStartedAt;
        private static float offerExpiresAt;
        private static float offerDuration;
        /// <summary>
        /// Full width of the timer fill at progress 1; the track is 8 units wider, giving a 4-unit
        /// margin on each side.
        /// </summary>
        private static float timerInnerWidth;
        private static float chooserShownAt;
        /// <summary>
        /// Set by the first click, so a second click or the other card cannot send a second choice
        /// for the same offer.
        /// </summary>
        private static bool selectionSubmitted;
        /// <summary>
        /// Kept true after a chooser click until the left button is released, so the click that
        /// picked a reward is not also used as an in-game attack.
        /// </summary>
        private static bool suppressPrimaryUntilRelease;
        /// <summary>
        /// True while the cursor state saved below belongs to an open chooser; it stops a second
        /// offer from saving the already-unlocked cursor as the "prior" state.
        /// </summary>
        private static bool cursorOwned;
        private static CursorLockMode priorCursorLock;
        private static bool priorCursorVisible;
        private static GameObject priorSelectedObject;
        /// <summary>
        /// -1 means no live offer; SubmitChoice ignores clicks while it is negative.
        /// </summary>
        private static int activeOfferId = -1;
        /// <summary>
        /// Increasing counter whose string form is the queue key, so each acquisition gets a
        /// distinct key.
        /// </summary>
        private static long notificationSequence;
        /// <summary>
        /// Cached result of the inventory sprite search; only a successful lookup is cached, so a
        /// failed search is retried on the next chooser.
        /// </summary>
        private static Sprite inventoryParchmentSprite;
        /// <summary>
        /// Screen size at the last placement; Tick compares against it to re-place the notification
        /// only after a resolution change.
        /// </summary>
        private static int notificationScreenWidth;
        private static int notificationScreenHeight;

        /// <summary>
        /// Lets other code block the primary action while the chooser is open or while the
        /// selecting click is still being swallowed; the policy combines the two flags.
        /// </summary>
        internal static bool ShouldBlockPrimaryAction
        {
            get
            {
                return MuckPackPowerupRewardUiPolicy.ShouldBlockPrimaryAction(
                    chooserRoot != null, suppressPrimaryUntilRelease);
            }
        }

        /// <summary>
        /// Public entry point. A failure part-way through construction removes whatever was built
        /// and restores the cursor, leaving the offer to the host-side timeout named in the log
        /// message.
        /// </summary>
        public static void ShowOffer(
            int offerId,
            int firstPowerupId,
            int secondPowerupId,
            float duration,
            Vector3 chestPosition)
        {
            try
            {
                ShowOfferCore(
                    offerId, firstPowerupId, secondPowerupId, duration, chestPosition);
            }
            catch (Exception exception)
            {
                HideChooser(true);
                MuckPackRuntime.LogWarning(
                    "Could not construct powerup choice offer " + offerId +
                    "; the host timeout will still award it. " + exception.Message);
            }
        }

        /// <summary>
        /// Resolves both powerups before touching any UI. On failure it only logs, so no cursor
        /// capture or partial chooser is left behind.
        /// </summary>
        private static void ShowOfferCore(
            int offerId,
            int firstPowerupId,
            int secondPowerupId,
            float duration,
            Vector3 chestPosition)
        {
            if (!MuckPackRuntime.IsRebalancedActive() ||
                ItemManager.Instance == null ||
                ItemManager.Instance.allPowerups == null ||
                !ItemManager.Instance.allPowerups.TryGetValue(
                    firstPowerupId, out Powerup first) ||
                !ItemManager.Instance.allPowerups.TryGetValue(
                    secondPowerupId, out Powerup second) ||
                first == null || second == null)
            {
                MuckPackRuntime.LogWarning(
                    "Could not show powerup choice offer " + offerId.ToString(
                        CultureInfo.InvariantCulture) +
                    " because its local powerup metadata was unavailable.");
                return;
            }

            // The canvas must exist before panels can be parented to it. HideChooser(false) then
            // replaces any earlier chooser without restoring the cursor, so CaptureCursor below
            // keeps the cursor state saved by that first offer.
            EnsureCanvas();
            HideChooser(false);
            activeOfferId = offerId;
            // Keeps the duration positive: a duration of 0 or less becomes 0.1 seconds, so the
            // countdown still has a real length.
            offerDuration = Mathf.Max(0.1f, duration);
            offerExpiresAt = Time.unscaledTime + offerDuration;
            chooserShownAt = Time.unscaledTime;
            selectionSubmitted = false;
            CaptureCursor();

            MuckPackPowerupPanelStyle chooserStyle =
                MuckPackPowerupRewardUiPolicy.GetPanelStyle(
                    MuckPackPowerupPanelKind.ChoiceRoot);
            // Width, height, card offset, card scale and timer width come from the policy. The
            // fixed offsets below (title at +200, cards at -4, track at -200, countdown text at
            // -229) are in 1920x1080 reference units from the chooser's centre.
            MuckPackPowerupChooserLayout chooserLayout =
                MuckPackPowerupRewardUiPolicy.GetChooserLayout();
            chooserRoot = CreatePanel(
                canvasRoot.transform,
                "Powerup Choice",
                new Vector2(chooserLayout.Width, chooserLayout.Height),
                Vector2.zero,
                ToColor(chooserStyle));
            // Applies the kind's tiled texture if there is one. When the style asks for it, the
            // inventory parchment then replaces that sprite.
            ApplyPanelTexture(chooserRoot, MuckPackPowerupPanelKind.ChoiceRoot);
            if (chooserStyle.UseInventoryParchment)
            {
                ApplyInventoryParchment(chooserRoot);
            }
            // Starts invisible at 92% scale; Tick grows it to full size and opacity over 0.18
            // seconds.
            chooserCanvasGroup = chooserRoot.AddComponent<CanvasGroup>();
            chooserCanvasGroup.alpha = 0f;
            chooserRoot.transform.localScale = Vector3.one * 0.92f;
            AddDepth(
                chooserRoot.transform,
                chooserStyle.BorderWidth,
                chooserStyle.ShadowDistance,
                chooserStyle.SecondaryShadowDistance);

            CreateText(
                chooserRoot.transform,
                "Title",
                "Choose a Powerup",
                54f,
                new Vector2(0f, 200f),
                new Vector2(700f, 76f),
                TextAlignmentOptions.Center,
                Color.white);

            CreateChoiceCard(
                chooserRoot.transform,
                first,
                0,
                new Vector2(-chooserLayout.CardOffset, -4f),
                chooserLayout.CardScale);
            CreateChoiceCard(
                chooserRoot.transform,
                second,
                1,
                new Vector2(chooserLayout.CardOffset, -4f),
                chooserLayout.CardScale);

            // The track is a dark bar 8 units wider and 24 units tall. The fill inside it is 16
            // units tall and anchored by its left edge at x=4, so shrinking its width empties the
            // bar toward the left.
            timerInnerWidth = chooserLayout.TimerWidth;
            GameObject track = CreatePanel(
                chooserRoot.transform,
                "Timer Track",
                new Vector2(chooserLayout.TimerWidth + 8f, 24f),
                new Vector2(0f, -200f),
                Border);
            MuckPackPowerupPanelStyle trackStyle =
                MuckPackPowerupRewardUiPolicy.GetPanelStyle(
                    MuckPackPowerupPanelKind.TimerTrack);
            AddDepth(
                track.transform,
                trackStyle.BorderWidth,
                trackStyle.ShadowDistance,
                trackStyle.SecondaryShadowDistance);
            GameObject fill = CreatePanel(
                track.transform,
                "Timer Fill",
                Vector2.zero,
                Vector2.zero,
                Highlight);
            // Left-middle anchor and pivot let UpdateCountdown change only sizeDelta.x, while the
            // left edge stays pinned 4 units inside the track.
            RectTransform fillRect = fill.GetComponent<RectTransform>();
            fillRect.anchorMin = new Vector2(0f, 0.5f);
            fillRect.anchorMax = new Vector2(0f, 0.5f);
            fillRect.pivot = new Vector2(0f, 0.5f);
            fillRect.anchoredPosition = new Vector2(4f, 0f);
            fillRect.sizeDelta = new Vector2(timerInnerWidth, 16f);
            countdownFillRect = fillRect;

            // Created empty and filled at once by UpdateCountdown, so the first frame already
            // shows the remaining seconds.
            countdownText = CreateText(
                chooserRoot.transform,
                "Countdown",
                string.Empty,
                23f,
                new Vector2(0f, -229f),
                new Vector2(650f, 36f),
                TextAlignmentOptions.Center,
                Color.white);
            UpdateCountdown();
        }

        /// <summary>
        /// Called when a powerup is granted. Before and after quantities come from the caller, and
        /// the policy decides whether the change deserves a notification.
        /// </summary>
        public static void EnqueueAcquisition(
            Powerup powerup,
            int beforeQuantity,
            int afterQuantity)
        {
            if (powerup == null || !MuckPackRuntime.IsRebalancedActive() ||
                !MuckPackPowerupRewardPolicy.ShouldEnqueueAcquisition(
                    true, beforeQuantity, afterQuantity, false))
            {
                return;
            }

            // Prevent the timeout's concurrent client grant from queueing the
            // same reward a second time.
            HideChooser(true);
            // Stat rows are computed now, from the quantities at grant time, so later grants
            // cannot change what this notification shows.
            IReadOnlyList<MuckPackPowerupStatRow> rows =
                MuckPackPowerupRewardPolicy.GetStatRows(
                    powerup.name, beforeQuantity, afterQuantity);
            notificationSequence++;
            Notifications.Enqueue(
                notificationSequence.ToString(CultureInfo.InvariantCulture),
                new MuckPackPowerupNotification(
                    powerup.id,
                    powerup.name,
                    beforeQuantity,
                    afterQuantity,
                    rows));
            // Starts showing the notification right away if none is on screen; otherwise it waits
            // in the queue until Tick expires the current one.
            TryStartNextNotification();
        }

        /// <summary>
        /// Must run once per frame. It updates the click suppression first, then the chooser
        /// animation and countdown, then the notification lifetime.
        /// </summary>
        public static void Tick()
        {
            suppressPrimaryUntilRelease =
                MuckPackPowerupRewardUiPolicy.ShouldKeepPrimaryActionSuppressed(
                    suppressPrimaryUntilRelease,
                    chooserRoot != null,
                    Input.GetKey(InputManager.leftClick));
            if (chooserRoot != null)
            {
                // Appear animation over 0.18 s: at 0.09 s the chooser is at scale 0.96 and alpha
                // 0.5, and from 0.18 s on it stays at 1 and 1.
                float shownProgress = Mathf.Clamp01(
                    (Time.unscaledTime - chooserShownAt) / 0.18f);
                chooserRoot.transform.localScale = Vector3.one *
                    Mathf.Lerp(0.92f, 1f, shownProgress);
                if (chooserCanvasGroup != null)
                {
                    chooserCanvasGroup.alpha = shownProgress;
                }
                UpdateCountdown();
            }

            // With nothing on screen this only tries to start the next notification; its animation
            // begins on the following frame.
            if (currentNotification == null)
            {
                TryStartNextNotification();
                return;
            }
            // Re-placement scans every RectTransform in the scene, so it runs only when the screen
            // size changed since the last placement.
            if (notificationRoot != null &&
                (notificationScreenWidth != Screen.width ||
                 notificationScreenHeight != Screen.height))
            {
                UpdateNotificationPlacement();
            }

            float elapsed = Time.unscaledTime - notificationStartedAt;
            UpdateNotificationStats(
                MuckPackPowerupRewardUiPolicy.GetStatProgress(elapsed));
            if (notificationIcon != null)
            {
                float iconScale;
                // Pop-in: the icon grows from 0.72 to 1.12 over 0.2 s, then settles to 1 by 0.32
                // s. For example, at 0.1 s the scale is 0.92 and at 0.26 s it is 1.06.
                if (elapsed < 0.2f)
                {
                    iconScale = Mathf.Lerp(0.72f, 1.12f, elapsed / 0.2f);
                }
                else
                {
                    iconScale = Mathf.Lerp(
                        1.12f,
                        1f,
                        Mathf.Clamp01((elapsed - 0.2f) / 0.12f));
                }
                notificationIcon.localScale = Vector3.one * iconScale;
            }
            if (notificationCanvasGroup != null)
            {
                const float fadeDuration = 0.5f;
                const float visibleDuration = 4.5f;
                float fadeStart = visibleDuration -
                                  fadeDuration;
                // Fully opaque until 4.0 s, then a linear fade that reaches 0 at 4.5 s; at 4.25 s
                // the alpha is 0.5.
                notificationCanvasGroup.alpha = elapsed < fadeStart
                    ? 1f
                    : Mathf.Clamp01((
                        visibleDuration - elapsed) /
                        fadeDuration);
            }
            // Expiry removes the panel, drops every reference to its parts, pops the finished
            // entry from the queue and shows the next one in the same frame.
            if (!MuckPackPowerupRewardUiPolicy.IsNotificationVisible(elapsed))
            {
                DestroyObject(notificationRoot);
                notificationRoot = null;
                notificationCanvasGroup = null;
                notificationIcon = null;
                currentNotification = null;
                notificationStatTexts = Array.Empty<TextMeshProUGUI>();
                Notifications.CompleteCurrent();
                TryStartNextNotification();
            }
        }

        /// <summary>
        /// Full teardown: closes the chooser with cursor restore, removes the canvas with
        /// everything under it, empties the queue and clears the caches, so the next use rebuilds
        /// from nothing.
        /// </summary>
        public static void Cleanup()
        {
            HideChooser(true);
            DestroyObject(notificationRoot);
            DestroyObject(canvasRoot);
            notificationRoot = null;
            notificationCanvasGroup = null;
            notificationIcon = null;
            canvasRoot = null;
            currentNotification = null;
            notificationStatTexts = Array.Empty<TextMeshProUGUI>();
            Notifications.Clear();
            notificationSequence = 0;
            notificationScreenWidth = 0;
            notificationScreenHeight = 0;
            inventoryParchmentSprite = null;
            suppressPrimaryUntilRelease = false;
        }

        /// <summary>
        /// Builds one clickable card showing the icon, name, quantity step and up to two stat
        /// previews. The preview is computed from the local quantity to that quantity plus one.
        /// </summary>
        private static void CreateChoiceCard(
            Transform parent,
            Powerup powerup,
            int choiceIndex,
            Vector2 position,
            float scale)
        {
            MuckPackPowerupPanelStyle cardStyle =
                MuckPackPowerupRewardUiPolicy.GetPanelStyle(
                    MuckPackPowerupPanelKind.ChoiceCard);
            GameObject card = CreatePanel(
                parent,
                "Choice " + (choiceIndex + 1).ToString(CultureInfo.InvariantCulture),
                new Vector2(405f, 385f),
                position,
                ToColor(cardStyle));
            ApplyPanelTexture(card, MuckPackPowerupPanelKind.ChoiceCard);
            card.transform.localScale = Vector3.one * scale;
            AddDepth(
                card.transform,
                cardStyle.BorderWidth,
                cardStyle.ShadowDistance,
                cardStyle.SecondaryShadowDistance);

            // The button uses the card's own image as its raycast target, and its transition is
            // None so the built-in colour tint never dims the card.
            Button button = card.AddComponent<Button>();
            button.targetGraphic = card.GetComponent<Image>();
            button.transition = Selectable.Transition.None;
            int capturedChoice = choiceIndex;
            button.onClick.AddListener(() => SubmitChoice(capturedChoice));

            CreateIcon(card.transform, powerup.sprite, new Vector2(0f, 78f),
                      new Vector2(145f, 145f));
            CreateText(card.transform, "Name", powerup.name, 36f,
                       new Vector2(0f, -19f), new Vector2(365f, 52f),
                       TextAlignmentOptions.Center, Color.white);
            // Negative quantities are shown as 0, so the card reads "Qty 0 → 1" in that case.
            int currentQuantity = Mathf.Max(
                0, MuckPackPowerupGrantService.GetLocalQuantity(powerup.id));
            CreateText(
                card.transform,
                "Quantity",
                "Qty " + currentQuantity + "  →  " + (currentQuantity + 1),
                24f,
                new Vector2(0f, -62f),
                new Vector2(330f, 36f),
                TextAlignmentOptions.Center,
                Detail);

            IReadOnlyList<MuckPackPowerupStatRow> rows =
                MuckPackPowerupRewardPolicy.GetStatRows(
                    powerup.name, currentQuantity, currentQuantity + 1);
            // At most two stat rows fit on a card; they sit at y -119 and -161.
            for (int i = 0; i < rows.Count && i < 2; i++)
            {
                MuckPackPowerupStatRow row = rows[i];
                CreateText(
                    card.transform,
                    "Stat " + i,
                    row.Label + "   " + row.BeforeText + "  →  <color=#59FF20>" +
                    row.AfterText + "</color>",
                    21f,
                    new Vector2(0f, -119f - i * 42f),
                    new Vector2(365f, 38f),
                    TextAlignmentOptions.Center,
                    Color.white);
            }

            // Keep the complete card background brightly rendered while the
            // invisible interaction target owns only the hover/click response.
            GameObject overlayObject = new GameObject(
                "Interaction Overlay",
                typeof(RectTransform),
                typeof(Image));
            // Stretches over the whole card, inset 2 units on each side. It does not take
            // raycasts, so clicks still reach the card's button underneath.
            overlayObject.transform.SetParent(card.transform, false);
            RectTransform overlayRect = overlayObject.GetComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = new Vector2(2f, 2f);
            overlayRect.offsetMax = new Vector2(-2f, -2f);
            Image overlay = overlayObject.GetComponent<Image>();
            overlay.color = new Color(0f, 0f, 0f, 0f);
            overlay.raycastTarget = false;
            card.AddComponent<MuckPackPowerupChoiceCardInteraction>().Initialize(
                card.GetComponent<RectTransform>(),
                overlay);
        }

        /// <summary>
        /// Button callback. It accepts only the first click on a live offer, and it sets
        /// suppression so the same press cannot reach gameplay.
        /// </summary>
        private static void SubmitChoice(int choiceIndex)
        {
            if (selectionSubmitted || activeOfferId < 0)
            {
                return;
            }

            selectionSubmitted = true;
            suppressPrimaryUntilRelease = true;
            MuckPackPowerupRewardRuntime.RequestChoice(activeOfferId, choiceIndex);
            if (countdownText != null)
            {
                // UpdateCountdown skips the text once a selection is submitted, so this message
                // stays while the fill bar keeps running down.
                countdownText.text = "Confirming reward...";
            }
        }

        /// <summary>
        /// Moves the fill bar and label toward expiry. Remaining time is clamped at 0, so after the
        /// deadline the bar stays at the policy's zero-time width and the label reads
        /// "Auto-selecting...".
        /// </summary>
        private static void UpdateCountdown()
        {
            float remaining = Mathf.Max(0f, offerExpiresAt - Time.unscaledTime);
            if (countdownFillRect != null)
            {
                float progress = MuckPackPowerupRewardUiPolicy
                    .GetCountdownProgress(remaining, offerDuration);
                countdownFillRect.sizeDelta = new Vector2(
                    timerInnerWidth * progress, 16f);
            }
            if (countdownText != null && !selectionSubmitted)
            {
                countdownText.text = remaining > 0f
                    ? "Auto-select in " +
                      MuckPackPowerupRewardUiPolicy
                        .GetCountdownSeconds(remaining) + " seconds"
                    : "Auto-selecting...";
            }
        }

        /// <summary>
        /// Builds the panel for the head of the queue, only when nothing is already on screen.
        /// </summary>
        private static void TryStartNextNotification()
        {
            if (currentNotification != null)
            {
                return;
            }
            currentNotification = Notifications.Peek();
            if (currentNotification == null)
            {
                return;
            }

            EnsureCanvas();
            notificationStartedAt = Time.unscaledTime;
            MuckPackPowerupPanelStyle notificationStyle =
                MuckPackPowerupRewardUiPolicy.GetPanelStyle(
                    MuckPackPowerupPanelKind.Notification);
            // Panel size, icon and text positions and the number of visible stat rows depend on
            // how many stat rows the notification has.
            MuckPackPowerupNotificationLayout notificationLayout =
                MuckPackPowerupRewardUiPolicy.GetNotificationLayout(
                    currentNotification.StatRows.Count);
            notificationRoot = CreatePanel(
                canvasRoot.transform,
                "Powerup Acquired",
                new Vector2(notificationLayout.Width, notificationLayout.Height),
                new Vector2(-35f, 42f),
                ToColor(notificationStyle));
            ApplyPanelTexture(
                notificationRoot, MuckPackPowerupPanelKind.Notification);
            notificationCanvasGroup = notificationRoot.AddComponent<CanvasGroup>();
            RectTransform notificationRect = notificationRoot.GetComponent<RectTransform>();
            // Bottom-right anchor and pivot make the anchored position an offset from the screen's
            // lower-right corner. X = -35 keeps the panel 35 units inside the right edge; the Y
            // given here is replaced by UpdateNotificationPlacement.
            notificationRect.anchorMin = new Vector2(1f, 0f);
            notificationRect.anchorMax = new Vector2(1f, 0f);
            notificationRect.pivot = new Vector2(1f, 0f);
            UpdateNotificationPlacement();
            AddDepth(
                notificationRoot.transform,
                notificationStyle.BorderWidth,
                notificationStyle.ShadowDistance,
                notificationStyle.SecondaryShadowDistance);

            // The icon is looked up again by id at display time. If the powerup cannot be
            // resolved, the icon gets no sprite and the panel still shows.
            Powerup resolved = null;
            if (ItemManager.Instance != null && ItemManager.Instance.allPowerups != null)
            {
                ItemManager.Instance.allPowerups.TryGetValue(
                    currentNotification.PowerupId, out resolved);
            }
            notificationIcon = CreateIcon(
                notificationRoot.transform,
                resolved != null ? resolved.sprite : null,
                new Vector2(notificationLayout.IconX, 0f),
                new Vector2(notificationLayout.IconSize,
                            notificationLayout.IconSize));
            CreateText(
                notificationRoot.transform,
                "Quantity",
                "Qty " + currentNotification.BeforeQuantity + "  →  " +
                currentNotification.AfterQuantity,
                22f, new Vector2(notificationLayout.TextX,
                                 notificationLayout.QuantityY),
                new Vector2(notificationLayout.TextWidth, 32f),
                TextAlignmentOptions.Left, Detail);
            notificationStatTexts = new TextMeshProUGUI[
                notificationLayout.VisibleStatRows];
            for (int i = 0; i < notificationStatTexts.Length; i++)
            {
                notificationStatTexts[i] = CreateText(
                    notificationRoot.transform,
                    "Stat " + i,
                    string.Empty,
                    20f,
                    new Vector2(notificationLayout.TextX,
                                notificationLayout.FirstStatY -
                                i * notificationLayout.StatRowSpacing),
                    new Vector2(notificationLayout.TextWidth, 30f),
                    TextAlignmentOptions.Left,
                    Color.white);
            }
            // Fills the stat texts right away with progress 0, i.e. the before values, so no row
            // is blank on the first frame.
            UpdateNotificationStats(0f);
        }

        /// <summary>
        /// Puts the notification's bottom edge according to the game's status HUD, and records the
        /// screen size so Tick can tell when to do this again.
        /// </summary>
        private static void UpdateNotificationPlacement()
        {
            if (notificationRoot == null)
            {
                return;
            }

            notificationScreenWidth = Screen.width;
            notificationScreenHeight = Screen.height;
            // The HUD height is converted to the 1080-unit reference height the canvas scaler
            // uses, so the offset is in the same units as the layout.
            const float baseY = 1080f;
            float bottomOffset = MuckPackPowerupRewardUiPolicy.GetNotificationBottomOffset(
                ResolveStatusHudTopReferenceY(),
                baseY,
                20f);

            notificationRoot.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(-35f, bottomOffset);
        }

        /// <summary>
        /// Estimates the top of the health, hunger and stamina HUD in 1080-unit reference space. It
        /// matches RectTransforms by name and treats their world corners as screen pixels.
        /// </summary>
        private static float ResolveStatusHudTopReferenceY()
        {
            // With no usable screen height, 0 is returned and the division below is never reached.
            if (Screen.height <= 0)
            {
                return 0f;
            }

            float top = 0f;
            RectTransform[] rects = UnityEngine.Object.FindObjectsOfType<RectTransform>();
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform rect in rects)
            {
                if (rect == null || !rect.gameObject.activeInHierarchy)
                {
                    continue;
                }

                string name = rect.name ?? string.Empty;
                if (name.IndexOf("health", StringComparison.OrdinalIgnoreCase) < 0 &&
                    name.IndexOf("hp", StringComparison.OrdinalIgnoreCase) < 0 &&
                    name.IndexOf("hunger", StringComparison.OrdinalIgnoreCase) < 0 &&
                    name.IndexOf("stamina", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                rect.GetWorldCorners(corners);
                float centerX = (corners[0].x + corners[2].x) * 0.5f;
                float centerY = (corners[0].y + corners[2].y) * 0.5f;
                // Only elements whose centre lies in the right 45% and lower 55% of the screen
                // count, i.e. HUD near the corner where the notification sits.
                if (centerX < Screen.width * 0.55f ||
                    centerY > Screen.height * 0.55f)
                {
                    continue;
                }
                // corners[1] is the top-left corner, so this keeps the highest top edge. The
                // result is then rescaled: a top of 540 px on a 720 px screen gives 810.
                top = Mathf.Max(top, corners[1].y);
            }
            return top * 1080f / Screen.height;
        }

        /// <summary>
        /// Rewrites each visible stat row with the before value and an after value tweened by
        /// progress, which the policy derives from elapsed time.
        /// </summary>
        private static void UpdateNotificationStats(float progress)
        {
            if (currentNotification == null)
            {
                return;
            }
            for (int i = 0; i < notificationStatTexts.Length; i++)
            {
                MuckPackPowerupStatRow row = currentNotification.StatRows[i];
                notificationStatTexts[i].text =
                    row.Label + "   " + row.BeforeText + "  →  <color=#59FF20>" +
                    InterpolateDisplay(row.BeforeText, row.AfterText, progress) +
                    "</color>";
            }
        }

        /// <summary>
        /// Turns progress into display text. It returns the final text at progress 1 or for a "—"
        /// before value; otherwise it lerps numbers that share the same "+" prefix and "%"/"x"
        /// suffix.
        /// </summary>
        private static string InterpolateDisplay(
            string before,
            string after,
            float progress)
        {
            if (progress >= 1f || before == "—")
            {
                return after;
            }
            if (!TryParseDisplay(before, out float beforeValue,
                                 out string beforePrefix,
                                 out string beforeSuffix) ||
                !TryParseDisplay(after, out float afterValue,
                                 out string afterPrefix,
                                 out string afterSuffix) ||
                beforePrefix != afterPrefix || beforeSuffix != afterSuffix)
            {
                // Progress is below 1 here, so unparsable or differently formatted values show the
                // before text until the first check switches to the after text.
                return progress < 1f ? before : after;
            }

            float value = Mathf.Lerp(beforeValue, afterValue, progress);
            // One decimal is shown if either end shows one. "+10%" to "+15%" at 0.4 gives "+12%",
            // and "1.5x" to "2x" at 0.2 gives "1.6x".
            bool hasDecimal = before.IndexOf('.') >= 0 || after.IndexOf('.') >= 0;
            return beforePrefix +
                   value.ToString(
                       hasDecimal ? "0.0" : "0",
                       CultureInfo.InvariantCulture) +
                   beforeSuffix;
        }

        /// <summary>
        /// Splits off at most one leading "+" and one trailing "%" or "x", then parses the rest
        /// with the invariant culture, so "." is always the decimal separator. An empty string
        /// leaves nothing to parse and returns false.
        /// </summary>
        private static bool TryParseDisplay(
            string text,
            out float value,
            out string prefix,
            out string suffix)
        {
            prefix = text.StartsWith("+", StringComparison.Ordinal) ? "+" : string.Empty;
            suffix = text.EndsWith("%", StringComparison.Ordinal) ? "%" :
                     text.EndsWith("x", StringComparison.Ordinal) ? "x" : string.Empty;
            string number = text.Substring(
                prefix.Length, text.Length - prefix.Length - suffix.Length);
            return float.TryParse(
                number,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Creates the shared overlay canvas once. DontDestroyOnLoad keeps it across scene loads
        /// until Cleanup destroys it.
        /// </summary>
        private static void EnsureCanvas()
        {
            if (canvasRoot != null)
            {
                return;
            }

            canvasRoot = new GameObject(
                "Muck Expansion Pack Powerup Rewards",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            UnityEngine.Object.DontDestroyOnLoad(canvasRoot);
            Canvas canvas = canvasRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            CanvasScaler scaler = canvasRoot.GetComponent<CanvasScaler>();
            // Every size and position in this class is in 1920x1080 reference units. A match of
            // 0.5 weights width and height scaling equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
        }

        /// <summary>
        /// Creates an image panel whose anchors and pivot sit at the parent's centre, so position
        /// is an offset from that centre and size is the absolute size.
        /// </summary>
        private static GameObject CreatePanel(
            Transform parent,
            string name,
            Vector2 size,
            Vector2 position,
            Color color)
        {
            GameObject panel = new GameObject(name, typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            RectTransform rect = panel.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            panel.GetComponent<Image>().color = color;
            return panel;
        }

        private static Color ToColor(MuckPackPowerupPanelStyle style)
        {
            return new Color(style.Red, style.Green, style.Blue, style.Alpha);
        }

        /// <summary>
        /// Swaps in the kind's tiled sprite but keeps the style's alpha. The RGB becomes white so
        /// the texture is not tinted. Without a sprite the style colour set by CreatePanel stays.
        /// </summary>
        private static void ApplyPanelTexture(
            GameObject panel,
            MuckPackPowerupPanelKind kind)
        {
            Image image = panel != null ? panel.GetComponent<Image>() : null;
            Sprite sprite = MuckPackPowerupRewardUiAssets.GetPanelSprite(kind);
            if (image == null || sprite == null)
            {
                return;
            }
            float alpha = image.color.a;
            image.sprite = sprite;
            image.type = Image.Type.Tiled;
            image.color = new Color(1f, 1f, 1f, alpha);
        }

        /// <summary>
        /// Shadow and Outline only change the mesh of a graphic, so panels without an Image are
        /// skipped. Each extra shadow is offset right and down by its distance.
        /// </summary>
        private static void AddDepth(
            Transform parent,
            float borderWidth,
            float shadowDistance,
            float secondaryShadowDistance = 0f)
        {
            if (parent.GetComponent<Image>() == null)
            {
                return;
            }
            Shadow shadow = parent.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.38f);
            shadow.effectDistance = new Vector2(
                shadowDistance,
                -shadowDistance);
            shadow.useGraphicAlpha = true;
            if (secondaryShadowDistance > 0f)
            {
                Shadow leftShadow = parent.gameObject.AddComponent<Shadow>();
                leftShadow.effectColor = new Color(0f, 0f, 0f, 0.30f);
                leftShadow.effectDistance = new Vector2(
                    secondaryShadowDistance,
                    -secondaryShadowDistance);
                leftShadow.useGraphicAlpha = true;
            }
            Outline outline = parent.gameObject.AddComponent<Outline>();
            outline.effectColor = Border;
            outline.effectDistance = new Vector2(borderWidth, -borderWidth);
            // The border colour is not multiplied by the panel image's alpha, so a translucent
            // panel still gets a solid outline.
            outline.useGraphicAlpha = false;
        }

        /// <summary>
        /// Reuses the game inventory's parchment sprite for the chooser background. Sprites with
        /// 9-slice borders are drawn sliced, so their edges keep their size when stretched.
        /// </summary>
        private static void ApplyInventoryParchment(GameObject panel)
        {
            Image image = panel != null ? panel.GetComponent<Image>() : null;
            if (image == null)
            {
                return;
            }
            Sprite sprite = ResolveInventoryParchmentSprite();
            if (sprite == null)
            {
                // Without the game's parchment sprite, fall back to a plain
                // parchment-coloured panel.
                image.sprite = null;
                image.type = Image.Type.Simple;
                image.color = Parchment;
                return;
            }
            image.sprite = sprite;
            image.type = sprite.border.sqrMagnitude > 0f
                ? Image.Type.Sliced : Image.Type.Simple;
            image.color = new Color(1f, 1f, 1f, 0.98f);
        }

        private static Sprite ResolveInventoryParchmentSprite()
        {
            if (inventoryParchmentSprite != null)
            {
                return inventoryParchmentSprite;
            }
            if (InventoryUI.Instance == null)
            {
                return null;
            }

            // Inactive children are included, so the sprite can be found even while the inventory
            // is closed.
            Image[] images = InventoryUI.Instance.GetComponentsInChildren<Image>(true);
            List<MuckPackPowerupUiSpriteCandidate> candidates =
                new List<MuckPackPowerupUiSpriteCandidate>(images.Length);
            // Null images still add an empty candidate, so candidate indices stay aligned with the
            // images array and the chosen index maps straight back.
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                RectTransform rect = image != null ? image.rectTransform : null;
                candidates.Add(new MuckPackPowerupUiSpriteCandidate(
                    image != null ? image.gameObject.name + " " +
                                    (image.sprite != null
                                        ? image.sprite.name : string.Empty)
                                  : string.Empty,
                    rect != null ? Mathf.Abs(rect.rect.width) : 0f,
                    rect != null ? Mathf.Abs(rect.rect.height) : 0f,
                    image != null && image.sprite != null));
            }

            int chosen = MuckPackPowerupRewardUiPolicy.ChooseParchmentCandidate(
                candidates);
            if (chosen >= 0 && chosen < images.Length && images[chosen] != null)
            {
                inventoryParchmentSprite = images[chosen].sprite;
                MuckPackRuntime.LogInfo(
                    "Powerup reward UI is using Inventory parchment sprite from " +
                    images[chosen].gameObject.name + ".");
            }
            return inventoryParchmentSprite;
        }

        /// <summary>
        /// Creates a bold, non-wrapping, auto-sized label. The font shrinks down to max(12, 65% of
        /// the size): 54 can shrink to 35.1 and 15 to 12. It never catches clicks, so cards under
        /// it stay clickable.
        /// </summary>
        private static TextMeshProUGUI CreateText(
            Transform parent,
            string name,
            string value,
            float fontSize,
            Vector2 position,
            Vector2 size,
            TextAlignmentOptions alignment,
            Color color)
        {
            GameObject textObject = new GameObject(
                name, typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            text.text = value;
            text.fontSize = fontSize;
            text.fontStyle = FontStyles.Bold;
            text.alignment = alignment;
            text.color = color;
            text.enableWordWrapping = false;
            text.enableAutoSizing = true;
            text.fontSizeMin = Mathf.Max(12f, fontSize * 0.65f);
            text.fontSizeMax = fontSize;
            text.raycastTarget = false;

            // Reuse the active game font whenever it is available.
            TextMeshProUGUI existingFontSource =
                UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();
            if (existingFontSource != null && existingFontSource != text &&
                existingFontSource.font != null)
            {
                text.font = existingFontSource.font;
            }
            return text;
        }

        /// <summary>
        /// Non-interactive icon that keeps the sprite's aspect ratio inside the given box. The
        /// RectTransform is returned so Tick can animate its scale.
        /// </summary>
        private static RectTransform CreateIcon(
            Transform parent,
            Sprite sprite,
            Vector2 position,
            Vector2 size)
        {
            GameObject iconObject = new GameObject(
                "Icon", typeof(RectTransform), typeof(Image));
            iconObject.transform.SetParent(parent, false);
            RectTransform rect = iconObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Image image = iconObject.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.color = Color.white;
            image.raycastTarget = false;
            return rect;
        }

        /// <summary>
        /// Saves the cursor lock, visibility and UI selection only when not already owned, then
        /// frees and shows the cursor for clicking.
        /// </summary>
        private static void CaptureCursor()
        {
            if (!cursorOwned)
            {
                priorCursorLock = Cursor.lockState;
                priorCursorVisible = Cursor.visible;
                priorSelectedObject = EventSystem.current != null
                    ? EventSystem.current.currentSelectedGameObject : null;
                cursorOwned = true;
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Removes the chooser and resets per-offer state. With restoreCursor false the saved
        /// cursor state is kept for a following offer; with true it may be restored and is then
        /// released.
        /// </summary>
        private static void HideChooser(bool restoreCursor)
        {
            bool chooserWasActive = chooserRoot != null;
            bool selectedRetailControl = false;
            // A selection made after the chooser opened and lying outside it belongs to some other
            // menu. The policy can then decline to relock the cursor under that menu.
            if (chooserRoot != null && EventSystem.current != null &&
                EventSystem.current.currentSelectedGameObject != null)
            {
                GameObject selected =
                    EventSystem.current.currentSelectedGameObject;
                // The game may intentionally select a menu/button after this
                // panel opens; such a selection is new and lies outside the panel.
                selectedRetailControl = selected != priorSelectedObject &&
                    !selected.transform.IsChildOf(chooserRoot.transform);
            }

            DestroyObject(chooserRoot);
            chooserRoot = null;
            countdownText = null;
            countdownFillRect = null;
            chooserCanvasGroup = null;
            activeOfferId = -1;
            selectionSubmitted = false;
            // Closing an open chooser always arms suppression; Tick clears it once the left button
            // is no longer held.
            if (chooserWasActive)
            {
                // Swallow the still-held left click that selected a reward so it
                // cannot immediately strike the terrain or player behind the UI.
                suppressPrimaryUntilRelease = true;
            }
            if (restoreCursor &&
                MuckPackPowerupRewardUiPolicy.ShouldRestoreCursor(
                    cursorOwned, selectedRetailControl))
            {
                Cursor.lockState = priorCursorLock;
                Cursor.visible = priorCursorVisible;
            }
            // Ownership is released even if the policy chose not to restore, so the next offer
            // saves fresh prior state.
            if (restoreCursor)
            {
                cursorOwned = false;
                priorSelectedObject = null;
            }
        }

        /// <summary>
        /// Unity's overloaded null check also skips already-destroyed objects. Destroy takes effect
        /// at the end of the frame, which is why callers null their references at once.
        /// </summary>
        private static void DestroyObject(UnityEngine.Object obj)
        {
            if (obj != null)
            {
                UnityEngine.Object.Destroy(obj);
            }
        }
    }
}
