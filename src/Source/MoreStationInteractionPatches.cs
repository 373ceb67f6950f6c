/*
 * Reworks the game's crafting screen whenever an anvil-type station is open, rewrites the
 * interaction prompts of custom stations, and checks the components on placed custom stations. The
 * Interact prefix stores the custom station's display name in shared static state.
 * GetActiveStationName reads that name later to choose tab contents, grid slot positions and which
 * title labels to hide, and falls back to "Anvil". When the inventory toggles into the Anvil
 * crafting state, and again after each UpdateCraftables, helper MonoBehaviours are attached to the
 * crafting UI's RectTransform. Each one captures the original layout or item data, then applies a
 * filtered tab set, a seven-column grid, a fixed 28-cell slot order and a panel moved above the
 * inventory. The ToggleInventory prefix restores all of them before every toggle, so anything
 * applied here must be undone there. Outside the anvil state, inventory and workbench recipe lists
 * are filtered instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MoreMod
{
    /// <summary>
    /// The bare class-level attribute lets Harmony's attribute scan find the per-method targets
    /// declared below.
    /// </summary>
    [HarmonyPatch]
    internal static class MoreStationInteractionPatches
    {
        /// <summary>
        /// Set by the Interact prefix to the custom station's display name, or null for a plain
        /// station, and kept until the next Interact call. GetActiveStationName turns null or empty
        /// into "Anvil", and the access-recording postfix reads it directly.
        /// </summary>
        private static string pendingStationName;
        /// <summary>
        /// Height in canvas units forced onto the tab bar, each tab and every descendant of a tab;
        /// the owned panel's tab strip uses this value plus 2.
        /// </summary>
        private const float CompactTabHeight = 34f;
        /// <summary>
        /// Upper bound for tab label font size; auto-sizing may shrink labels down to 14.
        /// </summary>
        private const float CompactTabTextSize = 24f;
        /// <summary>
        /// Reflection handle to CraftingUI's private cell list, resolved once.
        /// EnsureFixedCraftingGrid rewrites that same list object, so CraftingUI's own code then
        /// walks the cells in slot order.
        /// </summary>
        private static readonly FieldInfo CellsField = AccessTools.Field(typeof(CraftingUI), "cells");

        /// <summary>
        /// Tags filler cells created by EnsureFixedCraftingGrid, so a later pass destroys them
        /// instead of keeping them as recipe cells.
        /// </summary>
        private sealed class MuckExpansionPlaceholderCraftCell : MonoBehaviour
        {
        }

        /// <summary>
        /// Moves the crafting tab bar and cell grid out of their original hierarchy into a new
        /// background panel on the root canvas, sized for a 7x4 grid and placed just above the
        /// inventory. Apply builds the panel once and refreshes its geometry on every call; Restore
        /// returns both rects to their captured state and destroys the panel. OnDestroy calls
        /// Restore so both rects go back to their original parents before the panel that holds them
        /// is removed.
        /// </summary>
        private sealed class OwnedSmithingLayout : MonoBehaviour
        {
            private CraftingUI craftingUi;
            private GameObject hostObject;
            private RectTransform hostRect;
            private RectTransform canvasRect;
            private RectTransform tabRect;
            private RectTransform cellsRect;
            /// <summary>
            /// Snapshots taken before reparenting; null before the first successful Apply and again
            /// after Restore.
            /// </summary>
            private TransformState tabState;
            private TransformState cellsState;
            /// <summary>
            /// True once the panel exists and both rects are reparented; it gates both the one-time
            /// setup and Restore.
            /// </summary>
            private bool applied;

            public void Apply(CraftingUI target)
            {
                if (target == null || target.tabParent == null || target.cellsParent == null)
                    return;

                // One-time setup. An early return below leaves applied false, so the next Apply
                // starts again from here and overwrites any fields already set.
                if (!applied)
                {
                    craftingUi = target;
                    tabRect = target.tabParent as RectTransform;
                    cellsRect = target.cellsParent;
                    if (tabRect == null || cellsRect == null)
                        return;

                    // Using the nearest ancestor Canvas as the parent takes the panel out of any
                    // clipping containers around the crafting UI.
                    Canvas canvas = target.GetComponentInParent<Canvas>();
                    canvasRect = canvas != null ? canvas.transform as RectTransform : null;
                    if (canvasRect == null)
                        return;

                    // Captured before SetParent, so Restore can return each rect to its original
                    // parent, sibling index and layout values.
                    tabState = TransformState.Capture(tabRect);
                    cellsState = TransformState.Capture(cellsRect);

                    hostObject = new GameObject(
                        "MuckExpansionPack_OwnedSmithingPanel",
                        typeof(RectTransform),
                        typeof(Image));
                    hostObject.transform.SetParent(canvasRect, false);
                    // Last sibling draws the panel over the canvas's earlier children.
                    hostObject.transform.SetAsLastSibling();
                    hostRect = hostObject.GetComponent<RectTransform>();
                    // Centre anchors with a bottom-centre pivot mean that the anchoredPosition set
                    // in PositionAboveInventory gives the panel's bottom edge, in coordinates
                    // measured from the canvas centre.
                    hostRect.anchorMin = new Vector2(0.5f, 0.5f);
                    hostRect.anchorMax = new Vector2(0.5f, 0.5f);
                    hostRect.pivot = new Vector2(0.5f, 0.0f);
                    Image background = hostObject.GetComponent<Image>();
                    background.color = new Color(0.40f, 0.24f, 0.18f, 0.97f);
                    // The background does not take raycasts, so it never swallows clicks itself.
                    background.raycastTarget = false;

                    // worldPositionStays false keeps the local rect values as they are;
                    // RefreshGeometry overwrites them right after.
                    tabRect.SetParent(hostRect, false);
                    cellsRect.SetParent(hostRect, false);
                    // The panel was just made last sibling and would otherwise cover the item
                    // tooltip, so the tooltip is lifted again.
                    EnsureItemInfoAboveSmithingPanel();
                    applied = true;
                }

                // Runs on every Apply, repeats included, so size and position follow changes in
                // the grid's cell size or the inventory's location.
                RefreshGeometry();
            }

            public void Restore()
            {
                if (!applied)
                    return;

                // The rects are moved out before the host is destroyed; left as children, they
                // would be destroyed with it.
                tabState.Restore();
                cellsState.Restore();
                if (hostObject != null)
                    Destroy(hostObject);
                craftingUi = null;
                hostObject = null;
                hostRect = null;
                canvasRect = null;
                tabRect = null;
                cellsRect = null;
                tabState = null;
                cellsState = null;
                applied = false;
            }

            private void OnDestroy()
            {
                Restore();
            }

            private void RefreshGeometry()
            {
                if (!applied || hostRect == null || tabRect == null || cellsRect == null)
                    return;

                // Every size comes from the GridLayoutGroup; without one, the rects keep their
                // current values.
                GridLayoutGroup grid = cellsRect.GetComponent<GridLayoutGroup>();
                if (grid == null)
                    return;

                float verticalPadding = grid.padding.top + grid.padding.bottom;
                // Grid height for 4 rows and total panel height come from MoreStationPolicy; the
                // extra 16 in panel width matches the 8-unit inset on each side used for the tab
                // strip.
                float gridHeight = MoreStationPolicy.GetCraftingGridHeight(grid.cellSize.y, grid.spacing.y, 4, verticalPadding);
                // Width of 7 columns, with negative spacing treated as 0. Example: padding 5+5,
                // cell width 100, spacing 10 gives 10 + 700 + 60 = 770, so the panel is 786 wide.
                float gridWidth = grid.padding.left + grid.padding.right + 7f * grid.cellSize.x + 6f * Mathf.Max(0f, grid.spacing.x);
                float panelHeight = MoreStationPolicy.GetSmithingPanelHeight(grid.cellSize.y, grid.spacing.y, verticalPadding);
                float panelWidth = gridWidth + 16f;

                hostRect.sizeDelta = new Vector2(panelWidth, panelHeight);
                PositionAboveInventory(panelHeight);

                // The tab strip stretches across the panel top, inset 8 from the top and 8 from
                // each side (a sizeDelta.x of -16 with stretched anchors), and is CompactTabHeight
                // + 2 = 36 tall.
                tabRect.anchorMin = new Vector2(0f, 1f);
                tabRect.anchorMax = new Vector2(1f, 1f);
                tabRect.pivot = new Vector2(0.5f, 1f);
                tabRect.anchoredPosition = new Vector2(0f, -8f);
                tabRect.sizeDelta = new Vector2(-16f, CompactTabHeight + 2f);
                tabRect.localScale = Vector3.one;

                // The grid is pinned at bottom centre, 8 above the panel's bottom edge, at the
                // exact computed size, not a stretched one.
                cellsRect.anchorMin = new Vector2(0.5f, 0f);
                cellsRect.anchorMax = new Vector2(0.5f, 0f);
                cellsRect.pivot = new Vector2(0.5f, 0f);
                cellsRect.anchoredPosition = new Vector2(0f, 8f);
                cellsRect.sizeDelta = new Vector2(gridWidth, gridHeight);
                cellsRect.localScale = Vector3.one;

                // Forces canvases to update and the layout to rebuild now, so the grid places its
                // cells in the new rect right away instead of on a later layout pass.
                Canvas.ForceUpdateCanvases();
                LayoutRebuilder.ForceRebuildLayoutImmediate(hostRect);
                EnsureItemInfoAboveSmithingPanel();
                Debug.Log("[mORE] Applied owned Smithing panel above inventory: " + panelWidth.ToString() + "x" + panelHeight.ToString() +
                    ", grid=" + gridWidth.ToString() + "x" + gridHeight.ToString() + ".");
            }

            /// <summary>
            /// Puts the panel's bottom edge 6 units above the top-centre of the inventory and
            /// shrinks it to fit the space left below the canvas top. Example: inventory top at
            /// local y 100 and canvas yMax 540 give top = 106 and availableHeight = 540 - 8 - 106 =
            /// 426, which the policy turns into a scale. The pivot sits on the bottom edge, so
            /// scaling keeps the gap to the inventory fixed.
            /// </summary>
            private void PositionAboveInventory(float panelHeight)
            {
                RectTransform inventory = InventoryUI.Instance != null ? InventoryUI.Instance.inventoryParent as RectTransform : null;
                // With no inventory rect, only the scale is reset; the panel keeps its previous
                // position.
                if (canvasRect == null || inventory == null)
                {
                    hostRect.localScale = Vector3.one;
                    return;
                }

                Vector3[] corners = new Vector3[4];
                inventory.GetWorldCorners(corners);
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
                // averaging entries 1 and 2 gives the top-centre point.
                Vector3 inventoryTopWorld = (corners[1] + corners[2]) * 0.5f;
                Vector3 local = canvasRect.InverseTransformPoint(inventoryTopWorld);
                float topGap = 6f;
                float screenTopMargin = 8f;
                float top = local.y + topGap;
                float availableHeight = canvasRect.rect.yMax - screenTopMargin - top;
                float scale = MoreStationPolicy.GetSmithingPanelScale(panelHeight, availableHeight);
                hostRect.anchoredPosition = new Vector2(local.x, top);
                hostRect.localScale = new Vector3(scale, scale, 1f);
                Debug.Log("[mORE] Positioned owned Smithing panel " + topGap.ToString() + "px above inventory; availableHeight=" +
                    availableHeight.ToString() + ", scale=" + scale.ToString() + ".");
            }

            /// <summary>
            /// Keeps the item tooltip in front: it moves to last sibling and gets its own canvas
            /// with overrideSorting and a very high sorting order. A Canvas added here stays on the
            /// tooltip after Restore.
            /// </summary>
            private static void EnsureItemInfoAboveSmithingPanel()
            {
                if (ItemInfo.Instance == null)
                    return;

                ItemInfo.Instance.transform.SetAsLastSibling();
                Canvas canvas = ItemInfo.Instance.GetComponent<Canvas>();
                if (canvas == null)
                    canvas = ItemInfo.Instance.gameObject.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingOrder = 32000;
            }

            /// <summary>
            /// Snapshot of a RectTransform's parent, sibling index, anchors, pivot, position, size
            /// and scale, taken once and replayed by Restore.
            /// </summary>
            private sealed class TransformState
            {
                private readonly RectTransform rect;
                private readonly Transform parent;
                private readonly int siblingIndex;
                private readonly Vector2 anchorMin;
                private readonly Vector2 anchorMax;
                private readonly Vector2 pivot;
                private readonly Vector2 anchoredPosition;
                private readonly Vector2 sizeDelta;
                private readonly Vector3 localScale;

                private TransformState(RectTransform rect)
                {
                    this.rect = rect;
                    this.parent = rect.parent;
                    this.siblingIndex = rect.GetSiblingIndex();
                    this.anchorMin = rect.anchorMin;
                    this.anchorMax = rect.anchorMax;
                    this.pivot = rect.pivot;
                    this.anchoredPosition = rect.anchoredPosition;
                    this.sizeDelta = rect.sizeDelta;
                    this.localScale = rect.localScale;
                }

                /// <summary>
                /// Returns null for a null rect, so callers must only Restore snapshots of rects
                /// that existed.
                /// </summary>
                public static TransformState Capture(RectTransform rect)
                {
                    return rect != null ? new TransformState(rect) : null;
                }

                public void Restore()
                {
                    // Does nothing if the rect or its original parent has been destroyed, which
                    // Unity's overloaded null check reports as null.
                    if (rect == null || parent == null)
                        return;

                    rect.SetParent(parent, false);
                    // Clamped because the parent's child count may have changed. Example: the
                    // original index was 5, but after SetParent the parent has 3 children, so the
                    // rect goes to index 2. If the rect is the only child, childCount is 1 and the
                    // index becomes 0.
                    rect.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, parent.childCount - 1));
                    rect.anchorMin = anchorMin;
                    rect.anchorMax = anchorMax;
                    rect.pivot = pivot;
                    rect.anchoredPosition = anchoredPosition;
                    rect.sizeDelta = sizeDelta;
                    rect.localScale = localScale;
                }
            }
        }

        /// <summary>
        /// Shifts a crafting rect vertically and grows it, the cells rect, a chain of containers
        /// above the cells, and every clipping ancestor so that four rows fit. Originals are
        /// captured on the first Apply only, and each Apply recomputes from them, so repeated calls
        /// do not add up. Restore writes the originals back.
        /// </summary>
        private sealed class DarkAnvilUiOffset : MonoBehaviour
        {
            private bool captured;
            private bool applied;
            private Vector2 originalAnchoredPosition;
            private Vector2 originalSizeDelta;
            private RectTransform cellsRect;
            private Vector2 originalCellsSizeDelta;
            private RectTransform cellsParentRect;
            private Vector2 originalCellsParentSizeDelta;
            /// <summary>
            /// Named after the CraftingUI fields it is read from; the field below holds the
            /// transform parent of that rect.
            /// </summary>
            private RectTransform cellsParentParentRect;
            private Vector2 originalCellsParentParentSizeDelta;
            private RectTransform cellsParentParentParentRect;
            private Vector2 originalCellsParentParentParentSizeDelta;
            /// <summary>
            /// Ancestors of the crafting rect that carry RectMask2D, Mask or ScrollRect; the list
            /// below holds their capture-time sizes at the same indices.
            /// </summary>
            private readonly List<RectTransform> clippingAncestors = new List<RectTransform>();
            private readonly List<Vector2> originalClippingAncestorSizes = new List<Vector2>();
            /// <summary>
            /// Once set, later Apply calls leave clipping ancestors at their first grown size until
            /// Restore clears the flag.
            /// </summary>
            private bool clippingAncestorsExpanded;

            public void Apply(RectTransform rect, CraftingUI craftingUi, float yOffset, float heightIncrease, float cellsHeightIncrease)
            {
                if (rect == null)
                    return;

                // captured is never cleared, so the values from the very first Apply stay the
                // baseline across every later Restore and Apply.
                if (!captured)
                {
                    originalAnchoredPosition = rect.anchoredPosition;
                    originalSizeDelta = rect.sizeDelta;
                    cellsRect = craftingUi != null && craftingUi.cellsParent != null
                        ? craftingUi.cellsParent.GetComponent<RectTransform>()
                        : null;
                    if (cellsRect != null)
                        originalCellsSizeDelta = cellsRect.sizeDelta;
                    cellsParentRect = craftingUi != null ? craftingUi.cellsParentParent : null;
                    if (cellsParentRect != null)
                        originalCellsParentSizeDelta = cellsParentRect.sizeDelta;
                    cellsParentParentRect = craftingUi != null ? craftingUi.cellsParentParentParent : null;
                    if (cellsParentParentRect != null)
                        originalCellsParentParentSizeDelta = cellsParentParentRect.sizeDelta;
                    cellsParentParentParentRect = cellsParentParentRect != null ? cellsParentParentRect.parent as RectTransform : null;
                    if (cellsParentParentParentRect != null)
                        originalCellsParentParentParentSizeDelta = cellsParentParentParentRect.sizeDelta;
                    CaptureClippingAncestors(rect);
                    captured = true;
                }

                applied = true;
                // Negative requested increases are clamped to zero.
                float cellsHeight = Mathf.Max(0f, cellsHeightIncrease);
                float panelHeight = Mathf.Max(0f, heightIncrease);

                GridLayoutGroup grid = cellsRect != null ? cellsRect.GetComponent<GridLayoutGroup>() : null;
                if (grid != null)
                {
                    float verticalPadding = grid.padding.top + grid.padding.bottom;
                    float desiredGridHeight = MoreStationPolicy.GetCraftingGridHeight(grid.cellSize.y, grid.spacing.y, 4, verticalPadding);
                    // The cells grow at least enough to reach the policy's four-row height, and
                    // the panel grows at least 16 more than the cells. Example: a desired grid
                    // height 160 above the original cells height gives cellsHeight ≥ 160 and
                    // panelHeight ≥ 176.
                    cellsHeight = Mathf.Max(cellsHeight, desiredGridHeight - originalCellsSizeDelta.y);
                    panelHeight = Mathf.Max(panelHeight, cellsHeight + 16f);
                }

                // Clipping ancestors grow by the cells increase, not the panel increase.
                ExpandClippingAncestors(cellsHeight);
                // Offsets are always added to captured originals, never to current values.
                rect.anchoredPosition = originalAnchoredPosition + new Vector2(0f, yOffset);
                rect.sizeDelta = originalSizeDelta + new Vector2(0f, panelHeight);
                if (cellsRect != null)
                    cellsRect.sizeDelta = originalCellsSizeDelta + new Vector2(0f, cellsHeight);
                if (cellsParentRect != null)
                    cellsParentRect.sizeDelta = originalCellsParentSizeDelta + new Vector2(0f, cellsHeight);
                if (cellsParentParentRect != null)
                    cellsParentParentRect.sizeDelta = originalCellsParentParentSizeDelta + new Vector2(0f, cellsHeight);
                if (cellsParentParentParentRect != null)
                    cellsParentParentParentRect.sizeDelta = originalCellsParentParentParentSizeDelta + new Vector2(0f, cellsHeight);
            }

            /// <summary>
            /// Only acts after an Apply; clearing the expanded flag lets the next Apply grow the
            /// clipping ancestors again.
            /// </summary>
            public void Restore(RectTransform rect)
            {
                if (!applied || rect == null)
                    return;

                rect.anchoredPosition = originalAnchoredPosition;
                rect.sizeDelta = originalSizeDelta;
                if (cellsRect != null)
                    cellsRect.sizeDelta = originalCellsSizeDelta;
                if (cellsParentRect != null)
                    cellsParentRect.sizeDelta = originalCellsParentSizeDelta;
                if (cellsParentParentRect != null)
                    cellsParentParentRect.sizeDelta = originalCellsParentParentSizeDelta;
                if (cellsParentParentParentRect != null)
                    cellsParentParentParentRect.sizeDelta = originalCellsParentParentParentSizeDelta;
                for (int i = 0; i < clippingAncestors.Count; i++)
                {
                    // The index check keeps the two parallel lists aligned even if they ever
                    // differ in length.
                    if (clippingAncestors[i] != null && i < originalClippingAncestorSizes.Count)
                        clippingAncestors[i].sizeDelta = originalClippingAncestorSizes[i];
                }
                clippingAncestorsExpanded = false;
                applied = false;
            }

            /// <summary>
            /// Walks from the rect's parent up to the root and records every clipping ancestor, not
            /// just the nearest one.
            /// </summary>
            private void CaptureClippingAncestors(RectTransform rect)
            {
                clippingAncestors.Clear();
                originalClippingAncestorSizes.Clear();

                Transform current = rect != null ? rect.parent : null;
                while (current != null)
                {
                    RectTransform ancestor = current as RectTransform;
                    if (ancestor != null &&
                        (ancestor.GetComponent<RectMask2D>() != null ||
                         ancestor.GetComponent<Mask>() != null ||
                         ancestor.GetComponent<ScrollRect>() != null))
                    {
                        clippingAncestors.Add(ancestor);
                        originalClippingAncestorSizes.Add(ancestor.sizeDelta);
                    }
                    current = current.parent;
                }
            }

            private void ExpandClippingAncestors(float heightIncrease)
            {
                if (clippingAncestorsExpanded || heightIncrease <= 0f)
                    return;

                for (int i = 0; i < clippingAncestors.Count; i++)
                {
                    if (clippingAncestors[i] != null && i < originalClippingAncestorSizes.Count)
                        clippingAncestors[i].sizeDelta = originalClippingAncestorSizes[i] + new Vector2(0f, heightIncrease);
                }
                clippingAncestorsExpanded = true;
            }
        }

        /// <summary>
        /// Sets the cell grid's fill direction, start corner and column or row count for the
        /// selected tab, then enlarges the cells rect to hold 7x4 cells. Settings are captured once
        /// per grid instance and written back by Restore.
        /// </summary>
        private sealed class DarkAnvilGridOverride : MonoBehaviour
        {
            private bool captured;
            private bool applied;
            private GridLayoutGroup grid;
            private GridLayoutGroup.Constraint originalConstraint;
            private int originalConstraintCount;
            private Vector2 originalCellSize;
            private Vector2 originalSpacing;
            private GridLayoutGroup.Axis originalStartAxis;
            private GridLayoutGroup.Corner originalStartCorner;
            private RectTransform cellsRect;
            private Vector2 originalCellsSizeDelta;
            private Vector2 originalCellsAnchoredPosition;

            public void Apply(CraftingUI craftingUi, GridLayoutGroup target, string tabName)
            {
                if (target == null)
                    return;

                // Managed tabs always use horizontal fill, 7 columns and an upper-left start.
                // Other tabs take orientation and count from the policy, with FixedRowCount when
                // vertical. A count of zero or less leaves the grid untouched and does not mark
                // the override applied.
                bool managedTab = MoreCraftingLayoutPolicy.IsManagedTab(tabName);
                bool horizontalGroup = managedTab || MoreStationPolicy.ShouldUseHorizontalCraftingGrid(tabName);
                int desiredCapacity = managedTab ? 7 : MoreStationPolicy.GetCraftingGridConstraintCount(tabName);
                if (desiredCapacity <= 0)
                    return;

                // A different GridLayoutGroup triggers a new capture. Restore does not clear
                // captured, so the same grid keeps its first snapshot.
                if (!captured || grid != target)
                {
                    grid = target;
                    originalConstraint = target.constraint;
                    originalConstraintCount = target.constraintCount;
                    originalCellSize = target.cellSize;
                    originalSpacing = target.spacing;
                    originalStartAxis = target.startAxis;
                    originalStartCorner = target.startCorner;
                    cellsRect = craftingUi != null && craftingUi.cellsParent != null
                        ? craftingUi.cellsParent.GetComponent<RectTransform>()
                        : null;
                    if (cellsRect != null)
                    {
                        originalCellsSizeDelta = cellsRect.sizeDelta;
                        originalCellsAnchoredPosition = cellsRect.anchoredPosition;
                    }
                    captured = true;
                }

                applied = true;
                target.startAxis = horizontalGroup ? GridLayoutGroup.Axis.Horizontal : GridLayoutGroup.Axis.Vertical;
                if (managedTab)
                    target.startCorner = GridLayoutGroup.Corner.UpperLeft;
                target.constraint = horizontalGroup ? GridLayoutGroup.Constraint.FixedColumnCount : GridLayoutGroup.Constraint.FixedRowCount;
                target.constraintCount = desiredCapacity;
                // Spacing and cell size are reset to the captured values on every Apply.
                target.spacing = originalSpacing;
                target.cellSize = originalCellSize;

                if (cellsRect != null)
                {
                    int rows = 4;
                    // Example: padding 0, cell 100, spacing 10 gives 760 wide. The Max calls below
                    // only ever grow the rect, never shrink it below its original size.
                    float desiredWidth = target.padding.left + target.padding.right + 7f * target.cellSize.x + 6f * target.spacing.x;
                    float desiredHeight = MoreStationPolicy.GetCraftingGridHeight(
                        target.cellSize.y,
                        target.spacing.y,
                        rows,
                        target.padding.top + target.padding.bottom);
                    cellsRect.sizeDelta = new Vector2(
                        Mathf.Max(originalCellsSizeDelta.x, desiredWidth),
                        Mathf.Max(originalCellsSizeDelta.y, desiredHeight));
                    Vector2 growth = cellsRect.sizeDelta - originalCellsSizeDelta;
                    // Shifts by half the growth right and down. Example: growth (100, 80) moves it
                    // by (+50, -40), which keeps the top-left corner in place when the pivot is
                    // centred.
                    cellsRect.anchoredPosition = originalCellsAnchoredPosition + new Vector2(growth.x * 0.5f, -growth.y * 0.5f);
                }
            }

            public void Restore()
            {
                if (!applied || grid == null)
                    return;

                grid.constraint = originalConstraint;
                grid.constraintCount = originalConstraintCount;
                grid.cellSize = originalCellSize;
                grid.spacing = originalSpacing;
                grid.startAxis = originalStartAxis;
                grid.startCorner = originalStartCorner;
                if (cellsRect != null)
                {
                    cellsRect.sizeDelta = originalCellsSizeDelta;
                    cellsRect.anchoredPosition = originalCellsAnchoredPosition;
                }
                applied = false;
            }
        }

        /// <summary>
        /// For managed tabs, swaps each tab's item list for the station's slot list resolved to
        /// item objects, and shows or hides tab buttons according to station visibility. Original
        /// item arrays and button active states are captured per tabs array, and Restore puts them
        /// back.
        /// </summary>
        private sealed class AnvilCraftingTabFilter : MonoBehaviour
        {
            private bool captured;
            private CraftingUI.Tab[] tabs;
            private InventoryItem[][] originalItems;
            private bool[] originalTabActive;

            public void Apply(CraftingUI craftingUi, string stationName)
            {
                if (craftingUi == null || craftingUi.tabs == null)
                    return;

                // A new tabs array from CraftingUI triggers a fresh capture.
                if (!captured || tabs != craftingUi.tabs)
                    Capture(craftingUi);

                for (int i = 0; i < craftingUi.tabs.Length; i++)
                {
                    CraftingUI.Tab tab = craftingUi.tabs[i];
                    if (tab == null)
                        continue;

                    string tabName = GetTabName(craftingUi, i);
                    if (!MoreCraftingLayoutPolicy.IsManagedTab(tabName))
                        continue;

                    bool visible = MoreCraftingLayoutPolicy.IsTabVisible(stationName, tabName);
                    // Tab i is paired with child i of tabParent.
                    if (craftingUi.tabParent != null && i < craftingUi.tabParent.childCount)
                        craftingUi.tabParent.GetChild(i).gameObject.SetActive(visible);
                    // If the hidden tab is the selected one, the private tabSelected is set to 0
                    // and the private UpdateTabs is called through reflection to redraw the
                    // selection.
                    if (!visible)
                    {
                        FieldInfo selectedField = AccessTools.Field(typeof(CraftingUI), "tabSelected");
                        if (selectedField != null && (int)selectedField.GetValue(craftingUi) == i)
                        {
                            selectedField.SetValue(craftingUi, 0);
                            AccessTools.Method(typeof(CraftingUI), "UpdateTabs").Invoke(craftingUi, null);
                        }
                    }
                    
                    // All known items are the lookup source; the captured original tab items serve
                    // only when ItemManager or its dictionary is missing.
                    IEnumerable<InventoryItem> itemCandidates = ItemManager.Instance != null && ItemManager.Instance.allItems != null
                        ? ItemManager.Instance.allItems.Values
                        : originalItems.SelectMany(items => items);
                    // Grouping by canonical name and taking First makes duplicates resolve to the
                    // first item met. Example: two items that canonicalise to the same key become
                    // a single entry.
                    Dictionary<string, InventoryItem> byName = itemCandidates
                        .Where(item => item != null)
                        .GroupBy(item => MoreCraftingLayoutPolicy.CanonicalName(item.name))
                        .ToDictionary(group => group.Key, group => group.First());
                    // Empty slot names and names that don't resolve are dropped, so the array is
                    // compact. Grid positions are set later by EnsureFixedCraftingGrid through
                    // GetSlot.
                    tab.items = MoreCraftingLayoutPolicy.GetSlots(stationName, tabName)
                        .Where(name => !string.IsNullOrEmpty(name))
                        .Select(name =>
                        {
                            InventoryItem resolved;
                            return byName.TryGetValue(MoreCraftingLayoutPolicy.CanonicalName(name), out resolved) ? resolved : null;
                        })
                        .Where(item => item != null)
                        .ToArray();
                }
            }

            /// <summary>
            /// Writes back the captured item arrays and button states, then clears the capture so
            /// the next Apply snapshots afresh.
            /// </summary>
            public void Restore()
            {
                if (!captured || tabs == null || originalItems == null)
                    return;

                for (int i = 0; i < tabs.Length && i < originalItems.Length; i++)
                {
                    if (tabs[i] != null)
                        tabs[i].items = originalItems[i];
                    if (transform != null)
                    {
                        // The component sits on the crafting UI's own GameObject, so GetComponent
                        // finds that CraftingUI.
                        CraftingUI craftingUi = GetComponent<CraftingUI>();
                        if (craftingUi != null && craftingUi.tabParent != null && i < craftingUi.tabParent.childCount && originalTabActive != null)
                            craftingUi.tabParent.GetChild(i).gameObject.SetActive(originalTabActive[i]);
                    }
                }
                captured = false;
                tabs = null;
                originalItems = null;
                originalTabActive = null;
            }

            /// <summary>
            /// Stores references to the existing item arrays. Apply always assigns new arrays to
            /// tab.items and never edits them, so these stay as they were. Null lists are stored as
            /// empty arrays, and a tab with no matching button is recorded as inactive.
            /// </summary>
            private void Capture(CraftingUI craftingUi)
            {
                tabs = craftingUi.tabs;
                originalItems = new InventoryItem[tabs.Length][];
                originalTabActive = new bool[tabs.Length];
                for (int i = 0; i < tabs.Length; i++)
                {
                    originalItems[i] = tabs[i] != null && tabs[i].items != null ? tabs[i].items : new InventoryItem[0];
                    originalTabActive[i] = craftingUi.tabParent != null && i < craftingUi.tabParent.childCount
                        ? craftingUi.tabParent.GetChild(i).gameObject.activeSelf
                        : false;
                }
                captured = true;
            }
        }

        /// <summary>
        /// Runs before the station opens. It clears the previous name first, so a plain station
        /// never inherits a custom station's name.
        /// </summary>
        [HarmonyPatch(typeof(CraftingInteract), "Interact")]
        [HarmonyPrefix]
        private static void InteractPrefix(CraftingInteract __instance)
        {
            pendingStationName = null;
            if (__instance == null)
                return;

            // Looks for the marker on the object, then its parents, then its children (inactive
            // ones included), and takes the first found.
            CustomStationMarker marker =
                __instance.GetComponent<CustomStationMarker>() ??
                __instance.GetComponentInParent<CustomStationMarker>() ??
                __instance.GetComponentInChildren<CustomStationMarker>(true);
            if (marker != null && !string.IsNullOrEmpty(marker.DisplayName))
                pendingStationName = marker.DisplayName;
        }

        /// <summary>
        /// After Interact, when the policy says this custom station should count as accessed (given
        /// whether the anvil UI is now active), fires StationUnlock with the id of the item named
        /// after the station and refreshes the craftables.
        /// </summary>
        [HarmonyPatch(typeof(CraftingInteract), "Interact")]
        [HarmonyPostfix]
        private static void RecordCustomAnvilAccessPostfix()
        {
            if (!MoreStationPolicy.ShouldRecordCustomAnvilAccess(pendingStationName, IsAnvilInventoryActive()) ||
                UiEvents.Instance == null || ItemManager.Instance == null)
                return;

            InventoryItem item = ItemManager.Instance.GetItemByName(pendingStationName);
            if (item == null)
                return;

            UiEvents.Instance.StationUnlock(item.id);
            (InventoryUI.Instance.CraftingUi as CraftingUI)?.UpdateCraftables();
        }

        /// <summary>
        /// After a build, checks the placed object's components if the built item maps to a
        /// registered custom station. Blast Furnace always logs its chest registration; any station
        /// missing operational components logs a warning with every component count.
        /// </summary>
        [HarmonyPatch(typeof(BuildManager), "BuildItem")]
        [HarmonyPostfix]
        private static void BuildItemPostfix(int itemID, int objectId, GameObject __result)
        {
            if (__result == null || ItemManager.Instance == null || ItemManager.Instance.allItems == null)
                return;

            InventoryItem buildItem;
            if (!ItemManager.Instance.allItems.TryGetValue(itemID, out buildItem) || buildItem == null)
                return;

            // The registered item is looked up by the built item's name, and custom-station status
            // is checked against the registered name.
            InventoryItem registeredItem = MoreItemRegistrar.FindRegisteredItem(buildItem.name);
            if (registeredItem == null || !MoreStationPolicy.IsCustomStation(registeredItem.name))
                return;

            StationPlacementAuditResult result = StationPlacementAudit.Apply(__result, registeredItem.name, objectId);
            if (string.Equals(registeredItem.name, "Blast Furnace", StringComparison.OrdinalIgnoreCase))
            {
                Debug.Log("[mORE] Blast Furnace placement registration: objectId=" + objectId.ToString() + ", chestId=" +
                    result.RegisteredChestId.ToString() + ", registered=" + result.RegisteredWithChestManager.ToString() + ".");
            }
            if (result.MissingOperationalComponents)
            {
                Debug.LogWarning("[mORE] Placed station audit found missing operational components for " +
                    result.ObjectName + " (" + result.StationName + "). CraftingInteract=" +
                    result.CraftingInteractCount.ToString() + ", FurnaceSync=" + result.FurnaceSyncCount.ToString() +
                    ", ChestInteract=" + result.ChestInteractCount.ToString() +
                    ", InteractProxies=" + result.BlastFurnaceInteractProxyCount.ToString() +
                    ", InteractableColliders=" + result.InteractableColliderCount.ToString() + ", Colliders=" + result.ColliderCount.ToString() +
                    ", CustomMarkers=" + result.CustomStationMarkerCount.ToString() +
                    ", BlastMarkers=" + result.BlastFurnaceMarkerCount.ToString() + ".");
            }
        }

        /// <summary>
        /// Undoes every anvil-specific change before any toggle, so closing the UI or switching
        /// stations always starts from the captured original layout; the postfix puts the changes
        /// back when opening the Anvil.
        /// </summary>
        [HarmonyPatch(typeof(OtherInput), "ToggleInventory")]
        [HarmonyPrefix]
        private static void ToggleInventoryPrefix()
        {
            RestoreCurrentCraftingOffset();
        }

        /// <summary>
        /// Only runs when the UI is active and the new state is Anvil.
        /// </summary>
        [HarmonyPatch(typeof(OtherInput), "ToggleInventory")]
        [HarmonyPostfix]
        private static void ToggleInventoryPostfix(OtherInput __instance, OtherInput.CraftingState state)
        {
            if (__instance == null || InventoryUI.Instance == null ||
                !InventoryUI.Instance.gameObject.activeInHierarchy || state != OtherInput.CraftingState.Anvil)
                return;

            InventoryExtensions craftingUi = InventoryUI.Instance.CraftingUi;
            if (craftingUi == null)
                return;
            RectTransform craftingRect = craftingUi.GetComponent<RectTransform>();
            if (craftingRect == null)
                return;

            // Order matters. The tab filter may reset the selection to tab 0 before the grid
            // override reads the selected tab. The owned layout runs last because it reads the
            // grid's cell size and padding and moves the already-resized tab bar.
            ApplyTabHeaderSizing(craftingUi as CraftingUI);
            ApplyAnvilCraftingTabFilter(craftingUi as CraftingUI);
            ApplyDarkAnvilGridOverride(craftingUi as CraftingUI);
            HideAnvilCraftingTitle(craftingUi as CraftingUI);
            DisableDecorativeCraftingRaycasts(craftingUi as CraftingUI);
            ApplyOwnedSmithingLayout(craftingUi as CraftingUI);
        }

        /// <summary>
        /// Filters tab items before the original builds cells, so the cells come from the station's
        /// slot list.
        /// </summary>
        [HarmonyPatch(typeof(CraftingUI), "UpdateCraftables")]
        [HarmonyPrefix]
        private static void UpdateCraftablesPrefix(CraftingUI __instance)
        {
            if (!IsAnvilInventoryActive())
                return;

            ApplyAnvilCraftingTabFilter(__instance);
        }

        /// <summary>
        /// Returning false skips the original CraftItem, which blocks crafting an item the policy
        /// excludes from the active station and shows a status message. Outside the anvil, or for a
        /// null item, the original always runs.
        /// </summary>
        [HarmonyPatch(typeof(InventoryUI), "CraftItem")]
        [HarmonyPrefix]
        private static bool CraftItemPrefix(InventoryItem item)
        {
            if (!IsAnvilInventoryActive() || item == null)
                return true;
            string requiredStation = item.stationRequirement != null ? item.stationRequirement.name : null;
            if (MoreStationPolicy.ShouldShowCraftableOnStation(item.name, requiredStation, GetActiveStationName()))
                return true;
            if (StatusMessage.Instance != null)
                StatusMessage.Instance.DisplayMessage("Not available at " + GetActiveStationName());
            return false;
        }

        /// <summary>
        /// Outside the anvil, only the inventory and workbench filter applies. In the anvil, the
        /// cells the original just built are first put into fixed slots, the layout steps follow,
        /// and then a forced rebuild.
        /// </summary>
        [HarmonyPatch(typeof(CraftingUI), "UpdateCraftables")]
        [HarmonyPostfix]
        private static void UpdateCraftablesPostfix(CraftingUI __instance)
        {
            if (InventoryUI.Instance == null || !InventoryUI.Instance.gameObject.activeInHierarchy)
                return;
            if (!IsAnvilInventoryActive())
            {
                if (OtherInput.Instance != null && (
                    OtherInput.Instance.craftingState == OtherInput.CraftingState.Inventory ||
                    OtherInput.Instance.craftingState == OtherInput.CraftingState.Workbench))
                    FilterInventoryAndWorkbenchCraftables(__instance, OtherInput.Instance.craftingState == OtherInput.CraftingState.Workbench);
                return;
            }

            EnsureFixedCraftingGrid(__instance);
            ApplyTabHeaderSizing(__instance);
            ApplyDarkAnvilGridOverride(__instance);
            HideAnvilCraftingTitle(__instance);
            DisableDecorativeCraftingRaycasts(__instance);
            ApplyOwnedSmithingLayout(__instance);
            Canvas.ForceUpdateCanvases();
            RectTransform craftingRect = __instance.GetComponent<RectTransform>();
            if (craftingRect != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(craftingRect);
        }

        /// <summary>
        /// Replaces the prompt of custom-marked crafting stations with the policy display name for
        /// the current interact state, followed by a half-size line naming the interact key. The
        /// TextMeshPro size tag is never closed, so it applies to the rest of the string.
        /// </summary>
        [HarmonyPatch(typeof(CraftingInteract), "GetName")]
        [HarmonyPostfix]
        private static void GetNamePostfix(CraftingInteract __instance, ref string __result)
        {
            if (__instance == null)
                return;

            CustomStationMarker marker =
                __instance.GetComponent<CustomStationMarker>() ??
                __instance.GetComponentInParent<CustomStationMarker>() ??
                __instance.GetComponentInChildren<CustomStationMarker>(true);
            if (marker == null || string.IsNullOrEmpty(marker.DisplayName))
                return;

            string baseName = MoreStationPolicy.GetDisplayName(marker.DisplayName, __instance.state.ToString());
            __result = baseName + "\n<size=50%>(Press \"" + InputManager.interact.ToString() + "\" to use)";
        }

        /// <summary>
        /// Same prompt rewrite for chest-type custom stations, ending in "to open".
        /// </summary>
        [HarmonyPatch(typeof(ChestInteract), "GetName")]
        [HarmonyPostfix]
        private static void ChestGetNamePostfix(ChestInteract __instance, ref string __result)
        {
            if (__instance == null)
                return;

            CustomStationMarker marker =
                __instance.GetComponent<CustomStationMarker>() ??
                __instance.GetComponentInParent<CustomStationMarker>() ??
                __instance.GetComponentInChildren<CustomStationMarker>(true);
            if (marker == null || string.IsNullOrEmpty(marker.DisplayName))
                return;

            string state = __instance.state.ToString();
            string baseName = MoreStationPolicy.GetDisplayName(marker.DisplayName, state);
            __result = baseName + "\n<size=50%>(Press \"" + InputManager.interact.ToString() + "\" to open)";
        }

        /// <summary>
        /// Puts back every helper attached to the crafting rect. The owned layout returns the cells
        /// rect to its original parent before the grid override resets that rect's size and
        /// position.
        /// </summary>
        private static void RestoreCurrentCraftingOffset()
        {
            if (InventoryUI.Instance == null || InventoryUI.Instance.CraftingUi == null)
                return;

            RectTransform craftingRect = InventoryUI.Instance.CraftingUi.GetComponent<RectTransform>();
            if (craftingRect == null)
                return;

            DarkAnvilUiOffset offset = craftingRect.GetComponent<DarkAnvilUiOffset>();
            if (offset != null)
                offset.Restore(craftingRect);

            OwnedSmithingLayout ownedLayout = craftingRect.GetComponent<OwnedSmithingLayout>();
            if (ownedLayout != null)
                ownedLayout.Restore();

            DarkAnvilGridOverride grid = craftingRect.GetComponent<DarkAnvilGridOverride>();
            if (grid != null)
                grid.Restore();

            AnvilCraftingTabFilter tabFilter = craftingRect.GetComponent<AnvilCraftingTabFilter>();
            if (tabFilter != null)
                tabFilter.Restore();
        }

        /// <summary>
        /// Adds the override component on first use; one instance per crafting rect keeps its
        /// snapshot across calls.
        /// </summary>
        private static void ApplyDarkAnvilGridOverride(CraftingUI craftingUi)
        {
            if (craftingUi == null || craftingUi.cellsParent == null)
                return;

            RectTransform craftingRect = craftingUi.GetComponent<RectTransform>();
            GridLayoutGroup grid = craftingUi.cellsParent.GetComponent<GridLayoutGroup>();
            if (craftingRect == null || grid == null)
                return;

            DarkAnvilGridOverride gridOverride = craftingRect.GetComponent<DarkAnvilGridOverride>();
            if (gridOverride == null)
                gridOverride = craftingRect.gameObject.AddComponent<DarkAnvilGridOverride>();

            // The override's layout depends on the selected tab, so switching tabs and refreshing
            // changes the grid.
            string tabName = GetSelectedTabName(craftingUi);
            gridOverride.Apply(craftingUi, grid, tabName);
        }

        private static void ApplyOwnedSmithingLayout(CraftingUI craftingUi)
        {
            if (craftingUi == null || craftingUi.cellsParent == null || craftingUi.tabParent == null)
                return;

            RectTransform craftingRect = craftingUi.GetComponent<RectTransform>();
            if (craftingRect == null)
                return;

            OwnedSmithingLayout layout = craftingRect.GetComponent<OwnedSmithingLayout>();
            if (layout == null)
                layout = craftingRect.gameObject.AddComponent<OwnedSmithingLayout>();
            layout.Apply(craftingUi);
        }

        /// <summary>
        /// Forces the tab bar, every tab and every descendant of a tab to CompactTabHeight. The
        /// HorizontalLayoutGroup is set to control child height without force-expanding, so each
        /// tab's LayoutElement preferred height is what it uses. Nothing here is undone by Restore.
        /// </summary>
        private static void ApplyTabHeaderSizing(CraftingUI craftingUi)
        {
            if (craftingUi == null || craftingUi.tabParent == null)
                return;

            RectTransform tabParent = craftingUi.tabParent as RectTransform;
            HorizontalLayoutGroup group = craftingUi.tabParent.GetComponent<HorizontalLayoutGroup>();
            if (group != null)
            {
                group.childControlHeight = true;
                group.childForceExpandHeight = false;
            }
            if (tabParent != null)
            {
                tabParent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, CompactTabHeight);
                tabParent.sizeDelta = new Vector2(tabParent.sizeDelta.x, CompactTabHeight);
            }

            for (int i = 0; i < craftingUi.tabParent.childCount; i++)
            {
                RectTransform tab = craftingUi.tabParent.GetChild(i) as RectTransform;
                if (tab == null)
                    continue;

                float height = CompactTabHeight;
                tab.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                tab.sizeDelta = new Vector2(tab.sizeDelta.x, height);

                LayoutElement element = tab.GetComponent<LayoutElement>();
                if (element == null)
                    element = tab.gameObject.AddComponent<LayoutElement>();
                element.minHeight = height;
                element.preferredHeight = height;
                element.flexibleHeight = 0f;

                TextMeshProUGUI label = tab.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label != null)
                {
                    // The font keeps its current size if already smaller than 24, then auto-sizes
                    // between 14 and 24 on a single line.
                    label.fontSize = Mathf.Min(label.fontSize, CompactTabTextSize);
                    label.enableAutoSizing = true;
                    label.fontSizeMax = CompactTabTextSize;
                    label.fontSizeMin = 14f;
                    label.enableWordWrapping = false;
                    label.overflowMode = TextOverflowModes.Overflow;
                    label.margin = Vector4.zero;
                    label.alignment = TextAlignmentOptions.Center;
                }

                RectTransform[] descendants = tab.GetComponentsInChildren<RectTransform>(true);
                for (int d = 0; d < descendants.Length; d++)
                {
                    RectTransform descendant = descendants[d];
                    if (descendant == null || descendant == tab)
                        continue;
                    descendant.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                    descendant.sizeDelta = new Vector2(descendant.sizeDelta.x, height);
                    LayoutElement descendantElement = descendant.GetComponent<LayoutElement>();
                    if (descendantElement != null)
                    {
                        // An existing positive minHeight is capped at the tab height; zero or less
                        // becomes the tab height. Example: 50 → 34, 20 → 20, 0 → 34.
                        descendantElement.minHeight = Mathf.Min(descendantElement.minHeight > 0f ? descendantElement.minHeight : height, height);
                        descendantElement.preferredHeight = height;
                        descendantElement.flexibleHeight = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the filter component on first use and passes the active station name, which is
        /// "Anvil" unless a custom station was opened.
        /// </summary>
        private static void ApplyAnvilCraftingTabFilter(CraftingUI craftingUi)
        {
            if (craftingUi == null || craftingUi.tabs == null)
                return;

            RectTransform craftingRect = craftingUi.GetComponent<RectTransform>();
            if (craftingRect == null)
                return;

            AnvilCraftingTabFilter filter = craftingRect.GetComponent<AnvilCraftingTabFilter>();
            if (filter == null)
                filter = craftingRect.gameObject.AddComponent<AnvilCraftingTabFilter>();
            filter.Apply(craftingUi, GetActiveStationName());
        }
        /// <summary>
        /// Removes items whose names the policy marks as custom stations from every tab; null
        /// entries are kept.
        /// </summary>
        private static void RemoveCustomStationsFromInventoryCrafting(CraftingUI craftingUi)
        {
            if (craftingUi == null || craftingUi.tabs == null)
                return;
            foreach (CraftingUI.Tab tab in craftingUi.tabs)
                if (tab != null && tab.items != null)
                    tab.items = tab.items.Where(item => item == null || !MoreStationPolicy.IsCustomStation(item.name)).ToArray();
        }

        /// <summary>
        /// Keeps null entries and items the policy allows in the inventory or workbench state,
        /// judged by the item name and its station requirement name. Each call filters the current
        /// array, so removed items stay gone until tab.items is replaced.
        /// </summary>
        private static void FilterInventoryAndWorkbenchCraftables(CraftingUI craftingUi, bool workbenchOpen)
        {
            if (craftingUi == null || craftingUi.tabs == null)
                return;
            foreach (CraftingUI.Tab tab in craftingUi.tabs)
                if (tab != null && tab.items != null)
                    tab.items = tab.items.Where(item => item == null || MoreStationPolicy.ShouldShowInCraftingState(
                        item.name, item.stationRequirement != null ? item.stationRequirement.name : null, workbenchOpen)).ToArray();
        }
        /// <summary>
        /// True only when the crafting state is Anvil and the inventory UI is active in the
        /// hierarchy.
        /// </summary>
        private static bool IsAnvilInventoryActive()
        {
            return OtherInput.Instance != null &&
                OtherInput.Instance.craftingState == OtherInput.CraftingState.Anvil &&
                InventoryUI.Instance != null &&
                InventoryUI.Instance.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Custom stations open the Anvil crafting state, so this name is what tells them apart.
        /// </summary>
        private static string GetActiveStationName()
        {
            if (!string.IsNullOrEmpty(pendingStationName))
                return pendingStationName;
            return "Anvil";
        }

        /// <summary>
        /// Only acts for Anvil or Dark Anvil. It deactivates any label under the crafting UI whose
        /// text the policy marks as a title; Restore never reactivates them.
        /// </summary>
        private static void HideAnvilCraftingTitle(CraftingUI craftingUi, string stationName = null)
        {
            string activeStation = stationName ?? GetActiveStationName();
            if (craftingUi == null ||
                (!string.Equals(activeStation, "Anvil", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(activeStation, "Dark Anvil", StringComparison.OrdinalIgnoreCase)))
                return;

            TextMeshProUGUI[] labels = craftingUi.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int i = 0; i < labels.Length; i++)
                if (labels[i] != null && MoreStationPolicy.ShouldHideAnvilTitle(labels[i].text, activeStation))
                    labels[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Reads the private tabSelected, or uses 0 if the field is missing, and returns the
        /// selected tab button's visible label text. It returns null when the index is outside the
        /// button range or the button has no label.
        /// </summary>
        private static string GetSelectedTabName(CraftingUI craftingUi)
        {
            if (craftingUi == null || craftingUi.tabParent == null || craftingUi.tabs == null)
                return null;
            int selected = 0;
            FieldInfo field = AccessTools.Field(typeof(CraftingUI), "tabSelected");
            if (field != null)
                selected = (int)field.GetValue(craftingUi);
            if (selected < 0 || selected >= craftingUi.tabParent.childCount)
                return null;
            TextMeshProUGUI label = craftingUi.tabParent.GetChild(selected).GetComponentInChildren<TextMeshProUGUI>(true);
            return label != null ? label.text : null;
        }

        /// <summary>
        /// Same label lookup for a given tab index, used to match tabs against the managed-tab
        /// policy by their shown text.
        /// </summary>
        private static string GetTabName(CraftingUI craftingUi, int index)
        {
            if (craftingUi == null || craftingUi.tabParent == null || index < 0 || index >= craftingUi.tabParent.childCount)
                return null;
            TextMeshProUGUI label = craftingUi.tabParent.GetChild(index).GetComponentInChildren<TextMeshProUGUI>(true);
            return label != null ? label.text : null;
        }

        /// <summary>
        /// Rebuilds the private cell list as exactly 28 cells in policy slot order. Cells whose
        /// item has a free slot are kept; cells without a slot, later claimants of a taken slot,
        /// and old placeholders are destroyed. Empty slots get inert placeholders, then sibling
        /// order is set to the slot index. Example: with 7 columns filled by row, slot 3 appears in
        /// row 0, column 3, and slot 9 in row 1, column 2.
        /// </summary>
        private static void EnsureFixedCraftingGrid(CraftingUI craftingUi)
        {
            if (craftingUi == null || craftingUi.cellsParent == null || craftingUi.cellPrefab == null)
                return;
            int capacity = 28;
            if (capacity <= 0)
                return;

            List<InventoryCell> ownedCells = CellsField != null ? CellsField.GetValue(craftingUi) as List<InventoryCell> : null;
            if (ownedCells == null)
                return;

            string stationName = GetActiveStationName();
            string tabName = GetSelectedTabName(craftingUi);
            // Only managed tabs are reshaped; other tabs keep the cells the original built.
            if (!MoreCraftingLayoutPolicy.IsManagedTab(tabName))
                return;
            InventoryCell[] slotCells = new InventoryCell[capacity];

            // Walking backwards means that when two cells map to the same slot, the one later in
            // the list keeps it.
            for (int i = ownedCells.Count - 1; i >= 0; i--)
            {
                InventoryCell cell = ownedCells[i];
                if (cell == null)
                    continue;
                // A negative slot means the item has no position at this station and tab, so its
                // cell is destroyed.
                int targetSlot = cell.currentItem != null
                    ? MoreCraftingLayoutPolicy.GetSlot(stationName, tabName, cell.currentItem.name)
                    : -1;
                bool isPlaceholder = cell.GetComponent<MuckExpansionPlaceholderCraftCell>() != null;
                if (targetSlot >= 0 && slotCells[targetSlot] == null && !isPlaceholder)
                {
                    slotCells[targetSlot] = cell;
                    continue;
                }

                // Deactivated first because Destroy only takes effect at the end of the frame.
                cell.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(cell.gameObject);
            }

            // The same list object is cleared and refilled, so CraftingUI keeps its reference.
            ownedCells.Clear();

            for (int slot = 0; slot < capacity; slot++)
            {
                InventoryCell cell = slotCells[slot];
                if (cell == null)
                {
                    // Placeholders are built from the normal prefab under cellsParent, then
                    // emptied, set to the crafting type and have the InventoryCell component
                    // disabled. Their overlay is made transparent, every graphic stops taking
                    // raycasts and any unlocked alert is removed, leaving only a visual filler. If
                    // the prefab has no InventoryCell, the loop stops and the remaining slots stay
                    // empty.
                    GameObject cellObject = UnityEngine.Object.Instantiate(craftingUi.cellPrefab, craftingUi.cellsParent);
                    cell = cellObject.GetComponent<InventoryCell>();
                    if (cell == null)
                        break;

                    cell.gameObject.AddComponent<MuckExpansionPlaceholderCraftCell>();
                    cell.gameObject.name = "Muck Expansion Placeholder Craft Cell";
                    cell.currentItem = null;
                    cell.spawnItem = null;
                    cell.cellType = InventoryCell.CellType.Crafting;
                    cell.enabled = false;
                    cell.UpdateCell();
                    cell.SetOverlayAlpha(0f);
                    foreach (Graphic graphic in cell.GetComponentsInChildren<Graphic>(true))
                        graphic.raycastTarget = false;
                    UnlockedAlert alert = cell.GetComponentInChildren<UnlockedAlert>(true);
                    if (alert != null && alert.gameObject != null)
                        UnityEngine.Object.Destroy(alert.gameObject);

                    slotCells[slot] = cell;
                }
            }

            // Sibling order equals slot index, so the grid layout places each cell at its slot;
            // empty slots are skipped, so the list may hold fewer than 28 cells.
            for (int i = 0; i < capacity; i++)
            {
                if (slotCells[i] == null)
                    continue;
                slotCells[i].transform.SetSiblingIndex(i);
                ownedCells.Add(slotCells[i]);
            }
        }
        /// <summary>
        /// Turns off raycasts on every label and on every image that is neither on a Selectable nor
        /// inside an InventoryCell, so buttons and cells still receive clicks while decoration does
        /// not block them.
        /// </summary>
        private static void DisableDecorativeCraftingRaycasts(CraftingUI craftingUi)
        {
            if (craftingUi == null)
                return;
            TextMeshProUGUI[] labels = craftingUi.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int i = 0; i < labels.Length; i++)
                if (labels[i] != null) labels[i].raycastTarget = false;
            Image[] images = craftingUi.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
                if (images[i] != null && images[i].GetComponent<Selectable>() == null && images[i].GetComponentInParent<InventoryCell>() == null)
                    images[i].raycastTarget = false;
        }
    }
}
