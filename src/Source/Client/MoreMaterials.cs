/*
 * Builds runtime Unity materials and small procedural textures for ore nodes, equipment and
 * obsidian stations. Each public Create method either creates or copies a material, sets tint,
 * gloss, metal and emission, and attaches a texture generated here, so every call returns a new
 * Material. Only the station emission mask is cached and shared. The equipment path recolors the
 * fallback material's own texture pixel by pixel through the recolor policy, and falls back to a
 * generated pattern when that texture is missing or cannot be read on the CPU. Obsidian colors and
 * the highlight pattern come from the visual profile and shimmer types.
 */
using UnityEngine;

namespace MoreMod
{
    internal static class MoreMaterials
    {
        /// <summary>
        /// Built on the first station material whose shader has _EmissionColor, then reused by all
        /// later ones. It is a linear-space 64x64 mask, point-filtered and tiling, so each
        /// highlight texel stays hard-edged.
        /// </summary>
        private static Texture2D stationEmissionMask;

        public static Material CreateShinyTransparentMaterial(Material fallback, Color color, string materialName)
        {
            // Tries Standard first, then a copy of the fallback, then Diffuse. On the Standard
            // path the fallback's textures and settings are ignored entirely.
            Shader shader = Shader.Find("Standard");
            Material material = shader != null
                ? new Material(shader)
                : fallback != null
                    ? new Material(fallback)
                    : new Material(Shader.Find("Diffuse"));

            material.name = materialName;
            material.color = color;
            material.SetFloat("_Glossiness", 0.92f);
            material.SetFloat("_Metallic", 0.15f);
            material.EnableKeyword("_EMISSION");
            // Emission is 22% of the tint with alpha forced to 1. For example, a tint of (0.5,
            // 0.2, 0.9, 0.4) emits rgb (0.11, 0.044, 0.198), so even a nearly transparent color
            // still glows.
            material.SetColor("_EmissionColor", new Color(color.r, color.g, color.b, 1.0f) * 0.22f);
            ConfigureTransparent(material);
            // Every facet texel carries the tint's alpha, and Standard multiplies texture alpha by
            // color alpha, so the effective opacity is color.a squared: 0.6 becomes 0.36.
            material.mainTexture = CreateFacetTexture(color);
            return material;
        }

        public static void ApplyToRenderer(Renderer renderer, Color color, string materialName)
        {
            if (renderer == null)
            {
                return;
            }

            // A new material and a new facet texture are made for each renderer this is called on.
            // Nothing is shared between calls.
            Material material = CreateShinyTransparentMaterial(renderer.sharedMaterial, color, materialName);
            // Reading materials gives one slot per submesh. Every slot is overwritten with the
            // same new material, so multi-material meshes end up uniformly tinted.
            Material[] materials = renderer.materials;
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = material;
            }
            renderer.materials = materials;
        }

        public static Material CreateEquipmentMaterial(Material fallback, Color color, string materialName)
        {
            // Unlike the shiny path, this copies the fallback, so its shader and settings are kept
            // and only the values below change.
            var material = fallback != null ? new Material(fallback) : new Material(Shader.Find("Standard"));
            material.name = materialName;
            material.mainTexture = CreateRecoloredAdamantiteTexture(fallback != null ? fallback.mainTexture as Texture2D : null, color);
            // The tint is already baked into the recolored texture, so color stays white to avoid
            // tinting it a second time.
            material.color = Color.white;
            material.SetFloat("_Glossiness", 0.72f);
            material.SetFloat("_Metallic", 0.35f);
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color * 0.08f);
            return material;
        }

        public static Material CreateSolidMaterial(Material fallback, Color color, string materialName, float metallic, float glossiness)
        {
            var material = fallback != null ? new Material(fallback) : new Material(Shader.Find("Standard"));
            material.name = materialName;
            material.color = new Color(color.r, color.g, color.b, 1.0f);
            // Each property is guarded because a copied fallback may use a shader that lacks it.
            // Clearing _MainTex leaves the flat opaque color as the only albedo.
            if (material.HasProperty("_MainTex"))
            {
                material.mainTexture = null;
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", metallic);
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", glossiness);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
            }

            return material;
        }

        public static Material CreateObsidianStationMaterial(Material fallback, string materialName)
        {
            Color color = MoreObsidianVisualProfile.Tint;
            Shader shader = Shader.Find("Standard");
            Material material = shader != null
                ? new Material(shader)
                : fallback != null
                    ? new Material(fallback)
                    : new Material(Shader.Find("Diffuse"));
            material.name = materialName;
            material.color = new Color(color.r, color.g, color.b, 1.0f);
            if (material.HasProperty("_MainTex"))
            {
                // A fallback texture is reused under the tint. Otherwise the generated texture
                // already contains the tint, so color is reset to white to avoid darkening it
                // twice.
                if (fallback != null && fallback.mainTexture != null)
                {
                    material.mainTexture = fallback.mainTexture;
                }
                else
                {
                    material.mainTexture = CreateObsidianStationTexture(color);
                    material.color = Color.white;
                }
            }
            if (material.HasProperty("_Metallic"))
            {
                // These values match the profile's Metallic and Glossiness constants.
                material.SetFloat("_Metallic", 0.18f);
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.82f);
            }
            if (material.HasProperty("_SpecColor"))
            {
                material.SetColor("_SpecColor", new Color(0.32f, 0.32f, 0.31f, 1.0f));
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                if (stationEmissionMask == null)
                {
                    stationEmissionMask = new Texture2D(64, 64, TextureFormat.RGBA32, false, true);
                    stationEmissionMask.name = "ObsidianStationSparseEmission";
                    stationEmissionMask.filterMode = FilterMode.Point;
                    stationEmissionMask.wrapMode = TextureWrapMode.Repeat;
                    for (int y = 0; y < 64; y++)
                    {
                        for (int x = 0; x < 64; x++)
                        {
                            // Each texel is white scaled by the profile's highlight strength of 0,
                            // 0.45 or 0.75, so only a sparse set of texels emits.
                            stationEmissionMask.SetPixel(x, y, Color.white * MoreObsidianVisualProfile.StationHighlight(x, y));
                        }
                    }
                    // Applying with makeNoLongerReadable set to true frees the CPU copy, so the
                    // cached mask cannot be edited with SetPixel afterwards.
                    stationEmissionMask.Apply(false, true);
                }
                material.SetTexture("_EmissionMap", stationEmissionMask);
                // Starts at the value MoreObsidianShimmer writes at time zero, which is the base
                // station color scaled by 0.8.
                material.SetColor("_EmissionColor", MoreObsidianShimmer.Emission(0f));
            }
            return material;
        }

        private static Texture2D CreateObsidianStationTexture(Color color)
        {
            Texture2D texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            texture.name = "ObsidianStationTexture";
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Repeat;
            for (int y = 0; y < texture.height; y++)
            {
                for (int x = 0; x < texture.width; x++)
                {
                    // Worked texel at (2, 2): the diagonal term is 0.055 because 4 % 4 is 0. The
                    // mineral term is (14 + 10) % 11 = 2, giving 0.2 * 0.035 = 0.007. A red
                    // channel of 0.055 therefore becomes 0.117.
                    float diagonalNoise = ((x + y) % 4 == 0) ? 0.055f : 0.0f;
                    float mineralNoise = ((x * 7 + y * 5) % 11) / 10.0f * 0.035f;
                    Color pixel = new Color(
                        Mathf.Clamp01(color.r + diagonalNoise + mineralNoise),
                        Mathf.Clamp01(color.g + diagonalNoise + mineralNoise),
                        Mathf.Clamp01(color.b + diagonalNoise + mineralNoise),
                        1.0f);
                    texture.SetPixel(x, y, pixel);
                }
            }
            texture.Apply(false, true);
            return texture;
        }

        private static Texture2D CreateFacetTexture(Color color)
        {
            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Repeat;

            for (int y = 0; y < texture.height; y++)
            {
                for (int x = 0; x < texture.width; x++)
                {
                    // Sparkle runs from 0 to 1 in a diagonal pattern. At (1, 2) it is (5 + 6) % 13
                    // / 12 = 0.917, which blends 32% of the way from the 72%-darkened tint toward
                    // white.
                    float sparkle = ((x * 5 + y * 3) % 13) / 12.0f;
                    Color pixel = Color.Lerp(color * 0.72f, Color.white, sparkle * 0.35f);
                    // Alpha is restored from the tint because both the darkening and Lerp change
                    // it.
                    pixel.a = color.a;
                    texture.SetPixel(x, y, pixel);
                }
            }

            texture.Apply(false, true);
            return texture;
        }

        private static Texture2D CreateRecoloredAdamantiteTexture(Texture2D sourceTexture, Color color)
        {
            if (sourceTexture == null)
            {
                return CreateEquipmentFallbackTexture(color);
            }

            try
            {
                Color[] pixels = sourceTexture.GetPixels();
                Texture2D recolored = new Texture2D(sourceTexture.width, sourceTexture.height, TextureFormat.RGBA32, false);
                recolored.name = "RecoloredEquipmentTexture";
                // Filter and wrap modes are copied so the recolored texture samples like the
                // source.
                recolored.filterMode = sourceTexture.filterMode;
                recolored.wrapMode = sourceTexture.wrapMode;

                for (int i = 0; i < pixels.Length; i++)
                {
                    Color pixel = pixels[i];
                    // GetPixels returns rows from the bottom, left to right, so the index modulo
                    // width is the column. horizontal maps that column to 0 at the left edge and 1
                    // at the right; for example, column 15 of 16 gives 1.0. A width of 1 gives 0,
                    // which avoids dividing by zero.
                    int x = i % sourceTexture.width;
                    float horizontal = sourceTexture.width <= 1 ? 0.0f : x / (float)(sourceTexture.width - 1);
                    pixels[i] = MoreEquipmentRecolorPolicy.RecolorTexturePixel(pixel, color, horizontal);
                }

                recolored.SetPixels(pixels);
                recolored.Apply(false, true);
                return recolored;
            }
            catch (UnityException)
            {
                // Some game textures ship without CPU-readable data. Use a recolorable fallback.
                return CreateEquipmentFallbackTexture(color);
            }
        }

        private static Texture2D CreateEquipmentFallbackTexture(Color color)
        {
            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Repeat;

            for (int y = 0; y < texture.height; y++)
            {
                for (int x = 0; x < texture.width; x++)
                {
                    // The policy receives the coordinates and size, so it decides the whole
                    // pattern. This method only fills a 16x16 point-filtered tile.
                    texture.SetPixel(x, y, MoreEquipmentRecolorPolicy.CreateFallbackEquipmentPixel(
                        color, x, y, texture.width, texture.height));
                }
            }

            texture.Apply(false, true);
            return texture;
        }

        private static void ConfigureTransparent(Material material)
        {
            // Switches the Standard shader into transparent blending: source-alpha blending, no
            // depth writes, and the alpha-blend keyword on with the other two off. Queue 3000 is
            // the Transparent queue, which is drawn after opaque geometry.
            material.SetFloat("_Mode", 3.0f);
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            material.SetInt("_ZWrite", 0);
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.renderQueue = 3000;
        }
    }
}
