// Stand-in for Unity's player loop: the scene's objects, the messages Awake, Start, Update,
// LateUpdate and OnDestroy called by name (private ones too), SendMessage, Destroy and Instantiate.
// Time moves only when the host calls Step with a fixed step, so runs repeat.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> scene = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        /// <summary>Exceptions thrown by the messages, logged as Unity logs them and kept for a run to show.</summary>
        public static readonly List<Exception> Errors = new();

        /// <summary>
        /// Clears the world, as a new scene: every object is destroyed, the records and the random
        /// source start over. Time goes on, as Unity's does across scenes.
        /// </summary>
        public static void Reset(int seed = 1)
        {
            foreach (var gameObject in scene.ToArray())
                if (gameObject && gameObject.transform.parent == null) Destroy(gameObject);
            scene.Clear();
            Errors.Clear();
            AI.NavMesh.Clear();
            AudioSource.Plays.Clear();
            Random.InitState(seed);
        }

        internal static void Register(GameObject gameObject) => scene.Add(gameObject);
        internal static IEnumerable<GameObject> Scene() => scene.Where(g => g);
        internal static IEnumerable<Component> LiveComponents() =>
            scene.ToArray().Where(g => g).SelectMany(g => g.components.ToArray()).Where(c => c);

        /// <summary>Runs one frame of the given length.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            // Step runs Awake, Start, Update and LateUpdate, but it never sends OnEnable,
            // OnDisable or FixedUpdate, which Unity's player loop does each in its place.
            foreach (var component in Active()) if (!component.awakened) Awake(component);
            foreach (var behaviour in Behaviours())
                if (!behaviour.started) { behaviour.started = true; Call(behaviour, "Start"); }
            Physics.SendTriggerStay();
            foreach (var behaviour in Behaviours()) if (behaviour.started) Call(behaviour, "Update");
            foreach (var agent in Active().OfType<AI.NavMeshAgent>()) agent.Step(deltaTime);
            foreach (var animator in Active().OfType<Animator>()) animator.Step(deltaTime);
            foreach (var behaviour in Behaviours()) if (behaviour.started) Call(behaviour, "LateUpdate");
        }

        static IEnumerable<Component> Active() =>
            LiveComponents().Where(c => c.gameObject.activeInHierarchy && (c is not Behaviour b || b.enabled)).ToArray();

        static IEnumerable<MonoBehaviour> Behaviours() => Active().OfType<MonoBehaviour>().Where(b => b.awakened);

        internal static void Awake(Component component)
        {
            if (component.awakened || !component.gameObject.activeInHierarchy) return;
            component.awakened = true;
            if (component is MonoBehaviour) Call(component, "Awake");
        }

        internal static MethodInfo Find(Type type, string name, int parameters)
        {
            if (methods.TryGetValue((type, name + parameters), out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameters);
            return methods[(type, name + parameters)] = found;
        }

        /// <summary>Calls a message by name; an exception is logged and the frame goes on.</summary>
        internal static bool Call(Component target, string name, params object[] args)
        {
            var method = Find(target.GetType(), name, args.Length);
            if (method == null) return false;
            try { method.Invoke(target, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
            return true;
        }

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogError(e.ToString());
        }

        public static void SendMessage(GameObject target, string name, object value)
        {
            var received = false;
            foreach (var behaviour in target.components.OfType<MonoBehaviour>().Where(b => b).ToArray())
            {
                var withValue = value == null ? null : Find(behaviour.GetType(), name, 1);
                received |= withValue != null
                    ? Call(behaviour, name, Convert.ChangeType(value, withValue.GetParameters()[0].ParameterType))
                    : Call(behaviour, name);
            }
            if (!received) Report(new MissingMethodException($"{target.name}: no receiver for the message {name}"));
        }

        /// <summary>
        /// Acts at once, unlike Unity's Object.Destroy, which waits until after the current frame's
        /// update loop. Unity also sends OnDisable before OnDestroy, and this method never does.
        /// </summary>
        internal static void Destroy(Object target)
        {
            if (!target) return;
            if (target is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in gameObject.components.Skip(1).Reverse().ToArray()) Destroy(component);
                gameObject.transform.destroyed = gameObject.destroyed = true;
                gameObject.transform.parent?.children.Remove(gameObject.transform);
                scene.Remove(gameObject);
                return;
            }
            if (target is Component c)
            {
                // Unity refuses to destroy a Transform and logs an error instead; here the whole
                // GameObject and its children go.
                if (c is Transform) { Destroy(c.gameObject); return; }
                if (c is MonoBehaviour && c.awakened) Call(c, "OnDestroy");
                c.destroyed = true;
                return;
            }
            target.destroyed = true;
        }
    }

    /// <summary>Instantiate: a deep copy of a hierarchy in which public and [SerializeField] fields are
    /// copied, references inside the copied hierarchy point at the copy and other references stay.</summary>
    static class Copier
    {
        internal static Object Instantiate(Object original, Vector3? position, Quaternion? rotation)
        {
            var sourceRoot = original is Component c ? c.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            var copy = Build(sourceRoot, null, map);
            copy.name = sourceRoot.name + "(Clone)";
            copy.prefab = sourceRoot.inScene ? sourceRoot.prefab : sourceRoot;
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from) CopyFields(from, pair.Value, map);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (var t in copy.transform.SelfAndDescendants(true))
            {
                t.gameObject.inScene = true;
                Engine.Register(t.gameObject);
            }
            foreach (var component in copy.transform.SelfAndDescendants(true).SelectMany(t => t.gameObject.components).ToArray())
                Engine.Awake(component);
            return map[original];
        }

        static GameObject Build(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, false) { hideFlags = source.hideFlags, layer = source.layer, tag = source.tag };
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components.Skip(1).Where(x => x))
            {
                var made = (Component)Activator.CreateInstance(component.GetType(), true);
                made.Attach(copy);
                copy.components.Add(made);
                map[component] = made;
            }
            copy.transform.SetParent(parent, false);
            foreach (var child in source.transform.children) Build(child.gameObject, copy.transform, map);
            return copy;
        }

        internal static IEnumerable<FieldInfo> Serialized(Type type)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                        yield return field;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var field in Serialized(from.GetType()))
                if (Copyable(field.FieldType)) field.SetValue(to, Copy(field.GetValue(from), map));
        }

        static bool Copyable(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType || typeof(Object).IsAssignableFrom(type)
            || type.IsArray && Copyable(type.GetElementType())
            || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && Copyable(type.GetGenericArguments()[0])
            || type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type);

        static object Copy(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var inside) ? inside : o;
                case string or ValueType: return value;
                case Array array:
                    var copied = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (var i = 0; i < array.Length; i++) copied.SetValue(Copy(array.GetValue(i), map), i);
                    return copied;
                case Events.UnityEventBase:
                    return Activator.CreateInstance(value.GetType());
                case System.Collections.IList list:
                    var made = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) made.Add(Copy(item, map));
                    return made;
                default:
                    var instance = Activator.CreateInstance(value.GetType(), true);
                    CopyFields(value, instance, map);
                    return instance;
            }
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
