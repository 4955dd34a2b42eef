// Stand-in for Unity's Animator, built from a placeholder controller in the bundle: parameters,
// layers of states (by name or by the numeric hash the plug-in holds), each with a clip name,
// length, loop mode and events at times; transitions from any state on a trigger or a bool. Clips
// advance each frame by the animator's speed, and their events call the method of that name on the
// animator's object, as Unity's animation events do. State changes are immediate (no blending).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
    }

    public struct AnimatorTransitionInfo
    {
        public float normalizedTime { get; internal set; }
    }

    /// <summary>The placeholder controller: what the bundle declares for one creature's animator.</summary>
    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> Parameters = new();
        internal readonly List<Layer> Layers = new();

        internal sealed class Layer
        {
            internal string Name;
            internal readonly List<State> States = new();
            internal readonly List<Transition> Transitions = new();
        }

        /// <summary>Once: the clip returns to the layer's first state at its end; hold: it stays on its last frame.</summary>
        internal sealed class State
        {
            internal string Name;
            internal int Hash;
            internal AnimationClip Clip;
            internal string Mode = "loop";
            internal readonly List<(float Time, string Function, string Argument)> Events = new();
        }

        /// <summary>From any state to To, when every condition holds: a trigger set, or a bool at a value; an edge transition fires only as its conditions come to hold, and not into the state playing.</summary>
        internal sealed class Transition
        {
            internal State To;
            internal bool Edge;
            internal readonly List<(string Parameter, bool Value)> Conditions = new();
        }
    }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion;

        float speedValue = 1f;
        readonly Dictionary<string, float> values = new();
        readonly HashSet<string> triggers = new();
        readonly HashSet<RuntimeAnimatorController.Transition> held = new();
        State[] current;
        float[] weights;

        sealed class State
        {
            internal RuntimeAnimatorController.State Definition;
            internal float Time;
        }

        public float speed { get => speedValue; set => speedValue = value; }
        public bool isInitialized => runtimeAnimatorController && gameObject.activeInHierarchy && Init();
        public int layerCount => isInitialized ? current.Length : 0;
        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController ? runtimeAnimatorController.Parameters.ToArray() : Array.Empty<AnimatorControllerParameter>();

        /// <summary>Unity's hash of a state path: the CRC-32 of its text.</summary>
        public static int StringToHash(string name)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        bool Init()
        {
            if (current != null) return true;
            var layers = runtimeAnimatorController.Layers;
            current = layers.Select(l => new State { Definition = l.States.FirstOrDefault() }).ToArray();
            weights = layers.Select((l, i) => i == 0 ? 1f : 0f).ToArray();
            return true;
        }

        public void SetBool(string name, bool value) => values[name] = value ? 1f : 0f;
        public void SetTrigger(string name) => triggers.Add(name);
        public void ResetTrigger(string name) => triggers.Remove(name);
        public void SetLayerWeight(int layer, float weight) { if (isInitialized && layer < weights.Length) weights[layer] = weight; }
        public float GetLayerWeight(int layer) => isInitialized && layer < weights.Length ? weights[layer] : 0f;

        RuntimeAnimatorController.State Find(int layer, int hash) =>
            isInitialized && layer >= 0 && layer < current.Length
                ? runtimeAnimatorController.Layers[layer].States.FirstOrDefault(s => s.Hash == hash) : null;

        public bool HasState(int layer, int stateID) => Find(layer, stateID) != null;

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f)
        {
            var l = Math.Max(0, layer);
            var state = Find(l, stateNameHash);
            if (state == null) { Debug.LogWarning($"{name}: Animator.Play found no state {stateNameHash}"); return; }
            Enter(l, state, normalizedTime * state.Clip.length);
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1) => Play(stateHashName, layer);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            var state = isInitialized ? current[layer] : null;
            if (state?.Definition == null) return default;
            var length = state.Definition.Clip.length;
            return new AnimatorStateInfo { fullPathHash = state.Definition.Hash, length = length, normalizedTime = length > 0f ? state.Time / length : 0f };
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer)
        {
            var list = new List<AnimatorClipInfo>();
            GetCurrentAnimatorClipInfo(layer, list);
            return list.ToArray();
        }

        public void GetCurrentAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            var state = isInitialized ? current[layer] : null;
            if (state?.Definition != null) clips.Add(new AnimatorClipInfo { clip = state.Definition.Clip, weight = 1f });
        }

        /// <summary>Changes are immediate here, so there is never a next clip nor a transition.</summary>
        public void GetNextAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips) => clips.Clear();
        public bool IsInTransition(int layer) => false;
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layer) => default;

        void Enter(int layer, RuntimeAnimatorController.State state, float time)
        {
            current[layer] = new State { Definition = state, Time = time };
        }

        bool Holds((string Parameter, bool Value) condition) =>
            IsTrigger(condition.Parameter) ? triggers.Contains(condition.Parameter)
                : (values.TryGetValue(condition.Parameter, out var v) && v != 0f) == condition.Value;

        bool IsTrigger(string parameter) =>
            runtimeAnimatorController.Parameters.Any(p => p.name == parameter && p.type == AnimatorControllerParameterType.Trigger);

        /// <summary>
        /// A trigger, or bools that have just come to hold (an edge transition), take their state from
        /// any state; other bool transitions keep the layer in their looping state but let a one-shot
        /// clip finish. The first transition that fires wins.
        /// </summary>
        void Transitions(int layer)
        {
            var now = current[layer];
            var oneShot = now.Definition != null && (now.Definition.Mode == "hold" || now.Definition.Mode == "once" && now.Time < now.Definition.Clip.length);
            RuntimeAnimatorController.Transition fired = null, level = null;
            foreach (var transition in runtimeAnimatorController.Layers[layer].Transitions)
            {
                var holds = transition.Conditions.All(Holds);
                var rose = holds && !held.Contains(transition);
                if (transition.Edge) { if (holds) held.Add(transition); else held.Remove(transition); }
                if (!holds) continue;
                if (transition.Conditions.Any(c => IsTrigger(c.Parameter)) || transition.Edge && rose && transition.To != now.Definition) fired ??= transition;
                else if (!transition.Edge) level ??= transition;
            }
            var chosen = fired ?? (oneShot || level?.To == now.Definition ? null : level);
            if (chosen == null) return;
            foreach (var c in chosen.Conditions) triggers.Remove(c.Parameter);
            Enter(layer, chosen.To, 0f);
        }

        /// <summary>One frame: transitions, then the clips advance and fire the events they pass.</summary>
        internal void Step(float deltaTime)
        {
            if (!isInitialized) return;
            for (var layer = 0; layer < current.Length; layer++)
            {
                Transitions(layer);
                var state = current[layer];
                var definition = state.Definition;
                if (definition == null) continue;
                var length = Math.Max(definition.Clip.length, 1e-3f);
                var before = state.Time;
                var after = before + deltaTime * speedValue;
                if (definition.Mode == "hold") after = Math.Min(after, length);
                state.Time = after;
                foreach (var e in definition.Events)
                    for (var cycle = (float)Math.Floor(before / length); cycle * length <= after; cycle++)
                    {
                        var at = cycle * length + e.Time;
                        if (at > before && at <= after || before == 0f && at == 0f && cycle == 0f)
                            Engine.SendMessage(gameObject, e.Function, e.Argument);
                        if (definition.Mode != "loop") break;
                    }
                if (current[layer] == state && definition.Mode == "once" && after >= length)
                    Enter(layer, runtimeAnimatorController.Layers[layer].States[0], 0f);
            }
        }
    }
}
