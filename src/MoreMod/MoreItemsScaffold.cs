/*
 * Builds data and icons for added ores, bars and Rune and Dragon equipment, and refreshes
 * inventory stat panels. Item and equipment definitions carry a name and a colour. MoreIcons uses
 * them to turn an existing game sprite into a recoloured copy: it reads the source pixels, remaps
 * each pixel through a per-pixel rule from MoreEquipmentRecolorPolicy or its own tinting, and
 * scales the result through MoreIconPolicy. When no usable source sprite exists, it draws a simple
 * 32×32 fallback instead. A Harmony postfix asks every active InventoryStats to update after
 * PlayerStatus.UpdateArmor runs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MoreMod
{
    /// <summary>
    /// Read-only description of one added item, set once in the constructor. RequiredSmelterName is
    /// the only optional argument and defaults to null. The icon code reads ItemName, BaseItemName,
    /// IconSourceItemName, Color and Processable from it.
    /// </summary>
    public sealed class MoreItemDefinition
    {
        public MoreItemDefinition(
            string itemName,
            string baseItemName,
            string description,
            Color color,
            bool processable,
            string processedItemName,
            InventoryItem.ProcessType processType,
            InventoryItem.ItemType compatibleItemType,
            int minTier,
            int dropAmount,
            string iconSourceItemName,
            float obamiumMiningMultiplier,
            float obamiumSmeltMultiplier,
            string requiredSmelterName = null)
        {
            ItemName = itemName;
            BaseItemName = baseItemName;
            Description = description;
            Color = color;
            Processable = processable;
            ProcessedItemName = processedItemName;
            ProcessType = processType;
            CompatibleItemType = compatibleItemType;
            MinTier = minTier;
            DropAmount = dropAmount;
            IconSourceItemName = iconSourceItemName;
            ObamiumMiningMultiplier = obamiumMiningMultiplier;
            ObamiumSmeltMultiplier = obamiumSmeltMultiplier;
            RequiredSmelterName = requiredSmelterName;
        }

        public string ItemName { get; }
        public string BaseItemName { get; }
        public string Description { get; }
        public Color Color { get; }
        public bool Processable { get; }
        public string ProcessedItemName { get; }
        public InventoryItem.ProcessType ProcessType { get; }
        public InventoryItem.ItemType CompatibleItemType { get; }
        public int MinTier { get; }
        public int DropAmount { get; }
        public string IconSourceItemName { get; }
        public float ObamiumMiningMultiplier { get; }
        public float ObamiumSmeltMultiplier { get; }
        public string RequiredSmelterName { get; }
    }

    /// <summary>
    /// Static catalogue of the six Rune and Dragon equipment definitions. Each one is given a
    /// display name, a kind ("Sword", "Pickaxe" or "Axe"), another item name, a bar name, a
    /// description, a colour, a tier and stat-multiplier constant, a recipe, a number and a station
    /// name, in constructor order.
    /// </summary>
    public static class MoreEquipmentDefinitions
    {
        public const int AdamantiteTier = 4;
        public const int ObamiumTier = 5;
        public const int RuneTier = 6;
        public const int DragonTier = 7;

        public const float ObamiumStatMultiplier = 2f;
        public const float RuneStatMultiplier = 2.5f;
        public const float DragonStatMultiplier = 3.25f;

        /// <summary>
        /// All three Rune pieces share the same light-blue colour and RuneTier/RuneStatMultiplier.
        /// The recipes are built by the helpers below with the default wood.
        /// </summary>
        public static readonly MoreEquipmentDefinition RuneSword = new MoreEquipmentDefinition(
            "Rune Sword",
            "Sword",
            "Adamantite Sword",
            "Rune Bar",
            "its sharp",
            new Color(0.20f, 0.78f, 1f, 1f),
            RuneTier,
            RuneStatMultiplier,
            SwordRecipe("Rune Bar"),
            107,
            "Dark Anvil");

        public static readonly MoreEquipmentDefinition RunePickaxe = new MoreEquipmentDefinition(
            "Rune Pickaxe",
            "Pickaxe",
            "Adamantite Pickaxe",
            "Rune Bar",
            "its pickaxe",
            new Color(0.20f, 0.78f, 1f, 1f),
            RuneTier,
            RuneStatMultiplier,
            ToolRecipe("Rune Bar"),
            0,
            "Anvil");

        public static readonly MoreEquipmentDefinition RuneAxe = new MoreEquipmentDefinition(
            "Rune Axe",
            "Axe",
            "Adamantite Axe",
            "Rune Bar",
            "its axe",
            new Color(0.20f, 0.78f, 1f, 1f),
            RuneTier,
            RuneStatMultiplier,
            ToolRecipe("Rune Bar"),
            0,
            "Anvil");

        /// <summary>
        /// Dragon pieces pass "Ebony Wood" to the recipe helpers in place of the default "Dark Oak
        /// Wood". They share one red colour with DragonTier/DragonStatMultiplier.
        /// </summary>
        public static readonly MoreEquipmentDefinition DragonSword = new MoreEquipmentDefinition(
            "Dragon Sword",
            "Sword",
            "Adamantite Sword",
            "Dragon Bar",
            "its a good sword",
            new Color(1f, 0.08f, 0.02f, 1f),
            DragonTier,
            DragonStatMultiplier,
            SwordRecipe("Dragon Bar", "Ebony Wood"),
            125,
            "Dark Anvil");

        public static readonly MoreEquipmentDefinition DragonPickaxe = new MoreEquipmentDefinition(
            "Dragon Pickaxe",
            "Pickaxe",
            "Adamantite Pickaxe",
            "Dragon Bar",
            "its pickaxe",
            new Color(1f, 0.08f, 0.02f, 1f),
            DragonTier,
            DragonStatMultiplier,
            ToolRecipe("Dragon Bar", "Ebony Wood"),
            0,
            "Dark Anvil");

        public static readonly MoreEquipmentDefinition DragonAxe = new MoreEquipmentDefinition(
            "Dragon Axe",
            "Axe",
            "Adamantite Axe",
            "Dragon Bar",
            "its axe",
            new Color(1f, 0.08f, 0.02f, 1f),
            DragonTier,
            DragonStatMultiplier,
            ToolRecipe("Dragon Bar", "Ebony Wood"),
            0,
            "Dark Anvil");

        /// <summary>
        /// Fixed order: the Rune sword, pickaxe and axe, then the Dragon sword, pickaxe and axe.
        /// The array is created after the six fields above because static initialisers run in
        /// textual order, so moving this above them would fill it with nulls.
        /// </summary>
        public static readonly IReadOnlyList<MoreEquipmentDefinition> All = new[]
        {
            RuneSword,
            RunePickaxe,
            RuneAxe,
            DragonSword,
            DragonPickaxe,
            DragonAxe
        };

        /// <summary>
        /// Returns ingredient name to count: 7 of the bar and 5 of the wood. If barName equals
        /// woodName, the second indexer assignment overwrites the first, leaving a single entry of
        /// 5.
        /// </summary>
        private static IReadOnlyDictionary<string, int> SwordRecipe(string barName, string woodName = "Dark Oak Wood")
        {
            return new Dictionary<string, int>
            {
                [barName] = 7,
                [woodName] = 5
            };
        }

        /// <summary>
        /// Tool recipe: 5 bars, 10 wood and a fixed 5 "Bark". Both the pickaxe and the axe use it,
        /// so they cost the same.
        /// </summary>
        private static IReadOnlyDictionary<string, int> ToolRecipe(string barName, string woodName = "Dark Oak Wood")
        {
            return new Dictionary<string, int>
            {
                [barName] = 5,
                [woodName] = 10,
                ["Bark"] = 5
            };
        }
    }

    /// <summary>
    /// Per-pixel colour rules for equipment textures and icons. The classifiers use fixed RGB ratio
    /// and luminance thresholds. They are checked in a set order, so a pixel that could match
    /// several rules takes the first one.
    /// </summary>
    public static class MoreEquipmentRecolorPolicy
    {
        private static readonly Color WoodHandle = new Color(0.48f, 0.34f, 0.21f, 1f);
        private static readonly Color IronHandle = new Color(0.62f, 0.62f, 0.58f, 1f);

        public static Color RecolorTexturePixel(Color source, Color oreColor, float xNormalized)
        {
            // Nearly transparent pixels pass through untouched so the outline and background keep
            // their alpha.
            if (source.a <= 0.03f)
            {
                return source;
            }

            // Wood-coloured pixels (red over green over blue) are checked before the green test,
            // so existing handles are never tinted.
            if (IsWoodLike(source))
            {
                return source;
            }

            // The right part of the texture, from 58% of its width onward, is treated as the
            // handle. Example: a green pixel (0.2, 0.6, 0.3) at x = 0.7 fails IsWoodLike, passes
            // IsAdamantiteGreen and is inside the handle region, so it becomes wood brown instead
            // of ore colour.
            bool handleRegion = xNormalized >= 0.58f;
            if (IsAdamantiteGreen(source))
            {
                return handleRegion ? RecolorHandlePixel(source) : RecolorFlatOrePixel(source, oreColor);
            }

            if (handleRegion && IsMediumNeutral(source))
            {
                return RecolorHandlePixel(source);
            }

            // Outside the handle, only low-saturation, darker pixels become flat ore colour.
            // Bright or colourful pixels are kept as they are.
            return IsLikelyBladeOrToolHead(source) ? RecolorFlatOrePixel(source, oreColor) : source;
        }

        /// <summary>
        /// Icon variant with no handle region. Green or grey-ish head pixels are shaded with the
        /// ore colour, so light and dark still read. Remaining neutral pixels become a grey handle.
        /// </summary>
        public static Color RecolorIconPixel(Color source, Color oreColor)
        {
            if (source.a <= 0.03f || IsWoodLike(source))
            {
                return source;
            }

            if (IsAdamantiteGreen(source) || IsLikelyBladeOrToolHead(source))
            {
                return RecolorOrePixel(source, oreColor);
            }

            if (IsNeutralIron(source))
            {
                // Lerp runs from a darkened iron grey toward white by up to 35% of the pixel's
                // luminance. A black pixel therefore stays at 0.72 × IronHandle.
                Color handle = Color.Lerp(IronHandle * 0.72f, Color.white, Mathf.Clamp01(GetLuminance(source)) * 0.35f);
                handle.a = source.a;
                return handle;
            }

            return source;
        }

        /// <summary>
        /// Synthetic texture for when no source exists: the left half is solid ore colour and the
        /// right half is wood with a repeating brightness pattern.
        /// </summary>
        public static Color CreateFallbackEquipmentPixel(Color oreColor, int x, int y, int width, int height)
        {
            if (x < width / 2)
            {
                return new Color(oreColor.r, oreColor.g, oreColor.b, 1f);
            }

            // Gives a value in 0..1 (13 steps). Example: x = 20, y = 1 → (60 + 11) % 13 = 6 → 0.5,
            // halfway between the dark and bright wood.
            float noise = ((x * 3) + (y * 11)) % 13 / 12f;
            Color handle = Color.Lerp(WoodHandle * 0.72f, WoodHandle * 1.15f, noise);
            handle.a = 1f;
            return handle;
        }

        private static Color RecolorOrePixel(Color source, Color oreColor)
        {
            float luminance = GetLuminance(source);
            // Mathf.Lerp clamps its t, so shade ranges from 0.58 (black) to 1.28 (white source).
            // Example: luminance 0.8 → shade 1.14.
            float shade = Mathf.Lerp(0.58f, 1.28f, luminance);
            float highlight = Mathf.Clamp01((luminance - 0.58f) * 1.7f);
            Color colored = oreColor * shade;
            colored = Color.Lerp(colored, Color.white, highlight * 0.28f);
            colored.a = source.a;
            return colored;
        }

        private static Color RecolorFlatOrePixel(Color source, Color oreColor)
        {
            return new Color(oreColor.r, oreColor.g, oreColor.b, source.a);
        }

        private static Color RecolorHandlePixel(Color source)
        {
            float luminance = Mathf.Clamp01(GetLuminance(source));
            Color handle = Color.Lerp(WoodHandle * 0.82f, WoodHandle * 1.28f, luminance);
            handle.a = source.a;
            return handle;
        }

        /// <summary>
        /// True when green clearly dominates red (by 12%), slightly exceeds blue and is above 0.18,
        /// so very dark greens don't count.
        /// </summary>
        private static bool IsAdamantiteGreen(Color pixel)
        {
            return pixel.a > 0.05f &&
                   pixel.g > pixel.r * 1.12f &&
                   pixel.g > pixel.b * 1.02f &&
                   pixel.g > 0.18f;
        }

        /// <summary>
        /// Saturation here is (max − min) / max. Example: grey (0.5, 0.5, 0.5) gives saturation 0
        /// and luminance 0.5 → true. Guarding max ≤ 0.001 avoids dividing by zero on black.
        /// </summary>
        private static bool IsLikelyBladeOrToolHead(Color pixel)
        {
            float max = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
            float min = Mathf.Min(pixel.r, Mathf.Min(pixel.g, pixel.b));
            float saturation = max <= 0.001f ? 0f : (max - min) / max;
            float luminance = GetLuminance(pixel);
            return pixel.a > 0.05f && saturation < 0.34f && luminance < 0.68f;
        }

        private static bool IsNeutralIron(Color pixel)
        {
            float max = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
            float min = Mathf.Min(pixel.r, Mathf.Min(pixel.g, pixel.b));
            return pixel.a > 0.05f && max - min < 0.12f;
        }

        private static bool IsMediumNeutral(Color pixel)
        {
            return IsNeutralIron(pixel) && GetLuminance(pixel) < 0.64f;
        }

        /// <summary>
        /// Requires a red &gt; green &gt; blue ramp with 12% margins at each step and red above
        /// 0.18, the pattern of the brown handle colours above.
        /// </summary>
        private static bool IsWoodLike(Color pixel)
        {
            return pixel.a > 0.05f &&
                   pixel.r > pixel.g * 1.12f &&
                   pixel.g > pixel.b * 1.12f &&
                   pixel.r > 0.18f;
        }

        /// <summary>
        /// Weighted sum that counts green most and blue least. For inputs in 0..1 the result stays
        /// in 0..1.
        /// </summary>
        private static float GetLuminance(Color pixel)
        {
            return pixel.r * 0.2126f + pixel.g * 0.7152f + pixel.b * 0.0722f;
        }
    }

    /// <summary>
    /// Size and source choices for item icons. Every method accepts a null definition and falls
    /// back to neutral values.
    /// </summary>
    public static class MoreIconPolicy
    {
        public static float GetHorizontalScale(MoreItemDefinition definition)
        {
            if (definition != null && (definition.ItemName == "Runite Ore" || definition.ItemName == "Dragon Ore"))
            {
                return 0.9f;
            }

            return 1f;
        }

        /// <summary>
        /// Prefers an explicit icon source name. Otherwise it uses the base item name, or an empty
        /// string when the definition is null.
        /// </summary>
        public static string GetSourceItemName(MoreItemDefinition definition)
        {
            if (definition == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(definition.IconSourceItemName))
            {
                return definition.IconSourceItemName;
            }

            return definition.BaseItemName;
        }

        /// <summary>
        /// Returns true for any non-null definition.
        /// </summary>
        public static bool ShouldRemoveBoundaryPixels(MoreItemDefinition definition)
        {
            return definition != null;
        }

        public static float GetVerticalScale(MoreItemDefinition definition)
        {
            if (definition == null)
            {
                return 1f;
            }

            // Bars and other non-processable items are squashed to 74% height. The two ore names
            // also shrink to 90% both ways, so "Runite Ore" (processable) gets 0.9 × 0.9, while a
            // bar gets 0.74 × 1.
            return (definition.Processable ? 1f : 0.74f) * GetHorizontalScale(definition);
        }
    }

    [HarmonyPatch]
    internal static class MoreInventoryStatsPatches
    {
        /// <summary>
        /// Runs after every PlayerStatus.UpdateArmor call, so stat panels show the new armour
        /// values without waiting for their own refresh.
        /// </summary>
        [HarmonyPatch(typeof(PlayerStatus), "UpdateArmor")]
        [HarmonyPostfix]
        private static void PlayerStatusUpdateArmorPostfix()
        {
            InventoryStats[] statsViews = UnityEngine.Object.FindObjectsOfType<InventoryStats>();
            foreach (InventoryStats statsView in statsViews)
            {
                if (statsView != null && statsView.isActiveAndEnabled)
                {
                    // Invokes "UpdateStats" by name through Unity messaging. DontRequireReceiver
                    // keeps a missing method from logging an error.
                    statsView.SendMessage("UpdateStats", SendMessageOptions.DontRequireReceiver);
                }
            }
        }
    }

    internal static class MoreIcons
    {
        public static Sprite CreateIconSprite(MoreItemDefinition definition, Sprite sourceSprite)
        {
            // A null from the recolour path (no sprite, no texture or no pixels) falls through to
            // the procedurally drawn icon.
            return CreateRecoloredSprite(definition, sourceSprite) ?? CreateFallbackIconSprite(definition);
        }

        public static Sprite CreateEquipmentIconSprite(MoreEquipmentDefinition definition, Sprite sourceSprite)
        {
            // Equipment icons keep full size (both scales 1) and use the icon recolour rules with
            // the ore colour's alpha forced to 1.
            return CreateRecoloredSprite(
                definition.ItemName,
                new Color(definition.Color.r, definition.Color.g, definition.Color.b, 1f),
                sourceSprite,
                1f,
                source => MoreEquipmentRecolorPolicy.RecolorIconPixel(source, new Color(definition.Color.r, definition.Color.g, definition.Color.b, 1f)),
                1f) ?? CreateFallbackEquipmentIconSprite(definition);
        }

        public static Sprite CreateSimpleRecoloredSprite(string itemName, Color color, Sprite sourceSprite)
        {
            // Paints every kept pixel in the flat colour with the source alpha. There is no
            // fallback, so this can return null.
            return CreateRecoloredSprite(
                itemName,
                new Color(color.r, color.g, color.b, 1f),
                sourceSprite,
                1f,
                source => new Color(color.r, color.g, color.b, source.a),
                1f);
        }

        private static Sprite CreateRecoloredSprite(MoreItemDefinition definition, Sprite sourceSprite)
        {
            return CreateRecoloredSprite(
                definition.ItemName,
                new Color(definition.Color.r, definition.Color.g, definition.Color.b, 1f),
                sourceSprite,
                MoreIconPolicy.GetVerticalScale(definition),
                source => RecolorWholeItemPixel(source, new Color(definition.Color.r, definition.Color.g, definition.Color.b, 1f)),
                MoreIconPolicy.GetHorizontalScale(definition));
        }

        /// <summary>
        /// Shared builder. It reads the sprite's region of its atlas texture, maps each output
        /// pixel back to a source pixel around the centre using the scales, drops transparent and
        /// outline pixels, and recolours the rest through recolorPixel. It returns null when inputs
        /// or pixel data are missing.
        /// </summary>
        private static Sprite CreateRecoloredSprite(string itemName, Color tint, Sprite sourceSprite, float verticalScale, Func<Color, Color> recolorPixel, float horizontalScale = 1f)
        {
            if (string.IsNullOrEmpty(itemName) || sourceSprite == null || sourceSprite.texture == null)
            {
                return null;
            }

            Rect spriteRect = sourceSprite.textureRect;
            // Rounded and clamped to at least 1, so a degenerate rect still yields a 1×1 texture
            // instead of a zero-size one.
            int width = Mathf.Max(1, Mathf.RoundToInt(spriteRect.width));
            int height = Mathf.Max(1, Mathf.RoundToInt(spriteRect.height));
            Color[] sourcePixels = ReadSpritePixels(sourceSprite, spriteRect, width, height);
            if (sourcePixels == null || sourcePixels.Length == 0)
            {
                return null;
            }

            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = itemName.Replace(" ", string.Empty) + "RecoloredIcon",
                filterMode = sourceSprite.texture.filterMode,
                wrapMode = TextureWrapMode.Clamp
            };

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Inverse scaling about the centre: dividing by a scale below 1 reaches
                    // further out, so the image shrinks. Example: width 32, scale 0.9, x = 0 →
                    // (0.5 − 16) / 0.9 + 15.5 ≈ −1.7 → −2, which is out of range and transparent.
                    // Only the middle ~90% of columns show content.
                    float sourceYFloat = ((y + 0.5f - height * 0.5f) / verticalScale) + height * 0.5f - 0.5f;
                    int sourceX = Mathf.RoundToInt(((x + 0.5f - width * 0.5f) / horizontalScale) + width * 0.5f - 0.5f);
                    int sourceY = Mathf.RoundToInt(sourceYFloat);
                    if (sourceX < 0 || sourceX >= width || sourceY < 0 || sourceY >= height)
                    {
                        texture.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
                        continue;
                    }

                    Color source = sourcePixels[sourceY * width + sourceX];

                    // The boundary test uses source coordinates, so the source's outer outline
                    // ring is stripped before recolouring.
                    if (source.a <= 0.03f || IsBoundaryPixel(sourcePixels, width, height, sourceX, sourceY))
                    {
                        texture.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
                        continue;
                    }

                    texture.SetPixel(x, y, recolorPixel(source));
                }
            }

            // No mipmaps. The second argument frees the CPU copy, so the texture's pixels can no
            // longer be read after this call.
            texture.Apply(false, true);

            // Centre pivot and the source's pixels-per-unit keep the new sprite at the same world
            // size as the original.
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                sourceSprite.pixelsPerUnit);
        }

        private static Color RecolorWholeItemPixel(Color source, Color tint)
        {
            float luminance = source.r * 0.2126f + source.g * 0.7152f + source.b * 0.0722f;
            // Shade runs from 0.48 to 1.22 by luminance. Example: luminance 0.3 → shade ≈ 0.70,
            // and highlight clamps to 0, so the tint is just darkened.
            float shade = Mathf.Lerp(0.48f, 1.22f, luminance);
            float highlight = Mathf.Clamp01((luminance - 0.58f) * 1.7f);
            Color colored = tint * shade;
            colored = Color.Lerp(colored, Color.white, highlight * 0.34f);
            colored.a = source.a;
            return colored;
        }

        private static Color[] ReadSpritePixels(Sprite sprite, Rect rect, int width, int height)
        {
            Texture2D sourceTexture = sprite.texture;
            try
            {
                return sourceTexture.GetPixels(
                    Mathf.RoundToInt(rect.x),
                    Mathf.RoundToInt(rect.y),
                    width,
                    height);
            }
            catch (UnityException)
            {
                // GetPixels throws UnityException when the texture isn't CPU-readable. The GPU
                // copy path handles that case.
                return ReadPixelsViaRenderTexture(sourceTexture, rect, width, height);
            }
        }

        private static bool IsBoundaryPixel(Color[] pixels, int width, int height, int x, int y)
        {
            // Pixels on the image edge always count as boundary, which also keeps the 3×3 scan
            // below inside the array.
            if (x <= 0 || y <= 0 || x >= width - 1 || y >= height - 1)
            {
                return true;
            }

            // Any transparent neighbour in the 3×3 block, including diagonals, marks the pixel as
            // outline.
            for (int yy = y - 1; yy <= y + 1; yy++)
            {
                for (int xx = x - 1; xx <= x + 1; xx++)
                {
                    if (pixels[yy * width + xx].a <= 0.03f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static Color[] ReadPixelsViaRenderTexture(Texture2D sourceTexture, Rect rect, int width, int height)
        {
            // The previously active render target is saved so the finally block can restore it
            // even if reading fails.
            RenderTexture previous = RenderTexture.active;
            // The whole source texture is blitted at full size, so rect keeps its atlas
            // coordinates when read back.
            RenderTexture temporary = RenderTexture.GetTemporary(sourceTexture.width, sourceTexture.height, 0);
            try
            {
                Graphics.Blit(sourceTexture, temporary);
                RenderTexture.active = temporary;

                Texture2D readable = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // Copies the sprite's rect from the active render texture into the new texture at
                // (0,0), giving width × height pixels in row order.
                readable.ReadPixels(rect, 0, 0);
                readable.Apply(false, false);
                return readable.GetPixels();
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        private static Sprite CreateFallbackIconSprite(MoreItemDefinition definition)
        {
            // Fixed 32×32 point-filtered texture, cleared to transparent first because a new
            // Texture2D's contents are not cleared by this code.
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                name = definition.ItemName.Replace(" ", string.Empty) + "Icon",
                filterMode = FilterMode.Point
            };

            Color clear = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < texture.height; y++)
            {
                for (int x = 0; x < texture.width; x++)
                {
                    texture.SetPixel(x, y, clear);
                }
            }

            // Processable items get an ore-rock shape and others a bar shape.
            if (definition.Processable)
            {
                DrawOre(texture, definition.Color);
            }
            else
            {
                DrawBar(texture, definition.Color);
            }

            texture.Apply(false, true);

            // 32 pixels per unit makes the fallback one world unit wide.
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                32f);
        }

        private static Sprite CreateFallbackEquipmentIconSprite(MoreEquipmentDefinition definition)
        {
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                name = definition.ItemName.Replace(" ", string.Empty) + "Icon",
                filterMode = FilterMode.Point
            };

            Color clear = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < texture.height; y++)
            {
                for (int x = 0; x < texture.width; x++)
                {
                    texture.SetPixel(x, y, clear);
                }
            }

            DrawEquipmentFallback(texture, definition);
            texture.Apply(false, true);

            return Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                32f);
        }

        private static void DrawOre(Texture2D texture, Color color)
        {
            Vector2 center = new Vector2(16f, 16f);
            for (int y = 5; y < 28; y++)
            {
                for (int x = 4; x < 29; x++)
                {
                    Vector2 delta = new Vector2(x, y) - center;
                    // Diamond-like rock: a pixel is kept while 0.85·|dx| + 1.05·|dy| ≤ 14.
                    // Example: (4,16) gives 10.2 and is drawn, while the corner (4,5) gives 21.75
                    // and is skipped.
                    float rockShape = Mathf.Abs(delta.x) * 0.85f + Mathf.Abs(delta.y) * 1.05f;
                    if (rockShape > 14f)
                    {
                        continue;
                    }

                    // Speckle value in 0..1 (17 steps). It lightens the darkened ore colour by up
                    // to 42% toward white.
                    float noise = ((x * 7) + (y * 5)) % 17 / 16f;
                    Color value = Color.Lerp(color * 0.68f, Color.white, noise * 0.42f);
                    value.a = 1f;
                    texture.SetPixel(x, y, value);
                }
            }
        }

        private static void DrawBar(Texture2D texture, Color color)
        {
            for (int y = 11; y < 23; y++)
            {
                for (int x = 4; x < 29; x++)
                {
                    // Rows 11–13 are narrowed to give a bevelled edge. Example: y = 11 has bevel
                    // 3, so columns 7 to 25 are drawn; from y = 14 onward the full 4–28 width is
                    // used.
                    int bevel = y < 14 ? 14 - y : 0;
                    if (x < 4 + bevel || x >= 29 - bevel)
                    {
                        continue;
                    }

                    float noise = ((x * 3) + (y * 11)) % 19 / 18f;
                    Color value = Color.Lerp(color * 0.72f, Color.white, noise * 0.35f);
                    value.a = 1f;
                    texture.SetPixel(x, y, value);
                }
            }
        }

        private static void DrawEquipmentFallback(Texture2D texture, MoreEquipmentDefinition definition)
        {
            Color ore = new Color(definition.Color.r, definition.Color.g, definition.Color.b, 1f);
            Color wood = new Color(0.48f, 0.34f, 0.21f, 1f);

            // Only "Sword" has its own shape. Every other kind, including pickaxe and axe, gets
            // the same shaft-and-head drawing.
            if (definition.Kind == "Sword")
            {
                for (int y = 6; y < 28; y++)
                {
                    for (int x = 14; x < 18; x++)
                    {
                        texture.SetPixel(x, y, Color.Lerp(ore * 0.68f, Color.white, ((x + y) % 7) / 18f));
                    }
                }

                // The crossguard is drawn after the blade and overwrites its pixels on rows 11–12.
                // The grip then overwrites columns 15–16 below. Because SetPixel's origin is the
                // bottom-left, the blade points up.
                for (int x = 9; x < 23; x++)
                {
                    texture.SetPixel(x, 11, wood);
                    texture.SetPixel(x, 12, wood);
                }

                for (int y = 3; y < 12; y++)
                {
                    texture.SetPixel(15, y, wood);
                    texture.SetPixel(16, y, wood);
                }

                return;
            }

            // A two-pixel wooden shaft from y = 4 up to 22.
            for (int y = 4; y < 23; y++)
            {
                texture.SetPixel(15, y, wood);
                texture.SetPixel(16, y, wood);
            }

            // The ore head covers rows 20–24 and is drawn after the shaft, so it hides the shaft's
            // top three rows.
            for (int y = 20; y < 25; y++)
            {
                for (int x = 7; x < 25; x++)
                {
                    texture.SetPixel(x, y, Color.Lerp(ore * 0.68f, Color.white, ((x + y) % 7) / 18f));
                }
            }
        }
    }
}
