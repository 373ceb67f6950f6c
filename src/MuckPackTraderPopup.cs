/*
 * Shows a short "Inventory Full" label at the top of the trader window and fades it out. Show
 * reuses a label already present under the trader root or builds one, then brings it to the front
 * and restarts its two-second timer.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MuckExpansionPack
{
    internal sealed class MuckPackTraderPopup : MonoBehaviour
    {
        private const string Message = "Inventory Full";
        private CanvasGroup group;
        private float expires;

        public static void Show()
        {
            if (TraderUI.Instance == null || TraderUI.Instance.root == null) return;
            Transform parent = TraderUI.Instance.root.transform;
            Transform existingTransform = parent.Find("Trader Capacity Feedback");
            MuckPackTraderPopup popup = existingTransform != null
                ? existingTransform.GetComponent<MuckPackTraderPopup>() : null;
            if (popup == null)
            {
                GameObject text = new GameObject("Trader Capacity Feedback", typeof(RectTransform));
                text.transform.SetParent(parent, false);
                // The label is anchored at top centre with a bottom pivot, so it sits 8 units
                // above the trader panel.
                RectTransform rect = (RectTransform)text.transform; rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1f);
                rect.pivot = new Vector2(.5f, 0f); rect.anchoredPosition = new Vector2(0f, 8f);
                rect.sizeDelta = new Vector2(320f, 44f);
                TextMeshProUGUI label = text.AddComponent<TextMeshProUGUI>();
                label.text = Message;
                label.font = TraderUI.Instance.title != null ? TraderUI.Instance.title.font : null;
                label.fontSize = 28f; label.alignment = TextAlignmentOptions.Center;
                label.color = new Color(1f, .75f, .6f); label.raycastTarget = false;
                popup = text.AddComponent<MuckPackTraderPopup>();
                popup.group = text.AddComponent<CanvasGroup>();
                // Neither the label nor its group takes raycasts, so clicks pass through to the
                // trade buttons.
                popup.group.blocksRaycasts = false; popup.group.interactable = false;
            }
            popup.transform.SetAsLastSibling(); popup.group.alpha = 1f;
            popup.expires = Time.unscaledTime + 2f;
        }

        private void Update()
        {
            // Alpha stays at 1 until the last 0.8 seconds; for example, 0.4 seconds left gives
            // 0.5.
            group.alpha = Mathf.Clamp01((expires - Time.unscaledTime) / .8f);
            // On expiry the label is destroyed, and the next Show builds a new one.
            if (Time.unscaledTime >= expires) Destroy(gameObject);
        }
    }
}
