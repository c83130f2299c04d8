using RalmeRen.Levels;
using Microsoft.Xna.Framework;

namespace GClient.Levels;

/// <summary>
/// The active map of the current session: the .gmap, which cell is the center, and the
/// cells actually loaded.
///
/// Cells are addressed by (column,row) on the grid, not by member name: the same file
/// tiled along the top and bottom sits in two slots, and names would collide.
/// </summary>
public sealed class GmapContext
{
    private const int TileSize = 16;
    private const int DataCacheCap = 50;

    public readonly string Name;
    public readonly GmapData Map;
    public readonly int SegW, SegH;
    public (int cx, int cy) Center = (-1, -1);
    public readonly Dictionary<(int Col, int Row), Level> Loaded = [];
    public readonly HashSet<(int Col, int Row)> Pending = [];
    public readonly string TilesetName;
    public readonly int WindowRadius;

    private readonly Dictionary<string, LevelData> _dataCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _dataCacheOrder = [];

    public GmapContext(string name, GmapData map, int segW, int segH, string tilesetName,
                       int windowRadius)
    {
        Name = name;
        Map = map;
        SegW = segW;
        SegH = segH;
        TilesetName = tilesetName;
        WindowRadius = windowRadius;
    }

    /// <summary>
    /// Map size in tiles, e.g. a 3×2 grid of 64×64 segments is 192×128.
    /// </summary>
    public int MaxX => Map.Width * SegW;
    public int MaxY => Map.Height * SegH;

    public Vector2 OriginPx(int col, int row) =>
        new(col * SegW * TileSize, row * SegH * TileSize);
    public Vector2 OriginTiles(int col, int row) => new(col * SegW, row * SegH);

    /// <summary>
    /// Floor rather than a cast, so negative global tiles land in column -1 instead of 0. For
    /// example, gx = -0.5 with SegW = 64 gives -1.
    /// </summary>
    public (int cx, int cy) CellAt(float gx, float gy) =>
        ((int)MathF.Floor(gx / SegW), (int)MathF.Floor(gy / SegH));

    /// <summary>Global tile to a position on the grid: the cell under it and the local
    /// tile inside that cell. False off the edge of the map.</summary>
    public bool TryResolve(float gx, float gy, out int col, out int row, out float lx, out float ly) =>
        Map.TryToLocal(gx, gy, SegW, SegH, out _, out col, out row, out lx, out ly);

    /// <summary>The cells within <see cref="WindowRadius"/> of a center cell.</summary>
    public IEnumerable<(int cx, int cy)> WindowCells((int cx, int cy) center) =>
        Map.Window(center.cx, center.cy, WindowRadius);

    /// <summary>Level at a global tile, or null if that cell isn't loaded.</summary>
    private Level? LevelAt(float gx, float gy, out float lx, out float ly)
    {
        if (TryResolve(gx, gy, out int col, out int row, out lx, out ly) &&
            Loaded.TryGetValue((col, row), out var level))
        {
            return level;
        }

        // The out values must be set on every path; they are meaningless when null is returned.
        lx = 0;
        ly = 0;
        return null;
    }

    /// <summary>A body rect against the map's collision. A rect crossing a cell boundary
    /// is tested against each loaded cell it touches.</summary>
    public bool RectBlocked(float x, float y, float w, float h) =>
        GmapCollision.RectBlocked(x, y, w, h, SegW, SegH, (int)Map.Width, (int)Map.Height,
            (col, row) => Loaded.TryGetValue((col, row), out var level) ? level.Data : null);

    public double GetTile(int layer, int x, int y)
    {
        var level = LevelAt(x, y, out float lx, out float ly);
        // -1 means no tile here: the cell is unloaded or off the map.
        if (level == null) return -1;
        var data = level.Data;
        int tx = (int)lx, ty = (int)ly;
        // Out-of-range layers or local tiles also give -1 instead of indexing past the data.
        return layer < 0 || layer >= data.Layers.Count ||
               tx < 0 || tx >= data.Width || ty < 0 || ty >= data.Height
            ? -1
            : data.GetTile(layer, tx, ty);
    }

    public double TileType(float x, float y) =>
        LevelAt(x, y, out float lx, out float ly)?.Data.TileType(lx, ly) ?? -1;

    public bool TryGetCached(string memberName, out LevelData data)
    {
        if (_dataCache.TryGetValue(memberName, out data!))
        {
            _dataCacheOrder.Remove(memberName);
            _dataCacheOrder.Add(memberName);
            return true;
        }
        return false;
    }

    public void CacheData(string memberName, LevelData data)
    {
        // The name's old position is removed first so it appears once in the order list. A
        // duplicate entry would later evict a live entry early.
        if (_dataCache.ContainsKey(memberName))
            _dataCacheOrder.Remove(memberName);
        _dataCache[memberName] = data;
        _dataCacheOrder.Add(memberName);
        // TryGetCached moves every hit to the end, so index 0 is always the least recently used
        // name. Eviction trims from the front until at most 50 remain, and caching a 51st name
        // drops the oldest.
        while (_dataCacheOrder.Count > DataCacheCap)
        {
            _dataCache.Remove(_dataCacheOrder[0]);
            _dataCacheOrder.RemoveAt(0);
        }
    }

    /// <summary>Forget a member's cached data, so its file gets fetched again next
    /// time.</summary>
    public void DropCached(string memberName)
    {
        if (_dataCache.Remove(memberName))
            _dataCacheOrder.Remove(memberName);
    }
}
