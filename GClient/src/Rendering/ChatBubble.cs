using GClient.UI;
using Gum.GueDeriving;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using RenderingLibrary.Graphics;

namespace GClient.Rendering;

/// <summary>
/// One character's say bubble — a text runtime over <see cref="WorldOverlayLayer"/>
/// with a black copy behind it as an outline. It is positioned in SCREEN space
/// every <see cref="UpdateScreenPosition"/>, on whole device pixels.
/// </summary>
public sealed class ChatBubble
{
    /// <summary>The overlay layer bubbles (and their shadow copies) are added to.</summary>
    public static Layer? WorldOverlayLayer;

    // 1 tile = 16 world px.
    private const int TileSize = 16;

    /// <summary>
    /// How far above the head the bubble floats (world px).
    /// </summary>
    private const float HeadClearance = 2f;

    /// <summary>How far a character must stray from where its bubble was spoken before the words let go (tiles).</summary>
    private const float MoveEpsilon = 0.01f;

    private TextRuntime? _text;
    private TextRuntime? _shadow;
    /// <summary>
    /// Static: it is taken from the first text runtime created in the process, and every bubble
    /// scales from it.
    /// </summary>
    private static int _baseFontSize;
    /// <summary>
    /// The zoom the font sizes currently match. It is reset to 1 for new runtimes, which start at
    /// the base size.
    /// </summary>
    private float _fontZoom = 1f;

    private Vector2 _anchorTile;
    private bool _lingering;
    private float _lingerLeft;

    /// <summary>The words currently floating above this character's head.</summary>
    public string Text { get; private set; } = "";

    public void Show(string text, Vector2 ownerTilePosition)
    {
        Text = text;
        // Always re-anchor on a fresh line, even an empty one — an empty line
        // clears the bubble below and must not keep lingering about where the
        // previous line was spoken.
        _anchorTile = ownerTilePosition;
        // A fresh line cancels any countdown, so the new words are held until the character moves
        // again.
        _lingering = false;

        if (text.Length == 0)
        {
            Detach();
            return;
        }

        if (_text is null)
        {
            // The shadow is added to the layer first, so it sits behind the white text.
            _shadow = CreateText(Color.Black);
            _text = CreateText(Color.White);
            _fontZoom = 1f;
        }

        _shadow.Text = text;
        _text.Text = text;
    }

    /// <summary>
    /// Watches the character the words are floating above: once it moves at
    /// all, the words linger five more seconds, then the bubble lets go. A
    /// player standing still holds their words.
    /// </summary>
    public void Update(float deltaSeconds, Vector2 ownerTilePosition, float ownerWidthTiles)
    {
        if (_text is null || _shadow is null) return;

        // Only the first move starts the countdown; further movement does not restart the five
        // seconds.
        if (!_lingering &&
            Vector2.DistanceSquared(ownerTilePosition, _anchorTile) > MoveEpsilon * MoveEpsilon)
        {
            _lingering = true;
            _lingerLeft = 5f;
        }

        if (_lingering)
        {
            _lingerLeft -= deltaSeconds;
            // Clear re-shows an empty line, which detaches both runtimes, so later calls return
            // early.
            if (_lingerLeft <= 0f) Clear();
        }
    }

    /// <summary>
    /// Points the words at the character's CURRENT world position, in SCREEN
    /// space: screen = (world - cameraOffset) * zoom, the same affine the map's
    /// camera transform composes to (see Camera.Transform). The contrast copy
    /// is stepped by a zoom-scaled output pixel.
    /// </summary>
    public void UpdateScreenPosition(
        Vector2 ownerTilePosition, float ownerWidthTiles,
        Vector2 cameraOffsetPx, float zoom)
    {
        if (_text is null || _shadow is null) return;

        // Scale the font with the zoom, clamped into a valid point size; only
        // re-point it when the zoom actually changed.
        if (zoom != _fontZoom)
        {
            // For example, with a base size of 18, zoom 0.25 gives 4.5, which rounds to even as 4.
            // Zoom 16 gives 288, which is clamped to 256.
            var sized = Math.Clamp((int)MathF.Round(_baseFontSize * zoom), 1, 256);
            _shadow.FontSize = sized;
            _text.FontSize = sized;
            _fontZoom = zoom;
        }

        // X is the character's horizontal centre; Y is its tile top minus the clearance. Example:
        // tile (10,5), width 1, offset 0, zoom 2 gives X = 10.5*16*2 = 336 and Y = (80-2)*2 = 156.
        var screenX = ((ownerTilePosition.X + ownerWidthTiles / 2f) * TileSize - cameraOffsetPx.X) * zoom;
        var screenY = (ownerTilePosition.Y * TileSize - HeadClearance - cameraOffsetPx.Y) * zoom;
        // The outline offset grows with zoom. 0.25 rounds to 0 and is raised to 1; 1.5 and 2 both
        // give 2, and 2.5 rounds to even as 2.
        var step = MathF.Max(1f, MathF.Round(zoom));

        _shadow.X = MathF.Round(screenX) + step;
        _shadow.Y = MathF.Round(screenY) + step;
        _text.X = MathF.Round(screenX);
        _text.Y = MathF.Round(screenY);
    }

    /// <summary>Erases the words.</summary>
    public void Clear() => Show("", _anchorTile);

    /// <summary>The character left the view: the balloon goes with it.</summary>
    public void Detach()
    {
        _shadow?.RemoveFromManagers();
        _text?.RemoveFromManagers();
        _shadow = null;
        _text = null;
    }

    private static TextRuntime CreateText(Color color)
    {
        var runtime = new TextRuntime(true, null) { Color = color };
        runtime.Width = 0f;
        runtime.WidthUnits = Gum.DataTypes.DimensionUnitType.RelativeToChildren;
        // Centred horizontally on the point the map pins this character to,
        // bottom-anchored so the text grows upward over the head.
        runtime.XOrigin = HorizontalAlignment.Center;
        runtime.YOrigin = VerticalAlignment.Bottom;
        runtime.HorizontalAlignment = HorizontalAlignment.Center;

        runtime.AddToManagers(RenderingLibrary.SystemManagers.Default, WorldOverlayLayer);
        // Only the first runtime sets the base size; later bubbles reuse it.
        if (_baseFontSize == 0)
            _baseFontSize = runtime.FontSize;
        return runtime;
    }
}
