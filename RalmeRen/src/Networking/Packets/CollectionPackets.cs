/*
 * Keeps keyed JSON records for a (collection, scope) pair in step between peers. It covers full
 * snapshots, per-key deltas, drop notices, version handshakes, and request/result pairs for
 * queries and key fetches. Each packet writes its fields in a fixed order through PacketWriter and
 * reads them back in that same order through PacketReader, so the two methods of a class must
 * always change together. Lists go on the wire as a varint count followed by the items. Every
 * Deserialize that reads a list builds a fresh one, so reading into a reused instance replaces its
 * contents rather than appending. Results are matched to their requests by RequestId.
 */
using System;
using System.Collections.Generic;

namespace RalmeRen.Networking.Packets;

/// <summary>Full dump. Wipes whatever the local cache had for this (collection, scope)
/// and replaces it with the supplied records at <see cref="Version"/>.</summary>
public sealed class CollectionSnapshotPacket : IPacket
{
    /// <summary>
    /// Collection and Scope together name the cache entry. They lead the wire layout here and in
    /// the Delta, Drop, Have, UpToDate and CacheHave packets.
    /// </summary>
    public string Collection = "";
    public string Scope = "";
    public ulong Version;
    /// <summary>
    /// Records are written in list order. Duplicate keys are sent as they are, because nothing in
    /// this class merges them.
    /// </summary>
    public List<(string key, string json)> Records = new();

    public PacketId Id => PacketId.CollectionSnapshot;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteUInt64(Version);
        // The count goes before the items so the reader knows how many pairs to read; an empty
        // list writes only a count of 0.
        writer.WriteVarInt(Records.Count);
        foreach (var (k, j) in Records)
        {
            writer.WriteString(k);
            writer.WriteString(j);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Version = reader.ReadUInt64();
        // The loop is driven by this count. A count of 0, or a negative varint, leaves the list
        // empty because the loop condition fails at once.
        var n = reader.ReadVarInt();
        Records = new();
        // C# evaluates tuple elements left to right, so the first ReadString yields the key and
        // the second the JSON, matching the write order.
        for (var i = 0; i < n; i++)
            Records.Add((reader.ReadString(), reader.ReadString()));
    }
}

/// <summary>Per-key ops to apply on top of the client's current version.</summary>
public sealed class CollectionDeltaPacket : IPacket
{
    public string Collection = "";
    public string Scope = "";
    public ulong Version;
    /// <summary>
    /// Each op carries a Kind byte, a Key and a Json string. What each Kind value means is decided
    /// by whoever applies the ops.
    /// </summary>
    public List<CollectionOp> Ops = new();

    public PacketId Id => PacketId.CollectionDelta;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteUInt64(Version);
        writer.WriteVarInt(Ops.Count);
        foreach (var op in Ops)
        {
            // All three fields are written for every op, whatever its Kind. This keeps the per-op
            // layout fixed, so the reader never branches on Kind.
            writer.WriteByte(op.Kind);
            writer.WriteString(op.Key);
            writer.WriteString(op.Json);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Version = reader.ReadUInt64();
        var n = reader.ReadVarInt();
        Ops = new();
        // Object initializers run in textual order, so Kind, Key and Json are read in exactly the
        // order Serialize wrote them.
        for (var i = 0; i < n; i++)
            Ops.Add(new CollectionOp
            {
                Kind = reader.ReadByte(),
                Key = reader.ReadString(),
                Json = reader.ReadString(),
            });
    }
}

/// <summary>Tell the client to drop its cached copy of (collection, scope).</summary>
public sealed class CollectionDropPacket : IPacket
{
    public string Collection = "";
    public string Scope = "";

    public PacketId Id => PacketId.CollectionDrop;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection);
        writer.WriteString(Scope);
    }

    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString();
        Scope = reader.ReadString();
    }
}

/// <summary>Client → server: I have this collection at this version from disk.</summary>
public sealed class CollectionHavePacket : IPacket
{
    public string Collection = "";
    public string Scope = "";
    public ulong Version;

    /// <summary>
    /// The wire layout is identical to CollectionUpToDatePacket, so only the PacketId tells the two
    /// apart.
    /// </summary>
    public PacketId Id => PacketId.CollectionHave;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteUInt64(Version);
    }

    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Version = reader.ReadUInt64();
    }
}

/// <summary>Server → client: your cached copy is fresh, no need to ship a snapshot.</summary>
public sealed class CollectionUpToDatePacket : IPacket
{
    public string Collection = "";
    public string Scope = "";
    public ulong Version;

    public PacketId Id => PacketId.CollectionUpToDate;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteUInt64(Version);
    }

    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Version = reader.ReadUInt64();
    }
}

/// <summary>Client → server: drive the server-side query engine over a collection.
/// Server applies predicate + ordering + limit, returns the matching subset.</summary>
public sealed class CollectionQueryPacket : IPacket
{
    /// <summary>
    /// RequestId is written first and is echoed in CollectionQueryResultPacket, which has no
    /// Collection or Scope of its own.
    /// </summary>
    public uint RequestId;
    public string Collection = "";
    public string Scope = "";
    public string Where = "";
    /// <summary>
    /// The default of "[]" means a query with no parameters still sends a well-formed empty JSON
    /// array.
    /// </summary>
    public string ParamsJson = "[]";
    public int Limit;
    public int Offset;

    public PacketId Id => PacketId.CollectionQuery;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(RequestId);
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteString(Where);
        writer.WriteString(ParamsJson);
        // Limit and Offset go out as varints, and the reader reads them back in the same order:
        // Limit first, then Offset.
        writer.WriteVarInt(Limit);
        writer.WriteVarInt(Offset);
    }

    public void Deserialize(PacketReader reader)
    {
        RequestId = reader.ReadUInt32();
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Where = reader.ReadString();
        ParamsJson = reader.ReadString();
        Limit = reader.ReadVarInt();
        Offset = reader.ReadVarInt();
    }
}

/// <summary>Client → server: fetch a specific set of records by key.
/// Server returns whatever exists + the list of keys that don't.</summary>
public sealed class CollectionFetchPacket : IPacket
{
    public uint RequestId;
    public string Collection = "";
    /// <summary>
    /// The keys are written in list order with a varint count, like the other list fields here.
    /// </summary>
    public List<string> Keys = new();

    public PacketId Id => PacketId.CollectionFetch;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(RequestId);
        writer.WriteString(Collection);
        writer.WriteVarInt(Keys.Count);
        foreach (var k in Keys) writer.WriteString(k);
    }

    public void Deserialize(PacketReader reader)
    {
        RequestId = reader.ReadUInt32();
        Collection = reader.ReadString();
        var n = reader.ReadVarInt();
        Keys = new();
        for (var i = 0; i < n; i++) Keys.Add(reader.ReadString());
    }
}

/// <summary>Server → client: the answer to a <see cref="CollectionFetchPacket"/>.</summary>
public sealed class CollectionFetchResultPacket : IPacket
{
    public uint RequestId;
    public bool Ok;
    public string Error = "";

    /// <summary>Set when <see cref="Ok"/> is true. Echo'd so the client can
    /// route the response without keeping per-request state.</summary>
    public string Collection = "";
    public string Scope = "";
    public ulong Version;

    /// <summary>Records returned for the requested keys that DO exist on the
    /// server. <c>(key, jsonBlob)</c>.</summary>
    public List<(string key, string json)> Records = new();

    /// <summary>Keys the client asked for that the server doesn't know about.</summary>
    public List<string> Missing = new();

    public PacketId Id => PacketId.CollectionFetchResult;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(RequestId);
        // Every field is written whether Ok is true or false. The layout therefore never depends
        // on Ok, and on failure the record fields simply carry whatever values the instance holds.
        writer.WriteBool(Ok);
        writer.WriteString(Error);
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteUInt64(Version);
        writer.WriteVarInt(Records.Count);
        foreach (var (k, j) in Records)
        {
            writer.WriteString(k);
            writer.WriteString(j);
        }
        // Missing has its own varint count after the records. The reader must finish the Records
        // loop before it reads this second count.
        writer.WriteVarInt(Missing.Count);
        foreach (var k in Missing) writer.WriteString(k);
    }

    public void Deserialize(PacketReader reader)
    {
        RequestId = reader.ReadUInt32();
        Ok = reader.ReadBool();
        Error = reader.ReadString();
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Version = reader.ReadUInt64();
        var n = reader.ReadVarInt();
        Records = new();
        for (var i = 0; i < n; i++)
            Records.Add((reader.ReadString(), reader.ReadString()));
        n = reader.ReadVarInt();
        Missing = new();
        for (var i = 0; i < n; i++) Missing.Add(reader.ReadString());
    }
}

/// <summary>
/// Layout: collection, scope, version, then a varint count of keys followed by each key. This is
/// the Have layout with a key list added.
/// </summary>
public sealed class CollectionCacheHavePacket : IPacket
{
    public string Collection = "";
    public string Scope = "";
    public ulong Version;
    public List<string> Keys = new();

    public PacketId Id => PacketId.CollectionCacheHave;
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Collection);
        writer.WriteString(Scope);
        writer.WriteUInt64(Version);
        writer.WriteVarInt(Keys.Count);
        foreach (var k in Keys) writer.WriteString(k);
    }
    public void Deserialize(PacketReader reader)
    {
        Collection = reader.ReadString();
        Scope = reader.ReadString();
        Version = reader.ReadUInt64();
        var n = reader.ReadVarInt();
        Keys = new();
        for (var i = 0; i < n; i++) Keys.Add(reader.ReadString());
    }
}

/// <summary>Server → client: the records that matched.</summary>
public sealed class CollectionQueryResultPacket : IPacket
{
    /// <summary>
    /// Only RequestId links this result to its CollectionQueryPacket, because the collection and
    /// scope are not echoed.
    /// </summary>
    public uint RequestId;
    public bool Ok;
    public string Error = "";
    public List<(string key, string json)> Records = new();

    public PacketId Id => PacketId.CollectionQueryResult;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(RequestId);
        writer.WriteBool(Ok);
        writer.WriteString(Error);
        writer.WriteVarInt(Records.Count);
        foreach (var (k, j) in Records)
        {
            writer.WriteString(k);
            writer.WriteString(j);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        RequestId = reader.ReadUInt32();
        Ok = reader.ReadBool();
        Error = reader.ReadString();
        var n = reader.ReadVarInt();
        Records = new();
        for (var i = 0; i < n; i++)
            Records.Add((reader.ReadString(), reader.ReadString()));
    }
}
