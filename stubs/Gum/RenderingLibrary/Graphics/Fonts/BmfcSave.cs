// Stand-in for the Gum UI library's font types: the description of a font to bake.
namespace RenderingLibrary.Graphics.Fonts
{
    public class BmfcSave
    {
        public string FontName { get; set; }
        public int FontSize { get; set; }
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public int OutlineThickness { get; set; }
        public bool UseSmoothing { get; set; } = true;
    }
}
