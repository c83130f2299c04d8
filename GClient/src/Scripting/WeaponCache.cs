using System.Security.Cryptography;
using System.Text;

namespace GClient.Scripting;

/// <summary>
/// Weapon script cache. One file per weapon, named for the weapon: GWPN magic, a version
/// byte, the SHA-256 of the script text, the nonce and tag, then the AES-GCM ciphertext
/// (GCM detects tampering).
///
/// The version byte makes a layout change a rebuild rather than a crash: an unknown format
/// reads as absent and the next write replaces the file.
/// </summary>
public sealed class WeaponCache
{
    private static readonly byte[] Magic = "GWPN"u8.ToArray();
    private const byte Version = 1;
    /// <summary>
    /// 4 + 1 + 32 + 12 + 16 = 65. The hash sits at offset 5, the nonce at 37, the tag at 49, and
    /// the ciphertext starts at 65.
    /// </summary>
    private const int HashSize = 32, NonceSize = 12, TagSize = 16, HeaderSize = 4 + 1 + HashSize + NonceSize + TagSize;
    private const string Extension = ".gw";

    private readonly string _root;
    /// <summary>
    /// The same machine name always yields the same key. A file copied from a differently named
    /// machine fails the tag check and reads as absent.
    /// </summary>
    private readonly byte[] _key;

    public WeaponCache(string cacheRoot)
    {
        _root = Path.Join(cacheRoot, "scripts", "weapons");
        Directory.CreateDirectory(_root);

        // Key derived from a fixed salt and the machine name.
        _key = SHA256.HashData(Encoding.UTF8.GetBytes("WEAPON_CACHE_SALT_PLACEHOLDER" + Environment.MachineName));
    }

    /// <summary>Reads a cached weapon, or returns false if absent, damaged or out of date.</summary>
    public bool TryRead(string name, byte[] expectedHash, out string js)
    {
        js = "";
        string? path = PathFor(name);
        if (path is null || !File.Exists(path)) return false;

        try
        {
            byte[] file = File.ReadAllBytes(path);
            // Checked before slicing, so a truncated file reads as absent.
            if (file.Length < HeaderSize || !file.AsSpan(0, 4).SequenceEqual(Magic) || file[4] != Version)
                return false;                                   // unknown layout: rebuild

            // Compared before decrypting, so an outdated entry is rejected without the AES work.
            if (!file.AsSpan(5, HashSize).SequenceEqual(expectedHash))
                return false;                                   // stale

            ReadOnlySpan<byte> nonce = file.AsSpan(5 + HashSize, NonceSize);
            ReadOnlySpan<byte> tag = file.AsSpan(5 + HashSize + NonceSize, TagSize);
            ReadOnlySpan<byte> ct = file.AsSpan(HeaderSize);

            var plain = new byte[ct.Length];
            using var aes = new AesGcm(_key, TagSize);
            // Throws when the tag does not match, and the catch below turns that into a miss.
            aes.Decrypt(nonce, ct, tag, plain);

            // The hash travels in the clear, so it says nothing about the payload: the tag
            // does the authenticating, this is a second check against implementation error.
            if (!SHA256.HashData(plain).AsSpan().SequenceEqual(expectedHash))
                return false;

            js = Encoding.UTF8.GetString(plain);
            return true;
        }
        catch (Exception) { return false; }                     // unreadable or forged: rebuild
    }

    /// <summary>Writes through a temporary file, so a crash mid-write does not leave a corrupt cache behind.</summary>
    public void Write(string name, byte[] hash, string js)
    {
        string? path = PathFor(name);
        if (path is null) return;

        byte[] plain = Encoding.UTF8.GetBytes(js);
        // A fresh random nonce for every write, because AES-GCM must never reuse a nonce under one
        // key.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ct = new byte[plain.Length];
        var tag = new byte[TagSize];

        using (var aes = new AesGcm(_key, TagSize))
            aes.Encrypt(nonce, plain, ct, tag);

        var file = new byte[HeaderSize + ct.Length];
        Magic.CopyTo(file, 0);
        file[4] = Version;
        // The caller supplies the hash. It must be the SHA-256 of the UTF-8 text, or TryRead
        // rejects the file on both of its checks.
        hash.CopyTo(file, 5);
        nonce.CopyTo(file, 5 + HashSize);
        tag.CopyTo(file, 5 + HashSize + NonceSize);
        ct.CopyTo(file, HeaderSize);

        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, file);
        // Replaces any existing file in one move, so readers see either the old file or the new
        // one.
        File.Move(tmp, path, overwrite: true);
    }

    public void Delete(string name)
    {
        string? path = PathFor(name);
        if (path is not null && File.Exists(path))
            File.Delete(path);
    }

    public IEnumerable<string> CachedNames()
    {
        // Names come back from file names. PathFor admits only characters that survive that round
        // trip.
        foreach (string f in Directory.GetFiles(_root, "*" + Extension))
            yield return Path.GetFileNameWithoutExtension(f);
    }

    /// <summary>
    /// The cache file for a weapon name, or null when the name is not one we will use as
    /// a path component. Weapon names arrive in packets, so they are not trusted to be
    /// filenames: only letters, digits, dash and underscore are accepted, which rules out
    /// dots and path separators on any platform.
    /// </summary>
    private string? PathFor(string name)
    {
        // An empty name gives null, so reads miss, writes are skipped and deletes do nothing.
        if (name.Length == 0) return null;
        foreach (char c in name)
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')
                return null;
        return Path.Join(_root, name + Extension);
    }
}
