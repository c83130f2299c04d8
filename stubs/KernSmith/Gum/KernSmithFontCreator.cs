// Stand-in for the KernSmith font library: the UI library's in-memory font creator, baking a
// BitmapFont from the faces registered with BmFont.
using System;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using RenderingLibrary.Graphics;
using RenderingLibrary.Graphics.Fonts;

namespace KernSmith.Gum
{
    public sealed class KernSmithFontCreator : IInMemoryFontCreator
    {
        readonly GraphicsDevice _device;

        public KernSmithFontCreator(GraphicsDevice device) => _device = device;

        /// <summary>Registers a face file under a family; style null, "Bold", "Italic" or "Bold Italic".</summary>
        public static void RegisterFont(string family, string ttfPath, string? style) =>
            BmFont.RegisterFont(family, File.ReadAllBytes(ttfPath), style);

        public static void RegisterFont(string family, byte[] ttf, string? style) =>
            BmFont.RegisterFont(family, ttf, style);

        /// <summary>Null when no face is registered. FontSize is the pixel height from ascender to
        /// descender, as BmFont.Generate takes it; a style the face lacks is made synthetically.
        /// Outline thickness and smoothing are not applied.</summary>
        public BitmapFont TryCreateFont(BmfcSave bmfcSave)
        {
            var face = BmFont.Resolve(bmfcSave.FontName, bmfcSave.IsBold, bmfcSave.IsItalic);
            if (face is null) return null;
            var result = BmFont.Generate(face.Value.Data, new FontGeneratorOptions
            {
                Size = bmfcSave.FontSize,
                Characters = CharacterSet.Latin1,
                Bold = bmfcSave.IsBold && !face.Value.Bold,
                Italic = bmfcSave.IsItalic && !face.Value.Italic,
                // The Reach profile takes textures up to 2048 px a side.
                MaxTextureSize = _device.GraphicsProfile == GraphicsProfile.HiDef ? 4096 : 2048,
            });

            var page = result.Pages[0];
            var texture = new Texture2D(_device, page.Width, page.Height, false, SurfaceFormat.Color);
            texture.SetData(page.GetPremultipliedRgbaPixelData());

            var chars = new BitmapCharacterInfo[0x2028];
            foreach (var c in result.Model.Characters)
                if (c.Id < chars.Length)
                    chars[c.Id] = new BitmapCharacterInfo
                    {
                        PixelLeft = c.X, PixelTop = c.Y, PixelRight = c.X + c.Width, PixelBottom = c.Y + c.Height,
                        XAdvance = c.XAdvance, XOffsetInPixels = c.XOffset, DistanceFromTopOfLine = c.YOffset,
                    };
            // [0] is the fallback entry ('?', else an empty glyph), shared by every char the face lacks.
            chars[0] = chars['?'] ?? new BitmapCharacterInfo { XAdvance = Math.Max(1, bmfcSave.FontSize / 3) };
            for (int i = 1; i < chars.Length; i++)
                chars[i] ??= chars[0];
            return new BitmapFont(texture, chars, result.Model.Common.LineHeight);
        }
    }
}
