/*
 * Runs a one-shot, timed voyage sequence on its own game object. Begin starts a wind ramp and the
 * main voyage coroutine, which then starts the atmosphere blend, the lightning, the landing shake
 * and the screen fades at fixed offsets. After that it teleports the boat and players, crashes the
 * boat and hands off to the runtime before destroying itself. The waits add up to 2 + 20.5 + 4 + 1
 * + 1 + 1.6 = 30.1 seconds from Begin to the teleport step, the same length the wind ramp runs
 * for. Coroutine handles are kept in fields so the crash step, StopVoyageWind and OnDestroy can
 * stop whatever is still running. A static fallback fade canvas is shared by every instance and is
 * only built when no FadeScreen exists.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace TheOtherMuck
{
    internal sealed class OtherMuckVoyageController : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances and kept across scene loads, so it is built once and reused by
        /// later voyages.
        /// </summary>
        private static Canvas fallbackFadeCanvas;
        private static CanvasGroup fallbackFadeGroup;
        private Coroutine lightningRoutine;
        private Coroutine atmosphereRoutine;
        private Coroutine windRoutine;
        private OtherMuckStormWindController voyageWind;

        /// <summary>
        /// Nothing runs until Begin is called, and every coroutine started here stops if this
        /// component is destroyed.
        /// </summary>
        public void Begin()
        {
            voyageWind = OtherMuckStormWindController.Create();
            voyageWind.SetIntensity(0f);
            windRoutine = StartCoroutine(VoyageWindRoutine());
            StartCoroutine(VoyageRoutine());
        }

        private IEnumerator VoyageRoutine()
        {
            yield return new WaitForSeconds(2f);
            TheOtherMuckRuntime.GenerateOtherMuckForVoyage();
            TheOtherMuckRuntime.ShowVoyageBanner("The seas turn rough. The skies turn dark. A landmass appears on the horizon.", 7f);
            // The 5 s blend runs alongside the lightning, and its handle is kept so the crash step
            // can stop it.
            atmosphereRoutine = StartCoroutine(BlendAtmosphereRoutine(5f));
            lightningRoutine = StartCoroutine(VoyageLightningRoutine());

            // 20.5 s matches the lightning loop's total, so the second banner arrives about when
            // the strikes run out.
            yield return new WaitForSeconds(20.5f);
            TheOtherMuckRuntime.ShowVoyageBanner("You lose control of the ship and are at the will of the sea. The crew braces for impact as you hurtle towards the black shores.", 7f);

            // preCrash is 5 and shakeLead is 1, so this waits 4 s and the shake starts 1 s before
            // the music and screen fade begin.
            float preCrash = Mathf.Max(0f, 5f);
            float shakeLead = Mathf.Min(preCrash, 1f);
            yield return new WaitForSeconds(preCrash - shakeLead);

            StartCoroutine(LandingShakeRoutine());
            yield return new WaitForSeconds(shakeLead);

            OtherMuckAudio.FadeOutMusic(2.5f);
            StartCoroutine(StartScreenFade(1f, 2.5f));
            // crashDelay resolves to 1, so the crash sound plays 1 s into the 2.5 s fade to black.
            // The next wait is 1.5 + 0.1 = 1.6 s, so the screen is fully black before anything is
            // moved.
            float crashDelay = Mathf.Min(2.5f, Mathf.Max(0f, 1f));
            yield return new WaitForSeconds(crashDelay);
            OtherMuckAudio.PlayBoatCrash();
            yield return new WaitForSeconds(Mathf.Max(0f, 2.5f - crashDelay) + 0.1f);

            if (lightningRoutine != null)
            {
                StopCoroutine(lightningRoutine);
                lightningRoutine = null;
            }
            // This handle is not cleared when the blend finishes, so this branch runs and the
            // final atmosphere is applied again after the blend's own call.
            if (atmosphereRoutine != null)
            {
                StopCoroutine(atmosphereRoutine);
                atmosphereRoutine = null;
                TheOtherMuckRuntime.ApplyOtherMuckAtmosphereForVoyage();
            }
            OtherMuckAudio.StopMusicImmediate();

            // Wind is torn down and the boat and players are moved while the screen is black, and
            // only then does the 1.2 s fade back in start.
            StopVoyageWind();
            TheOtherMuckRuntime.TeleportBoatToOtherMuckShore();
            TheOtherMuckRuntime.TeleportPlayersToBoatCrashSite();
            TheOtherMuckRuntime.PrepareOtherMuckArrivalPresentation();
            StartCoroutine(StartScreenFade(0f, 1.2f));

            yield return new WaitForSeconds(0.5f);
            // Yielding the value the runtime returns makes this routine wait on it before the boat
            // is crashed.
            yield return TheOtherMuckRuntime.LowerWaterForOtherMuckCrash(3.5f);
            TheOtherMuckRuntime.CrashBoatOnOtherMuck();
            TheOtherMuckRuntime.CompleteVoyageArrival();
            // The 0.5 s wait above plus this 1 s delay outlast the 1.2 s fade-in, which runs on
            // this component and would stop with it.
            Destroy(gameObject, 1f);
        }
        /// <summary>
        /// Steps the shake about every 0.12 s, rounded up to the next frame, at a strength the
        /// policy gives for the elapsed time in a 2.5 s window, for as long as the policy reports
        /// it active. With no CameraShaker the timing still runs but nothing shakes.
        /// </summary>
        private IEnumerator LandingShakeRoutine()
        {
            float elapsed = 0f;
            float nextShake = 0f;
            while (OtherMuckStormWindPolicy.IsLandingShakeActive(elapsed, 2.5f))
            {
                if (elapsed >= nextShake)
                {
                    nextShake = elapsed + 0.12f;
                    if (CameraShaker.Instance != null)
                        CameraShaker.Instance.StepShake(OtherMuckStormWindPolicy.GetLandingShakeStrength(elapsed, 2.5f));
                }
                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// Ramps the intensity through the policy over 30.1 s, the voyage length up to the
        /// teleport, and pins it at 1 if the ramp completes. The loop exits early once the wind
        /// reference is cleared.
        /// </summary>
        private IEnumerator VoyageWindRoutine()
        {
            float duration = 30.1f;
            float elapsed = 0f;
            while (elapsed < duration && voyageWind != null)
            {
                voyageWind.SetIntensity(OtherMuckStormWindPolicy.GetVoyageIntensity(elapsed, duration));
                elapsed += Time.deltaTime;
                yield return null;
            }
            if (voyageWind != null) voyageWind.SetIntensity(1f);
        }

        /// <summary>
        /// Both fields are cleared after stopping, so the second call from OnDestroy after the
        /// crash step does nothing.
        /// </summary>
        private void StopVoyageWind()
        {
            if (windRoutine != null)
            {
                StopCoroutine(windRoutine);
                windRoutine = null;
            }
            if (voyageWind != null)
            {
                OtherMuckStormWindController.HideAndDestroy();
                voyageWind = null;
            }
        }

        /// <summary>
        /// Also tears down the wind if the object is destroyed before the crash step has run.
        /// </summary>
        private void OnDestroy()
        {
            StopVoyageWind();
        }

        /// <summary>
        /// Uses FadeScreen when present and waits out the fade there. Otherwise it lerps the
        /// fallback canvas alpha from its current value. The wait only matters to a caller that
        /// yields on this routine; both calls here start it without yielding.
        /// </summary>
        private IEnumerator StartScreenFade(float targetAlpha, float duration)
        {
            if (FadeScreen.Instance != null)
            {
                FadeScreen.Instance.StartFade(targetAlpha, duration);
                yield return new WaitForSeconds(duration);
                yield break;
            }

            EnsureFallbackFadeCanvas();
            if (fallbackFadeCanvas == null || fallbackFadeGroup == null)
                yield break;

            fallbackFadeCanvas.enabled = true;
            float startAlpha = fallbackFadeGroup.alpha;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Max(0.01) keeps a zero duration from dividing by zero. With duration 0 the loop
                // is skipped and the alpha is set directly below.
                fallbackFadeGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, Mathf.Clamp01(elapsed / Mathf.Max(0.01f, duration)));
                yield return null;
            }
            fallbackFadeGroup.alpha = targetAlpha;
            // Disabling the canvas at near-zero alpha stops the invisible overlay from being
            // drawn.
            if (targetAlpha <= 0.01f)
                fallbackFadeCanvas.enabled = false;
        }

        /// <summary>
        /// Builds the overlay once. Sort order 3000 draws it above overlay canvases with a lower
        /// order, and the group ignores raycasts so input is not blocked. A black image anchored 0
        /// to 1 with zero offsets covers the screen, and the overlay starts hidden with alpha 0.
        /// </summary>
        private static void EnsureFallbackFadeCanvas()
        {
            if (fallbackFadeCanvas != null && fallbackFadeGroup != null)
                return;

            GameObject canvasObject = new GameObject("TheOtherMuck Voyage Fallback Fade", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup));
            DontDestroyOnLoad(canvasObject);
            fallbackFadeCanvas = canvasObject.GetComponent<Canvas>();
            fallbackFadeCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            fallbackFadeCanvas.sortingOrder = 3000;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            fallbackFadeGroup = canvasObject.GetComponent<CanvasGroup>();
            fallbackFadeGroup.alpha = 0f;
            fallbackFadeGroup.blocksRaycasts = false;
            fallbackFadeGroup.interactable = false;

            GameObject panel = new GameObject("Black", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(canvasObject.transform, false);
            RectTransform rect = panel.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            Image image = panel.GetComponent<Image>();
            image.color = Color.black;
            image.raycastTarget = false;
            fallbackFadeCanvas.enabled = false;
        }
        /// <summary>
        /// Spawns a strike at once, then waits an interval that shrinks linearly from 1.15 s to
        /// 0.30 s. For example, at a summed wait of about 10.25 s, t is 0.5 and the wait is 0.725
        /// s. Elapsed counts the scheduled waits, not real frame time.
        /// </summary>
        private IEnumerator VoyageLightningRoutine()
        {
            float elapsed = 0f;
            while (elapsed < 20.5f)
            {
                TheOtherMuckRuntime.SpawnVoyageLightningStrike();
                float wait = Mathf.Lerp(1.15f, 0.30f, Mathf.Clamp01(elapsed / Mathf.Max(0.01f, 20.5f)));
                yield return new WaitForSeconds(wait);
                elapsed += wait;
            }
        }

        /// <summary>
        /// Captures the current lighting once, with fallbacks when DayCycle, ColorAtmosphere, the
        /// lights or the skybox exposure property are missing. It then lerps each value toward
        /// fixed dark-red targets over the duration and skips any value whose object is absent.
        /// </summary>
        private IEnumerator BlendAtmosphereRoutine(float duration)
        {
            DayCycle dayCycle = FindObjectOfType<DayCycle>();
            ColorAtmosphere atmosphere = FindObjectOfType<ColorAtmosphere>();
            Color startDayFog = dayCycle != null ? dayCycle.dayFog : RenderSettings.fogColor;
            Color startNightFog = dayCycle != null ? dayCycle.nightFog : new Color(0.12f, 0.16f, 0.22f, 1f);
            Color startFogColor = RenderSettings.fogColor;
            float startFogDensity = RenderSettings.fogDensity;
            Color startAmbientSky = RenderSettings.ambientSkyColor;
            Color startSunColor = dayCycle != null && dayCycle.sunLight != null ? dayCycle.sunLight.color : Color.white;
            float startSunIntensity = dayCycle != null && dayCycle.sunLight != null ? dayCycle.sunLight.intensity : 1f;
            Color startMoonColor = dayCycle != null && dayCycle.moonLight != null ? dayCycle.moonLight.color : Color.white;
            float startMoonIntensity = dayCycle != null && dayCycle.moonLight != null ? dayCycle.moonLight.intensity : 0.35f;
            float startSkyExposure = dayCycle != null && dayCycle.skybox != null && dayCycle.skybox.HasProperty("_Exposure") ? dayCycle.skybox.GetFloat("_Exposure") : 1f;
            Color startGrassBottom = atmosphere != null && atmosphere.grass != null ? atmosphere.grass.GetColor("_BottomColor") : Color.black;
            Color startGrassTop = atmosphere != null && atmosphere.grass != null ? atmosphere.grass.GetColor("_TopColor") : Color.black;

            Color targetDayFog = new Color(0.085f, 0.026f, 0.030f, 1f);
            Color targetNightFog = new Color(0.035f, 0.012f, 0.015f, 1f);
            Color targetFogColor = new Color(0.045f, 0.012f, 0.015f, 1f);
            float targetFogDensity = 0.0065f;
            // The policy targets are evaluated at 0, so the blend ends on the policy's values for
            // that input.
            Color targetAmbientSky = OtherMuckAtmospherePolicy.AmbientColor(0f);
            Color targetSunColor = new Color(0.50f, 0.055f, 0.040f, 1f);
            float targetSunIntensity = OtherMuckAtmospherePolicy.SunIntensity(0f);
            Color targetMoonColor = new Color(1f, 0.08f, 0.045f, 1f);
            float targetMoonIntensity = 0.68200004f;
            float targetSkyExposure = OtherMuckAtmospherePolicy.SkyExposure(0f);
            Color targetGrassBottom = new Color(0.045f, 0.035f, 0.030f, 1f);
            Color targetGrassTop = new Color(0.14f, 0.035f, 0.025f, 1f);

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, duration));

                if (dayCycle != null)
                {
                    dayCycle.dayFog = Color.Lerp(startDayFog, targetDayFog, t);
                    dayCycle.nightFog = Color.Lerp(startNightFog, targetNightFog, t);
                    if (dayCycle.sunLight != null)
                    {
                        dayCycle.sunLight.color = Color.Lerp(startSunColor, targetSunColor, t);
                        dayCycle.sunLight.intensity = Mathf.Lerp(startSunIntensity, targetSunIntensity, t);
                    }
                    if (dayCycle.moonLight != null)
                    {
                        dayCycle.moonLight.color = Color.Lerp(startMoonColor, targetMoonColor, t);
                        dayCycle.moonLight.intensity = Mathf.Lerp(startMoonIntensity, targetMoonIntensity, t);
                    }
                    if (dayCycle.skybox != null && dayCycle.skybox.HasProperty("_Exposure"))
                        dayCycle.skybox.SetFloat("_Exposure", Mathf.Lerp(startSkyExposure, targetSkyExposure, t));
                }

                // Fog is forced on every frame so the colour and density lerps show even if fog
                // was off.
                RenderSettings.fog = true;
                RenderSettings.fogColor = Color.Lerp(startFogColor, targetFogColor, t);
                RenderSettings.fogDensity = Mathf.Lerp(startFogDensity, targetFogDensity, t);
                RenderSettings.ambientSkyColor = Color.Lerp(startAmbientSky, targetAmbientSky, t);
                if (atmosphere != null && atmosphere.grass != null)
                {
                    atmosphere.grass.SetColor("_BottomColor", Color.Lerp(startGrassBottom, targetGrassBottom, t));
                    atmosphere.grass.SetColor("_TopColor", Color.Lerp(startGrassTop, targetGrassTop, t));
                }

                yield return null;
            }
            // Once the lerp reaches its targets, control passes to the runtime's atmosphere
            // application.
            TheOtherMuckRuntime.ApplyOtherMuckAtmosphereForVoyage();
        }
    }
}
