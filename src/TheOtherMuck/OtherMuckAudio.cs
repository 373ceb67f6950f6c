/*
 * Plays the mod's music and sound effects from WAV files embedded in the assembly. Static entry
 * points get a clip through LoadClip, which finds the manifest resource whose name ends with the
 * file name, decodes it with WavUtility and caches it. The clip then goes to a single controller
 * object that is created on first use and survives scene loads. The controller owns one
 * AudioSource for music, where a new cue replaces the old one, and one for one-shot effects
 * layered on top. Music volume follows an underwater-dependent target each frame unless a fade-out
 * is running, and StopAllAndDestroy tears the controller down so the next call builds a fresh one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace TheOtherMuck
{
    internal static class OtherMuckAudio
    {
        /// <summary>
        /// Decoded clips keyed by resource file name ignoring case, so "Toilet_Flush.wav" and
        /// "toilet_flush.wav" share one entry. Entries are added only after a successful decode,
        /// and ReleaseCachedClips destroys and empties them.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> CachedClips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Base volumes for the looping battle music, the storm loop and the crash one-shot; the
        /// controller clamps every volume to 0–1 before use.
        /// </summary>
        private const float BattleMusicVolume = 0.35f;
        private const float BoatStormVolume = 0.50f;
        private const float BoatCrashVolume = 0.80f;
        /// <summary>
        /// Files decoded up front by PreloadAll; other calls may name files outside this list, and
        /// those are loaded on first use instead.
        /// </summary>
        private static readonly string[] ResourceFiles =
        {
            "bob_fight.wav",
            "bobs_mommy.wav",
            "smeagulls_return.wav",
            "bobs_army.wav",
            "boat_storm.wav",
            "boat_crash.wav",
            "Perfect_Block.wav",
            "Ancient_Pillar.wav",
            "OtherMuck_background1.wav",
            "OtherMuck_background2.wav",
            "OtherMuck_background3.wav",
            "toilet_flush.wav",
            "drain_seas.wav",
            "pillar_beam_convergence.wav",
            "dragon_roar.wav",
        };

        /// <summary>
        /// Set by EnsureController and cleared by StopAllAndDestroy; null means no audio has
        /// started yet or it was torn down.
        /// </summary>
        private static OtherMuckAudioController controller;
        /// <summary>
        /// Reports false when no controller exists instead of creating one.
        /// </summary>
        public static bool IsMusicPlaying => controller != null && controller.IsMusicPlaying;

        /// <summary>
        /// The child is parented without keeping world position, so it follows owner and is
        /// destroyed with it; a null owner plays nothing.
        /// </summary>
        public static void PlayPillarConvergence(Transform owner)
        {
            if (owner == null) return;
            GameObject cueOwner = new GameObject("Pillar Convergence And Dragon Roar Audio");
            cueOwner.transform.SetParent(owner, false);
            cueOwner.AddComponent<OtherMuckMilestoneAudioController>().Initialize();
        }

        /// <summary>
        /// Builds a 2D, non-looping source that does not start by itself. When the game's UI sound
        /// source exists, its mixer group is reused so the cue is mixed like UI sounds; otherwise
        /// Unity's default output is used.
        /// </summary>
        private static AudioSource CreatePillarCueSource(GameObject owner, AudioClip clip, float volume)
        {
            AudioSource source = owner.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0f;
            source.pitch = 1f;
            source.volume = volume;
            source.clip = clip;
            if (UiSfx.Instance != null && UiSfx.Instance.audio != null)
            {
                source.outputAudioMixerGroup = UiSfx.Instance.audio.outputAudioMixerGroup;
            }
            return source;
        }

        public static void PlayBobFight()
        {
            PlayMusic("bob_fight", "bob_fight.wav", BattleMusicVolume, true);
        }

        public static void PlayBobsMommy()
        {
            PlayMusic("bobs_mommy", "bobs_mommy.wav", BattleMusicVolume, true);
        }

        public static void PlaySmeagull()
        {
            PlayMusic("smeagull", "smeagulls_return.wav", BattleMusicVolume, true);
        }

        public static void PlayBobsArmy()
        {
            PlayMusic("bobs_army", "bobs_army.wav", BattleMusicVolume, true);
        }

        public static void PlayBoatStorm()
        {
            PlayMusic("boat_storm", "boat_storm.wav", BoatStormVolume, true);
        }

        /// <summary>
        /// Goes through the effects source, so the crash layers over whatever music is playing
        /// instead of replacing it.
        /// </summary>
        public static void PlayBoatCrash()
        {
            AudioClip clip = LoadClip("boat_crash.wav");
            if (clip == null) return;
            EnsureController().PlayOneShot(clip, BoatCrashVolume);
        }

        /// <summary>
        /// Returns the shared cached clip, or null when the resource is missing or fails to decode.
        /// If a caller destroys the clip, the next LoadClip sees the destroyed entry and decodes
        /// the file again.
        /// </summary>
        public static AudioClip GetEmbeddedClip(string resourceFileName)
        {
            return LoadClip(resourceFileName);
        }

        public static void PlayAncientPillar()
        {
            PlayOneShot("Ancient_Pillar.wav", 0.9f);
        }

        public static void PlayToiletFlush()
        {
            PlayOneShot("toilet_flush.wav", 1f);
        }

        /// <summary>
        /// Non-looping at 0.75 volume; it is also the second half of the drain sequence, started 4
        /// seconds after the flush.
        /// </summary>
        public static void PlayDrainSeas()
        {
            PlayMusic("drain_seas", "drain_seas.wav", 0.75f, false);
        }

        /// <summary>
        /// Runs at most once per controller instance; only StopAllAndDestroy re-arms it.
        /// </summary>
        public static void PlayDrainSequence()
        {
            EnsureController().BeginDrainSequence();
        }

        /// <summary>
        /// Only 0–2 are accepted. Index 0 maps to OtherMuck_background1.wav and 2 to
        /// OtherMuck_background3.wav, each with its own cue key, so switching index starts the new
        /// track.
        /// </summary>
        public static void PlayAmbient(int cueIndex)
        {
            if (cueIndex < 0 || cueIndex > 2) return;
            PlayMusic("other_muck_ambient_" + cueIndex, "OtherMuck_background" + (cueIndex + 1) + ".wav", 0.28f, false);
        }

        /// <summary>
        /// Indices 0–3 map to OtherMuckNight1.wav through OtherMuckNight4.wav. These are not in
        /// ResourceFiles, so they load on first use, and the night flag selects the cue-key suffix.
        /// </summary>
        public static void PlayOtherMuckMainTrack(int trackIndex, bool night)
        {
            if (trackIndex < 0 || trackIndex >= 4) return;
            string suffix = night ? "night" : "morning";
            PlayMusic("other_muck_" + suffix + "_" + trackIndex, "OtherMuckNight" + (trackIndex + 1) + ".wav", 0.32f, false);
        }

        /// <summary>
        /// A negative fade time is clamped to zero. Any exception from the game's music controller
        /// is logged and not thrown, so the caller carries on.
        /// </summary>
        public static void StopVanillaMusic(float fadeSeconds)
        {
            try
            {
                if (MusicController.Instance != null)
                {
                    MusicController.Instance.StopSong(Mathf.Max(0f, fadeSeconds));
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[TheOtherMuckAudio] Failed to stop vanilla music: " + exception.Message);
            }
        }

        /// <summary>
        /// A missing clip is skipped without the cue-level warning that PlayMusic logs; LoadClip
        /// has already logged the cause.
        /// </summary>
        private static void PlayOneShot(string resourceFileName, float volume)
        {
            AudioClip clip = LoadClip(resourceFileName);
            if (clip == null) return;
            EnsureController().PlayOneShot(clip, volume);
        }

        /// <summary>
        /// Creates the controller if needed; the fade itself does nothing when no music is playing.
        /// </summary>
        public static void FadeOutMusic(float seconds)
        {
            EnsureController().FadeOut(seconds);
        }

        /// <summary>
        /// Unlike FadeOutMusic, this never creates a controller just to stop nothing.
        /// </summary>
        public static void StopMusicImmediate()
        {
            if (controller == null) return;
            controller.StopMusicImmediate();
        }

        /// <summary>
        /// Coroutines stop first, so a pending drain delay or fade cannot run on the object being
        /// destroyed. Clearing the field lets the next cue build a fresh controller, which also
        /// re-arms the drain sequence.
        /// </summary>
        public static void StopAllAndDestroy()
        {
            if (controller == null) return;
            controller.StopAllCoroutines();
            controller.StopMusicImmediate();
            UnityEngine.Object.Destroy(controller.gameObject);
            controller = null;
        }

        /// <summary>
        /// Decodes every listed file into the cache so a first play does not pay the decode cost;
        /// failures are only logged.
        /// </summary>
        public static void PreloadAll()
        {
            for (int index = 0; index < ResourceFiles.Length; index++)
            {
                LoadClip(ResourceFiles[index]);
            }
        }

        /// <summary>
        /// Destroys the decoded clips, so anything still holding one loses it; later calls decode
        /// from the embedded resource again.
        /// </summary>
        public static void ReleaseCachedClips()
        {
            foreach (AudioClip clip in CachedClips.Values)
            {
                if (clip != null) UnityEngine.Object.Destroy(clip);
            }
            CachedClips.Clear();
        }

        /// <summary>
        /// The clip is loaded before any state changes, so an unavailable file leaves the current
        /// music playing. Vanilla music is stopped with a 0.35 second fade only when the ambient
        /// policy says so for the current runtime state.
        /// </summary>
        private static void PlayMusic(string cueKey, string resourceFileName, float volume, bool loop)
        {
            AudioClip clip = LoadClip(resourceFileName);
            if (clip == null)
            {
                Debug.LogWarning("[TheOtherMuckAudio] Audio cue '" + cueKey + "' did not start because " + resourceFileName + " was unavailable.");
                return;
            }

            if (OtherMuckAmbientAudioPolicy.ShouldSuppressVanillaMusic(TheOtherMuckRuntime.State))
            {
                StopVanillaMusic(0.35f);
            }
            Debug.Log("[TheOtherMuckAudio] Starting audio cue '" + cueKey + "' from " + resourceFileName + ".");
            EnsureController().PlayMusic(cueKey, clip, volume, loop);
        }

        /// <summary>
        /// DontDestroyOnLoad keeps the controller and its playing music alive across scene changes.
        /// </summary>
        private static OtherMuckAudioController EnsureController()
        {
            if (controller != null) return controller;
            GameObject go = new GameObject("The Other Muck Audio Controller");
            UnityEngine.Object.DontDestroyOnLoad(go);
            controller = go.AddComponent<OtherMuckAudioController>();
            return controller;
        }

        /// <summary>
        /// Cached entries that Unity has destroyed compare equal to null, so they are dropped and
        /// decoded again. Failures return null without caching, so a missing file is searched for
        /// again on every call.
        /// </summary>
        private static AudioClip LoadClip(string resourceFileName)
        {
            AudioClip cached;
            if (CachedClips.TryGetValue(resourceFileName, out cached))
            {
                if (cached != null) return cached;
                CachedClips.Remove(resourceFileName);
            }

            try
            {
                Assembly assembly = typeof(OtherMuckAudio).Assembly;
                // Matches a suffix with a leading dot, so a resource whose name carries a
                // namespace path in front of bob_fight.wav is found for bob_fight.wav; if several
                // match, the first listed wins.
                string resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(name => name.EndsWith("." + resourceFileName, StringComparison.OrdinalIgnoreCase));
                if (string.IsNullOrEmpty(resourceName))
                {
                    Debug.LogWarning("[TheOtherMuckAudio] Missing embedded audio resource: " + resourceFileName + " in " + assembly.GetName().Name + ".");
                    return null;
                }

                // The stream is disposed once decoding ends; WavUtility has read every sample into
                // memory by then.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Debug.LogWarning("[TheOtherMuckAudio] Could not open embedded audio stream: " + resourceName);
                        return null;
                    }

                    // The clip is named after the file without its extension.
                    AudioClip clip = WavUtility.ToAudioClip(stream, Path.GetFileNameWithoutExtension(resourceFileName));
                    CachedClips[resourceFileName] = clip;
                    return clip;
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[TheOtherMuckAudio] Failed loading " + resourceFileName + ": " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Lives on the persistent object made by EnsureController. fadingOut tells Update to leave
        /// the volume to the fade coroutine, and currentCueKey lets a repeated request for the cue
        /// already playing keep going instead of restarting it.
        /// </summary>
        private sealed class OtherMuckAudioController : MonoBehaviour
        {
            private AudioSource musicSource;
            private AudioSource sfxSource;
            private Coroutine fadeRoutine;
            /// <summary>
            /// Volume before underwater adjustment; Update eases toward the policy's target for
            /// this value.
            /// </summary>
            private float baseMusicVolume;
            private string currentCueKey = string.Empty;
            private bool fadingOut;
            /// <summary>
            /// Latched by the first BeginDrainSequence and never cleared on this instance.
            /// </summary>
            private bool drainSequenceStarted;
            public bool IsMusicPlaying => musicSource != null && musicSource.isPlaying;

            /// <summary>
            /// Two separate 2D sources, so one-shot effects never stop or replace the music.
            /// </summary>
            private void Awake()
            {
                musicSource = gameObject.AddComponent<AudioSource>();
                musicSource.playOnAwake = false;
                musicSource.loop = false;
                musicSource.spatialBlend = 0f;
                musicSource.volume = 1f;

                sfxSource = gameObject.AddComponent<AudioSource>();
                sfxSource.playOnAwake = false;
                sfxSource.loop = false;
                sfxSource.spatialBlend = 0f;
                sfxSource.volume = 1f;
            }

            /// <summary>
            /// Volume moves toward the target by at most 5 units per second of unscaled time, so a
            /// full swing from 1 to 0 takes 0.2 seconds and keeps moving while Time.timeScale is 0.
            /// It is skipped during a fade-out so the two do not fight over the volume.
            /// </summary>
            private void Update()
            {
                if (musicSource == null || !musicSource.isPlaying || fadingOut) return;
                bool underWater = PlayerMovement.Instance != null
                    && World.Instance != null
                    && World.Instance.water != null
                    && PlayerMovement.Instance.IsUnderWater();
                float target = OtherMuckMusicUnderwaterPolicy.GetTargetVolume(baseMusicVolume, underWater);
                musicSource.volume = Mathf.MoveTowards(musicSource.volume, target, Time.unscaledDeltaTime * 5f);
            }

            /// <summary>
            /// A repeat of the same cue key and clip while it still plays is ignored. Anything else
            /// cancels a running fade, stops the old clip and starts the new one at its
            /// underwater-adjusted volume, so the first frame does not jump.
            /// </summary>
            public void PlayMusic(string cueKey, AudioClip clip, float volume, bool loop)
            {
                if (musicSource == null || clip == null) return;
                if (string.Equals(currentCueKey, cueKey, StringComparison.Ordinal)
                    && musicSource.isPlaying
                    && musicSource.clip == clip)
                {
                    return;
                }

                StopFadeRoutine();
                musicSource.Stop();
                musicSource.clip = clip;
                musicSource.loop = loop;
                // Clamped, so a volume of 1.5 is stored as 1.
                baseMusicVolume = Mathf.Clamp01(volume);
                fadingOut = false;
                bool underWater = PlayerMovement.Instance != null
                    && World.Instance != null
                    && World.Instance.water != null
                    && PlayerMovement.Instance.IsUnderWater();
                musicSource.volume = OtherMuckMusicUnderwaterPolicy.GetTargetVolume(baseMusicVolume, underWater);
                // A null key is stored as empty, which is also the stopped state.
                currentCueKey = cueKey ?? string.Empty;
                musicSource.Play();
            }

            public void PlayOneShot(AudioClip clip, float volume)
            {
                if (sfxSource == null || clip == null) return;
                sfxSource.PlayOneShot(clip, Mathf.Clamp01(volume));
            }

            /// <summary>
            /// The flush plays at once on the effects source and the drain music follows 4 seconds
            /// later; StopAllCoroutines during the wait cancels that music but leaves the latch
            /// set.
            /// </summary>
            public void BeginDrainSequence()
            {
                if (drainSequenceStarted) return;
                drainSequenceStarted = true;
                AudioClip clip = OtherMuckAudio.LoadClip("toilet_flush.wav");
                if (clip != null) PlayOneShot(clip, 1f);
                StartCoroutine(DrainSequenceRoutine());
            }

            private System.Collections.IEnumerator DrainSequenceRoutine()
            {
                yield return new WaitForSeconds(4f);
                // Goes back through the static PlayMusic, so the clip load, logging and
                // vanilla-music suppression all apply.
                OtherMuckAudio.PlayDrainSeas();
            }

            /// <summary>
            /// Fades from the current volume, not the base volume. A zero or negative duration
            /// becomes 0.01 seconds so the division in the routine stays finite.
            /// </summary>
            public void FadeOut(float seconds)
            {
                if (musicSource == null || !musicSource.isPlaying) return;
                StopFadeRoutine();
                fadingOut = true;
                fadeRoutine = StartCoroutine(FadeOutRoutine(Mathf.Max(0.01f, seconds), musicSource.volume));
            }

            /// <summary>
            /// Clears the cue key and clip so the next PlayMusic of any cue starts fresh.
            /// </summary>
            public void StopMusicImmediate()
            {
                StopFadeRoutine();
                fadingOut = false;
                if (musicSource != null)
                {
                    musicSource.Stop();
                    musicSource.clip = null;
                    baseMusicVolume = 0f;
                }
                currentCueKey = string.Empty;
            }

            private void StopFadeRoutine()
            {
                if (fadeRoutine == null) return;
                StopCoroutine(fadeRoutine);
                fadeRoutine = null;
            }

            /// <summary>
            /// Advances with scaled Time.deltaTime; for example, duration 2 and startVolume 0.3
            /// give 0.15 after one second. The loop also ends early if the source stops, and in
            /// every case the music is stopped and the cue state reset.
            /// </summary>
            private System.Collections.IEnumerator FadeOutRoutine(float duration, float startVolume)
            {
                float elapsed = 0f;
                while (musicSource != null && musicSource.isPlaying && elapsed < duration)
                {
                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / duration);
                    musicSource.volume = Mathf.Lerp(startVolume, 0f, t);
                    yield return null;
                }

                if (musicSource != null)
                {
                    musicSource.Stop();
                    musicSource.clip = null;
                }
                fadingOut = false;
                baseMusicVolume = 0f;
                currentCueKey = string.Empty;
                fadeRoutine = null;
            }

        }

        /// <summary>
        /// Reads RIFF/WAVE data into an uncompressed Unity clip. It handles integer PCM at 8, 16,
        /// 24 or 32 bits and 32-bit IEEE float, and throws InvalidDataException for anything else,
        /// which LoadClip catches.
        /// </summary>
        private static class WavUtility
        {
            public static AudioClip ToAudioClip(Stream stream, string clipName)
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Missing RIFF header.");
                    // RIFF size field; the chunk walk relies on the stream length instead.
                    reader.ReadInt32();
                    if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Missing WAVE header.");

                    ushort audioFormat = 0;
                    ushort channels = 0;
                    int sampleRate = 0;
                    ushort bitsPerSample = 0;
                    byte[] data = null;

                    // Walks chunks while a full 8-byte header remains. Unknown chunks are skipped
                    // by jumping to their end, and a later fmt or data chunk overwrites an earlier
                    // one.
                    while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                    {
                        string chunkId = new string(reader.ReadChars(4));
                        int chunkSize = reader.ReadInt32();
                        long chunkEnd = reader.BaseStream.Position + chunkSize;

                        if (chunkId == "fmt ")
                        {
                            audioFormat = reader.ReadUInt16();
                            channels = reader.ReadUInt16();
                            sampleRate = reader.ReadInt32();
                            // Byte rate and block align are skipped because they follow from the
                            // other fields.
                            reader.ReadInt32();
                            reader.ReadUInt16();
                            bitsPerSample = reader.ReadUInt16();
                        }
                        else if (chunkId == "data")
                        {
                            data = reader.ReadBytes(chunkSize);
                        }

                        // Seeking to chunkEnd also skips any fmt extension bytes beyond the 16
                        // read above.
                        reader.BaseStream.Position = chunkEnd;
                        // RIFF pads odd-sized chunks to an even length, so a 17-byte chunk is
                        // followed by one pad byte before the next header.
                        if ((chunkSize & 1) == 1 && reader.BaseStream.Position < reader.BaseStream.Length)
                        {
                            reader.BaseStream.Position++;
                        }
                    }

                    // Both a fmt and a data chunk are required; audioFormat can still be zero here
                    // and is rejected by DecodeSamples.
                    if (channels == 0 || sampleRate <= 0 || bitsPerSample == 0 || data == null)
                    {
                        throw new InvalidDataException("Incomplete WAV data.");
                    }

                    float[] samples = DecodeSamples(data, audioFormat, bitsPerSample);
                    // Samples are interleaved, so 1000 stereo samples make 500 frames; integer
                    // division drops a trailing partial frame.
                    int sampleFrames = samples.Length / channels;
                    AudioClip clip = AudioClip.Create(clipName, sampleFrames, channels, sampleRate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
            }

            /// <summary>
            /// Trailing bytes that do not fill a whole sample are ignored; bit depths below 8 give
            /// bytesPerSample zero and are rejected.
            /// </summary>
            private static float[] DecodeSamples(byte[] data, ushort audioFormat, ushort bitsPerSample)
            {
                int bytesPerSample = bitsPerSample / 8;
                if (bytesPerSample <= 0) throw new InvalidDataException("Unsupported bit depth: " + bitsPerSample);
                int sampleCount = data.Length / bytesPerSample;
                float[] samples = new float[sampleCount];

                // Format 1 is integer PCM.
                if (audioFormat == 1)
                {
                    for (int i = 0; i < sampleCount; i++)
                    {
                        int offset = i * bytesPerSample;
                        samples[i] = DecodePcmSample(data, offset, bitsPerSample);
                    }
                    return samples;
                }

                // Format 3 is IEEE float, accepted only at 32 bits, and values are copied as
                // stored.
                if (audioFormat == 3 && bitsPerSample == 32)
                {
                    for (int i = 0; i < sampleCount; i++)
                    {
                        samples[i] = BitConverter.ToSingle(data, i * bytesPerSample);
                    }
                    return samples;
                }

                throw new InvalidDataException("Unsupported WAV format " + audioFormat + " / " + bitsPerSample + "-bit.");
            }

            /// <summary>
            /// Scales each integer to about -1..1 by dividing by 2^(bits-1). 8-bit data is unsigned
            /// with 128 as silence, so 0 gives -1 and 255 gives about 0.992; wider depths are
            /// signed little-endian.
            /// </summary>
            private static float DecodePcmSample(byte[] data, int offset, ushort bitsPerSample)
            {
                switch (bitsPerSample)
                {
                    case 8:
                        return (data[offset] - 128) / 128f;
                    case 16:
                        return BitConverter.ToInt16(data, offset) / 32768f;
                    case 24:
                        // Joins three little-endian bytes and fills the top byte when bit 23 is
                        // set to sign-extend, so bytes 00 00 80 give -8388608, which scales to
                        // -1.0.
                        int value = data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16);
                        if ((value & 0x800000) != 0) value |= unchecked((int)0xFF000000);
                        return value / 8388608f;
                    case 32:
                        return BitConverter.ToInt32(data, offset) / 2147483648f;
                    default:
                        throw new InvalidDataException("Unsupported PCM bit depth: " + bitsPerSample);
                }
            }
        }
    }
}
