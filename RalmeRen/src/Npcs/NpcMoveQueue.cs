using RalmeRen.Players;

namespace RalmeRen.Npcs;

/// <summary>Result of advancing a timed move queue for one tick.</summary>
public readonly record struct NpcMoveEvent(NpcMoveEventKind Kind, NpcMoveSegment Segment, Direction? Facing = null)
{
    /// <summary>
    /// Blocked events also count as finishing, so a segment with FinishedEvent reports it whether
    /// it arrived or was stopped.
    /// </summary>
    public bool FiresFinished => Kind != NpcMoveEventKind.Started && Segment.Options.HasFlag(NpcMoveOptions.FinishedEvent);
    /// <summary>
    /// A zero-length move has no facing (DirectionFor returns null), so it never turns the NPC.
    /// </summary>
    public bool AppliesDir => Kind == NpcMoveEventKind.Started && Facing.HasValue && Segment.Options.HasFlag(NpcMoveOptions.ApplyDir);
}

/// <summary>
/// Timed, ordered NPC/event movement. Segments are authored in tiles and advanced by enabled
/// render/update ticks. The server copy can step through tiles for solid checks; the client copy
/// mirrors elapsed/segment state and lets the server's positional packets correct authority hitches.
/// </summary>
public sealed class NpcMoveQueue
{
    /// <summary>
    /// Obstacles are probed every quarter tile along a step. A 3-tile move makes 12 probes.
    /// </summary>
    private const float BlockStepTiles = 0.25f;
    /// <summary>
    /// Bisection narrows the stop point to a 256th of one probe gap, about 0.001 tile for
    /// quarter-tile gaps.
    /// </summary>
    private const int BlockSearchIterations = 8;

    private readonly List<NpcMoveSegment> _segments = new();
    /// <summary>
    /// True once the head segment has begun. _fromX/_fromY and _elapsed then describe that segment
    /// only.
    /// </summary>
    private bool _active;
    private float _fromX;
    private float _fromY;
    private float _elapsed;

    public bool IsMoving => _segments.Count > 0;
    public int Count => _segments.Count;

    public void Clear()
    {
        _segments.Clear();
        _active = false;
        _elapsed = 0f;
    }

    /// <summary>Build or append a tile-relative move from the current route end.</summary>
    public NpcMoveSegment Move(float x, float y, float dx, float dy, float time, NpcMoveOptions options, out bool replaced, bool local = false)
    {
        // Append builds from the end of the queued route. Without it the move is relative to the
        // current position.
        var (fromX, fromY) = options.HasFlag(NpcMoveOptions.Append) ? EndTarget(x, y) : (x, y);
        // NaN, infinite or negative durations become 0, so the segment completes on its first
        // Advance.
        var segment = new NpcMoveSegment(
            fromX + dx,
            fromY + dy,
            float.IsFinite(time) ? MathF.Max(0f, time) : 0f,
            options,
            local);
        // Without Cache the whole route is replaced, even when Append chose the route end as the
        // origin.
        replaced = !options.HasFlag(NpcMoveOptions.Cache);
        if (replaced) Start(segment);
        else Enqueue(segment);
        return segment;
    }

    /// <summary>Replace the active route with one segment.</summary>
    public void Start(NpcMoveSegment segment)
    {
        // Resetting _active makes the next Advance capture a fresh start point.
        Clear();
        _segments.Add(segment);
    }

    /// <summary>Append a preauthored segment to the ordered route.</summary>
    public void Enqueue(NpcMoveSegment segment) => _segments.Add(segment);

    /// <summary>Route end in tiles, or the supplied position for an empty route.</summary>
    public (float X, float Y) EndTarget(float x, float y)
    {
        if (_segments.Count == 0) return (x, y);
        return (_segments[^1].ToX, _segments[^1].ToY);
    }

    /// <summary>Visible queued route. The first segment is trimmed when the hot loop resumes it.</summary>
    public IEnumerable<NpcMoveSegment> Remaining()
    {
        for (var i = 0; i < _segments.Count; i++)
        {
            var seg = _segments[i];
            // Resuming mid-segment should expose the unfinished remainder, not the original
            // duration. Later queued segments keep their authored duration.
            if (i == 0 && _active)
                seg = seg with { Duration = MathF.Max(0f, seg.Duration - _elapsed) };
            yield return seg;
        }
    }

    /// <summary>
    /// Advance queued segments by wall seconds. A blocking authority callback stops the current
    /// move and reports <see cref="NpcMoveEventKind.Blocked"/>.
    /// </summary>
    public void Advance(ref float x, ref float y, float deltaSeconds, Func<float, float, bool>? blocked, List<NpcMoveEvent> events)
    {
        // A negative delta is treated as no time passing.
        var remainingDt = MathF.Max(0f, deltaSeconds);
        // Leftover time carries into later segments, so one large delta can finish several
        // segments, each adding Started and Moved.
        while (_segments.Count > 0)
        {
            var segment = _segments[0];
            if (!_active)
            {
                // Interpolation starts from the actual position at first advance, not from where
                // the segment was authored.
                _active = true;
                _fromX = x;
                _fromY = y;
                _elapsed = 0f;
                events.Add(new NpcMoveEvent(NpcMoveEventKind.Started, segment,
                    DirectionFor(segment.ToX - x, segment.ToY - y)));
            }

            // Clamped to the segment's remaining time so the surplus stays in remainingDt for the
            // next segment.
            var step = MathF.Min(remainingDt, MathF.Max(0f, segment.Duration - _elapsed));
            _elapsed += step;
            remainingDt -= step;
            // Checked before dividing, so a zero duration never divides by zero. With Duration 2
            // and elapsed 0.5, t is 0.25.
            var done = _elapsed >= segment.Duration;
            var t = done ? 1f : _elapsed / segment.Duration;
            var targetX = done ? segment.ToX : _fromX + (segment.ToX - _fromX) * t;
            var targetY = done ? segment.ToY : _fromY + (segment.ToY - _fromY) * t;

            // On a block the entire queue is dropped and x/y stay at the last clear point
            // TryMoveClear found.
            if (segment.Options.HasFlag(NpcMoveOptions.BlockCheck) && blocked != null &&
                !TryMoveClear(ref x, ref y, targetX, targetY, blocked))
            {
                Clear();
                events.Add(new NpcMoveEvent(NpcMoveEventKind.Blocked, segment));
                return;
            }

            x = targetX;
            y = targetY;
            // Time ran out mid-segment. It stays active and resumes on the next call.
            if (!done) return;

            _segments.RemoveAt(0);
            _active = false;
            events.Add(new NpcMoveEvent(NpcMoveEventKind.Moved, segment));
        }
    }

    public static Direction? DirectionFor(float dx, float dy)
    {
        // Ties go horizontal: (1, -1) faces Right.
        if (MathF.Abs(dx) < 0.000001f && MathF.Abs(dy) < 0.000001f) return null;
        if (MathF.Abs(dx) >= MathF.Abs(dy)) return dx < 0f ? Direction.Left : Direction.Right;
        return dy < 0f ? Direction.Up : Direction.Down;
    }

    /// <summary>Blocking footprint in tiles: character image frame or custom shape.</summary>
    public static (float X, float Y, float Width, float Height) BlockFootprint(
        bool showCharacter,
        bool hasShape,
        float shapeX,
        float shapeY,
        float shapeW,
        float shapeH)
    {
        // Shape values are in pixels at 16 per tile, so a 32x16 shape is 2x1 tiles. The character
        // frame sits one tile down, 2 wide and 1 high.
        if (showCharacter) return (0f, 1f, 2f, 1f);
        if (hasShape && shapeW > 0f && shapeH > 0f)
            return (shapeX / 16f, shapeY / 16f, shapeW / 16f, shapeH / 16f);
        return (0f, 0f, 1f, 1f);
    }

    /// <summary>
    /// The shared footprint predicate used by client movement probes and server authority. Callers
    /// provide the already-anchored world rectangle; edge-to-edge contact is clear.
    /// </summary>
    public static bool TryGetBlockRect(
        bool blocking,
        bool showCharacter,
        bool hasShape,
        float shapeX,
        float shapeY,
        float shapeW,
        float shapeH,
        out (float X, float Y, float Width, float Height) rect)
    {
        rect = default;
        // Without a character or a positive-sized shape this reports nothing, so the 1x1 fallback
        // is never returned here.
        if (!blocking || (!showCharacter && (!hasShape || shapeW <= 0f || shapeH <= 0f))) return false;
        rect = BlockFootprint(showCharacter, hasShape, shapeX, shapeY, shapeW, shapeH);
        return true;
    }

    public static bool RectsOverlap(float ax, float ay, float aw, float ah, float bx, float by, float bw, float bh)
    {
        // Zero-sized rectangles are point sensors. Expand them to already-covered whole tiles only for
        // overlap, so generated single-tile links near the 0.001-tile epsilon are not cut off.
        if (aw <= 0f) { ax = MathF.Floor(ax); aw = 1f; }
        if (ah <= 0f) { ay = MathF.Floor(ay); ah = 1f; }
        // Overlap must exceed 0.001 tile. A 1-wide box at x 0 and one at x 1 only touch and stay
        // clear.
        return ax + 0.001f < bx + bw && bx + 0.001f < ax + aw &&
               ay + 0.001f < by + bh && by + 0.001f < ay + ah;
    }

    private static bool TryMoveClear(ref float x, ref float y, float toX, float toY, Func<float, float, bool> blocked)
    {
        // A start point already inside a block skips all checks, so an embedded entity can still
        // walk out.
        if (blocked(x, y)) return true;
        var dx = toX - x;
        var dy = toY - y;
        // At least one probe even for no movement. dx 1.1, dy 0.3 gives ceil(4.4) = 5 probes.
        var steps = Math.Max(1, (int)MathF.Ceiling(MathF.Max(MathF.Abs(dx), MathF.Abs(dy)) / BlockStepTiles));
        var lastClear = 0f;
        for (var i = 1; i <= steps; i++)
        {
            var step = (float)i / steps;
            if (!blocked(x + dx * step, y + dy * step)) { lastClear = step; continue; }
            var lo = lastClear;
            var hi = step;
            // lo always stays clear and hi always stays blocked.
            for (var iteration = 0; iteration < BlockSearchIterations; iteration++)
            {
                var mid = (lo + hi) / 2f;
                if (blocked(x + dx * mid, y + dy * mid)) hi = mid;
                else lo = mid;
            }
            // Moves only to the last clear fraction, which may be 0 and leave the position
            // unchanged.
            x += dx * lo;
            y += dy * lo;
            return false;
        }
        return true;
    }
}
