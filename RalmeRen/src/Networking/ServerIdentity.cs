using System.Security.Cryptography;

namespace RalmeRen.Networking;

/// <summary>
/// The server's long-term identity key (ECDSA P-256). Kept on disk so that its fingerprint stays
/// stable across restarts and clients can pin it. The fingerprint is the lower-case hex SHA-256 of
/// the public key (SubjectPublicKeyInfo).
/// </summary>
public sealed class ServerIdentity : IDisposable
{
    private readonly ECDsa _key;

    /// <summary>Public key as SubjectPublicKeyInfo, sent to clients in the handshake.</summary>
    public byte[] PublicKey { get; }
    public string Fingerprint { get; }

    private ServerIdentity(ECDsa key)
    {
        _key = key;
        PublicKey = key.ExportSubjectPublicKeyInfo();
        Fingerprint = FingerprintOf(PublicKey);
    }

    /// <summary>Loads the PEM private key at <paramref name="path"/>, or creates and saves a new one.</summary>
    public static ServerIdentity LoadOrCreate(string path)
    {
        var key = ECDsa.Create();
        if (File.Exists(path))
        {
            key.ImportFromPem(File.ReadAllText(path));
            return new ServerIdentity(key);
        }
        key.GenerateKey(ECCurve.NamedCurves.nistP256);
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return new ServerIdentity(key);
    }

    internal byte[] Sign(byte[] data) => _key.SignData(data, HashAlgorithmName.SHA256);

    internal static string FingerprintOf(byte[] publicKey) => Convert.ToHexStringLower(SHA256.HashData(publicKey));

    /// <summary>
    /// Compares two fingerprints ignoring case, surrounding blanks, ':'/'-'/' ' separators and an
    /// optional "sha256:" prefix. Empty fingerprints never match.
    /// </summary>
    public static bool FingerprintEquals(string known, string actual)
    {
        var a = Normalize(known);
        var b = Normalize(actual);
        return a.Length > 0 && a == b;
    }

    private static string Normalize(string? fingerprint)
    {
        var s = (fingerprint ?? "").Trim();
        if (s.StartsWith("sha256", StringComparison.OrdinalIgnoreCase)) s = s.Substring(6).TrimStart(':', '/', ' ');
        return new string(s.Where(c => c != ':' && c != '-' && c != ' ').Select(char.ToLowerInvariant).ToArray());
    }

    public void Dispose() => _key.Dispose();
}
