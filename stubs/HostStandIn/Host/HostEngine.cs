// Stand-in for the host's side of the game process (Unity's player loop and BepInEx's chainloader):
// the engine part of the one small entry the example and the tests use. Not Unity, not BepInEx.
//
// What the game part (Host/HostGame.cs) can lean on, all in this assembly:
// - NetworkIdentity.hasAuthority has an internal setter: the game part sets it for what it spawns;
//   NetworkServer.Spawn only gives the id.
// - NewPrefab(name): a GameObject kept as a prefab (nothing on it runs until it is instantiated).
// - Instantiate copies public and [SerializeField] fields of game components, as Unity does (see
//   UnityEngine/Cloner.cs); private state and auto-properties start fresh on the copy.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace HostStandIn;

public static partial class Host
{
    // The BepInEx chainloader's own log source.
    private static readonly BepInEx.Logging.ManualLogSource LoaderLog = new BepInEx.Logging.ManualLogSource("BepInEx");
    private static GameObject manager;

    // The text of every line logged through any ManualLogSource, in order.
    public static readonly List<string> Lines = new List<string>();

    // Loads a plugin as BepInEx does: a component on the one manager object, with Info, Logger and
    // Config ready before its Awake.
    public static BaseUnityPlugin LoadPlugin(Type pluginType)
    {
        if (!manager)
        {
            manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
        }
        BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
        LoaderLog.LogInfo($"Loading [{metadata?.Name} {metadata?.Version}]");
        return (BaseUnityPlugin)manager.AddComponent(pluginType);
    }

    // One frame of 1/60 s: Starts, the fixed step, Update, coroutines, LateUpdate, then destruction.
    public static void Frame() => EngineLoop.Frame();

    public static void Run(float seconds)
    {
        for (int i = Mathf.RoundToInt(seconds * 60f); i > 0; i--)
            Frame();
    }

    // The keyboard behind Input.GetKey (and so BepInEx's KeyboardShortcut).
    public static void SetKey(KeyCode key, bool down) => Input.SetKey(key, down);

    internal static GameObject NewPrefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(R2API.PrefabAPI.Holder, false);
        return prefab;
    }
}
