// Stand-in for the KernSmith font library: the glyph table of a baked font.
using System.Collections.Generic;

namespace KernSmith.Output.Model
{
    public sealed class BmFontModel
    {
        public List<CharEntry> Characters { get; init; } = new();
        public CommonBlock Common { get; init; }
    }

    public sealed class CharEntry
    {
        /// <summary>Code point.</summary>
        public int Id { get; init; }
        /// <summary>Glyph rectangle in the atlas page.</summary>
        public int X { get; init; }
        public int Y { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        /// <summary>From the pen to the image's left edge.</summary>
        public int XOffset { get; init; }
        /// <summary>From the top of the line to the image's top edge.</summary>
        public int YOffset { get; init; }
        public int XAdvance { get; init; }
    }

    public sealed class CommonBlock
    {
        public int LineHeight { get; init; }
    }
}
