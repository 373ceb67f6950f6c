/*
 * Raises the settings screen's field-of-view slider maximum to at least 120 before Settings.Start
 * runs, leaving any larger existing maximum unchanged.
 */
using HarmonyLib;
using System;
using System.Linq;

namespace MuckExpansionPack
{
    [HarmonyPatch(typeof(Settings), "Start")]
    internal static class MuckPackFovPatches
    {
        private static void Prefix(Settings __instance)
        {
            if (__instance?.fov?.slider != null)
            {
                __instance.fov.slider.maxValue = MuckPackFovPolicy.GetSliderMaximum(__instance.fov.slider.maxValue);
            }
        }
    }

    public static class MuckPackFovPolicy
    {
        /// <summary>
        /// Math.Max keeps the higher value: an existing 90 becomes 120, while 150 stays 150.
        /// </summary>
        public static float GetSliderMaximum(float existing)
        {
            return Math.Max(120f, existing);
        }
    }
}
