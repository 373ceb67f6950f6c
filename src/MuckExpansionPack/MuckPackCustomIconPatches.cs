/*
 * Replaces item sprites with icons embedded in this assembly, after the game builds its item table
 * and again whenever the crafting UI wakes. Both Harmony postfixes lead into one routine. It walks
 * the policy's item-to-file map, finds each item by case-insensitive name and swaps in the sprite
 * returned by LoadSprite. LoadSprite reads the resource bytes and decodes them into a texture. It
 * can shrink the artwork inside an unchanged canvas, and it caches the result per file name.
 * Ability item sprites are refreshed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckExpansionPack
{
    [HarmonyPatch]
    internal static class MuckPackCustomIconPatches
    {
        /// <summary>
        /// Keyed by file name, ignoring case. A null value records a failed load, so later lookups
        /// return null at once without rereading or logging again.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Priority.Last runs this after other postfixes on the same method, so icons set here
        /// replace sprites assigned by those earlier postfixes.
        /// </summary>
        [HarmonyPatch(typeof(ItemManager), "InitAllItems")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void ItemManagerInitAllItemsPostfix()
        {
            ApplyCustomIcons();
        }

        /// <summary>
        /// Reapplies icons each time the crafting UI is created; the sprite cache keeps repeat
        /// calls from decoding images again.
        /// </summary>
        [HarmonyPatch(typeof(CraftingUI), "Awake")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void CraftingUiAwakePostfix()
        {
            ApplyCustomIcons();
        }

        private static void ApplyCustomIcons()
        {
            // Either hook can run before the item table exists, and then nothing is done.
            if (ItemManager.Instance == null || ItemManager.Instance.allItems == null)
            {
                return;
            }

            foreach (KeyValuePair<string, string> pair in MuckPackCustomIconPolicy.IconFilesByItemName)
            {
                InventoryItem item = FindItem(pair.Key);
                // Items named in the policy but absent from the table are skipped without a
                // warning.
                if (item == null)
                {
                    continue;
                }

                Sprite sprite = LoadSprite(pair.Value, pair.Key);
                // On a null sprite, from a missing or undecodable file, the item keeps the sprite
                // it already had.
                if (sprite != null)
                {
                    item.sprite = sprite;
                }
            }

            // Runs after the loop, even when no item sprite changed.
            MuckPackAbilityPatches.RefreshAbilityItemSprites();
        }

        private static InventoryItem FindItem(string itemName)
        {
            // A linear scan of the whole table; if two items share a name ignoring case, the first
            // one enumerated is used.
            return ItemManager.Instance.allItems.Values.FirstOrDefault(item =>
                item != null && string.Equals(item.name, itemName, StringComparison.OrdinalIgnoreCase));
        }

        internal static Sprite LoadSprite(string fileName, string itemName)
        {
            if (SpriteCache.TryGetValue(fileName, out Sprite cachedSprite))
            {
                return cachedSprite;
            }

            byte[] iconBytes = ReadEmbeddedIcon(fileName);
            if (iconBytes == null || iconBytes.Length == 0)
            {
                Debug.LogWarning("[MuckExpansionPack] Custom icon not found for " + itemName + ": " + fileName);
                SpriteCache[fileName] = null;
                return null;
            }

            // The 2x2 size is a placeholder that LoadImage replaces with the decoded image's
            // dimensions.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = itemName.Replace(" ", string.Empty).Replace("'", string.Empty) + "CustomIcon",
                filterMode = FilterMode.Bilinear
            };

            if (!ImageConversion.LoadImage(texture, iconBytes))
            {
                Debug.LogWarning("[MuckExpansionPack] Failed to load custom icon for " + itemName + ": " + fileName);
                SpriteCache[fileName] = null;
                return null;
            }

            float iconScale = MuckPackCustomIconPolicy.GetIconScale(itemName);
            // Scales of 0.999 or more count as full size and skip resampling.
            if (iconScale < 0.999f)
            {
                texture = CreateScaledIconTexture(texture, iconScale, itemName);
            }

            // The sprite covers the whole texture, with its pivot at the centre and 100 pixels per
            // unit.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name + "Sprite";
            SpriteCache[fileName] = sprite;
            return sprite;
        }

        /// <summary>
        /// Keeps the source size and draws a shrunken copy centred on transparency. For example, a
        /// 64x64 icon at scale 0.75 samples 48x48 pixels placed at offset (8, 8).
        /// </summary>
        private static Texture2D CreateScaledIconTexture(Texture2D source, float scale, string itemName)
        {
            int width = source.width;
            int height = source.height;
            Texture2D scaled = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = itemName.Replace(" ", string.Empty).Replace("'", string.Empty) + "ScaledCustomIcon",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            // The canvas is cleared first so the border around the shrunken art stays fully
            // transparent.
            Color[] transparentPixels = Enumerable.Repeat(new Color(0f, 0f, 0f, 0f), width * height).ToArray();
            scaled.SetPixels(transparentPixels);

            // Clamp01 caps the scale at 1, and Max(1) keeps at least one pixel even at scale zero.
            int sampleWidth = Mathf.Max(1, Mathf.RoundToInt(width * Mathf.Clamp01(scale)));
            int sampleHeight = Mathf.Max(1, Mathf.RoundToInt(height * Mathf.Clamp01(scale)));
            int destinationX = (width - sampleWidth) / 2;
            int destinationY = (height - sampleHeight) / 2;

            for (int y = 0; y < sampleHeight; y++)
            {
                for (int x = 0; x < sampleWidth; x++)
                {
                    // u and v run from 0 to 1 inclusive, so the source's edges land on the
                    // sample's edges. A one-pixel-wide sample reads u = 0.
                    float u = sampleWidth <= 1 ? 0f : x / (float)(sampleWidth - 1);
                    float v = sampleHeight <= 1 ? 0f : y / (float)(sampleHeight - 1);
                    Color pixel = source.GetPixelBilinear(u, v);
                    scaled.SetPixel(destinationX + x, destinationY + y, pixel);
                }
            }

            // Uploads without mipmaps and marks the texture non-readable, releasing its CPU-side
            // pixel copy.
            scaled.Apply(false, true);
            return scaled;
        }

        private static byte[] ReadEmbeddedIcon(string fileName)
        {
            Assembly assembly = typeof(MuckPackCustomIconPatches).Assembly;
            // Matches on suffix, so resource names carrying a namespace prefix still match. The
            // first name that ends with the file name is used.
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(resourceName))
            {
                return null;
            }

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }
    }
}
