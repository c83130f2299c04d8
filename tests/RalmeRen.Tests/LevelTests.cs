/*
 * Checks level and world-map data. A level is encoded, compressed, decompressed and decoded with
 * its layers, collision, per-layer tilesets, NPCs and links intact, and out-of-range tiles, links
 * leaving the level and malformed bytes are refused. Gmap tests round-trip a grid of level names,
 * convert between global and per-level coordinates and test collision across neighbouring levels.
 * A grid pathfinder is checked against a wall. Level and Gmap build fresh objects on every call,
 * so tests can change them freely.
 */
using RalmeRen.Levels;

namespace RalmeRen.Tests;

public class LevelTests
{
    /// <summary>
    /// Builds a two-layer level. In the first layer the first 20 tiles are 3, the rest are i mod 7,
    /// and the last tile is EmptyTile. The second layer uses a 2x2 overlay tileset, so its largest
    /// id is 4, against 256 for the 16x16 base tileset. Collision starts at the default type
    /// everywhere.
    /// </summary>
    private static LevelData Level(int w = 8, int h = 6)
    {
        var level = new LevelData { Width = (ushort)w, Height = (ushort)h, TilesetHint = "pics1", TilesetWidthTiles = 16, TilesetHeightTiles = 16 };
        var tiles = new ushort[w * h];
        for (var i = 0; i < tiles.Length; i++) tiles[i] = (ushort)(i < 20 ? 3 : i % 7);
        tiles[^1] = LevelData.EmptyTile;
        level.Layers.Add(tiles);
        level.Layers.Add(new ushort[w * h]);
        level.LayerTilesets.Add(new LayerTileset());
        level.LayerTilesets.Add(new LayerTileset { Hint = "overlay", WidthTiles = 2, HeightTiles = 2 });
        level.Collision = Enumerable.Repeat(LevelData.DefaultCollisionType, w * h).ToArray();
        level.Npcs.Add(new NpcData { Image = "door.png", X = 1.5f, Y = 2, ClientScript = "x()" });
        // The link spans the whole bottom row of the 8x6 level, so widening it to 9 makes it leave
        // the level.
        level.Links.Add(new LevelLink { DestLevel = "b.glvl", X = 0, Y = 5, W = 8, H = 1, KeepX = true, DestY = 3 });
        return level;
    }

    [Fact]
    public void Level_encodes_compresses_and_decodes_back()
    {
        var level = Level();
        level.SetCollision(2, 1, LevelData.BlockingType);
        var raw = LevelCodec.Encode(level);
        // Decompress needs the exact uncompressed length; a length one short is refused further
        // down.
        var back = LevelCodec.Decode(LevelCodec.Decompress(LevelCodec.Compress(raw), raw.Length));

        Assert.Equal(level.Layers, back.Layers);
        Assert.Equal(level.Collision, back.Collision);
        Assert.Equal(("overlay", 4), (back.TilesetOf(1).Hint, back.MaxTileId(1)));
        Assert.Equal(256, back.MaxTileId(0));
        Assert.Equal(("door.png", 1.5f, "x()"), (back.Npcs[0].Image, back.Npcs[0].X, back.Npcs[0].ClientScript));
        var link = back.Links[0];
        Assert.Equal(("b.glvl", true, false, 3f), (link.DestLevel, link.KeepX, link.KeepY, link.DestY));
        // Tile (2, 1) blocks, so a small rect inside it is blocked. TileType takes the tile under
        // fractional coordinates, so 2.9 still lands in tile 2, and it gives -1 outside the level.
        Assert.True(back.RectBlocked(2.5f, 1.5f, 0.2f, 0.2f));
        Assert.False(back.RectBlocked(3f, 1f, 1f, 1f)); // edge on the blocking tile's border
        Assert.Equal(LevelData.BlockingType, back.TileType(2.9f, 1f));
        Assert.Equal(-1, back.TileType(-0.5f, 0));
    }

    [Fact]
    public void Long_runs_split_into_packets_and_decode_exactly()
    {
        // A 300x300 layer of zeros forms one run far longer than one packet holds, ended by an
        // EmptyTile. The encoder must split that run and the decoder must rejoin it exactly.
        var level = new LevelData { Width = 300, Height = 300, TilesetWidthTiles = 1, TilesetHeightTiles = 1 };
        level.Layers.Add(new ushort[300 * 300]);
        level.Layers[0][^1] = LevelData.EmptyTile;
        Assert.Equal(level.Layers, LevelCodec.Decode(LevelCodec.Encode(level)).Layers);
    }

    [Fact]
    public void Bad_levels_are_refused()
    {
        var bad = Level();
        bad.Layers[0][0] = 256;                                  // beyond a 16x16 tileset
        Assert.Throws<InvalidDataException>(() => LevelCodec.Encode(bad));
        bad = Level();
        bad.Links[0].W = 9;                                      // leaves the level
        Assert.Throws<InvalidDataException>(() => LevelCodec.Encode(bad));
        var raw = LevelCodec.Encode(Level());
        // A trailing extra byte, a four-byte input with the wrong header and a wrong decompressed
        // length all throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => LevelCodec.Decode([.. raw, 0]));
        Assert.Throws<InvalidDataException>(() => LevelCodec.Decode("GLVX"u8.ToArray()));
        Assert.Throws<InvalidDataException>(() => LevelCodec.Decompress(LevelCodec.Compress(raw), raw.Length - 1));
    }

    /// <summary>
    /// A 2x2 map whose third cell has an empty name, which makes it a hole.
    /// </summary>
    private static GmapData Gmap() => new() { Width = 2, Height = 2, TilesetHint = "t", LevelNames = ["a.glvl", "b.glvl", "", "d.glvl"] };

    [Fact]
    public void Gmap_round_trips_and_maps_coordinates()
    {
        var gmap = GmapCodec.Decode(GmapCodec.Encode(Gmap()));
        Assert.Equal(Gmap().LevelNames, gmap.LevelNames);
        Assert.True(gmap.HasHoles());
        // Name lookup ignores case. d.glvl is the fourth cell, at column 1 row 1, so with 64-unit
        // levels local (10, 5) becomes global (74, 69). The reverse returns the stored lower-case
        // name.
        Assert.True(gmap.TryToGlobal("D.glvl", 10, 5, 64, 64, out var gx, out var gy));
        Assert.Equal((74f, 69f), (gx, gy));
        Assert.True(gmap.TryToLocal(gx, gy, 64, 64, out var name, out _, out _, out var lx, out _));
        Assert.Equal(("d.glvl", 10f), (name, lx));
        Assert.False(gmap.TryToLocal(10, 70, 64, 64, out _, out _, out _, out _, out _)); // the hole
        Assert.Equal([(1, 0), (1, 1)], gmap.Window(1, 0, 1).Where(c => c.Col == 1));

        // Names that differ only in case count as duplicates, and a name that climbs out of its
        // folder is refused.
        var dup = Gmap();
        dup.LevelNames[3] = "A.GLVL";
        Assert.Throws<InvalidDataException>(() => GmapCodec.Encode(dup));
        dup.LevelNames[3] = "../x.glvl";
        Assert.Throws<InvalidDataException>(() => GmapCodec.Encode(dup));
    }

    [Fact]
    public void Gmap_collision_spans_members_and_blocks_holes_and_edges()
    {
        // Levels are 4x4 on a 2x2 map. At gives open levels at (0,0) and (1,1) and a walled one at
        // (1,0) whose tile (0,0) is set to BlockingType. It gives null for the hole at (0,1), so a
        // rect from x 3.5 to 4.5 reaches that blocking tile.
        var open = new LevelData { Width = 4, Height = 4 };
        var walled = new LevelData { Width = 4, Height = 4, Collision = Enumerable.Repeat((byte)1, 16).ToArray() };
        walled.SetCollision(0, 0, LevelData.BlockingType);
        LevelData? At(int c, int r) => (c, r) switch { (0, 0) => open, (1, 0) => walled, (1, 1) => open, _ => null };

        Assert.False(GmapCollision.RectBlocked(1, 1, 3, 1, 4, 4, 2, 2, At));   // ends on the border
        Assert.True(GmapCollision.RectBlocked(3.5f, 0, 1, 1, 4, 4, 2, 2, At)); // reaches walled (0,0)
        Assert.False(GmapCollision.RectBlocked(4.5f, 1, 1, 1, 4, 4, 2, 2, At));
        Assert.True(GmapCollision.RectBlocked(1, 4.5f, 1, 1, 4, 4, 2, 2, At)); // hole
        // Negative and NaN coordinates are treated as blocked, like the area outside the map.
        Assert.True(GmapCollision.RectBlocked(-0.5f, 1, 1, 1, 4, 4, 2, 2, At));
        Assert.True(GmapCollision.RectBlocked(float.NaN, 1, 1, 1, 4, 4, 2, 2, At));
    }

    [Fact]
    public void Pathfinder_goes_around_walls_without_cutting_corners()
    {
        // A wall at x = 2 from y = 0 to 3; the way round is below it.
        bool Blocked(int x, int y) => x < 0 || y < 0 || x > 5 || y > 5 || (x == 2 && y <= 3);
        // The wall covers y 0 to 3 at x = 2, so the path from (0,0) to (4,0) has to dip to y >= 4.
        // Both endpoints are included.
        var path = GridPathfinder.Find(0, 0, 4, 0, Blocked)!;
        Assert.Equal((0, 0), path[0]);
        Assert.Equal((4, 0), path[^1]);
        Assert.DoesNotContain(path, p => Blocked(p.X, p.Y));
        Assert.Contains(path, p => p.Y >= 4);

        // With diagonals off, a clear straight row comes back as just its two ends.
        var straight = GridPathfinder.Find(0, 5, 5, 5, Blocked, new GridPathOptions { Diagonal = false });
        Assert.Equal([(0, 5), (5, 5)], straight);
        // A goal inside the wall gives null, and so does a search capped at 3 nodes.
        Assert.Null(GridPathfinder.Find(0, 0, 2, 0, Blocked));
        Assert.Null(GridPathfinder.Find(0, 0, 4, 0, Blocked, new GridPathOptions { MaxNodes = 3 }));
        // Diagonal steps need both side cells open.
        Assert.Null(GridPathfinder.Find(0, 0, 1, 1, (x, y) => (x, y) is (1, 0) or (0, 1) || x is < 0 or > 1 || y is < 0 or > 1));
    }
}
