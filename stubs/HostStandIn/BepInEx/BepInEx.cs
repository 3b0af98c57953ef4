// Stand-in for BepInEx (plugin base, attributes, plugin info): not BepInEx itself.
using System;
using System.IO;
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
        this.GUID = GUID;
        this.Name = Name;
        this.Version = new System.Version(Version);
    }

    public string GUID { get; }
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
    public BepInPlugin Metadata { get; internal set; }
    public string Location { get; internal set; }
}

// As in BepInEx, Info, Logger and Config are ready before Awake: the constructor builds them from
// [BepInPlugin] and the folder Host.LoadPlugin was given.
public abstract class BaseUnityPlugin : MonoBehaviour
{
    // The folder Host.LoadPlugin is loading from; null means the plugin assembly's own folder.
    internal static string loadingFolder;

    protected BaseUnityPlugin()
    {
        Type type = GetType();
        BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{type.FullName} has no [BepInPlugin]");
        string folder = loadingFolder ?? Path.GetDirectoryName(type.Assembly.Location);
        Info = new PluginInfo { Metadata = metadata, Location = Path.Combine(folder, type.Assembly.GetName().Name + ".dll") };
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(folder, "config", metadata.GUID + ".cfg"), false);
    }

    public PluginInfo Info { get; }
    // Public here (protected in BepInEx) so that the shared core can log through its host's source.
    public ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
