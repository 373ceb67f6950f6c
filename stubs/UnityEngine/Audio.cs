// Stand-in for the Unity engine's audio (AudioClip, AudioSource, AudioSettings, UnityEngine.Audio's
// AudioMixerGroup), written from how the mod calls them. Nothing is heard: a clip keeps its samples, a
// source keeps its settings and counts as playing from Play until Stop/Pause or, unless it loops, until
// its clip's length has passed on the frame loop's clock (a one-shot: until its clip's length has passed). Not Unity's code.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool playing;
        private float startedAt;
        private float oneShotsEndAt = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int timeSamples { get; set; }

        public bool isPlaying => (playing && clip != null && (loop || Time.time - startedAt < clip.length)) || Time.time < oneShotsEndAt;

        public void Play()
        {
            playing = true;
            startedAt = Time.time - (clip != null && clip.frequency > 0 ? (float)timeSamples / clip.frequency : 0f);
        }

        public void PlayScheduled(double time) => Play();
        public void Stop() { playing = false; timeSamples = 0; oneShotsEndAt = float.NegativeInfinity; }
        public void Pause() => playing = false;
        public void UnPause() => playing = true;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        // A one-shot plays its clip beside the source's own; the source counts as playing until it ends. A missing or destroyed clip plays nothing.
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) oneShotsEndAt = Mathf.Max(oneShotsEndAt, Time.time + clip.length);
        }
    }

    public static class AudioSettings
    {
        public static double dspTime => Time.realtimeSinceStartup;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
