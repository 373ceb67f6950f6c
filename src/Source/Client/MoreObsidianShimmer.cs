/*
 * Animates emission each frame on every renderer under its object, including inactive ones, using
 * the station shimmer curve. Writes go through a MaterialPropertyBlock, so they change only
 * per-renderer overrides and leave shared materials untouched.
 */
using UnityEngine;

namespace MoreMod
{
    public sealed class MoreObsidianShimmer : MonoBehaviour
    {
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private Renderer[] surfaces;
        private MaterialPropertyBlock block;

        public static Color Emission(float time)
        {
            return MoreObsidianVisualProfile.Emission(time, true);
        }

        private void Awake()
        {
            surfaces = GetComponentsInChildren<Renderer>(true);
            block = new MaterialPropertyBlock();
        }

        private void Update()
        {
            foreach (Renderer surface in surfaces)
            {
                if (surface == null)
                {
                    continue;
                }
                // Reading the block first keeps any other overrides already set on this renderer.
                surface.GetPropertyBlock(block);
                block.SetColor(EmissionId, Emission(Time.time));
                surface.SetPropertyBlock(block);
            }
        }
    }
}
