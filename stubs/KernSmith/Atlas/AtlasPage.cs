// Stand-in for the KernSmith font library: one atlas page of glyph coverage.
using System;

namespace KernSmith.Atlas
{
    public sealed class AtlasPage
    {
        internal AtlasPage(int width, int height, byte[] coverage)
        {
            Width = width;
            Height = height;
            Coverage = coverage;
        }

        public int Width { get; }
        public int Height { get; }
        /// <summary>One coverage byte per pixel, rows top to bottom.</summary>
        internal byte[] Coverage { get; }

        /// <summary>White glyphs as premultiplied RGBA: coverage a becomes (a, a, a, a).</summary>
        public byte[] GetPremultipliedRgbaPixelData()
        {
            var rgba = new byte[Coverage.Length * 4];
            for (int i = 0; i < Coverage.Length; i++)
                rgba.AsSpan(i * 4, 4).Fill(Coverage[i]);
            return rgba;
        }
    }
}
