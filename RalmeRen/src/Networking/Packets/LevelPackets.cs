using System;

namespace RalmeRen.Networking.Packets;

/// <summary>Client → server. Lets the server skip the body when the client already has it.</summary>
public sealed class LevelRequestPacket : IPacket
{
    public string Name = "";
    /// <summary>
    /// Sent as given. This packet does not check the hash's length or contents.
    /// </summary>
    public byte[] CachedHash = Array.Empty<byte>();

    public PacketId Id => PacketId.LevelRequest;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteBytes(CachedHash);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        CachedHash = reader.ReadBytes();
    }
}

/// <summary>Server → client. DeflatedData carries the compressed level; RawSize is its uncompressed size.</summary>
public sealed class LevelDataPacket : IPacket
{
    public string Name = "";
    public string TilesetName = "";
    public byte[] DeflatedData = Array.Empty<byte>();
    public uint RawSize;

    public PacketId Id => PacketId.LevelData;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(TilesetName);
        // Same layout as GmapDataPacket without the segment fields: RawSize, then the compressed
        // bytes.
        writer.WriteUInt32(RawSize);
        writer.WriteBytes(DeflatedData);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        TilesetName = reader.ReadString();
        RawSize = reader.ReadUInt32();
        DeflatedData = reader.ReadBytes();
    }
}

/// <summary>Server → client. Cache hit on the request; client keeps its own copy.</summary>
public sealed class LevelUpToDatePacket : IPacket
{
    public string Name = "";
    /// <summary>
    /// Server's authoritative tileset for the level. Empty if the server
    /// has no record (level missing on the server, or it's a stub load).
    /// Client applies this on the UpToDate path so a stale persisted
    /// tileset gets corrected without re-decompressing the level.
    /// </summary>
    public string TilesetName = "";

    public PacketId Id => PacketId.LevelUpToDate;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        // TilesetName is always written, even when empty, so the reader always finds two strings.
        writer.WriteString(TilesetName);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        TilesetName = reader.ReadString();
    }
}

/// <summary>Server → client. Server doesn't recognize the request name.</summary>
public sealed class LevelNotFoundPacket : IPacket
{
    public string Name = "";

    public PacketId Id => PacketId.LevelNotFound;

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);

    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>Server → client. Server pushing a level reload (e.g. after a script edit).</summary>
public sealed class LevelReloadPacket : IPacket
{
    public string Name = "";

    public PacketId Id => PacketId.LevelReload;

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);

    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>Client → server. The local player touched a level link at this position.</summary>
public sealed class LinkTouchPacket : IPacket
{
    /// <summary>
    /// Plain float position of the touch. The link itself is not identified in the packet.
    /// </summary>
    public float X, Y;

    public PacketId Id => PacketId.LinkTouch;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
    }

    public void Deserialize(PacketReader reader)
    {
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
    }
}
