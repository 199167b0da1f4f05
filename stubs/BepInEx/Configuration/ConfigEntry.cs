// Stand-in for the BepInEx mod loader's ConfigEntry (not the real BepInEx): one bound setting of
// a ConfigFile. Setting Value writes the file.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        protected ConfigEntryBase(ConfigFile configFile, string section, string key, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T Value
        {
            get { return value; }
            set
            {
                // Saves on every set, even an unchanged value, with no SettingChanged event;
                // BepInEx skips unchanged values and saves only if SaveOnConfigSet.
                this.value = value;
                ConfigFile.Save();
            }
        }

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, description)
        {
            value = defaultValue;
        }

        public override string GetSerializedValue()
        {
            if (value is bool flag)
                return flag ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        public override void SetSerializedValue(string text)
        {
            value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
