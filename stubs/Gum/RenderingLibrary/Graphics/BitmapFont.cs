// Stand-in for the Gum UI library's font types: a baked bitmap font (one texture page, glyphs indexed by char code).
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenderingLibrary.Graphics
{
    public class BitmapFont : IDisposable
    {
        /// <param name="characters">Indexed by char code; [0] is the fallback entry, chars the font lacks point at it.</param>
        public BitmapFont(Texture2D texture, BitmapCharacterInfo[] characters, int lineHeightInPixels)
        {
            Texture = texture;
            Characters = characters;
            LineHeightInPixels = lineHeightInPixels;
        }

        public Texture2D Texture { get; }
        public BitmapCharacterInfo[] Characters { get; }
        public int LineHeightInPixels { get; }

        public float EffectiveLineHeight(float fontScale, float lineHeightMultiplier) =>
            LineHeightInPixels * fontScale * lineHeightMultiplier;

        BitmapCharacterInfo Get(char c) =>
            Characters is not { Length: > 0 } cs ? null : c < cs.Length && cs[c] != null ? cs[c] : cs[0];

        /// <summary>Width in pixels of one line at scale 1: the pen's travel, widened where the last glyph's image reaches further.</summary>
        public int MeasureString(string line)
        {
            if (string.IsNullOrEmpty(line)) return 0;
            int pen = 0, right = 0;
            foreach (char c in line)
            {
                var ch = Get(c);
                if (ch == null) continue;
                int w = ch.PixelRight - ch.PixelLeft;
                if (w > 0) right = Math.Max(right, pen + ch.XOffsetInPixels + w);
                pen += ch.XAdvance;
            }
            return Math.Max(pen, right);
        }

        public void DrawString(SpriteBatch spriteBatch, string line, Vector2 position, Color color, float scale)
        {
            if (string.IsNullOrEmpty(line) || Texture == null) return;
            float pen = 0;
            foreach (char c in line)
            {
                var ch = Get(c);
                if (ch == null) continue;
                int w = ch.PixelRight - ch.PixelLeft, h = ch.PixelBottom - ch.PixelTop;
                if (w > 0 && h > 0)
                {
                    var at = new Vector2(position.X + (pen + ch.XOffsetInPixels) * scale, position.Y + ch.DistanceFromTopOfLine * scale);
                    spriteBatch.Draw(Texture, at, new Rectangle(ch.PixelLeft, ch.PixelTop, w, h), color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
                }
                pen += ch.XAdvance;
            }
        }

        public void Dispose() => Texture?.Dispose();
    }
}
