/*
 * Holds the fixed layout and look of an on-screen text overlay: its draw order, its raycast
 * setting, font size, screen-anchor box and text colour.
 */
using UnityEngine;

namespace TheOtherMuck
{
    public static class TheOtherMuckBannerPolicy
    {
        public const int OverlaySortingOrder = 10000;
        public const bool OverlayBlocksRaycasts = false;
        public const float OverlayFontSize = 40f;

        public static readonly Vector2 OverlayAnchorMin = new Vector2(0.18f, 0.35f);
        public static readonly Vector2 OverlayAnchorMax = new Vector2(0.82f, 0.59f);
        public static readonly Color OverlayTextColor = Color.white;
    }
}
