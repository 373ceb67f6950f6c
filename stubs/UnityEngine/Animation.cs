// Stand-in for the Unity engine's animation types (Animator, RuntimeAnimatorController, Avatar,
// AnimatorControllerParameter, legacy Animation/AnimationState, AnimationClip, AnimationEvent,
// AnimationCurve, HumanBodyBones), written from how the mod calls them. Nothing is played or posed: an
// Animator keeps the parameter values it is given. The game's
// controllers, clips and avatars are content a test puts in (their settable members). Not Unity's code.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate }

    public enum HumanBodyBones { LeftUpperArm = 13, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.Hash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        /// <summary>Stand-in content: the controller's parameters (the engine keeps them in the asset).</summary>
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class Avatar : Object
    {
        public bool isValid { get; set; } = true;
        public bool isHuman { get; set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; set; }
    }

    public class Animator : Behaviour
    {
        private Dictionary<int, object> values = new Dictionary<int, object>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters ?? new AnimatorControllerParameter[0];

        internal static int Hash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name ?? string.Empty) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public void SetFloat(string name, float value) => values[Hash(name)] = value;
        public float GetFloat(string name) => values.TryGetValue(Hash(name), out object v) && v is float f ? f : 0f;
        public void SetBool(string name, bool value) => SetBool(Hash(name), value);
        public void SetBool(int id, bool value) => values[id] = value;
        public bool GetBool(int id) => values.TryGetValue(id, out object v) && v is bool b && b;
        public void SetTrigger(string name) => SetTrigger(Hash(name));
        /// <summary>
        /// A trigger here stays true until SetBool clears the same id; in Unity a trigger is reset
        /// once a transition uses it.
        /// </summary>
        public void SetTrigger(int id) => values[id] = true;
        /// <summary>
        /// Does nothing in this stub; Unity's Play switches the layer to the named state.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) { }
        /// <summary>
        /// Always empty in this stub; Unity returns the clips the layer is playing.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        /// <summary>
        /// Always null in this stub; Unity returns the bone's Transform on a humanoid avatar.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        internal override Component CloneComponent()
        {
            var copy = (Animator)base.CloneComponent();
            copy.values = new Dictionary<int, object>(values);
            return copy;
        }
    }

    public class AnimationEvent
    {
        public string functionName { get; set; }
        public float time { get; set; }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public class AnimationState
    {
        public string name { get; internal set; }
        public AnimationClip clip { get; internal set; }
    }

    public class Animation : Behaviour, IEnumerable
    {
        private List<AnimationState> states = new List<AnimationState>();

        public void AddClip(AnimationClip clip, string newName) => states.Add(new AnimationState { name = newName, clip = clip });

        public bool Play(string animation) => states.Any(s => s.name == animation);

        public IEnumerator GetEnumerator() => states.ToList().GetEnumerator();

        internal override Component CloneComponent()
        {
            var copy = (Animation)base.CloneComponent();
            copy.states = new List<AnimationState>(states);
            return copy;
        }
    }

    public class AnimationCurve
    {
        private readonly float[] times;
        private readonly float[] values;

        private AnimationCurve(float[] times, float[] values)
        {
            this.times = times;
            this.values = values;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new[] { timeStart, timeEnd }, new[] { valueStart, valueEnd });

        /// <summary>The value at the time, straight between the keys and held past the ends.</summary>
        public float Evaluate(float time)
        {
            if (time <= times[0]) return values[0];
            for (int i = 1; i < times.Length; i++)
            {
                if (time <= times[i]) return Mathf.Lerp(values[i - 1], values[i], Mathf.InverseLerp(times[i - 1], times[i], time));
            }
            return values[values.Length - 1];
        }
    }
}
