// Stand-in for BepInEx, which cannot be had here: the plug-in attributes, the plug-in base class with its
// Logger and Config, config entries that raise SettingChanged, and a log source that writes to standard output.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            // Only the name is kept in this stub; BepInEx also keeps the GUID and version.
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string guid, DependencyFlags flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // The description is dropped and nothing is written to disk, unlike BepInEx, which
            // saves entries to the plug-in's .cfg file.
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue);
            _entries[(section, key)] = entry;
            return entry;
        }

        /// <summary>
        /// The entry bound under section and key, as a config manager finds it.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];
    }

    public abstract class ConfigEntryBase
    {
        public event EventHandler SettingChanged;

        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public ConfigEntry(T defaultValue)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            System.Console.WriteLine($"[{level,-7}:{_sourceName,10}] {data}");
        }
    }
}
