// Stand-in for BepInEx.Configuration (BepInEx, not available here): settings bound in memory from the plug-in's settings file, ranges that clamp, change events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration;

public class ConfigDefinition
{
    public string Section { get; }
    public string Key { get; }
    /// <summary>
    /// Section and key are stored as given; BepInEx's ConfigDefinition throws ArgumentException for
    /// ones holding characters such as '=', '[', ']' or a newline.
    /// </summary>
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public override string ToString() => Section + "." + Key;
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }
    /// <summary>
    /// The bounds are not checked here; BepInEx's constructor throws ArgumentException when the
    /// minimum is above the maximum.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }
}

public class ConfigDescription
{
    public AcceptableValueBase AcceptableValues { get; }
    /// <summary>
    /// The description text is dropped here; BepInEx keeps it as Description and throws
    /// ArgumentNullException for a null one.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; }
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public object DefaultValue { get; }
    public abstract Type SettingType { get; }
    public abstract object BoxedValue { get; set; }

    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
    { ConfigFile = file; Definition = definition; DefaultValue = defaultValue; Description = description; }

    /// <summary>Sets the value from its text, as a config editor does.</summary>
    public void SetSerializedValue(string value) =>
        BoxedValue = SettingType == typeof(string) ? value : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);

    protected object ClampValue(object value) => Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    protected void OnSettingChanged() => ConfigFile.OnSettingChanged(this);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, defaultValue, description) { _value = (T)ClampValue(defaultValue); }

    public T Value
    {
        get => _value;
        set
        {
            value = (T)ClampValue(value);
            if (Equals(_value, value)) return;
            _value = value;
            OnSettingChanged();
        }
    }

    public override Type SettingType => typeof(T);
    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

/// <summary>A plug-in's settings, kept in memory: every Bind adds an entry at the file's value, or at its default.
/// The file is read once and never written.</summary>
public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    private readonly List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> _entries = new();
    private readonly Dictionary<(string, string), string> _saved = new();
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    /// <summary>Reads BepInEx's form where the file is there: `[Section]` and `Key = Value` lines; `#` comments and blank lines are skipped.</summary>
    public ConfigFile(string configPath)
    {
        if (!File.Exists(configPath)) return;
        string section = "";
        foreach (string raw in File.ReadAllLines(configPath))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
            else if (!line.StartsWith("#") && eq > 0) _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        foreach (var kv in _entries)
            if (kv.Key.Section == section && kv.Key.Key == key) return (ConfigEntry<T>)kv.Value;
        var def = new ConfigDefinition(section, key);
        // A saved value that does not parse makes SetSerializedValue throw out of Bind here;
        // BepInEx catches it, logs a warning and keeps the default.
        var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
        // Bound before anyone listens, so the file's value raises no change.
        if (_saved.TryGetValue((section, key), out string saved)) entry.SetSerializedValue(saved);
        _entries.Add(new(def, entry));
        return entry;
    }

    internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
