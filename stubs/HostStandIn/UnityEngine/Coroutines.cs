// Stand-in for Unity's coroutines (Coroutine, WaitForFixedUpdate): not Unity itself.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class YieldInstruction { }

public sealed class WaitForFixedUpdate : YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    internal bool done;
    internal int resumeFrame;          // any yield: not before the next frame
    internal bool waitsForFixedStep;   // WaitForFixedUpdate
    internal Coroutine waitsFor;       // a nested Coroutine

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        stack.Push(routine);
    }
}

// StartCoroutine runs the routine up to its first yield at once; then it goes on after the fixed step
// (WaitForFixedUpdate) or after Update (everything else). A yielded IEnumerator runs nested at once.
// Coroutines stop when their object is deactivated or destroyed (not when the script is disabled).
internal static class CoroutineRunner
{
    private static readonly List<Coroutine> running = new List<Coroutine>();

    public static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        if (!owner.gameObject.activeInHierarchy)
        {
            EngineLoop.Report(new InvalidOperationException($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!"));
            return null;
        }
        var coroutine = new Coroutine(owner, routine ?? throw new ArgumentNullException(nameof(routine)));
        running.Add(coroutine);
        Advance(coroutine);
        return coroutine;
    }

    public static void Stop(Coroutine coroutine)
    {
        if (coroutine == null) return;
        coroutine.done = true;
        running.Remove(coroutine);
    }

    public static void StopAll(MonoBehaviour owner) => running.FindAll(c => c.owner == (object)owner).ForEach(Stop);

    public static void Resume(bool fixedStep)
    {
        foreach (Coroutine c in running.ToArray())
            if (!c.done && Ready(c, fixedStep)) Advance(c);
    }

    private static bool Ready(Coroutine c, bool fixedStep)
    {
        if (c.waitsForFixedStep) return fixedStep;
        return !fixedStep && (c.waitsFor == null || c.waitsFor.done)
            && Time.frameCount >= c.resumeFrame;
    }

    private static void Advance(Coroutine c)
    {
        while (c.stack.Count > 0 && !c.done)
        {
            IEnumerator top = c.stack.Peek();
            try
            {
                if (!top.MoveNext())
                {
                    c.stack.Pop();
                    continue;
                }
            }
            catch (Exception e)
            {
                EngineLoop.Report(e);
                break;
            }
            if (Wait(c, top.Current)) return;
        }
        Stop(c);
    }

    // Records what c waits for; false when it may go on at once (a nested routine, a finished coroutine).
    private static bool Wait(Coroutine c, object yielded)
    {
        c.resumeFrame = Time.frameCount + 1;
        c.waitsForFixedStep = yielded is WaitForFixedUpdate;
        c.waitsFor = yielded as Coroutine;
        if (yielded is IEnumerator nested) c.stack.Push(nested);
        return !(yielded is IEnumerator) && !(c.waitsFor?.done ?? false);
    }
}
