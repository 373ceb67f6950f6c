/*
 * Picks a trader sound cue from the outcome of a trade and plays it through one lazily created
 * audio source. The source persists across scenes until Cleanup destroys it.
 */
using UnityEngine;
using TheOtherMuck;

namespace MuckExpansionPack
{
    public static class MuckPackTraderAudioPolicy
    {
        /// <summary>
        /// Examples: buying at 30 with 50 before and 20 after gives Confirm; 20 before gives
        /// InsufficientFunds; selling at 30 from 50 to 80 gives Confirm; a price of 0 gives None.
        /// </summary>
        public static MuckPackTraderAudioCue GetTransactionCue(
            bool buying, int before, int after, int price, bool hasInventorySpace = true)
        {
            if (price <= 0) return MuckPackTraderAudioCue.None;
            if (buying && before < price) return MuckPackTraderAudioCue.InsufficientFunds;
            if (buying && !hasInventorySpace && after == before)
                return MuckPackTraderAudioCue.InsufficientFunds;
            // long arithmetic keeps before plus price from overflowing int.
            long expected = buying ? (long)before - price : (long)before + price;
            return after == expected ? MuckPackTraderAudioCue.Confirm : MuckPackTraderAudioCue.None;
        }
    }

    internal static class MuckPackTraderAudioRuntime
    {
        private static AudioSource source;
        private static float lastErrorTime = float.NegativeInfinity;

        public static void Play(MuckPackTraderAudioCue cue)
        {
            if (cue == MuckPackTraderAudioCue.None) return;
            if (cue == MuckPackTraderAudioCue.InsufficientFunds)
            {
                // Error cues closer than 0.12 seconds apart are dropped, so a press cue and a
                // trade cue do not double up.
                if (Time.unscaledTime - lastErrorTime < .12f) return;
                lastErrorTime = Time.unscaledTime;
            }
            AudioClip clip = OtherMuckAudio.GetEmbeddedClip(
                cue == MuckPackTraderAudioCue.Confirm ? "TraderMenuConfirm.wav" : "TraderMenuError.wav");
            if (clip == null) return;
            if (source == null)
            {
                GameObject host = new GameObject("DalteTra Trader UI Audio");
                UnityEngine.Object.DontDestroyOnLoad(host);
                source = host.AddComponent<AudioSource>();
                source.playOnAwake = false; source.spatialBlend = 0f;
                source.ignoreListenerPause = true; source.pitch = 1f;
            }
            // The game's UI mixer group is copied on each play, so these cues follow the UI volume
            // routing.
            if (UiSfx.Instance != null && UiSfx.Instance.audio != null)
                source.outputAudioMixerGroup = UiSfx.Instance.audio.outputAudioMixerGroup;
            source.PlayOneShot(clip, .65f);
        }

        public static void Cleanup()
        {
            if (source != null) { source.Stop(); UnityEngine.Object.Destroy(source.gameObject); }
            source = null; lastErrorTime = float.NegativeInfinity;
        }
    }
}
