/*
 * Runs the final army as a coroutine. After Begin, it waits 30 seconds and starts the first wave.
 * While the final-army state lasts, it polls each frame and waits 10 seconds after each cleared
 * wave before spawning the next batch. It destroys its own object once the state changes.
 */
using System.Collections;
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckEasyArmyMarker : MonoBehaviour { }
    internal sealed class OtherMuckFinalArmyController : MonoBehaviour
    {
        public void Begin() { StartCoroutine(Run()); }
        private IEnumerator Run()
        {
            yield return new WaitForSeconds(30f);
            TheOtherMuckRuntime.BeginFinalArmyWave();
            while (TheOtherMuckRuntime.State == TheOtherMuckState.FinalArmyActive)
            {
                if (TheOtherMuckRuntime.IsCurrentFinalArmyWaveCleared && TheOtherMuckRuntime.HasUnspawnedFinalArmySlots)
                {
                    yield return new WaitForSeconds(10f);
                    TheOtherMuckRuntime.SpawnNextFinalArmyBatch();
                }
                else yield return null;
            }
            Destroy(gameObject);
        }
    }
}
