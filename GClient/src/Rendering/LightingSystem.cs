/*
 * builds per-frame light maps for the area around the view of a tile world and blends them over
 * the drawn scene. Update reads which tiles are solid around the view and runs a tile-grid sweep
 * for each light to estimate how much walls block it. It then evaluates each light's shape falloff
 * at 4x4 texels per tile and uploads up to two textures: a multiply map floored by the ambient
 * colour, and an additive glow map. Draw interrupts the caller's SpriteBatch to blend those
 * textures, positioning them from the grid origin that Update stored, so Update must run before
 * Draw each frame. LightSettings holds one light's script-editable properties, clamps them as
 * scripts write them, and turns them into a LightSource for Update.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;



namespace GClient.Rendering;



/// <summary>light source shape</summary>
public enum LightShape
{
    /// <summary>omnidirectional Euclidean falloff — the default</summary>
    Circle,

    /// <summary>omnidirectional Manhattan falloff (diamond isoclines)</summary>
    Diamond,

    /// <summary>omnidirectional Chebyshev falloff (square isoclines)</summary>
    Square,

    /// <summary>forward only together with a direction and an arc angle</summary>
    Cone,

    /// <summary>falloff measured from a band at a fixed fraction of the radius, so intensity peaks in a ring</summary>
    Ring,
}

/// <summary>
/// owns two GPU textures and a set of reused buffers sized to the grid; buffers and textures are
/// reallocated only when the grid's tile dimensions change, so panning at a fixed view size reuses
/// them.
/// </summary>
public sealed class LightingSystem : IDisposable
{
    /// <summary>
    /// pixels per world tile, used both to turn the pixel view into tiles and to place and scale
    /// the drawn maps.
    /// </summary>
    private const int TileSize = 16;
    /// <summary>
    /// tiles added on each side of the view, so solid tiles and lights just off-screen still shape
    /// the light near the screen edges.
    /// </summary>
    private const int MarginTiles = 12;
    /// <summary>
    /// fraction of a light left at exactly its radius in open air; airStep is derived from it.
    /// </summary>
    private const float AirCutoff = 0.02f;
    /// <summary>
    /// extra factor on entering a solid tile during the sweep, so each wall tile on the best route
    /// leaves a quarter of the light.
    /// </summary>
    private const float SolidDamp = 0.25f;
    /// <summary>
    /// upper clamps shared with LightSettings so script writes and rendering use the same limits.
    /// </summary>
    public const float MaxRadius = 48f;
    public const float MaxIntensity = 10f;
    /// <summary>
    /// rounds of the four directional sweeps; each extra round lets light follow more turns around
    /// walls.
    /// </summary>
    private const int SweepPasses = 2;
    /// <summary>
    /// texels per tile along each axis, so one tile is a 4x4 block and the drawn scale is 16/4 = 4
    /// pixels per texel.
    /// </summary>
    private const int SubTiles = 4;
    /// <summary>
    /// ring lights peak at this fraction of the radius, e.g. 5.2 tiles for radius 8.
    /// </summary>
    private const float RingBandFraction = 0.65f;
    /// <summary>
    /// narrowest soft edge of a cone's border, in radians.
    /// </summary>
    private const float MinConeSoftenRadians = 0.087f;
    /// <summary>
    /// values of LightSource.Mode; only ModeAdditive is tested, so any other value behaves as
    /// ambient.
    /// </summary>
    public const int ModeAmbient = 0;
    public const int ModeAdditive = 1;

    /// <summary>
    /// result = light texel × scene colour, so the multiply map darkens the scene toward the
    /// ambient floor while destination alpha is kept.
    /// </summary>
    private static readonly BlendState Multiply = new()
    {
        ColorSourceBlend = Blend.DestinationColor,
        ColorDestinationBlend = Blend.Zero,
        AlphaSourceBlend = Blend.Zero,
        AlphaDestinationBlend = Blend.One,
    };

    /// <summary>
    /// adds the glow map's colour straight onto the scene, keeping destination alpha.
    /// </summary>
    private static readonly BlendState Additive = new()
    {
        ColorSourceBlend = Blend.One,
        ColorDestinationBlend = Blend.One,
        AlphaSourceBlend = Blend.Zero,
        AlphaDestinationBlend = Blend.One,
    };

    /// <summary>
    /// grid origin in world tiles; light centres and texel positions are made relative to it, and
    /// DrawMap places the textures from it.
    /// </summary>
    private int _gridX0;
    private int _gridY0;
    /// <summary>
    /// grid size in tiles, compared on each Update to decide whether to reallocate.
    /// </summary>
    private int _gridW;
    private int _gridH;
    /// <summary>
    /// map region in grid tiles: the grid minus MarginTiles − 1 on each side, i.e. the view plus
    /// one tile.
    /// </summary>
    private int _mapX0;
    private int _mapY0;
    private int _mapW;
    private int _mapH;
    /// <summary>
    /// multiply map and glow map, each mapW*4 by mapH*4 texels.
    /// </summary>
    private Texture2D? _texture;
    private Texture2D? _addTexture;
    /// <summary>
    /// set by the latest Update; Draw skips a map whose flag is false.
    /// </summary>
    private bool _drawMultiply;
    private bool _drawAdditive;
    /// <summary>
    /// floor colour of the multiply map in 0..1; white means no darkening and turns the multiply
    /// map off.
    /// </summary>
    private Vector3 _ambient = Vector3.One;
    /// <summary>
    /// per-texel maxima of light colour for the multiply map, row-major over the map texels.
    /// </summary>
    private float[] _r = Array.Empty<float>();
    private float[] _g = Array.Empty<float>();
    private float[] _b = Array.Empty<float>();
    /// <summary>
    /// the same maxima for the glow map.
    /// </summary>
    private float[] _ar = Array.Empty<float>();
    private float[] _ag = Array.Empty<float>();
    private float[] _ab = Array.Empty<float>();
    /// <summary>
    /// per-tile scratch for one light's sweep, cleared only inside that light's box.
    /// </summary>
    private float[] _spread = Array.Empty<float>();
    /// <summary>
    /// per-tile ratio of swept light to open-air light in 0..1, valid only inside the current
    /// light's box.
    /// </summary>
    private float[] _occlusion = Array.Empty<float>();
    private bool[] _solid = Array.Empty<bool>();
    /// <summary>
    /// staging colours uploaded to the textures with SetData.
    /// </summary>
    private Color[] _pixels = Array.Empty<Color>();
    private Color[] _addPixels = Array.Empty<Color>();

    /// <summary>
    /// the single source of truth for turning a wire string into a <see cref="LightShape"/> — shared by every
    /// caller that parses a shape name, so the shape vocabulary cannot drift between them
    /// </summary>
    public static bool TryParseShape(string name, out LightShape shape)
    {
        // trimming and lower-casing lets " Cone " parse; an unknown name sets Circle and returns
        // false.
        switch (name.Trim().ToLowerInvariant())
        {
            case "circle":
                shape = LightShape.Circle;
                return true;
            case "diamond":
                shape = LightShape.Diamond;
                return true;
            case "square":
                shape = LightShape.Square;
                return true;
            case "cone":
                shape = LightShape.Cone;
                return true;
            case "ring":
                shape = LightShape.Ring;
                return true;
            default:
                shape = LightShape.Circle;
                return false;
        }
    }

    /// <summary>
    /// exact comparison with white, so any channel below 255 switches the multiply map on.
    /// </summary>
    public bool AmbientActive => _ambient != Vector3.One;

    /// <summary>
    /// bytes map to 0..1, e.g. 128 → about 0.502; passing 255,255,255 switches ambient off again.
    /// </summary>
    public void SetAmbient(byte r, byte g, byte b)
    {
        _ambient = new Vector3(r, g, b) / 255f;
    }

    public void ResetAmbient()
    {
        _ambient = Vector3.One;
    }

    /// <summary>
    /// needs exactly three comma-separated bytes, spaces allowed, e.g. "255, 128,0"; "1,2" or
    /// "256,0,0" fail, and the outputs mean something only when true is returned.
    /// </summary>
    public static bool TryParseRgb(string spec, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        string[] parts = spec.Split(',');
        return parts.Length == 3
            && byte.TryParse(parts[0].Trim(), out r)
            && byte.TryParse(parts[1].Trim(), out g)
            && byte.TryParse(parts[2].Trim(), out b);
    }

    /// <summary>
    /// isSolidWorldTile is queried once for every grid tile on each call that does lighting work.
    /// </summary>
    public void Update(GraphicsDevice device, Rectangle viewRectPx, Func<int, int, bool> isSolidWorldTile, List<LightSource> lights)
    {
        // the multiply map is needed only when ambient is not white, the glow map only when an
        // additive light has positive intensity.
        bool multiply = AmbientActive;
        bool additive = false;
        foreach (LightSource light in lights)
        {
            if (light.Mode == ModeAdditive && light.Intensity > 0f)
            {
                additive = true;
                break;
            }
        }

        // flags are stored before the early return, so Draw draws nothing on a frame without
        // lighting work.
        _drawMultiply = multiply;
        _drawAdditive = additive;
        if (!multiply && !additive)
        {
            return;
        }

        // e.g. view Left 0, Right 320 gives gridX0 = 0 − 12 = −12, gridX1 = 20 + 12 = 32, gridW =
        // 45 and mapW = 45 − 22 = 23 tiles (92 texels) starting at grid column 11, world tile −1.
        int gridX0 = FloorDiv(viewRectPx.Left, TileSize) - MarginTiles;
        int gridY0 = FloorDiv(viewRectPx.Top, TileSize) - MarginTiles;
        int gridX1 = FloorDiv(viewRectPx.Right, TileSize) + MarginTiles;
        int gridY1 = FloorDiv(viewRectPx.Bottom, TileSize) + MarginTiles;
        int gridW = gridX1 - gridX0 + 1;
        int gridH = gridY1 - gridY0 + 1;
        int inset = MarginTiles - 1;
        _gridX0 = gridX0;
        _gridY0 = gridY0;
        _mapX0 = inset;
        _mapY0 = inset;
        int mapW = gridW - 2 * inset;
        int mapH = gridH - 2 * inset;

        // new arrays start zeroed, so only the else branch clears; the map size follows from the
        // grid size, so _mapW and _mapH only change here.
        if (gridW != _gridW || gridH != _gridH)
        {
            _gridW = gridW;
            _gridH = gridH;
            _mapW = mapW;
            _mapH = mapH;
            int gridCount = gridW * gridH;
            int pixelCount = mapW * mapH * SubTiles * SubTiles;
            _r = new float[pixelCount];
            _g = new float[pixelCount];
            _b = new float[pixelCount];
            _ar = new float[pixelCount];
            _ag = new float[pixelCount];
            _ab = new float[pixelCount];
            _spread = new float[gridCount];
            _occlusion = new float[gridCount];
            _solid = new bool[gridCount];
            _pixels = new Color[pixelCount];
            _addPixels = new Color[pixelCount];
            _texture?.Dispose();
            _texture = new Texture2D(device, mapW * SubTiles, mapH * SubTiles);
            _addTexture?.Dispose();
            _addTexture = new Texture2D(device, mapW * SubTiles, mapH * SubTiles);
        }
        else
        {
            // only buffers for maps built this frame are cleared; a skipped map keeps stale values
            // but is neither uploaded nor drawn.
            if (multiply)
            {
                Array.Clear(_r);
                Array.Clear(_g);
                Array.Clear(_b);
            }

            if (additive)
            {
                Array.Clear(_ar);
                Array.Clear(_ag);
                Array.Clear(_ab);
            }
        }

        // covers the whole grid including the margin, because sweeps for lights near the edge read
        // tiles outside the map region.
        for (int y = 0; y < gridH; y++)
        {
            for (int x = 0; x < gridW; x++)
            {
                _solid[y * gridW + x] = isSolidWorldTile(gridX0 + x, gridY0 + y);
            }
        }

        // an ambient-mode light contributes only while the multiply map is built; an additive
        // light feeds the glow map and also the multiply map when ambient is active.
        foreach (LightSource light in lights)
        {
            bool toAdditive = light.Mode == ModeAdditive;
            if (multiply || toAdditive)
            {
                PropagateLight(in light, multiply, toAdditive);
            }
        }

        // each channel is raised to at least the ambient floor, so lights only brighten, then
        // clamped; e.g. ambient 0.2 with light 0.05 gives 0.2, light 1.4 gives 1.
        if (multiply)
        {
            for (int i = 0; i < _pixels.Length; i++)
            {
                _pixels[i] = new Color(
                    Math.Clamp(MathF.Max(_r[i], _ambient.X), 0f, 1f),
                    Math.Clamp(MathF.Max(_g[i], _ambient.Y), 0f, 1f),
                    Math.Clamp(MathF.Max(_b[i], _ambient.Z), 0f, 1f));
            }

            _texture!.SetData(_pixels);
        }

        // glow texels get no floor, so unlit texels add black.
        if (additive)
        {
            for (int i = 0; i < _addPixels.Length; i++)
            {
                _addPixels[i] = new Color(
                    Math.Clamp(_ar[i], 0f, 1f),
                    Math.Clamp(_ag[i], 0f, 1f),
                    Math.Clamp(_ab[i], 0f, 1f));
            }

            _addTexture!.SetData(_addPixels);
        }
    }

    /// <summary>
    /// lights one source in two stages: a tile sweep estimates occlusion, then each texel in the
    /// map gets intensity × occlusion × shape falloff.
    /// </summary>
    private void PropagateLight(in LightSource light, bool toMultiply, bool toAdditive)
    {
        // the minimum of 1 keeps 1/radius finite even though LightSettings allows a radius of 0.
        float radius = Math.Clamp(light.Radius, 1f, MaxRadius);
        float intensity = Math.Clamp(light.Intensity, 0f, MaxIntensity);
        if (intensity <= 0f)
        {
            return;
        }

        float centerX = light.CenterWorldTiles.X - _gridX0;
        float centerY = light.CenterWorldTiles.Y - _gridY0;
        int tileX = (int)MathF.Floor(centerX);
        int tileY = (int)MathF.Floor(centerY);
        // the box the light can touch is its radius plus two tiles of slack, clipped to the grid.
        int reach = (int)MathF.Ceiling(radius) + 2;
        int x0 = Math.Max(0, tileX - reach);
        int y0 = Math.Max(0, tileY - reach);
        int x1 = Math.Min(_gridW - 1, tileX + reach);
        int y1 = Math.Min(_gridH - 1, tileY + reach);
        // a light whose own tile lies outside the grid is skipped, even if its radius would reach
        // into the grid.
        if (x0 > x1 || y0 > y1 || tileX < x0 || tileX > x1 || tileY < y0 || tileY > y1)
        {
            return;
        }

        // airStep^radius = AirCutoff, e.g. radius 8 gives 0.02^(1/8) ≈ 0.613 per tile. sweepStep
        // raises that to 1/√2 (≈ 0.708) for 4-neighbour steps: at (d,d) the Manhattan distance is
        // 2d and the Euclidean distance is d√2, so sweepStep^(2d) = airStep^(d√2). The logs turn
        // later powers into single Exp calls.
        float airStep = MathF.Pow(AirCutoff, 1f / radius);
        float sweepStep = MathF.Pow(airStep, 0.70710677f);
        float solidStep = sweepStep * SolidDamp;
        float lnAir = MathF.Log(airStep);
        float lnSweep = MathF.Log(sweepStep);

        for (int y = y0; y <= y1; y++)
        {
            Array.Clear(_spread, y * _gridW + x0, x1 - x0 + 1);
        }

        // the source tile is seeded at 1 whatever its own solidity.
        _spread[tileY * _gridW + tileX] = 1f;

        // each pass sweeps every row both ways, then every column both ways, keeping the best
        // value reaching each tile; a route with more direction changes than the passes cover can
        // come out darker than its best path.
        for (int pass = 0; pass < SweepPasses; pass++)
        {
            for (int y = y0; y <= y1; y++)
            {
                int row = y * _gridW;
                for (int x = x0 + 1; x <= x1; x++)
                {
                    Spread(row + x, row + x - 1, sweepStep, solidStep);
                }

                for (int x = x1 - 1; x >= x0; x--)
                {
                    Spread(row + x, row + x + 1, sweepStep, solidStep);
                }
            }

            for (int x = x0; x <= x1; x++)
            {
                for (int y = y0 + 1; y <= y1; y++)
                {
                    Spread(y * _gridW + x, (y - 1) * _gridW + x, sweepStep, solidStep);
                }

                for (int y = y1 - 1; y >= y0; y--)
                {
                    Spread(y * _gridW + x, (y + 1) * _gridW + x, sweepStep, solidStep);
                }
            }
        }

        // dividing by the open-air value sweepStep^manhattan cancels distance and leaves only
        // losses from walls and detours: an open path gives 1, one wall tile 0.25, a detour two
        // steps longer sweepStep^2. Below 1e-6 the tile counts as fully blocked.
        for (int y = y0; y <= y1; y++)
        {
            int row = y * _gridW;
            for (int x = x0; x <= x1; x++)
            {
                int manhattan = Math.Abs(x - tileX) + Math.Abs(y - tileY);
                float unblocked = MathF.Exp(lnSweep * manhattan);
                _occlusion[row + x] = unblocked > 1e-06f ? MathF.Min(1f, _spread[row + x] / unblocked) : 0f;
            }
        }

        // the box is clipped to the map region because texels outside it are not stored.
        int mapX0 = Math.Max(x0, _mapX0);
        int mapX1 = Math.Min(x1, _mapX0 + _mapW - 1);
        int mapY0 = Math.Max(y0, _mapY0);
        int mapY1 = Math.Min(y1, _mapY0 + _mapH - 1);
        if (mapX0 > mapX1 || mapY0 > mapY1)
        {
            return;
        }

        // subX and subY count texels from the grid origin, and tileSpace is the texel centre in
        // grid tiles, e.g. subX 44 → 11.125. rowBase subtracts the map origin, so subX 44 with
        // _mapX0 = 11 lands in map column 0.
        int stride = _mapW * SubTiles;
        for (int subY = mapY0 * SubTiles; subY < (mapY1 + 1) * SubTiles; subY++)
        {
            float tileSpaceY = (subY + 0.5f) / SubTiles;
            float dy = tileSpaceY - centerY;
            int rowBase = (subY - _mapY0 * SubTiles) * stride - _mapX0 * SubTiles;
            for (int subX = mapX0 * SubTiles; subX < (mapX1 + 1) * SubTiles; subX++)
            {
                float tileSpaceX = (subX + 0.5f) / SubTiles;
                float occlusion = SampleOcclusion(tileSpaceX, tileSpaceY, x0, y0, x1, y1);
                if (occlusion <= 0f)
                {
                    continue;
                }

                // values at or below 0.002 are dropped to skip the far tail.
                float value = intensity * occlusion * ShapeFalloff(in light, lnAir, radius, tileSpaceX - centerX, dy);
                if (value <= 0.002f)
                {
                    continue;
                }

                int index = rowBase + subX;
                float red = light.Color01.X * value;
                float green = light.Color01.Y * value;
                float blue = light.Color01.Z * value;
                // per-channel maximum, not a sum: where lights overlap, the brightest per channel
                // wins in either map.
                if (toMultiply)
                {
                    if (red > _r[index])
                    {
                        _r[index] = red;
                    }

                    if (green > _g[index])
                    {
                        _g[index] = green;
                    }

                    if (blue > _b[index])
                    {
                        _b[index] = blue;
                    }
                }

                if (toAdditive)
                {
                    if (red > _ar[index])
                    {
                        _ar[index] = red;
                    }

                    if (green > _ag[index])
                    {
                        _ag[index] = green;
                    }

                    if (blue > _ab[index])
                    {
                        _ab[index] = blue;
                    }
                }
            }
        }
    }

    /// <summary>
    /// bilinear blend of the four nearest tile occlusions, with each tile's value placed at its
    /// centre and indices clamped to the light's box; e.g. tx 5.125 gives fx 4.625, so 0.375 of
    /// column 4 plus 0.625 of column 5.
    /// </summary>
    private float SampleOcclusion(float tx, float ty, int bx0, int by0, int bx1, int by1)
    {
        float fx = tx - 0.5f;
        float fy = ty - 0.5f;
        int baseX = (int)MathF.Floor(fx);
        int baseY = (int)MathF.Floor(fy);
        float weightX = fx - baseX;
        float weightY = fy - baseY;
        int left = Math.Clamp(baseX, bx0, bx1);
        int right = Math.Clamp(baseX + 1, bx0, bx1);
        int top = Math.Clamp(baseY, by0, by1);
        int bottom = Math.Clamp(baseY + 1, by0, by1);
        float upper = _occlusion[top * _gridW + left] * (1f - weightX) + _occlusion[top * _gridW + right] * weightX;
        float lower = _occlusion[bottom * _gridW + left] * (1f - weightX) + _occlusion[bottom * _gridW + right] * weightX;
        return upper * (1f - weightY) + lower * weightY;
    }

    /// <summary>
    /// Exp(lnAir·d) = airStep^d, so a Circle gives 1 at the centre and AirCutoff at the radius.
    /// Diamond and Square use Manhattan and Chebyshev distance instead, and Ring uses twice the
    /// distance from the band, reaching the cutoff half a radius to either side of it.
    /// </summary>
    private static float ShapeFalloff(in LightSource light, float lnAir, float radius, float dx, float dy)
    {
        switch (light.Shape)
        {
            case LightShape.Diamond:
                return MathF.Exp(lnAir * (MathF.Abs(dx) + MathF.Abs(dy)));
            case LightShape.Square:
                return MathF.Exp(lnAir * MathF.Max(MathF.Abs(dx), MathF.Abs(dy)));
            case LightShape.Ring:
                return MathF.Exp(lnAir * MathF.Abs(MathF.Sqrt(dx * dx + dy * dy) - RingBandFraction * radius) * 2f);
            // Atan2(dx, −dy) is 0 straight up (−y) and π/2 toward +x; IEEERemainder wraps the
            // difference to −π..π. Weight falls from 1 to 0 across the last soften radians inside
            // the arc edge, e.g. a 90° arc gives halfArc 0.785 and soften ≈ 0.275, so full until
            // about 0.51 rad. Within one tile of the centre, 1 − distance keeps the source lit on
            // every side.
            case LightShape.Cone:
                float distance = MathF.Sqrt(dx * dx + dy * dy);
                float offAxis = MathF.Abs((float)Math.IEEERemainder(MathF.Atan2(dx, -dy) - light.DirRadians, Math.Tau));
                float halfArc = light.ArcRadians / 2f;
                float soften = MathF.Max(MinConeSoftenRadians, halfArc * 0.35f);
                float weight = Math.Clamp((halfArc - offAxis) / soften, 0f, 1f);
                weight = MathF.Max(weight, Math.Clamp(1f - distance, 0f, 1f));
                if (weight <= 0f)
                {
                    return 0f;
                }

                return MathF.Exp(lnAir * distance) * weight;
            default:
                return MathF.Exp(lnAir * MathF.Sqrt(dx * dx + dy * dy));
        }
    }

    /// <summary>
    /// one relaxation step from neighbour from into into; the solid tile itself is dimmed, not only
    /// the tiles behind it.
    /// </summary>
    private void Spread(int into, int from, float dAir, float dSolid)
    {
        float step = _solid[into] ? dSolid : dAir;
        float value = _spread[from] * step;
        if (value > _spread[into])
        {
            _spread[into] = value;
        }
    }

    /// <summary>
    /// the caller's batch must already be begun; it is ended here and restarted with AlphaBlend,
    /// PointClamp and worldTransform rather than the caller's own settings. The multiply map is
    /// drawn first, so the glow adds onto the darkened scene.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Matrix worldTransform)
    {
        bool drawMultiply = _drawMultiply && _texture is not null;
        bool drawAdditive = _drawAdditive && _addTexture is not null;
        if (!drawMultiply && !drawAdditive)
        {
            return;
        }

        spriteBatch.End();
        if (drawMultiply)
        {
            DrawMap(spriteBatch, worldTransform, _texture!, Multiply);
        }

        if (drawAdditive)
        {
            DrawMap(spriteBatch, worldTransform, _addTexture!, Additive);
        }

        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null, worldTransform);
    }

    /// <summary>
    /// LinearClamp smooths between texels, and a scale of 4 stretches each texel over 4x4 pixels,
    /// so the texture covers exactly the map tiles from their world-pixel origin.
    /// </summary>
    private void DrawMap(SpriteBatch spriteBatch, Matrix worldTransform, Texture2D map, BlendState blend)
    {
        spriteBatch.Begin(SpriteSortMode.Deferred, blend, SamplerState.LinearClamp, null, null, null, worldTransform);
        spriteBatch.Draw(
            map,
            new Vector2((_gridX0 + _mapX0) * TileSize, (_gridY0 + _mapY0) * TileSize),
            null,
            Color.White,
            0f,
            Vector2.Zero,
            (float)TileSize / SubTiles,
            SpriteEffects.None,
            0f);
        spriteBatch.End();
    }

    /// <summary>
    /// rounds toward negative infinity, unlike integer division, so −5 px gives tile −1 rather than
    /// 0.
    /// </summary>
    private static int FloorDiv(int a, int b) => (int)MathF.Floor((float)a / b);

    /// <summary>
    /// nulling the textures makes Draw skip both maps.
    /// </summary>
    public void Dispose()
    {
        _texture?.Dispose();
        _texture = null;
        _addTexture?.Dispose();
        _addTexture = null;
    }

    /// <summary>
    /// one light's input for a frame: the centre in fractional world tiles, colour channels in
    /// 0..1, and angles in radians.
    /// </summary>
    public readonly record struct LightSource(
        Vector2 CenterWorldTiles,
        Vector3 Color01,
        float Intensity,
        float Radius,
        LightShape Shape,
        float DirRadians,
        float ArcRadians,
        int Mode);
}

/// <summary>
/// the editable light properties shared by light-emitting entities and lamps — scripts read and write every
/// field through <see cref="TryApply"/> and <see cref="Read"/>, and <see cref="ToSource"/> turns them into a
/// <see cref="LightingSystem.LightSource"/>
/// </summary>
public sealed class LightSettings
{
    /// <summary>
    /// defaults: white, intensity 1, radius 8 tiles, circle, direction 0 and a 90° arc, both in
    /// degrees, ambient mode.
    /// </summary>
    public Vector3 Color = Vector3.One;
    public float Intensity = 1f;
    public float Radius = 8f;
    public LightShape Shape;
    public float Dir;
    public float Arc = 90f;

    /// <summary>0 = ambient (multiply), 1 = additive</summary>
    public int Mode;

    /// <summary>applies a scripting setlight channel write ourselves; returns false when the property is not an editable channel (caller moves on) — every numeric clamp runs here, never per call site</summary>
    public bool TryApply(string prop, System.Text.Json.JsonElement value, string logTag)
    {
        // a known channel returns true once its JSON kind matches, even if a string is rejected
        // and logged; a wrong kind or unknown name returns false.
        switch (prop)
        {
            case "lightcolor":
                if (value.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    if (LightingSystem.TryParseRgb(value.GetString()!, out byte r, out byte g, out byte b))
                    {
                        Color = new Vector3(r, g, b) / 255f;
                    }
                    else
                    {
                        System.Console.WriteLine($"[{logTag}] lightcolor '{value.GetString()}' is not 'r,g,b'; ignored.");
                    }

                    return true;
                }

                break;
            case "lightintensity":
                if (value.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    Intensity = System.Math.Clamp((float)value.GetDouble(), 0f, LightingSystem.MaxIntensity);
                    return true;
                }

                break;
            case "lightradius":
                if (value.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    // a stored radius of 0 is raised to 1 when the light is propagated.
                    Radius = System.Math.Clamp((float)value.GetDouble(), 0f, LightingSystem.MaxRadius);
                    return true;
                }

                break;
            case "lightshape":
                if (value.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    if (LightingSystem.TryParseShape(value.GetString()!, out LightShape shape))
                    {
                        Shape = shape;
                    }
                    else
                    {
                        System.Console.WriteLine($"[{logTag}] lightshape '{value.GetString()}' is not circle/diamond/square/cone/ring; ignored.");
                    }

                    return true;
                }

                break;
            case "lightdir":
                if (value.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    // the direction is left unclamped because the cone wraps angle differences.
                    Dir = (float)value.GetDouble();
                    return true;
                }

                break;
            case "lightarc":
                if (value.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    Arc = System.Math.Clamp((float)value.GetDouble(), 1f, 360f);
                    return true;
                }

                break;
            case "lightmode":
                if (value.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    // rounded, then clamped, e.g. 0.6 → 1, 7 → 1, −2 → 0.
                    Mode = System.Math.Clamp((int)System.Math.Round(value.GetDouble()), LightingSystem.ModeAmbient, LightingSystem.ModeAdditive);
                    return true;
                }

                break;
        }

        return false;
    }

    /// <summary>reads a light channel back into its wire form (read the channel, not the file; null for a non-light prop — caller moves on)</summary>
    public object? Read(string prop) => prop switch
    {
        "lightcolor" => $"{(int)(Color.X * 255f)},{(int)(Color.Y * 255f)},{(int)(Color.Z * 255f)}",
        "lightintensity" => (double)Intensity,
        "lightradius" => (double)Radius,
        "lightshape" => Shape.ToString().ToLowerInvariant(),
        "lightdir" => (double)Dir,
        "lightarc" => (double)Arc,
        "lightmode" => (double)Mode,
        _ => null,
    };

    /// <summary>
    /// degree angles become radians; the other fields pass through, and PropagateLight clamps
    /// radius and intensity again.
    /// </summary>
    public LightingSystem.LightSource ToSource(Vector2 centerWorldTiles) => new(
        centerWorldTiles,
        Color,
        Intensity,
        Radius,
        Shape,
        DirRadians: MathHelper.ToRadians(Dir),
        ArcRadians: MathHelper.ToRadians(Arc),
        Mode: Mode);
}
