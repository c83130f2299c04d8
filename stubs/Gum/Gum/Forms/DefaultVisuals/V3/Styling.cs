// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): visual states, the stock
// nine-slice looks and colours, and the generated textures the stock visuals draw with.
using System;
using System.Collections.Generic;
using Gum.DataTypes;
using Gum.GueDeriving;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenderingLibrary;
using RenderingLibrary.Graphics;

namespace Gum.Forms.DefaultVisuals.V3
{
    /// <summary>A named look; Apply sets it on the visual.</summary>
    public class StateSave
    {
        public string Name { get; set; }
        /// <summary>
        /// Gum's own StateSave holds a list of variable values that ApplyState copies onto the
        /// element, while this stub holds the look as a delegate, so a state here carries no
        /// variables that could be read or edited.
        /// </summary>
        public Action Apply { get; set; }

        /// <summary>For the stock nine-slice looks: puts the look on a given nine-slice.</summary>
        internal Action<NineSliceRuntime> ApplyTo { get; set; }
    }

    /// <summary>
    /// Gum's StateSaveCategory carries a Name and can be built by any caller; this stub has no name
    /// and only builds its states from the names given, each state calling the one shared delegate
    /// with its own name.
    /// </summary>
    public class StateSaveCategory
    {
        internal StateSaveCategory(Action<string> apply, params string[] names)
        {
            foreach (var name in names) States.Add(new StateSave { Name = name, Apply = () => apply(name) });
        }

        public List<StateSave> States { get; } = new();

        internal StateSave Find(string name) => States.Find(s => s.Name == name);
    }

    public class OrientationStateSet
    {
        internal OrientationStateSet(Action<bool> apply)
        {
            Horizontal = new StateSave { Name = "Horizontal", Apply = () => apply(true) };
            Vertical = new StateSave { Name = "Vertical", Apply = () => apply(false) };
        }

        public StateSave Horizontal { get; }
        public StateSave Vertical { get; }
    }

    public class ScrollBarStates
    {
        internal ScrollBarStates(Action<bool> orient) => OrientationStates = new OrientationStateSet(orient);

        public OrientationStateSet OrientationStates { get; }
    }

    public class NineSliceStyles
    {
        internal NineSliceStyles() { }

        /// <summary>A plain rounded plate.</summary>
        public StateSave Panel { get; } = Look("Panel", () => StockTextures.Panel);

        /// <summary>A rounded plate with a darker rim.</summary>
        public StateSave Bordered { get; } = Look("Bordered", () => StockTextures.Bordered);

        static StateSave Look(string name, Func<Texture2D> texture) => new()
        {
            Name = name,
            ApplyTo = nine =>
            {
                nine.Texture = texture();
                nine.TextureAddress = Managers.TextureAddress.EntireTexture;
                nine.CustomFrameTextureCoordinateWidth = null;
            },
        };
    }

    public class Styling
    {
        Styling() { }

        public static Styling ActiveStyle { get; } = new();

        public NineSliceStyles NineSlice { get; } = new();
    }

    /// <summary>The stock colours.</summary>
    internal static class Palette
    {
        public static readonly Color Button = new(54, 98, 176), Field = new(28, 32, 42), Window = new(40, 45, 58),
            TitleBar = new(58, 66, 88), Track = new(30, 34, 44), Text = new(235, 240, 250), Placeholder = new(130, 140, 160),
            Focus = new(122, 172, 255), Selection = new(61, 115, 214, 170), DisabledText = new(140, 145, 155), Item = new(0, 0, 0, 0),
            ItemHover = new(60, 80, 120), ItemSelected = new(61, 115, 214), Marker = new(70, 78, 100);

        public static Color Lighter(Color c) => Color.Lerp(c, Color.White, .18f) with { A = c.A };
        public static Color Darker(Color c) => Color.Lerp(c, Color.Black, .25f) with { A = c.A };
        public static Color Disabled(Color c) => Color.Lerp(c, new Color(90, 92, 100), .6f) with { A = c.A };
    }

    /// <summary>Small premultiplied textures made on the graphics device once it exists.</summary>
    internal static class StockTextures
    {
        static Texture2D _panel, _bordered, _circle, _arrow;

        public static Texture2D Panel => _panel ??= Make(12, (x, y) => Rounded(x, y, 12, 3) ? Color.White : Color.Transparent);

        public static Texture2D Bordered => _bordered ??= Make(12, (x, y) =>
            !Rounded(x, y, 12, 3) ? Color.Transparent : Rounded(x - 1, y - 1, 10, 2) ? Color.White : new Color(150, 150, 150));

        public static Texture2D Circle => _circle ??= Make(16, (x, y) =>
            (x - 7.5f) * (x - 7.5f) + (y - 7.5f) * (y - 7.5f) <= 60 ? Color.White : Color.Transparent);

        /// <summary>A triangle pointing up.</summary>
        public static Texture2D Arrow => _arrow ??= Make(12, (x, y) =>
            y >= 3 && y <= 8 && Math.Abs(x - 5.5f) <= (y - 3) + .5f ? Color.White : Color.Transparent);

        static bool Rounded(int x, int y, int size, int radius)
        {
            if (x < 0 || y < 0 || x >= size || y >= size) return false;
            float cx = Math.Clamp(x + .5f, radius, size - radius), cy = Math.Clamp(y + .5f, radius, size - radius);
            return (x + .5f - cx) * (x + .5f - cx) + (y + .5f - cy) * (y + .5f - cy) <= radius * radius;
        }

        static Texture2D Make(int size, Func<int, int, Color> pixel)
        {
            var device = SystemManagers.Default?.GraphicsDevice;
            if (device == null) return null;
            var data = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) data[y * size + x] = pixel(x, y);
            var texture = new Texture2D(device, size, size);
            texture.SetData(data);
            return texture;
        }
    }

    /// <summary>Builders for the parts the stock visuals share.</summary>
    internal static class Parts
    {
        public static NineSliceRuntime Plate(GraphicalUiElement parent, StateSave look, Color color)
        {
            var nine = new NineSliceRuntime { Color = color };
            nine.Dock(Wireframe.Dock.Fill);
            nine.ApplyState(look);
            parent.AddChild(nine);
            return nine;
        }

        public static RectangleRuntime Outline(GraphicalUiElement parent, Color color)
        {
            var rect = new RectangleRuntime { IsFilled = false, StrokeWidth = 1, Visible = false, HasEvents = false };
            rect.StrokeColor = color;
            rect.Dock(Wireframe.Dock.Fill);
            parent.AddChild(rect);
            return rect;
        }

        public static TextRuntime Caption(GraphicalUiElement parent, float x, bool centred)
        {
            var text = new TextRuntime { Color = Palette.Text, X = x, YUnits = Converters.GeneralUnitType.PixelsFromMiddle, YOrigin = VerticalAlignment.Center };
            if (centred) (text.XUnits, text.XOrigin, text.HorizontalAlignment) = (Converters.GeneralUnitType.PixelsFromMiddle, HorizontalAlignment.Center, HorizontalAlignment.Center);
            parent.AddChild(text);
            return text;
        }

        public static void Size(GraphicalUiElement e, float width, float height) =>
            (e.Width, e.Height, e.WidthUnits, e.HeightUnits) = (width, height, DimensionUnitType.Absolute, DimensionUnitType.Absolute);
    }
}
