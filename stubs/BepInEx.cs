// Stand-in for BepInEx: a small working replacement for the plug-in base class, its log source and
// its config file, and the loader's list of loaded plug-ins.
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        /// <summary>
        /// Both arguments are dropped in this stub. BepInEx keeps the GUID and flags so its loader
        /// can order plug-ins and refuse one whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public class PluginInfo
    {
    }

    /// <summary>Its log source is named after the plug-in; its config file is BepInEx/config/GUID.cfg under the working folder.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin plugin = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(plugin.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", plugin.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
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
    /// This stub numbers the levels 0 to 5, whereas BepInEx's LogLevel is a flags enum with one bit
    /// per level.
    /// </summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug,
    }

    /// <summary>Prints each line as [Level: Source] message.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;

        public string Section { get; internal set; }

        public string Key { get; internal set; }

        public string Description { get; internal set; }

        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        /// <summary>Setting it saves the file.</summary>
        public T Value
        {
            get => value;
            // This stub saves on every set, even when the value is unchanged. BepInEx returns
            // early on an equal value and saves only when SaveOnConfigSet is on.
            set
            {
                this.value = value;
                file.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal void Load(T value) => this.value = value;
    }

    /// <summary>A file of [Section] headers, "## description" lines and "Key = value" lines.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        internal readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path).Select(line => line.Trim()) : new string[0])
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    saved[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>The value saved in the file, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // This stub makes a new entry on every call, so binding the same key twice writes it
            // twice. BepInEx returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = description };
            entry.Load(saved.TryGetValue((section, key), out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (StreamWriter writer = new StreamWriter(path))
            {
                foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
                {
                    writer.WriteLine($"[{section.Key}]");
                    foreach (ConfigEntryBase entry in section)
                    {
                        string value = entry.BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
                        writer.WriteLine($"{Environment.NewLine}## {entry.Description}{Environment.NewLine}{entry.Key} = {value}");
                    }
                    writer.WriteLine();
                }
            }
        }
    }
}
