using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace RalmeRen.Networking;

/// <summary>
/// Encrypted, authenticated framing over a TCP stream.
///
/// Handshake: the client sends magic, its protocol version, an ephemeral ECDH P-256 key and a
/// random nonce. The server answers with its version, its identity key, its own ephemeral key and
/// an ECDSA signature of the whole transcript made with the identity key, which proves that it
/// holds the key the client may have pinned. Both ends derive one AES-256-GCM key per direction
/// from the shared secret with HKDF over the transcript hash.
///
/// Frame: u32 little-endian ciphertext length, ciphertext, 16-byte tag. The nonce is a per-direction
/// counter, so a replayed, reordered, dropped or altered frame fails authentication.
/// </summary>
public sealed class SecureChannel : IDisposable
{
    /// <summary>Wire protocol version; both ends must speak the same.</summary>
    public const int ProtocolVersion = 11;

    private static readonly byte[] Magic = "RRSC"u8.ToArray();
    private const int NonceSize = 32;
    private const int TagSize = 16;
    /// <summary>No payload can exceed the connection's 32 MiB outbound cap.</summary>
    private const int MaxFrameSize = 32 * 1024 * 1024;

    private readonly Stream _stream;
    private readonly AesGcm _sendKey;
    private readonly AesGcm _receiveKey;
    private ulong _sendCounter;
    private ulong _receiveCounter;

    public string ServerFingerprint { get; }

    private SecureChannel(Stream stream, byte[] sendKey, byte[] receiveKey, string serverFingerprint)
    {
        _stream = stream;
        _sendKey = new AesGcm(sendKey, TagSize);
        _receiveKey = new AesGcm(receiveKey, TagSize);
        ServerFingerprint = serverFingerprint;
    }

    /// <summary>
    /// Client side. With pins, the server's fingerprint must equal one of them
    /// (<see cref="ServerIdentityMismatchException"/>); a version difference throws
    /// <see cref="ProtocolVersionMismatchException"/>.
    /// </summary>
    public static async Task<SecureChannel> ConnectHandshakeAsync(
        Stream stream, IReadOnlyCollection<string>? pinnedFingerprints, CancellationToken ct)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var hello = new MemoryStream();
        hello.Write(Magic);
        WriteInt(hello, ProtocolVersion);
        WriteBlob(hello, ecdh.PublicKey.ExportSubjectPublicKeyInfo());
        hello.Write(RandomNumberGenerator.GetBytes(NonceSize));
        var clientHello = hello.ToArray();
        await stream.WriteAsync(clientHello, ct);
        await stream.FlushAsync(ct);

        var serverVersion = await ReadIntAsync(stream, ct);
        if (serverVersion != ProtocolVersion) throw new ProtocolVersionMismatchException(ProtocolVersion, serverVersion);
        var identityKey = await ReadBlobAsync(stream, ct);
        var serverEphemeral = await ReadBlobAsync(stream, ct);
        var signature = await ReadBlobAsync(stream, ct);

        var transcript = Transcript(clientHello, serverVersion, identityKey, serverEphemeral);
        using (var identity = ECDsa.Create())
        {
            identity.ImportSubjectPublicKeyInfo(identityKey, out _);
            if (!identity.VerifyData(transcript, signature, HashAlgorithmName.SHA256))
                throw new System.Security.Authentication.AuthenticationException("The server's handshake signature is invalid.");
        }
        var fingerprint = ServerIdentity.FingerprintOf(identityKey);
        if (pinnedFingerprints is { Count: > 0 } && !pinnedFingerprints.Any(p => ServerIdentity.FingerprintEquals(p, fingerprint)))
            throw new ServerIdentityMismatchException(fingerprint);

        var (c2s, s2c) = DeriveKeys(ecdh, serverEphemeral, transcript);
        return new SecureChannel(stream, c2s, s2c, fingerprint);
    }

    /// <summary>Server side: proves possession of <paramref name="identity"/> and checks the client's version.</summary>
    public static async Task<SecureChannel> AcceptHandshakeAsync(Stream stream, ServerIdentity identity, CancellationToken ct)
    {
        var magic = new byte[Magic.Length];
        await stream.ReadExactlyAsync(magic, ct);
        if (!magic.AsSpan().SequenceEqual(Magic)) throw new InvalidDataException("Not a secure channel client.");
        var clientVersion = await ReadIntAsync(stream, ct);
        var clientEphemeral = await ReadBlobAsync(stream, ct);
        var clientNonce = new byte[NonceSize];
        await stream.ReadExactlyAsync(clientNonce, ct);

        var hello = new MemoryStream();
        hello.Write(Magic);
        WriteInt(hello, clientVersion);
        WriteBlob(hello, clientEphemeral);
        hello.Write(clientNonce);
        var clientHello = hello.ToArray();

        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var serverEphemeral = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        var transcript = Transcript(clientHello, ProtocolVersion, identity.PublicKey, serverEphemeral);
        var reply = new MemoryStream();
        // The version goes first so that an outdated client can report the server's version.
        WriteInt(reply, ProtocolVersion);
        WriteBlob(reply, identity.PublicKey);
        WriteBlob(reply, serverEphemeral);
        WriteBlob(reply, identity.Sign(transcript));
        await stream.WriteAsync(reply.ToArray(), ct);
        await stream.FlushAsync(ct);
        if (clientVersion != ProtocolVersion) throw new ProtocolVersionMismatchException(ProtocolVersion, clientVersion);

        var (c2s, s2c) = DeriveKeys(ecdh, clientEphemeral, transcript);
        return new SecureChannel(stream, s2c, c2s, identity.Fingerprint);
    }

    private static byte[] Transcript(byte[] clientHello, int serverVersion, byte[] identityKey, byte[] serverEphemeral)
    {
        var t = new MemoryStream();
        t.Write(clientHello);
        WriteInt(t, serverVersion);
        WriteBlob(t, identityKey);
        WriteBlob(t, serverEphemeral);
        return t.ToArray();
    }

    private static (byte[] ClientToServer, byte[] ServerToClient) DeriveKeys(ECDiffieHellman ecdh, byte[] peerKey, byte[] transcript)
    {
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(peerKey, out _);
        var secret = ecdh.DeriveRawSecretAgreement(peer.PublicKey);
        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 64, SHA256.HashData(transcript),
            Encoding.ASCII.GetBytes("secure channel keys"));
        CryptographicOperations.ZeroMemory(secret);
        return (keys[..32], keys[32..]);
    }

    /// <summary>Reads one whole frame and returns its decrypted payload; a tampered frame throws.</summary>
    public async ValueTask<byte[]> ReadFrameAsync(CancellationToken ct)
    {
        var header = new byte[4];
        await _stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > MaxFrameSize) throw new InvalidDataException($"Frame length {length} out of range.");
        var body = new byte[length + TagSize];
        await _stream.ReadExactlyAsync(body, ct);
        var payload = new byte[length];
        _receiveKey.Decrypt(Nonce(_receiveCounter++), body.AsSpan(0, length), body.AsSpan(length), payload, header);
        return payload;
    }

    /// <summary>Encrypts and writes one whole frame. Only one writer may call this at a time.</summary>
    public async ValueTask WriteFrameAsync(byte[] payload, CancellationToken ct)
    {
        if (payload.Length > MaxFrameSize) throw new InvalidDataException($"Frame of {payload.Length} bytes is too large.");
        var frame = new byte[4 + payload.Length + TagSize];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        _sendKey.Encrypt(Nonce(_sendCounter++), payload, frame.AsSpan(4, payload.Length),
            frame.AsSpan(4 + payload.Length), frame.AsSpan(0, 4));
        await _stream.WriteAsync(frame, ct);
        await _stream.FlushAsync(ct);
    }

    private static byte[] Nonce(ulong counter)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    private static void WriteInt(Stream s, int value)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(b, value);
        s.Write(b);
    }

    private static void WriteBlob(Stream s, byte[] data)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)data.Length);
        s.Write(b);
        s.Write(data);
    }

    private static async Task<int> ReadIntAsync(Stream s, CancellationToken ct)
    {
        var b = new byte[4];
        await s.ReadExactlyAsync(b, ct);
        return BinaryPrimitives.ReadInt32LittleEndian(b);
    }

    private static async Task<byte[]> ReadBlobAsync(Stream s, CancellationToken ct)
    {
        var b = new byte[2];
        await s.ReadExactlyAsync(b, ct);
        var length = BinaryPrimitives.ReadUInt16LittleEndian(b);
        var data = new byte[length];
        await s.ReadExactlyAsync(data, ct);
        return data;
    }

    /// <summary>The stream belongs to the caller and is not closed here.</summary>
    public void Dispose()
    {
        _sendKey.Dispose();
        _receiveKey.Dispose();
    }
}
