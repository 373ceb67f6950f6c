/*
 * Draws dark panels around the screen edges and down the centre, on a lazily built singleton
 * canvas that persists across scene loads. SetVisible creates the canvas when needed and only sets
 * a target alpha. Update fades the canvas group toward that target and forces it to zero while
 * either player instance is missing. HideAndDestroy clears the static instance before destroying
 * it, so the next SetVisible builds a fresh overlay.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TheOtherMuck
{
    internal sealed class OtherMuckScubaMaskOverlay : MonoBehaviour
    {
        /// <summary>
        /// Measured in alpha units per second, so a full fade between 0 and 1 takes 0.125 seconds.
        /// </summary>
        private const float FadeSpeed = 8f;

        private static OtherMuckScubaMaskOverlay instance;
        private CanvasGroup canvasGroup;
        private float targetAlpha;

        public static void SetVisible(bool visible)
        {
            EnsureInstance();
            if (instance == null)
            {
                return;
            }

            instance.targetAlpha = visible ? 1f : 0f;
        }

        public static void HideAndDestroy()
        {
            if (instance == null)
            {
                return;
            }

            GameObject overlay = instance.gameObject;
            // Cleared first, so later calls never see a destroyed instance.
            instance = null;
            Destroy(overlay);
        }

        private static void EnsureInstance()
        {
            if (instance != null)
            {
                return;
            }

            GameObject overlay = new GameObject(
                "The Other Muck Scuba Mask Overlay",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster),
                typeof(CanvasGroup),
                typeof(OtherMuckScubaMaskOverlay));
            DontDestroyOnLoad(overlay);

            Canvas canvas = overlay.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A negative order draws this canvas under overlay canvases with a higher sorting
            // order.
            canvas.sortingOrder = -10;

            CanvasScaler scaler = overlay.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            instance = overlay.GetComponent<OtherMuckScubaMaskOverlay>();
            instance.canvasGroup = overlay.GetComponent<CanvasGroup>();
            // Starts invisible and lets input pass through.
            instance.canvasGroup.alpha = 0f;
            instance.canvasGroup.blocksRaycasts = false;
            instance.canvasGroup.interactable = false;
            instance.Build(overlay.transform);
        }

        private void Update()
        {
            if (canvasGroup == null)
            {
                return;
            }

            // Unscaled time keeps the fade running even while the time scale is zero.
            canvasGroup.alpha = Mathf.MoveTowards(
                canvasGroup.alpha,
                targetAlpha,
                Time.unscaledDeltaTime * FadeSpeed);

            if (PlayerStatus.Instance == null || PlayerMovement.Instance == null)
            {
                // Only the target is zeroed, so the overlay fades out and stays hidden until
                // SetVisible(true) is called again.
                if (targetAlpha > 0f)
                {
                    targetAlpha = 0f;
                }
            }
        }

        /// <summary>
        /// Overlapping panels stack their alphas: the left edge (0 to 16 percent of width, alpha
        /// 0.78) under the left upper corner (alpha 0.46) gives 1 - 0.22 × 0.54 ≈ 0.88.
        /// </summary>
        private void Build(Transform parent)
        {
            Color darkest = new Color(0f, 0f, 0f, 0.78f);
            Color darker = new Color(0f, 0f, 0f, 0.64f);
            Color middle = new Color(0f, 0f, 0f, 0.46f);

            AddPanel(
                parent,
                "Left Mask Edge",
                new Vector2(0f, 0f),
                new Vector2(0.16f, 1f),
                darkest);
            AddPanel(
                parent,
                "Right Mask Edge",
                new Vector2(0.84f, 0f),
                new Vector2(1f, 1f),
                darkest);
            AddPanel(
                parent,
                "Top Mask Edge",
                new Vector2(0.08f, 0.88f),
                new Vector2(0.92f, 1f),
                darker);
            AddPanel(
                parent,
                "Bottom Mask Edge",
                new Vector2(0f, 0f),
                new Vector2(1f, 0.08f),
                darker);

            AddPanel(
                parent,
                "Mask Nose Shadow",
                new Vector2(0.455f, 0f),
                new Vector2(0.545f, 0.48f),
                middle);
            AddPanel(
                parent,
                "Mask Bridge Shadow",
                new Vector2(0.465f, 0.84f),
                new Vector2(0.535f, 1f),
                middle);

            AddPanel(
                parent,
                "Left Upper Corner",
                new Vector2(0f, 0.80f),
                new Vector2(0.26f, 1f),
                middle);
            AddPanel(
                parent,
                "Right Upper Corner",
                new Vector2(0.74f, 0.80f),
                new Vector2(1f, 1f),
                middle);
        }

        /// <summary>
        /// Anchors with zero offsets make each panel stretch to a fixed fraction of the screen at
        /// any resolution. Turning raycastTarget off keeps the panel from catching input.
        /// </summary>
        private static Image AddPanel(
            Transform parent,
            string name,
            Vector2 anchorMin,
            Vector2 anchorMax,
            Color color)
        {
            GameObject panelObject = new GameObject(
                name,
                typeof(RectTransform),
                typeof(Image));
            panelObject.transform.SetParent(parent, false);

            RectTransform rect = panelObject.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image image = panelObject.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }
    }
}
