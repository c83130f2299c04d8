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
        Fill(start, 31, 11, 2, 1, Art.Door, LevelData.DefaultCollisionType);
        start.Links.Add(new LevelLink { X = 31, Y = 11, W = 2, H = 1, DestLevel = HouseLevel, DestX = 15, DestY = 26 });
        Fill(start, 63, 30, 1, 4, Art.Path, LevelData.DefaultCollisionType);
        start.Links.Add(new LevelLink { X = 63, Y = 30, W = 1, H = 4, DestLevel = GmapName, DestX = 2, DestY = 30 });
        Levels[StartLevel] = start;

        var house = Blank(32, 32, Art.Floor);
        Walls(house);
        Fill(house, 15, 31, 2, 1, Art.Door, LevelData.DefaultCollisionType);
        house.Links.Add(new LevelLink { X = 15, Y = 31, W = 2, H = 1, DestLevel = StartLevel, DestX = 31, DestY = 13 });
        Levels[HouseLevel] = house;

        Gmap = new GmapData { Width = 2, Height = 2, TilesetHint = Art.TilesetName, LevelNames = new string[4] };
        for (int row = 0; row < 2; row++)
            for (int col = 0; col < 2; col++)
            {
                string name = $"world_{col}_{row}.glvl";
                Gmap.LevelNames[row * 2 + col] = name;
                var member = Blank(SegSize, SegSize, (col + row) % 2 == 0 ? Art.Grass : Art.Flowers);
                Fill(member, 0, 15, SegSize, 2, Art.Path);
                Levels[name] = member;
            }
        // The way back to the start level, at the west edge of the top-left member.
        var first = Levels["world_0_0.glvl"];
        first.Links.Add(new LevelLink { X = 0, Y = 14, W = 1, H = 4, DestLevel = StartLevel, DestX = 60, DestY = 31 });
    }

    /// <summary>The link a touch at (x, y) of <paramref name="level"/> hits; in a gmap (x, y) are gmap-wide.</summary>
    public LevelLink? FindLink(string level, float x, float y)
    {
        if (level.Equals(GmapName, StringComparison.OrdinalIgnoreCase))
        {
            int col = (int)MathF.Floor(x / SegSize), row = (int)MathF.Floor(y / SegSize);
            if (col < 0 || row < 0 || col >= Gmap.Width || row >= Gmap.Height) return null;
            level = Gmap.NameAt(col, row);
            x -= col * SegSize;
            y -= row * SegSize;
        }
        return Levels.TryGetValue(level, out var data) ? data.Links.Find(l => l.Contains(x, y)) : null;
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
