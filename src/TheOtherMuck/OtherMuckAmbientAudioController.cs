/*
 * Drives Other Muck music on the host and mirrors it on clients. Each frame, TickHost first stops
 * vanilla music once per entry into a suppressing state. Then, only while on the Other Muck with
 * no trader enrage running, it asks the daily scheduler for a due cue and either plays a short
 * ambient clip or advances a seeded main-track sequence. Every cue the host plays goes out as an
 * encoded int through NetworkCueBroadcast. Clients pass that int to PlayFromNetwork, which decodes
 * it and plays the same clip. The enrage flag and the ambush gate are used by both the host entry
 * points and the network path, and Reset clears all of this state.
 */
using System;
using UnityEngine;

namespace TheOtherMuck
{
    // Host-only scheduler. Clients simply play the cue packets it broadcasts.
    public static class OtherMuckAmbientAudioController
    {
        /// <summary>
        /// Holds the per-slot last-day records, so it must be replaced on Reset or a new session
        /// would treat earlier days as already played.
        /// </summary>
        static OtherMuckDailyAudioScheduler scheduler = new OtherMuckDailyAudioScheduler();
        /// <summary>
        /// Gates tower ambush sounds by group on both the host and the network path, so the same
        /// group is checked in both places.
        /// </summary>
        static OtherMuckTowerAmbushPolicy ambushCues = new OtherMuckTowerAmbushPolicy();
        /// <summary>
        /// Built lazily from the seed on the first host tick after Reset, and null until then.
        /// </summary>
        static int[] mainTrackSequence;
        /// <summary>
        /// Cursor into mainTrackSequence; it only moves forward, so each entry is played once.
        /// </summary>
        static int nextMainTrack;
        /// <summary>
        /// Latch that keeps StopVanillaMusic to one call per stay in a suppressing state.
        /// </summary>
        static bool vanillaMusicStopped;
        /// <summary>
        /// While set, TickHost schedules nothing, so enrage music is not cut off by morning, night
        /// or ambient cues.
        /// </summary>
        static bool traderEnrageActive;

        /// <summary>
        /// Invoked with every cue the host plays; when null, the host still plays locally but
        /// nothing is sent.
        /// </summary>
        public static Action<int> NetworkCueBroadcast { get; set; }

        public static void Reset()
        {
            scheduler = new OtherMuckDailyAudioScheduler();
            mainTrackSequence = null;
            nextMainTrack = 0;
            vanillaMusicStopped = false;
            traderEnrageActive = false;
            ambushCues = new OtherMuckTowerAmbushPolicy();
        }

        /// <summary>
        /// The vanilla-music step runs before the host check, so clients stop vanilla music too.
        /// </summary>
        public static void TickHost()
        {
            bool suppressVanilla = OtherMuckAmbientAudioPolicy.ShouldSuppressVanillaMusic(TheOtherMuckRuntime.State);
            if (suppressVanilla && !vanillaMusicStopped)
            {
                OtherMuckAudio.StopVanillaMusic(0.35f);
                vanillaMusicStopped = true;
            }
            else if (!suppressVanilla)
            {
                // Clearing the latch when leaving a suppressing state makes the next entry stop
                // vanilla music again.
                vanillaMusicStopped = false;
            }

            if (!LocalClient.serverOwner || TheOtherMuckRuntime.State != TheOtherMuckState.OnOtherMuck
                || traderEnrageActive)
            {
                return;
            }

            int seed = GameManager.GetSeed();
            if (mainTrackSequence == null)
            {
                // 1024 entries from the seed; PlayNextMainTrack stops playing main tracks once the
                // cursor reaches the end.
                mainTrackSequence = OtherMuckAmbientAudioPolicy.BuildMainTrackSequence(seed, 1024);
            }
            int otherMuckDay = OtherMuckAmbientAudioPolicy.GetScheduleDay(DayCycle.totalTime, DayCycle.time);
            OtherMuckSharedAudioKind kind; int trackIndex;
            // A current boss or already-playing music is passed as musicBlocked, and TryTake then
            // returns before recording anything. A blocked cue can therefore still fire later
            // while its window is open.
            bool bossBlock = BossUI.Instance != null && BossUI.Instance.currentBoss != null;
            if (!scheduler.TryTake(seed, otherMuckDay, DayCycle.time, TheOtherMuckRuntime.State,
                bossBlock || OtherMuckAudio.IsMusicPlaying, out kind, out trackIndex)) return;

            if (kind == OtherMuckSharedAudioKind.ShortAmbient)
            {
                OtherMuckAudio.PlayAmbient(trackIndex);
                // The host plays locally first and then broadcasts, so host and clients hear the
                // same clip index.
                NetworkCueBroadcast?.Invoke(OtherMuckAmbientAudioPolicy.EncodeSharedCue(kind, trackIndex));
            }
            else PlayNextMainTrack(kind);
        }

        /// <summary>
        /// Runs on clients for each broadcast cue; an int that does not decode is ignored.
        /// </summary>
        public static void PlayFromNetwork(int encodedCue)
        {
            OtherMuckSharedAudioKind kind; int trackIndex;
            if (!OtherMuckAmbientAudioPolicy.TryDecodeSharedCue(encodedCue, out kind, out trackIndex)) return;
            if (kind == OtherMuckSharedAudioKind.ShortAmbient) OtherMuckAudio.PlayAmbient(trackIndex);
            else if (kind == OtherMuckSharedAudioKind.TowerAmbush)
            {
                // Going through the same TryPlayCue gate as PlayTowerAmbush keeps client playback
                // in step with the host's per-group rule.
                if (ambushCues.TryPlayCue(trackIndex)) OtherMuckAudio.PlayAncientPillar();
            }
            else if (kind == OtherMuckSharedAudioKind.TraderEnrage)
            {
                // Clients set the flag as well, so the state matches the host if this machine
                // later runs TickHost as host.
                traderEnrageActive = true;
                OtherMuckAudio.PlaySmeagull();
            }
            else if (kind == OtherMuckSharedAudioKind.TraderDefeated)
            {
                traderEnrageActive = false;
                OtherMuckAudio.FadeOutMusic(1.5f);
            }
            else OtherMuckAudio.PlayOtherMuckMainTrack(trackIndex, OtherMuckSharedAudioKind.Night == kind);
        }

        /// <summary>
        /// Only the host starts enrage music, and only once per enrage; clients receive it as cue
        /// 300.
        /// </summary>
        public static void PlayTraderEnrage()
        {
            if (!LocalClient.serverOwner || traderEnrageActive) return;
            traderEnrageActive = true;
            OtherMuckAudio.PlaySmeagull();
            NetworkCueBroadcast?.Invoke(OtherMuckAmbientAudioPolicy.EncodeSharedCue(OtherMuckSharedAudioKind.TraderEnrage, 0));
        }

        /// <summary>
        /// EncodeSharedCue throws for a group outside 0..5, and this happens after the local sound
        /// has already played.
        /// </summary>
        public static void PlayTowerAmbush(int group)
        {
            if (!LocalClient.serverOwner || !ambushCues.TryPlayCue(group)) return;
            OtherMuckAudio.PlayAncientPillar();
            NetworkCueBroadcast?.Invoke(OtherMuckAmbientAudioPolicy.EncodeSharedCue(OtherMuckSharedAudioKind.TowerAmbush, group));
        }

        /// <summary>
        /// Clearing the flag lets the next TickHost resume the daily schedule after the music
        /// fades.
        /// </summary>
        public static void EndTraderEnrage()
        {
            if (!LocalClient.serverOwner || !traderEnrageActive) return;
            traderEnrageActive = false;
            OtherMuckAudio.FadeOutMusic(1.5f);
            NetworkCueBroadcast?.Invoke(OtherMuckAmbientAudioPolicy.EncodeSharedCue(OtherMuckSharedAudioKind.TraderDefeated, 0));
        }

        /// <summary>
        /// The scheduler only decides whether a Morning or Night slot fires. The track itself comes
        /// from the seeded sequence, and the kind only chooses the night flag and the cue base.
        /// </summary>
        static void PlayNextMainTrack(OtherMuckSharedAudioKind kind)
        {
            if (mainTrackSequence == null || nextMainTrack >= mainTrackSequence.Length) return;
            int trackIndex = mainTrackSequence[nextMainTrack++];
            OtherMuckAudio.PlayOtherMuckMainTrack(trackIndex, OtherMuckSharedAudioKind.Night == kind);
            NetworkCueBroadcast?.Invoke(OtherMuckAmbientAudioPolicy.EncodeSharedCue(kind, trackIndex));
        }
    }
}
