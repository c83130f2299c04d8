using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RalmeRen.Networking;
using RalmeRen.Players;

namespace GClient.Animations;

/// <summary>
/// Loads, caches and hot-swaps .gan animations and the sprite images they draw. Everything is
/// fetched through the request delegate on first use; all callbacks arrive on the game thread.
/// </summary>
public sealed class GanManager
{
    private const string GanExtension = ".gan";

    /// <summary>(name, category, onReady, onCached): onReady gets the path or null; onCached a disk copy served first.</summary>
    private readonly Action<string, AssetCategory, Action<string?>, Action<string>?> _request;
    private readonly Dictionary<string, GanData> _gans = new(StringComparer.Ordinal);
    /// <summary>File names with a load in flight, and the Request callbacks waiting on them.</summary>
    private readonly Dictionary<string, List<Action<GanData?>>> _loading = new(StringComparer.Ordinal);
    private readonly HashSet<string> _failed = new(StringComparer.Ordinal);
    /// <summary>A null value means loading or failed; either way it is not requested again.</summary>
    private readonly Dictionary<(AssetCategory Category, string Name), Texture2D?> _textures = [];
    private readonly Dictionary<(string Body, PlayerColors Colors), Texture2D> _bodies = [];

    /// <summary>Grows whenever an animation is added or replaced.</summary>
    public int Version { get; private set; }

    public GanManager(Action<string, AssetCategory, Action<string?>, Action<string>?> request)
    {
        _request = request;
    }

    /// <summary>
    /// For a resolver that answers once (it may answer at once, and with a null path for
    /// "not found").
    /// </summary>
    public GanManager(Action<string, AssetCategory, Action<string>> resolve)
        : this((name, category, onReady, _) => resolve(name, category, path => onReady(path)))
    {
    }

    /// <summary>The animation, or null while it loads or when it failed; the first miss starts the load.</summary>
    public GanData? Get(string name)
    {
        string file = FileName(name);
        if (_gans.TryGetValue(file, out GanData? gan)) return gan;
        Load(file);
        return null;
    }

    /// <summary>Calls back with the animation once loaded (at once when cached), or null when it cannot be had.</summary>
    public void Request(string name, Action<GanData?> onReady)
    {
        string file = FileName(name);
        if (_gans.TryGetValue(file, out GanData? gan)) { onReady(gan); return; }
        if (_failed.Contains(file)) { onReady(null); return; }
        if (_loading.TryGetValue(file, out var waiters)) { waiters.Add(onReady); return; }
        Load(file, onReady);
    }

    /// <summary>The image, or null while it loads or when it failed.</summary>
    public Texture2D? GetTexture(string name, AssetCategory category)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var key = (category, name);
        if (_textures.TryGetValue(key, out Texture2D? texture)) return texture;
        _textures[key] = null;
        // The resolver may answer synchronously, in which case the texture is there on return.
        _request(name, category, path =>
        {
            if (path is not null && _textures.TryGetValue(key, out Texture2D? old) && old is null)
                _textures[key] = LoadTexture(path);
        }, null);
        return _textures[key];
    }

    /// <summary>The body image with its key colours replaced by <paramref name="colors"/>, cached per body and colours.</summary>
    public Texture2D? GetBodyTexture(string body, PlayerColors colors)
    {
        if (_bodies.TryGetValue((body, colors), out Texture2D? recoloured)) return recoloured;
        Texture2D? source = GetTexture(body, AssetCategory.Body);
        if (source is null) return null;

        var pixels = new Color[source.Width * source.Height];
        source.GetData(pixels);
        Recolor(pixels, colors);
        recoloured = new Texture2D(source.GraphicsDevice, source.Width, source.Height);
        recoloured.SetData(pixels);
        _bodies[(body, colors)] = recoloured;
        return recoloured;
    }

    /// <summary>
    /// Replaces every visible pixel of a <see cref="PlayerColors.KeyColors"/> colour with the
    /// matching slot of <paramref name="colors"/>, keeping its alpha.
    /// </summary>
    public static void Recolor(Span<Color> pixels, PlayerColors colors)
    {
        for (int i = 0; i < pixels.Length; i++)
        {
            Color p = pixels[i];
            if (p.A == 0) continue;
            for (int slot = 0; slot < PlayerColors.SlotCount; slot++)
            {
                Rgb key = PlayerColors.KeyColors[slot];
                if (p.R != key.R || p.G != key.G || p.B != key.B) continue;
                Rgb to = colors[slot];
                pixels[i] = new Color(to.R, to.G, to.B, p.A);
                break;
            }
        }
    }

    /// <summary>
    /// Hot swap, for <c>AssetCache.Refreshed</c>: a loaded (or failed) animation is parsed again;
    /// a loaded image is reloaded, and a body's recoloured copies are dropped. Other names are ignored.
    /// </summary>
    public void OnAssetRefreshed(string name, AssetCategory category, string path)
    {
        if (category == AssetCategory.Gan)
        {
            string file = FileName(name);
            if (_gans.ContainsKey(file) || _failed.Contains(file)) Store(file, path);
            return;
        }

        var key = (category, name);
        if (!_textures.TryGetValue(key, out Texture2D? old)) return;
        old?.Dispose();
        _textures[key] = LoadTexture(path);
        if (category != AssetCategory.Body) return;
        foreach (var bodyKey in _bodies.Keys.Where(k => k.Body == name).ToList())
        {
            _bodies[bodyKey].Dispose();
            _bodies.Remove(bodyKey);
        }
    }

    /// <summary>Ani names come bare ("idle") or with the extension; both map to "idle.gan".</summary>
    private static string FileName(string name)
        => name.EndsWith(GanExtension, StringComparison.OrdinalIgnoreCase) ? name : name + GanExtension;

    private void Load(string file, Action<GanData?>? onReady = null)
    {
        if (_failed.Contains(file) || _loading.ContainsKey(file)) return;
        _loading[file] = onReady is null ? [] : [onReady];
        // The disk copy (onCached) is used at once; a fresh copy comes through onReady, or later
        // through Refreshed. Both may deliver the same path.
        _request(file, AssetCategory.Gan, path =>
        {
            if (path is not null) Store(file, path);
            else if (!_gans.ContainsKey(file)) _failed.Add(file);
            Settle(file);
        }, path =>
        {
            Store(file, path);
            Settle(file);
        });
    }

    /// <summary>Parses the file into the cache; a bad file keeps what was there before.</summary>
    private void Store(string file, string path)
    {
        try
        {
            _gans[file] = GanParser.Parse(File.ReadAllText(path));
            _failed.Remove(file);
            Version++;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[gani] '{file}' could not be loaded: {e.Message}");
            if (!_gans.ContainsKey(file)) _failed.Add(file);
        }
    }

    /// <summary>Hands the outcome to the Request callbacks waiting on <paramref name="file"/>.</summary>
    private void Settle(string file)
    {
        if (!_loading.Remove(file, out var waiters)) return;
        GanData? gan = _gans.GetValueOrDefault(file);
        foreach (var waiter in waiters) waiter(gan);
    }

    private static Texture2D? LoadTexture(string path)
    {
        try
        {
            return Texture2D.FromFile(Game1.Instance.GraphicsDevice, path);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[gani] '{path}' is not a usable image: {e.Message}");
            return null;
        }
    }
}
