/*
 * Turns a LevelData into the GLVL byte layout described below and parses such bytes back into a
 * LevelData, checking every field as it goes. Encode first runs Validate over the whole level and
 * then always writes the newest version, with the tile grids as 16-bit run-length packets and the
 * collision grid as 8-bit ones. Decode accepts versions 1 through 4 and fills in what older
 * versions lack: the level tileset for every layer, type 1 collision everywhere and no links. Any
 * malformed input throws InvalidDataException. Compress and Decompress are a separate deflate step
 * that callers apply to the encoded bytes.
 */
using System.IO.Compression;
using RalmeRen.Networking;

namespace RalmeRen.Levels;

/// <summary>
/// GLVL binary container.
///
/// Layout:  "GLVL" | u8 version | u8 flags(0) | u16 width | u16 height
///        | u8 layerCount | u16 tilesetWidthTiles | u16 tilesetHeightTiles
///        | string tilesetHint
///        | per layer: [v4+ only: string tilesetHint (empty = level tileset) | u16 wTiles | u16 hTiles]
///          | bytes rle payload
///        | v2+ only: bytes collision rle payload (one byte per tile); v1 levels read back as type 1 everywhere
///        | u16 npcCount  | npcs  (each: string image | f32 x | f32 y | string clientScript | string serverScript)
///        | v3+ only: u16 linkCount | links (each: string destLevel | u16 x | u16 y | u16 w | u16 h | u8 flags | f32 destX | f32 destY)
///
/// <see cref="Compress"/> and <see cref="Decompress"/> deflate a whole encoded level separately.
/// </summary>
public static class LevelCodec
{
    /// <summary>
    /// Encode always writes this version; Decode accepts anything from MinVersion up to it.
    /// </summary>
    public const byte Version = 4;
    private const byte MinVersion = 1;
    /// <summary>
    /// Bit flags in a link's flag byte; the other six bits are dropped on decode.
    /// </summary>
    private const byte LinkFlagKeepX = 0b01;
    private const byte LinkFlagKeepY = 0b10;
    /// <summary>A 16-bit packet header with the high bit reserved for RLE-vs-literal means 32767 tiles is the per-packet maximum.</summary>
    private const int MaxPacketCount = 32767;
    /// <summary>A collision packet header is one byte wide with the high bit again reserved, so 127 tiles is the per-packet maximum.</summary>
    private const int MaxCollisionPacketCount = 127;
    private static readonly byte[] Magic = "GLVL"u8.ToArray();

    /// <summary>
    /// Validates first so nothing is written for a bad level, then writes the fields in the exact
    /// order Decode reads them back.
    /// </summary>
    public static byte[] Encode(LevelData level)
    {
        Validate(level);

        using var raw = new PacketWriter();
        foreach (var b in Magic)
            raw.WriteByte(b);
        raw.WriteByte(Version);
        raw.WriteByte(0); // flags
        raw.WriteUInt16(level.Width);
        raw.WriteUInt16(level.Height);
        // The cast cannot truncate, because Validate limits the layer count to 1-255.
        raw.WriteByte((byte)level.Layers.Count);
        raw.WriteUInt16(level.TilesetWidthTiles);
        raw.WriteUInt16(level.TilesetHeightTiles);
        raw.WriteString(level.TilesetHint);

        for (int l = 0; l < level.Layers.Count; l++)
        {
            // TilesetOf gives the level's tileset dimensions with an empty hint whenever a layer
            // has no tileset entry or its hint is empty. The record written here therefore always
            // passes Decode's check that an inheriting layer matches the level tileset.
            var ts = level.TilesetOf(l);
            raw.WriteString(ts.Hint);
            raw.WriteUInt16(ts.WidthTiles);
            raw.WriteUInt16(ts.HeightTiles);
            raw.WriteBytes(EncodeRle(level.Layers[l]));
        }

        // An empty Collision array means type 1 everywhere, so an explicit all-1 grid is written;
        // version 2+ readers always expect a collision payload.
        byte[] collision = level.Collision.Length > 0 ? level.Collision : FilledCollision(level.Width * level.Height);
        raw.WriteBytes(EncodeCollisionRle(collision));

        // The ushort casts on the NPC and link counts are safe, because Validate rejects more than
        // 65535 of either.
        raw.WriteUInt16((ushort)level.Npcs.Count);
        foreach (var npc in level.Npcs)
        {
            raw.WriteString(npc.Image);
            raw.WriteSingle(npc.X);
            raw.WriteSingle(npc.Y);
            raw.WriteString(npc.ClientScript);
            raw.WriteString(npc.ServerScript);
        }

        raw.WriteUInt16((ushort)level.Links.Count);
        foreach (var link in level.Links)
        {
            raw.WriteString(link.DestLevel);
            raw.WriteUInt16(link.X);
            raw.WriteUInt16(link.Y);
            raw.WriteUInt16(link.W);
            raw.WriteUInt16(link.H);
            byte flags = 0;
            if (link.KeepX) flags |= LinkFlagKeepX;
            if (link.KeepY) flags |= LinkFlagKeepY;
            raw.WriteByte(flags);
            raw.WriteSingle(link.DestX);
            raw.WriteSingle(link.DestY);
        }

        return raw.ToArray();
    }

    /// <summary>
    /// Reads fields strictly in layout order, so any change to Encode's write order has to be
    /// mirrored here.
    /// </summary>
    public static LevelData Decode(byte[] data)
    {
        using var r = new PacketReader(data, 0, data.Length);

        // Checks Remaining before each byte so a short input gets the bad-magic message rather
        // than a reader error.
        foreach (var b in Magic)
            if (r.Remaining == 0 || r.ReadByte() != b)
                throw new InvalidDataException("Not a GLVL file (bad magic).");

        byte version = r.ReadByte();
        if (version is < MinVersion or > Version)
            throw new InvalidDataException($"Unsupported GLVL version {version} (expected {MinVersion}-{Version}).");

        byte flags = r.ReadByte();
        if (flags != 0)
            throw new InvalidDataException($"Unsupported GLVL flags 0x{flags:X2} (expected 0).");

        // Object initializers run in textual order, so Width is read before Height, as the layout
        // requires.
        var level = new LevelData
        {
            Width = r.ReadUInt16(),
            Height = r.ReadUInt16(),
        };
        byte layerCount = r.ReadByte();
        level.TilesetWidthTiles = r.ReadUInt16();
        level.TilesetHeightTiles = r.ReadUInt16();
        level.TilesetHint = r.ReadString();

        // These checks run before any grid is allocated, so tileCount below is at most
        // MaxTileCount (1,048,576).
        if (level.Width == 0 || level.Height == 0)
            throw new InvalidDataException("Level dimensions must be at least 1x1.");
        if ((long)level.Width * level.Height > LevelData.MaxTileCount)
            throw new InvalidDataException($"Level {level.Width}x{level.Height} exceeds {LevelData.MaxTileCount} tiles.");
        if (layerCount == 0)
            throw new InvalidDataException("Level must have at least one layer.");
        if (level.TilesetWidthTiles == 0 || level.TilesetHeightTiles == 0)
            throw new InvalidDataException("Tileset dimensions must be at least 1x1 tiles.");

        int tileCount = level.Width * level.Height;
        for (int l = 0; l < layerCount; l++)
        {
            // Before version 4 a layer has no tileset record, so it starts from the level tileset
            // with an empty hint, which TilesetOf treats as inheriting.
            var ts = new LayerTileset { WidthTiles = level.TilesetWidthTiles, HeightTiles = level.TilesetHeightTiles };
            if (version >= 4)
            {
                ts.Hint = r.ReadString();
                ts.WidthTiles = r.ReadUInt16();
                ts.HeightTiles = r.ReadUInt16();
                ValidateLayerTileset(ts, l, level);
            }
            level.LayerTilesets.Add(ts);

            // The layer's tileset size bounds its tile ids; for example, a 16x8 tileset allows ids
            // 0-127 plus EmptyTile.
            level.Layers.Add(DecodeRle(r.ReadBytes(), tileCount, ts.WidthTiles * ts.HeightTiles));
        }

        // Version 1 has no collision payload, so every tile defaults to type 1
        // (DefaultCollisionType).
        level.Collision = version >= 2 ? DecodeCollisionRle(r.ReadBytes(), tileCount) : FilledCollision(tileCount);

        ushort npcCount = r.ReadUInt16();
        for (int i = 0; i < npcCount; i++)
        {
            level.Npcs.Add(new NpcData
            {
                Image = r.ReadString(),
                X = r.ReadSingle(),
                Y = r.ReadSingle(),
                ClientScript = r.ReadString(),
                ServerScript = r.ReadString(),
            });
        }

        // Before version 3 there is no link section, so Links stays empty.
        if (version >= 3)
        {
            ushort linkCount = r.ReadUInt16();
            for (int i = 0; i < linkCount; i++)
            {
                var link = new LevelLink
                {
                    DestLevel = r.ReadString(),
                    X = r.ReadUInt16(),
                    Y = r.ReadUInt16(),
                    W = r.ReadUInt16(),
                    H = r.ReadUInt16(),
                };
                byte linkFlags = r.ReadByte();
                link.KeepX = (linkFlags & LinkFlagKeepX) != 0;
                link.KeepY = (linkFlags & LinkFlagKeepY) != 0;
                link.DestX = r.ReadSingle();
                link.DestY = r.ReadSingle();
                ValidateLink(link, i, level.Width, level.Height);
                level.Links.Add(link);
            }
        }

        // Leftover bytes are rejected, so a stream carrying extra data does not decode silently.
        if (r.Remaining != 0)
            throw new InvalidDataException($"{r.Remaining} trailing bytes at end of level.");

        return level;
    }

    /// <summary>Deflates a whole level stream in one pass for file persistence.</summary>
    public static byte[] Compress(byte[] raw)
    {
        using var output = new MemoryStream();
        // The inner using disposes the DeflateStream before ToArray, which flushes the final
        // deflate block into output; leaveOpen keeps output readable afterwards.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(raw);
        return output.ToArray();
    }

    /// <summary>Inflates a deflated level stream expected to decompress to exactly rawSize bytes.</summary>
    public static byte[] Decompress(byte[] deflated, int rawSize)
    {
        if (rawSize < 0)
            throw new InvalidDataException($"Invalid raw size {rawSize}.");

        byte[] output = new byte[rawSize];
        using var input = new MemoryStream(deflated, writable: false);
        using var inflate = new DeflateStream(input, CompressionMode.Decompress);
        int read = 0;
        int n;
        // Read may return fewer bytes than asked, so the loop repeats until rawSize bytes arrive
        // or the stream ends.
        while (read < rawSize && (n = inflate.Read(output, read, rawSize - read)) > 0)
            read += n;
        if (read != rawSize)
            throw new InvalidDataException($"Deflated level inflated to {read} bytes, expected {rawSize}.");
        // After exactly rawSize bytes, one more byte means the declared size was too small. With
        // rawSize 0 the loop is skipped, and only this check applies.
        if (inflate.ReadByte() != -1)
            throw new InvalidDataException($"Deflated level inflated past the declared {rawSize} bytes.");
        return output;
    }

    /// <summary>
    /// Mirrors Decode's checks so Encode cannot produce bytes that Decode would reject.
    /// </summary>
    private static void Validate(LevelData level)
    {
        if (level.Width == 0 || level.Height == 0)
            throw new InvalidDataException("Level dimensions must be at least 1x1.");
        if ((long)level.Width * level.Height > LevelData.MaxTileCount)
            throw new InvalidDataException($"Level {level.Width}x{level.Height} exceeds {LevelData.MaxTileCount} tiles.");
        // The count must be at least 1 and fit in the single layer-count byte.
        if (level.Layers.Count is 0 or > byte.MaxValue)
            throw new InvalidDataException($"Layer count {level.Layers.Count} must be 1-{byte.MaxValue}.");
        if (level.TilesetWidthTiles == 0 || level.TilesetHeightTiles == 0)
            throw new InvalidDataException("Tileset dimensions must be at least 1x1 tiles.");
        if (level.Npcs.Count > ushort.MaxValue)
            throw new InvalidDataException($"NPC count {level.Npcs.Count} exceeds {ushort.MaxValue}.");
        if (level.Links.Count > ushort.MaxValue)
            throw new InvalidDataException($"Link count {level.Links.Count} exceeds {ushort.MaxValue}.");
        for (int i = 0; i < level.Links.Count; i++)
            ValidateLink(level.Links[i], i, level.Width, level.Height);

        int tileCount = level.Width * level.Height;

        // A non-empty collision grid must match the tile grid one to one and use no type 0, which
        // DecodeCollisionRle would refuse.
        if (level.Collision.Length != 0)
        {
            if (level.Collision.Length != tileCount)
                throw new InvalidDataException($"Collision has {level.Collision.Length} tiles, expected {tileCount}.");
            foreach (byte type in level.Collision)
            {
                if (type == 0)
                    throw new InvalidDataException("Collision type 0 is invalid; types start at 1.");
            }
        }

        // Extra tileset entries beyond the layer count are an error; fewer entries are allowed,
        // and the missing layers inherit the level tileset.
        if (level.LayerTilesets.Count > level.Layers.Count)
            throw new InvalidDataException($"{level.LayerTilesets.Count} layer tilesets for {level.Layers.Count} layers.");
        // Entries with an empty hint are skipped here, because Encode writes the level tileset for
        // them instead of their own dimensions.
        for (int l = 0; l < level.LayerTilesets.Count; l++)
        {
            if (level.LayerTilesets[l].Hint.Length != 0)
                ValidateLayerTileset(level.LayerTilesets[l], l, level);
        }

        for (int l = 0; l < level.Layers.Count; l++)
        {
            int maxTileId = level.MaxTileId(l);
            if (level.Layers[l].Length != tileCount)
                throw new InvalidDataException($"Layer {l} has {level.Layers[l].Length} tiles, expected {tileCount}.");
            foreach (var tile in level.Layers[l])
            {
                // EmptyTile (0xFFFF) is allowed in any tileset; every other id must be below the
                // layer's tileset tile count.
                if (tile != LevelData.EmptyTile && tile >= maxTileId)
                    throw new InvalidDataException($"Layer {l} contains tile id {tile}, tileset holds {maxTileId} tiles.");
            }
        }
    }

    /// <summary>
    /// Emits packets of a u16 header followed by u16 ids. A header with the high bit set is a run:
    /// the low 15 bits give the count, followed by one id. Otherwise the header is a literal count
    /// followed by that many ids. Example: [5,5,5,7,8] becomes 0x8003 5, then 0x0002 7 8.
    /// </summary>
    private static byte[] EncodeRle(ushort[] tiles)
    {
        using var writer = new PacketWriter();

        int literalStart = 0;
        int literalCount = 0;

        // Writes the pending single tiles as literal packets of at most 32767 tiles each,
        // advancing literalStart so a split continues where the last chunk ended.
        void FlushLiteral()
        {
            while (literalCount > 0)
            {
                int chunk = Math.Min(literalCount, MaxPacketCount);
                writer.WriteUInt16((ushort)chunk);
                for (int i = 0; i < chunk; i++)
                    writer.WriteUInt16(tiles[literalStart + i]);
                literalStart += chunk;
                literalCount -= chunk;
            }
        }

        int index = 0;
        while (index < tiles.Length)
        {
            // Counts how many tiles starting at index share its id; a run of 1 goes into the
            // pending literal.
            int run = 1;
            while (index + run < tiles.Length && tiles[index + run] == tiles[index])
                run++;

            // The literal is flushed before the run so packet order matches tile order.
            if (run >= 2)
            {
                FlushLiteral();
                int remaining = run;
                while (remaining > 0)
                {
                    int chunk = Math.Min(remaining, MaxPacketCount);
                    // Long runs are split. For example, 40000 equal tiles become 0x8000|32767 and
                    // then 0x8000|7233, each followed by the same id.
                    writer.WriteUInt16((ushort)(0x8000 | chunk));
                    writer.WriteUInt16(tiles[index]);
                    remaining -= chunk;
                }
            }
            else
            {
                // A new literal starts at the first single tile after a run or at the start of the
                // grid.
                if (literalCount == 0)
                    literalStart = index;
                literalCount++;
            }
            index += run;
        }

        FlushLiteral();
        return writer.ToArray();
    }

    /// <summary>
    /// Reverses EncodeRle into exactly expectedTiles ids, checking each id against maxTileId.
    /// Packets that overrun, fall short or have zero count throw.
    /// </summary>
    private static ushort[] DecodeRle(byte[] stream, int expectedTiles, int maxTileId)
    {
        var tiles = new ushort[expectedTiles];
        int produced = 0;

        using var reader = new PacketReader(stream, 0, stream.Length);
        while (reader.Remaining > 0)
        {
            // Every packet needs a header plus at least one id, which is 4 bytes; literal packets
            // get their full length checked below.
            if (reader.Remaining < 2 * sizeof(ushort))
                throw new InvalidDataException("Truncated RLE packet.");

            ushort header = reader.ReadUInt16();
            // Masking with 0x7FFF keeps the 15-bit count and drops the run flag.
            int count = header & MaxPacketCount;
            if (count == 0)
                throw new InvalidDataException("RLE packet with zero count.");
            // Checked before filling, so a corrupt count cannot write past the array.
            if (produced + count > expectedTiles)
                throw new InvalidDataException($"RLE stream produces more than {expectedTiles} tiles.");

            if ((header & 0x8000) != 0)
            {
                ushort id = ReadTileId(reader, maxTileId);
                Array.Fill(tiles, id, produced, count);
                produced += count;
            }
            else
            {
                if (reader.Remaining < count * sizeof(ushort))
                    throw new InvalidDataException("Truncated RLE literal packet.");
                for (int i = 0; i < count; i++)
                    tiles[produced + i] = ReadTileId(reader, maxTileId);
                produced += count;
            }
        }

        // The stream may also end early, which leaves tiles unfilled; this rejects that case.
        if (produced != expectedTiles)
            throw new InvalidDataException($"RLE stream produced {produced} tiles, expected {expectedTiles}.");
        return tiles;
    }

    /// <summary>
    /// Reads one id and applies the same range rule that Validate uses.
    /// </summary>
    private static ushort ReadTileId(PacketReader reader, int maxTileId)
    {
        ushort id = reader.ReadUInt16();
        if (id != LevelData.EmptyTile && id >= maxTileId)
            throw new InvalidDataException($"Tile id {id} out of range; tileset holds {maxTileId} tiles.");
        return id;
    }

    /// <summary>
    /// A layer needs a tileset of at least 1x1. With an empty hint it inherits the level tileset,
    /// so its declared size must equal the level's.
    /// </summary>
    private static void ValidateLayerTileset(LayerTileset tileset, int index, LevelData level)
    {
        if (tileset.WidthTiles == 0 || tileset.HeightTiles == 0)
            throw new InvalidDataException($"Layer {index} tileset dimensions must be at least 1x1 tiles.");
        if (tileset.Hint.Length == 0 && (tileset.WidthTiles != level.TilesetWidthTiles || tileset.HeightTiles != level.TilesetHeightTiles))
            throw new InvalidDataException($"Layer {index} inherits the level tileset but declares {tileset.WidthTiles}x{tileset.HeightTiles} tiles " +
                                            $"(level tileset is {level.TilesetWidthTiles}x{level.TilesetHeightTiles}).");
    }

    /// <summary>
    /// Shared by Validate and Decode. The rect must be non-empty and lie fully inside the level,
    /// and the destination must be finite.
    /// </summary>
    private static void ValidateLink(LevelLink link, int index, int width, int height)
    {
        if (link.DestLevel.Length == 0)
            throw new InvalidDataException($"Link {index} has no destination level.");
        if (link.W == 0 || link.H == 0)
            throw new InvalidDataException($"Link {index} has an empty {link.W}x{link.H} rect.");
        // The ushort sums widen to int and cannot overflow. Example: in a 64-wide level, X 60 with
        // W 4 ends at 64 and passes, while W 5 ends at 65 and fails.
        if (link.X + link.W > width || link.Y + link.H > height)
            throw new InvalidDataException($"Link {index} rect ({link.X},{link.Y} {link.W}x{link.H}) exceeds the {width}x{height} level.");
        if (!float.IsFinite(link.DestX) || !float.IsFinite(link.DestY))
            throw new InvalidDataException($"Link {index} has a non-finite destination position.");
    }

    /// <summary>
    /// Builds the implicit all-type-1 collision grid used by Encode for empty Collision and by
    /// Decode for version 1.
    /// </summary>
    private static byte[] FilledCollision(int tileCount)
    {
        var types = new byte[tileCount];
        Array.Fill(types, LevelData.DefaultCollisionType);
        return types;
    }

    /// <summary>
    /// Same packet scheme as EncodeRle but one byte wide: bit 0x80 marks a run, the low 7 bits give
    /// the count (at most 127), and each type is a single byte.
    /// </summary>
    private static byte[] EncodeCollisionRle(byte[] types)
    {
        using var writer = new PacketWriter();

        int literalStart = 0;
        int literalCount = 0;

        void FlushLiteral()
        {
            while (literalCount > 0)
            {
                int chunk = Math.Min(literalCount, MaxCollisionPacketCount);
                writer.WriteByte((byte)chunk);
                for (int i = 0; i < chunk; i++)
                    writer.WriteByte(types[literalStart + i]);
                literalStart += chunk;
                literalCount -= chunk;
            }
        }

        int index = 0;
        while (index < types.Length)
        {
            int run = 1;
            while (index + run < types.Length && types[index + run] == types[index])
                run++;

            if (run >= 2)
            {
                FlushLiteral();
                int remaining = run;
                while (remaining > 0)
                {
                    int chunk = Math.Min(remaining, MaxCollisionPacketCount);
                    // For example, a run of 300 equal types becomes three packets: 0x80|127,
                    // 0x80|127 and 0x80|46.
                    writer.WriteByte((byte)(0x80 | chunk));
                    writer.WriteByte(types[index]);
                    remaining -= chunk;
                }
            }
            else
            {
                if (literalCount == 0)
                    literalStart = index;
                literalCount++;
            }
            index += run;
        }

        FlushLiteral();
        return writer.ToArray();
    }

    /// <summary>
    /// Reverses EncodeCollisionRle into exactly expectedTiles types, with the same overrun,
    /// shortfall and zero-count checks as DecodeRle.
    /// </summary>
    private static byte[] DecodeCollisionRle(byte[] stream, int expectedTiles)
    {
        var types = new byte[expectedTiles];
        int produced = 0;

        using var reader = new PacketReader(stream, 0, stream.Length);
        while (reader.Remaining > 0)
        {
            // The smallest packet is a header byte plus one type byte.
            if (reader.Remaining < 2)
                throw new InvalidDataException("Truncated collision RLE packet.");

            byte header = reader.ReadByte();
            // Masking with 0x7F drops the run flag and leaves a count of 0-127.
            int count = header & MaxCollisionPacketCount;
            if (count == 0)
                throw new InvalidDataException("Collision RLE packet with zero count.");
            if (produced + count > expectedTiles)
                throw new InvalidDataException($"Collision RLE stream produces more than {expectedTiles} tiles.");

            if ((header & 0x80) != 0)
            {
                byte type = ReadCollisionType(reader);
                Array.Fill(types, type, produced, count);
                produced += count;
            }
            else
            {
                if (reader.Remaining < count)
                    throw new InvalidDataException("Truncated collision RLE literal packet.");
                for (int i = 0; i < count; i++)
                    types[produced + i] = ReadCollisionType(reader);
                produced += count;
            }
        }

        if (produced != expectedTiles)
            throw new InvalidDataException($"Collision RLE stream produced {produced} tiles, expected {expectedTiles}.");
        return types;
    }

    /// <summary>
    /// Type 0 is rejected here, just as Validate rejects it on encode.
    /// </summary>
    private static byte ReadCollisionType(PacketReader reader)
    {
        byte type = reader.ReadByte();
        if (type == 0)
            throw new InvalidDataException("Collision type 0 is invalid; types start at 1.");
        return type;
    }
}
