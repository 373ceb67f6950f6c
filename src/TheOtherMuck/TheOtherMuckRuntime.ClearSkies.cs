/*
 * Fades the scene from its current fog, lighting and skybox exposure toward fixed clear-sky values
 * over a given number of seconds, then calls ClearOtherMuckSkies and destroys the GameObject that
 * runs the fade. The fade runs as a coroutine, so it needs a MonoBehaviour host that stays alive
 * until the loop ends. Two Harmony prefixes change shrine behaviour. One skips the game's own
 * powerup drop whenever TryDropOtherMuckShrineReward reports it handled the reward. The other
 * replaces removal of any shrine under an OtherMuckCombatShrineMarker with destruction of the
 * marker's GameObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace TheOtherMuck
{
    public static partial class TheOtherMuckRuntime
    {
        /// <summary>
        /// Coroutine host for the fade: once finished, it destroys the whole GameObject it sits on,
        /// so any other component on that object is removed as well.
        /// </summary>
        private sealed class OtherMuckClearSkiesTransition : MonoBehaviour
        {
            public void Begin(float durationSeconds)
            {
                StartCoroutine(Run(durationSeconds));
            }

            private IEnumerator Run(float durationSeconds)
            {
                // If no DayCycle is found, only the RenderSettings fog and ambient values are
                // faded, and the DayCycle branch inside the loop is skipped every frame.
                DayCycle dayCycle = FindObjectOfType<DayCycle>();
                Color startDayFog = dayCycle != null ? dayCycle.dayFog : RenderSettings.fogColor;
                Color startNightFog = dayCycle != null ? dayCycle.nightFog : new Color(0.12f, 0.16f, 0.22f, 1f);
                Color startWaterFog = dayCycle != null ? dayCycle.waterFog : new Color(0.25f, 0.55f, 0.78f, 1f);
                // Start values are captured once, so each frame's lerp runs from this snapshot,
                // and changes other code makes during the fade are overwritten on the next frame.
                Color startFog = RenderSettings.fogColor;
                float startFogDensity = RenderSettings.fogDensity;
                Color startAmbient = RenderSettings.ambientSkyColor;
                Color startSunColor = dayCycle != null && dayCycle.sunLight != null ? dayCycle.sunLight.color : Color.white;
                float startSunIntensity = dayCycle != null && dayCycle.sunLight != null ? dayCycle.sunLight.intensity : 0.55f;
                Color startMoonColor = dayCycle != null && dayCycle.moonLight != null ? dayCycle.moonLight.color : Color.white;
                float startExposure = dayCycle != null && dayCycle.skybox != null && dayCycle.skybox.HasProperty("_Exposure") ? dayCycle.skybox.GetFloat("_Exposure") : 1f;

                Color targetDayFog = new Color(0.68f, 0.86f, 1f, 1f);
                Color targetNightFog = new Color(0.12f, 0.16f, 0.22f, 1f);
                Color targetWaterFog = new Color(0.25f, 0.55f, 0.78f, 1f);
                Color targetFog = new Color(0.68f, 0.86f, 1f, 1f);
                Color targetAmbient = new Color(0.75f, 0.75f, 0.75f, 1f);
                Color targetSunColor = new Color(1f, 0.92f, 0.78f, 1f);
                // Max keeps the sun from dimming: a start intensity of 0.8 stays at 0.8, while a
                // start of 0.3 rises to 0.55.
                float targetSunIntensity = Mathf.Max(startSunIntensity, 0.55f);
                Color targetMoonColor = new Color(0.78f, 0.84f, 1f, 1f);
                float elapsed = 0f;

                // With a duration of zero or less the loop never runs, and the skies are cleared
                // at once.
                while (elapsed < durationSeconds)
                {
                    elapsed += Time.deltaTime;
                    // Clamp01 keeps the progress in 0..1 when elapsed overshoots, and SmoothStep
                    // eases both ends: with a duration of 4, elapsed 1 gives 0.25, which eases to
                    // about 0.156, while elapsed 2 gives exactly 0.5.
                    float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / Mathf.Max(0.01f, durationSeconds)));
                    if (dayCycle != null)
                    {
                        dayCycle.dayFog = Color.Lerp(startDayFog, targetDayFog, t);
                        dayCycle.nightFog = Color.Lerp(startNightFog, targetNightFog, t);
                        dayCycle.waterFog = Color.Lerp(startWaterFog, targetWaterFog, t);
                        if (dayCycle.sunLight != null)
                        {
                            dayCycle.sunLight.color = Color.Lerp(startSunColor, targetSunColor, t);
                            dayCycle.sunLight.intensity = Mathf.Lerp(startSunIntensity, targetSunIntensity, t);
                        }
                        if (dayCycle.moonLight != null)
                        {
                            dayCycle.moonLight.color = Color.Lerp(startMoonColor, targetMoonColor, t);
                        }
                        // Checked every frame so that a skybox material without an _Exposure
                        // property is never written.
                        if (dayCycle.skybox != null && dayCycle.skybox.HasProperty("_Exposure"))
                        {
                            dayCycle.skybox.SetFloat("_Exposure", Mathf.Lerp(startExposure, 1f, t));
                        }
                    }
                    // These fog and ambient values are applied whether or not a DayCycle exists.
                    RenderSettings.fogColor = Color.Lerp(startFog, targetFog, t);
                    RenderSettings.fogDensity = Mathf.Lerp(startFogDensity, 0.0035f, t);
                    RenderSettings.ambientSkyColor = Color.Lerp(startAmbient, targetAmbient, t);
                    // Waits one frame, so progress follows real frame time through Time.deltaTime.
                    yield return null;
                }

                // The last loop pass reaches elapsed >= duration, where t is exactly 1, so every
                // value has reached its target before the clear call.
                ClearOtherMuckSkies();
                Destroy(this.gameObject);
            }
        }
    }
    [HarmonyPatch]
    internal static class TheOtherMuckShrinePatches
    {
        [HarmonyPatch(typeof(ShrineInteractable), "DropPowerup")]
        [HarmonyPrefix]
        private static bool DropPowerupPrefix(ShrineInteractable __instance)
        {
            // A Harmony prefix that returns false skips the original method, so the game's drop
            // runs only when the custom reward did not handle this shrine.
            return !TheOtherMuckRuntime.TryDropOtherMuckShrineReward(__instance);
        }

        [HarmonyPatch(typeof(ShrineInteractable), "RemoveObject")]
        [HarmonyPrefix]
        private static bool RemoveObjectPrefix(ShrineInteractable __instance)
        {
            // Plain shrines, and a null instance, fall through to the game's normal removal.
            if (__instance == null || __instance.GetComponentInParent<OtherMuckCombatShrineMarker>() == null)
            {
                return true;
            }

            // Removes the marker's entire GameObject rather than just the shrine; returning false
            // keeps the original RemoveObject from also running.
            UnityEngine.Object.Destroy(__instance.GetComponentInParent<OtherMuckCombatShrineMarker>().gameObject);
            return false;
        }
    }
}
