using System.Reflection;

namespace RalmeRen.Networking;

/// <summary>
/// Maps packet ids to packet types. A payload is the id (u16 little-endian) followed by the body
/// the packet writes. Built once from every packet class of this assembly and never changed, so
/// it is safe from any thread.
/// </summary>
public static class PacketRegistry
{
    private static readonly Dictionary<PacketId, Func<IPacket>> Factories = Build();

    private static Dictionary<PacketId, Func<IPacket>> Build()
    {
        var map = new Dictionary<PacketId, Func<IPacket>>();
        foreach (var type in typeof(IPacket).Assembly.GetTypes())
        {
            if (type.IsAbstract || type.IsInterface || !typeof(IPacket).IsAssignableFrom(type)) continue;
            var ctor = type.GetConstructor(Type.EmptyTypes);
            if (ctor == null) continue;
            Func<IPacket> factory = () => (IPacket)ctor.Invoke(null);
            var id = factory().Id;
            if (!map.TryAdd(id, factory))
                throw new InvalidOperationException($"Packet id {id} is used by more than one packet class.");
        }
        return map;
    }

    private static IPacket? Create(PacketId id) => Factories.TryGetValue(id, out var f) ? f() : null;

    public static byte[] Serialize(IPacket packet)
    {
        using var writer = new PacketWriter();
        writer.WriteUInt16((ushort)packet.Id);
        packet.Serialize(writer);
        return writer.ToArray();
    }

    /// <summary>Decodes one payload; null for an unknown id. A malformed body throws.</summary>
    public static IPacket? Deserialize(byte[] payload)
    {
        using var reader = new PacketReader(payload, 0, payload.Length);
        var packet = Create((PacketId)reader.ReadUInt16());
        packet?.Deserialize(reader);
        return packet;
    }
}
