// Stand-in for the KernSmith font library: the option and result types of BmFont.
using System.Collections.Generic;
using System.Linq;
using KernSmith.Atlas;
using KernSmith.Output.Model;

namespace KernSmith
{
    /// <summary>The code points a font is baked for.</summary>
    public sealed class CharacterSet
    {
        CharacterSet(IEnumerable<int> codepoints) => Codepoints = codepoints.ToArray();

        internal IReadOnlyList<int> Codepoints { get; }

        /// <summary>Printable ASCII, ' ' to '~'.</summary>
        public static CharacterSet Ascii { get; } = new(Enumerable.Range(32, 95));

        /// <summary>Printable ASCII, the printable Latin-1 block (U+00A0 to U+00FF) and the dashes, quotes,
        /// bullet and ellipsis of U+2010 to U+2027.</summary>
        internal static CharacterSet Latin1 { get; } = new(Enumerable.Range(32, 95).Concat(Enumerable.Range(160, 96)).Concat(Enumerable.Range(0x2010, 0x18)));
    }

    /// <summary>Empty pixels added on every side of each glyph image.</summary>
    public sealed class Padding
    {
        public Padding(int all) => All = all;
        internal int All { get; }
    }

    /// <summary>Gap in pixels between neighbouring glyph images in the atlas.</summary>
    public sealed class Spacing
    {
        public Spacing(int all) => All = all;
        internal int All { get; }
    }

    public sealed class FontGeneratorOptions
    {
        /// <summary>Pixel height from the face's ascender to its descender.</summary>
        public float Size { get; set; } = 32;
        public CharacterSet Characters { get; set; } = CharacterSet.Ascii;
        /// <summary>Synthetic bold: each glyph image is widened.</summary>
        public bool Bold { get; set; }
        /// <summary>Synthetic italic: each glyph image is sheared.</summary>
        public bool Italic { get; set; }
        public Padding Padding { get; set; } = new(0);
        public Spacing Spacing { get; set; } = new(1);
        public int MaxTextureSize { get; set; } = 1024;
        /// <summary>Start from a small page and double it until the glyphs fit; otherwise the page is MaxTextureSize square.</summary>
        public bool AutofitTexture { get; set; } = true;
        /// <summary>Characters the face lacks get this character's glyph; null leaves them out.</summary>
        public char? FallbackCharacter { get; set; }
        /// <summary>Accepted but not applied: the rasteriser has no hinting.</summary>
        public bool EnableHinting { get; set; }
    }

    /// <summary>Vertical metrics of a face, in font units (the descender is negative).</summary>
    public sealed class FontInfo
    {
        public int Ascender { get; init; }
        public int Descender { get; init; }
        public int UnitsPerEm { get; init; }
    }

    public sealed class GenerationResult
    {
        public List<AtlasPage> Pages { get; init; } = new();
        public BmFontModel Model { get; init; }
    }
}
