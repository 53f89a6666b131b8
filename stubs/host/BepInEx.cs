// Stand-in for the BepInEx plug-in loader: the plug-in attribute, the plug-in base class, its
// config file and its log. Only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    /// <summary>
    /// Version is dropped here; BepInEx's own attribute keeps it as the plug-in's version.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    public string GUID { get; }
    public string Name { get; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
        Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        Logger = new ManualLogSource(info.Name);
    }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}

/// <summary>Reads a <c>[Section]</c> / <c>Key = value</c> file; a key it lacks takes its default.</summary>
public sealed class ConfigFile
{
    private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public ConfigFile(string path)
    {
        string section = "";
        if (!File.Exists(path)) return;
        foreach (string line in File.ReadAllLines(path))
        {
            string text = line.Trim();
            int equals = text.IndexOf('=');
            if (text.StartsWith("[") && text.EndsWith("]")) section = text[1..^1].Trim();
            else if (equals > 0 && !text.StartsWith("#")) values[section + "." + text[..equals].Trim()] = text[(equals + 1)..].Trim();
        }
    }
    /// <summary>
    /// This Bind only reads and ignores the description; BepInEx's ConfigFile also writes a missing
    /// entry, with its description, to the file.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        new ConfigEntry<T>(values.TryGetValue(section + "." + key, out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
}

public sealed class ConfigEntry<T>
{
    public ConfigEntry(T value) => Value = value;
    public T Value { get; }
}

public sealed class ManualLogSource
{
    private readonly string source;
    public ManualLogSource(string source) => this.source = source;
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
    private void Log(string level, object data) => Console.WriteLine($"[{level,-7}: {source}] {data}");
}
