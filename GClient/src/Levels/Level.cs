using GClient.Rendering;
using RalmeRen.Levels;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Levels;

/// <summary>
/// One map segment (.nw) as the renderer sees it: a decoded <see cref="LevelData"/> plus
/// whatever each layer's tileset resolved to. A single-file map is one cell at origin
/// (0,0); a .gmap is many, and each is drawn at its cell origin*16. Everything here is
/// per-cell — its own tilesets.
/// </summary>
public class Level : IDrawable
{
    private const int TileSize = 16;

    /// <summary>Each layer's tileset name: its .nw tileset name run through the same
    /// default fallback <see cref="BindTilesets"/> uses.</summary>
    public static IEnumerable<string> TilesetNames(LevelData data, string defaultName)
    {
        // Same fallback as BindTilesets, so callers get the names binding will request.
        for (int layer = 0; layer < data.Layers.Count; layer++)
            yield return data.TilesetOf(layer).Hint is { Length: > 0 } name ? name : defaultName;
    }

    public Level(LevelData data)
    {
        Data = data;
        _slots = new Slot[data.Layers.Count];
        // Draw indexes slots by layer, so there must be exactly one per layer.
        for (int i = 0; i < _slots.Length; i++) _slots[i] = new Slot();
    }

    public LevelData Data { get; }
    private readonly Slot[] _slots;
    private TilesetCache? _cache;
    private int _boundVersion;

    /// <summary>Resolve each layer's tileset — the name the .nw asked for, else the default
    /// tileset — and fetch any that aren't loaded yet.
    /// <paramref name="onSettled"/> fires once every layer has an answer. Drawing starts
    /// regardless: a missing tileset just draws as black until it arrives.</summary>
    public void BindTilesets(TilesetCache cache, string defaultName, Action? onSettled = null)
    {
        _cache = cache;
        for (int i = 0; i < _slots.Length; i++)
        {
            string hint = Data.TilesetOf(i).Hint;
            _slots[i].Base = hint.Length > 0 ? hint : defaultName;
        }
        Refresh(onSettled);
    }

    private void Refresh(Action? onSettled)
    {
        var cache = _cache!;
        _boundVersion = cache.Version;
        // The count starts at one and the final One() below releases it. Without that extra hold,
        // a load that completes synchronously inside the loop could bring the count to zero and
        // fire onSettled before later layers were even started, and possibly more than once. When
        // no layer needs loading, onSettled fires from that final One().
        int outstanding = 1; // sentinel: held until every load has been started
        void One()
        {
            if (--outstanding == 0) onSettled?.Invoke();
        }

        for (int i = 0; i < _slots.Length; i++)
        {
            var slot = _slots[i];
            string resolved = cache.Resolve(slot.Base);
            // Skipped only when the resolved name is unchanged and a texture is already showing.
            // The same name with nothing showing is loaded again.
            if (string.Equals(resolved, slot.Requested, StringComparison.OrdinalIgnoreCase) &&
                slot.Current != null)
            {
                continue; // already showing what we want
            }
            slot.Requested = resolved;
            outstanding++;
            // A `for` variable is one variable shared by every iteration, so the callback needs
            // its own copy of the index.
            int layer = i;
            cache.Load(resolved, texture => { Accept(layer, slot, resolved, texture); One(); });
        }
        One();
    }

    /// <summary>Apply one layer's resolved tileset, guarding against a newer request having
    /// landed first. A texture whose size doesn't match the layer's addressing is ignored —
    /// every tile index the layer holds was written against the original dimensions, and a
    /// mismatched tileset can't draw them at the right place or index.</summary>
    private void Accept(int layer, Slot slot, string name, Texture2D? texture)
    {
        // Stale result: the slot has been re-requested since this load began.
        if (!string.Equals(slot.Requested, name, StringComparison.OrdinalIgnoreCase)) return;

        var tileset = Data.TilesetOf(layer);
        // Expected pixel size, e.g. a tileset of 128×32 tiles must be 2048×512.
        int expectW = tileset.WidthTiles * TileSize;
        int expectH = tileset.HeightTiles * TileSize;
        if (texture != null && texture.Width == expectW && texture.Height == expectH)
        {
            slot.Current = texture;
            return;
        }

        Console.WriteLine(texture == null
            ? $"[level] Tileset '{name}' unavailable for layer {layer}."
            : $"[level] Tileset '{name}' is {texture.Width}x{texture.Height}, but layer " +
              $"{layer} expects {expectW}x{expectH}.");

        // Fall back to Base once — never when the rejected name already IS Base, or when a
        // tileset is already showing.
        if (!string.Equals(name, slot.Base, StringComparison.OrdinalIgnoreCase) && slot.Current == null)
        {
            slot.Requested = slot.Base;
            // The fallback callback doesn't call One(), so onSettled never waits for a fallback
            // load.
            _cache!.Load(slot.Base, fallback => Accept(layer, slot, slot.Base, fallback));
        }
    }

    public void Draw(SpriteBatch spriteBatch) => Draw(spriteBatch, Vector2.Zero);

    /// <summary>Draw at a cell's origin — 16px a tile. The tilesets are resolved again
    /// first when the cache's version has moved on.</summary>
    public void Draw(SpriteBatch spriteBatch, Vector2 originPx)
    {
        // A newer cache version re-resolves every slot; nobody waits on this refresh.
        if (_cache != null && _cache.Version != _boundVersion) Refresh(onSettled: null);

        int ox = (int)originPx.X, oy = (int)originPx.Y;
        for (int layer = 0; layer < Data.Layers.Count; layer++)
        {
            var texture = _slots[layer].Current;
            if (texture == null) continue;          // tileset still loading, or none at all
            var tileset = Data.TilesetOf(layer);
            int stride = tileset.WidthTiles;
            int tileCount = stride * tileset.HeightTiles;
            var layerData = Data.Layers[layer];
            for (int y = 0; y < Data.Height; y++)
            for (int x = 0; x < Data.Width; x++)
            {
                ushort tile = layerData[y * Data.Width + x];
                // 0xFFFF and indices past the tileset's last tile are skipped rather than sampled.
                // With stride 128, tile 130 reads column 2, row 1, at source (32,16).
                if (tile == 0xFFFF || tile >= tileCount) continue;
                var source = new Rectangle((tile % stride) * TileSize, (tile / stride) * TileSize,
                    TileSize, TileSize);
                spriteBatch.Draw(texture, new Rectangle(ox + x * TileSize, oy + y * TileSize,
                    TileSize, TileSize), source, Color.White);
            }
        }
    }

    private sealed class Slot
    {
        /// <summary>The texture currently shown; null while the tileset is still loading (or
        /// if it can't be found). Drawing never waits on this.</summary>
        public Texture2D? Current;
        /// <summary>The unresolved request from the .nw / map defaults.</summary>
        public string Base = "";
        /// <summary>The resolved name behind <see cref="Current"/> or the load in flight —
        /// compared against a new resolution to skip redundant refetches.</summary>
        public string Requested = "";
    }
}
