// Stand-in for a game server's level folder: the levels and the .gmap it serves, built in code
// with the shared level model and encoded with LevelCodec / GmapCodec.
using RalmeRen.Levels;

namespace GClient.StandIns;

public sealed class World
{
    public const string StartLevel = "start.glvl";
    public const string HouseLevel = "house.glvl";
    public const string GmapName = "world.gmap";
    public const int SegSize = 32;
    public const int GmapSize = 3;

    public readonly Dictionary<string, LevelData> Levels = new(StringComparer.OrdinalIgnoreCase);
    public readonly GmapData Gmap;

    public World()
    {
        var start = Blank(64, 64, Art.Grass);
        Walls(start);
        Fill(start, 4, 31, 56, 2, Art.Path);
        Fill(start, 31, 12, 2, 50, Art.Path);
        Fill(start, 44, 40, 8, 6, Art.Water, LevelData.BlockingType);
        Fill(start, 10, 44, 6, 4, Art.Flowers);
        Fill(start, 26, 6, 12, 6, Art.Wall, LevelData.BlockingType);     // a house front
        // Doors are 4 tiles wide: a 2-tile footprint has to fit through without pixel alignment.
        Fill(start, 30, 11, 4, 1, Art.Door, LevelData.DefaultCollisionType);
        start.Links.Add(new LevelLink { X = 30, Y = 11, W = 4, H = 1, DestLevel = HouseLevel, DestX = 15, DestY = 26 });
        Fill(start, 63, 30, 1, 4, Art.Path, LevelData.DefaultCollisionType);
        start.Links.Add(new LevelLink { X = 63, Y = 30, W = 1, H = 4, DestLevel = GmapName, DestX = 2, DestY = 30 });
        Levels[StartLevel] = start;

        var house = Blank(32, 32, Art.Floor);
        Walls(house);
        Fill(house, 14, 31, 4, 1, Art.Door, LevelData.DefaultCollisionType);
        house.Links.Add(new LevelLink { X = 14, Y = 31, W = 4, H = 1, DestLevel = StartLevel, DestX = 31, DestY = 13 });
        Levels[HouseLevel] = house;

        // 3×3 members: with a window radius of 1, walking east or south streams cells in and out.
        Gmap = new GmapData { Width = GmapSize, Height = GmapSize, TilesetHint = Art.TilesetName, LevelNames = new string[GmapSize * GmapSize] };
        for (int row = 0; row < GmapSize; row++)
            for (int col = 0; col < GmapSize; col++)
            {
                string name = $"world_{col}_{row}.glvl";
                Gmap.LevelNames[row * GmapSize + col] = name;
                var member = Blank(SegSize, SegSize, (col + row) % 2 == 0 ? Art.Grass : Art.Flowers);
                Fill(member, 0, 15, SegSize, 2, Art.Path);
                Levels[name] = member;
            }
        // The way back to the start level, at the west edge of the top-left member: 2 wide, as the
        // touch point is 1 tile right of a player who cannot stand left of x = 0.
        var first = Levels["world_0_0.glvl"];
        first.Links.Add(new LevelLink { X = 0, Y = 14, W = 2, H = 4, DestLevel = StartLevel, DestX = 60, DestY = 31 });
    }

    /// <summary>The link a touch at (x, y) of <paramref name="level"/> hits; in a gmap (x, y) are gmap-wide.</summary>
    public LevelLink? FindLink(string level, float x, float y) =>
        Resolve(level, x, y) is { } at ? at.Data.Links.Find(l => l.Contains(at.X, at.Y)) : null;

    /// <summary>The level under (x, y) of <paramref name="level"/> with (x, y) in its own tiles: in a
    /// gmap the member there, else the level itself; null when there is none.</summary>
    public (string Name, LevelData Data, float X, float Y)? Resolve(string level, float x, float y)
    {
        if (level.Equals(GmapName, StringComparison.OrdinalIgnoreCase))
        {
            int col = (int)MathF.Floor(x / SegSize), row = (int)MathF.Floor(y / SegSize);
            if (col < 0 || row < 0 || col >= Gmap.Width || row >= Gmap.Height) return null;
            level = Gmap.NameAt(col, row);
            x -= col * SegSize;
            y -= row * SegSize;
        }
        return Levels.TryGetValue(level, out var data) ? (level, data, x, y) : null;
    }

    private static LevelData Blank(ushort w, ushort h, ushort tile)
    {
        var level = new LevelData
        {
            Width = w, Height = h,
            TilesetWidthTiles = Art.TilesetTiles, TilesetHeightTiles = Art.TilesetTiles,
            Collision = new byte[w * h],
        };
        var layer = new ushort[w * h];
        Array.Fill(layer, tile);
        level.Layers.Add(layer);
        level.LayerTilesets.Add(new LayerTileset { WidthTiles = Art.TilesetTiles, HeightTiles = Art.TilesetTiles });
        Array.Fill(level.Collision, LevelData.DefaultCollisionType);
        return level;
    }

    private static void Walls(LevelData level)
    {
        Fill(level, 0, 0, level.Width, 1, Art.Wall, LevelData.BlockingType);
        Fill(level, 0, level.Height - 1, level.Width, 1, Art.Wall, LevelData.BlockingType);
        Fill(level, 0, 0, 1, level.Height, Art.Wall, LevelData.BlockingType);
        Fill(level, level.Width - 1, 0, 1, level.Height, Art.Wall, LevelData.BlockingType);
    }

    private static void Fill(LevelData level, int x, int y, int w, int h, ushort tile, byte? collision = null)
    {
        for (int yy = y; yy < y + h; yy++)
            for (int xx = x; xx < x + w; xx++)
            {
                level.SetTile(0, xx, yy, tile);
                if (collision is { } c) level.SetCollision(xx, yy, c);
            }
    }
}
