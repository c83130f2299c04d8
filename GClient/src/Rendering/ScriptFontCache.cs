using System.Collections.Concurrent;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using KernSmith;
using KernSmith.Atlas;
using KernSmith.Output.Model;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Vector3 = Microsoft.Xna.Framework.Vector3;

namespace GClient.Rendering;

/// <summary>
/// Builds SpriteFonts for script fonts: a script names a family + style, the
/// family's registered TTF is rasterised with KernSmith into a single atlas page,
/// and the result is cached per family, style and size.
/// </summary>
public sealed class ScriptFontCache
{
    private readonly GraphicsDevice _device;
    /// <summary>
    /// Family names are stored lower-cased, and "" is the default family used as fallback.
    /// </summary>
    private readonly Dictionary<(string Family, bool Bold, bool Italic), Face> _faces = [];
    /// <summary>
    /// Keyed by the resolved family but the requested style. Values are null for builds that
    /// failed.
    /// </summary>
    private readonly Dictionary<(string Family, bool Bold, bool Italic, int Px), SpriteFont> _fonts = [];

    public ScriptFontCache(GraphicsDevice device) => _device = device;

    /// <summary>
    /// Size cap; requested sizes are clamped to it.
    /// </summary>
    public const int MaxSizePx = 256;

    /// <summary>
    /// 96 pixels per 72 points.
    /// </summary>
    private const float PixelsPerPoint = 4f / 3f;

    /// <summary>
    /// Register the .ttf a script family resolves to. A later registration for the
    /// same (family, bold, italic) replaces the earlier one.
    /// </summary>
    public void RegisterFace(string family, bool bold, bool italic, string ttfPath)
    {
        RegisterFace(family, bold, italic, File.ReadAllBytes(ttfPath), ttfPath);
    }

    public void RegisterFace(string family, bool bold, bool italic, byte[] data, string name)
    {
        family = family.ToLowerInvariant();
        // Line height per em is ascender minus descender over units per em, e.g. (1900 - (-500)) /
        // 2048 ≈ 1.17.
        var info = BmFont.ReadFontInfo(data, 0);
        _faces[(family, bold, italic)] = new Face(
            name,
            data,
            (info.Ascender - info.Descender) / (float)info.UnitsPerEm);

        // Fonts already built for this family must not outlive the new face.
        foreach (var key in _fonts.Keys.Where(k => k.Family == family).ToList())
        {
            // Entries can be null from failed builds. ToList snapshots the keys because the
            // dictionary changes inside the loop.
            _fonts[key]?.Texture.Dispose();
            _fonts.Remove(key);
        }
    }

    /// <summary>
    /// Null when no face could be had.
    /// </summary>
    public SpriteFont? Get(string family, bool bold, bool italic, int sizePx)
    {
        // Sizes of 0 or below ask for 1 px.
        sizePx = Math.Clamp(sizePx, 1, MaxSizePx);

        // Resolve the face first and key the result on the resolved family.
        var resolved = ResolveFace(family.ToLowerInvariant(), bold, italic);
        if (resolved is null) return null;
        var (foundFamily, foundBold, foundItalic) = resolved.Value;

        // Unregistered families that fall back to "" share entries, so two unknown names at 12 px
        // regular get one font.
        var key = (foundFamily, bold, italic, sizePx);
        if (_fonts.TryGetValue(key, out var cached)) return cached;

        var font = Build(_faces[(foundFamily, foundBold, foundItalic)], sizePx,
            // A face that ships no bolder/slant of itself is rendered synthetically.
            syntheticBold: bold && !foundBold,
            syntheticItalic: italic && !foundItalic);
        // A null stays cached until RegisterFace for the resolved family clears it, so Get never
        // retries a failed build.
        _fonts[key] = font; // negative results cached too
        return font;
    }

    /// <summary>
    /// (f,bold,italic) -> (f,bold) -> (f,regular,italic) -> (f,regular),
    /// then the same chain for the default family "".
    /// </summary>
    private (string Family, bool Bold, bool Italic)? ResolveFace(string family, bool bold, bool italic)
    {
        // Bold is preferred over italic when only one of them can be had.
        foreach (var key in new (string, bool, bool)[]
        {
            (family, bold, italic),
            (family, bold, false),
            (family, false, italic),
            (family, false, false),
        })
            if (_faces.ContainsKey(key)) return key;

        // The default family ends the chain, so recursion goes only one level deep.
        if (family.Length <= 0) return null;
        return ResolveFace("", bold, italic);
    }

    private sealed record Face(string Name, byte[] Data, float LineHeightPerEm);

    private SpriteFont? Build(Face face, int sizePx, bool syntheticBold, bool syntheticItalic)
    {
        try
        {
            // Size example: 12 px with a line height of 1.17 em asks for 12 × 4/3 × 1.17 ≈ 18.7.
            var options = new FontGeneratorOptions
            {
                Size = sizePx * PixelsPerPoint * face.LineHeightPerEm,
                Characters = CharacterSet.Ascii,
                Bold = syntheticBold,
                Italic = syntheticItalic,
                Padding = new Padding(0),
                Spacing = new Spacing(1),
                MaxTextureSize = 4096,
                AutofitTexture = true,
                FallbackCharacter = '?',
                EnableHinting = true,
            };

            var result = BmFont.Generate(face.Data, options);
            // SpriteFont takes one texture, so a multi-page atlas fails the build.
            if (result.Pages.Count != 1)
                throw new InvalidOperationException($"{result.Pages.Count} atlas pages, SpriteFont takes exactly one");

            // Upload the atlas premultiplied.
            var atlas = result.Pages[0];
            var texture = new Texture2D(_device, atlas.Width, atlas.Height, false, SurfaceFormat.Color);
            // SpriteBatch's default alpha blending expects premultiplied colour.
            texture.SetData(atlas.GetPremultipliedRgbaPixelData());

            // SpriteFont keys glyphs by char, so keep only the BMP.
            var characters = result.Model.Characters
                .Where(c => c.Id >= 0 && c.Id <= 0xFFFF)
                .OrderBy(c => c.Id)
                .ToList();
            var glyphs = new List<char>(characters.Count);
            var regions = new List<Rectangle>(characters.Count);
            var croppings = new List<Rectangle>(characters.Count);
            var kerning = new List<Vector3>(characters.Count);
            // The glyph, region, cropping and kerning lists stay index-aligned.
            foreach (var c in characters)
            {
                glyphs.Add((char)c.Id);
                regions.Add(new Rectangle(c.X, c.Y, c.Width, c.Height));
                // YOffset shifts the glyph down from the line top. Bearings plus width sum to
                // XAdvance: offset 1, width 6, advance 8 gives a right bearing of 1.
                croppings.Add(new Rectangle(0, c.YOffset, c.Width, c.Height));
                // Left bearing, width, right bearing.
                kerning.Add(new Vector3(c.XOffset, c.Width, c.XAdvance - c.XOffset - c.Width));
            }

            // No extra spacing is added, and the default '?' matches FallbackCharacter.
            var font = new SpriteFont(
                texture, regions, croppings, glyphs,
                result.Model.Common.LineHeight, 0,
                kerning, '?');
            return font;
        }
        catch (Exception e)
        {
            // A face that fails to build yields null rather than breaking the draw.
            Console.WriteLine($"[content] script font '{face.Name}' @{sizePx}px failed to build: {e.Message}");
            // The caller caches this null, so a failure is logged once per key until the family is
            // registered again.
            return null;
        }
    }
}
