/*
 * Builds short-lived full-screen text banners on a screen-space overlay canvas and can mirror them
 * to other players through a settable callback. Public entry points draw the banner locally
 * through ShowOverlayBannerLocal, which first clears earlier banners. They then pass the same text
 * and duration to NetworkBroadcast when it is set. ShowNetworkBanner is the receiving side: it
 * shows plain text locally, but sends the arrival title back through ShowArrivalBanner so the
 * arrival gate, day-UI hiding and sound apply there too. Layout, colours and sorting come from
 * policy classes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TheOtherMuck
{
    internal static class TheOtherMuckBanner
    {
        /// <summary>
        /// Outside code sets this to forward a banner's text and duration; while it is null,
        /// banners stay local.
        /// </summary>
        public static Action<string, float> NetworkBroadcast
        {
            get;
            set;
        }

        public static void ShowArrivalBanner()
        {
            // When the runtime's presentation gate declines, no banner, sound or broadcast
            // happens.
            if (!TheOtherMuckRuntime.ArrivalPresentation.TryPresent())
            {
                return;
            }

            DayUi dayUi = GameManager.instance == null
                ? null
                : GameManager.instance.dayUi;
            if (dayUi != null)
            {
                // Cancels any pending invoked StartFade on the day UI before hiding it while the
                // arrival banner shows.
                dayUi.CancelInvoke("StartFade");
                dayUi.gameObject.SetActive(false);
            }
            GameObject banner = ShowOverlayBannerLocal("The Other Muck", 5f);
            if (dayUi != null &&
                dayUi.sfx != null &&
                dayUi.sfx.clip != null)
            {
                // The source lives on the banner object, so it is destroyed with the banner after
                // 5 seconds. It copies the day UI sound's clip, mixer group, volume and pitch, and
                // spatialBlend 0 makes it non-positional.
                AudioSource source = banner.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.clip = dayUi.sfx.clip;
                source.outputAudioMixerGroup = dayUi.sfx.outputAudioMixerGroup;
                source.volume = dayUi.sfx.volume;
                source.pitch = dayUi.sfx.pitch;
                source.spatialBlend = 0f;
                source.Play();
            }
            NetworkBroadcast?.Invoke("The Other Muck", 5f);
        }

        public static void ShowEndingBanner()
        {
            ShowOverlayBanner("Bob and his Mommy relinquish their control over the balance of Muck. The skies clear.");
        }

        public static void ShowCenterBanner(string text, float durationSeconds)
        {
            ShowOverlayBannerLocal(text, durationSeconds);
            NetworkBroadcast?.Invoke(text, durationSeconds);
        }

        public static void ShowNetworkBanner(string text, float durationSeconds)
        {
            // An exact match on the arrival title replays the whole arrival path instead of
            // drawing a plain text banner.
            if (text == "The Other Muck")
            {
                ShowArrivalBanner();
                return;
            }

            ShowOverlayBannerLocal(text, durationSeconds);
        }

        private static void ShowOverlayBanner(string text)
        {
            // Ending text uses a default of 9 seconds.
            ShowOverlayBanner(text, 9f);
        }

        private static void ShowOverlayBanner(string text, float durationSeconds)
        {
            ShowOverlayBannerLocal(text, durationSeconds);
            NetworkBroadcast?.Invoke(text, durationSeconds);
        }

        private static GameObject ShowOverlayBannerLocal(string text, float durationSeconds)
        {
            // Removes earlier banners whose canvas name matches the cleanup policy before drawing
            // a new one.
            HideAllOverlayBanners();

            GameObject canvasObject = new GameObject(
                "The Other Muck Ending Banner",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(CanvasGroup)
            );
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = TheOtherMuckBannerPolicy.OverlaySortingOrder;

            CanvasGroup group = canvasObject.GetComponent<CanvasGroup>();
            group.blocksRaycasts = TheOtherMuckBannerPolicy.OverlayBlocksRaycasts;
            group.interactable = false;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With ScaleWithScreenSize, the policy font size is relative to 1920x1080. For
            // example, on a 3840x2160 screen the text renders about twice as large.
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            GameObject textObject = new GameObject("Message", typeof(RectTransform), typeof(TextMeshProUGUI));
            // Passing false keeps the child's local layout instead of its world position, so the
            // anchors below apply against the canvas.
            textObject.transform.SetParent(canvasObject.transform, false);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = TheOtherMuckBannerPolicy.OverlayAnchorMin;
            rect.anchorMax = TheOtherMuckBannerPolicy.OverlayAnchorMax;
            // Zero offsets make the text fill exactly the anchor rectangle.
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            TextMeshProUGUI label = textObject.GetComponent<TextMeshProUGUI>();
            label.text = text;
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = true;
            label.fontStyle = FontStyles.Bold;
            label.fontSize = TheOtherMuckBannerPolicy.OverlayFontSize;
            label.color = TheOtherMuckBannerPolicy.OverlayTextColor;
            label.outlineWidth = 0f;
            label.outlineColor = new Color(0f, 0f, 0f, 0f);
            // Because raycastTarget and interactable are false, the label never takes input;
            // whether clicks reach the game depends on the policy's blocksRaycasts.
            label.raycastTarget = false;

            // Destruction is deferred by durationSeconds, and there is no fade, so the banner
            // simply disappears. A zero duration removes it at the end of the frame.
            UnityEngine.Object.Destroy(canvasObject, durationSeconds);
            return canvasObject;
        }

        public static void HideAllOverlayBanners()
        {
            // FindObjectsOfType returns only active objects, so inactive canvases with the
            // matching name are left in place.
            Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            foreach (Canvas canvas in canvases)
            {
                // Matches by GameObject name, so any canvas with the policy name is destroyed, not
                // only those made here.
                if (canvas != null &&
                    canvas.gameObject.name == TheOtherMuckCleanupPolicy.OverlayBannerName)
                {
                    UnityEngine.Object.Destroy(canvas.gameObject);
                }
            }
        }
    }
}
