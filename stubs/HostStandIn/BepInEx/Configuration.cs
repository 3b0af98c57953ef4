// Stand-in for BepInEx.Configuration: not BepInEx itself. Settings live in memory (no .cfg is written),
// so every run starts from the defaults the plugin binds.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration;

public sealed class ConfigEntry<T>
{
    private T value;

    internal ConfigEntry(T defaultValue) { value = defaultValue; }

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

    // Binding a key again returns the entry bound first, as BepInEx does.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        if (!entries.TryGetValue((section, key), out object entry))
            entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
        return (ConfigEntry<T>)entry;
    }
}

// A key read from the stand-in's keyboard (UnityEngine.Input); the plug-in binds no modifiers.
public struct KeyboardShortcut
{
    public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }

    public KeyCode MainKey { get; }

    public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey);

    // BepInEx's written form: "G".
    public override string ToString() => MainKey == KeyCode.None ? "Not set" : MainKey.ToString();
}
