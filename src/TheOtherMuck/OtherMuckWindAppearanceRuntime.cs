/*
 * A single persistent controller is created on the first NotifyPlayerStatusReady call, and later
 * calls only retarget it. Each LateUpdate it looks up the player's windParticles root again. When
 * that root changes, it destroys the materials it made earlier and gives every particle renderer
 * under the new root freshly built white materials. Every frame it then sets white colours on the
 * particle modules and on the current materials, so any later recolouring is overwritten within
 * that frame. Alpha is kept throughout, so fades and transparency still work.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheOtherMuck
{
    /// <summary>
    /// Follows the player status wind particles and forces them to use white materials and white colours.
    /// </summary>
    internal static class OtherMuckWindAppearanceRuntime
    {
        /// <summary>
        /// Owns every material it creates in ownedMaterials and destroys them when the root changes
        /// or the controller is destroyed.
        /// </summary>
        private sealed class OtherMuckWindAppearanceController : MonoBehaviour
        {
            private PlayerStatus playerStatus;
            private GameObject currentRoot;
            private readonly List<Material> ownedMaterials = new List<Material>();

            public void SetPlayerStatus(PlayerStatus status)
            {
                playerStatus = status;
                RefreshRoot();
            }

            /// <summary>
            /// Falls back to PlayerStatus.Instance whenever the stored status is unset or has been
            /// destroyed.
            /// </summary>
            private void LateUpdate()
            {
                if (playerStatus == null)
                    playerStatus = PlayerStatus.Instance;
                RefreshRoot();
                OtherMuckWindAppearanceRuntime.EnforceWhite(currentRoot);
            }

            /// <summary>
            /// Materials are only rebuilt when the root object actually changes, so the per-frame
            /// call allocates nothing in the usual case.
            /// </summary>
            private void RefreshRoot()
            {
                GameObject nextRoot = playerStatus != null ? playerStatus.windParticles : null;
                if (nextRoot == currentRoot)
                    return;
                // Releases before switching roots, so materials made for the old root are
                // destroyed even when the new root is null.
                ReleaseMaterials();
                currentRoot = nextRoot;
                OtherMuckWindAppearanceRuntime.ApplyToRoot(currentRoot, ownedMaterials);
            }

            private void OnDestroy()
            {
                ReleaseMaterials();
                currentRoot = null;
                // The identity check stops an older controller, destroyed after a newer one
                // replaced it, from clearing the newer static reference.
                if (OtherMuckWindAppearanceRuntime.controller == this)
                    OtherMuckWindAppearanceRuntime.controller = null;
            }

            private void ReleaseMaterials()
            {
                for (int i = 0; i < ownedMaterials.Count; i++)
                {
                    if (ownedMaterials[i] != null)
                        Destroy(ownedMaterials[i]);
                }
                ownedMaterials.Clear();
            }
        }

        private static OtherMuckWindAppearanceController controller;

        public static void NotifyPlayerStatusReady(PlayerStatus status)
        {
            if (status == null)
                return;
            // Created lazily and kept across scene loads.
            if (controller == null)
            {
                GameObject behaviourObject = new GameObject("The Other Muck Wind Appearance");
                Object.DontDestroyOnLoad(behaviourObject);
                controller = behaviourObject.AddComponent<OtherMuckWindAppearanceController>();
            }
            controller.SetPlayerStatus(status);
        }

        /// <summary>
        /// Object.Destroy is deferred to the end of the frame, but the static is cleared at once. A
        /// notify call in the same frame therefore builds a new controller, and the old one's
        /// OnDestroy leaves it alone because of the identity check.
        /// </summary>
        public static void Reset()
        {
            if (controller != null)
            {
                Object.Destroy(controller.gameObject);
                controller = null;
            }
        }

        /// <summary>
        /// Includes inactive children. Each renderer gets two new materials added to
        /// ownedMaterials, and whoever passes the list must destroy them.
        /// </summary>
        public static void ApplyToRoot(GameObject root, IList<Material> ownedMaterials)
        {
            if (root == null)
                return;

            ParticleSystemRenderer[] renderers = root.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
                ConfigureRenderer(renderers[i], ownedMaterials);

            EnforceWhite(root);
        }

        /// <summary>
        /// The particle module structs write through to their system when assigned, so these
        /// assignments change the live systems. Every colour's alpha is kept.
        /// </summary>
        public static void EnforceWhite(GameObject root)
        {
            if (root == null)
                return;

            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem system = systems[i];
                if (system == null)
                    continue;
                ParticleSystem.MainModule main = system.main;
                main.startColor = ForceWhite(main.startColor);
                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = system.colorOverLifetime;
                colorOverLifetime.color = ForceWhite(colorOverLifetime.color);
                ParticleSystem.ColorBySpeedModule colorBySpeed = system.colorBySpeed;
                colorBySpeed.color = ForceWhite(colorBySpeed.color);
            }

            ParticleSystemRenderer[] renderers = root.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                ParticleSystemRenderer renderer = renderers[i];
                if (renderer == null)
                    continue;
                // Edits sharedMaterial directly. For renderers set up by ConfigureRenderer, that
                // is the owned white material assigned there.
                ApplyWhiteMaterialState(renderer.sharedMaterial);
                ApplyWhiteMaterialState(renderer.trailMaterial);
            }
        }

        /// <summary>
        /// Keeps alpha and replaces the colour with white. For example, Color(0.2, 0.5, 0.9, 0.4)
        /// becomes (1, 1, 1, 0.4). Gradients keep their alpha keys and get white colour keys at 0
        /// and 1. RandomColor needs its mode set again because the single-gradient constructor sets
        /// Gradient mode, and the default branch covers Gradient mode itself.
        /// </summary>
        internal static ParticleSystem.MinMaxGradient ForceWhite(ParticleSystem.MinMaxGradient source)
        {
            switch (source.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(WhiteWithAlpha(source.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(WhiteWithAlpha(source.colorMin), WhiteWithAlpha(source.colorMax));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(CloneWhiteGradient(source.gradientMin), CloneWhiteGradient(source.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    {
                        ParticleSystem.MinMaxGradient replacement = new ParticleSystem.MinMaxGradient(CloneWhiteGradient(source.gradient));
                        replacement.mode = ParticleSystemGradientMode.RandomColor;
                        return replacement;
                    }
                default:
                    return new ParticleSystem.MinMaxGradient(CloneWhiteGradient(source.gradient));
            }
        }

        /// <summary>
        /// Uses the first of three shaders that Shader.Find returns. The trail keeps its own
        /// texture and falls back to the base texture when it has none. Shadows, light probes,
        /// reflection probes and dynamic occlusion are turned off for these renderers.
        /// </summary>
        private static void ConfigureRenderer(ParticleSystemRenderer renderer, IList<Material> ownedMaterials)
        {
            if (renderer == null)
                return;

            Shader shader = Shader.Find("Sprites/Default")
                            ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                            ?? Shader.Find("Particles/Additive");
            Material source = renderer.sharedMaterial;
            Material sourceTrail = renderer.trailMaterial;
            Texture baseTexture = source != null ? source.mainTexture : null;
            Texture trailTexture = sourceTrail != null && sourceTrail.mainTexture != null ? sourceTrail.mainTexture : baseTexture;

            Material white = CreateWhiteMaterial(shader, baseTexture, "Other Muck White Vanilla Wind Material", ownedMaterials);
            Material whiteTrail = CreateWhiteMaterial(shader, trailTexture, "Other Muck White Vanilla Wind Trail Material", ownedMaterials);
            renderer.material = white;
            renderer.trailMaterial = whiteTrail;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.allowOcclusionWhenDynamic = false;
        }

        /// <summary>
        /// A null list is allowed, but the material is then not tracked for release.
        /// </summary>
        private static Material CreateWhiteMaterial(Shader shader, Texture texture, string materialName, IList<Material> ownedMaterials)
        {
            Material material = new Material(shader);
            material.name = materialName;
            material.mainTexture = texture;
            ApplyWhiteMaterialState(material);
            if (ownedMaterials != null)
                ownedMaterials.Add(material);
            return material;
        }

        /// <summary>
        /// Sets the main colour and any _Color or _TintColor property to white. Emission gets the
        /// policy's wind colour rather than white, with the keyword enabled so it takes effect.
        /// </summary>
        private static void ApplyWhiteMaterialState(Material material)
        {
            if (material == null)
                return;
            material.color = Color.white;
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", Color.white);
            if (material.HasProperty("_TintColor"))
                material.SetColor("_TintColor", Color.white);
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", OtherMuckStormWindPolicy.WindParticleEmissionColor);
            }
        }

        /// <summary>
        /// A null source or one with no alpha keys yields a fully opaque gradient, alpha 1 at both
        /// ends; otherwise the source alpha keys are kept unchanged.
        /// </summary>
        private static Gradient CloneWhiteGradient(Gradient source)
        {
            Gradient gradient = new Gradient();
            GradientAlphaKey[] alphaKeys = source != null
                ? source.alphaKeys
                : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
            if (alphaKeys.Length == 0)
                alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                alphaKeys
            );
            return gradient;
        }

        private static Color WhiteWithAlpha(Color source)
        {
            return new Color(1f, 1f, 1f, source.a);
        }
    }
}
