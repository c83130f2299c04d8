/*
 * Carries one position update, two floats and a facing direction, in either direction. Direction
 * is narrowed to a single byte on write and cast straight back to the enum on read.
 */
using RalmeRen.Players;

namespace RalmeRen.Networking.Packets;

/// <summary>Bidirectional position update.</summary>
public sealed class PlayerMovePacket : IPacket
{
    public float X;
    public float Y;
    public Direction Direction;

    public PacketId Id => PacketId.PlayerMove;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteByte((byte)Direction);
    }

    public void Deserialize(PacketReader reader)
    {
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Direction = (Direction)reader.ReadByte();
    }
}
