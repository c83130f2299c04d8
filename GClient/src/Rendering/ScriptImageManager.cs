/*
 * Holds images that scripts create and change, keyed by owner and id, and draws them as textures,
 * solid rectangles, filled polygons or text. Set applies a JSON object property by property. Image
 * names are resolved asynchronously through a shared texture cache, and a single resolve serves
 * every image waiting on the same asset. World images keep X and Y in tiles, multiplied by 16 to
 * get pixels, while screen images keep them in pixels. Three draw passes split images into world
 * below the player (layer 3 or less), world above (layer 4 or more) and screen. CollectLights
 * turns light-flagged world images into light sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TaldeZa;

namespace GClient.Rendering;

public sealed class ScriptImageManager
{
    const int TileSize = 16;
    const float BaseFontSizePx = 16f;


    /// <summary>
    /// The sorted key order, owner first and then id, is the draw order for images on the same
    /// layer, because OrderBy in the draw passes is a stable sort.
    /// </summary>
    private readonly SortedDictionary<(string owner, int id), ScriptImage> _images = new();

    private readonly Dictionary<string, Texture2D> _textures = new();
    /// <summary>
    /// Callbacks waiting on an asset whose resolve is still running. The entry is removed before
    /// those callbacks run.
    /// </summary>
    private readonly Dictionary<string, List<Action<Texture2D>>> _loading = new();
    /// <summary>
    /// Assets whose last resolve or load failed. GetImageSize returns zero for them without trying
    /// again.
    /// </summary>
    private readonly HashSet<string> _missing = new();

    /// <summary>
    /// Scratch lists reused by DrawPolygon on every call, so filling a polygon does not allocate
    /// new lists each frame.
    /// </summary>
    private readonly List<float> _polyPts = new();
    private readonly List<(int, int, int)> _polySpans = new();
    private Texture2D? _pixel;

    private readonly Action<string, Action<string>> _resolveAsset;
    private readonly BlockingResolver _resolveAssetBlocking;

    public FontRegistry? Fonts { get; set; }
    /// <summary>
    /// A shared static cache. While it is null, no text image is drawn.
    /// </summary>
    public static ScriptFontCache? FontCache;


    public ScriptImageManager(Action<string, Action<string>> resolveAsset, BlockingResolver resolveAssetBlocking)
    {
        _resolveAsset = resolveAsset;
        _resolveAssetBlocking = resolveAssetBlocking;
    }

    public void Set(string owner, int id, JsonElement props)
    {
        // An image is created the first time any property is set for its key, with the defaults of
        // ScriptImage.
        if (!_images.TryGetValue((owner, id), out ScriptImage? image))
        {
            image = new ScriptImage();
            _images[(owner, id)] = image;
        }

        foreach (var prop in props.EnumerateObject())
        {
            // Each property is applied on its own, so a bad value is logged and skipped while the
            // other properties in the same object still apply. Wrong JSON kinds, such as a string
            // for x, throw from GetDouble and end up here.
            try
            {
                Apply(owner, id, image, prop.Name, prop.Value);
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[img] set {owner}:{id}.{prop.Name} failed: {exception.Message}");
            }
        }
    }

    public void Destroy(string owner, int id)
    {
        _images.Remove((owner, id));
    }

    public void DestroyOwnedBy(string owner)
    {
        // Matching keys are collected first and removed afterwards, because removing from the
        // dictionary while enumerating its keys would throw.
        var drop = new List<(string owner, int id)>();

        foreach (var entry in _images.Keys)
        {
            if (entry.owner == owner)
            {
                drop.Add(entry);
            }
        }

        foreach (var entry in drop)
        {
            _images.Remove(entry);
        }
    }

    public void Clear()
    {
        _images.Clear();
    }



    internal bool TryGetImagePosition(string owner, int id, out Vector2 posPx)
    {
        if (_images.TryGetValue((owner, id), out ScriptImage? image))
        {
            // World coordinates are tiles, for example X 2.5 gives 40 pixels.
            posPx = image.Screen ? new Vector2(image.X, image.Y) : new Vector2(image.X * BaseFontSizePx, image.Y * BaseFontSizePx);
            return true;
        }

        posPx = default;
        return false;
    }


    public void CollectLights(List<LightingSystem.LightSource> into)
    {
        foreach (ScriptImage image in _images.Values)
        {
            // Only visible world images flagged as lights with positive intensity become light
            // sources.
            if (!image.IsLight || image.Screen || !image.Visible || image.Light.Intensity <= 0f) continue;

            Vector2 centerTiles = new(image.X, image.Y);

            if (TryGetDrawnSizePx(image, out Vector2 sizePx))
            {
                // The light sits at the image's center when its drawn size is known. For example,
                // a loaded 32 by 16 texture at zoom 1 moves the center by 1 tile in X and 0.5
                // tiles in Y. Otherwise the top-left corner is used.
                centerTiles += sizePx / TileSize * 0.5f;
            }

            into.Add(image.Light.ToSource(centerTiles));
        }
    }

    /// <summary>
    /// Works out the pixel size DrawImage gives a texture or plain rectangle, with Width or Height
    /// replacing the source size and Zoom applied. Text, polygons, unloaded textures and rectangles
    /// with neither dimension set report no size.
    /// </summary>
    static bool TryGetDrawnSizePx(ScriptImage image, out Vector2 sizePx)
    {
        sizePx = default;
        if (image.Text.Length > 0 || image.Polygon is not null) return false;

        if (image.Texture is not null)
        {
            Rectangle rect = image.Source ?? image.Texture.Bounds;
            sizePx = new Vector2(image.Width >= 0 ? image.Width : rect.Width, image.Height >= 0 ? image.Height : rect.Height) * image.Zoom;
            return true;
        }

        if (image.ImageName.Length == 0 && (image.Width >= 0 || image.Height >= 0))
        {
            sizePx = new Vector2(image.Width >= 0 ? image.Width : BaseFontSizePx, image.Height >= 0 ? image.Height : BaseFontSizePx) * image.Zoom;
            return true;
        }

        return false;
    }



    void Apply(string owner, int id, ScriptImage image, string prop, JsonElement value)
    {
        switch (prop)
        {
            case "x":
                image.X = (float)value.GetDouble();
                break;

            case "y":
                image.Y = (float)value.GetDouble();
                break;

            case "zoom":
                // Zoom, alpha, the color channels and font size are clamped rather than rejected.
                // For example, alpha 1.5 becomes 1.
                image.Zoom = Math.Clamp((float)value.GetDouble(), 0f, 64f);
                break;

            case "alpha":
                image.Alpha = Math.Clamp((float)value.GetDouble(), 0f, 1f);
                break;

            case "red":
                image.Red = Math.Clamp((float)value.GetDouble(), 0f, 1f);
                break;

            case "green":
                image.Green = Math.Clamp((float)value.GetDouble(), 0f, 1f);
                break;

            case "blue":
                image.Blue = Math.Clamp((float)value.GetDouble(), 0f, 1f);
                break;

            case "visible":
                image.Visible = value.GetBoolean();
                break;

            case "width":
                image.Width = (float)value.GetDouble();
                break;

            case "height":
                image.Height = (float)value.GetDouble();
                break;

            case "layer":
                // The layer is truncated toward zero and negative values become 0, so 3.9 is layer
                // 3 and draws under the player.
                image.Layer = Math.Max(0, (int)value.GetDouble());
                break;

            case "screen":
                image.Screen = value.GetBoolean();
                break;

            case "text":
                image.Text = value.GetString() ?? "";
                break;

            case "font":
                // Font names are lowered here so Fonts.Resolve is called with the lowered form.
                image.Font = (value.GetString() ?? "").ToLowerInvariant();
                break;

            case "fontsize":
                image.FontSize = Math.Clamp((float)value.GetDouble(), 1f, 256f);
                break;

            case "textshadow":
                image.TextShadow = value.GetBoolean();
                break;

            case "shadowoffset":
                image.ShadowOffset = ParseOffset(value.GetString() ?? "");
                break;

            case "shadowcolor":
                image.ShadowColor = ParseTint(value.GetString() ?? "");
                break;

            case "style":
                (image.Bold, image.Italic, image.Centered) = ParseStyle(value.GetString() ?? "");
                break;

            case "image":
                SetImage(owner, id, image, value.GetString() ?? "");
                break;

            case "imagerect":
                image.Source = ParseRect(value.GetString() ?? "");
                break;

            case "polygon":
                image.Polygon = ParsePolygon(value);
                break;

            case "drawaslight":
                // Only true sets IsLight. Any other value, including false, goes to
                // Light.TryApply, so this method never clears IsLight.
                if (value.ValueKind == JsonValueKind.True) image.IsLight = true;
                else image.Light.TryApply(prop, value, "img");
                break;

            case "tint":
                // An r,g,b string with bytes 0 to 255 sets the same three channels as red, green
                // and blue. For example, "255,128,0" gives 1, about 0.502 and 0.
                Color rgb = ParseTint(value.GetString() ?? "");
                image.Red = rgb.R / 255f;
                image.Green = rgb.G / 255f;
                image.Blue = rgb.B / 255f;
                break;

            default:
                // Any name not listed above goes to the light settings.
                image.Light.TryApply(prop, value, "img");
                break;
        }
    }



    void SetImage(string owner, int id, ScriptImage image, string assetName)
    {
        image.ImageName = assetName;
        // The old texture is dropped at once, so the image draws nothing until the new asset
        // arrives. An empty name leaves the image as a plain rectangle.
        image.Texture = null;

        if (assetName.Length == 0) return;

        RequestTexture(assetName, texture =>
        {
            // The load can finish after the image was destroyed or given another name. The texture
            // is stored only if the same key still asks for this asset, and a failed load leaves
            // Texture null.
            if (texture is not null && _images.TryGetValue((owner, id), out ScriptImage? current) && current.ImageName == assetName)
            {
                current.Texture = texture;
            }
        });
    }

    void RequestTexture(string assetName, Action<Texture2D?> onLoaded)
    {
        if (_textures.TryGetValue(assetName, out Texture2D? texture))
        {
            // A cached texture calls back at once, on the caller's stack, before RequestTexture
            // returns.
            onLoaded(texture);
            return;
        }

        if (_loading.TryGetValue(assetName, out List<Action<Texture2D>>? waiters))
        {
            // A resolve for this asset is already running, so the callback joins its waiters
            // instead of starting another one.
            waiters.Add(onLoaded);
            return;
        }

        _loading[assetName] = waiters = new List<Action<Texture2D>> { onLoaded };
        // The waiters list is captured by the callback. Requests that arrive before the resolve
        // finishes are added to this same list, and every waiter gets the result, null on failure.
        _resolveAsset(assetName, path =>
        {
            _loading.Remove(assetName);
            Texture2D? loaded = OnResolved(assetName, path);

            foreach (Action<Texture2D> waiter in waiters)
            {
                waiter(loaded);
            }
        });
    }

    Texture2D? OnResolved(string assetName, string? path)
    {
        Texture2D? texture = null;
        // A blocking GetImageSize call may already have cached this asset, and that texture is
        // reused instead of loaded again. A null path counts as a failure.
        if (path is not null && !_textures.TryGetValue(assetName, out texture))
        {
            try
            {
                texture = Texture2D.FromFile(Game1.Instance.GraphicsDevice, path);
                _textures[assetName] = texture;
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[img] '{assetName}' failed to load: {exception.Message}");
            }
        }

        if (texture is null)
        {
            _missing.Add(assetName);
        }
        else
        {
            // A later successful resolve clears an earlier failure mark.
            _missing.Remove(assetName);
        }

        return texture;
    }

    /// <summary>
    /// Loads the asset synchronously when it is not cached, so a script can learn its size at once.
    /// It returns zero for an empty name, a known failure, an unresolved asset or a failed load. A
    /// false return from the blocking resolver does not mark the asset as missing.
    /// </summary>
    public Point GetImageSize(string assetName)
    {
        if (assetName.Length == 0 || _missing.Contains(assetName)) return Point.Zero;

        if (!_textures.TryGetValue(assetName, out Texture2D? texture))
        {
            if (!_resolveAssetBlocking(assetName, out string? path)) return Point.Zero;

            texture = OnResolved(assetName, path);
        }

        return texture is not null ? new Point(texture.Width, texture.Height) : Point.Zero;
    }

    static Rectangle? ParseRect(string rect)
    {
        // An empty string clears the source rectangle, so the whole texture is used again.
        if (rect.Length == 0) return null;

        string[] parts = rect.Split(',');
        if (parts.Length != 4 || !float.TryParse(parts[0], out float left) || !float.TryParse(parts[1], out float top) || !float.TryParse(parts[2], out float width) || !float.TryParse(parts[3], out float height))
        {
            throw new FormatException($"imagerect must be 'left,top,width,height', got '{rect}'");
        }

        // Values are parsed as floats and truncated, so "0,0,16.9,16" gives a 16 by 16 rectangle.
        return new Rectangle((int)left, (int)top, (int)width, (int)height);
    }

    static Vector2[]? ParsePolygon(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) throw new FormatException("polygon must be an array of numbers (x,y pairs)");

        int count = value.GetArrayLength();
        // An empty array clears the polygon. A non-empty one needs an even count of at least 6, so
        // [0,0,1,0,0,1] gives three points.
        if (count == 0) return null;
        if (count < 6 || count % 2 != 0)
        {
            throw new FormatException($"polygon needs at least 3 x,y pairs (an even count of numbers), got {count}");
        }

        Vector2[] points = new Vector2[count / 2];
        int indexInCoordinates = 0;
        float pendingX = 0f;

        foreach (JsonElement element in value.EnumerateArray())
        {
            // The kind check runs first, so GetDouble is never called on a non-number. Values that
            // overflow float to infinity are rejected as well.
            if (element.ValueKind != JsonValueKind.Number || !float.IsFinite((float)element.GetDouble()))
            {
                throw new FormatException($"polygon[{indexInCoordinates}] must be a finite number");
            }

            float coordinate = (float)element.GetDouble();
            // Even indexes hold X and odd indexes hold Y. The point is stored when its Y arrives,
            // at index/2.
            if (indexInCoordinates % 2 == 0)
            {
                pendingX = coordinate;
            }
            else
            {
                points[indexInCoordinates / 2] = new Vector2(pendingX, coordinate);
            }

            indexInCoordinates++;
        }

        return points;
    }

    static Color ParseTint(string tint)
    {
        string[] parts = tint.Split(',');
        // byte.TryParse limits each part to 0 to 255, so "256,0,0" throws.
        if (parts.Length != 3 || !byte.TryParse(parts[0], out byte red) || !byte.TryParse(parts[1], out byte green) || !byte.TryParse(parts[2], out byte blue))
        {
            throw new FormatException($"tint must be 'r,g,b' (0-255), got '{tint}'");
        }

        return new Color(red, green, blue);
    }

    static Vector2 ParseOffset(string offset)
    {
        string[] parts = offset.Split(',');
        if (parts.Length != 2 || !float.TryParse(parts[0], out float x) || !float.TryParse(parts[1], out float y))
        {
            throw new FormatException($"shadowoffset must be 'x,y' px, got '{offset}'");
        }

        return new Vector2(x, y);
    }

    static (bool Bold, bool Italic, bool Centered) ParseStyle(string style)
    {
        bool bold = false, italic = false, centred = false;
        // Letters are case-insensitive and may repeat. Any other character, spaces included,
        // throws, and an empty string turns all three flags off.
        foreach (char c in style)
        {
            switch (char.ToLowerInvariant(c))
            {
                case 'b': bold = true; break;
                case 'i': italic = true; break;
                case 'c': centred = true; break;
                default:
                    throw new FormatException($"style knows 'b', 'i', 'c', got '{c}' in '{style}'");
            }
        }

        return (bold, italic, centred);
    }

    /// <summary>
    /// Returns false when the asset cannot be resolved, and path can still be null on true.
    /// </summary>
    public delegate bool BlockingResolver(string assetName, out string? path);

    public void DrawUnderPlayer(SpriteBatch spriteBatch, Rectangle clipPx)
    {
        // A new image defaults to layer 4, so it draws over the player until a script lowers it.
        foreach (ScriptImage image in _images.Values.Where(i => !i.Screen && i.Layer <= 3).OrderBy(i => i.Layer))
        {
            DrawImage(spriteBatch, image, clipPx);
        }
    }

    public void DrawOverPlayer(SpriteBatch spriteBatch, Rectangle clipPx)
    {
        foreach (ScriptImage image in _images.Values.Where(i => !i.Screen && i.Layer >= 4).OrderBy(i => i.Layer))
        {
            DrawImage(spriteBatch, image, clipPx);
        }
    }

    public void DrawScreen(SpriteBatch spriteBatch, Rectangle clipPx)
    {
        // Screen images ignore the under and over split and are ordered only by layer.
        foreach (ScriptImage image in _images.Values.Where(i => i.Screen).OrderBy(i => i.Layer))
        {
            DrawImage(spriteBatch, image, clipPx);
        }
    }




    private void DrawImage(SpriteBatch spriteBatch, ScriptImage image, Rectangle clipPx)
    {
        // Order of checks: text wins over a polygon, a polygon over a texture, and a texture over
        // a plain rectangle.
        if (!image.Visible || image.Alpha <= 0f) return;

        float x = image.Screen ? image.X : image.X * BaseFontSizePx;
        float y = image.Screen ? image.Y : image.Y * BaseFontSizePx;
        // Multiplying a Color by a float scales all four channels, so alpha fades the color
        // channels as well as transparency.
        Color tint = new Color(image.Red, image.Green, image.Blue) * image.Alpha;

        if (image.Text.Length > 0)
        {
            // Zoom scales the font size, so zoom 2 with font size 16 gives 32 pixels.
            float sizePx = image.Zoom * image.FontSize;
            string family = Fonts?.Resolve(image.Font) ?? "";

            SpriteFont? font;
            float scale = 1f;

            if (image.Screen)
            {
                // Screen text is baked at the rounded pixel size and drawn at scale 1. World text
                // gets a baked size and counter-scale from WorldText, which depend on the camera
                // zoom.
                font = FontCache?.Get(family, image.Bold, image.Italic, (int)MathF.Round(sizePx));
            }
            else
            {
                (font, scale) = WorldText.Get(FontCache, family, image.Bold, image.Italic, sizePx);
            }
            if (font is null) return;

            // Centering shifts the start left by half the drawn width, which is the measured width
            // times the scale.
            if (image.Centered) x -= font.MeasureString(image.Text).X * scale / 2f;

            Vector2 position = image.Screen ? new Vector2(MathF.Round(x), MathF.Round(y)) : WorldText.Snap(new Vector2(x, y));

            if (image.TextShadow)
            {
                // The shadow offset is given for 16-pixel text and grows with size. For example,
                // offset (1,1) at 32 pixels becomes (2,2), rounded to whole pixels.
                Vector2 offsetPx = image.ShadowOffset * (sizePx / BaseFontSizePx);
                Vector2 shadowPos = position + new Vector2(MathF.Round(offsetPx.X), MathF.Round(offsetPx.Y));
                spriteBatch.DrawString(font, image.Text, shadowPos, image.ShadowColor * image.Alpha, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
            }

            spriteBatch.DrawString(font, image.Text, position, tint, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
            return;
        }


        if (image.Polygon is not null)
        {
            _pixel ??= CreatePixel(spriteBatch.GraphicsDevice);
            DrawPolygon(spriteBatch, image, x, y, tint, clipPx);
            return;
        }

        if (image.Texture is null)
        {
            // With no texture, an image that names an asset (still loading or failed) or that is a
            // light draws nothing. Only images with no name become solid rectangles.
            if (image.ImageName.Length > 0 || image.IsLight) return;

            _pixel ??= CreatePixel(spriteBatch.GraphicsDevice);

            // Width and Height are pixels even for world images, whose X and Y are tiles, and an
            // unset side falls back to 16.
            float width = image.Width >= 0 ? image.Width : BaseFontSizePx;
            float height = image.Height >= 0 ? image.Height : BaseFontSizePx;

            spriteBatch.Draw(_pixel, new Rectangle((int)x, (int)y, (int)(width * image.Zoom), (int)(height * image.Zoom)), tint);
            return;
        }

        Rectangle rect = image.Source ?? image.Texture.Bounds;
        // Setting either dimension stretches the texture, and the unset one keeps the source size.
        // For example, a 32 by 16 source with Width 64 at zoom 1 draws 64 by 16.
        if (image.Width >= 0 || image.Height >= 0)
        {
            float width = (image.Width >= 0 ? image.Width : rect.Width) * image.Zoom;
            float height = (image.Height >= 0 ? image.Height : rect.Height) * image.Zoom;
            spriteBatch.Draw(image.Texture, new Rectangle((int)x, (int)y, (int)width, (int)height), rect, tint);
            return;
        }

        spriteBatch.Draw(image.Texture, new Vector2(x, y), rect, tint, 0f, Vector2.Zero, image.Zoom, SpriteEffects.None, 0f);
    }



    private void DrawPolygon(SpriteBatch spriteBatch, ScriptImage image, float anchorX, float anchorY, Color color, Rectangle clip)
    {
        float worldUnit = image.Screen ? 1f : BaseFontSizePx;
        // Polygon points are relative to the image position and measured in tiles for world
        // images. For example, point (1,0.5) at zoom 1 with anchor (32,48) lands at (48,56).
        float unit = image.Zoom * worldUnit;


        _polyPts.Clear();
        foreach (Vector2 point in image.Polygon!)
        {
            _polyPts.Add(anchorX + point.X * unit);
            _polyPts.Add(anchorY + point.Y * unit);
        }

        _polySpans.Clear();
        ScanlineFill.Polygon(_polyPts, null, new ScanlineFill.Clip(clip.Left, clip.Top, clip.Right, clip.Bottom), _polySpans);

        // Each span is one pixel row from left to right inclusive, drawn as a one-pixel-high strip
        // of the white pixel. DrawImage creates the pixel before calling this method.
        foreach ((int y, int left, int right) in _polySpans)
        {
            spriteBatch.Draw(_pixel!, new Rectangle(left, y, right - left + 1, 1), color);
        }
    }

    static Texture2D CreatePixel(GraphicsDevice device)
    {
        Texture2D pixel = new(device, 1, 1);
        // A single white pixel, so the draw color alone decides what appears on screen.
        pixel.SetData(new[] { Color.White });
        return pixel;
    }

    sealed class ScriptImage
    {
        public Texture2D? Texture;
        public Rectangle? Source;
        public string ImageName = "";
        public float X, Y;
        public float Zoom = 1f;
        public float Red = 1f, Green = 1f, Blue = 1f, Alpha = 1f;
        public bool Visible = true;
        public int Layer = 4;

        public string Text = "";
        public string Font = "";
        public float FontSize = 16f;
        public bool Bold, Italic, Centered, TextShadow;
        public Vector2 ShadowOffset = Vector2.One;
        public Color ShadowColor = Color.Black;

        public Vector2[]? Polygon;

        /// <summary>
        /// A negative Width or Height means unset, and -1 is the default.
        /// </summary>
        public float Width = -1f;
        public float Height = -1f;
        public bool Screen;

        public bool IsLight;
        public readonly LightSettings Light = new();
    }
}
