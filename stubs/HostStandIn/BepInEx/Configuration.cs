// Stand-in for BepInEx.Configuration: not BepInEx itself. Settings live in memory (no .cfg is written),
// so every run starts from the defaults the plugin binds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public sealed class ConfigEntry<T>
{
    private T value;

    internal ConfigEntry(T defaultValue, string description)
    {
        DefaultValue = value = defaultValue;
        Description = description;
    }

    public T DefaultValue { get; }
    public string Description { get; }
    public event EventHandler SettingChanged;

    public T Value
    {
        get { return value; }
        set
        {
            if (Equals(this.value, value)) return;
            this.value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

public class ConfigFile
{
    private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

    public ConfigFile(string configPath, bool saveOnInit) { ConfigFilePath = configPath; }

    public string ConfigFilePath { get; }

    // Binding a key again returns the entry bound first, as BepInEx does.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        if (!entries.TryGetValue((section, key), out object entry))
            entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue, description);
        return (ConfigEntry<T>)entry;
    }
}

// A key with optional modifiers, read from the stand-in's keyboard (UnityEngine.Input).
public struct KeyboardShortcut
{
    private readonly KeyCode[] modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        this.modifiers = modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
    }

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers => modifiers ?? Enumerable.Empty<KeyCode>();

    // Held now, with every modifier held.
    public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

    // BepInEx's written form: "G", or "G + LeftShift".
    public override string ToString() =>
        MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Prepend(MainKey));
}
