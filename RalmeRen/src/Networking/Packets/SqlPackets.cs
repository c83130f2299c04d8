using System.Collections.Generic;
using RalmeRen.Networking;

namespace RalmeRen.Networking.Packets;

/// <summary>
/// RC_SQL_DB_LIST_GET — ask which databases the console store holds.
/// </summary>
public sealed class RcSqlDbListGetPacket : IPacket
{
    public PacketId Id => PacketId.RcSqlDbListGet;

    public void Serialize(PacketWriter writer) { }
    public void Deserialize(PacketReader reader) { }
}

/// <summary>
/// RC_SQL_DB_LIST — server to client: the stored database names.
/// </summary>
public sealed class RcSqlDbListPacket : IPacket
{
    public PacketId Id => PacketId.RcSqlDbList;

    public List<string> Names = new();

    public void Serialize(PacketWriter writer)
    {
        // A varint count is followed by the names in list order. An empty store sends just a zero
        // count.
        writer.WriteVarInt(Names.Count);

        foreach (string name in Names)
            writer.WriteString(name);
    }

    public void Deserialize(PacketReader reader)
    {
        int count = reader.ReadVarInt();
        Names = new List<string>(count);

        for (int i = 0; i < count; i++)
            Names.Add(reader.ReadString());
    }
}

/// <summary>
/// RC_SQL_SCHEMA_GET — ask for one database's structure.
/// </summary>
public sealed class RcSqlSchemaGetPacket : IPacket
{
    public PacketId Id => PacketId.RcSqlSchemaGet;

    public string Db = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Db);
    public void Deserialize(PacketReader reader) => Db = reader.ReadString();
}

/// <summary>
/// RC_SQL_SCHEMA_DATA — one database's structure (tables, indexes, views,
/// triggers) as JSON.
/// </summary>
public sealed class RcSqlSchemaDataPacket : IPacket
{
    public PacketId Id => PacketId.RcSqlSchemaData;

    public string Db = "";
    public string SchemaJson = "";

    /// <summary>
    /// Db is echoed so the client can tell which database the schema belongs to.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Db);
        writer.WriteString(SchemaJson);
    }

    public void Deserialize(PacketReader reader)
    {
        Db = reader.ReadString();
        SchemaJson = reader.ReadString();
    }
}

/// <summary>
/// RC_SQL_EXEC — one SQL statement against a database named by <c>Db</c>.
/// The answer (<c>RC_SQL_RESULT</c>) carries the outcome or the failure line.
/// </summary>
public sealed class RcSqlExecPacket : IPacket
{
    public PacketId Id => PacketId.RcSqlExec;

    /// <summary>
    /// RC_SQL_RESULT echoes this value so the client can pair each answer with its statement when
    /// several are pending.
    /// </summary>
    public uint RequestId;
    public string Db = "";
    public string Sql = "";

    public void Serialize(PacketWriter writer)
    {
        // This is a fixed four bytes, not a varint, and RC_SQL_RESULT must write it the same way.
        writer.WriteUInt32(RequestId);
        writer.WriteString(Db);
        writer.WriteString(Sql);
    }

    public void Deserialize(PacketReader reader)
    {
        RequestId = reader.ReadUInt32();
        Db = reader.ReadString();
        Sql = reader.ReadString();
    }
}

/// <summary>
/// RC_SQL_RESULT — server to client: the answer to a prior RC_SQL_EXEC.
/// Failure (<c>Ok</c> false) carries the error line; an empty
/// <c>ResultJson</c> on success is a statement that returned nothing.
/// </summary>
public sealed class RcSqlResultPacket : IPacket
{
    public PacketId Id => PacketId.RcSqlResult;

    public uint RequestId;

    public bool Ok;
    public string Db = "";
    public string Error = ""; // one line on failure

    // On success: {"columns":[...],"rows":[[...],...]}
    public string ResultJson = "";

    /// <summary>
    /// Wire order is request id, Db, Ok, Error, ResultJson, which differs from the declaration
    /// order. Deserialize follows the write order.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(RequestId);
        writer.WriteString(Db);
        writer.WriteBool(Ok);
        writer.WriteString(Error);
        writer.WriteString(ResultJson);
    }

    public void Deserialize(PacketReader reader)
    {
        RequestId = reader.ReadUInt32();
        Db = reader.ReadString();
        Ok = reader.ReadBool();
        Error = reader.ReadString();
        ResultJson = reader.ReadString();
    }
}

/// <summary>
/// RC_SQL_DB_CREATE — add one empty database (<c>Name</c>, a relative path).
/// </summary>
public sealed class RcSqlDbCreatePacket : IPacket
{
    public PacketId Id => PacketId.RcSqlDbCreate;

    /// <summary>
    /// This packet does not check the path. The receiver decides where it resolves.
    /// </summary>
    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}

/// <summary>
/// RC_SQL_DB_DELETE — remove one database by name.
/// </summary>
public sealed class RcSqlDbDeletePacket : IPacket
{
    public PacketId Id => PacketId.RcSqlDbDelete;

    public string Name = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Name);
    public void Deserialize(PacketReader reader) => Name = reader.ReadString();
}
