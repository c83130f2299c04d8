using System.Text.Json;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Levels;

/// <summary>
/// Cache of tileset textures keyed by name. A "replaced" map resolves a name to the name
/// that should be displayed in its place.
/// </summary>
public sealed class TilesetCache : IDisposable
{
    /// <summary>
    /// Only textures that decoded are stored, so a name whose load failed is requested again on the
    /// next Load.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _textures =
        new(StringComparer.OrdinalIgnoreCase);

    // Requests waiting on the same name share one download.
    private readonly Dictionary<string, List<Action<Texture2D>>> _pending =
        new(StringComparer.OrdinalIgnoreCase);

    // name → replacement name
    private readonly Dictionary<string, string> _replacements =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Action<string, Action<string>> _requestImage;

    /// <summary>
    /// Bumps whenever the replacement map changes, so consumers that cache per name know
    /// when that name may now mean different pixels.
    /// </summary>
    public int Version { get; private set; }

    public TilesetCache(Action<string, Action<string>> requestImage) => _requestImage = requestImage;

    /// <summary>
    /// Name → replacement, or the name itself when unreplaced.
    /// </summary>
    public string Resolve(string name)
    {
        // An exact match wins over the basename, and the result is not resolved again: with A → B
        // and B → C, A resolves to B.
        if (_replacements.TryGetValue(name, out string? active)) return active;

        // references may be written as a path while the replacement is keyed by the file name
        string basename = Path.GetFileName(name);
        // The basename is tried only when the name has a directory part; "maps/grass.png" can use
        // a replacement keyed "grass.png".
        return basename.Length != name.Length && _replacements.TryGetValue(basename, out active)
            ? active
            : name;
    }

    /// <summary>
    /// Records a replacement; replacing a name with itself removes its entry.
    /// </summary>
    public bool Replace(string from, string to)
    {
        // Rejected names leave the map and Version untouched.
        if (!IsValidName(from) || !IsValidName(to)) return false;

        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            _replacements.Remove(from);
        else
            _replacements[from] = to;
        // Version bumps on every accepted call, even when the map already held that entry.
        Version++;
        return true;
    }

    /// <summary>
    /// Drops the replacements for the given names, or all of them when
    /// <paramref name="names"/> is null.
    /// </summary>
    public void Clear(IEnumerable<string>? names)
    {
        bool changed = false;
        if (names is null)
        {
            changed = _replacements.Count > 0;
            _replacements.Clear();
        }
        else
        {
            // Only names actually removed count, so clearing absent names leaves Version alone.
            foreach (string name in names) changed |= _replacements.Remove(name);
        }
        if (changed) Version++;
    }

    /// <summary>
    /// Names are 1–120 ASCII letters, digits and '-', '.', '/', '_', without "..".
    /// </summary>
    private static bool IsValidName(string name)
    {
        // Any "..", even inside a name like "a..b", is refused.
        if (name.Length == 0 || name.Length > 120 || name.Contains("..")) return false;
        foreach (char c in name)
            if (!char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '/' and not '_')
                return false;
        return true;
    }

    /// <summary>
    /// The replacement map as JSON, name → replacement.
    /// </summary>
    public string ReplacedJson()
    {
        return JsonSerializer.Serialize(_replacements);
    }

    public void Load(string name, Action<Texture2D> onReady)
    {
        if (_textures.TryGetValue(name, out Texture2D? cached))
        {
            onReady(cached);
            return;
        }

        // Joins a request already in flight, so _requestImage runs once per name until it answers.
        if (_pending.TryGetValue(name, out List<Action<Texture2D>>? waiters))
        {
            waiters.Add(onReady);
            return;
        }

        // Registered before the request so that a callback arriving synchronously still finds its
        // waiters.
        _pending[name] = [onReady];
        _requestImage(name, path =>
        {
            Texture2D? texture = null;
            // A null path or a failed decode leaves texture null, and waiters receive null.
            if (path is not null)
            {
                try
                {
                    texture = Texture2D.FromFile(Game1.Instance.GraphicsDevice, path);
                    _textures[name] = texture;
                }
                catch (Exception ex) { Console.WriteLine($"[tileset] '{name}' is not a usable image: {ex.Message}"); }
            }

            // Dispose clears _pending, so a reply arriving after it notifies no one.
            if (!_pending.Remove(name, out List<Action<Texture2D>>? all)) return;
            foreach (Action<Texture2D> waiter in all) waiter(texture!);
        });
    }

    /// <summary>
    /// Fetches every tileset the map references (through replacements) and calls
    /// <paramref name="onDone"/> once all have settled. Duplicates collapse.
    /// </summary>
    public void LoadAll(IEnumerable<string> names, Action onDone)
    {
        var distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names are resolved before deduplication, so two names replaced by the same target load
        // once.
        foreach (string name in names) distinct.Add(Resolve(name));

        // For 3 distinct names outstanding starts at 4, and cached names settle synchronously
        // inside Load. With no names it starts at 1, and the final Settle fires onDone at once.
        int outstanding = distinct.Count + 1; // +1 keeps onDone from firing on partial results
        void Settle(Texture2D? _) { if (--outstanding == 0) onDone(); }
        foreach (string name in distinct) Load(name, Settle);
        Settle(null);
    }

    public void Dispose()
    {
        // These textures are the same instances handed to Load callbacks.
        foreach (Texture2D texture in _textures.Values) texture.Dispose();
        _textures.Clear();
        _pending.Clear();
        _replacements.Clear();
    }
}
