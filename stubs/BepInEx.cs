// Small working replacement for the BepInEx plug-in host (not served by any registry): a ConfigFile that
// binds entries, saves them to and reloads them from a .cfg file and raises SettingChanged, the plug-in
// base class with its Config and Logger, the plug-in attributes and the loaded-plug-in table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public string MinimumVersion { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
        public BepInDependency(string guid, string minimumVersion) : this(guid) { MinimumVersion = minimumVersion; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        // Where the host keeps the .cfg files; the BEPINEX_CONFIG_PATH variable moves it.
        public static string ConfigPath => Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH")
            ?? Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin falls back to its type name here for the .cfg name and
            // log source; BepInEx throws InvalidOperationException instead.
            Info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), true).FirstOrDefault();
            string guid = Info?.GUID ?? GetType().Name;
            // The file is saved on creation here, because saveOnInit is true; BepInEx creates a
            // plug-in's ConfigFile with saveOnInit false.
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
            Logger = new Logging.ManualLogSource(Info?.Name ?? guid);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// A plain enum here; in BepInEx LogLevel is a flags enum that also has None and All.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    // Named by a using alias in two hook files; nothing is called on it.
    public static class Logger { }

    public class ManualLogSource
    {
        // Every line written, for the host's log window; also echoed to the console.
        public static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        /// <summary>
        /// Writes to a static list and to standard error; BepInEx instead raises a log event and
        /// leaves output to its registered listeners.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            if (Environment.GetEnvironmentVariable("BEPINEX_LOG_QUIET") == null) System.Console.Error.WriteLine(line);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Accepts any section and key here; BepInEx throws ArgumentException for null and for
        /// characters such as '=', '[', ']' or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check that min lies below max here; BepInEx throws ArgumentException when it does
        /// not.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses with Convert.ChangeType and swallows only FormatException, so text for an enum
        /// throws InvalidCastException. BepInEx parses through its TOML type converter and logs a
        /// warning on any failure instead.
        /// </summary>
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }

        protected object Clamp(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description)
        {
            _value = (T)Clamp(defaultValue);
        }

        public override Type SettingType => typeof(T);

        public T Value
        {
            get => _value;
            set
            {
                value = (T)Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        private bool _reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, description);

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description = null)
        {
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            _entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out var text))
            {
                _reloading = true;
                try { entry.SetSerializedValue(text); } finally { _reloading = false; }
                OrphanedEntries.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again: bound entries take the values on disk (raising SettingChanged for each
        // one that changed), other values are kept as orphans.
        public void Reload()
        {
            string section = "";
            _reloading = true;
            try
            {
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
            finally { _reloading = false; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var text = new StringBuilder();
            var all = _entries.Values.Select(e => (e.Definition, Value: e.GetSerializedValue(), Entry: e))
                .Concat(OrphanedEntries.Select(o => (o.Key, o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(e => e.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (e.Entry != null)
                    {
                        foreach (var line in e.Entry.Description.Description.Split('\n')) text.Append("## ").Append(line).Append('\n');
                        text.Append("# Setting type: ").Append(e.Entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(Convert.ToString(e.Entry.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                        if (e.Entry.Description.AcceptableValues != null) text.Append(e.Entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    text.Append(e.Item1.Key).Append(" = ").Append(e.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !_reloading) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get => _entries[key]; set => throw new InvalidOperationException("use Bind"); }
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ICollection<ConfigEntryBase> Values => _entries.Values;
        public int Count => _entries.Count;
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) => _entries.TryGetValue(key, out value);
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("use Bind");
        public void Clear() => _entries.Clear();
        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => _entries.Contains(item);
        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Remove(item.Key);
        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int index) =>
            ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).CopyTo(array, index);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace HarmonyLib
{
    // The BepInEx host ships HarmonyX, whose Harmony.UnpatchSelf() the plug-in calls; the served
    // Lib.Harmony lacks it, so this stands in for it by removing every patch made under this id.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
