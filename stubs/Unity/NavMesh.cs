// Stand-in for UnityEngine.AI's navigation (NavMesh, NavMeshPath, NavMeshAgent) (Unity engine, not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine.AI;

public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

public struct NavMeshHit
{
    public Vector3 position { get; set; }
    public Vector3 normal { get; set; }
}

public class NavMeshPath
{
    internal Vector3[] _corners = Array.Empty<Vector3>();
    /// <summary>Start, turning points, end: straight segments over the walkable tops.</summary>
    public Vector3[] corners => (Vector3[])_corners.Clone();
    public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    public void ClearCorners() { _corners = Array.Empty<Vector3>(); status = NavMeshPathStatus.PathInvalid; }
}

/// <summary>Holds what the game sets on an agent; it plans no route of its own.</summary>
public class NavMeshAgent : Behaviour
{
    public float speed { get; set; } = 3.5f;
    public bool updatePosition { get; set; } = true;
    public bool updateRotation { get; set; } = true;

    /// <summary>Moves the agent (and its transform) onto the navmesh at that point; false when there is
    /// no navmesh within a metre of it.</summary>
    public bool Warp(Vector3 newPosition)
    {
        if (!NavMesh.SamplePosition(newPosition, out NavMeshHit hit, 1f, NavMesh.AllAreas)) return false;
        transform.position = hit.position;
        return true;
    }
}

/// <summary>The navmesh is a grid over the tops of the static boxes (NavGrid), rebuilt when they change.</summary>
public static class NavMesh
{
    public const int AllAreas = -1;

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = default;
        NavGrid g = NavGrid.Current();
        if (g.Nearest(sourcePosition, maxDistance, out _, out Vector3 q) < 0) return false;
        hit = new NavMeshHit { position = q, normal = Vector3.up };
        return true;
    }

    /// <summary>Both ends must lie on the navmesh (within a metre). Where the target can't be reached the
    /// path is partial, ending at the reachable point nearest it. True for a complete or partial path.</summary>
    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        path.ClearCorners();
        NavGrid g = NavGrid.Current();
        int s = g.Nearest(sourcePosition, 1f, out _, out Vector3 from);
        int t = g.Nearest(targetPosition, 1f, out _, out Vector3 to);
        if (s < 0 || t < 0) return false;
        bool whole = g.Island(s) == g.Island(t);
        if (!whole)
        {
            t = g.NearestInIsland(g.Island(s), targetPosition, from);
            to = g.Clamp(t, targetPosition);
        }
        List<int> nodes = g.Route(s, t, out bool reached);
        if (!reached)
        {
            whole = false;
            to = g.Clamp(nodes[^1], targetPosition);
        }
        path._corners = g.Corners(nodes, from, to);
        path.status = whole ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
        return true;
    }

    /// <summary>The nearest boundary of the walkable area round the point; the normal points into the area.</summary>
    public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
    {
        hit = default;
        NavGrid g = NavGrid.Current();
        int s = g.Nearest(sourcePosition, 1f, out _, out Vector3 on);
        if (s < 0 || !g.ClosestEdge(s, on, out Vector3 p, out Vector3 n)) return false;
        hit = new NavMeshHit { position = p, normal = n };
        return true;
    }
}
