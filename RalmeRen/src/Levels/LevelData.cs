using System;
using System.Collections.Generic;

namespace RalmeRen.Levels;

/// <summary>
/// Size in tiles of one layer's tileset. Ids on that layer must be below WidthTiles x HeightTiles.
/// </summary>
public sealed class LayerTileset
{
    public ushort WidthTiles;
    public ushort HeightTiles;
    /// <summary>Tileset name of the layer; empty inherits the level tileset.</summary>
    public string Hint = "";
}

public sealed class LevelLink
{
    /// <summary>
    /// The rect is in whole tiles. Contains treats it as half-open, so a point on the right or
    /// bottom edge is outside.
    /// </summary>
    public ushort X, Y, W, H;
    public bool KeepX, KeepY;
    public float DestX, DestY;
    public string DestLevel = "";

    public bool IsValidIn(int width, int height) =>
        DestLevel.Length > 0 && W > 0 && H > 0
        && X + W <= width && Y + H <= height
        && float.IsFinite(DestX) && float.IsFinite(DestY);

    /// <summary>
    /// Shallow copy. Every field is a value type or a string, so the copy shares no mutable state.
    /// </summary>
    public LevelLink Clone() => (LevelLink)MemberwiseClone();

    public bool Contains(float x, float y) =>
        x >= X && x < X + W && y >= Y && y < Y + H;
}

public sealed class NpcData
{
    public string Image = "";
    public float X, Y;
    public string ClientScript = "";
    public string ServerScript = "";
}

/// <summary>
/// A level's tile grids and metadata. Cells store a tile id into the layer's tileset; ids
/// are u16 with 0xFFFF meaning empty.
/// </summary>
public sealed class LevelData
{
    public const ushort EmptyTile = 0xFFFF;
    public const byte DefaultCollisionType = 1;
    /// <summary>Collision type that blocks movement.</summary>
    public const byte BlockingType = 22;
    public const int MaxTileCount = 1 << 20;

    public ushort Width;
    public ushort Height;
    /// <summary>Tileset hint of the level; may be empty.</summary>
    public string TilesetHint = "";
    public ushort TilesetWidthTiles;
    public ushort TilesetHeightTiles;
    public List<ushort[]> Layers = [];
    /// <summary>Per-layer tileset, parallel to Layers.</summary>
    public List<LayerTileset> LayerTilesets = [];
    /// <summary>One byte per tile, row-major like the grids. Empty means type 1 everywhere.</summary>
    public byte[] Collision = [];
    public List<NpcData> Npcs = [];
    public List<LevelLink> Links = [];

    /// <summary>
    /// The stored entry is returned only when it names its own tileset. Otherwise a new object with
    /// the level dimensions comes back, and changes made to it are not kept.
    /// </summary>
    public LayerTileset TilesetOf(int layer) =>
        layer >= 0 && layer < LayerTilesets.Count && LayerTilesets[layer].Hint.Length > 0
            ? LayerTilesets[layer]
            : new LayerTileset { WidthTiles = TilesetWidthTiles, HeightTiles = TilesetHeightTiles };

    public int MaxTileId(int layer)
    {
        var ts = TilesetOf(layer);
        return ts.WidthTiles * ts.HeightTiles;
    }

    /// <summary>
    /// Row-major indexing: in a 64-wide level, (3,2) is cell 2*64+3 = 131.
    /// </summary>
    public ushort GetTile(int layer, int x, int y) => Layers[layer][y * Width + x];

    public void SetTile(int layer, int x, int y, ushort id) => Layers[layer][y * Width + x] = id;

    public byte GetCollision(int x, int y) => Collision.Length > 0 ? Collision[y * Width + x] : DefaultCollisionType;

    /// <summary>
    /// Requires a full-size Collision array; the empty "type 1 everywhere" form is not expanded
    /// here.
    /// </summary>
    public void SetCollision(int x, int y, byte type) => Collision[y * Width + x] = type;

    /// <summary>True when the box is not finite, leaves the level, or touches a tile of type <see cref="BlockingType"/>.</summary>
    public bool RectBlocked(float x, float y, float w, float h)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(w) || !float.IsFinite(h))
            return true;

        // The epsilon shrinks the box so an edge lying exactly on a tile boundary does not reach
        // the next tile. For example, x=2 with w=1 covers only column 2 (floor 2.001 to floor
        // 2.999).
        int left = (int)MathF.Floor(x + CollisionEpsilon);
        int top = (int)MathF.Floor(y + CollisionEpsilon);
        // Max keeps at least one tile when w or h is zero, negative or below twice the epsilon.
        int right = Math.Max(left, (int)MathF.Floor(x + w - CollisionEpsilon));
        int bottom = Math.Max(top, (int)MathF.Floor(y + h - CollisionEpsilon));
        // Leaving the grid counts as blocked even when there is no collision data.
        if (left < 0 || top < 0 || right >= Width || bottom >= Height)
            return true;
        // An empty Collision means type 1 everywhere, which never equals BlockingType.
        if (Collision.Length == 0)
            return false;

        for (int cy = top; cy <= bottom; cy++)
            for (int cx = left; cx <= right; cx++)
                if (Collision[cy * Width + cx] == BlockingType)
                    return true;
        return false;
    }

    public const float CollisionEpsilon = 0.001f;

    /// <summary>Collision type of the tile containing the point, or -1 off any tile.</summary>
    public int TileType(float x, float y)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y))
            return -1;
        // Floor rather than a cast, so -0.5 gives tile -1 (off the level) instead of 0.
        int tx = (int)MathF.Floor(x), ty = (int)MathF.Floor(y);
        if (tx < 0 || tx >= Width || ty < 0 || ty >= Height)
            return -1;
        return GetCollision(tx, ty);
    }
}
