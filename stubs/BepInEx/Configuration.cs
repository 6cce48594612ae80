// Stands in for BepInEx's configuration: a .cfg file of [Section] and `Key = value` lines, the
// entries bound to it, their descriptions and acceptable value ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<(string section, string key), string> fileValues = new();
    private readonly List<ConfigEntryBase> entries = new();

    public ConfigFile(string configPath)
    {
        ConfigFilePath = configPath;
        if (!File.Exists(configPath))
        {
            return;
        }
        var section = "";
        foreach (var raw in File.ReadAllLines(configPath))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
            }
            else if (!line.StartsWith('#') && line.IndexOf('=') is var split and > 0)
            {
                fileValues[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    // One entry per section and key; a value the file holds replaces the default, pulled into
    // the entry's range.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
    {
        if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is { } existing)
        {
            return (ConfigEntry<T>)existing;
        }
        var entry = new ConfigEntry<T>(section, key, defaultValue!, configDescription ?? new ConfigDescription(""));
        if (fileValues.TryGetValue((section, key), out var text))
        {
            try
            {
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or OverflowException)
            {
                // An unreadable value leaves the default in place.
            }
        }
        // Bind never writes the file here. BepInEx's ConfigFile saves after binding a new entry,
        // and after a value change, while SaveOnConfigSet is on, as it is by default.
        entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Only bound entries are written, each with one description line. BepInEx also writes each
    /// setting's type and default, and keeps values from the file for keys no plugin bound.
    /// </summary>
    public void Save()
    {
        var folder = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        using var writer = new StreamWriter(ConfigFilePath);
        foreach (var group in entries.GroupBy(e => e.Section))
        {
            writer.WriteLine($"[{group.Key}]");
            writer.WriteLine();
            foreach (var entry in group)
            {
                writer.WriteLine($"# {entry.Description.Description}");
                writer.WriteLine($"{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
                writer.WriteLine();
            }
        }
    }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
    {
        Section = section;
        Key = key;
        DefaultValue = defaultValue;
        Description = description;
    }

    public string Section { get; }
    public string Key { get; }
    public object DefaultValue { get; }
    public ConfigDescription Description { get; }
    public abstract object BoxedValue { get; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        : base(section, key, defaultValue!, description)
    {
        value = Clamp(defaultValue);
    }

    // Raised after a change of value only; handlers run in the order they subscribed.
    public event EventHandler? SettingChanged;

    public T Value
    {
        get => value;
        set
        {
            var clamped = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(clamped, this.value))
            {
                return;
            }
            this.value = clamped;
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public override object BoxedValue => value!;

    private T Clamp(T candidate) =>
        Description.AcceptableValues is { } range ? (T)range.Clamp(candidate!) : candidate;
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
    {
        Description = description;
        AcceptableValues = acceptableValues;
        Tags = tags;
    }

    public string Description { get; }
    public AcceptableValueBase? AcceptableValues { get; }
    public object[] Tags { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>
    /// Unlike BepInEx, which throws an ArgumentException, nothing here checks that MinValue is
    /// below MaxValue.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
}
