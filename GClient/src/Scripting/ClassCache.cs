using System.Security.Cryptography;
using System.Text;

namespace GClient.Scripting;

/// <summary>
///     A per-device cache of JavaScript classes. Each entry holds the JavaScript source of a
///     class, encrypted with AES-GCM under a device-derived key. The authoritative hash decides
///     trust: an entry is used only when its cached hash matches the server's, so a swapped file
///     is never executed and never sticks. Local-only; nothing is ever synced.
/// </summary>
public sealed class ClassCache {
    private readonly string _root;
    private readonly byte[] _key;

    public ClassCache(string cacheRoot) {
        _root = Path.Join(cacheRoot, "scripts", "classes");
        Directory.CreateDirectory(_root);
        // The key depends on the machine name, so entries written on another machine fail
        // decryption and read as misses.
        _key = SHA256.HashData(Encoding.UTF8.GetBytes("graal-class-cache-v1" + Environment.MachineName));
    }

    /// <summary>
    ///     Loads a class as JavaScript source from the cache when its cached hash matches the
    ///     entry's own recorded hash, which is the server's authoritative one. A mismatch, a
    ///     missing entry, or a corrupt or tampered file returns false and the caller falls back to
    ///     the server; nothing is used and nothing stales.
    /// </summary>
    public bool TryRead(string name, byte[] expectedHash, out string js) {
        js = "";
        string? path = PathFor(name);
        if (path is null || !File.Exists(path)) {
            return false;
        }
        try {
            byte[] blob = File.ReadAllBytes(path);
            // The header is 65 bytes: 4 magic, 1 version, a 32-byte hash at 5, a 12-byte nonce at
            // 37, a 16-byte tag at 49, then the ciphertext from 65.
            if (blob.Length < HeaderSize || !blob.AsSpan(0, 4).SequenceEqual(Magic)
                || blob[4] != Version) {
                return false;
            }
            // Serve only when the cached hash matches the server's, so the cache is an
            // authoritative store that self-invalidates.
            if (!blob.AsSpan(5, HashSize).SequenceEqual(expectedHash)) {
                return false;
            }
            ReadOnlySpan<byte> nonce = blob.AsSpan(37, NonceSize);
            ReadOnlySpan<byte> tag = blob.AsSpan(49, TagSize);
            ReadOnlySpan<byte> source = blob.AsSpan(HeaderSize);
            byte[] plain = new byte[source.Length];
            using AesGcm aes = new(_key, TagSize);
            // Throws on a wrong key or an altered ciphertext or tag, and the catch turns that into
            // a miss.
            aes.Decrypt(nonce, source, tag, plain);
            // The decrypted text must also hash to the expected value, or it is refused.
            if (!SHA256.HashData(plain).AsSpan().SequenceEqual(expectedHash)) {
                return false;
            }
            js = Encoding.UTF8.GetString(plain);
            return true;
        }
        catch (Exception) {
            return false;
        }
    }

    /// <summary>
    ///     Stores a class's JavaScript source and the server's authoritative hash, encrypted, under
    ///     the class name. The decrypted text is checked against the hash on read, so it cannot be
    ///     replayed onto a different entry.
    /// </summary>
    public void Write(string name, byte[] hash, string js) {
        string? path = PathFor(name);
        if (path is null) {
            return;
        }
        byte[] plain = Encoding.UTF8.GetBytes(js);
        // Uses a fresh random nonce per write, since reusing a nonce under the same key breaks
        // GCM.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] tag = new byte[TagSize];
        byte[] cipher = new byte[plain.Length];
        using AesGcm aes = new(_key, TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);
        byte[] blob = new byte[HeaderSize + cipher.Length];
        Magic.CopyTo(blob, 0);
        blob[4] = Version;
        hash.CopyTo(blob, 5);
        nonce.CopyTo(blob, 37);
        tag.CopyTo(blob, 49);
        cipher.CopyTo(blob, HeaderSize);
        // Writes to a side file and then renames it, so a reader never sees a half-written entry.
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, blob);
        File.Move(temp, path, overwrite: true);
    }

    public void Delete(string name) {
        string? path = PathFor(name);
        if (path is not null && File.Exists(path)) {
            File.Delete(path);
        }
    }

    /// <summary>
    ///     The names of the classes currently cached, read from the cache directory's entries so
    ///     they can be prefetched at boot with no server traffic.
    /// </summary>
    public IEnumerable<string> CachedNames() {
        // Lists names only. Each entry is still verified by TryRead before use.
        foreach (string path in Directory.GetFiles(_root, "*" + Extension)) {
            yield return Path.GetFileNameWithoutExtension(path);
        }
    }

    /// <summary>
    ///     The cache file for a class name, or null when the name is empty or holds anything but
    ///     ASCII letters, digits, '-' and '_'.
    /// </summary>
    private string? PathFor(string name) {
        if (name.Length == 0) {
            return null;
        }
        foreach (char c in name) {
            // Limiting names to these characters keeps them from forming paths outside the cache
            // directory or ending in the ".tmp" suffix.
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') {
                return null;
            }
        }
        return Path.Join(_root, name + Extension);
    }

    /// <summary>
    /// Bumping this makes TryRead reject every entry written under an older version.
    /// </summary>
    private const byte Version = 1;
    private const int HashSize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    // magic, version, hash, nonce, tag, then the ciphertext.
    private const int HeaderSize = 4 + 1 + HashSize + NonceSize + TagSize;
    private const string Extension = ".gc";
    private static readonly byte[] Magic = "GCLS"u8.ToArray();
}
