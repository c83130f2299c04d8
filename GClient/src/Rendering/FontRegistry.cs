using RalmeRen;
using RalmeRen.Networking;
using KernSmith;
using System.Security.Cryptography;

namespace GClient.Rendering;

/// <summary>
/// Custom interface fonts, by family name: the client pulls each family's
/// faces through the asset channel and registers them with the text engines
/// under an alias derived from the downloaded bytes.
///
/// A family is up to four styled faces, any subset — missing styles degrade
/// to the available one, and a display font may have a single weight.
/// </summary>
public sealed class FontRegistry(Action<string, AssetCategory, Action<string?>> resolveAsset)
{
    /// <summary>The family name the client ships — resolves as-is.</summary>
    public const string BuiltInFamily = "opensans";

    /// <summary>Faces per family: regular, bold, italic, bold italic.</summary>
    private static readonly (bool Bold, bool Italic, string? Suffix)[] Styles =
    {
        (false, false, null), (true, false, "Bold"), (false, true, "Italic"), (true, true, "Bold Italic"),
    };

    private sealed class Family
    {
        public string? Alias;                           // null while pending or missing.
        /// <summary>
        /// Every face callback decrements this, found or not, so the family settles after the
        /// fourth answer.
        /// </summary>
        public int Outstanding = Styles.Length;
        /// <summary>
        /// Indexed like Styles. A null entry is a face that was missing or could not be read.
        /// </summary>
        public readonly byte[][] Faces = new byte[4][];
    }

    private readonly Dictionary<string, Family> _families = new(StringComparer.Ordinal);
    private bool _closed;

    /// <summary>Raised (on the thread the face resolved on) when a family's files arrived and are usable.</summary>
    public event Action<string>? FamilyReady;

    /// <summary>
    /// The alias to type into a style prefix for an arbitrary family name, or
    /// null when the name is built-in (use the unqualified code) — or the font
    /// is still pending (falls back this once; the caller samples again when
    /// <see cref="FamilyReady"/> fires).
    /// </summary>
    public string? Resolve(string family)
    {
        // Case-insensitive: whatever casing reached here names the one
        // download and the one registration.
        family = family.Trim().ToLowerInvariant();
        if (family.Length == 0 || family == BuiltInFamily || _closed)
            return null;

        // While pending this returns null. A family that settled with no usable face stays null
        // and is never requested again.
        if (_families.TryGetValue(family, out var existing))
            return existing.Alias;

        var entry = new Family();
        // Stored before any request goes out, so a callback that fires synchronously, or a
        // re-entrant Resolve, finds the entry.
        _families[family] = entry;
        for (var style = 0; style < Styles.Length; ++style)
        {
            // Copied so each closure captures its own index; the for variable is shared across
            // iterations.
            var face = style;
            resolveAsset(FontNames.FaceName(family, Styles[style].Bold, Styles[style].Italic), AssetCategory.Font,
                path => OnFace(family, entry, face, path));
        }
        // Not always null: if all four callbacks already ran synchronously, the alias is set by
        // now.
        return entry.Alias;
    }

    private void OnFace(string family, Family entry, int face, string? path)
    {
        if (path is not null)
        {
            try
            {
                entry.Faces[face] = File.ReadAllBytes(path);
            }
            catch (IOException ex)
            {
                Console.WriteLine($"[fonts] '{path}' could not be read: {ex.Message}");
            }
        }

        // After Close, the count still drops, but nothing is registered or raised.
        if (--entry.Outstanding > 0 || _closed)
            return;

        if (Array.TrueForAll(entry.Faces, f => f is null))
        {
            // The server doesn't have this family — the default font stays.
            Console.WriteLine($"[fonts] font '{family}' not found on the server; using the default font.");
            return;
        }

        // Content-named, so identical faces share one alias and one
        // registration.
        var alias = AliasFor(entry.Faces);
        // The verdict is cached even when false, so a failed registration is not retried for the
        // same bytes.
        if (!Registered.TryGetValue(alias, out var registered))
            Registered[alias] = registered = RegisterWithEngines(family, alias, entry.Faces);
        if (!registered)
            return;

        entry.Alias = alias;
        FamilyReady?.Invoke(family);
    }

    /// <summary>True while at least one of the family's faces is still downloading.</summary>
    public bool IsPending(string family)
    {
        family = family.Trim().ToLowerInvariant();
        return !_closed && _families.TryGetValue(family, out var entry) && entry.Outstanding > 0;
    }

    /// <summary>Stops accepting faces — a late straggler must not resurrect a dropped family.</summary>
    public void Close() => _closed = true;

    private static string AliasFor(byte[][] faces)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var bytes in faces)
        {
            // A length prefix, with -1 for a missing face, keeps the slot layout in the hash. The
            // same bytes as a regular-only family and as an italic-only family produce different
            // aliases.
            hasher.AppendData(BitConverter.GetBytes(bytes?.Length ?? -1));
            if (bytes is not null)
                hasher.AppendData(bytes);
        }
        // The first 8 digest bytes give 16 lowercase hex characters after "srvfont_".
        return "srvfont_" + Convert.ToHexString(hasher.GetHashAndReset(), 0, 8).ToLowerInvariant();
    }

    // Registration outlives connections, so the verdict is computed once per
    // alias per process.
    private static readonly Dictionary<string, bool> Registered = new(StringComparer.Ordinal);

    /// <summary>
    /// Registers each face with the script font cache and with KernSmith; a
    /// face that fails to register is logged and skipped.
    /// </summary>
    private static bool RegisterWithEngines(string family, string alias, byte[][] faces)
    {
        byte[]? fallback = null;
        var any = false;
        for (var style = 0; style < Styles.Length; ++style)
        {
            var bytes = faces[style];
            if (bytes is null)
                continue;
            var name = FontNames.FaceName(family, Styles[style].Bold, Styles[style].Italic);
            try
            {
                // With no font cache, only KernSmith gets the face.
                ScriptImageManager.FontCache?.RegisterFace(alias, Styles[style].Bold, Styles[style].Italic, bytes, name);
                BmFont.RegisterFont(alias, bytes, Styles[style].Suffix);
                // The first face that registered, in Styles order, so bold is preferred over
                // italic.
                fallback ??= bytes;
                any |= style == 0; // the regular face is what the native path renders from
            }
            catch (Exception ex) // corrupt / too-new files must not take the client down
            {
                Console.WriteLine($"[fonts] '{name}' is not a usable TTF/OTF font: {ex.Message}");
            }
        }
        // No regular face — a family can be bold-only (a display font): the
        // alias still works, whatever style the author asks for.
        if (fallback is not null && !any)
            BmFont.RegisterFont(alias, fallback);
        // True once at least one face made it through both registration calls.
        return fallback is not null;
    }
}
