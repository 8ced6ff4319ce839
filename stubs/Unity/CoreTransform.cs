// Stand-in for UnityEngine's Transform, Renderer, Camera, Sprite, LayerMask (Unity engine, not available here).
using System.Collections.Generic;

namespace UnityEngine;

// Local position, rotation and scale against the parent; world values are worked out through the parents.
public class Transform : Component
{
    internal Vector3 _lp, _ls = Vector3.one;
    internal Quaternion _lr = Quaternion.identity;
    internal Transform _parent;
    internal readonly List<Transform> _children = new();

    internal Transform() { }

    public Vector3 localPosition { get => _lp; set => _lp = value; }
    public Quaternion localRotation { get => _lr; set => _lr = Quaternion.Normalize(value); }
    public Vector3 localScale { get => _ls; set => _ls = value; }
    public Vector3 position
    {
        get => _parent == null ? _lp : _parent.TransformPoint(_lp);
        set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => _parent == null ? _lr : _parent.rotation * _lr;
        set => _lr = Quaternion.Normalize(_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value);
    }
    /// <summary>
    /// Read-only in this stub, unlike Unity's Transform, where assigning eulerAngles sets the
    /// rotation.
    /// </summary>
    public Vector3 eulerAngles { get => rotation.eulerAngles; }
    // Like Unity's, approximate under rotated non-uniform scale: the product of the local scales.
    public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
    /// <summary>
    /// Unity also lets forward, right and up be assigned to turn the transform; here they are
    /// read-only.
    /// </summary>
    public Vector3 forward { get => rotation * Vector3.forward; }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    /// <summary>
    /// Read-only here, unlike Unity, where assigning parent reparents as SetParent(p, true) does;
    /// in this stub only SetParent changes it.
    /// </summary>
    public Transform parent { get => _parent; }
    public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
    public bool IsChildOf(Transform p)
    {
        for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
        return false;
    }
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p != null && p.IsChildOf(this)) { System.Console.WriteLine("A transform can't be parented under itself."); return; }
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        SetParentRaw(p);
        if (worldPositionStays)
        {
            position = wp;
            rotation = wr;
            Vector3 s = p == null ? Vector3.one : p.lossyScale;
            _ls = new Vector3(Div(ws.x, s.x), Div(ws.y, s.y), Div(ws.z, s.z));
        }
        Life.Refresh(_go);
    }
    internal void SetParentRaw(Transform p)
    {
        _parent?._children.Remove(this);
        _parent = p;
        p?._children.Add(this);
    }
    private static float Div(float a, float b) => b == 0f ? 0f : a / b;

    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { _lp = p; localRotation = r; }

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 v = _lp + _lr * Vector3.Scale(_ls, p);
        return _parent == null ? v : _parent.TransformPoint(v);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 v = _parent == null ? p : _parent.InverseTransformPoint(p);
        v = Quaternion.Inverse(_lr) * (v - _lp);
        return new Vector3(Div(v.x, _ls.x), Div(v.y, _ls.y), Div(v.z, _ls.z));
    }
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

}

// The stand-in draws nothing: a renderer's bounds are its localBounds (zero-sized unless a stand-in
// sets them) carried into world space as an axis-aligned box.
public class Renderer : Component
{
    public Bounds localBounds;
    public Bounds bounds
    {
        get
        {
            Bounds b = new Bounds(transform.TransformPoint(localBounds.center), Vector3.zero);
            Vector3 e = localBounds.extents;
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(localBounds.center +
                    new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }
}
public class SkinnedMeshRenderer : Renderer { }

public class Camera : Behaviour { }

public class Sprite : Object { }

public struct LayerMask
{
    // The game's layers (PLAN.md's table).
    private static readonly string[] Names = new string[32];
    static LayerMask()
    {
        Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[3] = "Player";
        Names[4] = "Water"; Names[5] = "UI"; Names[6] = "Props"; Names[8] = "Room"; Names[9] = "InteractableObject";
        Names[11] = "Colliders"; Names[19] = "Enemies"; Names[21] = "MapHazards";
    }
    public static int NameToLayer(string name) => System.Array.IndexOf(Names, name);
}
