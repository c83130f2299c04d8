namespace RalmeRen.Networking.Packets;

/// <summary>
/// CLASS_LIST — the script classes the server has loaded, each with the SHA-256 of its source.
/// The client fetches whatever it is missing with CLASS_REQUEST.
/// </summary>
public sealed class ClassListPacket : IPacket
{
    public PacketId Id => PacketId.ClassList;

    public List<(string Name, byte[] Hash)> Classes = new();

    public void Serialize(PacketWriter writer)
    {
        // With a 16-bit count, at most 65535 classes fit in one list.
        writer.WriteUInt16((ushort)Classes.Count);
        foreach ((string name, byte[] hash) in Classes)
        {
            writer.WriteString(name);
            writer.WriteBytes(hash);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        int count = reader.ReadUInt16();
        Classes = new List<(string, byte[])>(count);
        for (int i = 0; i < count; i++)
            Classes.Add((reader.ReadString(), reader.ReadBytes()));
    }
}

/// <summary>CLASS_REQUEST — client to server: send me this class. Answered by CLASS_SCRIPT or CLASS_NOT_FOUND.</summary>
public sealed class ClassRequestPacket : IPacket
{
    public PacketId Id => PacketId.ClassRequest;

    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>
/// CLASS_SCRIPT — server to client: one class by name with its source; <see cref="Hash"/> is the
/// SHA-256 of the UTF-8 bytes of <see cref="Js"/>, the same hash as in CLASS_LIST.
/// </summary>
public sealed class ClassScriptPacket : IPacket
{
    public PacketId Id => PacketId.ClassScript;

    public string Name = "";
    public byte[] Hash = Array.Empty<byte>();
    public string Js = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteBytes(Hash);
        writer.WriteString(Js);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        Hash = reader.ReadBytes();
        Js = reader.ReadString();
    }
}

/// <summary>CLASS_NOT_FOUND — the named class is not known.</summary>
public sealed class ClassNotFoundPacket : IPacket
{
    public PacketId Id => PacketId.ClassNotFound;

    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>
/// CLASS_JOIN — server to client: an NPC (<see cref="NpcId"/>) or a weapon
/// (<see cref="WeaponName"/>) joined a class. All fields are always written.
/// </summary>
public sealed class ClassJoinPacket : IPacket
{
    public PacketId Id => PacketId.ClassJoin;

    public ClassTargetKind TargetKind;
    public uint NpcId;
    public string WeaponName = "";
    public string ClassName = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte((byte)TargetKind);
        writer.WriteUInt32(NpcId);
        writer.WriteString(WeaponName);
        writer.WriteString(ClassName);
    }

    public void Deserialize(PacketReader reader)
    {
        TargetKind = (ClassTargetKind)reader.ReadByte();
        NpcId = reader.ReadUInt32();
        WeaponName = reader.ReadString();
        ClassName = reader.ReadString();
    }
}

/// <summary>CLASS_LEAVE — the mirror of CLASS_JOIN: the NPC or weapon left the class.</summary>
public sealed class ClassLeavePacket : IPacket
{
    public PacketId Id => PacketId.ClassLeave;

    public ClassTargetKind TargetKind;
    public uint NpcId;
    public string WeaponName = "";
    public string ClassName = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte((byte)TargetKind);
        writer.WriteUInt32(NpcId);
        writer.WriteString(WeaponName);
        writer.WriteString(ClassName);
    }

    public void Deserialize(PacketReader reader)
    {
        TargetKind = (ClassTargetKind)reader.ReadByte();
        NpcId = reader.ReadUInt32();
        WeaponName = reader.ReadString();
        ClassName = reader.ReadString();
    }
}
