/*
 * Decides the progression state with pure functions, each advancing exactly one state and only
 * from its expected predecessor. Any other current state comes back unchanged, so repeated or
 * out-of-order events are no-ops. The chain runs Inactive, BobDefeated, Voyaging, OnOtherMuck,
 * OtherBobSummoned, Complete, SmeagullSummoned, SmeagullDefeated, PortalOpened, ReturnedToMuck,
 * FinalArmyActive, FinalArmyDefeated, BalanceRestored, FinalComplete. Respawning the local player
 * is a separate check that needs no state.
 */
namespace TheOtherMuck
{
    public static class TheOtherMuckStateMachine
    {
        /// <summary>Transition decisions live outside Unity so regression tests need no scene or network.</summary>
        public static bool ShouldRespawnLocalPlayer(bool wasDead, bool playerSystemsReady, bool cameraReady)
        {
            // All three must hold: a dead player whose camera is not ready yet is not respawned on
            // this call.
            return wasDead && playerSystemsReady && cameraReady;
        }

        public static TheOtherMuckState OnBobDefeated(TheOtherMuckState current)
        {
            // Bob being defeated again later, for example while Voyaging, leaves the state as it
            // is instead of resetting progress.
            return current == TheOtherMuckState.Inactive ? TheOtherMuckState.BobDefeated : current;
        }

        public static TheOtherMuckState OnVoyageStarted(TheOtherMuckState current)
        {
            return current == TheOtherMuckState.BobDefeated ? TheOtherMuckState.Voyaging : current;
        }

        public static TheOtherMuckState OnVoyageFinished(TheOtherMuckState current)
        {
            return current == TheOtherMuckState.Voyaging ? TheOtherMuckState.OnOtherMuck : current;
        }

        public static TheOtherMuckState OnOtherBobSummoned(TheOtherMuckState current)
        {
            return current == TheOtherMuckState.OnOtherMuck ? TheOtherMuckState.OtherBobSummoned : current;
        }

        public static TheOtherMuckState OnOtherBobDefeated(TheOtherMuckState current)
        {
            return current == TheOtherMuckState.OtherBobSummoned ? TheOtherMuckState.Complete : current;
        }

        public static TheOtherMuckState OnStormComplete(TheOtherMuckState current)
        {
            // Complete is not terminal: a finished storm moves it on to the Smeagull stage.
            return current == TheOtherMuckState.Complete ? TheOtherMuckState.SmeagullSummoned : current;
        }

        public static TheOtherMuckState OnSmeagullDefeated(TheOtherMuckState current)
        {
            return current == TheOtherMuckState.SmeagullSummoned ? TheOtherMuckState.SmeagullDefeated : current;
        }

        public static TheOtherMuckState OnPortalOpened(TheOtherMuckState current)
        {
            return current == TheOtherMuckState.SmeagullDefeated ? TheOtherMuckState.PortalOpened : current;
        }

        public static TheOtherMuckState OnFinalPortalEntered(TheOtherMuckState current)
        {
            // Entering the portal counts only after it has been opened through OnPortalOpened;
            // earlier entries do not advance the state.
            return current == TheOtherMuckState.PortalOpened ? TheOtherMuckState.ReturnedToMuck : current;
        }

        public static TheOtherMuckState OnFinalArmyStarted(TheOtherMuckState current)
        {
            return current == TheOtherMuckState.ReturnedToMuck ? TheOtherMuckState.FinalArmyActive : current;
        }

        public static TheOtherMuckState OnFinalArmyDefeated(TheOtherMuckState current)
        {
            return current == TheOtherMuckState.FinalArmyActive ? TheOtherMuckState.FinalArmyDefeated : current;
        }

        public static TheOtherMuckState OnBalanceRestored(TheOtherMuckState current)
        {
            return current == TheOtherMuckState.FinalArmyDefeated ? TheOtherMuckState.BalanceRestored : current;
        }

        public static TheOtherMuckState OnFinalGameOver(TheOtherMuckState current)
        {
            // FinalComplete has no outgoing transition here, so it is the end of the chain.
            return current == TheOtherMuckState.BalanceRestored ? TheOtherMuckState.FinalComplete : current;
        }
    }
}
