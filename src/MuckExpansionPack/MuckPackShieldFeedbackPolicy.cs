/*
 * Chooses and plays the feedback for a shield impact. MuckPackShieldFeedbackPolicy holds pure
 * lookups per impact kind (label, volume, duration, recoil strength, flash colour) and the fade
 * and recoil curves. MuckPackShieldFeedbackRuntime keeps one active effect in static state: Play
 * records its kind and start time and lazily builds an overlay canvas, a particle and audio
 * object, and a rim mesh over the shield. Tick, called each frame with the shield renderer, fades
 * these and ends the effect after its duration, and the recoil getters read the same clock.
 * Cleanup destroys what was built so the next Play rebuilds it.
 */
using UnityEngine;

namespace MuckExpansionPack
{
    internal sealed class MuckPackShieldVisualAsset
    {
        public UnityEngine.Mesh Mesh;
        public UnityEngine.Material Material;
    }

    public static class MuckPackShieldFeedbackPolicy
    {
        public static string GetImpactLabel(MuckPackShieldImpactKind kind)
        {
            switch (kind)
            {
                case MuckPackShieldImpactKind.Block: return "BLOCKED";
                case MuckPackShieldImpactKind.Parry: return "PERFECT BLOCK";
                case MuckPackShieldImpactKind.GuardBreak: return "WEAK BLOCK";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Only block, parry and guard break are synchronized, and ShouldPlaySound follows the same
        /// rule.
        /// </summary>
        public static bool ShouldSynchronizeImpact(MuckPackShieldImpactKind kind)
        {
            return kind == MuckPackShieldImpactKind.Block
                || kind == MuckPackShieldImpactKind.Parry
                || kind == MuckPackShieldImpactKind.GuardBreak;
        }

        /// <summary>
        /// The remote flag does not change the answer here or in ShouldShowFlash.
        /// </summary>
        public static bool ShouldShowRecoil(bool remote)
        {
            return true;
        }

        public static bool ShouldShowFlash(bool remote)
        {
            return true;
        }

        public static bool ShouldPlaySound(MuckPackShieldImpactKind kind)
        {
            return ShouldSynchronizeImpact(kind);
        }

        /// <summary>
        /// Remote impacts start quieter, then block and parry get a 25% boost that guard break does
        /// not. A local parry plays at 1.25, a local block at 1.1 and a remote guard break at 0.68.
        /// </summary>
        public static float GetSoundVolume(MuckPackShieldImpactKind kind, bool remote)
        {
            var volume = remote
                ? kind == MuckPackShieldImpactKind.Parry ? 0.85f : 0.68f
                : kind == MuckPackShieldImpactKind.Parry ? 1.00f : 0.88f;
            return kind == MuckPackShieldImpactKind.Block || kind == MuckPackShieldImpactKind.Parry
                ? volume * 1.25f
                : volume;
        }

        /// <summary>
        /// Text and sparks are shown only for local impacts.
        /// </summary>
        public static bool ShouldShowText(bool remote)
        {
            return !remote;
        }

        public static bool ShouldEmitSparks(bool remote)
        {
            return !remote;
        }

        /// <summary>
        /// Guard break lasts longest and also has the strongest recoil below.
        /// </summary>
        public static float GetDuration(MuckPackShieldImpactKind kind)
        {
            switch (kind)
            {
                case MuckPackShieldImpactKind.Block: return 0.26f;
                case MuckPackShieldImpactKind.Parry: return 0.34f;
                case MuckPackShieldImpactKind.GuardBreak: return 0.40f;
                default: return 0f;
            }
        }

        public static float GetRecoilStrength(MuckPackShieldImpactKind kind)
        {
            switch (kind)
            {
                case MuckPackShieldImpactKind.Block: return 0.11f;
                case MuckPackShieldImpactKind.Parry: return 0.16f;
                case MuckPackShieldImpactKind.GuardBreak: return 0.22f;
                default: return 0f;
            }
        }

        public static Color GetFlashColor(MuckPackShieldImpactKind kind)
        {
            switch (kind)
            {
                case MuckPackShieldImpactKind.Block: return new Color(0.55f, 0.95f, 1f, 1f);
                case MuckPackShieldImpactKind.Parry: return new Color(1f, 0.84f, 0.28f, 1f);
                case MuckPackShieldImpactKind.GuardBreak: return new Color(1f, 0.18f, 0.12f, 1f);
                default: return Color.clear;
            }
        }

        /// <summary>
        /// Alpha falls linearly from 1 to 0, and a non-positive duration gives 0 at once. For
        /// example, 0.13 s into a 0.26 s block gives 0.5.
        /// </summary>
        public static float GetFadeAlpha(float elapsed, float duration)
        {
            if (duration <= 0f || elapsed >= duration) return 0f;
            return 1f - Mathf.Clamp01(elapsed / duration);
        }

        public static Vector3 GetRecoilOffset(
            MuckPackShieldImpactKind kind,
            float normalizedTime)
        {
            // This is a half sine over normalized time: zero at the start and end, peaking at the
            // midpoint. Clamping makes times past the end return to zero.
            var curve = Mathf.Sin(Mathf.Clamp01(normalizedTime) * Mathf.PI);
            // The push is along negative z by up to the kind's strength, so a guard break moves
            // 0.22 at mid-time.
            return Vector3.back * (GetRecoilStrength(kind) * curve);
        }

        public static Vector3 GetRecoilRotation(
            MuckPackShieldImpactKind kind,
            float normalizedTime)
        {
            var curve = Mathf.Sin(Mathf.Clamp01(normalizedTime) * Mathf.PI);
            // The tilt is -45 times strength on x and half that on z, so a parry at its peak gives
            // (-7.2, 0, 3.6).
            return new Vector3(
                -45f * GetRecoilStrength(kind) * curve,
                0f,
                22.5f * GetRecoilStrength(kind) * curve);
        }
    }

    internal static class MuckPackShieldFeedbackRuntime
    {
        /// <summary>
        /// A value of None means no effect is running, and Tick and the recoil getters return early
        /// on it.
        /// </summary>
        static MuckPackShieldImpactKind activeKind;
        /// <summary>
        /// Unscaled time keeps the effect running on time even when the game's time scale changes.
        /// </summary>
        static float startedAt;
        static float duration;
        static Canvas canvas;
        static CanvasGroup canvasGroup;
        static TMPro.TextMeshProUGUI impactText;
        static GameObject effectsRoot;
        static ParticleSystem particles;
        static ParticleSystemRenderer particleRenderer;
        static AudioSource audioSource;
        static AudioClip blockClip;
        static AudioClip parryClip;
        static AudioClip guardBreakClip;
        /// <summary>
        /// This is the renderer the rim was built for. Passing a different one makes ConfigureRim
        /// rebuild the rim.
        /// </summary>
        static MeshRenderer sourceRenderer;
        static GameObject rimObject;
        static MeshRenderer rimRenderer;
        static Material rimMaterial;

        public static void Play(MuckPackShieldImpactResult result, MeshRenderer shieldRenderer)
        {
            // A None result is ignored and leaves any running effect in place.
            if (result == null || result.Kind == MuckPackShieldImpactKind.None) return;
            // Any exception is logged as a warning instead of reaching the caller.
            try
            {
                // A new impact replaces the running one and restarts its clock.
                activeKind = result.Kind;
                startedAt = Time.unscaledTime;
                duration = MuckPackShieldFeedbackPolicy.GetDuration(activeKind);
                EnsureUi();
                EnsureEffects();
                ConfigureRim(shieldRenderer);
                var color = MuckPackShieldFeedbackPolicy.GetFlashColor(activeKind);
                impactText.text = MuckPackShieldBlockPolicy.FormatImpactText(result);
                impactText.color = color;
                canvasGroup.alpha = 1f;
                canvas.enabled = true;
                if (effectsRoot != null && shieldRenderer != null)
                {
                    // Effects are placed at the shield's bounds center. Without a renderer they
                    // stay where they were last placed.
                    effectsRoot.transform.position = shieldRenderer.bounds.center;
                    effectsRoot.transform.rotation = shieldRenderer.transform.rotation;
                }
                if (particles != null)
                {
                    var main = particles.main;
                    main.startColor = color;
                    // A parry emits 18 particles and other kinds emit 12, both under the
                    // 24-particle cap.
                    particles.Emit(activeKind == MuckPackShieldImpactKind.Parry ? 18 : 12);
                }
                if (audioSource != null)
                {
                    // The audio source is shared, so pitch is set on every play: lowered for guard
                    // break and reset to 1 otherwise.
                    audioSource.pitch = activeKind == MuckPackShieldImpactKind.GuardBreak ? 0.82f : 1f;
                    var clip = GetClip(activeKind);
                    // The remote flag is false because this runtime plays local feedback.
                    var volume = MuckPackShieldFeedbackPolicy.GetSoundVolume(activeKind, false);
                    audioSource.PlayOneShot(clip, volume);
                    MuckPackOffhandRuntime.LogShieldDiagnostic("Sound played: clip=" +
                        (clip != null ? clip.name : "<missing>") + ", volume=" + volume.ToString("0.00") + ".");
                }
                MuckPackOffhandRuntime.LogShieldDiagnostic("Local feedback started: kind=" + activeKind +
                    ", duration=" + duration.ToString("0.00") + ", renderer=" + (shieldRenderer != null) + ".");
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning("[MuckExpansionPack] Shield feedback could not play: " + exception.Message);
            }
        }

        public static void Tick(MeshRenderer shieldRenderer)
        {
            if (activeKind == MuckPackShieldImpactKind.None) return;
            var elapsed = Time.unscaledTime - startedAt;
            var alpha = MuckPackShieldFeedbackPolicy.GetFadeAlpha(elapsed, duration);
            if (canvasGroup != null) canvasGroup.alpha = alpha;
            if (impactText != null)
            {
                // The text rises from 62 to 86 units above center over the effect.
                impactText.rectTransform.anchoredPosition =
                    new Vector2(0f, 62f + 24f * Mathf.Clamp01(elapsed / duration));
            }
            if (rimMaterial != null)
            {
                var flash = MuckPackShieldFeedbackPolicy.GetFlashColor(activeKind);
                // Rim alpha peaks at 0.28 and emission at 1.4 times the flash colour, both
                // following the fade.
                rimMaterial.color = new Color(flash.r, flash.g, flash.b, 0.28f * alpha);
                if (rimMaterial.HasProperty("_EmissionColor"))
                    rimMaterial.SetColor("_EmissionColor", flash * (1.4f * alpha));
            }
            if (effectsRoot != null && shieldRenderer != null)
                effectsRoot.transform.position = shieldRenderer.bounds.center;
            // Once the fade is done, the canvas and rim are hidden.
            if (elapsed >= duration) StopActiveFeedback();
        }

        public static Vector3 GetRecoilOffset()
        {
            // The zero-duration check prevents dividing by zero.
            if (activeKind == MuckPackShieldImpactKind.None || duration <= 0f) return Vector3.zero;
            return MuckPackShieldFeedbackPolicy.GetRecoilOffset(
                activeKind,
                (Time.unscaledTime - startedAt) / duration);
        }

        public static Vector3 GetRecoilRotation()
        {
            if (activeKind == MuckPackShieldImpactKind.None || duration <= 0f) return Vector3.zero;
            return MuckPackShieldFeedbackPolicy.GetRecoilRotation(
                activeKind,
                (Time.unscaledTime - startedAt) / duration);
        }

        public static void Cleanup()
        {
            StopActiveFeedback();
            // Destroying the canvas object also removes the text, which is its child.
            if (canvas != null) UnityEngine.Object.Destroy(canvas.gameObject);
            if (effectsRoot != null) UnityEngine.Object.Destroy(effectsRoot);
            if (rimObject != null) UnityEngine.Object.Destroy(rimObject);
            if (blockClip != null) UnityEngine.Object.Destroy(blockClip);
            // parryClip is the shared Perfect_Block.wav that OtherMuckAudio caches: only let go of it.
            if (guardBreakClip != null) UnityEngine.Object.Destroy(guardBreakClip);
            // Every reference, parryClip included, is set to null so the Ensure methods and
            // GetClip build fresh objects on the next Play.
            canvas = null;
            canvasGroup = null;
            impactText = null;
            effectsRoot = null;
            particles = null;
            particleRenderer = null;
            audioSource = null;
            sourceRenderer = null;
            rimObject = null;
            rimRenderer = null;
            rimMaterial = null;
            blockClip = null;
            parryClip = null;
            guardBreakClip = null;
        }

        static void StopActiveFeedback()
        {
            // Only the state is reset here; the built objects stay for reuse.
            activeKind = MuckPackShieldImpactKind.None;
            duration = 0f;
            if (canvas != null) canvas.enabled = false;
            if (rimObject != null) rimObject.SetActive(false);
        }

        static void EnsureUi()
        {
            if (canvas != null) return;
            var uiObject = new GameObject("MuckExpansionPack Shield Impact", typeof(RectTransform));
            // The canvas survives scene loads, and only Cleanup removes it; the effects root below
            // is handled the same way.
            UnityEngine.Object.DontDestroyOnLoad(uiObject);
            canvas = uiObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 210 draws it above overlay canvases with a lower order.
            canvas.sortingOrder = 210;
            canvasGroup = uiObject.AddComponent<CanvasGroup>();
            // The overlay never takes clicks or focus.
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
            var textObject = new GameObject("Impact Text", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            // Passing false keeps the text's local layout values instead of preserving its world
            // position.
            textObject.transform.SetParent(uiObject.transform, false);
            impactText = textObject.GetComponent<TMPro.TextMeshProUGUI>();
            impactText.fontSize = 28f;
            impactText.fontStyle = TMPro.FontStyles.Bold;
            impactText.alignment = TMPro.TextAlignmentOptions.Center;
            impactText.raycastTarget = false;
            impactText.enableWordWrapping = false;
            impactText.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            impactText.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            impactText.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            impactText.rectTransform.sizeDelta = new Vector2(360f, 52f);
        }

        static void EnsureEffects()
        {
            if (effectsRoot != null) return;
            effectsRoot = new GameObject("MuckExpansionPack Shield Impact Effects");
            UnityEngine.Object.DontDestroyOnLoad(effectsRoot);
            particles = effectsRoot.AddComponent<ParticleSystem>();
            var main = particles.main;
            // With looping and emission off, particles appear only from the Emit call in Play.
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = 0.16f;
            main.startSpeed = 1.2f;
            main.startSize = 0.035f;
            main.maxParticles = 24;
            // World simulation keeps sparks where they were emitted when the shield moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = particles.emission;
            emission.enabled = false;
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.10f;
            particleRenderer = effectsRoot.GetComponent<ParticleSystemRenderer>();
            // If neither shader is found, the particle renderer keeps its default material.
            var shader = Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (particleRenderer != null && shader != null) particleRenderer.material = new Material(shader);
            audioSource = effectsRoot.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            // A spatial blend of 0 plays the sound as 2D, at the same volume wherever the listener
            // is.
            audioSource.spatialBlend = 0f;
        }

        static void ConfigureRim(MeshRenderer renderer)
        {
            if (renderer == null) return;
            // The rim is rebuilt when the shield renderer changes or the rim object has been
            // destroyed.
            if (sourceRenderer != renderer || rimObject == null)
            {
                if (rimObject != null) UnityEngine.Object.Destroy(rimObject);
                sourceRenderer = renderer;
                rimObject = new GameObject("Shield Rim Flash");
                rimObject.transform.SetParent(renderer.transform, false);
                // Scaling by 2.5% makes the copy sit just outside the shield surface.
                rimObject.transform.localScale = Vector3.one * 1.025f;
                var filter = renderer.GetComponent<MeshFilter>();
                // The shield's mesh is shared, and without a MeshFilter the rim has no mesh.
                rimObject.AddComponent<MeshFilter>().sharedMesh = filter != null ? filter.sharedMesh : null;
                rimRenderer = rimObject.AddComponent<MeshRenderer>();
                var shader = Shader.Find("Standard");
                if (shader != null)
                {
                    rimMaterial = new Material(shader);
                    // These settings switch the Standard shader to alpha-blended transparent
                    // rendering with no depth writes, drawn in the transparent queue.
                    rimMaterial.SetFloat("_Mode", 3f);
                    rimMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    rimMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    rimMaterial.SetInt("_ZWrite", 0);
                    rimMaterial.DisableKeyword("_ALPHATEST_ON");
                    rimMaterial.EnableKeyword("_ALPHABLEND_ON");
                    rimMaterial.EnableKeyword("_EMISSION");
                    rimMaterial.renderQueue = 3000;
                    rimRenderer.sharedMaterial = rimMaterial;
                }
            }
            if (rimObject != null) rimObject.SetActive(true);
        }

        static AudioClip GetClip(MuckPackShieldImpactKind kind)
        {
            // Clips are created on first use and cached. The parry clip is loaded from an embedded
            // resource, and the other two are synthesized.
            if (kind == MuckPackShieldImpactKind.Parry) return parryClip ?? (parryClip = TheOtherMuck.OtherMuckAudio.GetEmbeddedClip("Perfect_Block.wav"));
            if (kind == MuckPackShieldImpactKind.GuardBreak) return guardBreakClip ?? (guardBreakClip = CreateImpactClip("Shield Weak Block", 145f, 0.24f, 0.36f));
            return blockClip ?? (blockClip = CreateImpactClip("Shield Block", 520f, 0.16f, 0.28f));
        }

        internal static AudioClip CreateImpactClip(
            string name, float frequency, float seconds, float noiseAmount)
        {
            var sampleRate = 44100;
            // For example, the 0.16 s block clip has 7056 samples and the 0.24 s guard break clip
            // has 10584.
            var samples = Mathf.CeilToInt(sampleRate * seconds);
            var clip = AudioClip.Create(name, samples, 1, sampleRate, false);
            var data = new float[samples];
            // The noise generator is seeded from the name's hash code.
            var random = new System.Random(name.GetHashCode());
            for (var index = 0; index < samples; index++)
            {
                var time = index / (float)sampleRate;
                // The exponential decay drops the amplitude to about 0.11 by 0.1 s.
                var decay = Mathf.Exp(-22f * time);
                var tone = Mathf.Sin(Mathf.PI * 2f * frequency * time);
                var noise = ((float)random.NextDouble() * 2f - 1f) * noiseAmount;
                // The peak stays at or below 0.55 plus the noise amount, for example 0.83 for the
                // block clip.
                data[index] = (tone * 0.55f + noise) * decay;
            }
            clip.SetData(data, 0);
            return clip;
        }
    }
}
