namespace RalmeRen.Networking.Packets;

/// <summary>
/// ASSET_REQUEST — client to server: send me this file. <see cref="CachedHash"/> is the SHA-256
/// of the copy on disk (empty when there is none); the server answers ASSET_UP_TO_DATE when it
/// matches, else ASSET_BEGIN/CHUNK/COMPLETE or ASSET_NOT_FOUND.
/// </summary>
public sealed class AssetRequestPacket : IPacket
{
    public PacketId Id => PacketId.AssetRequest;

    /// <summary>A bare file name or a relative path with '/'.</summary>
    public string Name = "";
    public byte[] CachedHash = Array.Empty<byte>();
    /// <summary>Lets the server resolve a name inside that category's folders.</summary>
    public AssetCategory Category;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteBytes(CachedHash);
        writer.WriteByte((byte)Category);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        CachedHash = reader.ReadBytes();
        Category = (AssetCategory)reader.ReadByte();
    }
}

/// <summary>ASSET_UP_TO_DATE — the cached copy of the requested name is current.</summary>
public sealed class AssetUpToDatePacket : IPacket
{
    public PacketId Id => PacketId.AssetUpToDate;

    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>ASSET_NOT_FOUND — the server has no file of the requested name.</summary>
public sealed class AssetNotFoundPacket : IPacket
{
    public PacketId Id => PacketId.AssetNotFound;

    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>
/// ASSET_BEGIN — opens transfer <see cref="TransferId"/> of the requested <see cref="Name"/>,
/// stored under the server's relative path <see cref="ResolvedName"/>. <see cref="Hash"/> is the
/// SHA-256 of the whole content, checked after ASSET_COMPLETE.
/// </summary>
public sealed class AssetBeginPacket : IPacket
{
    public PacketId Id => PacketId.AssetBegin;

    public uint TransferId;
    public string Name = "";
    public string ResolvedName = "";
    public byte[] Hash = Array.Empty<byte>();

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(TransferId);
        writer.WriteString(Name);
        writer.WriteString(ResolvedName);
        writer.WriteBytes(Hash);
    }

    public void Deserialize(PacketReader reader)
    {
        TransferId = reader.ReadUInt32();
        Name = reader.ReadString();
        ResolvedName = reader.ReadString();
        Hash = reader.ReadBytes();
    }
}

/// <summary>ASSET_CHUNK — the next piece of a transfer's content, in order.</summary>
public sealed class AssetChunkPacket : IPacket
{
    public PacketId Id => PacketId.AssetChunk;

    public uint TransferId;
    public byte[] Data = Array.Empty<byte>();

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(TransferId);
        writer.WriteBytes(Data);
    }

    public void Deserialize(PacketReader reader)
    {
        TransferId = reader.ReadUInt32();
        Data = reader.ReadBytes();
    }
}

/// <summary>ASSET_COMPLETE — all chunks of the transfer were sent.</summary>
public sealed class AssetCompletePacket : IPacket
{
    public PacketId Id => PacketId.AssetComplete;

    public uint TransferId;

    public void Serialize(PacketWriter writer) => writer.WriteUInt32(TransferId);
    public void Deserialize(PacketReader reader) => TransferId = reader.ReadUInt32();
}

/// <summary>
/// DEFAULT_ASSET_MANIFEST — the server's stock assets, the fallbacks for names it cannot find;
/// the client fetches each in advance.
/// </summary>
public sealed class DefaultAssetManifestPacket : IPacket
{
    public PacketId Id => PacketId.DefaultAssetManifest;

    public List<(string Name, AssetCategory Category)> Assets = new();

    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(Assets.Count);
        foreach (var (name, category) in Assets)
        {
            writer.WriteString(name);
            writer.WriteByte((byte)category);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        var count = reader.ReadVarInt();
        Assets = new();
        for (var i = 0; i < count; i++)
            Assets.Add((reader.ReadString(), (AssetCategory)reader.ReadByte()));
    }
}
