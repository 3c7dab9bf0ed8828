// Plain stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging), not the real
// thing: the plug-in base class, its attributes, a config file and a console logger.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; this.MinimumDependencyVersion = MinimumDependencyVersion; }
        public string DependencyGUID { get; }
        public string MinimumDependencyVersion { get; }
    }

    /// <summary>Host-side: where the chainloader looks for config/ (the current folder's BepInEx/ by default).</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without BepInPlugin leaves info null, so the next line throws a
            // NullReferenceException; BepInEx instead throws an InvalidOperationException that
            // names the missing attribute.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Info = info;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        /// <summary>Host-side: the plug-in's metadata.</summary>
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + Format(MinValue) + " to " + Format(MaxValue);
        static string Format(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped and a null description is accepted, whereas BepInEx keeps the tags
        /// as Tags and rejects a null description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>Host-side view of an entry, whatever its type.</summary>
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; }
    }

    /// <summary>
    /// Setting Value here does not clamp to AcceptableValues, raise SettingChanged or save the
    /// file, all of which BepInEx's ConfigEntry does.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>Set by the host as a user editing the setting in game would.</summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
        public string ConfigFilePath { get; }
        /// <summary>Host-side: every bound entry, in binding order.</summary>
        public List<ConfigEntryBase> Entries { get; } = new List<ConfigEntryBase>();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> entry = (ConfigEntry<T>)Entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;
            T value = defaultValue;
            // If Convert.ChangeType cannot turn the saved text into T, which includes any enum,
            // the default is kept without a word; BepInEx converts through its own TOML converters
            // and parses enums by name.
            if (_saved.TryGetValue((section, key), out string text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
            if (configDescription?.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue, Value = value };
            Entries.Add(entry);
            Save();
            return entry;
        }
        /// <summary>
        /// Only bound entries are written, so saved keys that are not bound yet disappear from the
        /// file; BepInEx writes such orphaned entries back.
        /// </summary>
        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using StreamWriter writer = new StreamWriter(ConfigFilePath);
            foreach (var group in Entries.GroupBy(e => e.Section))
            {
                writer.WriteLine("[" + group.Key + "]"); writer.WriteLine();
                foreach (ConfigEntryBase e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) writer.WriteLine("## " + e.Description.Description);
                    writer.WriteLine("# Setting type: " + e.BoxedValue.GetType().Name);
                    writer.WriteLine("# Default value: " + Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
                    if (e.Description?.AcceptableValues != null) writer.WriteLine(e.Description.AcceptableValues.ToDescriptionString());
                    writer.WriteLine(e.Key + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)); writer.WriteLine();
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>Host-side: every line logged, as printed.</summary>
        public static readonly List<string> Lines = new List<string>();
        /// <summary>Host-side: whether debug lines are printed as well as kept.</summary>
        public static bool PrintDebug { get; set; }
        void Log(string level, object data, bool print = true)
        {
            // BepInEx right-aligns the source name to ten characters, but here it is not padded.
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            Lines.Add(line);
            if (print) Console.WriteLine(line);
        }
        public void LogDebug(object data) => Log("Debug", data, PrintDebug);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
