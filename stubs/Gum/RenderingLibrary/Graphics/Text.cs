// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): the text renderable of a
// TextRuntime - font lookup, wrapping, measuring and drawing with per-range colours.
using System;
using System.Collections.Generic;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RectF = System.Drawing.RectangleF;

namespace RenderingLibrary.Graphics
{
    public class Text
    {
        readonly GraphicalUiElement _owner;
        string _raw = "";
        string _fontName = "Arial";
        int _fontSize = 18;
        bool _bold, _italic;
        BitmapFont _font;
        List<string> _wrapped = new();
        string _wrapRaw;
        BitmapFont _wrapFont;
        float _wrapWidth = float.NaN, _wrapScale;

        internal Text(GraphicalUiElement owner) => _owner = owner;

        /// <summary>Used when no font can be made for a text's signature.</summary>
        public static BitmapFont DefaultBitmapFont { get; set; }

        public string RawText { get => _raw; set => _raw = value ?? ""; }

        public float FontScale { get; set; } = 1f;

        public float LineHeightMultiplier { get; set; } = 1f;

        public List<InlineVariable> InlineVariables { get; } = new();

        internal Color Color { get; set; } = Color.White;
        internal HorizontalAlignment HorizontalAlignment { get; set; }
        internal VerticalAlignment VerticalAlignment { get; set; }

        internal string FontName { get => _fontName; set { if (_fontName != value) { _fontName = value; _font = null; } } }
        internal int FontSize { get => _fontSize; set { if (_fontSize != value) { _fontSize = value; _font = null; } } }
        internal bool Bold { get => _bold; set { if (_bold != value) { _bold = value; _font = null; } } }
        internal bool Italic { get => _italic; set { if (_italic != value) { _italic = value; _font = null; } } }

        /// <summary>The font for (FontName, FontSize, bold, italic); null while none can be made.</summary>
        public BitmapFont BitmapFont => _font ??= CustomSetPropertyOnRenderable.ResolveFont(_fontName, _fontSize, _bold, _italic);

        public int LineHeightInPixels => BitmapFont?.LineHeightInPixels ?? 0;

        internal float LinePitch => LineHeightInPixels * FontScale * LineHeightMultiplier;

        /// <summary>Pixel width of one line at scale 1.</summary>
        public float MeasureString(string line)
        {
            var font = BitmapFont;
            return font == null || string.IsNullOrEmpty(line) ? 0 : font.MeasureString(line.Replace("\n", ""));
        }

        /// <summary>The laid-out lines: a line that ends a paragraph keeps its '\n', soft-wrapped ones do not,
        /// and nothing follows a final '\n'. Joined, the lines give RawText back.</summary>
        public List<string> WrappedText => Wrap(_owner.TextWrapWidth());

        public float WrappedTextWidth
        {
            get
            {
                float max = 0;
                foreach (var line in WrappedText) max = Math.Max(max, MeasureString(line) * FontScale);
                return max;
            }
        }

        public float WrappedTextHeight => WrappedText.Count * LinePitch;

        internal void Invalidate() => _wrapWidth = float.NaN;

        internal static BitmapCharacterInfo Glyph(BitmapFont font, char c)
        {
            var chars = font.Characters;
            return c < chars.Length && chars[c] != null ? chars[c] : chars.Length > 0 ? chars[0] : null;
        }

        /// <summary>Pen travel of the first <paramref name="count"/> characters of a line, at scale 1.</summary>
        internal float PenX(string line, int count)
        {
            var font = BitmapFont;
            if (font == null) return 0;
            float pen = 0;
            for (int i = 0; i < count && i < line.Length; i++) pen += Glyph(font, line[i])?.XAdvance ?? 0;
            return pen;
        }

        /// <summary>Greedy word wrap of RawText to <paramref name="width"/> pixels (infinite = no wrap).</summary>
        internal List<string> Wrap(float width)
        {
            var font = BitmapFont;
            if (ReferenceEquals(_wrapRaw, _raw) && _wrapFont == font && _wrapWidth.Equals(width) && _wrapScale == FontScale)
                return _wrapped;
            (_wrapRaw, _wrapFont, _wrapWidth, _wrapScale) = (_raw, font, width, FontScale);
            var lines = new List<string>();
            float max = FontScale > 0 ? width / FontScale : float.PositiveInfinity;
            for (int start = 0; start < _raw.Length;)
            {
                int nl = _raw.IndexOf('\n', start);
                int end = nl < 0 ? _raw.Length : nl + 1;
                int p = start;
                while (p < end)
                {
                    int fit = end - p;
                    if (font != null && !float.IsInfinity(max))
                    {
                        float pen = 0;
                        for (int i = p; i < end && _raw[i] != '\n'; i++)
                        {
                            pen += Glyph(font, _raw[i])?.XAdvance ?? 0;
                            if (pen > max && _raw[i] != ' ') { fit = Math.Max(1, i - p); break; }
                        }
                    }
                    if (fit < end - p)
                    {
                        int space = _raw.LastIndexOf(' ', p + fit - 1, fit);
                        if (space >= p && space + 1 - p < end - p) fit = space + 1 - p;
                    }
                    lines.Add(_raw.Substring(p, fit));
                    p += fit;
                }
                start = end;
            }
            return _wrapped = lines;
        }

        /// <summary>Where the caret before character <paramref name="index"/> sits, relative to the text's top-left,
        /// for a text block of the given size.</summary>
        internal Vector2 CaretOffset(int index, float width, float height, out int lineIndex)
        {
            var lines = Wrap(width);
            int start = 0;
            lineIndex = lines.Count;
            string line = "";
            for (int k = 0; k < lines.Count; k++)
            {
                int visible = lines[k].Length - (lines[k].EndsWith('\n') ? 1 : 0);
                if (index < start + visible || (index == start + visible && (k == lines.Count - 1 || lines[k].EndsWith('\n'))))
                {
                    lineIndex = k;
                    line = lines[k];
                    break;
                }
                start += lines[k].Length;
            }
            if (lineIndex == lines.Count) start = _raw.Length;
            float x = PenX(line, index - start) * FontScale;
            return new Vector2(AlignX(line, width) + x, AlignY(Math.Max(1, lines.Count), height) + lineIndex * LinePitch);
        }

        /// <summary>The character index nearest to a point relative to the text's top-left.</summary>
        internal int IndexAt(float x, float y, float width, float height)
        {
            var lines = Wrap(width);
            float pitch = LinePitch;
            int lastLine = lines.Count > 0 && lines[^1].EndsWith('\n') ? lines.Count : lines.Count - 1;
            int k = pitch > 0 ? (int)MathF.Floor((y - AlignY(Math.Max(1, lines.Count), height)) / pitch) : 0;
            k = Math.Clamp(k, 0, Math.Max(0, lastLine));
            int start = 0;
            for (int i = 0; i < k && i < lines.Count; i++) start += lines[i].Length;
            if (k >= lines.Count) return _raw.Length;
            string line = lines[k];
            int visible = line.Length - (line.EndsWith('\n') ? 1 : 0);
            float local = (x - AlignX(line, width)) / (FontScale > 0 ? FontScale : 1), pen = 0;
            var font = BitmapFont;
            for (int i = 0; i < visible; i++)
            {
                float advance = font == null ? 0 : Glyph(font, line[i])?.XAdvance ?? 0;
                if (local < pen + advance / 2) return start + i;
                pen += advance;
            }
            // A soft-wrapped line's end is the next line's start; the caret stays on this line before its last char.
            return start + (k < lines.Count - 1 && !line.EndsWith('\n') && visible > 0 ? visible - 1 : visible);
        }

        float AlignX(string line, float width)
        {
            if (HorizontalAlignment == HorizontalAlignment.Left || float.IsInfinity(width)) return 0;
            float w = MeasureString(line) * FontScale;
            return HorizontalAlignment == HorizontalAlignment.Center ? (width - w) / 2 : width - w;
        }

        float AlignY(int lineCount, float height)
        {
            float total = lineCount * LinePitch;
            return VerticalAlignment switch
            {
                VerticalAlignment.Center => (height - total) / 2,
                VerticalAlignment.Bottom => height - total,
                _ => 0,
            };
        }

        internal void Draw(RenderPass pass, RectF r, float alpha)
        {
            var font = BitmapFont;
            if (font?.Texture == null || font.Texture.IsDisposed || _raw.Length == 0) return;
            float width = _owner.WidthUnits == Gum.DataTypes.DimensionUnitType.RelativeToChildren ? float.PositiveInfinity : r.Width;
            var lines = Wrap(width);
            float pitch = LinePitch, scale = FontScale;
            float y = r.Y + AlignY(lines.Count, r.Height);
            var clip = pass.ClipBounds;
            var runs = ColorRuns();
            int run = 0, index = 0;
            foreach (var line in lines)
            {
                if (y + pitch >= clip.Top && y <= clip.Bottom)
                {
                    float x = MathF.Round(r.X + AlignX(line, float.IsInfinity(width) ? r.Width : width));
                    float top = MathF.Round(y), pen = 0;
                    for (int i = 0; i < line.Length; i++)
                    {
                        char c = line[i];
                        if (c == '\n') break;
                        var g = Glyph(font, c);
                        if (g == null) continue;
                        int w = g.PixelRight - g.PixelLeft, h = g.PixelBottom - g.PixelTop;
                        if (w > 0 && h > 0)
                        {
                            var color = Color;
                            while (run < runs.Count && runs[run].StartIndex + runs[run].CharacterCount <= index + i) run++;
                            if (run < runs.Count && runs[run].StartIndex <= index + i) color = RunColor(runs[run].Value, color);
                            pass.Batch.Draw(font.Texture, new Vector2(x + (pen + g.XOffsetInPixels) * scale, top + g.DistanceFromTopOfLine * scale),
                                new Rectangle(g.PixelLeft, g.PixelTop, w, h), RenderPass.Tint(color.R, color.G, color.B, color.A, alpha),
                                0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
                        }
                        pen += g.XAdvance;
                    }
                }
                index += line.Length;
                y += pitch;
            }
        }

        List<InlineVariable> ColorRuns()
        {
            var runs = new List<InlineVariable>();
            foreach (var v in InlineVariables)
                if (v.VariableName == "Color" && v.CharacterCount > 0) runs.Add(v);
            runs.Sort((a, b) => a.StartIndex.CompareTo(b.StartIndex));
            return runs;
        }

        static Color RunColor(object value, Color fallback) => value switch
        {
            System.Drawing.Color c => new Color(c.R, c.G, c.B, (byte)(c.A * fallback.A / 255)),
            Color c => c,
            _ => fallback,
        };
    }
}
