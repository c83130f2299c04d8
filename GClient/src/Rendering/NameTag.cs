using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;



namespace GClient.Rendering;



/// <summary>a single name label rendered just below a thing's sprite bounds (under its feet)</summary>
public sealed class NameTag
{
    /// <summary>
    /// Matches TileSize in LightingSystem, so tile positions times 16 give world pixels.
    /// </summary>
    private const int TileSize = 16;

    /// <summary>pixels of clearance between the thing's feet and the top of the label</summary>
    private const float FeetClearance = 1f;

    public static ScriptFontCache? FontCache;

    public string Text { get; private set; } = "";

    /// <summary>the style the label renders in — defaults to <see cref="RalmeRen.Players.NickStyle.Default"/></summary>
    public RalmeRen.Players.NickStyle Style = RalmeRen.Players.NickStyle.Default;

    /// <summary>the label's font size in logical pixels</summary>
    public const int FontSize = 13;

    public void SetText(string text)
    {
        if (Text == text)
        {
            return;
        }

        Text = text;
    }

    /// <summary>draws the label below the thing's sprite bounds when it has text; no-op otherwise — positions are in world pixels</summary>
    public void Draw(SpriteBatch spriteBatch, Vector2 ownerTilePosition, float ownerSizeTiles)
        => Draw(spriteBatch, ownerTilePosition, ownerSizeTiles, ownerSizeTiles);

    /// <summary>footprint form — the label centers and seats by width/height rather than assuming a square</summary>
    public void Draw(SpriteBatch spriteBatch, Vector2 ownerTilePosition, float ownerWidthTiles, float ownerHeightTiles)
    {
        if (Text.Length == 0)
        {
            return;
        }

        (SpriteFont? font, float scale) = WorldText.Get(FontCache, "", false, false, FontSize);
        // With no font the label is skipped for this frame.
        if (font is null)
        {
            return;
        }

        float textWidth = font.MeasureString(Text).X * scale;
        float centerX = (ownerTilePosition.X + ownerWidthTiles / 2f) * TileSize;
        // The label is centered on the footprint, and its top sits FeetClearance px below the
        // footprint's bottom edge.
        float feetY = (ownerTilePosition.Y + ownerHeightTiles) * TileSize + FeetClearance;

        Vector2 position = WorldText.Snap(new Vector2(
            centerX - textWidth / 2f,
            feetY));

        // The shadow is drawn first, 1 px down and right, so the text covers it.
        if (Style.Shadow)
        {
            spriteBatch.DrawString(font, Text, position + Vector2.One, ToColor(Style.ShadowColor), 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }

        spriteBatch.DrawString(font, Text, position, ToColor(Style.Color), 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
    }

    private static Color ToColor(RalmeRen.Players.Rgb rgb) => new((int)rgb.R, (int)rgb.G, (int)rgb.B);

    /// <summary>
    /// Clearing the text makes Draw a no-op until SetText gives new text.
    /// </summary>
    public void Detach()
    {
        Text = "";
    }
}
