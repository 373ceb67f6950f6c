/*
 * Holds arrival-related state and value types. The presentation policy is a one-way gate:
 * PrepareLanding must come first, then TryComplete, then TryPresent, and each step succeeds at
 * most once until Reset. The three data classes are immutable after construction. The contribution
 * and durability holders clamp their inputs when built; the snapshot floors only its player count.
 */
using System;

namespace TheOtherMuck
{
    public sealed class OtherMuckArrivalPresentationPolicy
    {
        private bool landingPrepared;
        private bool completed;
        private bool presented;

        public void PrepareLanding() { landingPrepared = true; }

        /// <summary>
        /// Completion needs PrepareLanding first and a Voyaging or OnOtherMuck state. Any other
        /// state returns false and leaves the gate open for a later call.
        /// </summary>
        public bool TryComplete(TheOtherMuckState state)
        {
            if (!landingPrepared || completed) return false;
            if (state != TheOtherMuckState.Voyaging && state != TheOtherMuckState.OnOtherMuck) return false;
            completed = true;
            return true;
        }

        /// <summary>
        /// Presentation fires only after completion and only once. Callers can poll both methods
        /// every frame and act only on the first true.
        /// </summary>
        public bool TryPresent()
        {
            if (!completed || presented) return false;
            presented = true;
            return true;
        }

        public bool ShouldHoldAtmosphere(TheOtherMuckState state, bool skiesCleared)
        {
            // The atmosphere is held while voyaging only after landing was prepared, or in any
            // state whose enum value lies from OnOtherMuck through PortalOpened inclusive. Cleared
            // skies override both cases.
            return !skiesCleared && ((state == TheOtherMuckState.Voyaging && landingPrepared) ||
                (state >= TheOtherMuckState.OnOtherMuck && state <= TheOtherMuckState.PortalOpened));
        }

        public void Reset() { landingPrepared = completed = presented = false; }
    }

    public sealed class OtherMuckArrivalContribution
    {
        public OtherMuckArrivalContribution(float offenseScore,float sustainEhp)
        {
            OffenseScore=Math.Max(0f,offenseScore);
            SustainEhp=Math.Max(0f,sustainEhp);
        }
        public float OffenseScore{get;private set;}
        public float SustainEhp{get;private set;}
    }

    public sealed class OtherMuckDurabilityInputs
    {
        /// <summary>
        /// Defense is clamped to 0..0.98, so 1.5 becomes 0.98 and -0.2 becomes 0. The other three
        /// values only have negatives raised to zero.
        /// </summary>
        public OtherMuckDurabilityInputs(float maxHp,float maxShield,float defensePercent,float recoveryHpOverTwentySeconds)
        { MaxHp=Math.Max(0f,maxHp); MaxShield=Math.Max(0f,maxShield); DefensePercent=Math.Max(0f,Math.Min(0.98f,defensePercent)); RecoveryHpOverTwentySeconds=Math.Max(0f,recoveryHpOverTwentySeconds); }
        public float MaxHp{get;private set;}
        public float MaxShield{get;private set;}
        public float DefensePercent{get;private set;}
        public float RecoveryHpOverTwentySeconds{get;private set;}
    }
    public sealed class OtherMuckArrivalSnapshot
    {
        public OtherMuckArrivalSnapshot(long generation,GameSettings.Difficulty difficulty,int activePlayers,float medianOffense,float medianSustainEhp,float commonHpAtArrival,float commonRawDamageAtArrival)
        {
            // ActivePlayers is floored at 1, so a count of 0 is stored as 1. The medians and
            // arrival figures are stored without clamping.
            Generation=generation; Difficulty=difficulty; ActivePlayers=Math.Max(1,activePlayers); MedianOffense=medianOffense; MedianSustainEhp=medianSustainEhp; CommonHpAtArrival=commonHpAtArrival; CommonRawDamageAtArrival=commonRawDamageAtArrival;
        }
        public long Generation{get;private set;}
        public GameSettings.Difficulty Difficulty{get;private set;}
        public int ActivePlayers{get;private set;}
        public float MedianOffense{get;private set;}
        public float MedianSustainEhp{get;private set;}
        public float CommonHpAtArrival{get;private set;}
        public float CommonRawDamageAtArrival{get;private set;}
    }
}
