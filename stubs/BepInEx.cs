// Stand-in for the BepInEx plug-in loader: the plug-in attribute and base class, paths, logging and
// a working config file of [Section] and Key = Value lines.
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public static class Paths
    {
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

    public class ConfigDefinition
    {
        public string Section, Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile;
        public ConfigDefinition Definition;
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(T value) => this.value = value;

        public T Value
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

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        public override void SetSerializedValue(string text) => Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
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
            var entry = new ConfigEntry<T>(defaultValue) { ConfigFile = this, Definition = new() { Section = section, Key = key } };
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
                if (values.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string text)) entry.SetSerializedValue(text);
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(entry, EventArgs.Empty);

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]")) section = text.Substring(1, text.Length - 2);
                else if (equals > 0) values[(section, text.Substring(0, equals).Trim())] = text.Substring(equals + 1).Trim();
            }
            return values;
        }
    }
}
