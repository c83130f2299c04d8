/*
 * Defines the packets for a remote-control channel: browsing and editing collections and their
 * records, the player list and live player updates, chat, logs and commands, admin actions on a
 * player, and file listing and transfer. Every packet follows the shared `IPacket` pattern of a
 * fixed `Id` and mirrored write/read order. Lists are sent as a VarInt count followed by that many
 * items, and each `Deserialize` replaces the list with a new one, so a reused instance never keeps
 * old entries. `RcCollectionInfo` and `RcPlayerInfo` are not packets themselves; they are written
 * inside the list packets that hold them.
 */
using System;
using System.Collections.Generic;

namespace RalmeRen.Networking.Packets;

/// <summary>
/// Requests metadata for every collection the server knows about.
/// </summary>
public sealed class RcCollectionsGetPacket : IPacket
{
    /// <summary>
    /// The request has no payload: both methods do nothing, and the `Id` alone carries the request.
    /// </summary>
    public PacketId Id => PacketId.RcCollectionsGet;

    public void Serialize(PacketWriter writer) { }
    public void Deserialize(PacketReader reader) { }
}

public sealed class RcCollectionsDataPacket : IPacket
{
    public PacketId Id => PacketId.RcCollectionsData;

    public List<RcCollectionInfo> Collections = new();

    public void Serialize(PacketWriter writer)
    {
        // The VarInt count comes first, then each collection's nine fields in list order.
        writer.WriteVarInt(Collections.Count);
        foreach (var c in Collections)
            c.Serialize(writer);
    }

    public void Deserialize(PacketReader reader)
    {
        int count = reader.ReadVarInt();
        // A new list is allocated before reading. A count of zero or below skips the loop and
        // leaves it empty.
        Collections = new List<RcCollectionInfo>();
        for (int i = 0; i < count; i++)
        {
            var c = new RcCollectionInfo();
            c.Deserialize(reader);
            Collections.Add(c);
        }
    }
}

/// <summary>
/// Metadata for one collection, written only as an element of `RcCollectionsDataPacket`. Its first
/// six fields use the same order as `RcCollectionCreatePacket`, followed by `SchemaJson` and two
/// VarInt counters.
/// </summary>
public sealed class RcCollectionInfo
{
    public string Name = "";
    public string Scope = "";
    public string Audience = "";
    public string Backing = "";
    public string Replicate = "";
    public bool ReadOnly;
    public string SchemaJson = "";
    public int LoadedScopes;
    public int LoadedRecords;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(Scope);
        writer.WriteString(Audience);
        writer.WriteString(Backing);
        writer.WriteString(Replicate);
        // `ReadOnly` sits between `Replicate` and `SchemaJson` on the wire, and both methods must
        // keep it there.
        writer.WriteBool(ReadOnly);
        writer.WriteString(SchemaJson);
        writer.WriteVarInt(LoadedScopes);
        writer.WriteVarInt(LoadedRecords);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        Scope = reader.ReadString();
        Audience = reader.ReadString();
        Backing = reader.ReadString();
        Replicate = reader.ReadString();
        ReadOnly = reader.ReadBool();
        SchemaJson = reader.ReadString();
        LoadedScopes = reader.ReadVarInt();
        LoadedRecords = reader.ReadVarInt();
    }
}

/// <summary>
/// Creates a collection.
/// </summary>
public sealed class RcCollectionCreatePacket : IPacket
{
    /// <summary>
    /// The same six leading fields and order as `RcCollectionInfo`, without the schema and
    /// counters.
    /// </summary>
    public PacketId Id => PacketId.RcCollectionCreate;

    public string Name = "";
    public string Scope = "";
    public string Audience = "";
    public string Backing = "";
    public string Replicate = "";
    public bool ReadOnly;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(Scope);
        writer.WriteString(Audience);
        writer.WriteString(Backing);
        writer.WriteString(Replicate);
        writer.WriteBool(ReadOnly);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        Scope = reader.ReadString();
        Audience = reader.ReadString();
        Backing = reader.ReadString();
        Replicate = reader.ReadString();
        ReadOnly = reader.ReadBool();
    }
}

/// <summary>
/// Only the collection name is sent.
/// </summary>
public sealed class RcCollectionDeletePacket : IPacket
{
    public PacketId Id => PacketId.RcCollectionDelete;

    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>
/// Asks for the scope names of one collection, with a filter string and a VarInt limit after the
/// name.
/// </summary>
public sealed class RcCollectionScopesGetPacket : IPacket
{
    public PacketId Id => PacketId.RcCollectionScopesGet;

    public string Name = "";
    public string Filter = "";
    public int Limit;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(Filter);
        writer.WriteVarInt(Limit);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        Filter = reader.ReadString();
        Limit = reader.ReadVarInt();
    }
}

public sealed class RcCollectionScopesDataPacket : IPacket
{
    public PacketId Id => PacketId.RcCollectionScopesData;

    /// <summary>
    /// `Truncated` is written after the whole list, so the reader must consume every scope string
    /// before reaching it.
    /// </summary>
    public string Name = "";
    public List<string> Scopes = new();
    /// <summary>True when the store had more scopes than fit in the reply cap.</summary>
    public bool Truncated;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteVarInt(Scopes.Count);
        foreach (var scope in Scopes)
            writer.WriteString(scope);
        writer.WriteBool(Truncated);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        int count = reader.ReadVarInt();
        Scopes = new List<string>();
        for (int i = 0; i < count; i++)
            Scopes.Add(reader.ReadString());
        Truncated = reader.ReadBool();
    }
}

/// <summary>
/// Sets one record: collection name, scope, key, and the record's JSON text.
/// </summary>
public sealed class RcCollectionRecordPutPacket : IPacket
{
    public PacketId Id => PacketId.RcCollectionRecordPut;

    public string Name = "";
    public string Scope = "";
    public string Key = "";
    public string Json = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(Scope);
        writer.WriteString(Key);
        writer.WriteString(Json);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        Scope = reader.ReadString();
        Key = reader.ReadString();
        Json = reader.ReadString();
    }
}

/// <summary>
/// Carries a collection name and the new read-only state.
/// </summary>
public sealed class RcCollectionSetReadOnlyPacket : IPacket
{
    public PacketId Id => PacketId.RcCollectionSetReadOnly;

    public string Name = "";
    public bool ReadOnly;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteBool(ReadOnly);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        ReadOnly = reader.ReadBool();
    }
}

public sealed class RcCollectionSetSchemaPacket : IPacket
{
    public PacketId Id => PacketId.RcCollectionSetSchema;

    public string Name = "";
    /// <summary>A schema's JSON value; empty clears it.</summary>
    public string SchemaJson = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(SchemaJson);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        SchemaJson = reader.ReadString();
    }
}

/// <summary>
/// Asks for a window of records within one scope. `Offset` and `Limit` are both written as VarInts
/// after the two strings.
/// </summary>
public sealed class RcCollectionRecordsGetPacket : IPacket
{
    public PacketId Id => PacketId.RcCollectionRecordsGet;

    public string Name = "";
    public string Scope = "";
    public int Offset;
    public int Limit;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(Scope);
        writer.WriteVarInt(Offset);
        writer.WriteVarInt(Limit);
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        Scope = reader.ReadString();
        Offset = reader.ReadVarInt();
        Limit = reader.ReadVarInt();
    }
}

public sealed class RcCollectionRecordsDataPacket : IPacket
{
    public PacketId Id => PacketId.RcCollectionRecordsData;

    public string Name = "";
    public string Scope = "";
    public List<(string Key, string Json)> Records = new();
    /// <summary>Records in this scope, regardless of the requested window.</summary>
    public int Total;
    /// <summary>True when the scope is a live collection.</summary>
    public bool Live;

    /// <summary>
    /// Wire order: name, scope, `Total`, `Live`, the record count, then key and JSON for each
    /// record. The reader follows the same sequence.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteString(Scope);
        writer.WriteVarInt(Total);
        writer.WriteBool(Live);
        writer.WriteVarInt(Records.Count);
        foreach (var (key, json) in Records)
        {
            writer.WriteString(key);
            writer.WriteString(json);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        Name = reader.ReadString();
        Scope = reader.ReadString();
        Total = reader.ReadVarInt();
        Live = reader.ReadBool();
        int count = reader.ReadVarInt();
        Records = new List<(string Key, string Json)>();
        for (int i = 0; i < count; i++)
            Records.Add((reader.ReadString(), reader.ReadString()));
    }
}

/// <summary>
/// One player's row in the remote-control player list. `Direction` is kept as a raw byte here
/// rather than the `Direction` enum, and the two durations are fixed 64-bit integers.
/// </summary>
public sealed class RcPlayerInfo
{
    public uint PlayerId;
    public string Account = "";
    public string Level = "";
    public float X;
    public float Y;
    public byte Direction;
    public string Chat = "";
    public long IdleMs;
    public long OnlineMs;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(PlayerId);
        writer.WriteString(Account);
        writer.WriteString(Level);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteByte(Direction);
        writer.WriteString(Chat);
        writer.WriteInt64(IdleMs);
        writer.WriteInt64(OnlineMs);
    }

    public void Deserialize(PacketReader reader)
    {
        PlayerId = reader.ReadUInt32();
        Account = reader.ReadString();
        Level = reader.ReadString();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Direction = reader.ReadByte();
        Chat = reader.ReadString();
        IdleMs = reader.ReadInt64();
        OnlineMs = reader.ReadInt64();
    }
}

/// <summary>
/// A chat line, written as account, text, then a Unix millisecond timestamp.
/// </summary>
public sealed class RcChatPacket : IPacket
{
    public PacketId Id => PacketId.RcChat;

    public string Account = "";
    public string Text = "";
    public long UnixMs;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Account);
        writer.WriteString(Text);
        writer.WriteInt64(UnixMs);
    }

    public void Deserialize(PacketReader reader)
    {
        Account = reader.ReadString();
        Text = reader.ReadString();
        UnixMs = reader.ReadInt64();
    }
}

/// <summary>
/// The whole command is a single string, sent as-is.
/// </summary>
public sealed class RcCommandPacket : IPacket
{
    public PacketId Id => PacketId.RcCommand;

    public string CommandLine = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(CommandLine);
    public void Deserialize(PacketReader reader) => CommandLine = reader.ReadString();
}

public sealed class RcLogPacket : IPacket
{
    public PacketId Id => PacketId.RcLog;

    public List<(long UnixMs, string Text)> Lines = new();

    /// <summary>
    /// Each log line goes out as its timestamp followed by its text, after a VarInt count.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(Lines.Count);
        foreach (var (unixMs, text) in Lines)
        {
            writer.WriteInt64(unixMs);
            writer.WriteString(text);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        int count = reader.ReadVarInt();
        Lines = new List<(long UnixMs, string Text)>();
        for (int i = 0; i < count; i++)
            Lines.Add((reader.ReadInt64(), reader.ReadString()));
    }
}

public sealed class RcPlayerListPacket : IPacket
{
    public PacketId Id => PacketId.RcPlayerList;

    /// <summary>
    /// A full list of player rows, in contrast to the single-player deltas in
    /// `RcPlayerUpdatePacket`.
    /// </summary>
    public List<RcPlayerInfo> Players = new();

    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(Players.Count);
        foreach (var p in Players)
            p.Serialize(writer);
    }

    public void Deserialize(PacketReader reader)
    {
        int count = reader.ReadVarInt();
        Players = new List<RcPlayerInfo>();
        for (int i = 0; i < count; i++)
        {
            var p = new RcPlayerInfo();
            p.Deserialize(reader);
            Players.Add(p);
        }
    }
}

/// <summary>
/// Sent as a single byte. Only `Leave` changes the packet layout; the other kinds all carry a full
/// `RcPlayerInfo`.
/// </summary>
public enum RcPlayerUpdateKind : byte
{
    Join = 0,
    Move = 1,
    Leave = 2,
    Chat = 3,
    Props = 4,
}

public sealed class RcPlayerUpdatePacket : IPacket
{
    public PacketId Id => PacketId.RcPlayerUpdate;

    public RcPlayerUpdateKind Kind;
    /// <summary>For <see cref="RcPlayerUpdateKind.Leave"/>: only <c>PlayerId</c> is filled in.</summary>
    public RcPlayerInfo Player = new();

    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte((byte)Kind);
        // A leave sends only the id, and `Deserialize` must branch on the same kind to stay in
        // step.
        if (Kind == RcPlayerUpdateKind.Leave)
        {
            writer.WriteUInt32(Player.PlayerId);
            return;
        }
        Player.Serialize(writer);
    }

    public void Deserialize(PacketReader reader)
    {
        Kind = (RcPlayerUpdateKind)reader.ReadByte();
        // A new `RcPlayerInfo` is made before reading, so after a `Leave` every field except
        // `PlayerId` holds its default.
        Player = new RcPlayerInfo();
        if (Kind == RcPlayerUpdateKind.Leave)
        {
            Player.PlayerId = reader.ReadUInt32();
            return;
        }
        Player.Deserialize(reader);
    }
}

public enum RcAdminAction : byte
{
    Disconnect = 0,
    Warp = 1,
    WarpTo = 2,
    SetNick = 3,
    SetChat = 4,
    Message = 5,
}

/// <summary>
/// All six fields are written for every `Action`, whether or not that action uses them.
/// </summary>
public sealed class RcPlayerAdminPacket : IPacket
{
    public PacketId Id => PacketId.RcPlayerAdmin;

    public uint TargetPlayerId;
    public RcAdminAction Action;
    public string Arg1 = "";
    public string Arg2 = "";
    public float X;
    public float Y;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(TargetPlayerId);
        writer.WriteByte((byte)Action);
        writer.WriteString(Arg1);
        writer.WriteString(Arg2);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
    }

    public void Deserialize(PacketReader reader)
    {
        TargetPlayerId = reader.ReadUInt32();
        Action = (RcAdminAction)reader.ReadByte();
        Arg1 = reader.ReadString();
        Arg2 = reader.ReadString();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
    }
}

public sealed class RcFileListPacket : IPacket
{
    public PacketId Id => PacketId.RcFileList;

    /// <summary>Server-relative directory path; empty means the server root.</summary>
    public string Path = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Path);
    public void Deserialize(PacketReader reader) => Path = reader.ReadString();
}

public sealed class RcFileListResponsePacket : IPacket
{
    public PacketId Id => PacketId.RcFileListResponse;

    public string Path = "";
    /// <summary>
    /// Each entry is sent as name, directory flag, size, and last-modified time, after the VarInt
    /// count.
    /// </summary>
    public List<(string Name, bool IsDirectory, long Size, long LastModifiedUnixMs)> Entries = new();

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Path);
        writer.WriteVarInt(Entries.Count);
        foreach (var e in Entries)
        {
            writer.WriteString(e.Name);
            writer.WriteBool(e.IsDirectory);
            writer.WriteInt64(e.Size);
            writer.WriteInt64(e.LastModifiedUnixMs);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        Path = reader.ReadString();
        int count = reader.ReadVarInt();
        Entries = new List<(string, bool, long, long)>();
        for (int i = 0; i < count; i++)
            Entries.Add((reader.ReadString(), reader.ReadBool(), reader.ReadInt64(), reader.ReadInt64()));
    }
}

public sealed class RcFileGetPacket : IPacket
{
    public PacketId Id => PacketId.RcFileGet;

    public string Path = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Path);
    public void Deserialize(PacketReader reader) => Path = reader.ReadString();
}

/// <summary>
/// Opens a transfer with an id, a path, a size, and a SHA-256 byte array. `Sha256` defaults to an
/// empty array.
/// </summary>
public sealed class RcFileBeginPacket : IPacket
{
    public PacketId Id => PacketId.RcFileBegin;

    public uint TransferId;
    public string Path = "";
    public long TotalSize;
    public byte[] Sha256 = Array.Empty<byte>();

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(TransferId);
        writer.WriteString(Path);
        writer.WriteInt64(TotalSize);
        writer.WriteBytes(Sha256);
    }

    public void Deserialize(PacketReader reader)
    {
        TransferId = reader.ReadUInt32();
        Path = reader.ReadString();
        TotalSize = reader.ReadInt64();
        Sha256 = reader.ReadBytes();
    }
}

/// <summary>
/// One piece of file data, tagged with the `TransferId`.
/// </summary>
public sealed class RcFileChunkPacket : IPacket
{
    public PacketId Id => PacketId.RcFileChunk;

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

/// <summary>
/// Only the `TransferId` is sent.
/// </summary>
public sealed class RcFileCompletePacket : IPacket
{
    public PacketId Id => PacketId.RcFileComplete;

    public uint TransferId;

    public void Serialize(PacketWriter writer) => writer.WriteUInt32(TransferId);
    public void Deserialize(PacketReader reader) => TransferId = reader.ReadUInt32();
}

/// <summary>
/// Opens an upload with an id, a path, and a size. Unlike `RcFileBeginPacket`, it carries no hash.
/// </summary>
public sealed class RcFilePutBeginPacket : IPacket
{
    public PacketId Id => PacketId.RcFilePutBegin;

    public uint TransferId;
    public string Path = "";
    public long TotalSize;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(TransferId);
        writer.WriteString(Path);
        writer.WriteInt64(TotalSize);
    }

    public void Deserialize(PacketReader reader)
    {
        TransferId = reader.ReadUInt32();
        Path = reader.ReadString();
        TotalSize = reader.ReadInt64();
    }
}

/// <summary>
/// Sent as one byte in `RcFileOpResultPacket`.
/// </summary>
public enum RcFileOp : byte
{
    Mkdir = 0,
    Delete = 1,
    Move = 2,
}

public sealed class RcFileOpResultPacket : IPacket
{
    public PacketId Id => PacketId.RcFileOpResult;

    public RcFileOp Op;
    public string Path = "";
    /// <summary>
    /// `Error` is written even when `Ok` is true, so the reader always consumes both fields.
    /// </summary>
    public bool Ok;
    public string Error = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte((byte)Op);
        writer.WriteString(Path);
        writer.WriteBool(Ok);
        writer.WriteString(Error);
    }

    public void Deserialize(PacketReader reader)
    {
        Op = (RcFileOp)reader.ReadByte();
        Path = reader.ReadString();
        Ok = reader.ReadBool();
        Error = reader.ReadString();
    }
}
