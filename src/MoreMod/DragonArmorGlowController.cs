/*
 * Adds one red point light as a child object and switches it on or off. EnsureGlow builds it on
 * the first call and re-enables it later; HideGlow only disables it, so HideGlow before EnsureGlow
 * does nothing.
 */
using UnityEngine;

namespace MoreMod
{
    public sealed class DragonArmorGlowController : MonoBehaviour
    {
        private Light glow;

        public void EnsureGlow()
        {
            if (glow != null)
            {
                glow.enabled = true;
                return;
            }

            var lightObject = new GameObject("Dragon Armor Glow");
            // Passing false keeps local rather than world values, so the next line places the
            // light 1.2 units above this object.
            lightObject.transform.SetParent(transform, false);
            lightObject.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            glow = lightObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.08f, 0.02f, 1f);
            glow.range = 6f;
            glow.intensity = 0.9f;
        }

        public void HideGlow()
        {
            if (glow != null)
            {
                glow.enabled = false;
            }
        }
    }
}
