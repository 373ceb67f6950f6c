/*
 * Plays two milestone clips back to back, in step with the tower gate's MilestoneCursor. The
 * convergence clip starts two seconds in, and the roar follows when the convergence clip ends.
 * Initialize must run before the first Update, because Update uses both sources. Playback is
 * scheduled once. Pausing, leaving gameplay or losing the gate stops both clips and clears the
 * flag, so they are rescheduled from the current cursor later.
 */
using System;
using UnityEngine;

namespace TheOtherMuck
{
    internal sealed class OtherMuckMilestoneAudioController : MonoBehaviour
    {
        private AudioSource convergence;
        private AudioSource roar;
        private double firstSeconds = 10;
        private bool scheduled;

        public void Initialize()
        {
            convergence = Create(OtherMuckAudio.GetEmbeddedClip("pillar_beam_convergence.wav"), 1.0f);
            roar = Create(OtherMuckAudio.GetEmbeddedClip("dragon_roar.wav"), 0.80f);
            // Clip length in seconds is samples over frequency: 441000 samples at 44100 Hz gives
            // 10 s. Without the clip, the 10 s default stands.
            if (convergence.clip != null) firstSeconds = (double)convergence.clip.samples / convergence.clip.frequency;
        }

        private AudioSource Create(AudioClip clip, float volume)
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false; source.clip = clip; source.volume = volume; source.spatialBlend = 0f; source.pitch = 1f;
            // Routes through the UI sound's mixer group when one exists.
            if (UiSfx.Instance != null && UiSfx.Instance.audio != null)
                source.outputAudioMixerGroup = UiSfx.Instance.audio.outputAudioMixerGroup;
            return source;
        }
        private void Update()
        {
            OtherMuckTowerGateRuntime gate = OtherMuckTowerGateRuntime.Instance;
            if (gate == null || !TheOtherMuckRuntime.IsGameplayActive || Time.timeScale <= 0f)
            { convergence.Stop(); roar.Stop(); scheduled = false; return; }
            if (scheduled) return;
            double elapsed = gate.MilestoneCursor;
            Schedule(convergence, 2.0, elapsed);
            Schedule(roar, 2.0 + firstSeconds, elapsed);
            scheduled = true;
        }
        private static void Schedule(AudioSource source, double start, double elapsed)
        {
            // Skips a clip that has already finished; otherwise it seeks into the clip and delays
            // the start. With start 2 and elapsed 5, it begins 3 s into the clip at once. With
            // elapsed 0.5, it starts from the beginning 1.5 s later.
            if (source.clip == null || elapsed >= start + (double)source.clip.samples / source.clip.frequency) return;
            source.timeSamples = (int)(Math.Max(0d, elapsed - start) * source.clip.frequency);
            source.PlayScheduled(AudioSettings.dspTime + Math.Max(0d, start - elapsed));
        }
        private void OnDisable()
        { if (convergence != null) convergence.Stop(); if (roar != null) roar.Stop(); scheduled = false; }
    }
    internal sealed class OtherMuckSplitterChildMarker : MonoBehaviour { }
    internal sealed class OtherMuckNightBruteMarker : MonoBehaviour { }
    internal sealed class OtherMuckFinalArmyDarkMarker : MonoBehaviour { }
}
