// Stand-in for the game servers' art folder: placeholder images (tileset, head, body, arrow) drawn
// in code and encoded as PNG, served when the data folder has no file of that name.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using RalmeRen.Players;

namespace GClient.StandIns;

public static class Art
{
    /// <summary>Tileset name every generated level uses; 8×8 tiles of 16 px.</summary>
    public const string TilesetName = "tiles.png";
    public const int TilesetTiles = 8;

    /// <summary>Tile ids in the generated tileset.</summary>
    public const ushort Grass = 0, Path = 1, Water = 2, Wall = 3, Floor = 4, Door = 5, Flowers = 6, Painted = 7;

    /// <summary>Body sheet colours that the client recolours with the player colours (skin, coat, sleeves, shoes, belt).</summary>
    public static readonly (byte R, byte G, byte B)[] BodyKeys =
        PlayerColors.KeyColors.Select(k => (k.R, k.G, k.B)).ToArray();

    /// <summary>Relative path → PNG bytes of every generated image.</summary>
    public static Dictionary<string, byte[]> Generate() => new()
    {
        ["images/" + TilesetName] = Tileset(),
        ["heads/head0.png"] = Head((90, 50, 20)),
        ["heads/head1.png"] = Head((230, 200, 90)),   // fair hair, for sethead
        ["bodies/body.png"] = Body(),
        ["images/arrow.png"] = Arrow(),
        ["images/sign.png"] = Sign(),
        ["sounds/step.wav"] = Step(),
    };

    /// <summary>A short, quiet tick: 16-bit mono PCM WAV at 22050 Hz.</summary>
    private static byte[] Step()
    {
        const int Rate = 22050, Samples = Rate / 25;
        var wav = new MemoryStream();
        var w = new BinaryWriter(wav);
        w.Write("RIFF"u8); w.Write(36 + Samples * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(Samples * 2);
        for (int i = 0; i < Samples; i++)
            w.Write((short)(Math.Sin(i * 2 * Math.PI * 180 / Rate) * 3000 * (1 - i / (double)Samples)));
        return wav.ToArray();
    }

    private static byte[] Tileset()
    {
        var img = new Image(TilesetTiles * 16, TilesetTiles * 16);
        (byte, byte, byte)[] fill =
            [(70, 150, 60), (196, 170, 110), (50, 90, 200), (110, 110, 120), (150, 100, 60), (60, 40, 30), (70, 150, 60), (220, 60, 200)];
        for (int t = 0; t < TilesetTiles * TilesetTiles; t++)
        {
            int tx = t % TilesetTiles * 16, ty = t / TilesetTiles * 16;
            var c = fill[t % fill.Length];
            img.Rect(tx, ty, 16, 16, c);
            switch (t % fill.Length)
            {
                case Grass: img.Rect(tx + 3, ty + 5, 1, 2, (50, 120, 45)); img.Rect(tx + 11, ty + 10, 1, 2, (50, 120, 45)); break;
                case Water: img.Rect(tx + 2, ty + 6, 6, 1, (120, 160, 240)); img.Rect(tx + 8, ty + 11, 6, 1, (120, 160, 240)); break;
                case Wall: img.Rect(tx, ty + 7, 16, 1, (80, 80, 90)); img.Rect(tx + 7, ty, 1, 7, (80, 80, 90)); img.Rect(tx + 3, ty + 8, 1, 8, (80, 80, 90)); break;
                case Floor: img.Rect(tx, ty + 5, 16, 1, (120, 80, 45)); img.Rect(tx, ty + 11, 16, 1, (120, 80, 45)); break;
                case Door: img.Rect(tx + 2, ty + 2, 12, 12, (230, 200, 60)); img.Rect(tx + 4, ty + 4, 8, 8, (60, 40, 30)); break;
                case Flowers: img.Rect(tx + 4, ty + 4, 2, 2, (240, 240, 60)); img.Rect(tx + 10, ty + 9, 2, 2, (240, 80, 80)); break;
            }
        }
        return img.ToPng();
    }

    /// <summary>Four 32×32 heads in <see cref="RalmeRen.Players.Direction"/> order (up, left, down, right).</summary>
    private static byte[] Head((byte R, byte G, byte B) hair)
    {
        var img = new Image(128, 32);
        for (int d = 0; d < 4; d++)
        {
            int x = d * 32;
            img.Ellipse(x + 16, 17, 11, 11, BodyKeys[0]);
            img.Rect(x + 6, 5, 20, d == 0 ? 20 : 7, hair);   // hair; all hair seen from behind
            if (d == 2) { img.Rect(x + 11, 16, 3, 3, (0, 0, 0)); img.Rect(x + 18, 16, 3, 3, (0, 0, 0)); }
            if (d == 1) img.Rect(x + 8, 16, 3, 3, (0, 0, 0));
            if (d == 3) img.Rect(x + 21, 16, 3, 3, (0, 0, 0));
        }
        return img.ToPng();
    }

    /// <summary>Bodies 32×32 per direction; row 0 standing, rows 1 and 2 the two walking steps.</summary>
    private static byte[] Body()
    {
        var img = new Image(128, 96);
        for (int row = 0; row < 3; row++)
            for (int d = 0; d < 4; d++)
            {
                int x = d * 32, y = row * 32;
                img.Rect(x + 9, y + 2, 14, 16, BodyKeys[1]);          // coat
                img.Rect(x + 5, y + 3, 4, 12, BodyKeys[2]);           // sleeves
                img.Rect(x + 23, y + 3, 4, 12, BodyKeys[2]);
                img.Rect(x + 9, y + 14, 14, 3, BodyKeys[4]);          // belt
                int step = row == 0 ? 0 : row == 1 ? 3 : -3;
                img.Rect(x + 10, y + 18, 5, 9 + step, (40, 40, 80));  // legs
                img.Rect(x + 17, y + 18, 5, 9 - step, (40, 40, 80));
                img.Rect(x + 9, y + 26 + step, 7, 4, BodyKeys[3]);    // shoes
                img.Rect(x + 16, y + 26 - step, 7, 4, BodyKeys[3]);
            }
        return img.ToPng();
    }

    private static byte[] Arrow()
    {
        var img = new Image(16, 16);
        img.Rect(2, 7, 10, 2, (120, 80, 40));
        img.Rect(11, 5, 3, 6, (200, 200, 210));
        img.Rect(1, 5, 2, 6, (240, 240, 240));
        return img.ToPng();
    }

    private static byte[] Sign()
    {
        var img = new Image(32, 32);
        img.Rect(14, 16, 4, 16, (110, 70, 40));
        img.Rect(2, 2, 28, 16, (170, 120, 70));
        img.Rect(6, 7, 20, 2, (60, 40, 20));
        img.Rect(6, 11, 14, 2, (60, 40, 20));
        return img.ToPng();
    }

    /// <summary>A small RGBA canvas with just the drawing the placeholders need.</summary>
    private sealed class Image(int width, int height)
    {
        private readonly byte[] _rgba = new byte[width * height * 4];

        public void Rect(int x, int y, int w, int h, (byte R, byte G, byte B) c)
        {
            for (int yy = Math.Max(0, y); yy < Math.Min(height, y + h); yy++)
                for (int xx = Math.Max(0, x); xx < Math.Min(width, x + w); xx++)
                    Set(xx, yy, c);
        }

        public void Ellipse(int cx, int cy, int rx, int ry, (byte R, byte G, byte B) c)
        {
            for (int y = cy - ry; y <= cy + ry; y++)
                for (int x = cx - rx; x <= cx + rx; x++)
                {
                    float dx = (x - cx) / (float)rx, dy = (y - cy) / (float)ry;
                    if (dx * dx + dy * dy <= 1f && x >= 0 && y >= 0 && x < width && y < height) Set(x, y, c);
                }
        }

        private void Set(int x, int y, (byte R, byte G, byte B) c)
        {
            int i = (y * width + x) * 4;
            (_rgba[i], _rgba[i + 1], _rgba[i + 2], _rgba[i + 3]) = (c.R, c.G, c.B, 255);
        }

        /// <summary>8-bit RGBA PNG: IHDR, one zlib IDAT with filter 0 on every row, IEND.</summary>
        public byte[] ToPng()
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
                for (int y = 0; y < height; y++)
                {
                    z.WriteByte(0);
                    z.Write(_rgba, y * width * 4, width * 4);
                }
            var png = new MemoryStream();
            png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
            var ihdr = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
            BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
            ihdr[8] = 8; ihdr[9] = 6;   // bit depth 8, colour type RGBA
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", []);
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            Span<byte> word = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
            s.Write(word);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes);
            s.Write(data);
            BinaryPrimitives.WriteUInt32BigEndian(word, Crc32([.. typeBytes, .. data]));
            s.Write(word);
        }

        private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        private static uint Crc32(byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }
}
