/*
 * Holds an empty marker component and a one-shot component that shows a centre banner after a
 * delay. When exact state is required, the banner is shown only if the presentation policy accepts
 * the saved generation and state against the current runtime; afterwards the component removes its
 * own game object.
 */
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckCombatShrineMarker : MonoBehaviour { }
    internal sealed class OtherMuckDelayedBannerController : MonoBehaviour
    {
        private string message;
        private TheOtherMuckState requiredState;
        private bool requireExactState;
        private long scheduledGeneration;

        /// <summary>
        /// Invoke runs on scaled time, so the delay pauses while Time.timeScale is 0; the
        /// generation and state stored here are checked when the banner fires.
        /// </summary>
        public void Begin(string bannerMessage, float delaySeconds, TheOtherMuckState state, bool exactState, long generation)
        {
            message = bannerMessage;
            requiredState = state;
            requireExactState = exactState;
            scheduledGeneration = generation;
            Invoke(nameof(Show), delaySeconds);
        }

        /// <summary>
        /// An empty message shows nothing. Either way, the host object is destroyed one second
        /// later.
        /// </summary>
        private void Show()
        {
            if (!string.IsNullOrEmpty(message))
            {
                if (!requireExactState || OtherMuckPresentationPolicy.IsDelayedPresentationValid(
                        scheduledGeneration,
                        TheOtherMuckRuntime.RunGeneration,
                        requiredState,
                        TheOtherMuckRuntime.State,
                        TheOtherMuckRuntime.IsGameplayActive))
                {
                    TheOtherMuckBanner.ShowCenterBanner(message, 8f);
                }
            }
            Destroy(gameObject, 1f);
        }
    }
}
