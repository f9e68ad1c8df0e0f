// Stands in for the BepInEx loader's API, which no registry serves: the plugin attribute, the
// plugin base class and its settings, kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The bound settings by key, so the host can change one as a user would.</summary>
    public class ConfigFile : Dictionary<string, ConfigEntryBase>
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            var entry = new ConfigEntry<T>(defaultValue);
            this[key] = entry;
            return entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        public abstract void SetSerializedValue(string value);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public event EventHandler SettingChanged;

        public ConfigEntry(T defaultValue)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get => m_value;
            set
            {
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override void SetSerializedValue(string value)
        {
            Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
