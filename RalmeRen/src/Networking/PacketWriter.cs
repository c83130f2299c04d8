using System.Text;

namespace RalmeRen.Networking;

/// <summary>
/// Write side of a packet payload, the exact mirror of <see cref="PacketReader"/>: little-endian
/// fixed-size values, strings as a 7-bit length prefix and UTF-8 bytes.
/// </summary>
public sealed class PacketWriter : IDisposable
{
    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _writer;

    public PacketWriter() => _writer = new BinaryWriter(_stream, Encoding.UTF8);

    public void WriteByte(byte value) => _writer.Write(value);
    public void WriteBool(bool value) => _writer.Write(value);
    public void WriteUInt16(ushort value) => _writer.Write(value);
    public void WriteUInt32(uint value) => _writer.Write(value);
    public void WriteInt64(long value) => _writer.Write(value);
    public void WriteUInt64(ulong value) => _writer.Write(value);
    public void WriteSingle(float value) => _writer.Write(value);
    public void WriteString(string value) => _writer.Write(value ?? "");
    public void WriteVarInt(int value) => _writer.Write7BitEncodedInt(value);

    /// <summary>Length-prefixed blob: a 7-bit encoded length followed by the bytes (null = empty).</summary>
    public void WriteBytes(byte[] value)
    {
        value ??= Array.Empty<byte>();
        _writer.Write7BitEncodedInt(value.Length);
        _writer.Write(value);
    }

    /// <summary>The bytes written so far.</summary>
    public byte[] ToArray()
    {
        _writer.Flush();
        return _stream.ToArray();
    }

    public void Dispose()
    {
        _writer.Dispose();
        _stream.Dispose();
    }
}
