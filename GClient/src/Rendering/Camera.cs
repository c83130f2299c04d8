using Microsoft.Xna.Framework;

namespace GClient.Rendering;

/// <summary>
/// The walk view's zoom/pan. Everything on the walk map lives in WORLD pixel
/// units and is rendered through <see cref="Transform"/> on the scene's root
/// element.
/// </summary>
public sealed class Camera
{
    // 1 tile = 16 world px.
    private const int TileSize = 16;

    /// <summary>Farthest you can zoom out. 0.25 = four times the tiles on screen.</summary>
    public const float MinZoom = 0.25f;

    /// <summary>Closest you can zoom in.</summary>
    public const float MaxZoom = 16f;

    private float _zoom = 1f;
    /// <summary>
    /// Null means follow the player passed to Update.
    /// </summary>
    private Vector2? _focusTiles;

    /// <summary>Requested zoom, clamped to <see cref="MinZoom"/>..<see cref="MaxZoom"/>.</summary>
    public float Zoom
    {
        get => _zoom;
        // NaN or infinity resets to 1 rather than clamping, since Math.Clamp passes NaN through
        // unchanged.
        set => _zoom = float.IsFinite(value) ? Math.Clamp(value, MinZoom, MaxZoom) : 1f;
    }

    /// <summary>
    /// The zoom <see cref="Update"/> last applied.
    /// </summary>
    public float AppliedZoom { get; private set; } = 1f;

    /// <summary>
    /// Top-left of the visible world region, in world PIXELS.
    /// </summary>
    public Vector2 OffsetPx { get; private set; }

    /// <summary>
    /// The transform to set on the map's root element: translate the view to
    /// its origin first, then scale, so a world point X composes to
    /// (X - offset) * zoom.
    /// </summary>
    public Matrix Transform =>
        Matrix.CreateTranslation(-OffsetPx.X, -OffsetPx.Y, 0f) *
        Matrix.CreateScale(AppliedZoom, AppliedZoom, 1f);

    /// <summary>
    /// Frames an explicit world point (in tiles) instead of the player.
    /// Sticky until <see cref="ResetFocus"/> hands focus back to the player.
    /// </summary>
    public void SetFocus(float xTiles, float yTiles)
    {
        _focusTiles = new Vector2(xTiles, yTiles);
    }

    /// <summary>Frames the player again (the default focus).</summary>
    public void ResetFocus() => _focusTiles = null;

    /// <summary>
    /// Recomputes the view origin so the focused world point — by default the
    /// local player — stays at the center of the currently visible region. The
    /// origin is snapped so it falls on whole device pixels at the applied zoom.
    /// </summary>
    /// <param name="playerCenterTiles">Focus point in tile coordinates (tile + insets).</param>
    /// <param name="viewportWidth">Viewport width in real (device) pixels.</param>
    /// <param name="viewportHeight">Viewport height in real (device) pixels.</param>
    public void Update(Vector2 playerCenterTiles, int viewportWidth, int viewportHeight)
    {
        // A new Zoom takes effect only here, so Transform and OffsetPx are always computed from
        // the same zoom.
        AppliedZoom = _zoom;

        var focus = _focusTiles ?? playerCenterTiles;
        var focusPx = focus * TileSize;

        // Center on focusPx.
        OffsetPx = new Vector2(
            MathF.Round((focusPx.X - (viewportWidth / (2f * AppliedZoom))) * AppliedZoom) / AppliedZoom,
            MathF.Round((focusPx.Y - (viewportHeight / (2f * AppliedZoom))) * AppliedZoom) / AppliedZoom);
    }
}
