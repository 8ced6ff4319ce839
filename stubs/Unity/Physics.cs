// Stand-in for UnityEngine's physics queries and box colliders (Unity engine, not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
}

public abstract class Collider : Component
{
    // Colliders are plain components in Unity (not Behaviours) but can still be switched off.
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    /// <summary>World axis-aligned bounds.</summary>
    public abstract Bounds bounds { get; }

    /// <summary>This collider alone, whatever its layer or trigger flag, as Unity's Collider.Raycast.</summary>
    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        if (!Physics.Cast(ray.origin, ray.direction, bounds, maxDistance, 0f, out float t)) return false;
        hitInfo = new RaycastHit { point = ray.origin + ray.direction * t, distance = t, collider = this };
        return true;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    public override Bounds bounds
    {
        get
        {
            // The box is scaled and rotated by its transform; its world bounds enclose the turned box
            // (exact for the quarter turns the stand-in scenes use).
            Transform t = transform;
            return new Bounds(t.TransformPoint(center), Physics.Turned(t.rotation, Vector3.Scale(size, t.lossyScale) * 0.5f) * 2f);
        }
    }
}

public static class Physics
{
    public const int DefaultRaycastLayers = ~(1 << 2);
    /// <summary>Unity's project default: queries see triggers unless told to ignore them.</summary>
    public static bool queriesHitTriggers = true;

    /// <summary>Enabled colliders on active objects that the mask and trigger rule let through.</summary>
    internal static List<Collider> Live(int mask, QueryTriggerInteraction q)
    {
        bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        var list = new List<Collider>();
        // A plain scan of the live objects: cheaper than FindObjectsOfType for the many queries of a frame.
        foreach (Object o in Object.All)
            if (o is Collider c && !c._dead && c.enabled && c._go != null && !c._go._asset && c._go.activeInHierarchy
                && ((1 << c._go.layer) & mask) != 0 && (triggers || !c.isTrigger))
                list.Add(c);
        return list;
    }

    /// <summary>A ray (or a sphere of radius r) swept against a box. A box the cast starts inside is not
    /// hit, as in Unity.</summary>
    internal static bool Cast(Vector3 o, Vector3 d, Bounds b, float max, float r, out float t)
    {
        t = 0f;
        Vector3 mn = b.min - Vector3.one * r, mx = b.max + Vector3.one * r;
        float tIn = float.NegativeInfinity, tOut = float.PositiveInfinity;
        int axis = -1;
        for (int i = 0; i < 3; i++)
        {
            float oi = At(o, i), di = At(d, i), lo = At(mn, i), hi = At(mx, i);
            if (Math.Abs(di) < 1e-9f)
            {
                if (oi < lo || oi > hi) return false;
                continue;
            }
            float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tIn) { tIn = t1; axis = i; }
            tOut = Math.Min(tOut, t2);
        }
        if (axis < 0 || tIn < 0f || tIn > tOut || tIn > max) return false;
        t = tIn;
        return true;
    }

    /// <summary>Half-extents of the axis-aligned box round a box of half-extents h turned by r.</summary>
    internal static Vector3 Turned(Quaternion r, Vector3 h)
    {
        Vector3 a = r * new Vector3(h.x, 0f, 0f), b = r * new Vector3(0f, h.y, 0f), c = r * new Vector3(0f, 0f, h.z);
        return new Vector3(Math.Abs(a.x) + Math.Abs(b.x) + Math.Abs(c.x), Math.Abs(a.y) + Math.Abs(b.y) + Math.Abs(c.y),
            Math.Abs(a.z) + Math.Abs(b.z) + Math.Abs(c.z));
    }

    static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

    static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask,
        QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>();
        if (direction.sqrMagnitude < 1e-12f) return hits;
        Vector3 d = direction.normalized;
        foreach (Collider c in Live(mask, q))
        {
            Bounds b = c.bounds;
            if (!Cast(origin, d, b, maxDistance, radius, out float t)) continue;
            // For a sphere the contact is the box point nearest its centre at the hit.
            Vector3 p = radius > 0f ? b.ClosestPoint(origin + d * t) : origin + d * t;
            hits.Add(new RaycastHit { point = p, distance = t, collider = c });
        }
        return hits;
    }

    static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
    {
        hit = default;
        foreach (var h in hits) if (hit.collider == null || h.distance < hit.distance) hit = h;
        return hit.collider != null;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Nearest(Hits(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

    /// <summary>Every hit along the ray, in no particular order (as Unity).</summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Hits(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

    /// <summary>The sphere is swept as a box grown by its radius: a little generous at box corners.</summary>
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Nearest(Hits(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

    public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        // A turned box is taken as the axis-aligned box around it; default(Quaternion) counts as no turn.
        Quaternion r = orientation.w == 0f && orientation.x == 0f && orientation.y == 0f && orientation.z == 0f ? Quaternion.identity : orientation;
        Vector3 e = Turned(r, halfExtents), mn = center - e, mx = center + e;
        foreach (Collider col in Live(layerMask, queryTriggerInteraction))
        {
            Bounds bb = col.bounds;
            // Boxes that only touch don't overlap.
            if (bb.min.x < mx.x && bb.max.x > mn.x && bb.min.y < mx.y && bb.max.y > mn.y && bb.min.z < mx.z && bb.max.z > mn.z)
                return true;
        }
        return false;
    }
}
