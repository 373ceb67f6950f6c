using UnityEngine;

namespace TheOtherMuck
{
    /// <summary>
    /// Host-side night pressure on The Other Muck: while the island's own night runs (vanilla night
    /// spawns are suppressed there), it sends a wave of dark enemies at the players every pressure interval.
    /// </summary>
    internal sealed class OtherMuckSurvivalDirector : MonoBehaviour
    {
        private float nextPressureAt;

        private void Update()
        {
            if (!LocalClient.serverOwner || Time.time < nextPressureAt ||
                (TheOtherMuckRuntime.State != TheOtherMuckState.OnOtherMuck &&
                 TheOtherMuckRuntime.State != TheOtherMuckState.OtherBobSummoned) ||
                !TheOtherMuckRuntime.CanSpawnOtherMuckNightPressure(DayCycle.time))
            {
                return;
            }

            nextPressureAt = Time.time + TheOtherMuckTuningPolicy.GetPressureIntervalSeconds(
                GameManager.gameSettings != null ? GameManager.gameSettings.difficulty : GameSettings.Difficulty.Normal);
            TheOtherMuckRuntime.SpawnOtherMuckNightPressure();
        }
    }
}
