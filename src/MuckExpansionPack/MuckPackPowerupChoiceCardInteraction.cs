/*
 * Tracks hover and left-button press on a UI card from pointer events and turns that state into a
 * vertical offset and a black overlay's opacity. Every event, and disabling, updates the two flags
 * and then calls the shared visual step, which asks the reward UI policy for the offset and alpha
 * matching those flags. Initialize must run first, since it records the resting position that
 * offsets are added to.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MuckExpansionPack;

internal sealed class MuckPackPowerupChoiceCardInteraction : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    private RectTransform cardRect;
    private Image overlay;
    private Vector2 restingPosition;
    private bool hovered;
    private bool pressed;

    public void Initialize(RectTransform targetRect, Image overlayImage)
    {
        cardRect = targetRect;
        overlay = overlayImage;
        // The resting position is captured only here, so later moves to the card are not picked
        // up.
        restingPosition = cardRect != null ? cardRect.anchoredPosition : Vector2.zero;
        ApplyVisual();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovered = true;
        ApplyVisual();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovered = false;
        // Leaving the card cancels the pressed look along with the hover.
        pressed = false;
        ApplyVisual();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Only the left button counts; any other button leaves the state unchanged.
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        pressed = true;
        ApplyVisual();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        pressed = false;
        ApplyVisual();
    }

    /// <summary>
    /// Clearing both flags here means a re-enabled card starts in its resting look.
    /// </summary>
    private void OnDisable()
    {
        hovered = false;
        pressed = false;
        ApplyVisual();
    }

    private void ApplyVisual()
    {
        MuckPackPowerupChoiceCardVisual visual = MuckPackPowerupRewardUiPolicy.GetChoiceCardVisual(hovered, pressed);
        if (cardRect != null)
        {
            // The offset is added to the stored resting position rather than the current one, so
            // repeated updates never accumulate.
            cardRect.anchoredPosition = restingPosition + new Vector2(0f, visual.OffsetY);
        }

        if (overlay != null)
        {
            overlay.color = new Color(0f, 0f, 0f, visual.OverlayAlpha);
        }
    }
}
