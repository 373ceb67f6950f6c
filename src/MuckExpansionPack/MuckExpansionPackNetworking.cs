#pragma warning disable IDE0060

namespace MuckExpansionPack
{
    /// <summary>
    /// Event kinds are numbered 1 to 29 with no gaps. A new member needs a number not already
    /// taken, since two members sharing a value would compare equal.
    /// </summary>
    public enum MuckPackNetworkEvent
    {
        ShowBanner = 1,
        ShowStatus = 2,
        BeginVoyage = 3,
        AncientTotemStarted = 4,
        AncientTotemCompleted = 5,
        ProgressionSnapshot = 6,
        OtherMuckPillarStarted = 7,
        PortalPlayerAccepted = 8,
        ReturnAllPlayersToMuck = 9,
        ConsumeAncientTotemOffering = 10,
        ConsumePortalKey = 11,
        OffhandChanged = 12,
        PlayerPresentationState = 13,
        FireballSpawned = 14,
        FireballImpacted = 15,
        LobbyChestSnapshot = 16,
        LobbyChestReward = 17,
        FinalArmyDarkMobPresentation = 18,
        PowerupChoiceOffer = 19,
        PowerupRewardConfirmed = 20,
        DebugOtherMuckTestPreset = 21,
        SmeagullSupportMobPresentation = 22,
        SmeagullBoulderStrike = 23,
        OtherMuckAmbientCue = 24,
        TowerRoomSnapshot = 25,
        StormTimeline = 26,
        SummitBlast = 27,
        MommyPhase = 28,
        PillarGemDrop = 29,
    }

    /// <summary>
    /// Request kinds are numbered 1 to 18. Names such as BeginVoyage also appear among the events,
    /// but the two enums are distinct types, so their values are not interchangeable without a
    /// cast.
    /// </summary>
    public enum MuckPackNetworkRequest
    {
        BeginVoyage = 1,
        StartAncientTotem = 2,
        StartOtherMuckAncientPillar = 3,
        SummonBobsMommy = 4,
        UnlockFinalPortal = 5,
        EnterFinalPortal = 6,
        DrainMuck = 7,
        RequestStateSnapshot = 8,
        SetOffhand = 9,
        SetPlayerPresentation = 10,
        RequestPlayerPresentation = 11,
        RequestFireball = 12,
        ClaimLobbyChest = 13,
        AcknowledgeLobbyChestReward = 14,
        SelectPowerupChoice = 15,
        AcknowledgeDebugOtherMuckTestPreset = 16,
        OpenSummonTowerGate = 17,
        OpenTowerRoomChest = 18
    }
}
