// Stand-in for the KernSmith font library: the font registry, face metrics and the atlas baker,
// rasterising through StbTrueTypeSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KernSmith.Atlas;
using KernSmith.Output.Model;
using StbTrueTypeSharp;
using static StbTrueTypeSharp.StbTrueType;

namespace KernSmith
{
    public static unsafe class BmFont
    {
        const float ItalicSlant = 0.2f;

        static readonly object Gate = new();
        static readonly Dictionary<string, Dictionary<string, byte[]>> Families = new(StringComparer.OrdinalIgnoreCase);
        static readonly List<string> Order = new();

        /// <summary>Registers a face of a family; style null means regular. A later face of the
        /// same family and style replaces the earlier. Throws on bytes that are not a usable font.</summary>
        public static void RegisterFont(string family, byte[] data, string? style = null)
        {
            ArgumentNullException.ThrowIfNull(family);
            Open(data, 0).Dispose();
            lock (Gate)
            {
                if (!Families.TryGetValue(family, out var faces))
                {
                    Families[family] = faces = new(StringComparer.OrdinalIgnoreCase);
                    Order.Add(family);
                }
                faces[StyleKey(style)] = data;
            }
        }

        static string StyleKey(string? style) =>
            string.IsNullOrWhiteSpace(style) ? "Regular"
                : string.Join(' ', style.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        /// <summary>The registered face for a family and style: the style asked for, else the nearest
        /// with bold preferred over italic, else regular, else any face of the family. An unknown
        /// family resolves to the first registered one; null when nothing is registered.</summary>
        internal static (byte[] Data, bool Bold, bool Italic)? Resolve(string? family, bool bold, bool italic)
        {
            lock (Gate)
            {
                if (Order.Count == 0) return null;
                if (family is null || !Families.TryGetValue(family, out var faces))
                    faces = Families[Order[0]];
                foreach (var (b, i) in new[] { (bold, italic), (bold, false), (false, italic), (false, false) })
                    if (faces.TryGetValue(b && i ? "Bold Italic" : b ? "Bold" : i ? "Italic" : "Regular", out var data))
                        return (data, b, i);
                var any = faces.First();
                return (any.Value, any.Key.Contains("Bold", StringComparison.OrdinalIgnoreCase),
                    any.Key.Contains("Italic", StringComparison.OrdinalIgnoreCase));
            }
        }

        public static FontInfo ReadFontInfo(byte[] data, int faceIndex)
        {
            var font = Open(data, faceIndex);
            try
            {
                int asc, desc, gap;
                stbtt_GetFontVMetrics(font, &asc, &desc, &gap);
                return new FontInfo
                {
                    Ascender = asc,
                    Descender = desc,
                    UnitsPerEm = font.data[font.head + 18] << 8 | font.data[font.head + 19],
                };
            }
            finally { font.Dispose(); }
        }

        /// <summary>Bakes the option's characters into one atlas page. Size is the pixel height from
        /// ascender to descender; the line height adds the face's line gap.</summary>
        public static GenerationResult Generate(byte[] data, FontGeneratorOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            if (!(options.Size > 0)) throw new ArgumentOutOfRangeException(nameof(options), "Size must be positive");
            var font = Open(data, 0);
            try
            {
                int asc, desc, gap;
                stbtt_GetFontVMetrics(font, &asc, &desc, &gap);
                float scale = stbtt_ScaleForPixelHeight(font, options.Size);
                int baseY = (int)MathF.Round(asc * scale);
                int pad = Math.Max(0, options.Padding?.All ?? 0), spacing = Math.Max(0, options.Spacing?.All ?? 0);
                int bold = options.Bold ? Math.Max(1, (int)MathF.Round(options.Size / 24f)) : 0;

                var glyphs = new List<Glyph>();
                var missing = new List<int>();
                foreach (int cp in (options.Characters ?? CharacterSet.Ascii).Codepoints)
                {
                    if (stbtt_FindGlyphIndex(font, cp) == 0) missing.Add(cp);
                    else glyphs.Add(Rasterise(font, cp, scale, baseY, bold, options.Italic, pad));
                }

                int max = Math.Max(1, options.MaxTextureSize);
                int w = options.AutofitTexture ? Math.Min(64, max) : max, h = w;
                while (!Pack(glyphs, w, h, spacing))
                {
                    if (!options.AutofitTexture || (w >= max && h >= max))
                        throw new InvalidOperationException($"the glyphs do not fit a {max}x{max} page");
                    if (w <= h && w < max) w = Math.Min(w * 2, max);
                    else h = Math.Min(h * 2, max);
                }

                var coverage = new byte[w * h];
                foreach (var g in glyphs)
                    for (int y = 0; y < g.H; y++)
                        Array.Copy(g.Pixels, y * g.W, coverage, (g.Y + y) * w + g.X, g.W);

                var entries = glyphs.Select(g => g.Entry(g.Id)).ToList();
                if (options.FallbackCharacter is char fc && glyphs.FirstOrDefault(g => g.Id == fc) is { } fallback)
                    entries.AddRange(missing.Select(fallback.Entry));

                return new GenerationResult
                {
                    Pages = { new AtlasPage(w, h, coverage) },
                    Model = new BmFontModel
                    {
                        Characters = entries.OrderBy(e => e.Id).ToList(),
                        Common = new CommonBlock { LineHeight = (int)MathF.Round((asc - desc + gap) * scale) },
                    },
                };
            }
            finally { font.Dispose(); }
        }

        sealed class Glyph
        {
            public int Id, W, H, XOffset, YOffset, XAdvance, X, Y;
            public byte[] Pixels;
            public CharEntry Entry(int id) => new()
            {
                Id = id, X = X, Y = Y, Width = W, Height = H, XOffset = XOffset, YOffset = YOffset, XAdvance = XAdvance,
            };
        }

        static Glyph Rasterise(stbtt_fontinfo font, int cp, float scale, int baseY, int bold, bool italic, int pad)
        {
            int adv, lsb, x0, y0, x1, y1;
            stbtt_GetCodepointHMetrics(font, cp, &adv, &lsb);
            stbtt_GetCodepointBitmapBox(font, cp, scale, scale, &x0, &y0, &x1, &y1);
            int w = Math.Max(0, x1 - x0), h = Math.Max(0, y1 - y0);
            var px = new byte[w * h];
            if (w > 0 && h > 0)
                fixed (byte* p = px) stbtt_MakeCodepointBitmap(font, p, w, h, w, scale, scale, cp);
            int advance = (int)MathF.Round(adv * scale) + bold;

            if (w > 0 && h > 0 && bold > 0)
            {
                // Each pixel takes the strongest of itself and the `bold` pixels to its left.
                int nw = w + bold;
                var wide = new byte[nw * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < nw; x++)
                    {
                        byte v = 0;
                        for (int k = 0; k <= bold; k++)
                            if (x - k >= 0 && x - k < w) v = Math.Max(v, px[y * w + x - k]);
                        wide[y * nw + x] = v;
                    }
                (px, w) = (wide, nw);
            }

            if (w > 0 && h > 0 && italic)
            {
                // Rows are shifted right in proportion to their height above the baseline,
                // split between two pixels for the fractional part.
                int top = y0;
                float Shift(int row) => -(top + row + 0.5f) * ItalicSlant;
                int baseShift = (int)MathF.Floor(Shift(h - 1));
                int nw = w + (int)MathF.Ceiling(Shift(0) - baseShift) + 1;
                var acc = new float[nw * h];
                for (int y = 0; y < h; y++)
                {
                    float s = Shift(y) - baseShift;
                    int si = (int)MathF.Floor(s);
                    float f = s - si;
                    for (int x = 0; x < w; x++)
                    {
                        float v = px[y * w + x];
                        acc[y * nw + x + si] += v * (1 - f);
                        acc[y * nw + x + si + 1] += v * f;
                    }
                }
                px = acc.Select(v => (byte)Math.Min(255, (int)MathF.Round(v))).ToArray();
                w = nw;
                x0 += baseShift;
            }

            if (pad > 0 && w > 0 && h > 0)
            {
                int nw = w + 2 * pad, nh = h + 2 * pad;
                var padded = new byte[nw * nh];
                for (int y = 0; y < h; y++)
                    Array.Copy(px, y * w, padded, (y + pad) * nw + pad, w);
                (px, w, h, x0, y0) = (padded, nw, nh, x0 - pad, y0 - pad);
            }

            return new Glyph { Id = cp, W = w, H = h, Pixels = px, XOffset = x0, YOffset = baseY + y0, XAdvance = advance };
        }

        /// <summary>Shelf packing, tallest glyphs first, `spacing` pixels between images.
        /// False when the glyphs do not fit the page.</summary>
        static bool Pack(List<Glyph> glyphs, int width, int height, int spacing)
        {
            int x = 0, y = 0, shelf = 0;
            foreach (var g in glyphs.Where(g => g.W > 0 && g.H > 0).OrderByDescending(g => g.H).ThenByDescending(g => g.W))
            {
                if (g.W > width) return false;
                if (x + g.W > width)
                {
                    (x, y, shelf) = (0, y + shelf + spacing, 0);
                }
                if (y + g.H > height) return false;
                (g.X, g.Y) = (x, y);
                x += g.W + spacing;
                shelf = Math.Max(shelf, g.H);
            }
            return true;
        }

        /// <summary>Opens a face after checking that its table directory lies inside the data, so a
        /// damaged file is refused instead of being read past its end.</summary>
        static stbtt_fontinfo Open(byte[] data, int faceIndex)
        {
            if (data is null || data.Length < 12) throw new InvalidDataException("not a font: too short");
            uint U32(long at) => at + 4 <= data.Length ? (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]) : throw new InvalidDataException("not a font: truncated");
            int U16(long at) => at + 2 <= data.Length ? data[at] << 8 | data[at + 1] : throw new InvalidDataException("not a font: truncated");

            long start = 0;
            if (U32(0) == 0x74746366) // 'ttcf'
            {
                if (faceIndex < 0 || faceIndex >= U32(8)) throw new ArgumentOutOfRangeException(nameof(faceIndex));
                start = U32(12 + 4L * faceIndex);
            }
            else if (faceIndex != 0) throw new ArgumentOutOfRangeException(nameof(faceIndex));

            uint tag = U32(start);
            if (tag != 0x00010000 && tag != 0x74727565 /* true */ && tag != 0x4F54544F /* OTTO */)
                throw new InvalidDataException("not a TrueType/OpenType font");
            int count = U16(start + 4);
            var tables = new Dictionary<string, uint>();
            for (int i = 0; i < count; i++)
            {
                long rec = start + 12 + 16L * i;
                uint offset = U32(rec + 8), length = U32(rec + 12);
                if ((long)offset + length > data.Length) throw new InvalidDataException("not a font: table past the end");
                tables[new string(new[] { (char)data[rec], (char)data[rec + 1], (char)data[rec + 2], (char)data[rec + 3] })] = length;
            }
            foreach (var (name, min) in new[] { ("cmap", 4u), ("head", 54u), ("hhea", 36u), ("hmtx", 4u), ("maxp", 6u) })
                if (!tables.TryGetValue(name, out var len) || len < min) throw new InvalidDataException($"not a usable font: no {name} table");
            if (!(tables.ContainsKey("glyf") && tables.ContainsKey("loca")) && !tables.ContainsKey("CFF "))
                throw new InvalidDataException("not a usable font: no outlines");

            stbtt_fontinfo font;
            try { font = CreateFont(data, (int)start); }
            catch (Exception e) { throw new InvalidDataException("not a usable font: " + e.Message, e); }
            return font ?? throw new InvalidDataException("not a usable font: no supported character map");
        }
    }
}
