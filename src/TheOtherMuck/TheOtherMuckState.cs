/*
 * Lists the stages of The Other Muck progression. Members take implicit values from zero, so
 * Inactive is the default stage.
 */
namespace TheOtherMuck
{
    public enum TheOtherMuckState
    {
        Inactive,
        BobDefeated,
        Voyaging,
        OnOtherMuck,
        OtherBobSummoned,
        Complete,
        SmeagullSummoned,
        SmeagullDefeated,
        PortalOpened,
        ReturnedToMuck,
        FinalArmyActive,
        FinalArmyDefeated,
        BalanceRestored,
        FinalComplete
    }
}
