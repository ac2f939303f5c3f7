// Stand-in for the Unity engine: animator, controller and clips as holders of parameter values and the played state.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
    }

    // Host part: the states of a controller are its clips; layers and parameters are listed by name.
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
        public string[] layers = { "Base Layer" };
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public AnimatorCullingMode cullingMode;

        // Lists, so that a cloned animator gets its own copy.
        private List<(int id, float value)> _values = new List<(int, float)>();
        private List<(int layer, int hash, float start, float at)> _playing = new List<(int, int, float, float)>();

        private void Put(int id, float value)
        {
            _values.RemoveAll(v => v.id == id);
            _values.Add((id, value));
        }

        /// <summary>
        /// FNV-1a hash over the UTF-16 chars of the name, so the ids it gives need not equal those
        /// Unity's StringToHash gives for the same name; only ids made here match each other.
        /// </summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? string.Empty) h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        public bool isInitialized => runtimeAnimatorController != null && gameObject.activeInHierarchy;
        public int layerCount => runtimeAnimatorController != null ? runtimeAnimatorController.layers.Length : 0;

        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController != null ? (AnimatorControllerParameter[])runtimeAnimatorController.parameters.Clone() : new AnimatorControllerParameter[0];

        public int GetLayerIndex(string layerName)
        {
            return runtimeAnimatorController != null ? System.Array.IndexOf(runtimeAnimatorController.layers, layerName) : -1;
        }

        public bool GetBool(int id) => _values.Exists(v => v.id == id && v.value != 0f);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        /// <summary>
        /// Values are stored under any id, with no warning when the controller lists no such
        /// parameter, unlike Unity, which warns that the parameter does not exist.
        /// </summary>
        public void SetBool(int id, bool value) => Put(id, value ? 1f : 0f);
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => Put(id, 1f);
        public void ResetTrigger(int id) => Put(id, 0f);

        // The clip a state hash names, by short name or "Layer.Name" full path.
        private AnimationClip Clip(int layer, int hash)
        {
            if (runtimeAnimatorController == null || layer < 0 || layer >= layerCount) return null;
            string prefix = runtimeAnimatorController.layers[layer] + ".";
            foreach (AnimationClip clip in runtimeAnimatorController.animationClips)
            {
                if (clip != null && (StringToHash(clip.name) == hash || StringToHash(prefix + clip.name) == hash)) return clip;
            }
            return null;
        }

        public bool HasState(int layerIndex, int stateID) => Clip(layerIndex, stateID) != null;

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            // A negative layer means layer 0 here, whereas Unity plays the first state with that
            // hash in any layer; an unknown state is skipped with no warning.
            int l = layer < 0 ? 0 : layer;
            AnimationClip clip = Clip(l, stateNameHash);
            if (clip == null) return;
            _playing.RemoveAll(p => p.layer == l);
            // A normalizedTime of negative infinity restarts at 0 even when the state is already
            // playing, whereas Unity keeps that state's current time.
            _playing.Add((l, StringToHash(clip.name), float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime, Time.time));
        }

        public bool IsInTransition(int layerIndex) => false;

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            int i = _playing.FindIndex(x => x.layer == layerIndex);
            if (i < 0) return default;
            var p = _playing[i];
            AnimationClip clip = Clip(layerIndex, p.hash);
            float length = clip != null && clip.length > 0f ? clip.length : 1f;
            string layerName = runtimeAnimatorController.layers[layerIndex];
            return new AnimatorStateInfo
            {
                shortNameHash = p.hash,
                fullPathHash = StringToHash(layerName + "." + clip?.name),
                normalizedTime = p.start + (Time.time - p.at) * speed / length,
                length = length / (speed == 0f ? 1f : Mathf.Abs(speed))
            };
        }
    }
}
