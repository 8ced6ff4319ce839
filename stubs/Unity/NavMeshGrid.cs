// Stand-in for the baked navmesh behind UnityEngine.AI.NavMesh (Unity engine, not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine.AI;

/// <summary>
/// The walkable surface: the tops of the enabled non-trigger boxes on layers Default, Room and Colliders,
/// sampled on a square grid (0.5 m cells), wherever a cell's centre lies on a top and no other box takes
/// the head room above it. Neighbouring cells join when their heights differ by no more than the step
/// height. Beyond an edge, jump links (as Unity's generated off-mesh links) join it to the first floor
/// straight out within 8 m: level across a gap, up a ledge or wall of at most 3.1 m, or down a drop of at
/// most 30 m (one way). Paths take a link's two ends as corners, and pay extra for it, so that walking
/// round a box wins over climbing it. Whatever no walk or link joins cuts the way: the path is partial,
/// and the facility far below the outside is reached only by the entrance teleports. Kept until the
/// boxes change.
/// </summary>
internal sealed class NavGrid
{
    const float Step = 0.5f, Head = 1.2f, E = 0.001f, Reach = 8f, MaxUp = 3.1f, MaxDrop = 30f;
    const int FloorLayers = (1 << 0) | (1 << 8) | (1 << 11);
    // Directions: 0-3 east, north, west, south; 4-7 the diagonals, each allowed only when both its
    // orthogonal neighbours are (no cutting round a corner).
    static readonly int[] DX = { 1, 0, -1, 0, 1, -1, -1, 1 }, DZ = { 0, 1, 0, -1, 1, 1, -1, -1 };
    static readonly int[] OA = { 0, 0, 0, 0, 0, 2, 2, 0 }, OB = { 0, 0, 0, 0, 1, 1, 3, 3 };

    static NavGrid _cur;
    readonly Bounds[] _boxes;
    readonly float x0, z0, cell = 0.5f;
    readonly int nx, nz;
    readonly int[] colStart, ncol, link, island, jumpStart, jumpTo;
    readonly float[] ny;
    readonly Vector3[] pos;
    // A* scratch, stamped per search so nothing needs clearing.
    float[] _g;
    int[] _from, _seen, _shut;
    int _gen;

    /// <summary>The grid for the boxes as they are now; rebuilt only when one of them moved, came or went.</summary>
    internal static NavGrid Current()
    {
        List<Collider> live = Physics.Live(FloorLayers, QueryTriggerInteraction.Ignore);
        var boxes = new Bounds[live.Count];
        for (int i = 0; i < boxes.Length; i++) boxes[i] = live[i].bounds;
        if (_cur == null || _cur._boxes.Length != boxes.Length || !_cur._boxes.AsSpan().SequenceEqual(boxes)) _cur = new NavGrid(boxes);
        return _cur;
    }

    NavGrid(Bounds[] boxes)
    {
        _boxes = boxes;
        float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
        foreach (Bounds b in boxes)
        {
            minX = Math.Min(minX, b.min.x); minZ = Math.Min(minZ, b.min.z);
            maxX = Math.Max(maxX, b.max.x); maxZ = Math.Max(maxZ, b.max.z);
        }
        if (boxes.Length == 0) { minX = minZ = maxX = maxZ = 0f; }
        // Very large levels get coarser cells rather than an unbounded grid.
        while (((long)((maxX - minX) / cell) + 1) * ((long)((maxZ - minZ) / cell) + 1) > 4_000_000) cell *= 2f;
        x0 = minX; z0 = minZ;
        nx = (int)((maxX - minX) / cell) + 1; nz = (int)((maxZ - minZ) / cell) + 1;

        // Candidate nodes: each top, cell by cell, less the cells where another box fills the head room.
        var cand = new List<(int col, float y)>();
        for (int i = 0; i < boxes.Length; i++)
        {
            Bounds b = boxes[i];
            float y = b.max.y;
            int ia = Math.Max(0, (int)Math.Ceiling((b.min.x - x0) / cell - 0.5f)), ib = Math.Min(nx - 1, (int)Math.Floor((b.max.x - x0) / cell - 0.5f));
            int ka = Math.Max(0, (int)Math.Ceiling((b.min.z - z0) / cell - 0.5f)), kb = Math.Min(nz - 1, (int)Math.Floor((b.max.z - z0) / cell - 0.5f));
            if (ia > ib || ka > kb) continue;
            int w = ib - ia + 1;
            var shut = new bool[w * (kb - ka + 1)];
            for (int j = 0; j < boxes.Length; j++)
            {
                Bounds o = boxes[j];
                if (j == i || o.min.y >= y + Head || o.max.y <= y + 0.01f) continue;
                // Cells whose square overlaps the blocker at all: a thin wall shuts a whole row.
                int oa = Math.Max(ia, (int)Math.Floor((o.min.x + E - x0) / cell)), ob = Math.Min(ib, (int)Math.Ceiling((o.max.x - E - x0) / cell) - 1);
                int pa = Math.Max(ka, (int)Math.Floor((o.min.z + E - z0) / cell)), pb = Math.Min(kb, (int)Math.Ceiling((o.max.z - E - z0) / cell) - 1);
                for (int k = pa; k <= pb; k++)
                    for (int x = oa; x <= ob; x++) shut[(k - ka) * w + x - ia] = true;
            }
            for (int k = ka; k <= kb; k++)
                for (int x = ia; x <= ib; x++)
                    if (!shut[(k - ka) * w + x - ia]) cand.Add((k * nx + x, y));
        }
        // Into column order (a counting sort), each column's heights rising.
        int[] at = new int[nx * nz + 1];
        foreach (var (col, _) in cand) at[col + 1]++;
        for (int c = 0; c < nx * nz; c++) at[c + 1] += at[c];
        var heights = new float[cand.Count];
        int[] fill = (int[])at.Clone();
        foreach (var (col, y) in cand) heights[fill[col]++] = y;

        colStart = new int[nx * nz + 1];
        var cols = new List<int>(cand.Count);
        var ys = new List<float>(cand.Count);
        for (int c = 0; c < nx * nz; c++)
        {
            if (at[c + 1] - at[c] > 1) Array.Sort(heights, at[c], at[c + 1] - at[c]);
            for (int k = at[c]; k < at[c + 1]; k++)
            {
                // Touching boxes with the same top give one node.
                if (k > at[c] && heights[k] - ys[^1] < 0.05f) continue;
                cols.Add(c); ys.Add(heights[k]);
                colStart[c + 1]++;
            }
        }
        for (int c = 0; c < nx * nz; c++) colStart[c + 1] += colStart[c];
        ncol = cols.ToArray(); ny = ys.ToArray();
        int n = ny.Length;
        pos = new Vector3[n];
        for (int a = 0; a < n; a++) pos[a] = new Vector3(x0 + (ncol[a] % nx + 0.5f) * cell, ny[a], z0 + (ncol[a] / nx + 0.5f) * cell);

        link = new int[n * 8];
        Array.Fill(link, -1);
        for (int a = 0; a < n; a++)
            for (int d = 0; d < 8; d++)
            {
                if (d >= 4 && (link[a * 8 + OA[d]] < 0 || link[a * 8 + OB[d]] < 0)) continue;
                int x = ncol[a] % nx + DX[d], z = ncol[a] / nx + DZ[d];
                if (x < 0 || z < 0 || x >= nx || z >= nz) continue;
                int c = z * nx + x, best = -1;
                for (int m = colStart[c]; m < colStart[c + 1]; m++)
                    if (Math.Abs(ny[m] - ny[a]) <= Step && (best < 0 || Math.Abs(ny[m] - ny[a]) < Math.Abs(ny[best] - ny[a]))) best = m;
                link[a * 8 + d] = best;
            }

        // Jump links, from each edge straight outward.
        var jumps = new List<(int a, int b)>();
        for (int a = 0; a < n; a++)
            for (int d = 0; d < 4; d++)
            {
                if (link[a * 8 + d] >= 0) continue;
                bool dropped = false;
                for (int i = 1, x = ncol[a] % nx, z = ncol[a] / nx; i * cell <= Reach; i++)
                {
                    x += DX[d]; z += DZ[d];
                    if (x < 0 || z < 0 || x >= nx || z >= nz) break;
                    int level = -1, up = -1, down = -1, c = z * nx + x;
                    for (int m = colStart[c]; m < colStart[c + 1]; m++)
                    {
                        float dy = ny[m] - ny[a];
                        if (Math.Abs(dy) <= Step) level = m;
                        else if (dy > 0f && dy <= MaxUp && up < 0) up = m;
                        else if (dy < 0f && dy >= -MaxDrop) down = m;
                    }
                    int b = level >= 0 ? level : up >= 0 ? up : !dropped ? down : -1;
                    if (b >= 0 && Clear(pos[a], pos[b])) jumps.Add((a, b));
                    dropped |= down >= 0;
                    // A level or climbable far side ends the look; a taller box in between fails Clear.
                    if (level >= 0 || up >= 0) break;
                }
            }
        jumps.Sort();
        jumpStart = new int[n + 1];
        jumpTo = new int[jumps.Count];
        for (int k = 0; k < jumps.Count; k++) { jumpStart[jumps[k].a + 1]++; jumpTo[k] = jumps[k].b; }
        for (int a = 0; a < n; a++) jumpStart[a + 1] += jumpStart[a];

        // Islands: what walks and links join, either way round (a one-way drop still joins).
        island = new int[n];
        for (int a = 0; a < n; a++) island[a] = a;
        int Root(int a) { while (island[a] != a) a = island[a] = island[island[a]]; return a; }
        for (int a = 0; a < n; a++)
        {
            for (int d = 0; d < 4; d++) if (link[a * 8 + d] >= 0) island[Root(link[a * 8 + d])] = Root(a);
            for (int k = jumpStart[a]; k < jumpStart[a + 1]; k++) island[Root(jumpTo[k])] = Root(a);
        }
        for (int a = 0; a < n; a++) island[a] = Root(a);
    }

    /// <summary>Whether a jump from a to b is clear of every box: a level line 0.3 m above the higher end.</summary>
    bool Clear(Vector3 a, Vector3 b)
    {
        float h = Math.Max(a.y, b.y) + 0.3f;
        Vector3 o = new(a.x, h, a.z), d = new(b.x - a.x, 0f, b.z - a.z);
        float len = d.magnitude;
        foreach (Bounds box in _boxes)
            if (Physics.Cast(o, d / len, box, len, 0f, out _)) return false;
        return true;
    }

    internal int Island(int node) => island[node];

    /// <summary>The point of a node's cell nearest p, at the node's height.</summary>
    internal Vector3 Clamp(int a, Vector3 p)
    {
        int x = ncol[a] % nx, z = ncol[a] / nx;
        return new Vector3(Math.Clamp(p.x, x0 + x * cell, x0 + (x + 1) * cell), ny[a], Math.Clamp(p.z, z0 + z * cell, z0 + (z + 1) * cell));
    }

    /// <summary>The node whose cell comes nearest p within maxDistance, or -1; q is that nearest point.</summary>
    internal int Nearest(Vector3 p, float maxDistance, out float dist, out Vector3 q)
    {
        int best = -1;
        dist = maxDistance; q = p;
        int r = (int)Math.Min(Math.Ceiling(maxDistance / cell), Math.Max(nx, nz));
        int cx = (int)Math.Floor((p.x - x0) / cell), cz = (int)Math.Floor((p.z - z0) / cell);
        for (int z = Math.Max(0, cz - r); z <= Math.Min(nz - 1, cz + r); z++)
            for (int x = Math.Max(0, cx - r); x <= Math.Min(nx - 1, cx + r); x++)
                for (int a = colStart[z * nx + x]; a < colStart[z * nx + x + 1]; a++)
                {
                    Vector3 c = Clamp(a, p);
                    float d = Vector3.Distance(c, p);
                    if (d <= dist && (best < 0 || d < dist)) { best = a; dist = d; q = c; }
                }
        return best;
    }

    /// <summary>The node of an island that comes nearest p: where a partial path ends. Searched in
    /// rings of cells round p until no nearer one can be left. Of equally near ones, the one nearest
    /// from (where the path starts) wins, so a ledge is met on the near side.</summary>
    internal int NearestInIsland(int id, Vector3 p, Vector3 from)
    {
        int best = -1;
        float bd = float.MaxValue, bf = float.MaxValue;
        int cx = (int)Math.Floor((p.x - x0) / cell), cz = (int)Math.Floor((p.z - z0) / cell);
        int far = Math.Max(Math.Max(cx, nx - cx), Math.Max(cz, nz - cz));
        for (int r = 0; r <= far && (r - 1) * cell <= bd; r++)
            for (int z = Math.Max(0, cz - r); z <= Math.Min(nz - 1, cz + r); z++)
            {
                // Only the ring itself: its two ends on the inner rows, the whole row on the outer ones.
                int step = Math.Abs(z - cz) == r ? 1 : Math.Max(1, 2 * r);
                for (int x = cx - r; x <= cx + r; x += step)
                {
                    if (x < 0 || x >= nx) continue;
                    for (int a = colStart[z * nx + x]; a < colStart[z * nx + x + 1]; a++)
                    {
                        if (island[a] != id) continue;
                        float dx = Math.Max(0f, Math.Abs(p.x - pos[a].x) - cell / 2), dz = Math.Max(0f, Math.Abs(p.z - pos[a].z) - cell / 2);
                        float d = MathF.Sqrt(dx * dx + dz * dz + (p.y - ny[a]) * (p.y - ny[a]));
                        float f = (pos[a] - from).sqrMagnitude;
                        if (d < bd - 0.01f || d < bd + 0.01f && f < bf) { bd = Math.Min(d, bd); bf = f; best = a; }
                    }
                }
            }
        return best;
    }

    /// <summary>A* over the walks and jump links (a jump costs 4 m more, and 4 m more for each metre up).
    /// The nodes from s to t; when t can't be reached (a one-way drop), those to the reached node nearest
    /// it, with reached false.</summary>
    internal List<int> Route(int s, int t, out bool reached)
    {
        int n = ny.Length;
        if (_g == null) { _g = new float[n]; _from = new int[n]; _seen = new int[n]; _shut = new int[n]; }
        int gen = ++_gen, end = s;
        Vector3 goal = pos[t];
        float endH = Vector3.Distance(pos[s], goal);
        var open = new PriorityQueue<int, float>();
        _g[s] = 0f; _from[s] = -1; _seen[s] = gen;
        open.Enqueue(s, endH);
        reached = false;
        while (open.TryDequeue(out int u, out _))
        {
            if (u == t) { reached = true; end = t; break; }
            if (_shut[u] == gen) continue;
            _shut[u] = gen;
            Vector3 pu = pos[u];
            float hu = Vector3.Distance(pu, goal);
            if (hu < endH) { endH = hu; end = u; }
            for (int d = 0; d < 8 + jumpStart[u + 1] - jumpStart[u]; d++)
            {
                int v = d < 8 ? link[u * 8 + d] : jumpTo[jumpStart[u] + d - 8];
                if (v < 0 || _shut[v] == gen) continue;
                Vector3 pv = pos[v];
                float g = _g[u] + Vector3.Distance(pu, pv) + (d < 8 ? 0f : 4f + 4f * Math.Max(0f, pv.y - pu.y));
                if (_seen[v] == gen && g >= _g[v]) continue;
                _seen[v] = gen; _g[v] = g; _from[v] = u;
                open.Enqueue(v, g + Vector3.Distance(pv, goal));
            }
        }
        var route = new List<int>();
        for (int k = end; k >= 0; k = _from[k]) route.Add(k);
        route.Reverse();
        return route;
    }

    /// <summary>Straight corners along a route: from each corner, on to the furthest node still in a
    /// straight walkable line.</summary>
    internal Vector3[] Corners(List<int> route, Vector3 from, Vector3 to)
    {
        int last = route.Count - 1;
        Vector3 P(int i) => i == 0 ? from : i == last ? to : pos[route[i]];
        var corners = new List<Vector3> { from };
        if (last == 0) corners.Add(to);
        for (int a = 0; a < last;)
        {
            int j = a + 1;
            while (j < last && See(P(a), route[a], P(j + 1), route[j + 1])) j++;
            corners.Add(P(j));
            a = j;
        }
        return corners.ToArray();
    }

    /// <summary>Whether the straight line from a (on node na) to b (on node nb) stays on linked cells:
    /// walked cell by cell across the grid, each crossing needing a link.</summary>
    bool See(Vector3 a, int na, Vector3 b, int nb)
    {
        int x = ncol[na] % nx, z = ncol[na] / nx, tx = ncol[nb] % nx, tz = ncol[nb] / nx;
        float fx = Math.Clamp((a.x - x0) / cell, x + 1e-4f, x + 1 - 1e-4f), fz = Math.Clamp((a.z - z0) / cell, z + 1e-4f, z + 1 - 1e-4f);
        float gx = Math.Clamp((b.x - x0) / cell, tx + 1e-4f, tx + 1 - 1e-4f), gz = Math.Clamp((b.z - z0) / cell, tz + 1e-4f, tz + 1 - 1e-4f);
        float dx = gx - fx, dz = gz - fz;
        int sx = Math.Sign(dx), sz = Math.Sign(dz);
        float ddx = sx != 0 ? 1f / Math.Abs(dx) : float.PositiveInfinity, ddz = sz != 0 ? 1f / Math.Abs(dz) : float.PositiveInfinity;
        float mx = sx > 0 ? (x + 1 - fx) * ddx : sx < 0 ? (fx - x) * ddx : float.PositiveInfinity;
        float mz = sz > 0 ? (z + 1 - fz) * ddz : sz < 0 ? (fz - z) * ddz : float.PositiveInfinity;
        int u = na;
        for (int steps = Math.Abs(tx - x) + Math.Abs(tz - z); steps > 0; steps--)
        {
            int d;
            if (x != tx && (mx < mz || z == tz)) { d = sx > 0 ? 0 : 2; x += sx; mx += ddx; }
            else { d = sz > 0 ? 1 : 3; z += sz; mz += ddz; }
            u = link[u * 8 + d];
            if (u < 0) return false;
        }
        return u == nb;
    }

    /// <summary>The nearest cell side (within 64 m) of the node's island that has no walkable neighbour.</summary>
    internal bool ClosestEdge(int s, Vector3 on, out Vector3 point, out Vector3 normal)
    {
        point = normal = default;
        float best = float.MaxValue;
        int cx = ncol[s] % nx, cz = ncol[s] / nx;
        for (int r = 0; r <= (int)(64f / cell) && (r - 1) * cell <= best; r++)
            for (int z = Math.Max(0, cz - r); z <= Math.Min(nz - 1, cz + r); z++)
                for (int x = cx - r; x <= cx + r; x += Math.Abs(z - cz) == r ? 1 : Math.Max(1, 2 * r))
                {
                    if (x < 0 || x >= nx) continue;
                    for (int a = colStart[z * nx + x]; a < colStart[z * nx + x + 1]; a++)
                    {
                        if (island[a] != island[s]) continue;
                        for (int d = 0; d < 4; d++)
                        {
                            if (link[a * 8 + d] >= 0) continue;
                            Vector3 c = Clamp(a, on);
                            if (d == 0) c.x = x0 + (x + 1) * cell; else if (d == 2) c.x = x0 + x * cell;
                            else if (d == 1) c.z = z0 + (z + 1) * cell; else c.z = z0 + z * cell;
                            float dist = Vector3.Distance(c, on);
                            if (dist < best) { best = dist; point = c; normal = new Vector3(-DX[d], 0f, -DZ[d]); }
                        }
                    }
                }
        return best < float.MaxValue;
    }
}
