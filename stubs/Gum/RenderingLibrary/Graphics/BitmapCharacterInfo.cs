// Stand-in for the Gum UI library's font types: one glyph of a bitmap font.
namespace RenderingLibrary.Graphics
{
    public class BitmapCharacterInfo
    {
        /// <summary>Glyph rectangle in the font's texture, in pixels (right/bottom exclusive).</summary>
        public int PixelLeft { get; set; }
        public int PixelTop { get; set; }
        public int PixelRight { get; set; }
        public int PixelBottom { get; set; }
        /// <summary>How far the pen moves after this glyph.</summary>
        public int XAdvance { get; set; }
        /// <summary>Horizontal offset of the glyph image from the pen.</summary>
        public int XOffsetInPixels { get; set; }
        /// <summary>Vertical offset of the glyph image from the top of the line.</summary>
        public int DistanceFromTopOfLine { get; set; }
    }
}
