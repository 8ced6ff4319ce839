// Stand-in for UnityEngine's player loop, Time, Random and coroutines (Unity engine, not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float timeScale { get; } = 1f;
    public static int frameCount { get; internal set; }
}

// Seeded, so that a run repeats itself.
public static class Random
{
    private static System.Random _rng = new System.Random(1);
    public static float value => (float)_rng.NextDouble();
    public static float Range(float min, float max) => min + (max - min) * value;
    public static int Range(int min, int max) => min >= max ? min : _rng.Next(min, max);
}

/// <summary>The host's handle on Unity's loop (stand-in only).</summary>
public static class StandIn
{
    internal static void Report(Exception e)
    {
        Console.WriteLine($"Exception: {e}");
    }

    /// <summary>One frame: time advances; pending Starts; Update on each enabled behaviour of an active
    /// object; coroutines stepped once; LateUpdate; then the frame's Destroys are carried out.</summary>
    public static void Frame(float dt = 1f / 60f)
    {
        Time.unscaledTime += dt;
        Time.deltaTime = dt * Time.timeScale;
        Time.time += Time.deltaTime;
        Time.frameCount++;
        Behaviour[] all = Object.All.OfType<Behaviour>().ToArray();
        foreach (Behaviour b in all)
            if (Runs(b) && !b._started) { b._started = true; Life.Call(b, "Start"); }
        foreach (Behaviour b in all) if (Runs(b) && b._started) Life.Call(b, "Update");
        foreach (Coroutine c in Coroutine.Live.ToArray()) c.Tick();
        Coroutine.Live.RemoveAll(c => c._done);
        foreach (Behaviour b in all) if (Runs(b) && b._started) Life.Call(b, "LateUpdate");
        Life.DestroyDue();
    }

    private static bool Runs(Behaviour b) => !b._dead && b._enabled && b._awoken && b._go != null && b._go.activeInHierarchy;

    /// <summary>A scene load: every object not kept by DontDestroyOnLoad (and no asset) is destroyed.</summary>
    public static void LoadScene()
    {
        foreach (GameObject g in Object.All.OfType<GameObject>().ToArray())
            if (!g._dead && g.transform.parent == null && !g._keep && !g._asset) Life.DestroyNow(g);
        Object.All.RemoveAll(o => o._dead);
    }
}

public class YieldInstruction { }

// Runs at once up to its first yield, then is stepped once a frame after the Updates.
public sealed class Coroutine : YieldInstruction
{
    internal static readonly List<Coroutine> Live = new();
    private readonly Stack<IEnumerator> _stack = new();
    private readonly MonoBehaviour _owner;
    internal bool _done;
    private object _wait;
    private int _frame;

    private Coroutine(MonoBehaviour owner, IEnumerator root) { _owner = owner; _stack.Push(root); }

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        var c = new Coroutine(owner, routine);
        if (owner._go == null || !owner._go.activeInHierarchy)
        {
            Console.WriteLine($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
            c._done = true;
            return c;
        }
        owner._routines.Add(c);
        Live.Add(c);
        c.Run();
        return c;
    }

    internal void Tick()
    {
        if (_done || _frame == Time.frameCount) return; // not twice in the frame it was started
        if (!Object.Alive(_owner)) { _done = true; return; }
        if (!Ready()) return;
        Run();
    }

    private bool Ready() => _wait switch
    {
        null => true,
        Coroutine c => c._done,
        _ => true,
    };

    private void Run()
    {
        _frame = Time.frameCount;
        while (!_done)
        {
            IEnumerator top = _stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { StandIn.Report(e); Finish(); return; }
            if (!more)
            {
                _stack.Pop();
                if (_stack.Count == 0) { Finish(); return; }
                continue;
            }
            object y = top.Current;
            if (y is IEnumerator inner) { _stack.Push(inner); continue; } // nested routine
            _wait = y;
            return;
        }
    }

    private void Finish() { _done = true; _owner?._routines.Remove(this); }
}
