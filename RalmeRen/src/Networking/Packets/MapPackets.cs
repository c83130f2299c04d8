/*
 * Defines how four level-editing messages travel on the wire. Each class writes its fields in a
 * fixed order through PacketWriter and reads them back in the same order through PacketReader, so
 * a class's two methods must change together. Only the tile-type stamp checks what it reads,
 * rejecting a body whose byte count does not match its rectangle. The link set is sent as a 16-bit
 * count followed by each link's fields. The level-update request has no body; its packet id alone
 * is the message.
 */
using System;
using System.Collections.Generic;
using RalmeRen.Levels;

namespace RalmeRen.Networking.Packets;

using System.IO;

/// <summary>
/// Client to server: paint a tile on the current level.
/// </summary>
public sealed class PaintTilePacket : IPacket
{
    public PacketId Id => PacketId.PaintTile;

    public string LevelName = "";
    public byte Layer;
    public ushort X;
    public ushort Y;
    public ushort TileId;

    /// <summary>
    /// This field order is the wire format; Deserialize reads the same five fields in the same
    /// order, so reordering one side shifts every later field on the other.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(LevelName);
        writer.WriteByte(Layer);
        writer.WriteUInt16(X);
        writer.WriteUInt16(Y);
        writer.WriteUInt16(TileId);
    }

    public void Deserialize(PacketReader reader)
    {
        LevelName = reader.ReadString();
        Layer = reader.ReadByte();
        X = reader.ReadUInt16();
        Y = reader.ReadUInt16();
        TileId = reader.ReadUInt16();
    }
}

/// <summary>
/// Client to server: a rectangular stamp of per-cell values into the level's
/// tile type map. One byte per cell, row-major; the byte count must match
/// the rectangle.
/// </summary>
public sealed class PaintTileTypePacket : IPacket
{
    public PacketId Id => PacketId.PaintTileType;

    public string LevelName = "";
    public ushort X;
    public ushort Y;
    public ushort W;
    public ushort H;
    public byte[] Types = Array.Empty<byte>();

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(LevelName);
        writer.WriteUInt16(X);
        writer.WriteUInt16(Y);
        writer.WriteUInt16(W);
        writer.WriteUInt16(H);
        writer.WriteBytes(Types);
    }

    public void Deserialize(PacketReader reader)
    {
        LevelName = reader.ReadString();
        X = reader.ReadUInt16();
        Y = reader.ReadUInt16();
        W = reader.ReadUInt16();
        H = reader.ReadUInt16();
        Types = reader.ReadBytes();

        // The check runs after every field is read, so the whole body is consumed before it can
        // fail; for example, W=3 and H=2 need exactly 6 bytes, and 5 or 7 throw
        // InvalidDataException.
        if (Types.Length != W * H)
            throw new InvalidDataException($"Tile type rect {W}x{H} carries {Types.Length} values.");
    }
}

/// <summary>
/// Server to client: a level's link set.
/// </summary>
public sealed class LevelLinksPacket : IPacket
{
    public PacketId Id => PacketId.LevelLinks;

    public string LevelName = "";
    public List<LevelLink> Links = new();

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(LevelName);
        // The count comes before the entries because Deserialize loops on it and has no other way
        // to tell where the list ends.
        writer.WriteUInt16((ushort)Links.Count);

        foreach (LevelLink l in Links)
        {
            writer.WriteString(l.DestLevel);
            writer.WriteUInt16(l.X);
            writer.WriteUInt16(l.Y);
            writer.WriteUInt16(l.W);
            writer.WriteUInt16(l.H);
            writer.WriteBool(l.KeepX);
            writer.WriteBool(l.KeepY);
            writer.WriteSingle(l.DestX);
            writer.WriteSingle(l.DestY);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        LevelName = reader.ReadString();
        int count = reader.ReadUInt16();
        Links = new List<LevelLink>(count);

        for (int i = 0; i < count; i++)
        {
            // An object initializer runs its assignments in the order they are written, so these
            // reads follow the same field order that Serialize writes.
            Links.Add(new LevelLink
            {
                DestLevel = reader.ReadString(),
                X = reader.ReadUInt16(),
                Y = reader.ReadUInt16(),
                W = reader.ReadUInt16(),
                H = reader.ReadUInt16(),
                KeepX = reader.ReadBool(),
                KeepY = reader.ReadBool(),
                DestX = reader.ReadSingle(),
                DestY = reader.ReadSingle()
            });
        }
    }
}

/// <summary>
/// Client to server: re-send the current level.
/// </summary>
public sealed class UpdateLevelPacket : IPacket
{
    public PacketId Id => PacketId.UpdateLevel;

    public void Serialize(PacketWriter writer) { }
    public void Deserialize(PacketReader reader) { }
}
