// Stand-in for Unity's object model: Object (with Unity's null rules), GameObject, Component,
// Behaviour, MonoBehaviour, Transform, tags, layers, HideFlags and Time. Written from the plug-in's
// calls; the frame loop lives in Engine.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        [SerializeField] string objectName = string.Empty;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            var aLive = (bool)a;
            var bLive = (bool)b;
            if (!aLive || !bLive) return aLive == bLive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Copier.Instantiate(original, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Copier.Instantiate(original, null, null);

        public static void Destroy(Object target) => Engine.Destroy(target);

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.LiveComponents().OfType<T>().Where(c => c is not Component comp || comp.gameObject.activeInHierarchy).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        [SerializeField] bool activeValue = true;
        [SerializeField] int layerValue;
        [SerializeField] string tagValue = "Untagged";
        /// <summary>False for assets loaded from a bundle: they are never updated.</summary>
        internal bool inScene;
        /// <summary>The prefab asset an instance was made from.</summary>
        internal GameObject prefab;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool scene)
        {
            this.name = name;
            inScene = scene;
            AddComponent<Transform>();
            if (scene) Engine.Register(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here; Unity rejects layers outside 0 to 31.
        /// </summary>
        public int layer { get => layerValue; set => layerValue = value; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined.
        /// </summary>
        public string tag { get => tagValue; set => tagValue = value; }
        public bool activeSelf => activeValue;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This only sets the flag; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeValue = value;
        public bool CompareTag(string value) => tagValue == value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            if (inScene) Engine.Awake(component);
            return component;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Engine.Scene().Where(g => g.tagValue == tag && g.activeInHierarchy).ToArray();
    }

    public class Component : Object
    {
        GameObject owner;
        internal bool awakened;

        internal void Attach(GameObject gameObject) => owner = gameObject;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag { get => owner.tag; set => owner.tag = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public bool CompareTag(string value) => owner.CompareTag(value);
    }

    public class Behaviour : Component
    {
        [SerializeField] bool enabledValue = true;

        /// <summary>
        /// This only stores the flag; Unity also calls OnEnable or OnDisable when it changes.
        /// </summary>
        public virtual bool enabled { get => enabledValue; set => enabledValue = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public sealed class Transform : Component
    {
        [SerializeField] Vector3 localPositionValue;
        [SerializeField] Quaternion localRotationValue = Quaternion.identity;
        [SerializeField] Vector3 localScaleValue = Vector3.one;
        Transform parentValue;
        internal readonly List<Transform> children = new();

        public Transform parent { get => parentValue; set => SetParent(value, true); }

        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            var position = this.position;
            var rotation = this.rotation;
            parentValue?.children.Remove(this);
            parentValue = value;
            value?.children.Add(this);
            // Only world position and rotation are kept; Unity also adjusts localScale so the
            // world scale stays the same.
            if (worldPositionStays) SetPositionAndRotation(position, rotation);
        }

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Vector3 position
        {
            get => parentValue == null ? localPositionValue : parentValue.TransformPoint(localPositionValue);
            set => localPositionValue = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue;
            set => localRotationValue = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentValue == null ? localScaleValue : Vector3.Scale(parentValue.lossyScale, localScaleValue);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            rotation = newRotation;
            position = newPosition;
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) => Divide(Quaternion.Inverse(rotation) * (p - position), lossyScale);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => Divide(Quaternion.Inverse(rotation) * v, lossyScale);

        static Vector3 Divide(Vector3 v, Vector3 s) =>
            new(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        /// <summary>A direct child by name.</summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.parentValue)
                if (t == ancestor) return true;
            return false;
        }

        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive)
        {
            // The search stops only at an object whose own flag is off and does not look at its
            // parents; Unity skips any object that is not active in the hierarchy.
            if (!includeInactive && !gameObject.activeSelf) yield break;
            yield return this;
            foreach (var child in children.ToArray())
                foreach (var t in child.SelfAndDescendants(includeInactive)) yield return t;
        }

        public new T GetComponentInChildren<T>(bool includeInactive = false) =>
            SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.components).Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.components).Where(c => !c.destroyed).OfType<T>().ToArray();
    }

    public struct LayerMask
    {
        public int value;

        /// <summary>The host game's layer names that the plug-in and the facility use.</summary>
        static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor",
            "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar",
            "NavigationSurface", "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll",
            "MapHazards", "ScanNode", "EnemiesNotRendered", "MiscLevelGeometry", "Terrain", "PlaceableShipObjects",
            "PlacementBlocker", "Railing", "DecalStickableSurface", "CompanyCruiser", "Vehicle",
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
    }

    /// <summary>Simulated time: it moves only when the host steps a frame.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Both of these are fixed to the simulated clock; in Unity, unscaledTime ignores
        /// Time.timeScale and realtimeSinceStartup follows the real clock.
        /// </summary>
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }
}
