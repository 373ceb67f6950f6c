/*
 * Lazily loads two embedded PNG panel images as Unity sprites and returns one per panel kind.
 * GetPanelSprite maps ChoiceRoot to the dark image and ChoiceCard and Notification to the light
 * image. Each image is loaded at most once, and a failed load stays cached as null. LoadSprite
 * reads the manifest resource, decodes it into a texture and wraps the whole texture in a centered
 * sprite, logging a warning and returning null on any failure.
 */
using System;
using System.IO;
using UnityEngine;

namespace MuckExpansionPack
{
    internal static class MuckPackPowerupRewardUiAssets
    {
        private const string DarkResourceName =
            "MuckExpansionPack.Assets.UI.PowerupPanelDark.png";

        private const string LightResourceName =
            "MuckExpansionPack.Assets.UI.PowerupPanelLight.png";

        /// <summary>
        /// Cached results per image; these stay null if loading failed.
        /// </summary>
        private static Sprite darkPanelSprite;
        private static Sprite lightPanelSprite;
        /// <summary>
        /// Tracks whether a load was tried, separately from whether it succeeded.
        /// </summary>
        private static bool darkLoadAttempted;
        private static bool lightLoadAttempted;

        public static Sprite GetPanelSprite(MuckPackPowerupPanelKind kind)
        {
            if (kind == MuckPackPowerupPanelKind.ChoiceRoot)
            {
                if (!darkLoadAttempted)
                {
                    // The flag is set before loading, so a failed load is not retried on later
                    // calls.
                    darkLoadAttempted = true;
                    darkPanelSprite = LoadSprite(DarkResourceName,
                        "PowerupPanelDark");
                }
                return darkPanelSprite;
            }

            if (kind == MuckPackPowerupPanelKind.ChoiceCard ||
                kind == MuckPackPowerupPanelKind.Notification)
            {
                if (!lightLoadAttempted)
                {
                    lightLoadAttempted = true;
                    lightPanelSprite = LoadSprite(LightResourceName,
                        "PowerupPanelLight");
                }
                return lightPanelSprite;
            }

            // Any other panel kind gets no sprite.
            return null;
        }

        private static Sprite LoadSprite(string resourceName, string assetName)
        {
            try
            {
                // The name must match the embedded resource's manifest name exactly, or the stream
                // comes back null.
                using (Stream stream = typeof(MuckPackPowerupRewardUiAssets)
                    .Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        MuckPackRuntime.LogWarning(
                            $"Powerup reward panel texture was not embedded: {resourceName}.");
                        return null;
                    }

                    byte[] bytes;
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        bytes = memory.ToArray();
                    }

                    // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                    // decoded image.
                    Texture2D texture = new Texture2D(
                        2, 2, TextureFormat.RGBA32, false)
                    {
                        name = $"{assetName}Texture",
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Repeat
                    };

                    if (!texture.LoadImage(bytes))
                    {
                        // Frees the undecoded texture, since nothing else holds it.
                        UnityEngine.Object.Destroy(texture);
                        MuckPackRuntime.LogWarning(
                            $"Powerup reward panel texture could not be decoded: {resourceName}.");
                        return null;
                    }

                    // Covers the whole texture at 100 pixels per unit, so a 256x128 image becomes
                    // a 2.56x1.28 unit sprite pivoted at its center.
                    Sprite sprite = Sprite.Create(texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f), 100f);
                    sprite.name = $"{assetName}Sprite";
                    return sprite;
                }
            }
            catch (Exception exception)
            {
                // Any exception during reading, decoding or sprite creation ends here as a warning
                // and a null sprite.
                MuckPackRuntime.LogWarning(
                    $"Powerup reward panel texture load failed for {resourceName}: {exception.Message}");
                return null;
            }
        }
    }
}
