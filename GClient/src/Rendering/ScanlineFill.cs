/*
 * Converts polygons, ellipses, elliptical rings and lines into (row, x0, x1) pixel runs, each
 * clipped to a rectangle and appended to a caller-owned list that is never cleared. Polygon finds
 * edge crossings at each row's pixel centre, sorts them and pairs them even-odd; ellipses and
 * rings take their chord width per row from HalfWidth. Wide lines become a capsule outline that
 * Polygon then fills, while thin lines step through Bresenham. Every run passes through AddSpan or
 * AddPixels, which round to pixel centres and clip.
 */
using System.Runtime.CompilerServices;

namespace GClient.Rendering;

/// <summary>
/// Turns shapes into horizontal pixel spans, filled even-odd and sampled at pixel centres.
/// </summary>
public static class ScanlineFill
{
    /// <summary>
    /// Per-thread scratch list of crossings, reused by every row so Polygon allocates it only once
    /// per thread.
    /// </summary>
    [ThreadStatic] private static List<float>? _xs;

    /// <summary>
    /// Right and Bottom are exclusive: AddPixels keeps rows below Bottom and columns up to Right -
    /// 1.
    /// </summary>
    public readonly record struct Clip(int Left, int Top, int Right, int Bottom);

    /// <summary>
    /// xy holds interleaved x,y pairs; contourEnds holds each contour's exclusive end vertex index,
    /// and null means one contour.
    /// </summary>
    public static void Polygon(IReadOnlyList<float> xy, IReadOnlyList<int>? contourEnds, Clip clip, List<(int row, int x0, int x1)> spans)
    {
        var count = xy.Count / 2;
        if (count < 3) return;

        var top = float.MaxValue;
        var bottom = float.MinValue;
        for (var i = 0; i < count; i++)
        {
            top = MathF.Min(top, xy[i * 2 + 1]);
            bottom = MathF.Max(bottom, xy[i * 2 + 1]);
        }

        // Rows whose centre lies in [top, bottom): top 2.3 gives first row 2 (centre 2.5), bottom
        // 5.5 gives last row 4, since centre 5.5 is excluded.
        var first = Math.Max((int)MathF.Ceiling(top - 0.5f), clip.Top);
        var last = Math.Min((int)MathF.Ceiling(bottom - 0.5f) - 1, clip.Bottom - 1);
        var xs = _xs ??= [];

        for (var row = first; row <= last; row++)
        {
            // Sample at pixel centres so touching an integer never counts twice.
            var y = row + 0.5f;
            xs.Clear();

            var contours = contourEnds == null ? 1 : contourEnds.Count;
            var start = 0;
            for (var c = 0; c < contours; c++)
            {
                var end = contourEnds == null ? count : contourEnds[c];
                var a = end - 1;
                // a trails b and starts at the contour's last vertex, so the closing edge is
                // included.
                for (var b = start; b < end; a = b++)
                {
                    float x0 = xy[a * 2], y0 = xy[a * 2 + 1];
                    float x1 = xy[b * 2], y1 = xy[b * 2 + 1];
                    // Half-open test: exactly one endpoint must be at or below y, so horizontal
                    // edges never divide by zero and a shared vertex counts once.
                    if (y0 <= y != y1 <= y) xs.Add(x0 + (y - y0) / (y1 - y0) * (x1 - x0));
                }
                start = end;
            }

            xs.Sort();
            // Sorted crossings pair up into inside intervals; an unpaired last crossing is
            // dropped.
            for (var i = 0; i + 1 < xs.Count; i += 2)
                AddSpan(spans, row, xs[i], xs[i + 1], clip);
        }
    }

    public static void Ellipse(float cx, float cy, float rx, float ry, Clip clip, List<(int row, int x0, int x1)> spans)
    {
        // Negated comparisons also reject NaN radii.
        if (!(rx > 0f) || !(ry > 0f)) return;

        var first = Math.Max((int)MathF.Ceiling(cy - ry - 0.5f), clip.Top);
        var last = Math.Min((int)MathF.Ceiling(cy + ry - 0.5f) - 1, clip.Bottom - 1);

        for (var row = first; row <= last; row++)
        {
            var half = HalfWidth(row + 0.5f - cy, rx, ry);
            if (half > 0f) AddSpan(spans, row, cx - half, cx + half, clip);
        }
    }

    public static void EllipseRing(float cx, float cy, float rx, float ry, float thickness, Clip clip, List<(int row, int x0, int x1)> spans)
    {
        var half = MathF.Max(thickness, 0f) / 2f;
        float outerX = rx + half, outerY = ry + half;
        float innerX = rx - half, innerY = ry - half;
        // When the stroke is at least as wide as the radius, the hole vanishes and the solid outer
        // ellipse is drawn.
        if (innerX <= 0f || innerY <= 0f)
        {
            Ellipse(cx, cy, outerX, outerY, clip, spans);
            return;
        }

        var first = Math.Max((int)MathF.Ceiling(cy - outerY - 0.5f), clip.Top);
        var last = Math.Min((int)MathF.Ceiling(cy + outerY - 0.5f) - 1, clip.Bottom - 1);

        for (var row = first; row <= last; row++)
        {
            var dy = row + 0.5f - cy;
            var outer = HalfWidth(dy, outerX, outerY);
            if (outer <= 0f) continue;

            var inner = HalfWidth(dy, innerX, innerY);
            // Rows above or below the inner ellipse get the whole outer chord.
            if (inner <= 0f) { AddSpan(spans, row, cx - outer, cx + outer, clip); continue; }

            AddSpan(spans, row, cx - outer, cx - inner, clip);
            AddSpan(spans, row, cx + inner, cx + outer, clip);
        }
    }

    public static void Line(float x0, float y0, float x1, float y1, float width, Clip clip, List<(int row, int x0, int x1)> spans)
    {
        // Thin lines use Bresenham on floored coordinates; wider ones become a capsule through the
        // centres of the end pixels.
        if (width <= 1f)
        {
            Bresenham((int)MathF.Floor(x0), (int)MathF.Floor(y0), (int)MathF.Floor(x1), (int)MathF.Floor(y1), clip, spans);
            return;
        }

        var ax = MathF.Floor(x0) + 0.5f;
        var ay = MathF.Floor(y0) + 0.5f;
        var bx = MathF.Floor(x1) + 0.5f;
        var by = MathF.Floor(y1) + 0.5f;

        var xy = new List<float>();
        Capsule(ax, ay, bx, by, width / 2f, xy);
        Polygon(xy, null, clip, spans);
    }

    public static void Capsule(float ax, float ay, float bx, float by, float r, List<float> xy)
    {
        var angle = MathF.Atan2(by - ay, bx - ax);
        // Sample around each end so the outline stays round.
        var segments = Math.Clamp((int)MathF.Ceiling(MathF.PI * r / 2f), 4, 64);
        // The arc around b runs from angle - 90° to angle + 90° and the arc around a continues
        // from there, which closes one outline.
        for (var i = 0; i <= segments; i++)
        {
            var a = angle - MathF.PI / 2f + MathF.PI * i / segments;
            xy.Add(bx + MathF.Cos(a) * r);
            xy.Add(by + MathF.Sin(a) * r);
        }
        for (var i = 0; i <= segments; i++)
        {
            var a = angle + MathF.PI / 2f + MathF.PI * i / segments;
            xy.Add(ax + MathF.Cos(a) * r);
            xy.Add(ay + MathF.Sin(a) * r);
        }
    }

    private static void Bresenham(int x0, int y0, int x1, int y1, Clip clip, List<(int row, int x0, int x1)> spans)
    {
        var dx = Math.Abs(x1 - x0);
        var sx = x0 < x1 ? 1 : -1;
        var dy = -Math.Abs(y1 - y0);
        var sy = y0 < y1 ? 1 : -1;
        var err = dx + dy;

        // Several pixels can share a row; merge the run so only one span per
        // row ever reaches the buffer.
        var row = y0;
        var left = x0;
        var right = x0;
        while (true)
        {
            // Stops before stepping, so the final AddPixels call flushes the row that holds the
            // endpoint.
            if (x0 == x1 && y0 == y1) break;

            var e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }

            if (y0 == row)
            {
                left = Math.Min(left, x0);
                right = Math.Max(right, x0);
                continue;
            }

            AddPixels(spans, row, left, right, clip);
            row = y0;
            left = x0;
            right = x0;
        }

        AddPixels(spans, row, left, right, clip);
    }

    private static float HalfWidth(float dy, float rx, float ry)
    {
        // From the ellipse equation: rx = 4, ry = 2, dy = 1 gives v = 0.75 and a half width of
        // about 3.46.
        var v = 1f - dy * dy / (ry * ry);
        return v > 0f ? rx * MathF.Sqrt(v) : 0f;
    }

    private static void AddSpan(List<(int row, int x0, int x1)> spans, int row, float left, float right, Clip clip)
    {
        // Keeps pixels whose centre lies in [left, right): 1.2 to 4.5 gives pixels 1..3, because
        // pixel 4's centre 4.5 is excluded.
        var x0 = (int)MathF.Ceiling(left - 0.5f);
        var x1 = (int)MathF.Ceiling(right - 0.5f) - 1;
        AddPixels(spans, row, x0, x1, clip);
    }

    private static void AddPixels(List<(int row, int x0, int x1)> spans, int row, int x0, int x1, Clip clip)
    {
        // Drops rows outside the clip, then clamps the columns; a run left empty by clamping is
        // not added.
        if (row < clip.Top || row >= clip.Bottom) return;

        x0 = Math.Max(x0, clip.Left);
        x1 = Math.Min(x1, clip.Right - 1);
        if (x1 >= x0) spans.Add((row, x0, x1));
    }
}
