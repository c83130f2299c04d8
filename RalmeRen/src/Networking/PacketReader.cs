using System.Text;

namespace RalmeRen.Networking;

/// <summary>
/// Read side of a packet payload. Cursor-walks the byte array Serialize produced; on a
/// well-formed packet of the matching registered shape every Read is valid by construction,
/// and a malformed one fails loud with an exception rather than silently desyncing fields.
/// </summary>
public sealed class PacketReader : IDisposable
{
    private readonly MemoryStream _stream;
    private readonly BinaryReader _reader;

    public PacketReader(byte[] data, int offset, int count)
    {
        // Position and Length are relative to the slice, so Remaining never counts bytes outside
        // offset..offset+count.
        _stream = new MemoryStream(data, offset, count, writable: false);
        // ReadString decodes a 7-bit length prefix followed by UTF-8 bytes.
        _reader = new BinaryReader(_stream, Encoding.UTF8);
    }

    public int Remaining => (int)(_stream.Length - _stream.Position);

    /// <summary>
    /// All fixed-size reads are little-endian and throw EndOfStreamException on a truncated
    /// payload.
    /// </summary>
    public byte ReadByte() => _reader.ReadByte();
    public bool ReadBool() => _reader.ReadBoolean();
    public short ReadInt16() => _reader.ReadInt16();
    public ushort ReadUInt16() => _reader.ReadUInt16();
    public int ReadInt32() => _reader.ReadInt32();
    public uint ReadUInt32() => _reader.ReadUInt32();
    public long ReadInt64() => _reader.ReadInt64();
    public ulong ReadUInt64() => _reader.ReadUInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public string ReadString() => _reader.ReadString();
    public int ReadVarInt() => _reader.Read7BitEncodedInt();

    /// <summary>Length-prefixed blob: a 7-bit encoded length followed by that many bytes.</summary>
    public byte[] ReadBytes()
    {
        var length = _reader.Read7BitEncodedInt();
        // ReadBytes would quietly return a short array at the end of the stream. A five-byte
        // prefix can also decode negative. Length 10 with 4 remaining throws.
        if (length < 0 || length > Remaining)
            throw new InvalidDataException($"Byte blob length {length} exceeds remaining payload ({Remaining}).");
        return _reader.ReadBytes(length);
    }

    public void Dispose()
    {
        _reader.Dispose();
        _stream.Dispose();
    }
}
