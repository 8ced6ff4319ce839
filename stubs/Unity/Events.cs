// Stand-in for UnityEngine.Events' UnityEvent (Unity engine, not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction<T0>(T0 arg0);

// Listeners run in the order added; one that throws is logged and the rest still run, as in Unity.
public class UnityEvent<T0>
{
    private readonly List<UnityAction<T0>> _calls = new();
    public void AddListener(UnityAction<T0> call) => _calls.Add(call);
    public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
    public void RemoveAllListeners() => _calls.Clear();
    public void Invoke(T0 arg0)
    {
        foreach (UnityAction<T0> a in _calls.ToArray())
            try { a(arg0); } catch (Exception e) { StandIn.Report(e); }
    }
}
