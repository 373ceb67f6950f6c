/*
 * Pure decision helpers for presentation, plus a small day counter that starts when Enter is
 * called. The policy methods take a TheOtherMuckState, often as a previous and current pair, and
 * answer whether music, markers or effects should change. The transition checks are true only on
 * the step into or out of a state, so passing the same state twice gives false.
 * OtherMuckProgressionState keeps static counters: Enter starts them, OnVanillaDayChanged advances
 * them and Reset clears them.
 */
namespace TheOtherMuck
{
    public static class OtherMuckPresentationPolicy
    {
        public const float DrainFlushLeadSeconds = 4f;

        public static OtherMuckEncounterMusicCue GetEncounterMusicCue(TheOtherMuckState state)
        {
            switch (state)
            {
                case TheOtherMuckState.OtherBobSummoned:
                    return OtherMuckEncounterMusicCue.BobsMommy;
                case TheOtherMuckState.SmeagullSummoned:
                    return OtherMuckEncounterMusicCue.Smeagull;
                case TheOtherMuckState.FinalArmyActive:
                    return OtherMuckEncounterMusicCue.BobsArmy;
                default:
                    return OtherMuckEncounterMusicCue.None;
            }
        }

        /// <summary>
        /// True only on the step into SmeagullSummoned; staying in that state gives false, so the
        /// music starts once.
        /// </summary>
        public static bool ShouldPlaySmeagullMusic(TheOtherMuckState previous, TheOtherMuckState current)
        {
            return previous != TheOtherMuckState.SmeagullSummoned
                && current == TheOtherMuckState.SmeagullSummoned;
        }

        public static bool ShouldPlayFinalArmyMusic(TheOtherMuckState previous, TheOtherMuckState current)
        {
            return previous != TheOtherMuckState.FinalArmyActive
                && current == TheOtherMuckState.FinalArmyActive;
        }

        /// <summary>
        /// True on any step out of SmeagullSummoned or FinalArmyActive, including a step from one
        /// straight to the other.
        /// </summary>
        public static bool ShouldStopEncounterMusic(TheOtherMuckState previous, TheOtherMuckState current)
        {
            return (previous == TheOtherMuckState.SmeagullSummoned && current != previous)
                || (previous == TheOtherMuckState.FinalArmyActive && current != previous);
        }

        public static bool ShouldEnsureSmeagullPresentation(TheOtherMuckState state, int mobId)
        {
            return state == TheOtherMuckState.SmeagullSummoned && mobId >= 0;
        }

        /// <summary>
        /// Compares the enum's numeric value, so the range 3 to 8 inclusive depends on the order of
        /// the TheOtherMuckState members; reordering them changes which states pass.
        /// </summary>
        public static bool ShouldEnsureTraderPresentation(TheOtherMuckState state, int mobId)
        {
            return mobId >= 0
                && (int)state >= 3
                && (int)state <= 8;
        }

        public static bool ShouldShowDrainPresentation(TheOtherMuckState state)
        {
            return state == TheOtherMuckState.FinalArmyDefeated
                || state == TheOtherMuckState.BalanceRestored;
        }

        public static bool ShouldAnimateBalanceRestore(
            TheOtherMuckState previous,
            TheOtherMuckState current,
            bool hasAppliedSnapshot)
        {
            return hasAppliedSnapshot
                && previous == TheOtherMuckState.FinalArmyDefeated
                && current == TheOtherMuckState.BalanceRestored;
        }

        /// <summary>
        /// The same transition as ShouldAnimateBalanceRestore, but without the snapshot
        /// requirement.
        /// </summary>
        public static bool ShouldPlayDrainSequence(TheOtherMuckState previous, TheOtherMuckState current)
        {
            return previous == TheOtherMuckState.FinalArmyDefeated
                && current == TheOtherMuckState.BalanceRestored;
        }

        /// <summary>
        /// Numeric check again: every state whose value is 12 or more passes.
        /// </summary>
        public static bool ShouldApplyRestoredWater(TheOtherMuckState state)
        {
            return (int)state >= 12;
        }

        /// <summary>
        /// Always false; both parameters are ignored.
        /// </summary>
        public static bool ShouldShowOtherBobSummonMarker(TheOtherMuckState state, int completedPillars)
        {
            return false;
        }

        public static bool ShouldShowOtherBobSummonMapMarker(TheOtherMuckState state, int completedPillars)
        {
            return state == TheOtherMuckState.OnOtherMuck
                && completedPillars >= 4;
        }

        public static bool ShouldApplyFinalArmyDarkPresentation(
            TheOtherMuckState state,
            int mobId,
            bool isBoss)
        {
            return state == TheOtherMuckState.FinalArmyActive
                && mobId >= 0
                && !isBoss;
        }

        /// <summary>
        /// A delayed action stays valid only if no new generation has begun, the state is unchanged
        /// and gameplay is active; any mismatch drops it.
        /// </summary>
        public static bool IsDelayedPresentationValid(
            long scheduledGeneration,
            long currentGeneration,
            TheOtherMuckState expectedState,
            TheOtherMuckState actualState,
            bool gameplayActive)
        {
            return scheduledGeneration == currentGeneration
                && expectedState == actualState
                && gameplayActive;
        }
    }

    public static class OtherMuckProgressionState
    {
        /// <summary>
        /// -1 means no day has been observed since Reset or since start.
        /// </summary>
        private static int lastObservedVanillaDay = -1;

        public static int OtherMuckDay { get; private set; }
        public static int OtherMuckNight { get; private set; }
        public static bool HasEnteredOtherMuck { get; private set; }
        public static int OtherMuckStartVanillaDay { get; private set; }

        public static void Reset()
        {
            OtherMuckDay = 0;
            OtherMuckNight = 0;
            HasEnteredOtherMuck = false;
            OtherMuckStartVanillaDay = -1;
            lastObservedVanillaDay = -1;
        }

        /// <summary>
        /// Only the first call after Reset counts; later calls keep the original start day.
        /// </summary>
        public static void Enter(int vanillaDay)
        {
            if (HasEnteredOtherMuck)
            {
                return;
            }

            HasEnteredOtherMuck = true;
            OtherMuckDay = 0;
            OtherMuckNight = 0;
            OtherMuckStartVanillaDay = vanillaDay;
            lastObservedVanillaDay = vanillaDay;
        }

        /// <summary>
        /// Ignores equal or earlier days, and any day seen outside OnOtherMuck. In that case
        /// lastObservedVanillaDay is not updated, so the gap is added later. Example: entered at
        /// day 5, day 8 arrives during another state and is skipped, then day 9 in OnOtherMuck adds
        /// 9 - 5 = 4.
        /// </summary>
        public static void OnVanillaDayChanged(int vanillaDay, TheOtherMuckState state)
        {
            if (!HasEnteredOtherMuck
                || state != TheOtherMuckState.OnOtherMuck
                || vanillaDay <= lastObservedVanillaDay)
            {
                return;
            }

            OtherMuckDay += vanillaDay - lastObservedVanillaDay;
            // Night always equals the day count after an update.
            OtherMuckNight = OtherMuckDay;
            lastObservedVanillaDay = vanillaDay;
        }
    }
}
