/*
 * Carries flag and attribute values, each held as an opaque JSON string, between client and
 * server, along with the request and reply for a level's gmap. Each class writes and reads its
 * fields in one fixed order, so Serialize and Deserialize must be kept in step. No JSON is parsed
 * here.
 */
using System;

namespace RalmeRen.Networking.Packets;

/// <summary>Client → server. Scope selects client or client.r namespace.</summary>
public sealed class PlayerFlagPacket : IPacket
{
    /// <summary>
    /// These are the only two values the class defines for Scope. Deserialize copies the byte
    /// without any check, so any other value reaches the receiver unchanged.
    /// </summary>
    public const byte ScopeClient  = 0;
    public const byte ScopeClientR = 1;

    public byte Scope;
    public string Name = "";
    public string ValueJson = "";

    public PacketId Id => PacketId.PlayerFlag;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte(Scope);
        writer.WriteString(Name);
        writer.WriteString(ValueJson);
    }

    public void Deserialize(PacketReader reader)
    {
        Scope = reader.ReadByte();
        Name = reader.ReadString();
        ValueJson = reader.ReadString();
    }
}

/// <summary>Server → client. server.r fanout.</summary>
public sealed class ServerFlagPacket : IPacket
{
    public string Name = "";
    public string ValueJson = "";

    public PacketId Id => PacketId.ServerFlag;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(ValueJson);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        ValueJson = reader.ReadString();
    }
}

/// <summary>Server → client. Sent once at login (and after class change).</summary>
public sealed class FlagSnapshotPacket : IPacket
{
    /// <summary>
    /// Each section defaults to "{}", so a snapshot with an unset section still sends a valid empty
    /// JSON object. The wire order is client, client.r, then server.r.
    /// </summary>
    public string ClientJson = "{}";
    public string ClientRJson = "{}";
    public string ServerRJson = "{}";

    public PacketId Id => PacketId.FlagSnapshot;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(ClientJson);
        writer.WriteString(ClientRJson);
        writer.WriteString(ServerRJson);
    }

    public void Deserialize(PacketReader reader)
    {
        ClientJson = reader.ReadString();
        ClientRJson = reader.ReadString();
        ServerRJson = reader.ReadString();
    }
}

/// <summary>Server → client. Set any well-known client flag from server code.</summary>
public sealed class SetPlayerFlagPacket : IPacket
{
    public string Name = "";
    public string ValueJson = "";

    /// <summary>
    /// The wire layout is the same as ServerFlagPacket (name, then value), so only the PacketId
    /// separates the two.
    /// </summary>
    public PacketId Id => PacketId.SetPlayerFlag;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(ValueJson);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        ValueJson = reader.ReadString();
    }
}

/// <summary>Server → client. Single attr update for the player with PlayerId.</summary>
public sealed class PlayerAttrPacket : IPacket
{
    /// <summary>
    /// PlayerId is written first, so the receiver knows which player the attribute belongs to
    /// before it reads the name and value.
    /// </summary>
    public uint PlayerId;
    public string Name = "";
    public string ValueJson = "";

    public PacketId Id => PacketId.PlayerAttr;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(PlayerId);
        writer.WriteString(Name);
        writer.WriteString(ValueJson);
    }

    public void Deserialize(PacketReader reader)
    {
        PlayerId = reader.ReadUInt32();
        Name = reader.ReadString();
        ValueJson = reader.ReadString();
    }
}

/// <summary>Server → client. Full attrs snapshot, sent immediately after
/// <see cref="PlayerMovePacket"/> in the join sequence.</summary>
public sealed class PlayerAttrsPacket : IPacket
{
    public uint PlayerId;
    public string AttrsJson = "";

    public PacketId Id => PacketId.PlayerAttrs;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(PlayerId);
        writer.WriteString(AttrsJson);
    }

    public void Deserialize(PacketReader reader)
    {
        PlayerId = reader.ReadUInt32();
        AttrsJson = reader.ReadString();
    }
}

/// <summary>Client → server. Ask for the level's gmap.</summary>
public sealed class GmapRequestPacket : IPacket
{
    public string Name = "";

    public PacketId Id => PacketId.GmapRequest;

    /// <summary>
    /// The whole payload is the gmap name as a single string.
    /// </summary>
    public void Serialize(PacketWriter writer) => writer.WriteString(Name);

    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>Server → client. Compressed gmap data with its segment size and window radius.</summary>
public sealed class GmapDataPacket : IPacket
{
    public string Name = "";
    public string TilesetName = "";
    /// <summary>
    /// WindowRadius is one byte, so it ranges from 0 to 255.
    /// </summary>
    public byte WindowRadius;
    /// <summary>
    /// The segment dimensions are ushorts, so each is at most 65535.
    /// </summary>
    public ushort SegWidth, SegHeight;
    public byte[] DeflatedData = Array.Empty<byte>();
    public uint RawSize;

    public PacketId Id => PacketId.GmapData;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(TilesetName);
        writer.WriteByte(WindowRadius);
        writer.WriteUInt16(SegWidth);
        writer.WriteUInt16(SegHeight);
        // RawSize is written before DeflatedData even though it is declared after it. The wire
        // order is whatever these two methods fix, not the order of the fields.
        writer.WriteUInt32(RawSize);
        writer.WriteBytes(DeflatedData);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        TilesetName = reader.ReadString();
        WindowRadius = reader.ReadByte();
        SegWidth = reader.ReadUInt16();
        SegHeight = reader.ReadUInt16();
        RawSize = reader.ReadUInt32();
        DeflatedData = reader.ReadBytes();
    }
}
