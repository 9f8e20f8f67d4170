// Stands in for BepInEx.Configuration's ConfigEntryBase and ConfigEntry<T>: one setting of a ConfigFile.
using System;
using System.IO;

namespace BepInEx.Configuration
{
    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are of type " + Description.AcceptableValues.ValueType + ", the setting is " + SettingType);
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        /// <summary>Parses the text and sets the value; throws when the text isn't a value of the setting's type.</summary>
        public void SetSerializedValue(string value)
        {
            // BepInEx's SetSerializedValue catches a failed parse and logs a warning, leaving the
            // value as it was; this stub lets the exception out, so Reload and Bind catch it
            // themselves.
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
                return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        public virtual void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Replace("\r", "").Split('\n'))
                    writer.WriteLine("## " + line);
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;

        T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                // BepInEx raises the entry's event from the file's SettingChanged, passing
                // SettingChangedEventArgs; this stub raises it directly, with empty arguments,
                // before the file event.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
