// Stand-in for Unity's player loop (no such public type in Unity): not Unity itself. It keeps the live
// objects, sends the messages in Unity's order and carries out deferred destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace UnityEngine;

// The messages a type answers, found once by reflection: any access, anywhere in the class chain, the
// most derived declaration winning, as in Unity.
internal sealed class Messages
{
    private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();

    public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy;
    public int Order;

    public static Messages For(Type type)
    {
        if (!cache.TryGetValue(type, out Messages m))
            cache[type] = m = new Messages
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                FixedUpdate = Find(type, "FixedUpdate"), Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"), OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"),
                // Not inherited: Unity reads the attribute on the script's own class.
                Order = type.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0,
            };
        return m;
    }

    private static MethodInfo Find(Type type, string name)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; t != typeof(Object); t = t.BaseType)
        {
            MethodInfo method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
            if (method != null) return method;
        }
        return null;
    }
}

internal static class EngineLoop
{
    private static readonly List<GameObject> gameObjects = new List<GameObject>();
    private static readonly List<Behaviour> live = new List<Behaviour>();
    private static readonly List<Behaviour> pendingStart = new List<Behaviour>();
    private static readonly List<(Object target, float time)> pendingDestroy = new List<(Object, float)>();
    private static int lastSequence;

    // Exceptions thrown by messages are logged where BepInEx puts Unity's log, and the loop goes on.
    private static readonly ManualLogSource UnityLog = new ManualLogSource("Unity Log");

    internal static void Register(GameObject go) => gameObjects.Add(go);
    internal static void Report(Exception e) => UnityLog.LogError(e.ToString());

    public static void Frame()
    {
        Time.Advance();
        RunStarts();
        Dispatch(m => m.FixedUpdate);
        CoroutineRunner.Resume(true);
        RunStarts();
        Dispatch(m => m.Update);
        CoroutineRunner.Resume(false);
        RunStarts();
        Dispatch(m => m.LateUpdate);
        FlushDestroys();
    }

    // An IEnumerator Start runs as a coroutine, as in Unity.
    internal static void Send(Object target, MethodInfo message)
    {
        if (message == null) return;
        try
        {
            if (message.Invoke(target, null) is IEnumerator routine && target is MonoBehaviour mb)
                mb.StartCoroutine(routine);
        }
        catch (TargetInvocationException e)
        {
            Report(e.InnerException ?? e);
        }
    }

    // First activation: Awake; then OnEnable if enabled. Start waits for the loop.
    internal static void Awaken(Behaviour b)
    {
        if (!b.awoken)
        {
            b.awoken = true;
            b.sequence = ++lastSequence;
            live.Add(b);
            pendingStart.Add(b);
            Send(b, Messages.For(b.GetType()).Awake);
        }
        if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy)
            Send(b, Messages.For(b.GetType()).OnEnable);
    }

    // Runs change (a SetActive or a SetParent), then sends the messages to every object under root whose
    // active-in-hierarchy state it flipped: an inactive hierarchy runs nothing.
    internal static void ChangeHierarchy(GameObject root, Action change)
    {
        List<GameObject> nodes = Hierarchy(root);
        bool[] before = nodes.Select(n => n.activeInHierarchy).ToArray();
        change();
        for (int i = 0; i < nodes.Count; i++)
        {
            if (nodes[i].activeInHierarchy == before[i]) continue;
            if (before[i]) Deactivate(nodes[i]);
            else foreach (Behaviour b in nodes[i].components.OfType<Behaviour>().ToArray())
                    if (!b.destroyed && nodes[i].activeInHierarchy) Awaken(b);
        }
    }

    private static List<GameObject> Hierarchy(GameObject root)
    {
        var nodes = new List<GameObject> { root };
        for (int i = 0; i < nodes.Count; i++)
            nodes.AddRange(nodes[i].transform.children.Select(t => t.gameObject));
        return nodes;
    }

    private static void Deactivate(GameObject go)
    {
        foreach (Behaviour b in go.components.OfType<Behaviour>().Where(b => b.awoken && !b.destroyed).ToArray())
        {
            if (b is MonoBehaviour mb) CoroutineRunner.StopAll(mb);
            if (b.enabled) Send(b, Messages.For(b.GetType()).OnDisable);
        }
    }

    private static void RunStarts()
    {
        List<Behaviour> ready;
        while ((ready = pendingStart.FindAll(b => b.destroyed || b.isActiveAndEnabled)).Count > 0)
        {
            pendingStart.RemoveAll(ready.Contains);
            foreach (Behaviour b in Sorted(ready).Where(b => b.isActiveAndEnabled))
            {
                b.started = true;
                Send(b, Messages.For(b.GetType()).Start);
            }
        }
    }

    // Started behaviours answering the message, by execution order then by age; each checked again
    // just before its call, since an earlier one may have switched it off.
    private static void Dispatch(Func<Messages, MethodInfo> pick)
    {
        foreach (Behaviour b in Sorted(live.FindAll(b => b.started && pick(Messages.For(b.GetType())) != null)))
            if (b.isActiveAndEnabled) Send(b, pick(Messages.For(b.GetType())));
    }

    private static List<Behaviour> Sorted(List<Behaviour> list) =>
        list.OrderBy(b => Messages.For(b.GetType()).Order).ThenBy(b => b.sequence).ToList();

    internal static void ScheduleDestroy(Object target, float delay)
    {
        if (target) pendingDestroy.Add((target, Time.time + Math.Max(0f, delay)));
    }

    private static void FlushDestroys()
    {
        var due = pendingDestroy.FindAll(d => d.time <= Time.time + 1e-5f);
        pendingDestroy.RemoveAll(due.Contains);
        foreach (var d in due) DestroyNow(d.target);
    }

    // A GameObject goes with its children: OnDisable everywhere, then OnDestroy, then it is detached.
    internal static void DestroyNow(Object target)
    {
        if (!target) return;
        if (target is Transform)
            Report(new InvalidOperationException("A Transform cannot be destroyed; destroy its GameObject"));
        else if (target is Component c) DestroyComponents(new[] { c });
        else if (target is GameObject go)
        {
            List<GameObject> nodes = Hierarchy(go);
            DestroyComponents(nodes.SelectMany(n => n.components.Where(x => !(x is Transform))).ToArray());
            go.transform.parentNode?.children.Remove(go.transform);
            go.transform.parentNode = null;
            foreach (GameObject node in nodes)
            {
                node.transform.destroyed = node.destroyed = true;
                gameObjects.Remove(node);
            }
        }
        else target.destroyed = true;
    }

    private static void DestroyComponents(Component[] doomed)
    {
        Behaviour[] awake = doomed.OfType<Behaviour>().Where(b => b.awoken && !b.destroyed).ToArray();
        foreach (Behaviour b in awake)
        {
            if (b is MonoBehaviour mb) CoroutineRunner.StopAll(mb);
            if (b.enabled && b.gameObject.activeInHierarchy) Send(b, Messages.For(b.GetType()).OnDisable);
        }
        foreach (Behaviour b in awake) Send(b, Messages.For(b.GetType()).OnDestroy);
        foreach (Component c in doomed)
        {
            c.destroyed = true;
            c.owner.components.Remove(c);
            if (c is Behaviour b)
            {
                live.Remove(b);
                pendingStart.Remove(b);
            }
        }
    }

    // Components (or GameObjects) of type T on objects active in the scene, oldest first.
    internal static IEnumerable<T> FindLoaded<T>() where T : Object =>
        gameObjects.Where(go => go.activeInHierarchy)
            .SelectMany(go => go.components.Where(c => !c.destroyed).Cast<Object>().Prepend(go))
            .OfType<T>().ToList();
}
