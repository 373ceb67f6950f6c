/*
 * Holds the seed-driven rules behind the Other Muck audio schedule and the int code used to send
 * cues over the network. Day times are fractions of a day in the units of the named constants,
 * with SixAm at 18/24, so the short-cue window wraps past 0. Each per-day value seeds its own
 * Random from the seed, the day and a salt, so the same seed and day always give the same
 * thresholds and choices. OtherMuckDailyAudioScheduler combines these rules with per-slot last-day
 * records, so each morning, night and ambient slot fires at most once per schedule day.
 */
using System;
using System.Collections.Generic;

namespace TheOtherMuck
{
    public static class OtherMuckAmbientAudioPolicy
    {
        public const int MainTrackCount = 4;
        /// <summary>
        /// Times are offsets in a day of 1, so 18/24 is named six in the morning and 1/24 is named
        /// one in the afternoon.
        /// </summary>
        public const float SixAm = 18f / 24f;
        public const float SevenAm = 19f / 24f;
        public const float ElevenAm = 23f / 24f;
        public const float OnePm = 1f / 24f;
        public const float ElevenPm = 11f / 24f;
        public const float OneAm = 13f / 24f;
        /// <summary>
        /// Each kind has its own numeric range, so TryDecodeSharedCue can recover the kind from the
        /// int alone.
        /// </summary>
        const int MorningCueBase = 100;
        const int NightCueBase = 200;
        const int TraderEnrageCue = 300;
        const int TraderDefeatedCue = 301;
        const int TowerAmbushCueBase = 400;
        /// <summary>
        /// Days used by BuildSchedule; the shuffled cue i goes to TargetDays[i].
        /// </summary>
        static readonly int[] TargetDays = { 1, 2, 4 };

        public static int GetScheduleDay(float totalTime, float dayTime)
        {
            // Subtracting the time within the day leaves the count of whole days elapsed. The
            // 0.001 keeps a value like 1.9999 from flooring a day short. For example, totalTime
            // 2.3 and dayTime 0.3 give floor(2.001) + 1 = 3.
            return (int)Math.Floor(totalTime - dayTime + 0.001f) + 1;
        }

        /// <summary>
        /// Fills the sequence with back-to-back shuffles of tracks 0..3. Every run of four aligned
        /// entries holds each track once, and no track repeats across a block boundary.
        /// </summary>
        public static int[] BuildMainTrackSequence(int seed, int count)
        {
            if (count <= 0) return new int[0];
            Random rng = new Random(seed + 271903);
            int[] sequence = new int[count]; int written = 0;
            int lastValue = -1;
            while (written < count)
            {
                int[] block = { 0, 1, 2, 3 };
                // Fisher–Yates shuffle of the block with the seeded generator, so a given seed
                // always yields the same sequence.
                for (int i = block.Length - 1; i > 0; i--)
                {
                    int j = rng.Next(i + 1); int t = block[i];
                    block[i] = block[j]; block[j] = t;
                }
                // If the new block would start with the track that just ended, its first entry is
                // swapped with a random later slot. For example, a previous block ending in 2
                // followed by block 2,0,3,1 might become 0,2,3,1.
                if (lastValue >= 0 && block[0] == lastValue)
                {
                    int swap = 1 + rng.Next(block.Length - 1); int t = block[0]; block[0] = block[swap]; block[swap] = t;
                }
                for (int i = 0; i < block.Length && written < count; i++)
                { sequence[written++] = block[i]; lastValue = block[i]; }
            }
            return sequence;
        }

        /// <summary>
        /// The morning track has an 80% chance per day. The result depends only on the seed and
        /// day, so repeated calls agree.
        /// </summary>
        public static bool ShouldPlayMorning(int seed, int otherMuckDay)
        {
            // Multiplication binds tighter than XOR, so this is (seed*397) ^ (day*7919) ^ salt.
            Random rng = new Random(seed * 397 ^ otherMuckDay * 7919 ^ 1297433419);
            return rng.NextDouble() < 0.8;
        }

        public static float GetMorningTrackThreshold(int seed, int otherMuckDay)
        {
            return GetMainTrackThreshold(seed, otherMuckDay, 1297044046, SixAm, SevenAm);
        }

        public static float GetNightTrackThreshold(int seed, int otherMuckDay)
        {
            return GetMainTrackThreshold(seed, otherMuckDay, 1313425224, ElevenPm, OneAm);
        }

        public static bool CanStartMorningTrack(float dayTime, float threshold)
        {
            // The morning window is closed on both ends, and the seeded threshold moves the
            // earliest start to somewhere inside it.
            return dayTime >= SixAm && dayTime <= SevenAm && dayTime >= threshold;
        }

        public static bool CanStartNightTrack(float dayTime, float threshold)
        {
            // The night window runs from ElevenPm up to SixAm without wrapping, since 11/24 <
            // 18/24. The threshold from GetNightTrackThreshold falls between 11/24 and 13/24.
            return dayTime >= ElevenPm && dayTime < SixAm && dayTime >= threshold;
        }

        public static bool ShouldSuppressVanillaMusic(TheOtherMuckState state)
        {
            return state == TheOtherMuckState.OnOtherMuck ||
                   state == TheOtherMuckState.Voyaging ||
                   state == TheOtherMuckState.PortalOpened ||
                   state == TheOtherMuckState.ReturnedToMuck;
        }

        /// <summary>
        /// Ranges: ambient 0..2, morning 100+, night 200+, enrage 300, defeated 301, ambush
        /// 400..405. For example, Night with track 2 encodes as 202.
        /// </summary>
        public static int EncodeSharedCue(OtherMuckSharedAudioKind kind, int trackIndex)
        {
            // Only ambush groups are range-checked here. Other indices are added unchecked, so an
            // ambient index of 3 or more, or a main track of 4 or more, would not decode.
            if (kind == OtherMuckSharedAudioKind.ShortAmbient) return trackIndex;
            if (kind == OtherMuckSharedAudioKind.Morning) return MorningCueBase + trackIndex;
            if (kind == OtherMuckSharedAudioKind.Night) return NightCueBase + trackIndex;
            if (kind == OtherMuckSharedAudioKind.TraderEnrage) return TraderEnrageCue;
            if (kind == OtherMuckSharedAudioKind.TraderDefeated) return TraderDefeatedCue;
            if (kind == OtherMuckSharedAudioKind.TowerAmbush)
            {
                if (trackIndex < 0 || trackIndex >= 6) throw new ArgumentOutOfRangeException("trackIndex");
                return TowerAmbushCueBase + trackIndex;
            }
            throw new ArgumentOutOfRangeException("kind");
        }

        public static bool TryDecodeSharedCue(int encoded, out OtherMuckSharedAudioKind kind, out int trackIndex)
        {
            // Ranges are tried in ascending order, and any int outside them returns false with
            // trackIndex -1.
            if (encoded >= 0 && encoded < 3) { kind = OtherMuckSharedAudioKind.ShortAmbient; trackIndex = encoded; return true; }
            if (encoded >= MorningCueBase && encoded < MorningCueBase + 4) { kind = OtherMuckSharedAudioKind.Morning; trackIndex = encoded - MorningCueBase; return true; }
            if (encoded >= NightCueBase && encoded < NightCueBase + 4) { kind = OtherMuckSharedAudioKind.Night; trackIndex = encoded - NightCueBase; return true; }
            if (encoded == TraderEnrageCue) { kind = OtherMuckSharedAudioKind.TraderEnrage; trackIndex = 0; return true; }
            if (encoded == TraderDefeatedCue) { kind = OtherMuckSharedAudioKind.TraderDefeated; trackIndex = 0; return true; }
            if (encoded >= TowerAmbushCueBase && encoded < TowerAmbushCueBase + 6)
            { kind = OtherMuckSharedAudioKind.TowerAmbush; trackIndex = encoded - TowerAmbushCueBase; return true; }
            kind = OtherMuckSharedAudioKind.ShortAmbient; trackIndex = -1; return false;
        }

        /// <summary>
        /// Two cues per day: the first at a threshold between 22.75/24 and 23.25/24, the second
        /// between 1.75/24 and 2.25/24. The second cue index is always one of the two clips other
        /// than the first, because early + 1 or + 2 wraps modulo 3.
        /// </summary>
        public static OtherMuckAmbientCue[] BuildDailyAmbientSchedule(int seed, int otherMuckDay)
        {
            Random rng = new Random(seed * 397 ^ otherMuckDay * 7919 ^ 91847);
            int early = rng.Next(3);
            return new OtherMuckAmbientCue[]
            {
                new OtherMuckAmbientCue { TargetDay = otherMuckDay, CueIndex = early, DayThreshold = (22.75f + (float)rng.NextDouble() * 0.5f) / 24f },
                new OtherMuckAmbientCue { TargetDay = otherMuckDay, CueIndex = (early + 1 + rng.Next(2)) % 3, DayThreshold = (1.75f + (float)rng.NextDouble() * 0.5f) / 24f }
            };
        }

        /// <summary>
        /// Shuffles clips 0..2 across target days 1, 2 and 4. Each threshold is a random offset of
        /// up to an hour either side of time 0, wrapped into 0..1.
        /// </summary>
        public static OtherMuckAmbientCue[] BuildSchedule(int seed)
        {
            Random rng = new Random(seed + 91847);
            List<int> cues = new List<int> { 0, 1, 2 };
            for (int i = cues.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int swap = cues[i]; cues[i] = cues[j]; cues[j] = swap;
            }
            OtherMuckAmbientCue[] schedule = new OtherMuckAmbientCue[3];
            for (int i = 0; i < schedule.Length; i++)
            {
                schedule[i] = new OtherMuckAmbientCue
                {
                    TargetDay = TargetDays[i],
                    CueIndex = cues[i],
                    DayThreshold = ToWrappedNoonTime(-1f + (float)rng.NextDouble() * 2f)
                };
            }
            return schedule;
        }

        /// <summary>
        /// Every condition must hold: the target day reached, the threshold passed inside the
        /// short-cue window, no encounter, and no cue yet today.
        /// </summary>
        public static bool CanPlay(int currentDay, float dayTime, OtherMuckAmbientCue cue,
            bool encounterActive, bool alreadyPlayedToday)
        {
            return currentDay >= cue.TargetDay
                && HasReachedShortCueThreshold(dayTime, cue.DayThreshold)
                && !encounterActive
                && !alreadyPlayedToday;
        }

        public static bool IsInsideShortCueWindow(float dayTime)
        {
            // The window wraps through 0, covering 23/24..1 and 0..1/24, so it is an OR of two
            // ranges rather than a single range.
            return dayTime >= ElevenAm || dayTime <= OnePm;
        }

        static bool HasReachedShortCueThreshold(float dayTime, float threshold)
        {
            // Both times must lie inside the wrapping window before they are compared.
            if (!IsInsideShortCueWindow(dayTime) || !IsInsideShortCueWindow(threshold)) return false;
            if (threshold >= ElevenAm) return dayTime >= threshold;
            return dayTime >= ElevenAm || dayTime >= threshold;
        }

        static float ToWrappedNoonTime(float hoursFromNoon)
        {
            float time = hoursFromNoon / 24f;
            // Negative offsets wrap to the end of the day. For example, -0.5 hours gives -0.5/24 +
            // 1 = 23.5/24.
            return time < 0f ? time + 1f : time;
        }

        static float GetMainTrackThreshold(int seed, int otherMuckDay, int salt, float start, float end)
        {
            Random rng = new Random(seed * 397 ^ otherMuckDay * 7919 ^ salt);
            // A uniform value in [start, end), seeded per seed, day and salt, so morning and night
            // thresholds differ but stay reproducible.
            return start + (float)rng.NextDouble() * (end - start);
        }
    }

    public sealed class OtherMuckDailyAudioScheduler
    {
        /// <summary>
        /// Last schedule day handled for each slot: index 0 is morning, 1 is night, and 2 and 3 are
        /// the two daily ambient cues. The value -1 lets the first day qualify.
        /// </summary>
        readonly int[] lastDay = new[] { -1, -1, -1, -1 };
        /// <summary>
        /// The daily schedule is cached with its day and rebuilt when the day changes. lastAmbient
        /// is the previous ambient clip, used to avoid an immediate repeat.
        /// </summary>
        OtherMuckAmbientCue[] schedule; int scheduleDay = -1; int lastAmbient = -1;
        public bool TryTake(int seed, int day, float time, TheOtherMuckState state, bool musicBlocked, out OtherMuckSharedAudioKind kind, out int clip)
        {
            kind = OtherMuckSharedAudioKind.ShortAmbient; clip = -1;
            // Blocked calls return before any record changes, so nothing is used up while music is
            // blocked.
            if (state != TheOtherMuckState.OnOtherMuck || musicBlocked) return false;
            if (day > lastDay[0] && OtherMuckAmbientAudioPolicy.CanStartMorningTrack(time, OtherMuckAmbientAudioPolicy.GetMorningTrackThreshold(seed, day)))
            {
                // The morning slot is marked done even when the 80% roll fails, so a skipped
                // morning is not retried later that day.
                lastDay[0] = day; if (OtherMuckAmbientAudioPolicy.ShouldPlayMorning(seed, day)) { kind = OtherMuckSharedAudioKind.Morning; return true; }
            }
            if (day > lastDay[1] && OtherMuckAmbientAudioPolicy.CanStartNightTrack(time, OtherMuckAmbientAudioPolicy.GetNightTrackThreshold(seed, day)))
            { lastDay[1] = day; kind = OtherMuckSharedAudioKind.Night; return true; }
            if (schedule == null || scheduleDay != day) { schedule = OtherMuckAmbientAudioPolicy.BuildDailyAmbientSchedule(seed, day); scheduleDay = day; }
            for (int i = 0; i < schedule.Length; i++)
            {
                // Each ambient cue has its own closing time: the first ends at 23.25/24 and the
                // second at 2.25/24. A cue is skipped once its time has passed.
                float end = (i == 0 ? 23.25f : 2.25f) / 24f;
                if (day <= lastDay[i + 2] || time < schedule[i].DayThreshold || time > end) continue;
                lastDay[i + 2] = day; clip = schedule[i].CueIndex;
                // Replaces a clip that matches the one just played with one of the other two. For
                // example, a repeat of 1 becomes (1 + 1 + 0) % 3 = 2 or (1 + 1 + 1) % 3 = 0.
                if (clip == lastAmbient) clip = (clip + 1 + new Random(seed ^ day * 7919 ^ i).Next(2)) % 3;
                lastAmbient = clip; return true;
            }
            return false;
        }
    }
}
