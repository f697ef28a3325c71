// Stand-in of BepInEx, written from the mod's calls: config entries, their accepted values and the .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public string Section { get; }
    public string Key { get; }

    public ConfigDefinition(string section, string key)
    {
        // This stub trims the section and key and rejects only empty or blank ones, unlike
        // BepInEx, which throws when either has whitespace at its start or end or holds characters
        // such as '=', quotes, backslashes or brackets.
        if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key)) throw new ArgumentException("empty section or key");
        Section = section.Trim();
        Key = key.Trim();
    }

    public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
{
    public string Description { get; } = description ?? "";
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
}

public abstract class AcceptableValueBase(Type valueType)
{
    public Type ValueType { get; } = valueType;
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }

    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is above maxValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override bool IsValid(object value) => Clamp(value).Equals(value);

    public override string ToDescriptionString()
        => "# Acceptable value range: From " + ConfigValue.ToText(MinValue) + " to " + ConfigValue.ToText(MaxValue);
}

public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    public T[] AcceptableValues { get; }

    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
    {
        if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("the list of acceptable values is empty");
        AcceptableValues = acceptableValues;
    }

    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
    public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a?.Equals(v) ?? v == null);

    public override string ToDescriptionString()
        => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigValue.ToText(v)));
}

public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; } = changedSetting;
}

public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
{
    public ConfigFile ConfigFile { get; } = configFile;
    public ConfigDefinition Definition { get; } = definition;
    public ConfigDescription Description { get; } = description ?? new ConfigDescription("");
    public Type SettingType { get; } = settingType;
    public object DefaultValue { get; } = defaultValue;
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => ConfigValue.ToText(BoxedValue);

    public void SetSerializedValue(string value)
    {
        object parsed;
        try { parsed = ConfigValue.FromText(value, SettingType); }
        catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
        {
            Logger.BepInExLog.LogWarning($"Config value of {Definition} could not be read, left as it was: {value}");
            return;
        }
        BoxedValue = parsed;
    }

    internal object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    public event EventHandler SettingChanged;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        _value = (T)ClampValue(defaultValue);
    }

    public T Value
    {
        get => _value;
        set
        {
            T clamped = (T)ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(_value, clamped)) return;
            _value = clamped;
            var args = new SettingChangedEventArgs(this);
            SettingChanged?.Invoke(this, args);
            ConfigFile.OnSettingChanged(args);
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

/// <summary>
/// Strings are written and read back as they stand here, and only strings, bools, enums and what
/// Convert.ChangeType handles can be read, unlike BepInEx, which escapes backslashes, quotes and
/// line breaks in strings and also converts further types such as KeyboardShortcut.
/// </summary>
internal static class ConfigValue
{
    public static string ToText(object value) => value switch
    {
        null => "",
        string s => s,
        bool b => b ? "true" : "false",
        Enum e => e.ToString(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    public static object FromText(string text, Type type)
    {
        if (type == typeof(string)) return text ?? "";
        text = (text ?? "").Trim();
        if (type == typeof(bool)) return bool.Parse(text);
        if (type.IsEnum) return Enum.Parse(type, text, true);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    private readonly List<ConfigEntryBase> _order = new();
    private readonly Dictionary<ConfigDefinition, string> _unbound = new();
    private readonly BepInPlugin _owner;
    private bool _holdSave;

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public ICollection<ConfigDefinition> Keys => _order.Select(e => e.Definition).ToList();
    public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
    public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
    public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var def = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(def, out ConfigEntryBase existing))
            return existing as ConfigEntry<T>
                ?? throw new ArgumentException($"{def} is already bound as {existing.SettingType.Name}");
        var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
        if (_unbound.Remove(def, out string text))
        {
            _holdSave = true;
            try { entry.SetSerializedValue(text); } finally { _holdSave = false; }
        }
        _entries[def] = entry;
        _order.Add(entry);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    internal void OnSettingChanged(SettingChangedEventArgs args)
    {
        SettingChanged?.Invoke(this, args);
        if (SaveOnConfigSet && !_holdSave) Save();
    }

    public void Reload()
    {
        _unbound.Clear();
        if (!File.Exists(ConfigFilePath)) return;
        string section = "";
        _holdSave = true;
        try
        {
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (line.StartsWith("#") || eq <= 0 || section.Length == 0) continue;
                else if (_entries.TryGetValue(new ConfigDefinition(section, line[..eq]), out var entry)) entry.SetSerializedValue(line[(eq + 1)..].Trim());
                else _unbound[new ConfigDefinition(section, line[..eq])] = line[(eq + 1)..].Trim();
            }
        }
        finally { _holdSave = false; }
    }

    public void Save()
    {
        var sb = new StringBuilder();
        if (_owner != null)
        {
            sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
            sb.AppendLine();
        }
        var sections = _order.Select(e => e.Definition.Section).Concat(_unbound.Keys.Select(d => d.Section))
            .Distinct().OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ThenBy(s => s, StringComparer.Ordinal);
        foreach (string section in sections)
        {
            sb.AppendLine($"[{section}]");
            sb.AppendLine();
            foreach (ConfigEntryBase entry in _order.Where(e => e.Definition.Section == section))
            {
                string text = entry.Description.Description;
                if (text.Length > 0)
                    foreach (string line in text.Split('\n')) sb.AppendLine("## " + line.TrimEnd('\r'));
                sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                sb.AppendLine("# Default value: " + ConfigValue.ToText(entry.DefaultValue));
                // With no acceptable values given, this stub writes no list for an enum setting,
                // unlike BepInEx, which then lists the enum's names and, for a flags enum, notes
                // that several can be set at once.
                if (entry.Description.AcceptableValues != null)
                    sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                sb.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                sb.AppendLine();
            }
            foreach (var kv in _unbound.Where(kv => kv.Key.Section == section))
            {
                sb.AppendLine($"{kv.Key.Key} = {kv.Value}");
                sb.AppendLine();
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, sb.ToString());
    }
}
