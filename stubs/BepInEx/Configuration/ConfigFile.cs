// Stand-in for the mod loader (BepInEx.Configuration): a settings file of [Section] and
// "Key = value" lines whose bound entries are written with their defaults, re-read on Reload and
// kept inside their acceptable range.
namespace BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

public class ConfigFile {
    readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
    readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
    public string ConfigFilePath { get; }
    public ConfigFile(string configPath, bool saveOnInit) {
        ConfigFilePath = configPath;
        Reload();
        if (saveOnInit) Save();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
        // An existing key bound again with another type makes a second entry here; the mod loader
        // instead casts the existing entry, which throws InvalidCastException.
        if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
        entries.Add(entry);
        if (stored.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
        Save();
        return entry;
    }

    /// <summary>Reads the file again; bound entries take the values it holds.</summary>
    public void Reload() {
        stored.Clear();
        if (!File.Exists(ConfigFilePath)) return;
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath)) {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
            else if (line != "" && !line.StartsWith("#") && line.Contains('=')) {
                int split = line.IndexOf('=');
                stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }
        foreach (var entry in entries) if (stored.TryGetValue((entry.Section, entry.Key), out var text)) entry.SetSerializedValue(text);
    }

    /// <summary>Writes every bound entry, and keeps the values of entries nobody bound.</summary>
    public void Save() {
        foreach (var entry in entries) stored[(entry.Section, entry.Key)] = entry.GetSerializedValue();
        var text = new StringBuilder();
        foreach (var section in stored.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal)) {
            text.Append('[').Append(section).AppendLine("]");
            foreach (var pair in stored.Where(p => p.Key.Item1 == section)) {
                var entry = entries.FirstOrDefault(e => e.Section == section && e.Key == pair.Key.Item2);
                text.AppendLine();
                if (entry != null) {
                    text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(ConfigEntryBase.Write(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) text.AppendLine("# Acceptable value range: " + entry.Description.AcceptableValues);
                }
                text.Append(pair.Key.Item2).Append(" = ").AppendLine(pair.Value);
            }
            text.AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }
}

public class ConfigDescription {
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase {
    internal abstract object Clamp(object value);
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
    public AcceptableValueRange(T minValue, T maxValue) {
        // Equal bounds are accepted here; the mod loader requires minValue to be lower than
        // maxValue.
        if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be at least minValue");
        MinValue = minValue; MaxValue = maxValue;
    }
    public T MinValue { get; }
    public T MaxValue { get; }
    internal override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override string ToString() => "From " + MinValue + " to " + MaxValue;
}

public abstract class ConfigEntryBase {
    protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description) {
        ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
    }
    public ConfigFile ConfigFile { get; }
    public string Section { get; }
    public string Key { get; }
    public object DefaultValue { get; }
    public ConfigDescription Description { get; }
    public abstract Type SettingType { get; }
    public abstract object BoxedValue { get; set; }
    internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    internal string GetSerializedValue() => Write(BoxedValue);
    /// <summary>Text that does not parse as the setting's type leaves the value as it was.</summary>
    internal void SetSerializedValue(string text) {
        object value;
        // Enums do not convert here, and any text that fails to convert is dropped without a
        // warning. The mod loader converts enums and logs a warning when a value cannot be parsed.
        try { value = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { return; }
        SetValue(value);
    }
    internal abstract void SetValue(object value);
}

public sealed class ConfigEntry<T> : ConfigEntryBase {
    T value;
    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        : base(file, section, key, defaultValue, description) { SetValue(defaultValue); }
    public override Type SettingType => typeof(T);
    /// <summary>
    /// No SettingChanged event is raised, and Save runs even when the value did not change. The mod
    /// loader raises SettingChanged on a change and saves only when SaveOnConfigSet is on.
    /// </summary>
    public T Value { get => value; set { SetValue(value); ConfigFile.Save(); } }
    public override object BoxedValue { get => value; set => Value = (T)value; }
    internal override void SetValue(object v) => value = (T)(Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v);
}
