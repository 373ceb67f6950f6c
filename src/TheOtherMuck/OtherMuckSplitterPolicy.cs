using System;
using System.Collections.Generic;
using HarmonyLib;

namespace TheOtherMuck;

/// <summary>
/// Splitter children carry one reserved sign bit through the original spawn and Mob_Spawn
/// messages. The slave decodes the ordinary positive multiplier before useMob/mob/prefab.
/// </summary>
[HarmonyPatch]
internal static class OtherMuckSplitterPatches
{
    /// <summary>
    /// Runs first so that later SpawnMob prefixes see the decoded positive multiplier, never the
    /// negative wire value.
    /// </summary>
    [HarmonyPatch(typeof(MobSpawner), nameof(MobSpawner.SpawnMob))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void DecodeChildSpawn(ref float bossMultiplier, out bool __state)
    {
        // The sign must be read before decoding overwrites it. __state carries the flag to the
        // postfix.
        __state = OtherMuckSplitterPolicy.IsChildSpawn(bossMultiplier);
        bossMultiplier = OtherMuckSplitterPolicy.DecodeBossMultiplier(bossMultiplier);
    }

    [HarmonyPatch(typeof(MobSpawner), nameof(MobSpawner.SpawnMob))]
    [HarmonyPostfix]
    private static void MarkChildSpawn(int mobId, bool __state)
    {
        if (__state)
            TheOtherMuckRuntime.RegisterSplitterChild(mobId);
    }

    [HarmonyPatch(typeof(ServerSend), nameof(ServerSend.MobSpawn))]
    [HarmonyPrefix]
    private static void PreserveChildIdentity(int mobId, ref float bossMultiplier)
    {
        // Only the host re-encodes. Clients receive a negative multiplier, and their
        // DecodeChildSpawn flags the child.
        if (LocalClient.serverOwner && TheOtherMuckRuntime.IsSplitterChild(mobId))
            bossMultiplier = OtherMuckSplitterPolicy.EncodeBossMultiplier(bossMultiplier, true);
    }
}

public static class OtherMuckSplitterPolicy
{
    /// <summary>
    /// A zero multiplier cannot carry the flag: encoding 0 gives -0, which is not below 0. Negative
    /// infinity passes through undecoded.
    /// </summary>
    public static bool IsChildSpawn(float wireBossMultiplier) =>
        wireBossMultiplier < 0f &&
        !float.IsInfinity(wireBossMultiplier);

    public static float EncodeBossMultiplier(float bossMultiplier, bool child) =>
        child ? -Math.Abs(bossMultiplier) : bossMultiplier;

    /// <summary>
    /// Worked example: 2.5 goes out as -2.5 and decodes back to 2.5.
    /// </summary>
    public static float DecodeBossMultiplier(float wireBossMultiplier) =>
        IsChildSpawn(wireBossMultiplier) ? -wireBossMultiplier : wireBossMultiplier;
}

/// <summary>
/// Lifecycle tracking for Splitter and first-level Splitter children.
/// </summary>
public sealed class OtherMuckSplitterLedger
{
    private readonly HashSet<int> children = new HashSet<int>();
    private readonly HashSet<int> handledParents = new HashSet<int>();

    public void RegisterChild(int mobId) => children.Add(mobId);

    public bool IsChild(int mobId) => children.Contains(mobId);

    /// <summary>
    /// The first call for a parent wins; repeated calls for the same parent are refused.
    /// </summary>
    public bool TryClaimSplit(int mobId, string mobName, bool isBuff) =>
        !children.Contains(mobId) &&
        TheOtherMuckTuningPolicy.IsSplitterEligible(mobName, isBuff) &&
        handledParents.Add(mobId);

    public void Clear()
    {
        children.Clear();
        handledParents.Clear();
    }
}
