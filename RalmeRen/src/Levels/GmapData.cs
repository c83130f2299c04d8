namespace RalmeRen.Levels;

/// <summary>
/// A multi-level grid: a W×H rectangle of cells, each either a full authored
/// level (a world member) or a hole (no member).
/// </summary>
public sealed class GmapData
{
    /// <summary>
    /// Maximum number of cells per side of the grid.
    /// </summary>
    public const int MaxGridSide = 64;

    /// <summary>Bounding-box columns.</summary>
    public ushort Width;

    /// <summary>Bounding-box rows.</summary>
    public ushort Height;

    /// <summary>Name of the tileset world members were authored against (informational).</summary>
    public string TilesetHint = "";

    /// <summary>Name of the minimap image shown for the gmap.</summary>
    public string MapImage = "";

    /// <summary>
    /// Width×Height member names in row-major order (row*Width + col); ""
    /// marks a hole. Names are member file names ending in ".glvl".
    /// </summary>
    public string[] LevelNames = Array.Empty<string>();

    /// <summary>
    /// Row-major index without a bounds check. With Width 3, (2,1) gives index 5. A col of Width or
    /// more reads a cell in a later row instead of throwing, so callers must keep col &lt; Width.
    /// </summary>
    public string NameAt(int col, int row) => LevelNames[(row * Width) + col];

    /// <summary>
    /// Finds the cell holding a member by name (case-insensitive); returns
    /// false when no cell matches. Linear scan — a gmap has at most 64×64 cells.
    /// </summary>
    public bool TryFind(string levelName, out int col, out int row)
    {
        // Holes are skipped, so an empty name never matches. The first matching cell wins.
        for (var i = 0; i < LevelNames.Length; i++)
        {
            if (LevelNames[i].Length != 0 && string.Equals(LevelNames[i], levelName, StringComparison.OrdinalIgnoreCase))
            {
                // Reverses the row-major index. With Width 3, i 5 gives col 2, row 1.
                col = i % Width;
                row = i / Width;
                return true;
            }
        }
        col = -1;
        row = -1;
        return false;
    }

    /// <summary>True when any cell is a hole.</summary>
    public bool HasHoles()
    {
        foreach (var name in LevelNames)
        {
            if (name.Length == 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Converts a member-local position into gmap-global coordinates: adds the
    /// member's cell origin. Returns false when the member is not in this gmap.
    /// Pure data, so it is callable from either side.
    /// </summary>
    public bool TryToGlobal(string levelName, float lx, float ly,
        int segWidth, int segHeight,
        out float gx, out float gy)
    {
        if (!TryFind(levelName, out var col, out var row))
        {
            gx = 0;
            gy = 0;
            return false;
        }
        // The local position is not range-checked. With segment size 64, member cell (1,2) and
        // local (10,5), the result is (74,133).
        gx = (col * segWidth) + lx;
        gy = (row * segHeight) + ly;
        return true;
    }

    /// <summary>
    /// Converts a gmap-global position into a member's local position: resolves
    /// the member from the gmap. Returns false when the point is outside the
    /// grid bounds or in a hole. Pure data, so it is callable from either side.
    /// </summary>
    public bool TryToLocal(float gx, float gy,
        int segWidth, int segHeight,
        out string levelName,
        out int col, out int row,
        out float lx, out float ly)
    {
        // Non-finite coordinates map to -1 so they fall through as a miss;
        // this keeps the int casts defined.
        levelName = "";
        lx = 0;
        ly = 0;
        // Floor rather than a cast, so gx -0.5 gives col -1 and is rejected. Truncation would give
        // 0 and wrongly land in column 0.
        col = float.IsFinite(gx) ? (int)MathF.Floor(gx / segWidth) : -1;
        row = float.IsFinite(gy) ? (int)MathF.Floor(gy / segHeight) : -1;
        if (col < 0 || col >= Width || row < 0 || row >= Height)
        {
            return false;
        }
        var name = NameAt(col, row);
        if (name.Length == 0)
        {
            return false; // hole
        }
        levelName = name;
        // With segWidth 64 and gx 74, col is 1 and lx is 10.
        lx = gx - (col * segWidth);
        ly = gy - (row * segHeight);
        return true;
    }

    /// <summary>
    /// The gmap's world extent in gmap-global pixels: the bounding-box size
    /// times the segment size.
    /// </summary>
    public (int WidthPx, int HeightPx) Bounds(int segWidth, int segHeight)
        => (Width * segWidth, Height * segHeight);

    /// <summary>
    /// Square cell window centered on a cell, clipped to the grid. Holes
    /// are still yielded; callers skip names they have no member for.
    /// </summary>
    public IEnumerable<(int Col, int Row)> Window(int centerCol, int centerRow, int radius)
    {
        // A center outside the grid or a negative radius can leave min > max, which yields
        // nothing. A radius of 0 yields only the center.
        var minCol = Math.Max(0, centerCol - radius);
        var maxCol = Math.Min(Width - 1, centerCol + radius);
        var minRow = Math.Max(0, centerRow - radius);
        var maxRow = Math.Min(Height - 1, centerRow + radius);
        for (var row = minRow; row <= maxRow; row++)
        {
            for (var col = minCol; col <= maxCol; col++)
            {
                yield return (col, row);
            }
        }
    }
}
