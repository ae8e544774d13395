// Stand-in for the BepInEx plug-in loader's API, which cannot be had here: the plug-in attribute and base
// class, a config file kept in BepInEx's plain .cfg form, and a log source that writes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Serialized { get; }
        internal abstract object DefaultBoxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        readonly T _default;
        T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, T value)
        {
            _file = file;
            _default = defaultValue;
            _value = value;
        }

        /// <summary>Setting it saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // Setting a value equal to the current one does nothing, and a new one is saved at
                // once; unlike BepInEx, no SettingChanged event is raised.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
            }
        }

        internal override string Serialized => ConfigFile.Write(_value);
        internal override object DefaultBoxed => _default;
    }

    /// <summary>The [Section] / ## description / Key = value form.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>The value already in the file wins over the default; an unreadable one gives the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_read.TryGetValue((section, key), out var text))
            {
                // Convert.ChangeType turns no string into an enum, so an enum setting found in the
                // file throws InvalidCastException here, while BepInEx's own converter reads
                // enums.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is OverflowException) { }
            }
            // Binding the same section and key again adds a second entry, which Save writes twice;
            // BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, defaultValue, value) { Section = section, Key = key, Description = description };
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public void Save()
        {
            // Only bound entries are written, so keys read from the file but never bound are lost
            // on save, unlike BepInEx, which writes such orphaned entries back.
            var sb = new StringBuilder();
            var sections = new SortedDictionary<string, List<ConfigEntryBase>>(StringComparer.Ordinal);
            foreach (var e in _entries)
            {
                if (!sections.TryGetValue(e.Section, out var list)) sections[e.Section] = list = new List<ConfigEntryBase>();
                list.Add(e);
            }
            foreach (var pair in sections)
            {
                sb.Append('[').Append(pair.Key).Append("]\n\n");
                foreach (var e in pair.Value)
                {
                    sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.DefaultBoxed.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.DefaultBoxed)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Serialized).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Fatal, Message, Debug and the other levels of BepInEx's LogLevel are missing here.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
    }

    /// <summary>Writes "[Level:Name] text" to the console and raises LogEvent.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            // Writes to the console itself; in BepInEx a log source only raises LogEvent, and
            // listeners such as the console write the line.
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
