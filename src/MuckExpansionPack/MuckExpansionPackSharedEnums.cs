/*
 * Declares small option and classification enums for the pack: game mode, multiplayer and night
 * rules, death inventory, difficulty, attack type, shield impact, trader audio, powerup tier and
 * panel, and recovery-write outcomes. None sets explicit values, so each first member is 0, which
 * is what an unassigned field holds.
 */
namespace MuckExpansionPack
{
    public enum PackGameMode
    {
        Classic,
        Adventure
    }

    public enum PackMultiplayerScaling
    {
        Vanilla,
        Disabled
    }

    public enum PackNightSpawning
    {
        Vanilla,
        SkipEveryFourthNight
    }

    public enum PackDeathInventoryRule
    {
        Vanilla,
        KeepInventory
    }

    public enum PackDifficultySet
    {
        Classic,
        Rebalanced
    }

    public enum RebalancedAttackType
    {
        Unknown,
        Melee,
        Ranged
    }

    public enum MuckPackShieldImpactKind
    {
        None,
        Block,
        Parry,
        GuardBreak
    }

    public enum MuckPackTraderAudioCue
    {
        None,
        Confirm,
        InsufficientFunds
    }

    /// <summary>
    /// Invalid sits first so a default-initialized tier reads as Invalid rather than White.
    /// </summary>
    public enum MuckPackPowerupTier
    {
        Invalid,
        White,
        Blue,
        Orange
    }

    public enum MuckPackPowerupPanelKind
    {
        ChoiceRoot,
        ChoiceCard,
        Notification,
        TimerTrack
    }

    public enum MuckPackRecoveryWriteDecision
    {
        Reject,
        Duplicate,
        Replace
    }
}
