/*
 * Reads the captured log lines after startup and checks three things. No "Failed to patch" line
 * appears, and every class in the pack's assembly marked HarmonyPatch has its own "Patched module
 * class" line. The runtime settings are also loaded.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace MuckExpansionPack.Tests
{
    [Collection(GameCollection.Name)]
    public sealed class StartTests
    {
        [Fact]
        public void EveryPatchClassAppliesAtStart()
        {
            string[] lines = ManualLogSource.Lines.ToArray();
            Assert.DoesNotContain(lines, line => line.Contains("Failed to patch module class"));
            Type[] patchClasses = AccessTools.GetTypesFromAssembly(typeof(MuckPackRuntime).Assembly)
                .Where(type => type.IsDefined(typeof(HarmonyPatch), false))
                .ToArray();
            // Guards against a type scan that finds almost nothing, which would let the per-class
            // check pass with nothing to check.
            Assert.True(patchClasses.Length > 50);
            Assert.All(patchClasses, type => Assert.Contains(lines, line => line.EndsWith("Patched module class: " + type.FullName)));
            Assert.NotNull(MuckPackRuntime.CurrentSettings);
        }
    }
}
