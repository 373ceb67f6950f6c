/*
 * Tints the renderers under this object toward a color and adds a point light above it while the
 * glow is on. When the glow is turned off or the component is destroyed, the saved colors are put
 * back. The first time a material is tinted, its original color and emission go into two
 * dictionaries. Later calls while the glow is on blend from those saved values, not from an
 * earlier tint.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckEncounterGlow : MonoBehaviour
    {
        private GameObject lightObject;
        /// <summary>
        /// Turning the glow off restores the materials and removes the light. Turning it on again
        /// with a new color retints the materials and recolors the existing light instead of making
        /// a second one.
        /// </summary>
        public void SetGlow(bool enabled, Color color)
        {
            if (enabled) { ApplyMaterials(color); EnsureLight(color); return; }
            RestoreMaterials();
            if (lightObject != null) Destroy(lightObject);
            lightObject = null;
        }
        private void ApplyMaterials(Color color)
        {
            // The true argument includes inactive children, so they are tinted and later restored
            // too.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                foreach (Material material in renderer.materials)
                {
                    if (material == null) continue;
                    if (material.HasProperty("_Color"))
                    {
                        if (!originalColors.ContainsKey(material)) originalColors[material] = material.color;
                        // Blends 48% from the saved original toward the glow color: white (1,1,1)
                        // with red (1,0,0) gives (1, 0.52, 0.52).
                        material.color = Color.Lerp(originalColors[material], color, 0.48f);
                    }
                    if (material.HasProperty("_EmissionColor"))
                    {
                        if (!originalEmission.ContainsKey(material)) originalEmission[material] = material.GetColor("_EmissionColor");
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", color * 1.9f);
                    }
                }
            }
        }
        private void EnsureLight(Color color)
        {
            if (lightObject == null)
            {
                lightObject = new GameObject("Smeagull Shield Glow");
                lightObject.transform.SetParent(transform, false);
                lightObject.transform.localPosition = Vector3.up * 2.2f;
            }
            Light encounterLight = lightObject.GetComponent<Light>() ?? lightObject.AddComponent<Light>();
            encounterLight.type = LightType.Point; encounterLight.color = color; encounterLight.range = 11f; encounterLight.intensity = 4.5f;
        }
        private void RestoreMaterials()
        {
            foreach (var pair in originalColors)
                if (pair.Key != null && pair.Key.HasProperty("_Color")) pair.Key.color = pair.Value;
            foreach (var pair in originalEmission)
                if (pair.Key != null && pair.Key.HasProperty("_EmissionColor")) pair.Key.SetColor("_EmissionColor", pair.Value);
            // Clearing lets the next enable capture fresh originals instead of reusing stale ones.
            originalColors.Clear(); originalEmission.Clear();
        }
        /// <summary>
        /// Restoring here keeps tinted materials from outliving the component.
        /// </summary>
        private void OnDestroy() { RestoreMaterials(); }
        private readonly Dictionary<Material, Color> originalColors = new Dictionary<Material, Color>();
        private readonly Dictionary<Material, Color> originalEmission = new Dictionary<Material, Color>();
    }
}
