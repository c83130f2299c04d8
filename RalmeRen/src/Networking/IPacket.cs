namespace RalmeRen.Networking;

/// <summary>
/// One message of the wire protocol. <see cref="PacketRegistry"/> writes <see cref="Id"/> ahead of
/// the body; Serialize writes the body only and Deserialize reads it back in the same order.
/// </summary>
public interface IPacket
{
    PacketId Id { get; }
    void Serialize(PacketWriter writer);
    void Deserialize(PacketReader reader);
}
