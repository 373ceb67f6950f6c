/*
 * Swaps the trader window's own contents for a self-built scrollable panel while the current
 * trader passes OtherMuckTraderRuntime.IsOtherMuckTrader, restyles its trade rows, and puts
 * everything back afterwards. SetCurrentTrader records the trader. EnsureOwnedPanel then saves the
 * root's size, position and scale, the inventory position, the root's layout drivers and its
 * children's active flags into static fields, hides or disables them, builds the panel, points
 * listParent at the new content and places the window beside the inventory. RefreshTradeIcons lays
 * out each row and RefreshTradeState sets its button and fade from inventory contents.
 * RestoreOwnedPanel, reached through ClearCurrentTrader or a rebuild for another TraderUI, writes
 * the saved state back and destroys the panel, so only one panel exists at a time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TheOtherMuck
{
    internal static class OtherMuckTraderUiRuntime
    {
        private const string PanelName = "MuckExpansionPack_OtherMuckTraderPanel";
        /// <summary>
        /// Holds a trader only while it passes the IsOtherMuckTrader check; every public entry
        /// point goes through IsCurrentOtherMuckTrader, which reads this field.
        /// </summary>
        private static TraderInteract currentTrader;
        /// <summary>
        /// The TraderUI the current panel was built for; EnsureOwnedPanel compares against it to
        /// skip rebuilding, and RestoreOwnedPanel uses it to hand back listParent.
        /// </summary>
        private static TraderUI currentUi;
        /// <summary>
        /// The listParent in use before it was redirected to ownedContent.
        /// </summary>
        private static Transform originalListParent;
        private static RectTransform rootRect;
        /// <summary>
        /// These three root values are written back by RestoreOwnedPanel, and
        /// PositionBesideInventory resets to them before each placement.
        /// </summary>
        private static Vector2 originalRootSize;
        private static Vector2 originalRootPosition;
        private static Vector3 originalRootScale;
        private static RectTransform inventoryRoot;
        /// <summary>
        /// Saved because PositionBesideInventory shifts the inventory sideways.
        /// </summary>
        private static Vector2 originalInventoryPosition;
        /// <summary>
        /// Objects created by BuildOwnedPanel; all three are nulled together on restore.
        /// </summary>
        private static GameObject ownedPanel;
        private static RectTransform ownedContent;
        private static ScrollRect scrollRect;
        /// <summary>
        /// Saved active flags of the root's direct children, filled by
        /// CaptureAndHideVanillaChildren and emptied after restoring.
        /// </summary>
        private static readonly List<ChildActiveState> originalChildren = new List<ChildActiveState>();
        /// <summary>
        /// Saved enabled flags of the root's own LayoutGroup and ContentSizeFitter components,
        /// emptied after restoring.
        /// </summary>
        private static readonly List<BehaviourEnabledState> rootLayoutStates = new List<BehaviourEnabledState>();

        /// <summary>
        /// Called with true for the lighter sprite used on rows and buttons and false for the main
        /// panel; when this is null or returns null, images keep their plain colors.
        /// </summary>
        public static Func<bool, Sprite> PanelSpriteProvider { get; set; }
        /// <summary>
        /// Receives the offer's item name; when unset, no offer counts as unlocked.
        /// </summary>
        public static Func<string, bool> IsOfferUnlocked { get; set; }

        /// <summary>
        /// Re-evaluated on every call, so a trader that stops passing the runtime check turns every
        /// public method here into a no-op.
        /// </summary>
        public static bool IsCurrentOtherMuckTrader => currentTrader != null && OtherMuckTraderRuntime.IsOtherMuckTrader(currentTrader);

        /// <summary>
        /// A null or non-matching trader clears the current one, which also tears down any built
        /// panel.
        /// </summary>
        public static void SetCurrentTrader(TraderInteract trader)
        {
            if (trader != null && OtherMuckTraderRuntime.IsOtherMuckTrader(trader))
            {
                currentTrader = trader;
                return;
            }

            ClearCurrentTrader();
        }

        public static void ClearCurrentTrader()
        {
            // Restores before nulling currentUi, because RestoreOwnedPanel needs currentUi to hand
            // the original listParent back.
            RestoreOwnedPanel();
            currentTrader = null;
            currentUi = null;
        }

        public static void EnsureScrollable(TraderUI ui)
        {
            EnsureOwnedPanel(ui);
        }

        /// <summary>
        /// Builds the panel once per TraderUI and does nothing if the trader does not qualify or
        /// the UI has no root.
        /// </summary>
        public static void EnsureOwnedPanel(TraderUI ui)
        {
            if (!IsCurrentOtherMuckTrader || ui == null || ui.root == null)
            {
                return;
            }

            // A repeat call for the same UI with a live panel is a no-op, so callers can invoke
            // this freely.
            if (currentUi == ui && ownedPanel != null)
            {
                return;
            }

            // Undoes any earlier build first, so the snapshots below capture untouched values
            // rather than already modified ones.
            RestoreOwnedPanel();

            currentUi = ui;
            originalListParent = ui.listParent;
            rootRect = ui.root.GetComponent<RectTransform>();
            // With no RectTransform, currentUi is set but ownedPanel stays null, so the next call
            // passes the guard above and tries again.
            if (rootRect == null)
            {
                return;
            }

            originalRootSize = rootRect.sizeDelta;
            originalRootPosition = rootRect.anchoredPosition;
            originalRootScale = rootRect.localScale;
            inventoryRoot = InventoryUI.Instance != null ? InventoryUI.Instance.GetComponent<RectTransform>() : null;
            if (inventoryRoot != null)
            {
                originalInventoryPosition = inventoryRoot.anchoredPosition;
            }

            // Root layout drivers are turned off first so a LayoutGroup or ContentSizeFitter on
            // the root cannot override the fixed 620 by 720 size set next.
            DisableRootLayoutDrivers(ui.root);
            rootRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 620f);
            rootRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 720f);
            // Hiding runs before BuildOwnedPanel, so the new panel is not among the captured and
            // hidden children.
            CaptureAndHideVanillaChildren(ui.root.transform);
            BuildOwnedPanel(ui);
            // listParent is redirected before OpenBuy, so anything OpenBuy puts under listParent
            // lands in the scrolling content.
            ui.listParent = ownedContent;
            ui.OpenBuy();
            // Forces layout now so PositionBesideInventory reads the new size through world
            // corners instead of last frame's values.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(rootRect);
            PositionBesideInventory();

            Debug.Log("[TheOtherMuck] Built owned Trader panel " + 620f + "x" + 720f + " with viewport height " + OtherMuckTraderUiPolicy.GetOwnedViewportHeight() + ".");
        }

        /// <summary>
        /// Includes inactive rows, unlike RefreshAllTradeStates, so hidden rows are laid out before
        /// they appear.
        /// </summary>
        public static void RefreshTradeIcons(TraderUI ui)
        {
            if (!IsCurrentOtherMuckTrader || ui == null || ui.listParent == null)
            {
                return;
            }

            int count = 0;
            foreach (TradeUi row in ui.listParent.GetComponentsInChildren<TradeUi>(true))
            {
                if (row == null)
                {
                    continue;
                }

                // Reads the row's non-public trade field by name through Harmony's Traverse; a
                // null result still gets the layout, and ApplyTradeIcon then skips the icon.
                WoodmanTrades.Trade trade = Traverse.Create(row).Field("trade").GetValue<WoodmanTrades.Trade>();
                NormalizeTradeRow(row, trade);
                count++;
            }

            Debug.Log("[TheOtherMuck] Normalized " + count + " owned Trader rows.");
        }

        /// <summary>
        /// Shows the resolved item sprite in the row's icon; without a displayable sprite the icon
        /// turns transparent but stays active, so its slot in the row remains.
        /// </summary>
        public static void ApplyTradeIcon(TradeUi tradeUi, WoodmanTrades.Trade trade)
        {
            if (!IsCurrentOtherMuckTrader || tradeUi == null || trade == null || trade.item == null || tradeUi.itemIcon == null)
            {
                return;
            }

            // Items whose own sprite fails the policy check are looked up again by name through
            // ItemManager.
            InventoryItem iconItem = ResolveIconItem(trade.item);
            if (iconItem != null && OtherMuckTraderUiPolicy.ShouldDisplayItemIcon(iconItem.sprite))
            {
                tradeUi.itemIcon.gameObject.SetActive(true);
                tradeUi.itemIcon.enabled = true;
                tradeUi.itemIcon.texture = iconItem.sprite.texture;
                tradeUi.itemIcon.color = Color.white;
                return;
            }

            tradeUi.itemIcon.texture = null;
            tradeUi.itemIcon.color = Color.clear;
            Debug.LogWarning("[TheOtherMuck] Trader offer has no item icon: " + trade.item.name + ".");
        }

        /// <summary>
        /// Decides whether a row's action looks available: buy offers compare money with price,
        /// sell offers compare the total held amount with the required amount, and unlocked offers
        /// skip both checks.
        /// </summary>
        public static void RefreshTradeState(TradeUi tradeUi)
        {
            if (!IsCurrentOtherMuckTrader || tradeUi == null)
            {
                return;
            }

            Traverse traverse = Traverse.Create(tradeUi);
            // Both values come from non-public TradeUi fields read by name.
            bool buy = traverse.Field("buy").GetValue<bool>();
            WoodmanTrades.Trade trade = traverse.Field("trade").GetValue<WoodmanTrades.Trade>();
            bool unlocked = trade != null && trade.item != null && IsOfferUnlocked != null && IsOfferUnlocked(trade.item.name);
            bool hasRequiredItems = false;
            // For an unlocked offer hasRequiredItems stays false and the button text becomes
            // Unlocked below.
            if (trade != null && trade.item != null && InventoryUI.Instance != null && !unlocked)
            {
                if (buy)
                {
                    hasRequiredItems = InventoryUI.Instance.GetMoney() >= trade.price;
                }
                else
                {
                    // Sums across all matching cells, so stacks of 3 and 5 against a required 6
                    // give 8 and pass; a long total keeps many large stacks from wrapping.
                    long matchingAmount = 0L;
                    foreach (InventoryCell cell in InventoryUI.Instance.cells)
                    {
                        if (cell != null && cell.currentItem != null && cell.currentItem.Compare(trade.item))
                        {
                            matchingAmount += cell.currentItem.amount;
                        }
                    }

                    hasRequiredItems = matchingAmount >= trade.amount;
                }
            }

            bool enabled = OtherMuckTraderUiPolicy.ShouldEnableTradeAction(buy, hasRequiredItems);
            Button button = tradeUi.button != null ? tradeUi.button.GetComponent<Button>() : null;
            if (button != null)
            {
                // Color tint with a target graphic, falling back to the button's own Image, lets
                // the grey disabledColor show when interactable is false.
                button.transition = Selectable.Transition.ColorTint;
                if (button.targetGraphic == null)
                {
                    button.targetGraphic = button.GetComponent<Image>();
                }

                button.interactable = enabled;
                ColorBlock colors = button.colors;
                colors.disabledColor = new Color(0.48f, 0.48f, 0.48f, 1f);
                button.colors = colors;
            }

            // The CanvasGroup is added on demand and only fades the row; its interactable stays
            // true so blocking input is left to the button itself.
            CanvasGroup rowGroup = tradeUi.GetComponent<CanvasGroup>();
            if (rowGroup == null)
            {
                rowGroup = tradeUi.gameObject.AddComponent<CanvasGroup>();
            }

            rowGroup.alpha = OtherMuckTraderUiPolicy.GetTradeRowAlpha(buy, hasRequiredItems);
            rowGroup.interactable = true;

            if (unlocked && tradeUi.buyText != null)
            {
                tradeUi.buyText.text = "Unlocked";
            }

            // The overlay is hidden on every refresh, whatever the row's state.
            if (tradeUi.overlay != null)
            {
                tradeUi.overlay.SetActive(false);
            }
        }

        public static void RefreshAllTradeStates()
        {
            if (!IsCurrentOtherMuckTrader || currentUi == null || currentUi.listParent == null)
            {
                return;
            }

            // Only active rows are refreshed here.
            foreach (TradeUi row in currentUi.listParent.GetComponentsInChildren<TradeUi>(false))
            {
                RefreshTradeState(row);
            }
        }

        public static void ScrollToTop()
        {
            if (scrollRect != null)
            {
                // For a vertical ScrollRect, 1 is the top of the content.
                scrollRect.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Builds panel, header, viewport and content under rootRect and stores the viewport's
        /// ScrollRect and the content in the static fields.
        /// </summary>
        private static void BuildOwnedPanel(TraderUI ui)
        {
            ownedPanel = CreateRectObject(PanelName, rootRect);
            RectTransform panelRect = ownedPanel.GetComponent<RectTransform>();
            // The panel covers the whole 620 by 720 root, so the vanilla children hidden earlier
            // leave no gaps.
            Stretch(panelRect);

            Image background = ownedPanel.AddComponent<Image>();
            background.color = new Color(0.22f, 0.12f, 0.09f, 0.98f);
            // If a sprite is provided, ApplyPanelTexture replaces this brown with a near-opaque
            // white so the sprite's own colors show.
            ApplyPanelTexture(background, false);
            // Attached to the panel object, so it is destroyed together with the panel on restore.
            ownedPanel.AddComponent<OtherMuckTraderPanelUpdater>();

            BuildHeader(ui, panelRect);

            GameObject viewport = CreateRectObject("Viewport", panelRect);
            RectTransform viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = new Vector2(12f, 12f);
            // The top inset of 108 leaves the 96-unit header plus a 12-unit gap matching the other
            // sides.
            viewportRect.offsetMax = new Vector2(-12f, -108f);
            // RectMask2D clips rows to the viewport; the raycast-target Image gives drag and wheel
            // input a hit surface in the gaps between rows.
            viewport.AddComponent<RectMask2D>();
            Image viewportImage = viewport.AddComponent<Image>();
            viewportImage.color = new Color(0.08f, 0.04f, 0.03f, 0.48f);
            viewportImage.raycastTarget = true;

            scrollRect = viewport.AddComponent<ScrollRect>();
            scrollRect.viewport = viewportRect;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Clamped movement stops the content from being dragged past either end.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 36f;

            GameObject content = CreateRectObject("Content", viewportRect);
            ownedContent = content.GetComponent<RectTransform>();
            // Top-anchored with a top pivot, the content grows downward as rows are added; a zero
            // sizeDelta keeps its width equal to the viewport's.
            ownedContent.anchorMin = new Vector2(0f, 1f);
            ownedContent.anchorMax = new Vector2(1f, 1f);
            ownedContent.pivot = new Vector2(0.5f, 1f);
            ownedContent.anchoredPosition = Vector2.zero;
            ownedContent.sizeDelta = Vector2.zero;

            // Rows are stretched to full width and take their preferred height, which
            // NormalizeTradeRow fixes at 76.
            VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(6, 6, 6, 6);
            layout.spacing = 4f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            // Height follows the layout's preferred size: five rows give 6 + 5×76 + 4×4 + 6 = 408
            // units.
            ContentSizeFitter fitter = content.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scrollRect.content = ownedContent;
        }

        /// <summary>
        /// Header is the top 96 units; the title fills the left 46% of its upper half and the three
        /// buttons share the lower half.
        /// </summary>
        private static void BuildHeader(TraderUI ui, RectTransform panelRect)
        {
            GameObject header = CreateRectObject("Header", panelRect);
            RectTransform headerRect = header.GetComponent<RectTransform>();
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = new Vector2(1f, 1f);
            headerRect.pivot = new Vector2(0.5f, 1f);
            headerRect.anchoredPosition = Vector2.zero;
            headerRect.sizeDelta = new Vector2(0f, 96f);

            // The font is borrowed from the vanilla title; with no title the text gets a null
            // font.
            TMPro.TextMeshProUGUI title = CreateText("Title", headerRect, "Trader", ui.title != null ? ui.title.font : null, 36f, TMPro.TextAlignmentOptions.Left);
            RectTransform titleRect = title.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 0.5f);
            titleRect.anchorMax = new Vector2(0.46f, 1f);
            titleRect.offsetMin = new Vector2(18f, 0f);
            titleRect.offsetMax = new Vector2(0f, -4f);

            GameObject buttonRow = CreateRectObject("Buttons", headerRect);
            RectTransform buttonRect = buttonRow.GetComponent<RectTransform>();
            buttonRect.anchorMin = new Vector2(0f, 0f);
            buttonRect.anchorMax = new Vector2(1f, 0.5f);
            buttonRect.offsetMin = new Vector2(14f, 6f);
            buttonRect.offsetMax = new Vector2(-14f, -2f);

            // Anchor spans 0–0.31, 0.345–0.655 and 0.69–1 give three buttons each 0.31 wide with
            // gaps of 0.035.
            CreateHeaderButton("Buy", buttonRect, 0f, 0.31f, new UnityAction(ui.OpenBuy), ui.title);
            CreateHeaderButton("Sell", buttonRect, 0.345f, 0.655f, new UnityAction(ui.OpenSell), ui.title);
            CreateHeaderButton("Back", buttonRect, 0.69f, 1f, new UnityAction(ui.Hide), ui.title);
        }

        /// <summary>
        /// Places a button by horizontal anchor fractions across the full height of the row, so it
        /// scales with the header width.
        /// </summary>
        private static void CreateHeaderButton(string label, RectTransform parent, float minX, float maxX, UnityAction action, TMPro.TextMeshProUGUI fontSource)
        {
            GameObject buttonObject = CreateRectObject(label + " Button", parent);
            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(minX, 0f);
            rect.anchorMax = new Vector2(maxX, 1f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image image = buttonObject.AddComponent<Image>();
            image.color = new Color(0.34f, 0.2f, 0.13f, 1f);
            ApplyPanelTexture(image, true);
            Button button = buttonObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(action);

            Stretch(CreateText("Label", rect, label, fontSource != null ? fontSource.font : null, 24f, TMPro.TextAlignmentOptions.Center).rectTransform);
        }

        /// <summary>
        /// Turns a vanilla trade row into a fixed 76-unit row with hand-placed children, then
        /// applies its icon and state.
        /// </summary>
        private static void NormalizeTradeRow(TradeUi tradeUi, WoodmanTrades.Trade trade)
        {
            if (tradeUi == null)
            {
                return;
            }
            RectTransform rowRect = tradeUi.GetComponent<RectTransform>();
            if (rowRect == null)
            {
                return;
            }

            // The row's own layout groups are switched off so they do not move the children placed
            // by SetRect below.
            foreach (LayoutGroup group in tradeUi.GetComponents<LayoutGroup>())
            {
                group.enabled = false;
            }

            LayoutElement layout = tradeUi.GetComponent<LayoutElement>();
            if (layout == null)
            {
                layout = tradeUi.gameObject.AddComponent<LayoutElement>();
            }
            layout.minHeight = 76f;
            layout.preferredHeight = 76f;
            layout.flexibleHeight = 0f;

            // Finds the currency image: the first RawImage beside the price that is not the row,
            // the item icon or inside the button, and has a texture. It is searched before the
            // reparenting below, while price still sits under its original parent.
            RawImage originalCurrency = null;
            if (tradeUi.price != null && tradeUi.price.transform.parent != null)
            {
                foreach (RawImage image in tradeUi.price.transform.parent.GetComponentsInChildren<RawImage>(true))
                {
                    if (image.transform != rowRect.transform && image != tradeUi.itemIcon && image.texture != null && (tradeUi.button == null || !image.transform.IsChildOf(tradeUi.button.transform)))
                    {
                        originalCurrency = image;
                        break;
                    }
                }
            }

            // Coordinates are row-local from the bottom-left; the row is 584 wide (620 panel minus
            // 2×12 viewport inset minus 2×6 padding), and the button's right edge at 574 stays
            // inside it.
            SetRowParent(tradeUi.itemIcon != null ? tradeUi.itemIcon.rectTransform : null, rowRect);
            SetRowParent(tradeUi.name != null ? tradeUi.name.rectTransform : null, rowRect);
            SetRowParent(tradeUi.price != null ? tradeUi.price.rectTransform : null, rowRect);
            SetRect(tradeUi.itemIcon != null ? tradeUi.itemIcon.rectTransform : null, 12f, 68f, 10f, 66f);
            SetRect(tradeUi.name != null ? tradeUi.name.rectTransform : null, 80f, 334f, 8f, 68f);
            SetRect(tradeUi.price != null ? tradeUi.price.rectTransform : null, 350f, 424f, 8f, 68f);
            if (originalCurrency != null)
            {
                SetRowParent(originalCurrency.rectTransform, rowRect);
                SetRect(originalCurrency.rectTransform, 430f, 458f, 24f, 52f);
                originalCurrency.raycastTarget = false;
            }

            Image background = tradeUi.GetComponent<Image>();
            RawImage rawBackground = tradeUi.GetComponent<RawImage>();
            // An existing Image is preferred, then a RawImage; a new Image is added only when the
            // policy asks for one.
            if (OtherMuckTraderUiPolicy.ShouldCreateRowBackground(background != null, rawBackground != null))
            {
                background = tradeUi.gameObject.AddComponent<Image>();
            }

            if (background != null)
            {
                background.color = new Color(0.34f, 0.2f, 0.13f, 0.98f);
                background.raycastTarget = true;
                ApplyPanelTexture(background, true);
            }
            else if (rawBackground != null)
            {
                rawBackground.color = new Color(0.34f, 0.2f, 0.13f, 0.98f);
                rawBackground.raycastTarget = true;
                // A RawImage shows a whole texture, so uvRect crops it to the sprite's area: a
                // 64×32 sprite at (128, 0) in a 256×256 atlas gives (0.5, 0, 0.25, 0.125).
                Sprite panel = PanelSpriteProvider != null ? PanelSpriteProvider(true) : null;
                if (panel != null)
                {
                    rawBackground.texture = panel.texture;
                    Rect textureRect = panel.textureRect;
                    rawBackground.uvRect = new Rect(
                        textureRect.x / panel.texture.width,
                        textureRect.y / panel.texture.height,
                        textureRect.width / panel.texture.width,
                        textureRect.height / panel.texture.height);
                    rawBackground.color = new Color(1f, 1f, 1f, 0.98f);
                }
            }

            if (tradeUi.name != null)
            {
                // Names shrink from 24 down to 15 before cutting off with an ellipsis, and never
                // wrap.
                tradeUi.name.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
                tradeUi.name.enableAutoSizing = true;
                tradeUi.name.fontSizeMin = 15f;
                tradeUi.name.fontSizeMax = 24f;
                tradeUi.name.enableWordWrapping = false;
                tradeUi.name.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            }
            if (tradeUi.price != null)
            {
                tradeUi.price.alignment = TMPro.TextAlignmentOptions.Center;
                tradeUi.price.fontSize = 24f;
                tradeUi.price.enableAutoSizing = true;
                tradeUi.price.fontSizeMin = 14f;
                tradeUi.price.fontSizeMax = 24f;
                tradeUi.price.enableWordWrapping = false;
                tradeUi.price.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                tradeUi.price.raycastTarget = false;
            }

            RectTransform buttonRect = tradeUi.button != null ? tradeUi.button.GetComponent<RectTransform>() : null;
            SetRowParent(buttonRect, rowRect);
            SetRect(buttonRect, 466f, 574f, 14f, 62f);
            // The label is moved inside the button and stretched, so it follows the button's new
            // rectangle.
            if (tradeUi.buyText != null)
            {
                SetRowParent(tradeUi.buyText.rectTransform, buttonRect);
                tradeUi.buyText.alignment = TMPro.TextAlignmentOptions.Center;
                tradeUi.buyText.fontSize = 22f;
                Stretch(tradeUi.buyText.rectTransform);
            }

            RectTransform overlay = tradeUi.overlay != null ? tradeUi.overlay.GetComponent<RectTransform>() : null;
            if (overlay != null)
            {
                Stretch(overlay);
                // As first sibling the overlay draws beneath the row's other children.
                overlay.SetAsFirstSibling();
            }

            // Icon and state come last, after every child is in its final place.
            ApplyTradeIcon(tradeUi, trade);
            RefreshTradeState(tradeUi);
        }

        /// <summary>
        /// Returns the item itself when its sprite displays, otherwise the item ItemManager finds
        /// by the same name; ApplyTradeIcon treats a null result as no icon.
        /// </summary>
        private static InventoryItem ResolveIconItem(InventoryItem item)
        {
            if (item == null || OtherMuckTraderUiPolicy.ShouldDisplayItemIcon(item.sprite))
            {
                return item;
            }

            return ItemManager.Instance != null ? ItemManager.Instance.GetItemByName(item.name) : item;
        }

        /// <summary>
        /// Only direct children are recorded and hidden; each keeps its own activeSelf for
        /// RestoreOwnedPanel.
        /// </summary>
        private static void CaptureAndHideVanillaChildren(Transform root)
        {
            originalChildren.Clear();
            for (int i = 0; i < root.childCount; i++)
            {
                GameObject child = root.GetChild(i).gameObject;
                originalChildren.Add(new ChildActiveState(child, child.activeSelf));
                child.SetActive(false);
            }
        }

        /// <summary>
        /// Reverses EnsureOwnedPanel; with nothing built, the lists are empty and every step is
        /// guarded, so calling it is harmless.
        /// </summary>
        private static void RestoreOwnedPanel()
        {
            if (currentUi != null && originalListParent != null)
            {
                currentUi.listParent = originalListParent;
            }

            foreach (ChildActiveState state in originalChildren)
            {
                state.Restore();
            }
            originalChildren.Clear();

            foreach (BehaviourEnabledState state in rootLayoutStates)
            {
                state.Restore();
            }
            rootLayoutStates.Clear();

            if (rootRect != null)
            {
                rootRect.sizeDelta = originalRootSize;
                rootRect.anchoredPosition = originalRootPosition;
                rootRect.localScale = originalRootScale;
            }

            if (inventoryRoot != null)
            {
                inventoryRoot.anchoredPosition = originalInventoryPosition;
            }
            inventoryRoot = null;

            if (ownedPanel != null)
            {
                // Object.Destroy takes effect at the end of the frame, but all references are
                // dropped right away.
                UnityEngine.Object.Destroy(ownedPanel);
            }
            ownedPanel = null;
            ownedContent = null;
            scrollRect = null;
            originalListParent = null;
            rootRect = null;
        }

        /// <summary>
        /// worldPositionStays is false so the child keeps its local values; a child already under
        /// the parent is left alone.
        /// </summary>
        private static void SetRowParent(RectTransform child, RectTransform parent)
        {
            if (child != null && parent != null && child.parent != parent)
            {
                child.SetParent(parent, false);
            }
        }

        /// <summary>
        /// Sliced drawing keeps the sprite's borders unstretched as the image resizes; the white
        /// tint overrides any color set earlier.
        /// </summary>
        private static void ApplyPanelTexture(Image image, bool light)
        {
            Sprite sprite = PanelSpriteProvider != null ? PanelSpriteProvider(light) : null;
            if (image == null || sprite == null)
            {
                return;
            }

            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            image.color = new Color(1f, 1f, 1f, 0.98f);
        }

        /// <summary>
        /// Shifts the inventory sideways and scales and moves the trader root so both fit side by
        /// side inside the root canvas, working in canvas-local space.
        /// </summary>
        public static void PositionBesideInventory()
        {
            if (rootRect == null || inventoryRoot == null || InventoryUI.Instance == null)
            {
                return;
            }

            Canvas canvas = rootRect.GetComponentInParent<Canvas>();
            RectTransform space = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (space == null)
            {
                return;
            }

            // Starting from the saved values makes repeated calls give the same result instead of
            // adding shifts together.
            rootRect.anchoredPosition = originalRootPosition;
            rootRect.localScale = originalRootScale;
            inventoryRoot.anchoredPosition = originalInventoryPosition;

            Bounds inventoryBounds = new Bounds();
            bool hasInventoryBounds = false;
            Transform[] inventoryVisuals = new[]
            {
                InventoryUI.Instance.inventoryParent,
                InventoryUI.Instance.armorTransform,
                InventoryUI.Instance.leftTransform,
                InventoryUI.Instance.hotkeysTransform
            };
            foreach (Transform visual in inventoryVisuals)
            {
                RectTransform visualRect = visual as RectTransform;
                if (visualRect == null || !visualRect.gameObject.activeInHierarchy)
                {
                    continue;
                }

                AddRectBounds(visualRect, space, ref inventoryBounds, ref hasInventoryBounds);
                // The nearest Image above each visual is counted as its backing panel unless it
                // spans 90% or more of the canvas in either axis.
                Image panel = visualRect.GetComponentInParent<Image>();
                RectTransform panelRect = panel != null ? panel.rectTransform : null;
                if (panelRect != null && panelRect.rect.width < space.rect.width * 0.9f && panelRect.rect.height < space.rect.height * 0.9f)
                {
                    AddRectBounds(panelRect, space, ref inventoryBounds, ref hasInventoryBounds);
                }
            }

            if (!hasInventoryBounds)
            {
                return;
            }
            // Bounds.Expand grows the size, so 32 adds a 16-unit margin on each side.
            inventoryBounds.Expand(new Vector3(32f, 32f, 0f));

            Bounds ownBounds = new Bounds();
            bool ownFound = false;
            AddRectBounds(rootRect, space, ref ownBounds, ref ownFound);
            float shift = OtherMuckTraderUiPolicy.GetInventoryShift(inventoryBounds.min.x, inventoryBounds.max.x, ownBounds.size.x, space.rect.xMin, space.rect.xMax);
            // The shift is in canvas-local units, so TransformVector turns it into the world
            // offset added to position.
            inventoryRoot.position += space.TransformVector(new Vector3(shift, 0f, 0f));

            // The panel's left edge sits 24 units right of the shifted inventory, and its scale is
            // fitted to the width left before a 16-unit right margin and the height minus 32.
            float left = inventoryBounds.max.x + shift + 24f;
            float scale = OtherMuckTraderUiPolicy.GetPanelScale(space.rect.xMax - 16f - left, space.rect.height - 32f);
            rootRect.localScale = originalRootScale * scale;
            // Bounds are measured again because scaling changes the root's extent.
            ownFound = false;
            AddRectBounds(rootRect, space, ref ownBounds, ref ownFound);
            // Keeps the panel's bottom at least 16 units above the canvas bottom and its top 16
            // below the canvas top.
            float bottom = Mathf.Clamp(ownBounds.min.y, space.rect.yMin + 16f, space.rect.yMax - 16f - ownBounds.size.y);
            // Moves the root so its lower-left bound lands at (left, bottom).
            rootRect.position += space.TransformVector(new Vector3(left - ownBounds.min.x, bottom - ownBounds.min.y, 0f));
        }

        /// <summary>
        /// Merges the rect's four world corners, in space-local coordinates, into bounds; the first
        /// point seeds a zero-size box, and found carries over between calls so several rects
        /// combine.
        /// </summary>
        private static void AddRectBounds(RectTransform rect, RectTransform space, ref Bounds bounds, ref bool found)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            foreach (Vector3 corner in corners)
            {
                Vector3 local = space.InverseTransformPoint(corner);
                if (!found)
                {
                    bounds = new Bounds(local, Vector3.zero);
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(local);
                }
            }
        }

        private static GameObject CreateRectObject(string name, Transform parent)
        {
            // Creating with RectTransform and parenting with worldPositionStays false leaves the
            // object at its parent's origin with default local values.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Only components on the root object itself are recorded and disabled.
        /// </summary>
        private static void DisableRootLayoutDrivers(GameObject root)
        {
            rootLayoutStates.Clear();
            foreach (LayoutGroup group in root.GetComponents<LayoutGroup>())
            {
                rootLayoutStates.Add(new BehaviourEnabledState(group, group.enabled));
                group.enabled = false;
            }

            foreach (ContentSizeFitter fitter in root.GetComponents<ContentSizeFitter>())
            {
                rootLayoutStates.Add(new BehaviourEnabledState(fitter, fitter.enabled));
                fitter.enabled = false;
            }
        }

        private static TMPro.TextMeshProUGUI CreateText(string name, Transform parent, string value, TMPro.TMP_FontAsset font, float size, TMPro.TextAlignmentOptions alignment)
        {
            GameObject go = CreateRectObject(name, parent);
            TMPro.TextMeshProUGUI text = go.AddComponent<TMPro.TextMeshProUGUI>();
            text.text = value;
            text.font = font;
            text.fontSize = size;
            text.color = Color.white;
            text.alignment = alignment;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// With anchors and pivot at the bottom-left, values are offsets from the parent's corner:
        /// the icon at 12–68 by 10–66 becomes position (12, 10) and size (56, 56).
        /// </summary>
        private static void SetRect(RectTransform rect, float left, float right, float bottom, float top)
        {
            if (rect == null)
            {
                return;
            }

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(left, bottom);
            rect.sizeDelta = new Vector2(right - left, top - bottom);
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// Fills the parent exactly at unit scale.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// Remembers one child's activeSelf; Restore skips a child that has since been destroyed.
        /// </summary>
        private sealed class ChildActiveState
        {
            private readonly GameObject child;
            private readonly bool active;

            public ChildActiveState(GameObject child, bool active)
            {
                this.child = child;
                this.active = active;
            }

            public void Restore()
            {
                if (child != null)
                {
                    child.SetActive(active);
                }
            }
        }

        /// <summary>
        /// Remembers one component's enabled flag; Restore skips a destroyed component.
        /// </summary>
        private sealed class BehaviourEnabledState
        {
            private readonly Behaviour behaviour;
            private readonly bool enabled;

            public BehaviourEnabledState(Behaviour behaviour, bool enabled)
            {
                this.behaviour = behaviour;
                this.enabled = enabled;
            }

            public void Restore()
            {
                if (behaviour != null)
                {
                    behaviour.enabled = enabled;
                }
            }
        }
    }
}
