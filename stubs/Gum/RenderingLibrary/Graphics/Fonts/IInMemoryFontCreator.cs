// Stand-in for the Gum UI library's font types: bakes a bitmap font in memory from a font description.
namespace RenderingLibrary.Graphics.Fonts
{
    public interface IInMemoryFontCreator
    {
        BitmapFont TryCreateFont(BmfcSave bmfcSave);
    }
}
