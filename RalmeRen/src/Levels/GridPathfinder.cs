namespace RalmeRen.Levels;

/// <summary>
/// Options for the gmap-global grid pathfinder.
/// </summary>
public sealed record GridPathOptions
{
    /// <summary>Default cap on search nodes expanded per request.</summary>
    public const int DefaultMaxNodes = 4000;

    /// <summary>
    /// Hard ceiling on <see cref="MaxNodes"/>: per-request compute stays
    /// bounded no matter what a caller asks for.
    /// </summary>
    public const int MaxNodesLimit = 20000;

    /// <summary>Allow diagonal (8-way) steps with corner-cutting checks.</summary>
    public bool Diagonal { get; init; } = true;

    /// <summary>Search effort cap; clamped to 1..<see cref="MaxNodesLimit"/>.</summary>
    public int MaxNodes { get; init; } = DefaultMaxNodes;
}

/// <summary>
/// A* over gmap-global cells. The caller provides a <c>blocked</c> predicate
/// (cached per request), so solid tiles, holes, and off-edge space are
/// uniformly blocked and the grid itself is never materialized; paths can
/// cross level boundaries with no stitching. Returns the path as cells with
/// straight runs compressed, or null when the goal is unreachable or the
/// search exceeds MaxNodes expansions.
/// </summary>
public static class GridPathfinder
{
    private static readonly (int X, int Y)[] Orthogonal =
    {
        (1, 0), (-1, 0), (0, 1), (0, -1),
    };

    private static readonly (int X, int Y)[] Diagonals =
    {
        (1, 1), (1, -1), (-1, 1), (-1, -1),
    };

    /// <summary>
    /// Finds a path in gmap-global cell space from (sx,sy) to (gx,gy) inclusive.
    /// </summary>
    public static List<(int X, int Y)>? Find(int sx, int sy, int gx, int gy,
        Func<int, int, bool> blocked,
        GridPathOptions? options = null)
    {
        options ??= new GridPathOptions();
        // The clamp means a zero or negative MaxNodes still allows one expansion.
        var maxNodes = Math.Clamp(options.MaxNodes, 1, GridPathOptions.MaxNodesLimit);
        // Returns before any blocked test, so a blocked start equal to the goal still gets a
        // one-cell path. The start cell itself is never tested.
        if (sx == gx && sy == gy)
        {
            return new List<(int X, int Y)> { (sx, sy) };
        }
        // Rejects a sealed goal before spending the budget. This call is not cached.
        if (blocked(gx, gy))
        {
            return null; // unreachable: target sealed
        }

        // Diagonal corner checks and Relax query the same cells repeatedly. From here on, blocked
        // runs at most once per cell.
        var blockedCache = new Dictionary<long, bool>();
        bool IsBlocked(int x, int y)
        {
            var key = Key(x, y);
            if (!blockedCache.TryGetValue(key, out var value))
            {
                value = blocked(x, y);
                blockedCache[key] = value;
            }
            return value;
        }

        var cost = new Dictionary<long, double> { [Key(sx, sy)] = 0 };
        var cameFrom = new Dictionary<long, long>();
        var closed = new HashSet<long>();
        // Priority is (f, h). Ties on f go to the smaller h, so the node nearer the goal is
        // preferred.
        var open = new PriorityQueue<(int X, int Y), (double Priority, double H)>();
        open.Enqueue((sx, sy), (Heuristic(sx, sy, gx, gy), Heuristic(sx, sy, gx, gy)));
        var expanded = 0;

        while (open.TryDequeue(out var current, out _))
        {
            var key = Key(current.X, current.Y);
            // A cell can be enqueued again when a cheaper cost is found. Only its first dequeue
            // counts.
            if (!closed.Add(key))
            {
                continue; // stale duplicate
            }
            // The goal test comes before the budget check, so a goal dequeued at the limit is
            // still returned.
            if (current.X == gx && current.Y == gy)
            {
                return Reconstruct(cameFrom, key);
            }
            if (++expanded > maxNodes)
            {
                return null; // search budget exceeded = unreachable
            }

            var baseCost = cost[key];
            void Relax(int nx, int ny, double step)
            {
                var nKey = Key(nx, ny);
                if (closed.Contains(nKey) || IsBlocked(nx, ny))
                {
                    return;
                }
                var tentative = baseCost + step;
                // Only strictly cheaper costs replace an entry, so on equal cost the first parent
                // stays.
                if (cost.TryGetValue(nKey, out var existing) && existing <= tentative)
                {
                    return;
                }
                cost[nKey] = tentative;
                cameFrom[nKey] = key;
                var h = Heuristic(nx, ny, gx, gy);
                open.Enqueue((nx, ny), (tentative + h, h));
            }

            foreach (var (dx, dy) in Orthogonal)
            {
                Relax(current.X + dx, current.Y + dy, 1.0);
            }
            if (options.Diagonal)
            {
                foreach (var (dx, dy) in Diagonals)
                {
                    // Both orthogonal neighbours must be open. Stepping (1,1) from (0,0) needs
                    // (1,0) and (0,1) free.
                    if (IsBlocked(current.X + dx, current.Y) || IsBlocked(current.X, current.Y + dy))
                    {
                        continue; // no corner-cutting through solid edges
                    }
                    Relax(current.X + dx, current.Y + dy, Math.Sqrt(2));
                }
            }
        }
        return null;
    }

    private static double Heuristic(int x, int y, int gx, int gy)
    {
        var dx = Math.Abs(x - gx);
        var dy = Math.Abs(y - gy);
        // Stays at or below the true cost with steps of 1 and √2, including orthogonal-only
        // search. With dx 3 and dy 1, the estimate is 3 + 0.414 = 3.414.
        return Math.Max(dx, dy) + ((Math.Sqrt(2) - 1) * Math.Min(dx, dy)); // octile
    }

    /// <summary>
    /// x goes in the high 32 bits and y as unsigned low bits, so a negative y cannot sign-extend
    /// over x. For example, (1,-1) becomes 0x00000001_FFFFFFFF.
    /// </summary>
    private static long Key(int x, int y) => ((long)x << 32) | (uint)y;

    private static (int X, int Y) Unkey(long key) => ((int)(key >> 32), (int)(uint)key);

    private static List<(int X, int Y)> Reconstruct(Dictionary<long, long> cameFrom, long goal)
    {
        var path = new List<(int X, int Y)> { Unkey(goal) };
        var curr = goal;
        // Stops at the start, the only visited cell without a cameFrom entry.
        while (cameFrom.TryGetValue(curr, out var prev))
        {
            path.Add(Unkey(prev));
            curr = prev;
        }
        path.Reverse();

        // Collinear compression: keep turning points only, drop the straight runs between.
        var compressed = new List<(int X, int Y)> { path[0] };
        for (var i = 1; i < path.Count - 1; i++)
        {
            var (px, py) = path[i - 1];
            var (x, y) = path[i];
            var (nx, ny) = path[i + 1];
            // Keeps a cell only where the step direction changes. For example,
            // (0,0),(1,0),(2,0),(2,1) becomes (0,0),(2,0),(2,1).
            if ((nx - x != x - px) || (ny - y != y - py))
            {
                compressed.Add(path[i]);
            }
        }
        compressed.Add(path[^1]);
        return compressed;
    }
}
