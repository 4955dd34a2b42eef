// Stand-in for Unity's AssetBundle. It reads a plain text file, one declaration a line ('#' starts
// a comment, values with spaces go in double quotes):
//   clip <name> [length]                      a blank AudioClip
//   material <name>                           a blank Material
//   asset <Type> <name> field=value ...       any other asset, such as an EnemyType
//   controller <name>                         an animator controller; the lines below fill it:
//     param <name> <Bool|Trigger|Float|Int>
//     layer <name>                            its first state is the layer's default
//     state <name> <clip> <length> <loop|once|hold> [hash=<int>] [event=<time>:<Function>[:<arg>]] ...
//     go <state> <Trigger | Bool=true | Bool=false> ...   a transition from any state
//     on <state> <Bool=true | Bool=false> ...    one that fires only as its conditions come to hold
//   prefab <name>                             a prefab; the lines below fill it:
//     object <path> [layer=<n>] [tag=<tag>] [pos=x,y,z] [active=false]
//     component <path> <Type> field=value ...
// A value is parsed by the field's type: numbers, true/false, x,y,z vectors, enum names, and for an
// asset reference the name of another asset of the bundle (several separated by ';').
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Builds a bundle by parsing a text file line by line into named objects held in one
    /// dictionary, unlike Unity, whose bundles are binary archives. Each controller or prefab line
    /// becomes the target that later lines fill, until the next controller or prefab line replaces
    /// it. The field values of assets and components are set only after every line has been read,
    /// so a reference may name an asset declared further down. Errors other than FormatException
    /// are rethrown as FormatException with the bundle name and line number.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError("AssetBundle not found: " + path); return null; }
            var bundle = new AssetBundle { name = System.IO.Path.GetFileName(path) };
            bundle.Read(File.ReadAllLines(path));
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            assets.TryGetValue(name, out var asset) ? asset as T : null;

        void Read(string[] lines)
        {
            var pending = new List<Action>();
            RuntimeAnimatorController controller = null;
            GameObject prefab = null;
            var number = 0;
            foreach (var raw in lines)
            {
                number++;
                var words = Split(raw);
                if (words.Count == 0) continue;
                try
                {
                    switch (words[0])
                    {
                        case "clip":
                            Add(new AudioClip { name = words[1], length = words.Count > 2 ? Number(words[2]) : 1f });
                            break;
                        case "material":
                            Add(new Material { name = words[1] });
                            break;
                        case "asset":
                            var asset = (Object)Activator.CreateInstance(TypeNamed(words[1]), true);
                            asset.name = words[2];
                            Add(asset);
                            pending.Add(() => Assign(asset, words.Skip(3)));
                            break;
                        case "controller":
                            controller = new RuntimeAnimatorController { name = words[1] };
                            prefab = null;
                            Add(controller);
                            break;
                        case "param":
                            controller.Parameters.Add(new AnimatorControllerParameter
                                { name = words[1], type = (AnimatorControllerParameterType)Enum.Parse(typeof(AnimatorControllerParameterType), words[2]) });
                            break;
                        case "layer":
                            controller.Layers.Add(new RuntimeAnimatorController.Layer { Name = words[1] });
                            break;
                        case "state":
                            State(controller.Layers.Last(), words);
                            break;
                        case "go":
                        case "on":
                            var layer = controller.Layers.Last();
                            var transition = new RuntimeAnimatorController.Transition { To = layer.States.First(s => s.Name == words[1]), Edge = words[0] == "on" };
                            foreach (var condition in words.Skip(2))
                            {
                                var parts = condition.Split('=');
                                transition.Conditions.Add((parts[0], parts.Length == 1 || bool.Parse(parts[1])));
                            }
                            layer.Transitions.Add(transition);
                            break;
                        case "prefab":
                            prefab = new GameObject(words[1], false);
                            controller = null;
                            Add(prefab);
                            break;
                        case "object":
                            var made = Part(prefab, words[1]);
                            foreach (var (key, value) in Pairs(words.Skip(2)))
                                if (key == "layer") made.layer = int.Parse(value);
                                else if (key == "tag") made.tag = value;
                                else if (key == "pos") made.transform.localPosition = Vector(value);
                                else if (key == "active") made.SetActive(bool.Parse(value));
                            break;
                        case "component":
                            var component = Part(prefab, words[1]).AddComponent(TypeNamed(words[2]));
                            pending.Add(() => Assign(component, words.Skip(3)));
                            break;
                        default:
                            throw new FormatException("unknown declaration " + words[0]);
                    }
                }
                catch (Exception e) when (e is not FormatException)
                {
                    throw new FormatException($"{name} line {number}: {e.Message}", e);
                }
            }
            foreach (var action in pending) action();
        }

        void Add(Object asset) => assets[asset.name] = asset;

        void State(RuntimeAnimatorController.Layer layer, List<string> words)
        {
            var state = new RuntimeAnimatorController.State
            {
                Name = words[1],
                Clip = new AnimationClip { name = words[2], length = Number(words[3]) },
                Mode = words[4],
                Hash = Animator.StringToHash(layer.Name + "." + words[1]),
            };
            foreach (var (key, value) in Pairs(words.Skip(5)))
            {
                if (key == "hash") state.Hash = int.Parse(value, CultureInfo.InvariantCulture);
                if (key != "event") continue;
                var parts = value.Split(':');
                state.Events.Add((Number(parts[0]), parts[1], parts.Length > 2 ? parts[2] : null));
            }
            layer.States.Add(state);
        }

        static GameObject Part(GameObject root, string path)
        {
            var at = root.transform;
            if (path == ".") return root;
            foreach (var part in path.Split('/'))
            {
                var next = at.Find(part);
                if (next == null)
                {
                    next = new GameObject(part, false).transform;
                    next.SetParent(at, false);
                }
                at = next;
            }
            return at.gameObject;
        }

        void Assign(object target, IEnumerable<string> words)
        {
            foreach (var (key, value) in Pairs(words))
            {
                var type = target.GetType();
                var field = Copier.Serialized(type).FirstOrDefault(f => f.Name == key);
                var property = field == null ? type.GetProperty(key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) : null;
                var valueType = field?.FieldType ?? property?.PropertyType
                    ?? throw new FormatException($"{type.Name} has no field {key}");
                var parsed = Parse(valueType, value);
                if (field != null) field.SetValue(target, parsed);
                else property.SetValue(target, parsed);
            }
        }

        object Parse(Type type, string value)
        {
            if (type == typeof(string)) return value;
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(int)) return int.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return Number(value);
            if (type == typeof(Vector3)) return Vector(value);
            if (type.IsEnum) return Enum.Parse(type, value);
            if (type.IsArray)
            {
                var parts = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var array = Array.CreateInstance(type.GetElementType(), parts.Length);
                for (var i = 0; i < parts.Length; i++) array.SetValue(Parse(type.GetElementType(), parts[i]), i);
                return array;
            }
            if (typeof(Object).IsAssignableFrom(type))
                return assets.TryGetValue(value, out var asset) && type.IsInstanceOfType(asset) ? asset
                    : throw new FormatException($"no {type.Name} named {value} in the bundle");
            throw new FormatException("cannot read a " + type.Name);
        }

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        static Vector3 Vector(string text)
        {
            var p = text.Split(',');
            return new Vector3(Number(p[0]), Number(p[1]), Number(p[2]));
        }

        static IEnumerable<(string, string)> Pairs(IEnumerable<string> words) =>
            words.Select(w => w.Split(new[] { '=' }, 2)).Select(p => (p[0], p.Length > 1 ? p[1] : ""));

        static readonly Dictionary<string, Type> types = new();

        static Type TypeNamed(string name)
        {
            if (types.TryGetValue(name, out var known)) return known;
            return types[name] = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .FirstOrDefault(t => t.Name == name && typeof(Object).IsAssignableFrom(t))
                ?? throw new FormatException("no type " + name);
        }

        static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new System.Text.StringBuilder();
            var quoted = false;
            var any = false;
            foreach (var ch in line)
            {
                if (ch == '#' && !quoted) break;
                if (ch == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (any) words.Add(word.ToString());
                    word.Clear();
                    any = false;
                    continue;
                }
                word.Append(ch);
                any = true;
            }
            if (any) words.Add(word.ToString());
            return words;
        }
    }
}
