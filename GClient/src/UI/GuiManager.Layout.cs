using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Gum.DataTypes;
using Gum.Forms.Controls;
using Gum.GueDeriving;
using Gum.Managers;
using Gum.Wireframe;
using GClient.Scripting;
using TaldeZa;
using RalmeRen.Networking;
using RalmeRen.Players;
using GClient.Animations;
using RalmeRen.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GumVisual = Gum.Wireframe.GraphicalUiElement;
using GumForms = Gum.Forms.Forms;
using GumRectangle = Gum.GueDeriving.RectangleRuntime;
using GumSprite = Gum.GueDeriving.SpriteRuntime;
using GumContainer = Gum.GueDeriving.ContainerRuntime;
using GumList = Gum.GueDeriving.ListBoxRuntime;
using GumText = Gum.GueDeriving.TextRuntime;

namespace GClient.UI;

/// <summary>
/// Owns every scripted Gum control: styles, lays out and scales them, switches their
/// interactivity, and draws their actors and canvases.
/// </summary>
public sealed partial class GuiManager
{
    /// <summary>
    /// Reads an object of token kind -> "r,g,b" or "r,g,b,a" colours; entries that don't parse are
    /// logged and skipped.
    /// </summary>
    private static Dictionary<CodeTokenKind, System.Drawing.Color> ParseSyntaxColors(JsonElement value)
    {
        Dictionary<CodeTokenKind, System.Drawing.Color> colors = [];
        // A non-object value yields an empty map.
        if (value.ValueKind != JsonValueKind.Object) return colors;
        foreach (JsonProperty property in value.EnumerateObject())
        {
            // Kind names are matched case-insensitively, and values must be JSON strings.
            if (!Enum.TryParse(property.Name, ignoreCase: true, out CodeTokenKind kind)
                || property.Value.ValueKind != JsonValueKind.String
                || !TryParseColor(property.Value.GetString(), out byte r, out byte g, out byte b, out byte a))
            {
                Console.WriteLine($"[gui] syntaxcolors: ignoring '{property.Name}': {property.Value}");
                continue;
            }
            // FromArgb takes alpha first.
            colors[kind] = System.Drawing.Color.FromArgb(a, r, g, b);
        }
        return colors;
    }

    /// <summary>
    /// Restores one line's value to its theme default - the property isn't written at all (text
    /// labels keep the api's direct set).
    /// </summary>
    private void ResetStyle(Entry entry, string prop)
    {
        switch (prop)
        {
            case "font":
                entry.FontFamily = null;
                ApplyFont(entry);
                break;
            // base size goes away with the written line; reapply re-reads both
            case "fontsize":
                entry.BaseFontSize = null;
                ApplyGeometry(entry);
                break;
            case "style":
                foreach ((GumText text, _, bool bold, bool italic, _, _, _, _) in entry.TextDefaults)
                {
                    text.IsBold = bold;
                    text.IsItalic = italic;
                }

                entry.TabStyle = null;
                // The centred flag goes with the style, so labels fall back to left alignment.
                if (entry.Kind == "label" && entry.Control.Visual is GumText label) label.HorizontalAlignment = RenderingLibrary.Graphics.HorizontalAlignment.Left;
                break;
            // This case must stay ahead of the general "color" case below, since a switch takes
            // the first matching case.
            case "color" when entry.Kind == "label":
                foreach ((GumText text, _, _, _, int r, int g, int b, int a) in entry.TextDefaults)
                {
                    text.Red = r; text.Green = g; text.Blue = b; text.Alpha = a;
                }

                // The label's base alpha is re-read from the restored default before opacity is
                // applied. Opacity then scales the theme alpha rather than the previous colour's.
                if (entry.Control.Visual is GumText alphaLabel) entry.LabelAlpha = alphaLabel.Alpha;
                ApplyOpacity(entry);
                break;
            case "color" or "skin" or "skinrect" or "skinrecthover" or "skinrectpressed" or "skinrectdisabled":
                Apply(entry, prop, EmptyString);
                break;
            case "skinborder" when entry.Skin != null:
                entry.SkinBorder = null;
                ApplySkinLayout(entry);
                break;
            // back to the opaque black default - an empty/transparent border
            // looks broken rather than "theme default".
            case "bordercolor" when entry.Background is { } outline:
                outline.StrokeRed = outline.StrokeGreen = outline.StrokeBlue = 0;
                outline.StrokeAlpha = 255;
                break;
            case "bordersize" when entry.Background is { } outline:
                entry.BaseBorderSize = null;
                outline.StrokeWidth = 0;
                break;
            case "borderradius" when entry.Background is { } outline:
                entry.BaseBorderRadius = null;
                outline.CornerRadius = 0;
                break;
            case "tint" when entry.Sprite != null:
                entry.Sprite.Red = entry.Sprite.Green = entry.Sprite.Blue = 255;
                break;
            // Sprites reset their own alpha; other controls reset opacity in the next case.
            case "alpha" when entry.Sprite != null:
                entry.Sprite.Alpha = 255;
                break;
            case "alpha":
                entry.Opacity = 1f;
                ApplyOpacity(entry);
                break;
        }
    }

    /// <summary>
    /// Owner's opacity goes onto the drawable: colour alpha on text, the surface's alpha
    /// otherwise (its own composites, spritesheets).
    /// </summary>
    private static void ApplyOpacity(Entry entry)
    {
        if (entry.Control.Visual is GumText text)
        {
            // Opacity scales the label's own alpha instead of replacing it. For example,
            // LabelAlpha 200 at opacity 0.5 gives 100.
            text.Alpha = (int)Math.Round(entry.LabelAlpha * entry.Opacity); return;
        }

        if (entry.Control.Visual.RenderableComponent is not RenderingLibrary.Graphics.InvisibleRenderable renderable) return;
        // Opaque value-add panels stay on the fast default target. Compositing one panel is
        // effectively a full-window target, which the Windows iGPU pays for on every frame.
        bool fade = entry.Opacity < 1f;
        // A render target is used only while fading. For example, opacity 0.25 gives alpha 64, and
        // 1 switches the target off again.
        renderable.IsRenderTarget = fade;
        renderable.Alpha = fade ? (int)Math.Round(entry.Opacity * 255f) : 255;
    }

    /// <summary>
    /// Per-axis ratio for absolute values - the element's own ratio unless an ancestor
    /// stretch container rescales its subtree.
    /// </summary>
    private static (float, float) UnitsOf(Entry entry) => (entry.Scale * entry.Sx, entry.Scale * entry.Sy);

    /// <summary>Uniform ratio for font size and pixel widths - the smaller axis.</summary>
    private static float UniformOf(Entry entry) => Math.Min(entry.Sx, entry.Sy);

    /// <summary>
    /// Design-space size, virtual before screen scaling - the backdrop's size is a base, not a
    /// window fact.
    /// </summary>
    private static float DesignWidth(Entry entry) =>
        entry.BaseWidth ?? entry.Control.Visual.GetAbsoluteWidth() / entry.Sx;

    /// <summary>
    /// Without a base height, the current pixel height is divided back by Sy. For example, 300 px
    /// at Sy 1.5 gives 200.
    /// </summary>
    private static float DesignHeight(Entry entry) => entry.BaseHeight ?? entry.Control.Visual.GetAbsoluteHeight() / entry.Sy;

    /// <summary>
    /// Reapplies every named attribute from its base(s) to the control - origin, size and font.
    /// With stretch, everything uses child-space factors times the ratio; otherwise the parent's
    /// uniform factor times the control's own ratio (1 outside containers).
    /// </summary>
    private void ApplyGeometry(Entry entry)
    {
        // Size uses Scale times the axis ratio, while position uses the axis ratio alone. For
        // example, Scale 2, Sx 1.5 and BaseWidth 100 give a width of 300, while BaseX 10 gives X
        // 15.
        var (afx, afy) = UnitsOf(entry);
        if (entry.BaseX != null)
        {
            entry.Control.X = entry.BaseX.GetValueOrDefault() * entry.Sx;
        }

        if (entry.BaseY != null)
        {
            entry.Control.Y = entry.BaseY.GetValueOrDefault() * entry.Sy;
        }

        if (entry.BaseWidth != null)
        {
            entry.Control.Width = entry.BaseWidth.GetValueOrDefault() * afx;
            entry.Control.WidthUnits = DimensionUnitType.Absolute;
        }

        if (entry.BaseHeight != null)
        {
            entry.Control.Height = entry.BaseHeight.GetValueOrDefault() * afy;
            entry.Control.HeightUnits = DimensionUnitType.Absolute;
        }

        // Fonts and strokes take the smaller axis. For example, Sx 2 and Sy 1 keep fonts at their
        // base size.
        float u = UniformOf(entry);
        foreach ((GumText label, int size, _, _, _, _, _, _) in entry.TextDefaults)
        {
            // For example, size 12 at u 1.5 gives 18. A tiny ratio that would round to 0 is held
            // at 1, and the size never exceeds 256.
            int next = Math.Clamp((int)MathF.Round((entry.BaseFontSize ?? size) * u), 1, 256);
            if (label.FontSize != next)
            {
                label.FontSize = next;
            }
        }

        if (entry.Background is { } outline)
        {
            if (entry.BaseBorderSize != null)
            {
                outline.StrokeWidth = entry.BaseBorderSize.GetValueOrDefault() * u;
            }

            if (entry.BaseBorderRadius != null)
            {
                outline.CornerRadius = entry.BaseBorderRadius.GetValueOrDefault() * u;
            }
        }

        ApplySkinScale(entry);
        if (entry.Kind == "stretch")
        {
            LayoutStretch(entry);
        }
    }

    /// <summary>Nearest ancestor stretch container decides; no container means uniform.</summary>
    private bool ScalesSkins(Entry entry)
    {
        string? walk = entry.Parent;
        // The walk stops at the first parent name that isn't registered. A missing link counts as
        // no container.
        while (walk != null && _controls.TryGetValue(walk, out Entry? up))
        {
            if (up.Kind == "stretch" && up.ScaleSkins != null)
            {
                return up.ScaleSkins.GetValueOrDefault();
            }

            walk = up.Parent;
        }

        return false;
    }

    /// <summary>
    /// A 9-slice only resizes when its content is resized with it - by default its corners keep
    /// the source pixel size, so fills just tiled more copies in a bigger designer window.
    /// </summary>
    private void ApplySkinScale(Entry entry)
    {
        if (entry.Skin is not { } skin) return;
        // Skins not under a stretch that asks for scaling keep a border scale of 1.
        float next = ScalesSkins(entry) ? UniformOf(entry) : 1f;
        if (skin.BorderScale != next)
        {
            skin.BorderScale = next;
        }
    }

    /// <summary>Reapplies a skin's scale to every element under it (the resize hook only reaches children).</summary>
    private void ApplySkinScaleTree(Entry entry)
    {
        ApplySkinScale(entry);
        foreach (Entry child in _controls.Values.Where(c => c.Parent == entry.Name).ToList()) ApplySkinScaleTree(child);
    }

    /// <summary>
    /// A control's own reach, else the nearest ancestor overlay's; none (or overlay without the
    /// property) means interactive.
    /// </summary>
    private bool EffectivelyInteractive(Entry entry)
    {
        // The climb ends at the root, or at a parent name missing from the controls.
        for (Entry? up = entry; up != null; up = up.Parent != null && _controls.TryGetValue(up.Parent, out Entry? parent) ? parent : null)
        {
            if (up.Interactive != null)
            {
                return up.Interactive.GetValueOrDefault();
            }
        }

        return true;
    }

    /// <summary>
    /// Kills pointer and keyboard reach for a control with <see cref="Entry.Interactive" /> off
    /// (Gum hit-tests everything unless HasEvents is cleared). Blocking overlays should also
    /// Stretch to cover the design. On again restores exactly what was cleared, tree included -
    /// overlays like the credits commonly reset the flag mid-use.
    /// </summary>
    private void ApplyInteractivity(Entry entry)
    {
        if (EffectivelyInteractive(entry))
        {
            if (entry.DisabledHits != null)
            {
                foreach ((InteractiveGue visual, bool had) in entry.DisabledHits)
                {
                    visual.HasEvents = had;
                }
            }

            entry.DisabledHits = null;
            return;
        }

        // This set only feeds the diagnostic below. It holds the visuals of every control that is
        // still interactive.
        HashSet<GumVisual>? scriptVisuals = new(_controls.Values.Where(c => EffectivelyInteractive(c)).Select(c => c.Control.Visual));
        // The same map is kept across repeated calls, so a second pass doesn't lose what the first
        // one cleared.
        Dictionary<InteractiveGue, bool> disabled = entry.DisabledHits ?? (entry.DisabledHits = new Dictionary<InteractiveGue, bool>());
        void Walk(GumVisual visual)
        {
            if (visual is InteractiveGue elementInteractive)
            {
                if (elementInteractive is { XamlName: not null } named && !scriptVisuals.Contains(visual))
                {
                    // Diagnosing hit-dead blocks: names bare elements the script never created (window
                    // crosses etc.) so overlays hiding behind an active one show up in the output.
                    Console.WriteLine($"[ui] dead: {named.XamlName}");
                }

                // Only elements whose events are currently on are recorded and cleared. Anything
                // already off stays off when the control is switched back on.
                if (elementInteractive.HasEvents)
                {
                    disabled[elementInteractive] = true;
                    elementInteractive.HasEvents = false;
                }
            }

            if (visual.IsContainer)
            {
                // The child list is copied before it is walked.
                foreach (GumVisual child in visual.GetInternalList().ToList())
                {
                    Walk(child);
                }
            }
        }

        Walk(entry.Control.Visual);
        // Focus is dropped too; otherwise keyboard input would keep reaching a control whose hits
        // are off.
        if (entry.Control.IsFocused)
        {
            entry.Control.IsFocused = false;
        }

        // A closed dropdown reopens by clicking the header, which is gone - leaving one open freezes it.
        if (entry.Control is ComboBox { IsDropDownOpen: true } combo)
        {
            combo.IsDropDownOpen = false;
        }
    }

    /// <summary>Reapplies interactability over a whole subtree, for container cascades.</summary>
    private void ApplyInteractivityTree(Entry entry)
    {
        ApplyInteractivity(entry);
        foreach (Entry child in _controls.Values.Where(c => c.Parent == entry.Name).ToList()) ApplyInteractivityTree(child);
    }

    /// <summary>
    /// Fits the container's design box: explicit `virtual` extents, else the stretch control's
    /// own declared size. Width factors apply on X and heights on Y (content 800x600 into 800x1600
    /// = 1 x 2); fill keeps aspect and overflows one axis, fit letterboxes; distorted honours the
    /// per-axis ratios.
    /// </summary>
    private void LayoutStretch(Entry s)
    {
        if (s.Content is not { } box) return;
        // A declared width is scaled by the element's ratio; otherwise the on-screen width is used
        // as it is.
        float resX = s.BaseWidth is { } wp ? wp * s.Sx : s.Control.Visual.GetAbsoluteWidth();
        float resY = s.BaseHeight is { } hp ? hp * s.Sy : s.Control.Visual.GetAbsoluteHeight();
        float designW = s.VirtualW ?? DesignWidth(s);
        float designH = s.VirtualH ?? DesignHeight(s);
        // A zero or negative design extent falls back to the element's own ratio rather than
        // dividing by it.
        float fx = designW > 0 ? resX / designW : s.Sx;
        float fy = designH > 0 ? resY / designH : s.Sy;
        if (s.StretchMode == "fit")
        {
            // For example, a design of 800x600 into 1600x900 gives fx 2 and fy 1.5. Fit takes 1.5,
            // so the box is 1200x900 at X 200, Y 0.
            fx = fy = Math.Min(fx, fy);
        }
        else if (s.StretchMode == "fill")
        {
            // Fill takes 2 in the same case, so the box is 1600x1200 at Y -150. The overflow is
            // split evenly on both sides.
            fx = fy = Math.Max(fx, fy);
        }

        box.Width = designW * fx; box.Height = designH * fy;
        box.X = (resX - designW * fx) / 2f; box.Y = (resY - designH * fy) / 2f;
        // Unchanged child factors stop here. This ends the cascade, because ApplyGeometry on a
        // stretch calls back into LayoutStretch.
        if (MathF.Abs(fx - s.ChildSx) < 0.00001f && MathF.Abs(fy - s.ChildSy) < 0.00001f)
        {
            return;
        }

        s.ChildSx = fx; s.ChildSy = fy;
        RelayoutChildren(s);
    }

    /// <summary>Every child uses the parent element's scale; below a stretch, child space over its content ratio.</summary>
    private void RelayoutChildren(Entry parent)
    {
        // Children of a stretch use its fitted content factors; other parents pass down their own
        // ratios.
        float cx = parent.Kind == "stretch" ? parent.ChildSx : parent.Sx;
        float cy = parent.Kind == "stretch" ? parent.ChildSy : parent.Sy;
        foreach (Entry child in _controls.Values.Where(c => c.Parent == parent.Name).ToList()) SetFactors(child, cx, cy);
    }

    /// <summary>Applies new per-axis ratios and propagates below since these don't compose.</summary>
    private void SetFactors(Entry entry, float sx, float sy)
    {
        // Within the tolerance, nothing is reapplied and nothing propagates. This keeps repeated
        // resizes from walking the whole subtree.
        if (MathF.Abs(entry.Sx - sx) < 0.00001f && MathF.Abs(entry.Sy - sy) < 0.00001f)
        {
            return;
        }

        entry.Sx = sx;
        entry.Sy = sy;
        ApplyGeometry(entry);
        // A stretch's own children are relaid out through LayoutStretch, called from ApplyGeometry
        // with the fitted child factors, so they aren't relaid out here with the stretch's outer
        // ratios.
        if (entry.Kind != "stretch")
        {
            RelayoutChildren(entry);
        }
    }

    /// <summary>
    /// Reads the style serializer's letters - b,i,c any order, unique - onto the source version's
    /// defaults: Bold (BitmapFont.STYLE_BOLD), Italic (STYLE_ITALIC) and Centered (STYLE_CENTER).
    /// Unknown letters throw.
    /// </summary>
    private static (bool, bool, bool) ParseStyle(string style)
    {
        bool bold = false, italic = false, centered = false;
        // An empty style yields all false. Letters are case-insensitive.
        foreach (char letter in style)
        {
            switch (char.ToLowerInvariant(letter))
            {
                case 'b':
                    bold = true;
                    break;
                case 'i':
                    italic = true;
                    break;
                case 'c':
                    centered = true;
                    break;
                default:
                    throw new FormatException($"style knows 'b', 'i', 'c', got '{letter}' in '{style}'");
            }
        }

        return (bold, italic, centered);
    }

    private static bool TryParseColor(string? spec, out byte r, out byte g, out byte b, out byte a)
    {
        // Alpha defaults to 255, so "r,g,b" is opaque. The caller must pass a non-null string.
        r = 0; g = 0; b = 0; a = 255;
        string[] parts = spec!.Split(',');
        // Only three or four parts are accepted. Each part must fit a byte, so "256,0,0" is
        // rejected.
        if (parts.Length is not (3 or 4)) return false;
        return (parts.Length != 4 || byte.TryParse(parts[3], out a)) && byte.TryParse(parts[0], out r) && byte.TryParse(parts[1], out g) && byte.TryParse(parts[2], out b);
    }

    /// <summary>Texture '' clears, matching the per-control image style's meaning.</summary>
    private void SetImage(Entry entry, string assetName)
    {
        if (entry.Sprite == null)
        {
            return;
        }

        // The name is stored even while an actor owns the sprite, so ClearActor can restore it
        // later.
        entry.ImageAsset = assetName;
        // An actor owns the texture while it's shown; the image changes re-apply on clear.
        if (entry.Actor != null)
        {
            return;
        }

        if (assetName.Length == 0)
        {
            // One shared 1x1 white texture is created lazily. It serves as the fill for an empty
            // image here and for canvases.
            if (_whitePixel == null)
            {
                _whitePixel = new Texture2D(Game1.Instance.GraphicsDevice, 1, 1);
                _whitePixel.SetData([Color.White]);
            }

            entry.Sprite!.Texture = _whitePixel;
            return;
        }

        if (TryGetLoadedTexture(assetName, out Texture2D? loaded))
        {
            entry.Sprite!.Texture = loaded!;
            return;
        }

        if (AssetResolver == null)
        {
            Console.WriteLine($"[gui] image '{assetName}' requested before assets are available.");
            return;
        }

        // The name is captured rather than the entry, and re-looked up when the callback runs,
        // since the control may have been removed in between.
        string controlName = entry.Name;
        AssetResolver(assetName, AssetCategory.UiImage, path =>
        {
            if (path == null)
            {
                Console.WriteLine($"[gui] image asset '{assetName}' not found.");
                return;
            }

            // A control that was removed, or has no sprite, drops the result.
            if (!_controls.TryGetValue(controlName, out Entry? current) || current.Sprite == null)
            {
                return;
            }

            // Textures are cached by resolved path, so several asset names pointing at one file
            // share a texture. This cache is shared with canvas requests.
            if (!_textures.TryGetValue(path, out Texture2D? texture))
            {
                try
                {
                    texture = Texture2D.FromFile(Game1.Instance.GraphicsDevice, path);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[gui] image '{assetName}' failed to load: {ex.Message}");
                    return;
                }

                _textures[path] = texture;
            }

            _resolvedAssets[assetName] = path;
            // A stale callback must not overwrite anything. The texture is applied only if no
            // actor has taken the sprite since the request and the control still wants this same
            // asset.
            if (current.Actor == null && current.ImageAsset == assetName)
            {
                current.Sprite!.Texture = texture;
            }
        });
    }

    /// <summary>Loads (or overlays) a control's body actor - see <see cref="GuiActor" />.</summary>
    private void SetActor(Entry entry, JsonElement value)
    {
        if (entry.Sprite == null)
        {
            return;
        }

        if (value.ValueKind != JsonValueKind.Object)
        {
            ClearActor(entry);
            return;
        }

        GuiActor? actor = entry.Actor;
        if (actor == null)
        {
            // A new actor starts fresh, so "reset" only matters for an existing one. The sprite
            // shows nothing until the first render.
            entry.Actor = actor = new GuiActor();
            // The actor's render target is shown whole.
            entry.Sprite.TextureAddress = TextureAddress.EntireTexture;
            entry.Sprite.Texture = null;
        }
        else if (value.TryGetProperty("reset", out JsonElement reset) && reset.ValueKind == JsonValueKind.True)
        {
            actor.Reset();
        }

        foreach (JsonProperty prop in value.EnumerateObject())
        {
            switch (prop.Name)
            {
                case "ani":
                    string? aniName = prop.Value.GetString();
                    // A null or empty name falls back to "idle".
                    actor.Animation.SetAni(aniName?.Length > 0 ? aniName : "idle");
                    break;
                case "head":
                    actor.Head = prop.Value.GetString() ?? "";
                    break;
                case "body":
                    actor.Body = prop.Value.GetString() ?? "";
                    break;
                case "colors":
                    if (prop.Value.ValueKind != JsonValueKind.Array) break;
                    actor.Colors = PlayerColors.FromStrings(prop.Value.EnumerateArray().Select(c => c.ValueKind == JsonValueKind.String ? c.GetString() : null).ToList());
                    break;
                case "dir":
                    if (!Scripting.ClientScriptHost.TryParseDirection(prop.Value.GetString(), out Direction direction)) break;
                    actor.Direction = direction;
                    break;
                case "x":
                    actor.OffsetPx.X = (float)prop.Value.GetDouble();
                    break;
                case "y":
                    actor.OffsetPx.Y = (float)prop.Value.GetDouble();
                    break;
                case "attr":
                    // A non-object value loads empty text.
                    actor.Attributes.Load(prop.Value.ValueKind == JsonValueKind.Object ? prop.Value.GetRawText() : "", "gui actor");
                    break;
                case "aniParams":
                    actor.AniParams = prop.Value.ValueKind == JsonValueKind.Array ? AniParams.From(prop.Value.GetRawText()) : AniParams.None;
                    break;
                case "player":
                    // A mirror needs a numeric "id"; anything else clears it.
                    actor.HasMirror = prop.Value.ValueKind == JsonValueKind.Object && prop.Value.TryGetProperty("id", out JsonElement mirrorId)
                        && mirrorId.ValueKind == JsonValueKind.Number;
                    if (actor.HasMirror)
                    {
                        actor.MirrorId = (uint)prop.Value.GetProperty("id").GetDouble();
                        actor.MirrorIsNpc = prop.Value.TryGetProperty("npc", out JsonElement isNpc) && isNpc.ValueKind == JsonValueKind.True;
                    }

                    // With no resolver, the mirror stays null.
                    actor.Mirror = actor.HasMirror ? CharacterResolver?.Invoke(actor.MirrorIsNpc, actor.MirrorId) : null;
                    break;
            }
        }
    }

    /// <summary>Drops the actor and restores the control's saved image and its draw rect.</summary>
    private void ClearActor(Entry entry)
    {
        if (entry.Actor == null || entry.Sprite == null)
        {
            return;
        }

        // The actor must be cleared before the saved image is reapplied, because SetImage returns
        // early while an actor is still set. The sprite texture is nulled first so the disposed
        // render target is never drawn.
        entry.Actor.Dispose();
        entry.Actor = null;
        entry.Sprite.Texture = null;
        if (entry.ImageAsset != null)
        {
            SetImage(entry, entry.ImageAsset);
        }

        // The actor switched the sprite to the whole texture, so the saved draw rect is put back.
        SetImageRect(entry, entry.ImageRect);
    }

    /// <summary>Advances every actor one frame.</summary>
    public void UpdateActors(float deltaSeconds)
    {
        foreach (Entry entry in _controls.Values)
        {
            GuiActor? actor = entry.Actor;
            if (actor == null)
            {
                continue;
            }

            // The manager is built lazily once assets can be resolved. While it can't be, every
            // actor skips this frame and creation is retried on the next one.
            _gans ??= CreateGanManager();
            if (_gans == null) return;
            // The mirror is re-resolved every frame, because the character it follows may appear
            // or disappear.
            actor.Mirror = actor.HasMirror ? CharacterResolver?.Invoke(actor.MirrorIsNpc, actor.MirrorId) : null;
            actor.Animation.Update(deltaSeconds, _gans, null, actor);
        }
    }

    /// <summary>Draws every actor into its control's texture - per frame on the game thread.</summary>
    public void RenderActors(SpriteBatch spriteBatch)
    {
        // Nothing draws until UpdateActors has created the manager.
        if (_gans == null)
        {
            return;
        }

        GraphicsDevice device = spriteBatch.GraphicsDevice;
        bool targeted = false;
        foreach (Entry entry in _controls.Values)
        {
            GuiActor? actor = entry.Actor;
            // The root draw list never shows hidden controls (children inherit it), so skip those too.
            if (actor == null || entry.Sprite == null || !entry.Control.IsVisible)
            {
                continue;
            }

            // The size is rounded up and kept at least 1, since a render target can't be
            // zero-sized.
            int width = Math.Max(1, (int)Math.Ceiling(entry.Control.Visual.GetAbsoluteWidth()));
            int height = Math.Max(1, (int)Math.Ceiling(entry.Control.Visual.GetAbsoluteHeight()));
            // The target is recreated only when the control's pixel size changes.
            if (actor.Target == null || actor.Target.Width != width || actor.Target.Height != height)
            {
                actor.Target?.Dispose();
                actor.Target = new RenderTarget2D(device, width, height);
            }

            device.SetRenderTarget(actor.Target);
            targeted = true;
            // Clears to transparent too: an unanchored actor slides inside its frame, and the
            // previous frame's spot would otherwise stay behind the control's backing.
            device.Clear(Color.Transparent);
            // Same scale the accompanying size/position get, so the actor keeps its native (point-
            // filtered) texel ratio through the control.
            var (sx, sy) = UnitsOf(entry);
            spriteBatch.Begin(transformMatrix: Matrix.CreateScale(sx, sy, 1f), samplerState: SamplerState.PointClamp);
            actor.Animation.Draw(spriteBatch, _gans, actor);
            spriteBatch.End();
            entry.Sprite.Texture = actor.Target;
        }

        // The default target is restored once, and only if some actor was drawn.
        if (targeted)
        {
            device.SetRenderTarget(null);
        }
    }

    private GanManager? CreateGanManager() => AssetResolver is { } resolver ? new GanManager(resolver) : null;

    /// <summary>
    /// Redraws every canvas that has pending ops or a changed size. Quiet frames skip the
    /// control entirely.
    /// </summary>
    public void RenderCanvases(SpriteBatch spriteBatch)
    {
        GraphicsDevice device = spriteBatch.GraphicsDevice;
        bool targeted = false;
        foreach (Entry entry in _controls.Values)
        {
            if (entry.Canvas is not { } canvas) continue;
            // Canvases draw in design space, not screen pixels, clamped to 1..4096 per side.
            int width = Math.Clamp((int)MathF.Ceiling(DesignWidth(entry)), 1, GuiCanvas.MaxSize);
            int height = Math.Clamp((int)MathF.Ceiling(DesignHeight(entry)), 1, GuiCanvas.MaxSize);
            if (canvas.Target != null && canvas.Target.Width == width && canvas.Target.Height == height && canvas.Ops.Count == 0)
            {
                continue;
            }

            // This is marked before EnsureSize, so the default target is restored even when a
            // resize leaves no ops to draw.
            targeted = true;
            canvas.EnsureSize(device, spriteBatch, width, height);
            // A size change alone resizes the canvas without drawing.
            if (canvas.Ops.Count == 0)
            {
                continue;
            }

            device.SetRenderTarget(canvas.Target);
            if (_whitePixel == null)
            {
                _whitePixel = new Texture2D(device, 1, 1);
                _whitePixel.SetData([Color.White]);
            }

            canvas.Render(device, spriteBatch, _whitePixel, _canvasResources ??= new CanvasResources(this));
        }

        if (targeted)
        {
            device.SetRenderTarget(null);
        }
    }

    /// <summary>
    /// Requests a canvas texture through the manager's normal fetch path - the next tick (the
    /// caller's, or any control's) resolves it and re-renders.
    /// </summary>
    private void RequestCanvasTexture(string assetName)
    {
        if (AssetResolver == null)
        {
            // Without a resolver, the asset is marked failed immediately instead of staying
            // pending.
            _canvasRequested.Remove(assetName);
            _canvasFailed.Add(assetName);
            Console.WriteLine($"[gui] drawing image '{assetName}' requested before assets are available.");
            return;
        }

        AssetResolver(assetName, AssetCategory.UiImage, path =>
        {
            // The pending mark is cleared on every outcome, whether success, not found or load
            // failure.
            _canvasRequested.Remove(assetName);
            if (path == null)
            {
                _canvasFailed.Add(assetName);
                Console.WriteLine($"[gui] image asset '{assetName}' not found.");
                return;
            }

            if (!_textures.ContainsKey(path))
            {
                try
                {
                    _textures[path] = Texture2D.FromFile(Game1.Instance.GraphicsDevice, path);
                }
                catch (Exception ex)
                {
                    _canvasFailed.Add(assetName);
                    Console.WriteLine($"[gui] image '{assetName}' failed to load: {ex.Message}");
                    return;
                }
            }
            // The mapping is recorded only after the texture is cached.
            _resolvedAssets[assetName] = path;
        });
    }
}
