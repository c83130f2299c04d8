/*
 * Sizes and places world-space text for the current camera Zoom, so glyphs are baked at their
 * on-screen pixel size and land on whole screen pixels.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Rendering;

public static class WorldText
{
    public static float Zoom = 1f;

    public static (SpriteFont? Font, float Scale) Get(ScriptFontCache? cache, string family, bool bold, bool italic, float sizePx)
    {
        if (cache is null) return (null, 1f);

        int bakedPx = Math.Clamp((int)MathF.Round(sizePx * Zoom), 1, 256);
        // At size 16 and zoom 2, this bakes 32 pixels and draws at scale 0.5. Above 256 on-screen
        // pixels, the font stays at 256 and scale becomes sizePx/256.
        float counterScale = sizePx * Zoom > 256 ? sizePx / bakedPx : 1f / Zoom;
        return (cache.Get(family, bold, italic, bakedPx), counterScale);
    }

    public static Vector2 Snap(Vector2 worldPx)
    {
        return new Vector2(MathF.Round(worldPx.X * Zoom) / Zoom, MathF.Round(worldPx.Y * Zoom) / Zoom);
    }
}
