// Stand-in for BepInEx.Configuration: binds settings to the values of an INI-style config file
// ("[Section]" lines, then "Key = Value"), held in their acceptable range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly Dictionary<string, string> values = new();

    public ConfigFile(string configPath)
    {
        if (!File.Exists(configPath)) return;
        string section = "";
        foreach (string raw in File.ReadAllLines(configPath))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (line.IndexOf('=') is int equals and > 0 && !line.StartsWith('#'))
                values[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }
    }

    /// <summary>
    /// Bind never writes to the file here, whereas BepInEx saves the config file when an entry is
    /// bound, adding any missing keys with their defaults.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var entry = new ConfigEntry<T>(defaultValue, configDescription);
        if (values.TryGetValue(section + "." + key, out string text))
            entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        return entry;
    }
}

public sealed class ConfigEntry<T>
{
    private T value;

    internal ConfigEntry(T defaultValue, ConfigDescription description)
    {
        Description = description;
        Value = defaultValue;
    }

    public ConfigDescription Description { get; }

    public T Value
    {
        get => value;
        set => this.value = Description?.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(value) : value;
    }
}

public sealed class ConfigDescription
{
    /// <summary>
    /// The description text is dropped here, whereas BepInEx keeps it in Description.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        AcceptableValues = acceptableValues;
    }

    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    private readonly T minValue, maxValue;

    public AcceptableValueRange(T minValue, T maxValue)
    {
        this.minValue = minValue;
        this.maxValue = maxValue;
    }

    public override object Clamp(object value)
    {
        if (minValue.CompareTo(value) > 0) return minValue;
        return maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
