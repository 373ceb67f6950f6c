/*
 * Polls three function keys and turns each press into a host-only shortcut through
 * TheOtherMuckRuntime's state machine: marking Bob defeated, travelling straight to The Other
 * Muck, or summoning Bob's Mommy. Every shortcut first passes CanRunHostDebugAction. It then
 * checks TheOtherMuckRuntime.State and either calls the runtime or logs why it refused. Update
 * must be called once per frame, because GetKeyDown is true only on the frame the key goes down.
 */
using System;

namespace TheOtherMuck
{
    public static class TheOtherMuckDebugHotkeys
    {
        public const bool EnabledByDefault = false;
        public const string ConfigSection = "Debug";
        public const string ConfigKey = "EnableDebugHotkeys";
        public const UnityEngine.KeyCode SummonOtherBobKey = UnityEngine.KeyCode.F4;
        public const UnityEngine.KeyCode SimulateBobDefeatedKey = UnityEngine.KeyCode.F5;
        public const UnityEngine.KeyCode TravelToOtherMuckKey = UnityEngine.KeyCode.F6;

        /// <summary>
        /// The three key checks are independent. If several keys go down on the same frame, all of
        /// them run in the order F4, F5, F6, and each one sees the state left by the previous one.
        /// </summary>
        public static void Update(Action<string> logInfo, Action<string> logWarning)
        {
            if (UnityEngine.Input.GetKeyDown(SummonOtherBobKey))
            {
                SummonOtherBob(logInfo, logWarning);
            }

            if (UnityEngine.Input.GetKeyDown(SimulateBobDefeatedKey))
            {
                SimulateBobDefeated(logInfo, logWarning);
            }

            if (UnityEngine.Input.GetKeyDown(TravelToOtherMuckKey))
            {
                TravelToOtherMuck(logInfo, logWarning);
            }
        }

        private static void SimulateBobDefeated(Action<string> logInfo, Action<string> logWarning)
        {
            if (!CanRunHostDebugAction(logWarning))
            {
                return;
            }

            // Works only from Inactive. It records the defeat and then moves players to the boat;
            // any other state logs a warning that names the current state and changes nothing.
            if (TheOtherMuckRuntime.State == TheOtherMuckState.Inactive)
            {
                TheOtherMuckRuntime.HandleBobDefeated();
                TheOtherMuckRuntime.DebugTeleportPlayersToBoat();
                Log(logInfo, "Debug: simulated Bob defeated and moved players to the boat.");
                return;
            }

            Log(logWarning, "Debug: Bob defeat shortcut ignored because state is " +
                TheOtherMuckRuntime.State + ".");
        }

        private static void TravelToOtherMuck(Action<string> logInfo, Action<string> logWarning)
        {
            if (!CanRunHostDebugAction(logWarning))
            {
                return;
            }

            // Starting from Inactive, this first performs the defeat step so the same key press
            // can continue to the voyage. BeginVoyage runs only if the state afterwards is
            // BobDefeated; otherwise the warning reports whatever state was reached.
            if (TheOtherMuckRuntime.State == TheOtherMuckState.Inactive)
            {
                TheOtherMuckRuntime.HandleBobDefeated();
            }

            if (TheOtherMuckRuntime.State == TheOtherMuckState.BobDefeated)
            {
                TheOtherMuckRuntime.BeginVoyage();
                Log(logInfo, "Debug: traveled directly to The Other Muck.");
                return;
            }

            Log(logWarning, "Debug: travel shortcut ignored because state is " +
                TheOtherMuckRuntime.State + ".");
        }

        private static void SummonOtherBob(Action<string> logInfo, Action<string> logWarning)
        {
            if (!CanRunHostDebugAction(logWarning))
            {
                return;
            }

            // The summon works only while the state is OnOtherMuck and always targets
            // BossArenaPosition; every other state is refused with a warning.
            if (TheOtherMuckRuntime.State == TheOtherMuckState.OnOtherMuck)
            {
                TheOtherMuckRuntime.SummonOtherBob(TheOtherMuckRuntime.BossArenaPosition);
                Log(logInfo, "Debug: summoned Bob's Mommy.");
                return;
            }

            Log(logWarning, "Debug: Bob's Mommy summon shortcut ignored because state is " +
                TheOtherMuckRuntime.State + ".");
        }

        /// <summary>
        /// Checks run in order: mod enabled, scene objects present, then host ownership. The first
        /// check that fails logs its own reason and stops, so at most one warning is logged per key
        /// press.
        /// </summary>
        private static bool CanRunHostDebugAction(Action<string> logWarning)
        {
            if (!TheOtherMuckRuntime.Enabled)
            {
                Log(logWarning, "Debug shortcut ignored because TheOtherMuck is disabled.");
                return false;
            }

            if (LocalClient.instance == null || GameManager.instance == null || GameManager.players == null)
            {
                Log(logWarning, "Debug shortcut ignored because the game scene is not ready.");
                return false;
            }

            if (!LocalClient.serverOwner)
            {
                Log(
                    logWarning,
                    "Debug shortcut ignored because only the host can advance TheOtherMuck state."
                );
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null log delegate drops the message silently. Otherwise the text gets the
        /// "[TheOtherMuck] " prefix.
        /// </summary>
        private static void Log(Action<string> log, string message)
        {
            if (log != null)
            {
                log("[TheOtherMuck] " + message);
            }
        }
    }
}
