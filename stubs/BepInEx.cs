// Stand-in for BepInEx 6 (IL2CPP): the plugin attribute and base class, the config folder, the
// .cfg config file (really written and re-read as [Section] / ## description / Key = Value text)
// and a log source that writes to the console. Not the real loader: it loads nothing by itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx config folder; set by the host.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;
        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            File = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal ConfigFile File { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal object DefaultValue { get; }
        internal string Description { get; }
        internal abstract object BoxedValue { get; }
        internal abstract Type SettingType { get; }
        internal abstract void SetSerialized(string text);

        internal static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : value.ToString();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                // Every set saves when SaveOnConfigSet is on, even when the value is already held.
                // BepInEx itself returns early on an unchanged value and raises a SettingChanged
                // event, which this stub lacks.
                _value = value;
                if (File.SaveOnConfigSet) File.Save();
            }
        }

        internal override object BoxedValue => _value;
        internal override Type SettingType => typeof(T);

        /// <summary>Bool and enum entries; a value that does not parse leaves the entry as it is.</summary>
        internal override void SetSerialized(string text)
        {
            text = text.Trim();
            // Enum text must name one defined member, case ignored. A number or a comma list of
            // flags fails Enum.IsDefined and is dropped, whereas BepInEx parses enums with
            // Enum.Parse and accepts both.
            object parsed = typeof(T) == typeof(bool)
                ? (bool.TryParse(text, out bool b) ? b : null)
                : (Enum.TryParse(typeof(T), text, true, out object e) && Enum.IsDefined(typeof(T), e) ? e : null);
            if (parsed != null) Value = (T)parsed;
        }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (System.IO.File.Exists(configPath)) _fileValues = ReadFile();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            // Binding the same section and key again adds a second entry, which Save then writes
            // twice; BepInEx returns the entry already bound.
            _entries.Add(entry);
            bool prevSave = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { if (_fileValues.TryGetValue((section, key), out string text)) entry.SetSerialized(text); }
            finally { SaveOnConfigSet = prevSave; }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file and assigns every bound entry the value the file holds.</summary>
        public void Reload()
        {
            _fileValues = ReadFile();
            foreach (var entry in _entries)
                if (_fileValues.TryGetValue((entry.Section, entry.Key), out string text)) entry.SetSerialized(text);
        }

        public void Save()
        {
            var lines = new List<string>
            {
                $"## Settings file was created by plugin {_owner?.Name} v{_owner?.Version}",
                $"## Plugin GUID: {_owner?.GUID}",
            };
            foreach (var section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("");
                lines.Add($"[{section.Key}]");
                foreach (var entry in section)
                {
                    lines.Add("");
                    lines.AddRange(entry.Description.Split('\n').Select(d => "## " + d));
                    lines.Add($"# Setting type: {entry.SettingType.Name}");
                    lines.Add($"# Default value: {ConfigEntryBase.Serialize(entry.DefaultValue)}");
                    if (entry.SettingType.IsEnum)
                        lines.Add("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    lines.Add($"{entry.Key} = {ConfigEntryBase.Serialize(entry.BoxedValue)}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}
