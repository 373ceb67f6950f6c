/*
 * Supplies fixed styling, layout and timing values for a powerup reward chooser and its follow-up
 * notifications, plus small decision helpers for input blocking, sprite picking and cursor
 * handling. Read-only holder classes carry the numbers, and the static policy class builds them
 * from constants after clamping its inputs. The notification queue drops repeated string keys so
 * each reward is shown once. Callers display what Peek returns until they call CompleteCurrent.
 * Clear also forgets the seen keys, so earlier keys can be queued again.
 */
using System;
using System.Collections.Generic;

namespace MuckExpansionPack
{
    /// <summary>
    /// Holds one panel's colour channels, border width and shadow offsets; GetPanelStyle passes
    /// channel values between 0 and 1, and nothing can change them after construction.
    /// </summary>
    public sealed class MuckPackPowerupPanelStyle
    {
        public MuckPackPowerupPanelStyle(float red, float green, float blue,
            float alpha, float borderWidth, float shadowDistance,
            float secondaryShadowDistance, bool useInventoryParchment)
        {
            Red = red; Green = green; Blue = blue; Alpha = alpha;
            BorderWidth = borderWidth; ShadowDistance = shadowDistance;
            SecondaryShadowDistance = secondaryShadowDistance;
            UseInventoryParchment = useInventoryParchment;
        }

        public float Red { get; }
        public float Green { get; }
        public float Blue { get; }
        public float Alpha { get; }
        public float BorderWidth { get; }
        public float ShadowDistance { get; }
        public float SecondaryShadowDistance { get; }
        public bool UseInventoryParchment { get; }
    }

    public sealed class MuckPackPowerupChooserLayout
    {
        public MuckPackPowerupChooserLayout(float width, float height,
            float cardScale, float cardOffset, float timerWidth)
        {
            Width = width; Height = height; CardScale = cardScale;
            CardOffset = cardOffset; TimerWidth = timerWidth;
        }

        public float Width { get; }
        public float Height { get; }
        public float CardScale { get; }
        public float CardOffset { get; }
        public float TimerWidth { get; }
    }

    public sealed class MuckPackPowerupNotificationLayout
    {
        public MuckPackPowerupNotificationLayout(float width, float height,
            float iconSize, float iconX, float textX, float textWidth,
            float quantityY, float firstStatY, float statRowSpacing,
            int visibleStatRows)
        {
            Width = width; Height = height; IconSize = iconSize;
            IconX = iconX; TextX = textX; TextWidth = textWidth;
            QuantityY = quantityY; FirstStatY = firstStatY;
            StatRowSpacing = statRowSpacing; VisibleStatRows = visibleStatRows;
        }

        public float Width { get; }
        public float Height { get; }
        public float IconSize { get; }
        public float IconX { get; }
        public float TextX { get; }
        public float TextWidth { get; }
        public float QuantityY { get; }
        public float FirstStatY { get; }
        public float StatRowSpacing { get; }
        public int VisibleStatRows { get; }
    }

    public sealed class MuckPackPowerupChoiceCardVisual
    {
        public MuckPackPowerupChoiceCardVisual(float overlayAlpha, float offsetY)
        {
            OverlayAlpha = overlayAlpha;
            OffsetY = offsetY;
        }

        public float OverlayAlpha { get; }
        public float OffsetY { get; }
    }

    /// <summary>
    /// A null name becomes empty so ChooseParchmentCandidate can lowercase Name without a null
    /// check.
    /// </summary>
    public sealed class MuckPackPowerupUiSpriteCandidate
    {
        public MuckPackPowerupUiSpriteCandidate(string name, float width,
            float height, bool hasSprite)
        {
            Name = name ?? string.Empty; Width = width;
            Height = height; HasSprite = hasSprite;
        }

        public string Name { get; }
        public float Width { get; }
        public float Height { get; }
        public bool HasSprite { get; }
    }

    /// <summary>
    /// Null name and stat rows are replaced with empty values, so readers never need null checks on
    /// PowerupName or StatRows.
    /// </summary>
    public sealed class MuckPackPowerupNotification
    {
        public MuckPackPowerupNotification(int powerupId, string powerupName,
            int beforeQuantity, int afterQuantity,
            IReadOnlyList<MuckPackPowerupStatRow> statRows)
        {
            PowerupId = powerupId; PowerupName = powerupName ?? string.Empty;
            BeforeQuantity = beforeQuantity; AfterQuantity = afterQuantity;
            StatRows = statRows ?? Array.Empty<MuckPackPowerupStatRow>();
        }

        public int PowerupId { get; }
        public string PowerupName { get; }
        public int BeforeQuantity { get; }
        public int AfterQuantity { get; }
        public IReadOnlyList<MuckPackPowerupStatRow> StatRows { get; }
    }

    public sealed class MuckPackPowerupNotificationQueue
    {
        private readonly Queue<MuckPackPowerupNotification> queue =
            new Queue<MuckPackPowerupNotification>();
        /// <summary>
        /// Keys stay here after CompleteCurrent removes their notification, so a finished key is
        /// still rejected until Clear runs.
        /// </summary>
        private readonly HashSet<string> observedKeys =
            new HashSet<string>(StringComparer.Ordinal);

        public int Count => queue.Count;

        /// <summary>
        /// Returns false and queues nothing for a null or empty key, a null notification, or a key
        /// already seen. Because of short-circuit order, a key is recorded only when the first two
        /// checks pass.
        /// </summary>
        public bool Enqueue(string uniqueKey,
            MuckPackPowerupNotification notification)
        {
            if (string.IsNullOrEmpty(uniqueKey) || notification == null ||
                !observedKeys.Add(uniqueKey))
            {
                return false;
            }

            queue.Enqueue(notification);
            return true;
        }

        /// <summary>
        /// Returns null on an empty queue instead of letting Queue.Peek throw.
        /// </summary>
        public MuckPackPowerupNotification Peek() =>
            queue.Count > 0 ? queue.Peek() : null;

        /// <summary>
        /// Does nothing when the queue is empty, so calling it twice after the last item is
        /// harmless.
        /// </summary>
        public void CompleteCurrent()
        {
            if (queue.Count > 0)
            {
                queue.Dequeue();
            }
        }

        public void Clear()
        {
            queue.Clear();
            observedKeys.Clear();
        }
    }

    public static class MuckPackPowerupRewardUiPolicy
    {
        public const float StatCountUpSeconds = 1.25f;
        public const float NotificationDurationSeconds = 4.5f;

        /// <summary>
        /// TimerTrack gets the darkest, fully opaque style with a thinner border; every other kind
        /// except ChoiceRoot falls through to the lighter default.
        /// </summary>
        public static MuckPackPowerupPanelStyle GetPanelStyle(
            MuckPackPowerupPanelKind kind)
        {
            if (kind == MuckPackPowerupPanelKind.ChoiceRoot)
            {
                return new MuckPackPowerupPanelStyle(
                    0.38f, 0.270f, 0.190f, 0.98f, 2f, 5f, 0f, false);
            }

            if (kind == MuckPackPowerupPanelKind.TimerTrack)
            {
                return new MuckPackPowerupPanelStyle(
                    0.100f, 0.065f, 0.040f, 1.00f, 1f, 4f, 0f, false);
            }

            return new MuckPackPowerupPanelStyle(
                0.68f, 0.460f, 0.340f, 0.98f, 2f, 4f, 0f, false);
        }

        public static MuckPackPowerupChooserLayout GetChooserLayout() =>
            new MuckPackPowerupChooserLayout(760f, 500f, 0.75f, 165f, 650f);

        /// <summary>
        /// Pressed takes priority over hovered: it doubles the hover overlay alpha and moves the
        /// card by -4.
        /// </summary>
        public static MuckPackPowerupChoiceCardVisual GetChoiceCardVisual(
            bool hovered, bool pressed)
        {
            if (pressed)
            {
                return new MuckPackPowerupChoiceCardVisual(0.16f, -4f);
            }

            if (hovered)
            {
                return new MuckPackPowerupChoiceCardVisual(0.08f, 0f);
            }

            return new MuckPackPowerupChoiceCardVisual(0f, 0f);
        }

        public static MuckPackPowerupNotificationLayout GetNotificationLayout(
            int statRowCount)
        {
            // Clamps the row count to 0 through 3, so 5 rows lay out as 3 and -1 as 0; the panel
            // height grows 30 per row beyond the first.
            int rows = Math.Max(0, Math.Min(3, statRowCount));
            float height = rows == 0 ? 104f :
                (rows == 1 ? 110f : (rows == 2 ? 140f : 170f));
            // The quantity line sits 32 below the panel's half height, and the first stat row 36
            // below that. With 2 rows the height is 140, so quantityY is 70-32=38 and firstStatY
            // is 2.
            float firstStatY = (height * 0.5f) - 32f;
            return new MuckPackPowerupNotificationLayout(
                430f, height, 86f, -156f, 45f, 280f,
                firstStatY, firstStatY - 36f, 30f, rows);
        }

        /// <summary>
        /// Uses the HUD top plus a non-negative gap, or 220 when no HUD top is known. The result is
        /// clamped between 20 and the screen height minus 190, and that upper bound never drops
        /// below 20. For example, top 150, gap 12 and height 1080 give 162; height 200 forces 20.
        /// </summary>
        public static float GetNotificationBottomOffset(float statusHudTop,
            float referenceScreenHeight, float gap)
        {
            float offset = statusHudTop > 0f
                ? statusHudTop + Math.Max(0f, gap) : 220f;
            return Math.Max(20f, Math.Min(
                Math.Max(20f, referenceScreenHeight - 190f), offset));
        }

        /// <summary>
        /// Rounds up so a fraction still shows as a full second: 0.2 shows 1 and 3.0 shows 3. Zero
        /// or negative input shows 0.
        /// </summary>
        public static int GetCountdownSeconds(float remainingSeconds)
        {
            if (remainingSeconds <= 0f)
            {
                return 0;
            }

            return (int)Math.Ceiling(remainingSeconds);
        }

        /// <summary>
        /// Linear ramp from 0 to 1 over StatCountUpSeconds: 0.5 seconds gives 0.4, and anything
        /// past 1.25 stays at 1.
        /// </summary>
        public static float GetStatProgress(float elapsedSeconds)
        {
            if (elapsedSeconds <= 0f)
            {
                return 0f;
            }

            if (elapsedSeconds >= StatCountUpSeconds)
            {
                return 1f;
            }

            return elapsedSeconds / StatCountUpSeconds;
        }

        /// <summary>
        /// Fraction of time remaining, clamped to 0..1. A non-positive duration returns 0 before
        /// the division. For example, 5 of 20 seconds gives 0.25.
        /// </summary>
        public static float GetCountdownProgress(float remainingSeconds,
            float durationSeconds)
        {
            if (remainingSeconds <= 0f || durationSeconds <= 0f)
            {
                return 0f;
            }

            if (remainingSeconds >= durationSeconds)
            {
                return 1f;
            }

            return remainingSeconds / durationSeconds;
        }

        /// <summary>
        /// Half-open window: visible from 0 up to, but not including, 4.5 seconds.
        /// </summary>
        public static bool IsNotificationVisible(float elapsedSeconds) =>
            elapsedSeconds >= 0f && elapsedSeconds < NotificationDurationSeconds;

        public static bool ShouldConsumeHotbarKey(bool chooserActive,
            int hotbarNumber)
        {
            return false;
        }

        public static bool ShouldBlockPrimaryAction(bool chooserActive,
            bool suppressionPending) =>
            chooserActive || suppressionPending;

        /// <summary>
        /// Suppression lasts only while it is pending and either the chooser is open or the button
        /// is still held. This way the click that closes the chooser does not reach the primary
        /// action until it is released.
        /// </summary>
        public static bool ShouldKeepPrimaryActionSuppressed(
            bool suppressionPending, bool chooserActive, bool primaryHeld) =>
            suppressionPending && (chooserActive || primaryHeld);

        /// <summary>
        /// Scores each usable sprite by area plus name bonuses and penalties, and returns the index
        /// of the highest score, or -1 if none qualify. For example, "InventoryBackground" at
        /// 400x300 scores 120000+2000000+1000000=3120000, while "SlotIcon" at 64x64 scores
        /// 4096-1000000=-995904.
        /// </summary>
        public static int ChooseParchmentCandidate(
            IReadOnlyList<MuckPackPowerupUiSpriteCandidate> candidates)
        {
            if (candidates == null)
            {
                return -1;
            }

            int bestIndex = -1;
            // Starting at MinValue lets a candidate with a negative score still win when it is the
            // only usable one.
            double bestScore = double.MinValue;
            for (int index = 0; index < candidates.Count; index++)
            {
                MuckPackPowerupUiSpriteCandidate candidate = candidates[index];
                if (candidate == null || !candidate.HasSprite ||
                    candidate.Width <= 0f || candidate.Height <= 0f)
                {
                    continue;
                }

                // Lowercasing makes the keyword checks case-insensitive.
                string lower = candidate.Name.ToLowerInvariant();
                double score = candidate.Width * candidate.Height;
                if (lower.Contains("inventory")) score += 2000000.0;
                if (lower.Contains("background") || lower.Contains("backdrop"))
                {
                    score += 1000000.0;
                }
                if (lower.Contains("cell") || lower.Contains("slot") ||
                    lower.Contains("icon"))
                {
                    score -= 1000000.0;
                }
                if (lower.Contains("blocker") || lower.Contains("overlay") ||
                    lower.Contains("fade"))
                {
                    score -= 3000000.0;
                }

                // Strictly greater, so on a tie the earlier index is kept.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = index;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Restores the cursor only when the chooser took it and no other menu holds it now.
        /// </summary>
        public static bool ShouldRestoreCursor(bool chooserOwned,
            bool anotherMenuOwnsCursor) =>
            chooserOwned && !anotherMenuOwnsCursor;
    }
}
