/*
 * Defines a set of name constants and gathers every one of them into PersistentObjectNames, so
 * other code can use either a single name or the whole list. Nineteen constants are declared and
 * the array lists those same nineteen, each once, in declaration order.
 */
using System;

namespace TheOtherMuck
{
    public static class TheOtherMuckCleanupPolicy
    {
        /// <summary>
        /// Each value here is used twice, as its own constant and again as an entry in
        /// PersistentObjectNames, so changing a string changes both. The strings have no shared
        /// prefix ("The Bobs Army Controller", "Golden Balance Drain Pillar"), so code that matches
        /// them needs the full text.
        /// </summary>
        public const string OverlayBannerName = "The Other Muck Ending Banner";
        public const string StormTimerName = "The Other Muck Storm Timer";
        public const string StormWindName = "The Other Muck Storm Wind";
        public const string StormControllerName = "The Other Muck Storm Controller";
        public const string VoyageControllerName = "The Other Muck Voyage Controller";
        public const string SurvivalDirectorName = "The Other Muck Survival Director";
        public const string OtherBobEndingControllerName = "The Other Bob Ending Controller";
        public const string OtherBobLandingHintControllerName = "The Other Bob Landing Hint Controller";
        public const string SmeagullSupportSpawnControllerName = "Smeagull Support Spawn Controller";
        public const string FinalArmyControllerName = "The Bobs Army Controller";
        public const string FinalArmyCounterName = "The Bobs Army Counter";
        public const string DrainPillarName = "Golden Balance Drain Pillar";
        public const string PortalMarkerControllerName = "The Other Muck Portal Marker Controller";
        public const string DrainPillarMarkerControllerName = "The Other Muck Drain Pillar Marker Controller";
        public const string FinalPortalWaitingVoidName = "The Other Muck Final Portal Waiting Void";
        public const string QuestDropBeaconName = "The Other Muck Quest Drop Beacon";
        public const string AudioControllerName = "The Other Muck Audio Controller";
        public const string NightAtmosphereControllerName = "The Other Muck Night Atmosphere Controller";
        public const string OtherMuckTraderCampName = "The Other Muck Trader Camp";

        /// <summary>
        /// The array is built from the constants above rather than repeated literals. A new name
        /// constant is not included until it is also added here; forgetting that leaves it out of
        /// anything that walks the list.
        /// </summary>
        public static readonly string[] PersistentObjectNames =
        {
            OverlayBannerName,
            StormTimerName,
            StormWindName,
            StormControllerName,
            VoyageControllerName,
            SurvivalDirectorName,
            OtherBobEndingControllerName,
            OtherBobLandingHintControllerName,
            SmeagullSupportSpawnControllerName,
            FinalArmyControllerName,
            FinalArmyCounterName,
            DrainPillarName,
            PortalMarkerControllerName,
            DrainPillarMarkerControllerName,
            FinalPortalWaitingVoidName,
            QuestDropBeaconName,
            AudioControllerName,
            NightAtmosphereControllerName,
            OtherMuckTraderCampName
        };
    }
}
