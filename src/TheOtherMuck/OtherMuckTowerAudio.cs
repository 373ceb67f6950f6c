/*
 * Plays two 3D sounds for the tower: a looping hum at the orb and a one-shot gate-opening sound
 * that can start partway through its clip. Initialize creates both child sources once.
 * ApplyOpening starts the gate clip at the elapsed offset when the policy accepts a new generation
 * and revision, and records them. LateUpdate pauses both sources while gameplay is inactive or
 * time is stopped.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace TheOtherMuck
{
    internal sealed class OtherMuckTowerAudioController:MonoBehaviour
    {
        private int playedGeneration=-1; private int playedRevision=-1;
        private AudioSource orb; private AudioSource gate; private bool paused;
        public void Initialize(Transform orbCenter,float orbRadius,Transform gateCenter)
        {
            // A second call does nothing once either source exists.
            if(orb!=null||gate!=null)return;
            orb=Create(orbCenter,"Summit Orb Spatial Hum",OtherMuckAudio.GetEmbeddedClip("orb_humming.wav"),.85f,OtherMuckTowerAudioPolicy.OrbNearDistance(orbRadius),OtherMuckTowerAudioPolicy.OrbFarDistance(orbRadius),true);
            orb.gameObject.AddComponent<OtherMuckOrbAudioGain>();
            gate=Create(gateCenter,"Gate Opening Spatial Audio",OtherMuckAudio.GetEmbeddedClip("gate_opening.wav"),1f,6f,100f,false);
            if(orb.clip!=null)orb.Play();
        }
        private static AudioSource Create(Transform parent,string name,AudioClip clip,float volume,float near,float far,bool loop)
        {
            GameObject holder=new GameObject(name);holder.transform.SetParent(parent,false);
            // Fully 3D with linear rolloff and no doppler, so the sound falls to silence at far
            // distance.
            AudioSource source=holder.AddComponent<AudioSource>();source.playOnAwake=false;source.clip=clip;source.volume=volume;source.minDistance=near;source.maxDistance=far;source.spatialBlend=1f;source.dopplerLevel=0f;source.pitch=1f;source.loop=loop;source.rolloffMode=AudioRolloffMode.Linear;
            // Routes through the UI sound mixer group when one is available.
            if(UiSfx.Instance!=null && UiSfx.Instance.audio!=null)source.outputAudioMixerGroup=UiSfx.Instance.audio.outputAudioMixerGroup;
            if(clip==null)Debug.LogWarning("[TheOtherMuck] Missing tower audio: "+name);
            return source;
        }
        public void ApplyOpening(int generation,int revision,double elapsedSeconds)
        {
            if(gate==null||gate.clip==null)return;
            // Clip length in seconds; 88200 samples at 44100 Hz give 2.0.
            double clipSeconds=(double)gate.clip.samples/gate.clip.frequency;
            if(!OtherMuckTowerAudioPolicy.ShouldPlayOpening(playedGeneration,playedRevision,generation,revision,elapsedSeconds,clipSeconds))return;
            playedGeneration=generation;playedRevision=revision;
            // Seeks to the elapsed time: 0.5 s at 44100 Hz starts at sample 22050.
            gate.timeSamples=(int)(elapsedSeconds*gate.clip.frequency);gate.Play();
        }
        /// <summary>
        /// Acts only when the paused state changes, so sources are not re-paused every frame.
        /// </summary>
        private void LateUpdate(){bool q=!TheOtherMuckRuntime.IsGameplayActive||Time.timeScale<=0f;if(q==paused)return;paused=q;if(paused){orb?.Pause();gate?.Pause();}else{orb?.UnPause();gate?.UnPause();}}
        private void OnDisable(){orb?.Stop();gate?.Stop();}
        /// <summary>
        /// Restarts the hum that OnDisable stopped.
        /// </summary>
        private void OnEnable(){if(orb!=null&&orb.clip!=null)orb.Play();}
        private void OnDestroy(){if(orb!=null)Destroy(orb.gameObject);if(gate!=null)Destroy(gate.gameObject);}
    }
}
