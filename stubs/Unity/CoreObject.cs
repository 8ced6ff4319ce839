// Stand-in for UnityEngine's Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Resources (Unity engine, not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    HideAndDontSave = 61
}

public class Object
{
    private static int _nextId;
    // Every live object, in creation order: what the Find calls search.
    internal static readonly List<Object> All = new();
    internal int _id;
    internal bool _dead;
    internal string _name = "";
    public HideFlags hideFlags;

    public Object() { _id = ++_nextId; All.Add(this); }
    internal static int NewId() => ++_nextId;
    internal Object CloneRaw() => (Object)MemberwiseClone();

    public string name
    {
        get => this is Component c && c._go is not null ? c._go._name : _name;
        set { if (this is Component c && c._go is not null) c._go._name = value; else _name = value; }
    }

    internal static bool Alive(Object o) => o is not null && !o._dead;
    // Unity's null: a destroyed object equals null and is false.
    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null, bn = b is null;
        if (an && bn) return true;
        if (bn) return a._dead;
        if (an) return b._dead;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => Alive(o);
    public override bool Equals(object o) => o is Object u ? this == u : o is null && _dead;
    public override int GetHashCode() => _id;
    public override string ToString() => $"{name} ({GetType().FullName})";

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) => Life.Destroy(obj, t);
    public static void DestroyImmediate(Object obj) => Life.DestroyNow(obj);
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        // Here the root of a child's hierarchy is kept; Unity keeps only root GameObjects, or
        // components on them, and for a child just logs a warning.
        if (go != null) go.transform.root.gameObject._keep = true;
    }

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        (T)Life.Clone(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Life.Clone(original, null, false, (position, rotation));

    // Loaded scene objects: those on active GameObjects, plus loose objects such as ScriptableObjects.
    public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
    public static Object[] FindObjectsOfType(Type type, bool includeInactive) => All.Where(o => !o._dead && type.IsInstanceOfType(o)
        && (includeInactive || InScene(o))).ToArray();
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
    public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
    public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
    private static bool InScene(Object o) => o switch
    {
        GameObject g => g.activeInHierarchy && !g._asset,
        Component c => c._go != null && c._go.activeInHierarchy && !c._go._asset,
        _ => true,
    };
}

public sealed class GameObject : Object
{
    internal readonly List<Component> _components = new();
    internal bool _activeSelf = true, _wasActive, _keep, _asset;
    private readonly Transform _transform;
    /// <summary>
    /// Any int is stored; Unity rejects a layer outside 0 to 31 with a logged error.
    /// </summary>
    public int layer;
    /// <summary>
    /// Any string is accepted; Unity throws when a tag that is not defined in the project is
    /// assigned.
    /// </summary>
    public string tag = "Untagged";

    public GameObject(string name, params Type[] components)
    {
        _name = name;
        _transform = new Transform { _go = this };
        _components.Add(_transform);
        _wasActive = true;
        foreach (Type t in components) AddComponent(t);
    }

    public Transform transform => _transform;
    public bool activeInHierarchy => _activeSelf && (_transform._parent == null || _transform._parent._go.activeInHierarchy);
    public void SetActive(bool value)
    {
        if (_activeSelf == value) return;
        _activeSelf = value;
        Life.Refresh(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == typeof(Transform)) throw new InvalidOperationException("a GameObject has one Transform");
        // RequireComponent and DisallowMultipleComponent are ignored here; Unity adds the required
        // components first and refuses a second instance of a disallowed one.
        var c = (Component)Activator.CreateInstance(type, true);
        c._go = this;
        _components.Add(c);
        // Unity runs Awake and OnEnable inside AddComponent when the object is active.
        if (activeInHierarchy) Life.Wake(c);
        return c;
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault(c => Alive(c as Object));
    public Component GetComponent(Type t) => _components.FirstOrDefault(c => !c._dead && t.IsInstanceOfType(c));
    public T[] GetComponents<T>() => _components.Where(c => !c._dead).OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        Collect(_transform, includeInactive, list);
        return list.ToArray();
    }
    private static void Collect<T>(Transform t, bool inactive, List<T> list)
    {
        if (!inactive && !t._go.activeInHierarchy) return;
        list.AddRange(t._go.GetComponents<T>());
        foreach (Transform c in t._children.ToArray()) Collect(c, inactive, list);
    }
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = _transform; t != null; t = t._parent)
        {
            if (!includeInactive && !t._go.activeInHierarchy) continue;
            T c = t._go.GetComponent<T>();
            if (c != null) return c;
        }
        return default;
    }
}

public class Component : Object
{
    internal GameObject _go;
    internal bool _awoken, _enableSent;
    public GameObject gameObject => _go;
    public Transform transform => _go?.transform;
    public T GetComponent<T>() => _go.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool _enabled = true, _started;
    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (_go == null || !_go.activeInHierarchy || !_awoken) return;
            if (value) Life.Enable(this); else Life.Disable(this);
        }
    }
}

public class MonoBehaviour : Behaviour
{
    internal List<Coroutine> _routines = new();
    internal void ResetRoutines() => _routines = new();
    public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
    public void StopAllCoroutines() { foreach (var c in _routines) c._done = true; _routines.Clear(); }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        Life.Call(so, "Awake");
        Life.Call(so, "OnEnable");
        return so;
    }
}

public static class Resources
{
    // Everything loaded, inactive objects and asset templates included.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
}

// The lifecycle: Unity finds Awake, OnEnable, Start, Update... by name, private ones too.
internal static class Life
{
    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
    private static readonly List<(Object obj, float at)> Doomed = new();

    internal static void Call(object target, string method)
    {
        Type type = target.GetType();
        if (!Methods.TryGetValue((type, method), out MethodInfo m))
        {
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            Methods[(type, method)] = m;
        }
        if (m == null) return;
        // Unity logs an exception from a message and carries on with the next object.
        try { m.Invoke(target, null); }
        catch (TargetInvocationException e) { StandIn.Report(e.InnerException ?? e); }
    }

    internal static void Wake(Component c)
    {
        if (!c._awoken) { c._awoken = true; Call(c, "Awake"); }
        if (Alive(c) && (c is not Behaviour b || b._enabled)) Enable(c);
    }
    internal static void Enable(Component c) { c._enableSent = true; Call(c, "OnEnable"); }
    internal static void Disable(Component c)
    {
        if (!c._enableSent) return;
        c._enableSent = false;
        Call(c, "OnDisable");
    }
    private static bool Alive(Object o) => Object.Alive(o);

    // Brings a hierarchy's components in line with whether each object is now active.
    internal static void Refresh(GameObject go)
    {
        if (go._dead) return;
        bool now = go.activeInHierarchy;
        if (now != go._wasActive)
        {
            go._wasActive = now;
            foreach (Component c in go._components.ToArray())
            {
                if (c._dead) continue;
                if (now) Wake(c);
                else
                {
                    Disable(c);
                    // Coroutines stop when their object is deactivated, not when the behaviour is disabled.
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
        }
        foreach (Transform t in go.transform._children.ToArray()) Refresh(t._go);
    }

    internal static void Destroy(Object obj, float t)
    {
        if (obj is null || obj._dead) return;
        Doomed.Add((obj, Time.time + t));
    }

    // Carried out at the end of a frame, as Unity does.
    internal static void DestroyDue()
    {
        var due = Doomed.Where(d => d.at <= Time.time).ToList();
        Doomed.RemoveAll(d => d.at <= Time.time);
        foreach (var d in due) DestroyNow(d.obj);
        Object.All.RemoveAll(o => o._dead);
    }

    internal static void DestroyNow(Object obj)
    {
        if (obj is null || obj._dead) return;
        switch (obj)
        {
            case GameObject go:
                go.transform.SetParentRaw(null);
                var all = go.GetComponentsInChildren<Transform>(true).Select(t => t._go).ToList();
                foreach (GameObject g in all) foreach (Component c in g._components.ToArray()) Disable(c);
                foreach (GameObject g in all)
                {
                    foreach (Component c in g._components.ToArray())
                    {
                        if (c._awoken) Call(c, "OnDestroy");
                        c._dead = true;
                        if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                    }
                    g._dead = true;
                }
                break;
            case Transform:
                // The message goes to the console here; Unity logs it as an error.
                Console.WriteLine("Destroying the transform component is not allowed.");
                break;
            case Component c:
                Disable(c);
                if (c._awoken) Call(c, "OnDestroy");
                c._dead = true;
                c._go?._components.Remove(c);
                if (c is MonoBehaviour m) m.StopAllCoroutines();
                break;
            default:
                Call(obj, "OnDisable");
                Call(obj, "OnDestroy");
                obj._dead = true;
                break;
        }
    }

    // Instantiate: the hierarchy is copied, each component's fields with it; references into the
    // copied hierarchy point at the copies. Awake/OnEnable run once the whole copy exists.
    internal static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
    {
        if (original is null || original._dead) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject src = original as GameObject ?? (original as Component)?._go;
        if (src == null)
        {
            Object copy = Copy(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }
        var map = new Dictionary<Object, Object>();
        GameObject root = CopyTree(src.transform, map);
        root._name = src._name + "(Clone)";
        foreach (Object o in map.Values) if (o is Component c && o is not Transform) Remap(c, map);
        root._wasActive = false;
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) t._go._wasActive = false;
        if (parent != null) root.transform.SetParentRaw(parent);
        if (pose is { } p) root.transform.SetPositionAndRotation(p.Item1, p.Item2);
        else if (parent == null || worldStays) root.transform.SetPositionAndRotation(src.transform.position, src.transform.rotation);
        Refresh(root);
        return map[original];
    }

    private static GameObject CopyTree(Transform st, Dictionary<Object, Object> map)
    {
        GameObject s = st._go;
        var g = new GameObject(s._name) { layer = s.layer, tag = s.tag, hideFlags = s.hideFlags, _activeSelf = s._activeSelf };
        map[s] = g;
        map[st] = g.transform;
        g.transform.SetLocalPositionAndRotation(st._lp, st._lr);
        g.transform._ls = st._ls;
        foreach (Component c in s._components)
        {
            if (c is Transform || c._dead) continue;
            var cc = (Component)Copy(c);
            cc._go = g;
            g._components.Add(cc);
            map[c] = cc;
        }
        foreach (Transform ch in st._children) CopyTree(ch, map).transform.SetParentRaw(g.transform);
        return g;
    }

    private static Object Copy(Object o)
    {
        // MemberwiseClone copies every field, private unserialised ones too, and plain class
        // instances and arrays of non-Object elements stay shared with the original; Unity copies
        // only serialised fields, leaves the rest at their defaults and gives the copy its own
        // serialisable nested objects.
        Object c = o.CloneRaw();
        c._id = Object.NewId();
        Object.All.Add(c);
        if (c is Component comp) { comp._awoken = comp._enableSent = false; }
        if (c is Behaviour b) b._started = false;
        if (c is MonoBehaviour mb) mb.ResetRoutines();
        return c;
    }

    private static void Remap(Component c, Dictionary<Object, Object> map)
    {
        for (Type t = c.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object v = f.GetValue(c);
                if (v is Object u && map.TryGetValue(u, out Object nu)) f.SetValue(c, nu);
                else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                {
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++)
                        if (na.GetValue(i) is Object e && map.TryGetValue(e, out Object ne)) na.SetValue(ne, i);
                    f.SetValue(c, na);
                }
                else if (v is IList l && v.GetType().IsGenericType && f.FieldType.IsAssignableFrom(v.GetType()))
                {
                    // Unity serialises lists by value: the copy gets its own.
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in l) nl.Add(e is Object eo && map.TryGetValue(eo, out Object ne) ? ne : e);
                    f.SetValue(c, nl);
                }
            }
        }
    }
}
