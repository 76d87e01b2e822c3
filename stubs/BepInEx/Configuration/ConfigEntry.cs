// Working replacement of BepInEx's ConfigEntryBase and ConfigEntry<T>: one bound setting, its value, its events and its text form.
using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        /// <summary>The value as an object; setting it behaves as setting Value.</summary>
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>
        /// Sets the value from its config-file text. Text that does not convert is logged and
        /// leaves the value as it was. Kept out of line so that it can be patched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception exception)
            {
                Chainloader.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {exception.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        /// <summary>Raises the file's SettingChanged and saves the file when it saves on every set.</summary>
        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription) : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        /// <summary>Raised after Value changes, before the file's own SettingChanged.</summary>
        public event EventHandler SettingChanged;

        /// <summary>Clamped to the acceptable values; setting an equal value does nothing.</summary>
        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value))
                {
                    return;
                }
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
