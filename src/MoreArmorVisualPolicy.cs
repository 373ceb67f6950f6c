/*
 * Maps an armor set definition to render settings. A set named Titanium, in any letter case, gets
 * a fixed silver color, 0.08 metallic, 0.84 gloss, a solid texture and the preview-safe material
 * flag. Every other set uses its own Color with 0.25 metallic and 0.58 gloss, and a null set gets
 * white.
 */
namespace MoreMod
{
    using System;

    public static class MoreArmorVisualPolicy
    {
        private static readonly UnityEngine.Color TitaniumSilver =
            new UnityEngine.Color(0.66f, 0.69f, 0.72f, 1f);

        public static UnityEngine.Color GetArmorColor(MoreArmorSetDefinition set)
        {
            if (IsTitanium(set))
            {
                return TitaniumSilver;
            }

            return set == null ? UnityEngine.Color.white : set.Color;
        }

        public static float GetMetallic(MoreArmorSetDefinition set)
        {
            return IsTitanium(set) ? 0.08f : 0.25f;
        }

        public static float GetGlossiness(MoreArmorSetDefinition set)
        {
            return IsTitanium(set) ? 0.84f : 0.58f;
        }

        public static bool ShouldUseSolidArmorTexture(MoreArmorSetDefinition set)
        {
            return IsTitanium(set);
        }

        public static bool ShouldForcePreviewSafeMaterial(MoreArmorSetDefinition set)
        {
            return IsTitanium(set);
        }

        private static bool IsTitanium(MoreArmorSetDefinition set)
        {
            // A null set is never Titanium, so every getter here accepts null.
            return set != null && string.Equals(set.SetName, "Titanium", StringComparison.OrdinalIgnoreCase);
        }
    }
}
