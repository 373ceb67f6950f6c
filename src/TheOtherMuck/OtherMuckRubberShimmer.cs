/*
 * Animates the obsidian glow. Each frame, one emission colour is taken from
 * MoreObsidianVisualProfile at Time.time and written to every cached material that has an emission
 * property.
 */
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckRubberShimmer : MonoBehaviour
    {
        private Renderer[] renderers;

        private void Awake()
        {
            // Cached once, including inactive children; renderers added later are not animated.
            renderers = GetComponentsInChildren<Renderer>(true);
        }

        private void Update()
        {
            if (renderers == null)
            {
                return;
            }

            Color emission = MoreMod.MoreObsidianVisualProfile.Emission(Time.time, false);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                Material material = renderer.material;
                if (material == null || !material.HasProperty("_EmissionColor"))
                {
                    continue;
                }

                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", emission);
            }
        }
    }
}
