// Stand-in for Unity's audio, rendering and camera parts the plug-in touches. Clips and materials
// are blank placeholders with their names; every play is recorded so a run can show what was heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; } = 1f;
        public int samples => (int)(length * frequency);
        public int channels => 1;
        public int frequency => 22050;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;

        /// <summary>A blank placeholder: silence.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            // All of data is cleared, whatever offsetSamples is, and every clip reports mono at
            // 22050 Hz. Unity fills data with the clip's real samples from that offset.
            Array.Clear(data, 0, data.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public float volume = 1f;
        public float pitch = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float spatialBlend;

        /// <summary>What was heard, in order: the host's part and the tests read it.</summary>
        public static readonly List<PlayRecord> Plays = new();
        public static event Action<PlayRecord> Played;

        public readonly struct PlayRecord
        {
            public readonly AudioSource Source;
            public readonly string Clip;
            public readonly float Volume;
            public readonly float Pitch;
            public readonly float Time;

            internal PlayRecord(AudioSource source, string clip, float volume, float pitch)
            {
                Source = source;
                Clip = clip;
                Volume = volume;
                Pitch = pitch;
                Time = UnityEngine.Time.time;
            }
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (!clip) return;
            var play = new PlayRecord(this, clip.name, volumeScale, pitch);
            Plays.Add(play);
            Played?.Invoke(play);
        }

        public void Stop() { }
    }

    public sealed class Material : Object { }

    public sealed class Sprite : Object { }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        [SerializeField] Material[] materialSlots = Array.Empty<Material>();

        /// <summary>A copy on read and a replacement on write, as in Unity.</summary>
        public Material[] sharedMaterials { get => (Material[])materialSlots.Clone(); set => materialSlots = (Material[])value.Clone(); }
    }

    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Fixed starting values: a new Unity camera has a field of view of 60 and a near plane of
        /// 0.3, and its aspect follows the screen.
        /// </summary>
        public float fieldOfView = 66f;
        public float nearClipPlane = 0.05f;
        public float aspect = 16f / 9f;
    }
}

namespace UnityEngine.Events
{
    public abstract class UnityEventBase { }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<Action<T0>> listeners = new();

        public void AddListener(Action<T0> call) => listeners.Add(call);
        public void RemoveListener(Action<T0> call) => listeners.Remove(call);
        public void Invoke(T0 arg) { foreach (var call in listeners.ToArray()) call(arg); }
    }
}
