// Stand-in for BepInEx (plugin base, attributes, plugin info): not BepInEx itself.
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.Name = Name;
        this.Version = new System.Version(Version);
    }

    public string Name { get; }
    public System.Version Version { get; }
}

// Not resolved: the stand-in's loader loads exactly the plugin it is given (the core is compiled in).
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    public BepInDependency(string DependencyGUID) { }
    public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
}

public class PluginInfo
{
    public string Location { get; internal set; }
}

// As in BepInEx, Info, Logger and Config are ready before Awake: the constructor builds them from
// [BepInPlugin] and the plugin assembly's own file.
public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        Type type = GetType();
        BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{type.FullName} has no [BepInPlugin]");
        Info = new PluginInfo { Location = type.Assembly.Location };
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile();
    }

    public PluginInfo Info { get; }
    // Public here (protected in BepInEx) so that the shared core can log through its host's source.
    public ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
