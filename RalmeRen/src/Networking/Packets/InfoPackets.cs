namespace RalmeRen.Networking.Packets;

/// <summary>
/// PING — liveness probe carrying a timestamp; answered with a PONG.
/// </summary>
public sealed class PingPacket : IPacket
{
    public PacketId Id => PacketId.Ping;

    /// <summary>
    /// The timestamp is written as a fixed 8-byte value and echoed unchanged in the PONG, so the
    /// sender can match the answer.
    /// </summary>
    public long Timestamp;

    public void Serialize(PacketWriter writer) => writer.WriteInt64(Timestamp);
    public void Deserialize(PacketReader reader) => Timestamp = reader.ReadInt64();
}

/// <summary>
/// PONG — answers a PING, echoing its timestamp so a sender holding several
/// in flight can tell which one was answered.
/// </summary>
public sealed class PongPacket : IPacket
{
    public PacketId Id => PacketId.Pong;

    /// <summary>
    /// This must be the PING's value as received, not a new reading.
    /// </summary>
    public long Timestamp;

    public void Serialize(PacketWriter writer) => writer.WriteInt64(Timestamp);
    public void Deserialize(PacketReader reader) => Timestamp = reader.ReadInt64();
}

/// <summary>
/// DISCONNECT — the peer is leaving; <c>Reason</c> explains why (a kick, ban,
/// wrong password, or the server shutting down).
/// </summary>
public sealed class DisconnectPacket : IPacket
{
    public PacketId Id => PacketId.Disconnect;

    public string Reason = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Reason);
    public void Deserialize(PacketReader reader) => Reason = reader.ReadString();
}
