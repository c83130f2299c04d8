using System;
using System.Collections.Generic;

namespace RalmeRen.Networking.Packets;

/// <summary>
/// TRIGGER_SERVER — a named one-way call into a server script. It names the
/// script type and the script, and carries a JSON array of parameters.
/// </summary>
public sealed class TriggerServerPacket : IPacket
{
    public PacketId Id => PacketId.TriggerServer;

    public string ScriptType = "";
    public string Name = "";
    public string ParamsJson = "[]"; // JSON array of packable scalars

    /// <summary>
    /// The order is type, name, then parameters. The parameters stay raw JSON text here and are not
    /// parsed.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(ScriptType);
        writer.WriteString(Name);
        writer.WriteString(ParamsJson);
    }

    public void Deserialize(PacketReader reader)
    {
        ScriptType = reader.ReadString();
        Name = reader.ReadString();
        ParamsJson = reader.ReadString();
    }
}

/// <summary>
/// TRIGGER_CLIENT — a named one-way call into a client script. It names the
/// script type and the script, and carries a JSON array of parameters.
/// </summary>
public sealed class TriggerClientPacket : IPacket
{
    public PacketId Id => PacketId.TriggerClient;

    public string ScriptType = "";
    public string Name = "";
    public string ParamsJson = "[]"; // JSON array of packable scalars

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(ScriptType);
        writer.WriteString(Name);
        writer.WriteString(ParamsJson);
    }

    public void Deserialize(PacketReader reader)
    {
        ScriptType = reader.ReadString();
        Name = reader.ReadString();
        ParamsJson = reader.ReadString();
    }
}

/// <summary>
/// WEAPON_LIST — the weapons the server has loaded: each entry is a weapon
/// script's name, its image hash, and its flags. The client fetches whatever
/// it is missing with WEAPON_REQUEST.
/// </summary>
public sealed class WeaponListPacket : IPacket
{
    public PacketId Id => PacketId.WeaponList;

    /// <summary>
    /// Hash is a length-prefixed byte block, so this packet does not fix its size.
    /// </summary>
    public List<(string Name, byte[] Hash, WeaponFlags Flags)> Weapons = new();

    public void Serialize(PacketWriter writer)
    {
        // With a 16-bit count, at most 65535 weapons fit in one list.
        writer.WriteUInt16((ushort)Weapons.Count);

        foreach ((string name, byte[] hash, WeaponFlags flags) in Weapons)
        {
            writer.WriteString(name);
            writer.WriteBytes(hash);
            // Flags travel as one byte, so only WeaponFlags values up to 255 survive.
            writer.WriteByte((byte)flags);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        int count = reader.ReadUInt16();
        Weapons = new List<(string, byte[], WeaponFlags)>(count);

        for (int i = 0; i < count; i++)
            Weapons.Add((reader.ReadString(), reader.ReadBytes(), (WeaponFlags)reader.ReadByte()));
    }
}

/// <summary>
/// WEAPON_REQUEST — client to server: send me this loaded script (an empty
/// name asks for the whole set). The server answers with WEAPON_SCRIPT, or
/// WEAPON_NOT_FOUND for an unknown name.
/// </summary>
public sealed class WeaponRequestPacket : IPacket
{
    public PacketId Id => PacketId.WeaponRequest;

    /// <summary>
    /// The empty name asks for the whole set, so a weapon whose name is the empty string cannot be
    /// requested alone.
    /// </summary>
    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>
/// WEAPON_SCRIPT — server to client: one weapon script by name, with its
/// image hash, its source and its flags.
/// </summary>
public sealed class WeaponScriptPacket : IPacket
{
    public PacketId Id => PacketId.WeaponScript;

    public string Name = "";
    public byte[] Hash = Array.Empty<byte>(); // hash of the image
    public string Js = ""; // weapon source
    public WeaponFlags Flags;

    /// <summary>
    /// Flags is written last, after the source, while in WEAPON_LIST it follows the hash. Keep each
    /// packet's own order on both sides.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteBytes(Hash);
        writer.WriteString(Js);
        writer.WriteByte((byte)Flags);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        Hash = reader.ReadBytes();
        Js = reader.ReadString();
        Flags = (WeaponFlags)reader.ReadByte();
    }
}

/// <summary>
/// WEAPON_NOT_FOUND — the named weapon is not known.
/// </summary>
public sealed class WeaponNotFoundPacket : IPacket
{
    public PacketId Id => PacketId.WeaponNotFound;

    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>
/// WEAPON_ADD — server to client mid-session: a weapon was added or changed;
/// here is its hash — fetch the body with WEAPON_REQUEST only when the hash
/// is new to your cache.
/// </summary>
public sealed class WeaponAddPacket : IPacket
{
    public PacketId Id => PacketId.WeaponAdd;

    public string Name = "";
    /// <summary>
    /// The client compares this with its cache, and a match means no WEAPON_REQUEST is needed.
    /// </summary>
    public byte[] Hash = Array.Empty<byte>();
    public WeaponFlags Flags;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteBytes(Hash);
        writer.WriteByte((byte)Flags);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        Hash = reader.ReadBytes();
        Flags = (WeaponFlags)reader.ReadByte();
    }
}

/// <summary>
/// WEAPON_REMOVE — server to client mid-session: the named weapon was removed.
/// </summary>
public sealed class WeaponRemovePacket : IPacket
{
    public PacketId Id => PacketId.WeaponRemove;

    /// <summary>
    /// Only the name travels, with no hash, so removal does not depend on which version the client
    /// holds.
    /// </summary>
    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}
