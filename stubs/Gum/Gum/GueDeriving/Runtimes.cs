// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): the drawable runtimes -
// containers, texts, sprites, rectangles and nine-slices.
using System;
using Gum.DataTypes;
using Gum.Forms.DefaultVisuals.V3;
using Gum.Managers;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenderingLibrary;
using RenderingLibrary.Graphics;
using RectF = System.Drawing.RectangleF;

namespace Gum.GueDeriving
{
    /// <summary>A plain container; draws nothing itself.</summary>
    public class ContainerRuntime : InteractiveGue
    {
        public ContainerRuntime() => RenderableComponent = new InvisibleRenderable();
    }

    /// <summary>The runtime a list box builds on.</summary>
    public class ListBoxRuntime : InteractiveGue
    {
        public ListBoxRuntime() => RenderableComponent = new InvisibleRenderable();
    }

    public class TextRuntime : InteractiveGue
    {
        readonly RenderingLibrary.Graphics.Text _text;
        int _red = 255, _green = 255, _blue = 255, _alpha = 255;

        /// <summary>Sized to its text (no wrap) until a width is given in other units.</summary>
        public TextRuntime(bool fullInstantiation = true, SystemManagers systemManagers = null)
        {
            _text = new RenderingLibrary.Graphics.Text(this);
            RenderableComponent = _text;
            WidthUnits = HeightUnits = DimensionUnitType.RelativeToChildren;
        }

        public string Text
        {
            get => _text.RawText;
            set => SetPropertyOnRenderable(_text, this, "Text", value);
        }

        /// <summary>Font family name.</summary>
        public string Font { get => _text.FontName; set => _text.FontName = value; }
        public int FontSize { get => _text.FontSize; set => _text.FontSize = value; }
        public bool IsBold { get => _text.Bold; set => _text.Bold = value; }
        public bool IsItalic { get => _text.Italic; set => _text.Italic = value; }
        public float FontScale { get => _text.FontScale; set => _text.FontScale = value; }
        public HorizontalAlignment HorizontalAlignment { get => _text.HorizontalAlignment; set => _text.HorizontalAlignment = value; }
        public VerticalAlignment VerticalAlignment { get => _text.VerticalAlignment; set => _text.VerticalAlignment = value; }

        public int Red { get => _red; set { _red = value; Sync(); } }
        public int Green { get => _green; set { _green = value; Sync(); } }
        public int Blue { get => _blue; set { _blue = value; Sync(); } }
        public int Alpha { get => _alpha; set { _alpha = value; Sync(); } }

        public Color Color
        {
            get => new(_red, _green, _blue, _alpha);
            set { (_red, _green, _blue, _alpha) = (value.R, value.G, value.B, value.A); Sync(); }
        }

        void Sync() => _text.Color = new Color(Math.Clamp(_red, 0, 255), Math.Clamp(_green, 0, 255), Math.Clamp(_blue, 0, 255), Math.Clamp(_alpha, 0, 255));

        /// <summary>
        /// In this stub, UpdateLayout only drops the text's cached wrapping and measures, and
        /// position and size are worked out again on each read; in Gum, UpdateLayout is the call
        /// that recomputes the element's position and size.
        /// </summary>
        public override void UpdateLayout() => _text.Invalidate();

        internal override float TextWrapWidth() =>
            WidthUnits == DimensionUnitType.RelativeToChildren ? float.PositiveInfinity : GetAbsoluteWidth();

        internal override float ContentWidth()
        {
            float max = 0;
            foreach (var line in _text.Wrap(float.PositiveInfinity)) max = Math.Max(max, _text.MeasureString(line) * _text.FontScale);
            return max;
        }

        /// <summary>The wrapped block's height; an empty text keeps one line.</summary>
        internal override float ContentHeight(float ownWidth) =>
            Math.Max(1, _text.Wrap(WidthUnits == DimensionUnitType.RelativeToChildren ? float.PositiveInfinity : ownWidth).Count) * _text.LinePitch;

        internal override void DrawSelf(RenderPass pass, RectF r, float alpha) => _text.Draw(pass, r, alpha);
    }

    public class SpriteRuntime : InteractiveGue
    {
        /// <param name="addToManagers">The sprite draws once it has a parent or is added to a layer.</param>
        /// <param name="isRenderTarget">Textures may be render targets; nothing differs for them.</param>
        public SpriteRuntime(bool addToManagers = true, bool isRenderTarget = false)
        {
            Width = Height = 100;
        }

        public Texture2D Texture { get; set; }
        public TextureAddress TextureAddress { get; set; }
        public int TextureLeft { get; set; }
        public int TextureTop { get; set; }
        public int TextureWidth { get; set; }
        public int TextureHeight { get; set; }
        public int Red { get; set; } = 255;
        public int Green { get; set; } = 255;
        public int Blue { get; set; } = 255;
        public int Alpha { get; set; } = 255;

        /// <summary>Degrees, counter-clockwise, about the centre.</summary>
        public float Rotation { get; set; }

        /// <summary>Kept for the client; every element draws with alpha blending.</summary>
        public BlendState BlendState { get; set; }

        internal Color Color { set => (Red, Green, Blue, Alpha) = (value.R, value.G, value.B, value.A); }

        internal override void DrawSelf(RenderPass pass, RectF r, float alpha)
        {
            if (Texture == null || Texture.IsDisposed) return;
            var src = TextureAddress == TextureAddress.Custom ? new Rectangle(TextureLeft, TextureTop, TextureWidth, TextureHeight) : Texture.Bounds;
            if (src.Width <= 0 || src.Height <= 0 || r.Width <= 0 || r.Height <= 0) return;
            var color = RenderPass.Tint(Red, Green, Blue, Alpha, alpha);
            if (Rotation == 0) { pass.Batch.Draw(Texture, RenderPass.ToRect(r), src, color); return; }
            // In this stub the sprite always pivots at its drawn centre, whatever XOrigin and
            // YOrigin are, while Gum rotates an element about its origin point.
            pass.Batch.Draw(Texture, new Vector2(r.X + r.Width / 2, r.Y + r.Height / 2), src, color, -MathHelper.ToRadians(Rotation),
                new Vector2(src.Width / 2f, src.Height / 2f), new Vector2(r.Width / src.Width, r.Height / src.Height), SpriteEffects.None, 0f);
        }
    }

    public class RectangleRuntime : InteractiveGue
    {
        /// <param name="addToManagers">The rectangle draws once it has a parent or is added to a layer.</param>
        public RectangleRuntime(bool addToManagers = true)
        {
            Width = Height = 50;
        }

        public bool IsFilled { get; set; }
        public int FillRed { get; set; } = 255;
        public int FillGreen { get; set; } = 255;
        public int FillBlue { get; set; } = 255;
        public int FillAlpha { get; set; } = 255;
        public float StrokeWidth { get; set; } = 1;
        public int StrokeRed { get; set; }
        public int StrokeGreen { get; set; }
        public int StrokeBlue { get; set; }
        public int StrokeAlpha { get; set; } = 255;

        /// <summary>Kept for the client; corners are drawn square.</summary>
        public float CornerRadius { get; set; }

        public Color FillColor
        {
            get => new(FillRed, FillGreen, FillBlue, FillAlpha);
            set => (FillRed, FillGreen, FillBlue, FillAlpha) = (value.R, value.G, value.B, value.A);
        }

        internal Color StrokeColor { set => (StrokeRed, StrokeGreen, StrokeBlue, StrokeAlpha) = (value.R, value.G, value.B, value.A); }

        internal override void DrawSelf(RenderPass pass, RectF r, float alpha)
        {
            if (IsFilled) pass.Fill(r, RenderPass.Tint(FillRed, FillGreen, FillBlue, FillAlpha, alpha));
            float s = Math.Min(StrokeWidth, Math.Min(r.Width, r.Height) / 2);
            if (s <= 0) return;
            var c = RenderPass.Tint(StrokeRed, StrokeGreen, StrokeBlue, StrokeAlpha, alpha);
            pass.Fill(new RectF(r.X, r.Y, r.Width, s), c);
            pass.Fill(new RectF(r.X, r.Bottom - s, r.Width, s), c);
            pass.Fill(new RectF(r.X, r.Y + s, s, r.Height - 2 * s), c);
            pass.Fill(new RectF(r.Right - s, r.Y + s, s, r.Height - 2 * s), c);
        }
    }

    /// <summary>A texture (or part of one) drawn in nine pieces: fixed corners, stretched edges and middle.</summary>
    public class NineSliceRuntime : InteractiveGue
    {
        /// <param name="addToManagers">The nine-slice draws once it has a parent or is added to a layer.</param>
        public NineSliceRuntime(bool addToManagers = true)
        {
            Width = Height = 100;
        }

        public Texture2D Texture { get; set; }
        public TextureAddress TextureAddress { get; set; }
        public int TextureLeft { get; set; }
        public int TextureTop { get; set; }
        public int TextureWidth { get; set; }
        public int TextureHeight { get; set; }

        /// <summary>Corner size in source pixels; null = a third of the source.</summary>
        public float? CustomFrameTextureCoordinateWidth { get; set; }

        /// <summary>Scale of the drawn corners.</summary>
        public float BorderScale { get; set; } = 1f;

        public Color Color { get; set; } = Color.White;

        /// <summary>Takes on a stock look (Styling.ActiveStyle.NineSlice.Panel or .Bordered).</summary>
        public void ApplyState(StateSave state) => state?.ApplyTo?.Invoke(this);

        internal override void DrawSelf(RenderPass pass, RectF r, float alpha)
        {
            if (Texture == null || Texture.IsDisposed) return;
            var src = TextureAddress == TextureAddress.Custom ? new Rectangle(TextureLeft, TextureTop, TextureWidth, TextureHeight) : Texture.Bounds;
            if (src.Width <= 0 || src.Height <= 0) return;
            var color = RenderPass.Tint(Color.R, Color.G, Color.B, Color.A, alpha);
            float f = Math.Clamp(CustomFrameTextureCoordinateWidth ?? Math.Min(src.Width, src.Height) / 3f, 0, Math.Min(src.Width, src.Height) / 2f);
            float d = Math.Clamp(f * BorderScale, 0, Math.Min(r.Width, r.Height) / 2);
            int fi = (int)f;
            int[] sx = { src.X, src.X + fi, src.Right - fi, src.Right }, sy = { src.Y, src.Y + fi, src.Bottom - fi, src.Bottom };
            float[] dx = { r.X, r.X + d, r.Right - d, r.Right }, dy = { r.Y, r.Y + d, r.Bottom - d, r.Bottom };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    var s = new Rectangle(sx[i], sy[j], sx[i + 1] - sx[i], sy[j + 1] - sy[j]);
                    var dest = RenderPass.ToRect(new RectF(dx[i], dy[j], dx[i + 1] - dx[i], dy[j + 1] - dy[j]));
                    if (s.Width > 0 && s.Height > 0 && dest.Width > 0 && dest.Height > 0) pass.Batch.Draw(Texture, dest, s, color);
                }
        }
    }
}
