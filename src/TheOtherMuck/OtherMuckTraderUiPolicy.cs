/*
 * Pure layout and state calculations for the trader screen: clamped header and viewport heights,
 * the panel scale, how far to slide the inventory so the panel fits, and row enabling and dimming.
 * No state is held, so callers pass in every measurement.
 */
using System;
using UnityEngine;

namespace TheOtherMuck
{
    public static class OtherMuckTraderUiPolicy
    {
        public const float CompactHeaderHeight = 112f;
        public const float CompactButtonHeight = 42f;
        public const float CompactHeaderPadding = 8f;
        public const float ItemIconSize = 56f;
        public const float PanelWidth = 620f;
        public const float PanelHeight = 720f;
        public const float OwnedHeaderHeight = 96f;
        public const float RowHeight = 76f;
        public const float OwnedPanelPadding = 12f;
        public const float InventoryGap = 24f;
        public const float ScreenMargin = 16f;

        public static bool ShouldCreateRowBackground(bool hasImage, bool hasRawImage)
        {
            return !hasImage && !hasRawImage;
        }

        /// <summary>
        /// Clamps to the range 0 to 112. For example, 80 gives 80, 500 gives 112, and -5 gives 0.
        /// </summary>
        public static float GetCompactHeaderHeight(float availableHeight)
        {
            return Math.Max(0f, Math.Min(CompactHeaderHeight, availableHeight));
        }

        public static bool ShouldDisplayItemIcon(Sprite sprite)
        {
            return sprite != null && sprite.texture != null;
        }

        /// <summary>
        /// For example, a root height of 1080 gives 1080 - 112 - 16 = 952. Short roots floor at 0.
        /// </summary>
        public static float GetTraderViewportHeight(float rootHeight)
        {
            return Math.Max(0f, rootHeight - CompactHeaderHeight - ScreenMargin);
        }

        public static float GetOwnedViewportHeight()
        {
            return 600f;
        }

        /// <summary>
        /// isBuy is ignored; buy and sell rows are enabled by the same rule.
        /// </summary>
        public static bool ShouldEnableTradeAction(bool isBuy, bool hasRequiredItems)
        {
            _ = isBuy;
            return hasRequiredItems;
        }

        /// <summary>
        /// leftOverflow is how far inventory, gap and panel pass the right margin. rightOverflow is
        /// the room left of the inventory inside the margin. The shift left is the smaller of the
        /// two. Example: left 300, right 1500, panel 620, screen 0 to 1920 gives overflow 2144 -
        /// 1904 = 240, room 284, result -240.
        /// </summary>
        public static float GetInventoryShift(
            float inventoryLeft,
            float inventoryRight,
            float panelWidth,
            float screenLeft,
            float screenRight)
        {
            var leftOverflow = Math.Max(0f, inventoryRight + InventoryGap + panelWidth - (screenRight - ScreenMargin));
            var rightOverflow = Math.Max(0f, inventoryLeft - (screenLeft + ScreenMargin));
            return -Math.Min(leftOverflow, rightOverflow);
        }

        /// <summary>
        /// For example, 310 by 720 gives min(0.5, 1) = 0.5. The 0.01 floor keeps the scale above
        /// zero.
        /// </summary>
        public static float GetPanelScale(float availableWidth, float availableHeight)
        {
            return Math.Max(0.01f, Math.Min(1f, Math.Min(
                availableWidth / PanelWidth,
                availableHeight / PanelHeight)));
        }

        /// <summary>
        /// Disabled rows show at 0.55 alpha.
        /// </summary>
        public static float GetTradeRowAlpha(bool isBuy, bool hasRequiredItems)
        {
            return ShouldEnableTradeAction(isBuy, hasRequiredItems) ? 1f : 0.55f;
        }
    }
}
