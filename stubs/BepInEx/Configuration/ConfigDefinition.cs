// Stands in for BepInEx.Configuration's ConfigDefinition, ConfigDescription and SettingChangedEventArgs.
using System;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (section == null) throw new ArgumentNullException(nameof(section));
            if (key == null) throw new ArgumentNullException(nameof(key));
            // BepInEx rejects section and key names with leading or trailing whitespace, or
            // holding any of = \n \t \ " ' [ ]; this stub trims them instead, checks sections only
            // for line breaks, and checks keys only for '=' and line breaks.
            if (section.IndexOfAny(new[] { '\n', '\r' }) >= 0) throw new ArgumentException("A config section name can't span lines: " + section, nameof(section));
            if (key.IndexOfAny(new[] { '=', '\n', '\r' }) >= 0) throw new ArgumentException("A config key can't hold '=' or span lines: " + key, nameof(key));
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section.GetHashCode() * 397) ^ Key.GetHashCode(); }
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) { return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b)); }
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) { return !(a == b); }
        public override string ToString() { return Section + "." + Key; }
    }

    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }
}
