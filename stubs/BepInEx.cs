// Stand-in for the BepInEx plug-in loader: plug-in base, paths, logging and a working config file.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        /// <summary>
        /// Version is dropped in this stub, whereas BepInEx keeps it on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public static class Paths
    {
        /// <summary>
        /// Resolved against the working directory and assignable in this stub; in BepInEx it
        /// follows the install folder and has no public setter.
        /// </summary>
        public static string ConfigPath = Path.GetFullPath(Path.Combine("BepInEx", "config"));
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }

    public class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) => this.sourceName = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description) { }
    }

    public class ConfigEntryBase
    {
        public ConfigFile ConfigFile;
        public (string Section, string Key) Definition;
        public Type SettingType;
        internal object value;
        public event EventHandler SettingChanged;

        public object BoxedValue
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public string GetSerializedValue() => Convert.ToString(value, CultureInfo.InvariantCulture);
        public void SetSerializedValue(string text) => BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get => (T)BoxedValue; set => BoxedValue = value; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new();
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler ConfigReloaded, SettingChanged;

        public ConfigFile(string path) => this.path = path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry in this stub, and nothing
            // is saved; BepInEx returns the existing entry and saves the file when SaveOnConfigSet
            // is on.
            var entry = new ConfigEntry<T> { ConfigFile = this, Definition = (section, key), SettingType = typeof(T), value = defaultValue };
            entries.Add(entry);
            if (Read().TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            return entry;
        }

        public void Save() => File.WriteAllLines(path, entries.GroupBy(e => e.Definition.Section).SelectMany(section =>
            section.Select(e => $"{e.Definition.Key} = {e.GetSerializedValue()}").Prepend($"[{section.Key}]").Append("")));

        public void Reload()
        {
            Dictionary<(string, string), string> values = Read();
            foreach (ConfigEntryBase entry in entries)
                if (values.TryGetValue(entry.Definition, out string text)) entry.SetSerializedValue(text);
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(entry, EventArgs.Empty);

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                if (line.StartsWith("[")) section = line.Trim('[', ']', ' ');
                else if (pair.Length == 2) values[(section, pair[0].Trim())] = pair[1].Trim();
            }
            return values;
        }
    }
}
