// Stand-in for BepInEx (the plug-in loader) and Unity's input system: BaseUnityPlugin with its
// Logger (console and log file) and Config (a real .cfg file written and read back), Paths, and an
// actions asset whose Sprint value the host sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    /// <summary>The loader's folders; the host sets the root before it loads plug-ins.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static void SetRoot(string root)
        {
            BepInExRootPath = root;
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        /// <summary>Every line the plug-in logs, for the host's part and the tests to read.</summary>
        public static readonly List<string> Lines = new();

        void Write(string level, object data)
        {
            var line = string.Format(CultureInfo.InvariantCulture, "[{0,7:F2}s] [{1,-7}:{2,10}] {3}", Time.time, level, SourceName, data);
            Lines.Add(line);
            Console.WriteLine(line);
            try { File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine); }
            catch (IOException) { }
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract Type SettingType { get; }
        internal abstract string Serialized { get; }
        internal abstract string DefaultSerialized { get; }
        internal abstract void Read(string text);

        internal static string Write(object value) => value switch
        {
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T DefaultValue;
        public T Value { get; set; }
        internal override Type SettingType => typeof(T);
        internal override string Serialized => Write(Value);
        internal override string DefaultSerialized => Write(DefaultValue);

        internal override void Read(string text)
        {
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception e) { new ManualLogSource("BepInEx").LogWarning($"Setting [{Section}] {Key}: \"{text}\" is not a {typeof(T).Name} ({e.Message}); the default {DefaultSerialized} is kept"); }
        }
    }

    /// <summary>A .cfg file in BepInEx's layout, written again when a setting new to it is bound; values found on disk win over the defaults given to Bind, and those not bound yet (left in onDisk) are kept.</summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> onDisk = new();
        readonly List<ConfigEntryBase> entries = new();

        /// <summary>
        /// saveOnInit is ignored here: a missing file is written only once a setting new to it is
        /// bound, whereas BepInEx's ConfigFile writes a missing file at once when saveOnInit is
        /// true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    var at = line.IndexOf('=');
                    onDisk[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            // A key already bound with a different type gets a second entry here, whereas
            // BepInEx's ConfigFile fails when it casts the existing entry to the new type.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> known) return known;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            entries.Add(entry);
            if (onDisk.Remove((section, key), out var text)) entry.Read(text);
            else Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.Select(e => e.Section).Concat(onDisk.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var d in onDisk.Where(d => d.Key.Item1 == section)) text.Append(d.Key.Item2).Append(" = ").Append(d.Value).Append("\n\n");
                foreach (var entry in entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description)) text.Append("## ").Append(entry.Description).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(entry.DefaultSerialized).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.Serialized).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        internal float value;
        public InputAction(string name) => this.name = name;
        public string name { get; }
        /// <summary>
        /// Only TValue float works here, because the stored value is a boxed float and any other
        /// type throws InvalidCastException. Unity's ReadValue reads the bound control's value in
        /// its own type, such as a Vector2 for a stick.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct => (TValue)(object)value;

        /// <summary>The host's part sets what the player holds.</summary>
        public void Set(float held) => value = held;
    }

    public sealed class InputActionAsset
    {
        readonly List<InputAction> actions = new() { new InputAction("Sprint"), new InputAction("Move") };
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            actions.FirstOrDefault(a => a.name == actionNameOrId) ?? (throwIfNotFound ? throw new ArgumentException(actionNameOrId) : null);
    }

    public static class InputSystem
    {
        public static InputActionAsset actions { get; set; } = new();
    }
}
