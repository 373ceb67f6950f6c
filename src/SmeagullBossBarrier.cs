/*
 * Draws a translucent, pulsing sphere above a mob while its shield is up. SetBarrier builds the
 * sphere and its material on first enable, retints that material on every call, and destroys the
 * sphere on disable. Update rescales the sphere around BarrierScale while it exists, and OnDestroy
 * releases both the sphere and the material.
 */
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckSmeagullBarrierVisual : MonoBehaviour
    {
        private GameObject orb;
        private Material material;

        public void SetBarrier(bool enabled, Color color)
        {
            // Disabling destroys only the sphere, so a later enable goes through CreateOrb again
            // and builds a new sphere and material.
            if (!enabled)
            {
                if (orb != null) Destroy(orb);
                orb = null;
                return;
            }
            if (orb == null) CreateOrb();
            if (material != null)
            {
                // Alpha is fixed at 0.18 whatever the given color is. Emission uses the full color
                // boosted 2.2 times, but only where the shader exposes that property.
                Color tint = new Color(color.r, color.g, color.b, 0.18f);
                material.color = tint;
                if (material.HasProperty("_EmissionColor"))
                    material.SetColor("_EmissionColor", color * 2.2f);
            }
        }

        private void CreateOrb()
        {
            orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            orb.name = "Smeagull Support Barrier";
            orb.transform.SetParent(transform, false);
            orb.transform.localPosition = Vector3.up * 2.4f;
            orb.transform.localScale = OtherMuckSmeagullBoulderPolicy.BarrierScale;
            Collider collider = orb.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            Renderer renderer = orb.GetComponent<Renderer>();
            Shader shader = Shader.Find("Legacy Shaders/Transparent/Diffuse") ??
                Shader.Find("Sprites/Default");
            material = new Material(shader);
            material.EnableKeyword("_EMISSION");
            // Queue 3100 sorts after the default transparent queue of 3000.
            material.renderQueue = 3100;
            renderer.material = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private void Update()
        {
            if (orb == null) return;
            // Scale swings by ±3.5% at 3.2 rad/s. For example, the 16.25 width varies between
            // about 15.68 and 16.82.
            float pulse = 1f + Mathf.Sin(Time.time * 3.2f) * 0.035f;
            orb.transform.localScale = OtherMuckSmeagullBoulderPolicy.BarrierScale * pulse;
        }

        private void OnDestroy()
        {
            if (orb != null) Destroy(orb);
            if (material != null) Destroy(material);
        }
    }
}
