/*
 * Keeps GuiManager's per-control state and the helpers that turn Gum Forms input into script
 * events. Each live control has an Entry keyed by name in _controls. Pointer and touch handlers
 * serialize a JSON payload with coordinates relative to the control and append a GuiEvent to
 * _pendingEvents, but only when the entry's Listened set holds that event name. Text reads and
 * writes switch on the control's Forms type, so windows use their title label and password boxes
 * their Password. CanvasResources gives canvas draws their textures and fonts, and GuiHostView
 * lets scripts query controls, focus and text size.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text.Json;
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.GueDeriving;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGameGum.Input;
using GClient.Rendering;
using TaldeZa.Engines;

namespace GClient.UI;

public sealed partial class GuiManager
{
    /// <summary>
    /// One control's event, delivered to the script dispatcher.
    /// </summary>
    public readonly record struct GuiEvent(string Control, string Event, string Arg);

    /// <summary>
    /// Indexed by the button number given to ButtonPayload, so 0 is left, 1 right and 2 middle; any
    /// other index throws.
    /// </summary>
    private static readonly string[] ButtonNames = ["left", "right", "middle"];
    private static readonly string[] TouchEvents = ["touchstart", "touchmove", "touchend"];

    private static readonly HashSet<string> NonPointerEvents =
        ["keydown", "keyup", "change", "submit"];

    private static readonly HashSet<string> StyleProps =
    [
        "font", "fontsize", "style", "color", "bordercolor", "bordersize", "borderradius",
        "skin", "skinrect", "skinborder", "skinrecthover", "skinrectpressed",
        "skinrectdisabled", "tint", "alpha",
    ];

    /// <summary>
    /// A JSON element holding an empty string; Clone makes it independent of the parsed document so
    /// it can live in a static field.
    /// </summary>
    private static readonly JsonElement EmptyString = JsonDocument.Parse("\"\"").RootElement.Clone();

    private static readonly Color DisabledSkinTint = new(150, 150, 160);

    private readonly Dictionary<string, Entry> _controls = [];
    private readonly List<GuiEvent> _pendingEvents = [];
    private readonly Dictionary<string, Texture2D> _textures = [];
    private readonly Dictionary<string, string> _resolvedAssets = [];
    private readonly HashSet<string> _hovered = [];
    /// <summary>
    /// One list of control names per mouse button, at the same indexes as ButtonNames; the array's
    /// slots start out null.
    /// </summary>
    private readonly List<string>[] _pushed = new List<string>[3];
    /// <summary>
    /// Keyed by touch pointer id: the chain of control names captured at touchstart, which
    /// TouchEmit later walks by name.
    /// </summary>
    private readonly Dictionary<int, List<string>> _touchCaptures = [];
    private readonly Dictionary<int, (float X, float Y)> _touchPositions = [];
    /// <summary>
    /// HashSet.Add returns false for a name already present, so CanvasResources requests a texture
    /// only the first time it sees that name.
    /// </summary>
    private readonly HashSet<string> _canvasRequested = [];
    /// <summary>
    /// Names whose canvas texture load failed; Texture reports these as failed without requesting
    /// them again.
    /// </summary>
    private readonly HashSet<string> _canvasFailed = [];

    private static void SetText(Entry entry, string text)
    {
        // Control types not listed here, and windows without a title label, ignore the write.
        switch (entry.Control)
        {
            case Window:
                if (entry.TitleLabel is not null) entry.TitleLabel.Text = text;
                break;
            case Button button: button.Text = text; break;
            case Label label: label.Text = text; break;
            case TextBox box: box.Text = text; break;
            case PasswordBox pass: pass.Password = text; break;
            case ToggleButton toggle: toggle.Text = text; break;
        }
    }

    /// <summary>Selection range clamped to the text's current length.</summary>
    private static (int From, int To) SelectionRange(Entry entry, TextBoxBase box)
    {
        // Missing text counts as length 0, which clamps the whole range to (0, 0).
        var len = GetText(entry)?.Length ?? 0;
        var a = Math.Clamp(box.SelectionStart, 0, len);
        // Clamping the end to at least the start keeps the range from inverting. Example: text
        // "hello", start 3, length 10 gives (3, 5); start 3, length -2 gives (3, 3), an empty
        // selection.
        var b = Math.Clamp(box.SelectionStart + box.SelectionLength, a, len);
        return (a, b);
    }

    /// <summary>The clamped selection's characters.</summary>
    private static string SelectedText(Entry entry, TextBoxBase box)
    {
        var (from, to) = SelectionRange(entry, box);
        // SelectionRange keeps 0 <= from <= to <= length, so these Substring bounds stay inside
        // the text.
        return (GetText(entry) ?? "").Substring(from, to - from);
    }

    /// <summary>The control's text, or null for controls that carry none.</summary>
    private static string? GetText(Entry entry) => entry.Control switch
    {
        Window => entry.TitleLabel?.Text,
        Button button => button.Text,
        Label label => label.Text,
        TextBox box => box.Text,
        PasswordBox pass => pass.Password,
        ToggleButton toggle => toggle.Text,
        _ => null,
    };

    // ---- Pointer events ---------------------------------------------------

    private void QueuePointerEvent(Entry e, string ev, object payload)
    {
        // A disabled control still reports enter, leave and move, so hover tracking keeps working,
        // but clicks and other events are dropped.
        if (!e.Control.IsEnabled && ev is not ("mouseenter" or "mouseleave" or "mousemove")) return;

        // The payload is only serialized when a script listens for this event name.
        if (e.Listened.Contains(ev))
            _pendingEvents.Add(new GuiEvent(e.Name, ev,
                JsonSerializer.Serialize(payload)));
    }

    private static (double, double) LocalPosition(Entry e, Cursor cursor)
    {
        var (unitX, unitY) = UnitsOf(e);
        // Coordinates are relative to the control's top-left, divided by its units and rounded to
        // one decimal. Example: left 100, cursor X 165, unitX 2 gives 32.5.
        return (
            Math.Round((cursor.X - e.Control.AbsoluteLeft) / unitX, 1),
            Math.Round((cursor.Y - e.Control.AbsoluteTop) / unitY, 1)
        );
    }

    /// <summary>
    /// A touch event for a control of the chain captured at touchstart. The chain can outlive its
    /// controls, so a destroyed, non-interactive or no longer listening control drops the event.
    /// <paramref name="x"/> and <paramref name="y"/> are screen coordinates; the local position
    /// follows <see cref="LocalPosition"/>.
    /// </summary>
    private void TouchEmit(string name, string ev, int pointer, float x, float y)
    {
        // The control is looked up again by name because the captured chain can name controls that
        // were destroyed after touchstart.
        if (!_controls.TryGetValue(name, out var e) || !EffectivelyInteractive(e) || !e.Listened.Contains(ev)) return;
        var (unitX, unitY) = UnitsOf(e);
        // Local x and y use the same formula as LocalPosition; screenx and screeny carry the raw
        // screen coordinates unchanged.
        _pendingEvents.Add(new GuiEvent(name, ev, JsonSerializer.Serialize(new
        {
            id = pointer,
            x = Math.Round((x - e.Control.AbsoluteLeft) / unitX, 1),
            y = Math.Round((y - e.Control.AbsoluteTop) / unitY, 1),
            screenx = x,
            screeny = y,
        })));
    }

    private static object PositionPayload(Entry e, Cursor cursor)
    {
        var (x, y) = LocalPosition(e, cursor);
        return new { x, y };
    }

    private static object ButtonPayload(Entry e, int b, Cursor cursor)
    {
        var (x, y) = LocalPosition(e, cursor);
        // The button number selects its name from ButtonNames, for example 1 gives "right".
        return new { button = ButtonNames[b], x, y };
    }

    /// <summary>
    /// Everything the manager tracks for one created control: its Forms element, its original
    /// layout values, its skin and tint state, its scroll chrome and the set of events scripts
    /// listen for.
    /// </summary>
    private sealed class Entry
    {
        public Entry(string name, string kind, FrameworkElement control, Label? titleLabel,
                     SpriteRuntime? sprite = null, RectangleRuntime? background = null, NineSliceRuntime? skin = null)
        {
            Name = name;
            Kind = kind;
            Control = control;
            TitleLabel = titleLabel;
            Sprite = sprite;
            Background = background;
            Skin = skin;
        }

        public string Name { get; }
        public string Kind { get; }
        public FrameworkElement Control { get; }
        public Label? TitleLabel { get; }
        public SpriteRuntime? Sprite { get; }
        public string ImageAsset { get; set; }
        public string ImageRect { get; set; } = "";
        public GuiActor? Actor { get; set; }
        // The record's layout as given.
        public float? BaseWidth { get; set; }
        public float? BaseHeight { get; set; }
        public float? BaseX { get; set; }
        public float? BaseY { get; set; }
        public int? BaseFontSize { get; set; }
        public float? BaseBorderSize { get; set; }
        public string FontFamily { get; set; }
        public string DefaultFont { get; set; } = "";
        public float? BaseBorderRadius { get; set; }
        public float Scale { get; set; } = 1f;
        public float? VirtualW { get; set; }
        public float? VirtualH { get; set; }
        public bool? ScaleSkins { get; set; }
        // Text defaults: size, weight and color per text.
        public List<(TextRuntime T, int FontSize, bool Bold, bool Italic, int Red, int Green, int Blue, int Alpha)> TextDefaults { get; } = [];

        public float Sx { get; set; } = 1f;
        public float Sy { get; set; } = 1f;
        public string StretchMode { get; set; } = "stretch";
        public float ChildSx { get; set; } = 1f;
        public float ChildSy { get; set; } = 1f;

        // Button look: a sliced skin.
        public string SkinAsset { get; set; } = "";
        public string SkinRect { get; set; } = "";
        public string SkinRectHover { get; set; } = "";
        public string SkinRectPressed { get; set; } = "";
        public string SkinRectDisabled { get; set; } = "";
        public RectangleRuntime? Background { get; }
        public NineSliceRuntime? Skin { get; }
        public double? SkinBorder { get; set; }
        public bool TextStatesWrapped { get; set; }
        public Texture2D? SkinTexture { get; set; }
        public float Opacity { get; set; } = 1f;
        public int LabelAlpha { get; set; } = 255;
        public Color? SavedVisualColor { get; set; }
        public Color? Tint { get; set; }
        public List<(string State, Action Apply)>? SavedButtonStateApplies { get; set; }
        /// <summary>
        /// Event names a script has subscribed to; the queueing helpers check it before adding a
        /// GuiEvent.
        /// </summary>
        public HashSet<string> Listened { get; } = [];

        public Button? CloseButton { get; set; }
        public bool CloseQuery { get; set; }

        // Owning window, if any.
        public string? Parent { get; set; }

        public bool EventHooked { get; set; }

        // Null until a script sets it.
        public bool? Interactive { get; set; }

        public Dictionary<InteractiveGue, bool>? DisabledHits { get; set; }

        public bool ScriptWriting { get; set; }

        // A tabbed dialog's own tab strip.
        public ContainerRuntime? TabStrip { get; set; }
        public List<Button> TabButtons { get; } = [];
        /// <summary>
        /// Starts at -1, an index that matches no tab button.
        /// </summary>
        public int TabSelected { get; set; } = -1;
        public (bool Bold, bool Italic)? TabStyle { get; set; }

        public double Step { get; set; }
        public float? TextTop { get; set; }
        public float? TextLeft { get; set; }

        public ContainerRuntime? Content { get; set; }
        public ContainerRuntime? Gutter { get; set; }
        public TextRuntime? GutterText { get; set; }
        public ScrollBar? VScroll { get; set; }
        public ScrollBar? HScroll { get; set; }

        public (float GutterWidth, bool Vertical, bool Horizontal)? ChromeLayout { get; set; }

        // The canvas, null on every other control.
        public GuiCanvas? Canvas { get; set; }
    }

    // Texture and font lookups for the canvas' draw commands.
    private sealed class CanvasResources : GuiCanvas.IResources
    {
        private readonly GuiManager _gui;
        public CanvasResources(GuiManager gui) => _gui = gui;

        /// <summary>
        /// If failed stays false and the result is null, the texture is still pending and the
        /// caller can ask again later.
        /// </summary>
        public Texture2D? Texture(string name, out bool failed)
        {
            failed = false;
            if (_gui.TryGetLoadedTexture(name, out var texture)) return texture;
            if (_gui._canvasFailed.Contains(name))
            {
                failed = true;
                return null;
            }
            // Only the first request for a name starts a load; later calls fall through to the
            // checks below.
            if (_gui._canvasRequested.Add(name)) _gui.RequestCanvasTexture(name);
            // Checked again after the request, so a texture that became available during it is
            // returned at once.
            if (_gui.TryGetLoadedTexture(name, out texture)) return texture;
            // A load that failed during the request is reported on this first call rather than the
            // next one.
            failed = _gui._canvasFailed.Contains(name);
            return null;
        }

        public SpriteFont? Font(string family, bool bold, bool italic, int sizePx, out bool failed)
        {
            failed = false;
            // An empty family, or no font resolver, leaves the path empty.
            var path = family.Length > 0 ? _gui._fonts?.Resolve(family) ?? "" : "";
            // A family whose path isn't resolved yet but is still pending returns null with failed
            // false, meaning try again later rather than give up.
            if (family.Length > 0 && path.Length == 0 && _gui._fonts?.IsPending(family) == true)
                return null;   // the font hasn't landed yet
            var font = ScriptImageManager.FontCache?.Get(path, bold, italic, sizePx);
            // Any null from the cache counts as a failure, including a missing cache.
            failed = font is null;
            return font;
        }
    }

    // ---- Scripting view --------------------------------------------------

    /// <summary>
    /// The host object exposed to scripts: query the live dialog controls.
    /// </summary>
    public sealed class GuiHostView
    {
        private readonly GuiManager _gui;
        public GuiHostView(GuiManager gui) => _gui = gui;

        /// <summary>
        /// Returns whatever GetProp yields for the named control and property, passed to the script
        /// unchanged.
        /// </summary>
        [JsMember("get")]
        public object? Get(string name, string prop) => _gui.GetProp(name, prop);

        /// <summary>The control that currently owns the keyboard.</summary>
        [JsMember("focused")]
        public string Focused() => _gui.FocusedControlName();

        /// <summary>
        /// The text's rendered size.
        /// </summary>
        [JsMember("measure")]
        public string Measure(string text, string font, double fontsize, string style, double width)
            => _gui.MeasureText(text, font, fontsize, style, width);
    }
}
