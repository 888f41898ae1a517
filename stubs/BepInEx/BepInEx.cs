// Stand-in for the BepInEx mod loader's plug-in base, config files and log, so the mod runs here.
// A ConfigFile reads its saved values back when an entry is bound, and every set saves the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string guid) { DependencyGUID = guid; }
        public string DependencyGUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string processName) { ProcessName = processName; }
        public string ProcessName { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable here, so the host can point it at any folder; in BepInEx the loader sets this
        /// path and its setter is private.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;

        private BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();

        protected ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));
        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Name);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Contains('=') && !line.StartsWith("#"))
                {
                    var eq = line.IndexOf('=');
                    _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, and Save then
            // writes that key twice. BepInEx instead returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_saved.TryGetValue((section, key), out var text))
                entry.SetSerialized(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var e in section)
                    lines.AddRange(new[] { "## " + e.Description, e.Key + " = " + e.Serialized(), "" });
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        internal abstract string Serialized();
        internal abstract void SetSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
        {
            _file = file;
            _value = value;
            Section = section;
            Key = key;
            Description = description;
        }

        public T Value
        {
            get => _value;
            set { _value = value; _file.Save(); }
        }

        internal override string Serialized() => _value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => _value?.ToString() ?? "",
        };

        internal override void SetSerialized(string text)
        {
            object parsed = typeof(T) == typeof(string) ? text
                : typeof(T) == typeof(bool) ? bool.TryParse(text, out var b) ? b : (object)_value
                : typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _value = (T)parsed;
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>"LeftControl + F7": the main key first, then its modifiers.</summary>
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => Enum.TryParse<KeyCode>(k.Trim(), out var code) ? code : KeyCode.None).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Where the host shows the log.</summary>
        public static Action<string> Output = _ => { };

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Output($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Output($"[Warning:{SourceName}] {data}");
    }
}
