/*
 * Converts a gmap grid to and from a binary layout: magic bytes, a version byte, a zero flags
 * byte, two 16-bit dimensions, two strings, then one string per cell in row-major order. Encode
 * checks the whole object before writing anything. Decode checks each header field as it is read,
 * refuses leftover bytes, and then runs the same name checks that Encode uses.
 */
using System.Text.RegularExpressions;
using RalmeRen.Networking;

namespace RalmeRen.Levels;

public static partial class GmapCodec
{
    public const byte Version = 1;
    private static readonly byte[] Magic = "GMAP"u8.ToArray();

    /// <summary>
    /// A name is 1 to 64 letters, digits, underscores or hyphens followed by ".glvl"; for example
    /// "cave_1.glvl" matches but "cave 1.glvl" does not.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,64}\.glvl$")]
    private static partial Regex MemberNameRegex();

    public static byte[] Encode(GmapData gmap)
    {
        Validate(gmap);
        using var w = new PacketWriter();
        foreach (var b in Magic)
        {
            w.WriteByte(b);
        }
        w.WriteByte(Version);
        w.WriteByte(0); // flags, reserved
        w.WriteUInt16(gmap.Width);
        w.WriteUInt16(gmap.Height);
        w.WriteString(gmap.TilesetHint);
        w.WriteString(gmap.MapImage);
        foreach (var name in gmap.LevelNames)
        {
            w.WriteString(name);
        }
        return w.ToArray();
    }

    public static GmapData Decode(byte[] data)
    {
        using var r = new PacketReader(data, 0, data.Length);
        foreach (var b in Magic)
        {
            // Testing Remaining first means input shorter than four bytes raises the bad-magic
            // error instead of calling ReadByte past the end.
            if (r.Remaining == 0 || r.ReadByte() != b)
            {
                throw new InvalidDataException("Not a GMAP file (bad magic).");
            }
        }
        var version = r.ReadByte();
        if (version != Version)
        {
            throw new InvalidDataException($"Unsupported GMAP version {version} (expected {Version}).");
        }
        var flags = r.ReadByte();
        if (flags != 0)
        {
            throw new InvalidDataException($"Unsupported GMAP flags 0x{flags:X2} (expected 0).");
        }
        var gmap = new GmapData { Width = r.ReadUInt16(), Height = r.ReadUInt16() };
        // The bounds are checked before the name array is allocated, so it never holds more than
        // 64×64 = 4096 entries, whatever the header claims.
        if (gmap.Width == 0 || gmap.Height == 0)
        {
            throw new InvalidDataException("Gmap dimensions must be at least 1x1.");
        }
        if (gmap.Width > GmapData.MaxGridSide || gmap.Height > GmapData.MaxGridSide)
        {
            throw new InvalidDataException($"Gmap {gmap.Width}x{gmap.Height} exceeds {GmapData.MaxGridSide} cells per side.");
        }
        gmap.TilesetHint = r.ReadString();
        gmap.MapImage = r.ReadString();
        // The layout stores no name count; it is derived from the dimensions, so a 3×2 gmap reads
        // exactly six strings.
        gmap.LevelNames = new string[gmap.Width * gmap.Height];
        for (var i = 0; i < gmap.LevelNames.Length; i++)
        {
            gmap.LevelNames[i] = r.ReadString();
        }
        if (r.Remaining != 0)
        {
            throw new InvalidDataException($"{r.Remaining} trailing bytes at end of gmap.");
        }
        ValidateNames(gmap);
        return gmap;
    }

    private static void Validate(GmapData gmap)
    {
        if (gmap.Width == 0 || gmap.Height == 0)
        {
            throw new InvalidDataException("Gmap dimensions must be at least 1x1.");
        }
        if (gmap.Width > GmapData.MaxGridSide || gmap.Height > GmapData.MaxGridSide)
        {
            throw new InvalidDataException($"Gmap {gmap.Width}x{gmap.Height} exceeds {GmapData.MaxGridSide} cells per side.");
        }
        // Decode needs no such check because it sizes the array from the dimensions.
        if (gmap.LevelNames.Length != gmap.Width * gmap.Height)
        {
            throw new InvalidDataException($"Gmap has {gmap.LevelNames.Length} level names, expected {gmap.Width * gmap.Height}.");
        }
        ValidateNames(gmap);
    }

    private static void ValidateNames(GmapData gmap)
    {
        // Comparison ignores case, so "A.glvl" and "a.glvl" count as duplicates, in line with
        // TryFind's case-insensitive lookup.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < gmap.LevelNames.Length; i++)
        {
            var name = gmap.LevelNames[i];
            if (name.Length == 0)
            {
                // An empty string skips the pattern and duplicate checks, so any number of holes
                // is allowed.
                continue; // hole
            }
            if (!MemberNameRegex().IsMatch(name))
            {
                throw new InvalidDataException($"Gmap cell {i} has invalid member name \"{name}\".");
            }
            if (!seen.Add(name))
            {
                throw new InvalidDataException($"Gmap contains duplicate member \"{name}\".");
            }
        }
    }
}
