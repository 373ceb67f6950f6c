// Stand-in for the BepInEx plugin loader (BaseUnityPlugin, BepInPlugin, ManualLogSource, ConfigFile,
// ConfigEntry<T>, Paths), written from how the mod and its host call them. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    // Folders the loader works in. A test or host may point ConfigPath anywhere.
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// BepInEx throws when a plugin class lacks the BepInPlugin attribute; this stub instead
        /// falls back to the type's full name for the config file and its short name for the
        /// logger.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            string guid = metadata != null ? metadata.GUID : GetType().FullName;
            Logger = new ManualLogSource(metadata != null ? metadata.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        // Every line logged by any source, in order, as written to the console ("[Level:Source] message").
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Writes straight to the console and to the static Lines list, unlike BepInEx, where a log
        /// source only raises an event for the registered listeners to handle.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            lock (Lines)
            {
                Lines.Add(line);
            }
            Console.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    // A .cfg file: "[Section]" headers, "Key = value" lines, "## description" comments.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A key is one entry of the file: binding it again returns the entry already bound.
            foreach (ConfigEntryBase bound in entries)
            {
                // A key already bound with a different type gets a second, separate entry in this
                // stub, whereas BepInEx throws for such a binding.
                if (bound.Section == section && bound.Key == key && bound is ConfigEntry<T> same)
                {
                    return same;
                }
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (fileValues.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    entry.SetSilently((T)ConfigEntryBase.Parse(text, typeof(T)));
                }
                catch (Exception)
                {
                    entry.SetSilently(defaultValue);
                }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            fileValues.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split > 0)
                {
                    fileValues[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
            foreach (ConfigEntryBase entry in entries)
            {
                if (fileValues.TryGetValue(entry.Section + "\n" + entry.Key, out string text))
                {
                    entry.SetSilently(ConfigEntryBase.Parse(text, entry.SettingType));
                }
            }
        }

        /// <summary>
        /// Only the description is written as comment lines here; BepInEx's file also carries a
        /// header and per-setting comments such as the setting type and default value.
        /// </summary>
        public void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            var bound = new HashSet<string>();
            foreach (ConfigEntryBase entry in entries)
            {
                bound.Add(entry.Section + "\n" + entry.Key);
                AddLines(sections, entry.Section, entry.Description == null ? null : "## " + entry.Description.Replace("\n", "\n## "), entry.Key, ConfigEntryBase.Format(entry.BoxedValue));
            }
            foreach (KeyValuePair<string, string> orphan in fileValues)
            {
                if (bound.Contains(orphan.Key))
                {
                    continue;
                }
                string[] parts = orphan.Key.Split('\n');
                AddLines(sections, parts[0], null, parts[1], orphan.Value);
            }
            var text = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, List<string>> section in sections)
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (string line in section.Value)
                {
                    text.AppendLine(line);
                }
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static void AddLines(SortedDictionary<string, List<string>> sections, string section, string comment, string key, string value)
        {
            if (!sections.TryGetValue(section, out List<string> lines))
            {
                lines = new List<string>();
                sections[section] = lines;
            }
            if (comment != null)
            {
                lines.Add(comment);
            }
            lines.Add(key + " = " + value);
            lines.Add(string.Empty);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
        internal abstract void SetSilently(object value);

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Booleans come out as True or False here, and strings are written unescaped, while
        /// BepInEx writes booleans in lower case and escapes strings.
        /// </summary>
        internal static string Format(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);
        public override object BoxedValue => value;

        public T Value
        {
            get => value;
            // Every set saves the file in this stub, even when the value is unchanged, and raises
            // no SettingChanged event and applies no acceptable-value clamping as BepInEx does.
            set
            {
                this.value = value;
                ConfigFile.Save();
            }
        }

        internal override void SetSilently(object boxed)
        {
            value = (T)boxed;
        }
    }
}

namespace BepInEx.Bootstrap
{
    // The mod names this namespace in a using directive; nothing in it is called.
    public static class Chainloader
    {
    }
}
