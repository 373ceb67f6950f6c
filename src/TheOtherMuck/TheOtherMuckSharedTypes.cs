#pragma warning disable IDE0060

namespace TheOtherMuck
{
    /// <summary>
    /// Members are implicitly 0 to 3, so Common is the default tier.
    /// </summary>
    public enum OtherMuckRosterTier
    {
        Common,
        Wolf,
        Elemental,
        Heavy
    }

    /// <summary>
    /// None is 0, so an unset cue field means no encounter music cue.
    /// </summary>
    public enum OtherMuckEncounterMusicCue
    {
        None,
        BobsMommy,
        Smeagull,
        BobsArmy
    }

    /// <summary>
    /// Because these are const, their values are compiled into each call site that reads them, so
    /// changing one requires rebuilding whatever uses it.
    /// </summary>
    public static class TheOtherMuckConfigDefaults
    {
        public const bool EnableTheOtherMuck = true;
        public const bool ReviveAllPlayersAfterBob = true;
        public const float OtherMuckOceanGap = 1500f;
        /// <summary>
        /// Both multipliers exceed 1, at 1.75 and 2.5, with the boss value the larger of the two.
        /// </summary>
        public const float OtherMuckMobDifficultyMultiplier = 1.75f;
        public const float OtherBobBossMultiplier = 2.5f;
    }

    /// <summary>
    /// Text strings sit beside float durations. A Seconds suffix marks a duration in seconds, while
    /// StormCountdownGameDays is counted in in-game days instead.
    /// </summary>
    public static class TheOtherMuckText
    {
        public const string FirstNightWarningBanner =
            "A powerful force has gripped the lands of Muck, growing stronger each night.";
        public const string FirstNightHopeBanner =
            "The future of Muck is in your hands.";
        /// <summary>
        /// The warning and hope banners each get 3 seconds, so shown back to back they would span 6
        /// seconds.
        /// </summary>
        public const float FirstNightWarningBannerDurationSeconds = 3f;
        public const float FirstNightHopeBannerDurationSeconds = 3f;
        public const string BobDefeatedMessage = "Bob has been vanquished but your journey is not over...";
        public const string PostBobWheelReadyBanner = "Bob has been defeated but a greater threat to Muck remains.";
        public const string ContinuePrompt = "Travel to The Other Muck";
        public const string VoyageBannerOne =
            "The seas turn rough. The skies turn dark. A landmass appears on the horizon.";
        public const string VoyageBannerTwo =
            "You lose control of the ship and are at the will of the sea. The crew braces for impact as you hurtle towards the black shores.";
        public const float PostBobWheelDelaySeconds = 15f;
        public const string ReviveMessage = "The ship pulls every soul aboard...";
        public const string ArrivalBanner = "The Other Muck";
        public const string OtherBobBossName = "Bob's Mommy";
        public const string OtherBobChallengePrompt = "Challenge Bob's Mommy";
        public const string OtherBobSummonReadyPrompt = "Summon Bob's Mommy";
        public const string OtherBobSummonMarkerText = "Summon Mommy";
        public const string AncientPillarsProgressPrompt = "Ancient Pillars Completed";
        public const string OtherBobAwakenedMessage = "Bob's Mommy has awakened.";
        public const string MommyLandingBanner = "Mommy has landed! Get in close!";
        public const string SummitBlastWarning = "The summit is erupting! Brace yourself!";
        public const string OtherBobNoLandingBanner = "Bob's Mommy doesn't seem to be landing...";
        public const string OtherMuckReachedMessage = "The Other Muck waits in the dark.";
        public const string SmeagullName = "Smeagull";
        public const string PortalSpawnedMessage = "A sealed portal churns beneath the storm.";
        public const string PortalKeyDroppedMessage = "Smeagull dropped the Portal Key.";
        public const string PortalOpenedMessage =
            "The world spins around you as you fly through the portal. You land in a place that seems familiar...";
        public const string PortalRequiresKeyPrompt = "Requires Portal Key";
        public const string PortalEnterPrompt = "Enter Portal (E)";
        public const string PortalMarkerText = "Portal";
        public const string PortalMissingKeyMessage = "The portal needs Smeagull's key.";
        public const string AllPlayersMustEnterPortalBanner = "All players must enter the portal";
        public const string ReturnToMuckBanner = "Save the original Muck. Lower the seas.";
        public const float ReturnToMuckBannerDurationSeconds = 8f;
        public const string FinalArmyApproachesBanner = "Bob's Army is approaching";
        public const string FinalArmyDefeatedBanner = "Hurry and drain Muck to restore the balance.";
        public const string BalanceRestoredBanner = "The balance of Muck has been restored";
        public const string DrainPillarLockedPrompt = "Defeat Bob's Army";
        public const string DrainPillarPrompt = "Drain Muck";
        public const string OtherBobEndingBanner =
            "Bob and his Mommy relinquish their control over the balance of Muck. The skies clear.";
        public const string StormWarningBanner =
            "The balance of Muck may have been permanently altered. The winds howl and the swells surge.";
        public const string StormSurgeBanner = "The storm surges";
        public const float OtherBobEndingDelaySeconds = 15f;
        public const float OtherBobEndingBannerDurationSeconds = 9f;
        public const float OtherBobNoLandingDelaySeconds = 25f;
        public const float PostOtherBobExploreSeconds = 60f;
        /// <summary>
        /// The 0.5 here means half an in-game day, not half a second, unlike the Seconds-suffixed
        /// values around it.
        /// </summary>
        public const float StormCountdownGameDays = 0.5f;
        public const float StormSeaRiseSeconds = 90f;
        public const float PortalReturnFadeSeconds = 3f;
        public const float PortalReturnBannerDelaySeconds = 5f;
        public const float VoyageFirstBannerDelaySeconds = 2f;
        /// <summary>
        /// All the voyage timings share one unit, seconds. For example, a 2.5 second fade-out plus
        /// a 1.2 second fade-in would total 3.7 seconds.
        /// </summary>
        public const float VoyageStormDurationSeconds = 20.5f;
        public const float VoyageFinalBannerLeadSeconds = 5f;
        public const float VoyageCrashAfterFadeStartSeconds = 1f;
        public const float VoyageFadeOutSeconds = 2.5f;
        public const float VoyageFadeInSeconds = 1.2f;
    }

    public enum SmeagullSupportCategory
    {
        /// <summary>
        /// By declaration order, Common is 0 and Boss is 3.
        /// </summary>
        Common, Elemental, Heavy, Boss
    }

    /// <summary>
    /// There are six kinds, implicitly 0 to 5, with ShortAmbient as the default.
    /// </summary>
    public enum OtherMuckSharedAudioKind
    {
        ShortAmbient, Morning, Night, TraderEnrage, TraderDefeated, TowerAmbush
    }

    /// <summary>
    /// The fields are public and unset by default, so a new instance has a zero Center, Height and
    /// Radius.
    /// </summary>
    public struct OtherMuckPillarCapsuleFit
    {
        public UnityEngine.Vector3 Center;
        public float Height;
        public float Radius;
    }

    /// <summary>
    /// Each minimum is below its maximum: emission runs 2.8 to 4.4 and light intensity 4.5 to 6.75.
    /// LightRange is a single value with no bounds pair.
    /// </summary>
    public static class OtherMuckObeliskGlowPolicy
    {
        public const float MinimumEmissionMultiplier = 2.8f;
        public const float MaximumEmissionMultiplier = 4.4f;
        public const float MinimumLightIntensity = 4.5f;
        public const float MaximumLightIntensity = 6.75f;
        public const float LightRange = 14f;
    }

    /// <summary>
    /// The three fields are independent, and a default instance has TargetDay, CueIndex and
    /// DayThreshold all zero.
    /// </summary>
    public struct OtherMuckAmbientCue
    {
        public int TargetDay;
        public int CueIndex;
        public float DayThreshold;
    }
}
