/*
 * Turns server window and control commands into Gum forms controls in the game viewport. Create
 * builds a control for each kind, wires its UI events to append GuiEvent records to
 * _pendingEvents, and stores an Entry under the control's name in _controls. Set applies a JSON
 * property bag to that entry in a fixed order, and holds bring-to-front, focus and selection until
 * every other property has been applied. Text styling reaches each text run that TextTargets
 * yields, and fonts are resolved through the FontRegistry and resolved again when a family
 * finishes loading. Value changes made by the user are reported only while the host listens for
 * "change" and the server is not writing the value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using GClient.Animations;
using GClient.Rendering;
using RalmeRen.Networking;
using Gum.Converters;
using Gum.DataTypes;
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.Forms.DefaultVisuals.V3;
using Gum.GueDeriving;
using Gum.Managers;
using Gum.Wireframe;
using Microsoft.Xna.Framework.Graphics;
using RenderingLibrary;
using RenderingLibrary.Graphics;

namespace GClient.UI;

/// <summary>
/// Window/control commands from the game server (`control.create` etc.) surfaced as Gum forms
/// controls drawn into the game viewport. Handle vocabulary matches the command vocabulary, so
/// commands address controls directly.
/// </summary>
public sealed partial class GuiManager
{
    private GanManager? _gans;
    /// <summary>
    /// The scroll viewer's clip container is made this many pixels smaller than the viewer on both
    /// axes, which leaves room for the scroll bars.
    /// </summary>
    private const int ScrollBarThickness = 24;
    private Texture2D? _whitePixel;
    /// <summary>
    /// Backing field for Fonts. Its setter moves the FamilyReady subscription from the old registry
    /// to the new one.
    /// </summary>
    private FontRegistry? _fonts;
    private int _prevHorizontalWheel;
    private const float GutterPadding = 6f;
    private Microsoft.Xna.Framework.Input.KeyboardState _prevKeyboard;
    private TextRuntime? _measurer;
    private int _measurerDefaultSize;
    private CanvasResources _canvasResources;
    private const int TabPadding = 20;

    /// <summary>Resolves an author path (relative to the game folder) to a cached absolute path,
    /// fetching from the connected server if needed; the action gets the result.</summary>
    public Action<string, AssetCategory, Action<string>>? AssetResolver { get; set; }

    /// <summary>Owner for a control's character — the local character or a roster peer —
    /// null until that character is known.</summary>
    public Func<bool, uint, ICharacterOwner?>? CharacterResolver { get; set; }

    private bool TryGetLoadedTexture(string assetName, out Texture2D? texture)
    {
        // Must be set first because the && short-circuits. When the name lookup fails, the second
        // TryGetValue never runs to assign the out value.
        texture = null;
        // There are two lookups: the asset name maps to an identity in _resolvedAssets, and that
        // identity maps to a texture in _textures. If either is missing, the method returns false.
        return _resolvedAssets.TryGetValue(assetName, out var identity)
            && _textures.TryGetValue(identity, out texture);
    }

    /// <summary>
    /// True whenever any Gum element holds keyboard input, including receivers that are not among
    /// the managed controls.
    /// </summary>
    public bool TextInputFocused => InteractiveGue.CurrentInputReceiver is not null;

    /// <summary>Name of the focused control; "" when nothing is focused (or the focused control
    /// is no longer interactive), null when a receiver outside the managed controls has input.</summary>
    public string? FocusedControlName()
    {
        // Returns the first focused entry in dictionary order.
        foreach (var entry in _controls.Values)
        {
            if (entry.Control.IsFocused)
            {
                if (EffectivelyInteractive(entry))
                    return entry.Name;
                // Side effect: a focused control that is no longer interactive loses focus here,
                // so the next call no longer finds it focused.
                entry.Control.IsFocused = false;
                return "";
            }
        }
        if (InteractiveGue.CurrentInputReceiver is not null)
            return null;
        return "";
    }

    // Font registry; a control's `fontFamily` is resolved through it.
    public FontRegistry? Fonts
    {
        get => _fonts;
        set
        {
            // Unsubscribing from the old registry first stops it from calling OnFontFamilyReady
            // after the swap. Assigning the same registry again leaves exactly one subscription.
            if (_fonts != null)
                _fonts.FamilyReady -= OnFontFamilyReady;
            _fonts = value;
            if (_fonts != null)
                _fonts.FamilyReady += OnFontFamilyReady;
        }
    }

    /// <summary>
    /// Destroy runs before the kind is checked. An unknown kind therefore removes any existing
    /// control with this name and creates nothing in its place.
    /// </summary>
    public void Create(string name, string kind)
    {
        // Re-creating a name replaces the old control.
        Destroy(name);

        FrameworkElement control;

        Label? titleLabel = null;
        SpriteRuntime? image = null;
        RectangleRuntime? hitFill = null;
        NineSliceRuntime? background = null;
        ContainerRuntime? content = null;
        ContainerRuntime? tabStrip = null;
        Button? closeButton = null;
        SpriteRuntime? drawingSprite = null;
        switch (kind)
        {
            case "window":
                // New windows are 320x240 and cannot be resized.
                var window = new Window { Width = 320, Height = 240, ResizeMode = Gum.Forms.ResizeMode.NoResize };
                if (window.Visual is WindowVisual visual)
                {
                    // Title bar kept at a fixed 24px, with a bold label and the close button.
                    visual.TitleBarInstance.Visual.HeightUnits = DimensionUnitType.Absolute;
                    // The units are switched to Absolute before the height is set, so 24 is read
                    // as pixels rather than a relative value.
                    visual.TitleBarInstance.Height = 24;
                    titleLabel = new Label();
                    visual.TitleBarInstance.AddChild(titleLabel);
                    titleLabel.X = 8;
                    // PixelsFromMiddle with a Center origin and Y = 0 centres the label vertically
                    // in the title bar.
                    titleLabel.Visual.YUnits = GeneralUnitType.PixelsFromMiddle;
                    titleLabel.Visual.YOrigin = VerticalAlignment.Center;
                    titleLabel.Visual.Y = 0;
                    if (titleLabel.Visual is TextRuntime titleText)
                        titleText.IsBold = true;
                    background = visual.Background;
                    closeButton = MakeCloseButton(name);
                    visual.TitleBarInstance.AddChild(closeButton);
                }
                control = window;
                break;

            case "button":
            {
                var button = new Button();
                // Clicks always queue onAction with no payload. Unlike QueueChange, this does not
                // check listeners or ScriptWriting.
                button.Click += (_, _) => _pendingEvents.Add(new GuiEvent(name, "onAction", null));
                if (button.Visual is ButtonVisual buttonVisual)
                    background = buttonVisual.Background;
                control = button;
                break;
            }

            case "label":
            {
                var label = new Label();
                if (label.Visual is TextRuntime run)
                    run.Font = "opensans";
                control = label;
                break;
            }

            case "textedit":
            {
                var box = new TextBox();
                // The handler reads box.Text when the event fires, so the payload holds the text
                // after the edit.
                box.TextChangedByUi += (_, _) =>
                    _pendingEvents.Add(new GuiEvent(name, "onTextChanged", box.Text));
                if (box.Visual is TextBoxVisual boxVisual)
                    background = boxVisual.Background;
                control = box;
                break;
            }

            case "password":
            {
                var pass = new PasswordBox();
                // The payload is the plain Password string, not the masked display text.
                pass.PasswordChanged += (_, _) =>
                    _pendingEvents.Add(new GuiEvent(name, "onTextChanged", pass.Password));
                if (pass.Visual is PasswordBoxVisual passVisual)
                    background = passVisual.Background;
                control = pass;
                break;
            }

            case "panel":
            case "drawing":
            {
                var panel = new Panel();
                // Clip children to the panel bounds.
                panel.Visual.ClipsChildren = true;
                // The nine-slice fills the panel at 100% of the parent and starts hidden.
                background = new NineSliceRuntime(addToManagers: true)
                {
                    Width = 100,
                    Height = 100,
                    WidthUnits = DimensionUnitType.PercentageOfParent,
                    HeightUnits = DimensionUnitType.PercentageOfParent,
                    Visible = false,
                };
                panel.AddChild(background);
                hitFill = MakeBackgroundRectangle();
                // The unfilled, zero-stroke rectangle is added after the background, so it sits
                // above it across the whole panel.
                panel.AddChild(hitFill);
                if (kind == "drawing")
                {
                    // A full-panel sprite that carries the drawing canvas.
                    drawingSprite = new SpriteRuntime(addToManagers: true, isRenderTarget: true)
                    {
                        Width = 100,
                        Height = 100,
                        WidthUnits = DimensionUnitType.PercentageOfParent,
                        HeightUnits = DimensionUnitType.PercentageOfParent,
                        BlendState = Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend,
                    };
                    // Added last, so the drawing sprite draws above both the background and the
                    // hit rectangle. Its GuiCanvas is built when the Entry is created.
                    panel.AddChild(drawingSprite);
                }
                control = panel;
                break;
            }

            case "scroll":
            {
                // InnerPanel starts at width 0 with RelativeToChildren, so it grows to the width
                // of its content, and horizontal scrolling can then appear. With the clip
                // container shrunk, a 300x200 viewer clips its content to 276x176.
                var scroll = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalSizeMode = SizeMode.Stretch,
                    InnerPanel =
                    {
                        Width = 0,
                        WidthUnits = DimensionUnitType.RelativeToChildren,
                        ChildrenLayout = Gum.Managers.ChildrenLayout.Regular,
                    },
                    ClipContainer =
                    {
                        WidthUnits = DimensionUnitType.RelativeToParent,
                        Width = -ScrollBarThickness,
                        HeightUnits = DimensionUnitType.RelativeToParent,
                        Height = -ScrollBarThickness,
                    },
                };
                if (scroll.Visual is ScrollViewerVisual scrollVisual)
                    background = scrollVisual.Background;
                control = scroll;
                break;
            }

            case "image":
                var imagePanel = new Panel();
                image = new SpriteRuntime(addToManagers: true, isRenderTarget: true)
                {
                    Width = 100,
                    Height = 100,
                    WidthUnits = DimensionUnitType.PercentageOfParent,
                    HeightUnits = DimensionUnitType.PercentageOfParent,
                };
                imagePanel.AddChild(image);
                // onClick "x,y" relative to the picture: (cursor − panel origin) ÷ the control's units.
                imagePanel.Visual.Push += (_, _) =>
                {
                    var cursor = Gum.GumService.Default.Cursor;
                    var (xZoom, yZoom) = _controls.TryGetValue(name, out var imageEntry) ? UnitsOf(imageEntry) : (1f, 1f);
                    // InvariantCulture keeps '.' as the decimal separator whatever the locale, so
                    // "x,y" splits cleanly on the comma.
                    _pendingEvents.Add(new GuiEvent(name, "onClick", string.Create(CultureInfo.InvariantCulture,
                        $"{(cursor.X - imagePanel.AbsoluteLeft) / xZoom},{(cursor.Y - imagePanel.AbsoluteTop) / yZoom}")));
                };
                control = imagePanel;
                break;

            case "stretch":
                // A clipping Panel host with a content container inside.
                var stretchHost = (FrameworkElement)new Panel();
                stretchHost.Visual.ClipsChildren = true;
                // The content container uses absolute units, so its size does not follow the host.
                // Anything that extends past the host is clipped.
                content = new ContainerRuntime
                {
                    WidthUnits = DimensionUnitType.Absolute,
                    HeightUnits = DimensionUnitType.Absolute,
                };
                stretchHost.AddChild(content);
                control = stretchHost;
                break;

            case "checkbox":
            {
                var checkBox = new CheckBox();
                // Clears the default caption text, leaving only the box.
                checkBox.Text = "";
                // Payloads serialize as {"state":true} or {"state":false}. The lambda defers
                // building them until QueueChange has passed its checks.
                checkBox.Checked += (_, _) => QueueChange(name, () => new { state = true });
                checkBox.Unchecked += (_, _) => QueueChange(name, () => new { state = false });
                control = checkBox;
                break;
            }

            case "radio":
            {
                var radio = new RadioButton("");
                radio.Text = "";
                // Only Checked is handled. A radio that is cleared because another radio was
                // picked raises nothing.
                radio.Checked += (_, _) => QueueChange(name, () => new { state = true });
                control = radio;
                break;
            }

            case "slider":
            {
                var slider = new Slider();
                // Defaults to a 0–100 range that starts at 0, moving by 1 for small steps and 10
                // for large steps.
                slider.Minimum = 0;
                slider.Maximum = 100;
                slider.Value = 0;
                slider.SmallChange = 1;
                slider.LargeChange = 10;
                slider.IsMoveToPointEnabled = true; // click jumps
                slider.ValueChangedByUi += (_, _) => QueueChange(name, () => new { value = slider.Value });
                control = slider;
                break;
            }

            case "dropdown":
            {
                var combo = new ComboBox { Width = 160 };
                // The payload is the selected index plus the item as a string. A null selection
                // sends item "".
                combo.SelectionChanged += (_, _) => QueueChange(name, () =>
                    new { index = combo.SelectedIndex, item = combo.SelectedObject?.ToString() ?? "" });
                if (combo.Visual is ComboBoxVisual comboVisual)
                    background = comboVisual.Background;
                control = combo;
                break;
            }

            case "tabs":
            {
                // A clipping host Panel holding a horizontally stacked strip of tab buttons.
                var tabsHost = (FrameworkElement)new Panel();
                // The host is a fixed 240x24 pixels. Tab buttons that stack past 240px are
                // clipped.
                tabsHost.Width = 240;
                tabsHost.Height = 24;
                tabsHost.Visual.WidthUnits = DimensionUnitType.Absolute;
                tabsHost.Visual.HeightUnits = DimensionUnitType.Absolute;
                tabsHost.Visual.ClipsChildren = true;
                // The strip fills the host and lays its buttons out left to right with 2px between
                // them.
                tabStrip = new ContainerRuntime
                {
                    Width = 100,
                    Height = 100,
                    WidthUnits = DimensionUnitType.PercentageOfParent,
                    HeightUnits = DimensionUnitType.PercentageOfParent,
                    ChildrenLayout = Gum.Managers.ChildrenLayout.LeftToRightStack,
                    StackSpacing = 2,
                };
                tabsHost.AddChild(tabStrip);
                control = tabsHost;
                break;
            }

            case "multiline":
            {
                var area = new CodeTextBox { Width = 200, Height = 96 };
                // Both the UI text-change event and CodeEdited queue the same {"text":…} payload.
                // A null Text is sent as "".
                area.TextChangedByUi += (_, _) =>
                    QueueChange(name, () => new { text = area.Text ?? "" });
                area.CodeEdited += () =>
                    QueueChange(name, () => new { text = area.Text ?? "" });
                if (area.Visual is TextBoxVisual areaVisual)
                    background = areaVisual.Background;
                control = area;
                break;
            }

            default:
                Console.WriteLine($"[gui] unknown control kind '{kind}'");
                return;
        }

        // Every new control starts at the root. A later "parent" prop, which ApplyOrder ranks
        // first, can move it.
        control.Name = name;
        control.AddToRoot();
        var entry = new Entry(name, kind, control, titleLabel, image, hitFill, background)
        {
            Content = content,
            CloseButton = closeButton,
            TabStrip = tabStrip,
            Canvas = drawingSprite is not null ? new GuiCanvas(drawingSprite) : null,
        };
        // The text run's original X and Y are recorded before the scroll bars are added.
        if (kind == "multiline" && control.Visual is TextBoxBaseVisual multilineVisual)
        {
            entry.TextTop = multilineVisual.TextInstance.Y;
            entry.TextLeft = multilineVisual.TextInstance.X;
            AddMultilineScrollBars(entry, multilineVisual);
        }
        // DefaultFont comes from the first run TextTargets yields, or "" when there is none.
        // ApplyFont falls back to it.
        var primaryText = TextTargets(entry).FirstOrDefault();
        entry.DefaultFont = primaryText?.Font ?? "";
        foreach (var target in TextTargets(entry))
            entry.TextDefaults.Add((target, target.FontSize, target.IsBold, target.IsItalic, target.Red, target.Green, target.Blue, target.Alpha));
        if (control.Visual is TextRuntime labelText)
            entry.LabelAlpha = labelText.Alpha;
        // The event handlers look up _controls by name when they fire, so they act on whichever
        // entry is stored under the name at that time.
        _controls[name] = entry;
    }

    /// <summary>Close button for a window's title bar; starts hidden.</summary>
    private Button MakeCloseButton(string windowName)
    {
        // Starts hidden at 16x16 with no caption text.
        var button = new Button { Text = "", Width = 16, Height = 16, IsVisible = false };
        if (button.Visual is ThemedButtonVisual themed)
        {
            // Only the normal and hover pieces are named. Pressed and disabled are set to null.
            themed.Pieces.Normal = "close";
            themed.Pieces.Hover = "close.hover";
            themed.Pieces.Pressed = null;
            themed.Pieces.Disabled = null;
            button.UpdateState();
        }
        var visual = button.Visual;
        // Fixed 16x16, hugging the title bar's right edge, vertically centered.
        visual.WidthUnits = DimensionUnitType.Absolute;
        visual.HeightUnits = DimensionUnitType.Absolute;
        // PixelsFromLarge with a Right origin and X = −4 puts the button's right edge 4px inside
        // the title bar's right edge.
        visual.XUnits = GeneralUnitType.PixelsFromLarge;
        visual.XOrigin = HorizontalAlignment.Right;
        visual.X = -4;
        visual.YUnits = GeneralUnitType.PixelsFromMiddle;
        visual.YOrigin = VerticalAlignment.Center;
        visual.Y = 0;
        button.Click += (_, _) =>
        {
            // The window is looked up at click time. If it has been destroyed, the click does
            // nothing.
            if (!_controls.TryGetValue(windowName, out var windowEntry))
                return;
            // Without CloseQuery the window hides right away; with it, it stays visible.
            if (!windowEntry.CloseQuery)
                windowEntry.Control.IsVisible = false;
            // onCloseQuery is queued whether or not the window was hidden.
            _pendingEvents.Add(new GuiEvent(windowName, "onCloseQuery", null));
        };
        return button;
    }

    /// Client-origin change: raise "change" carrying the live state, but only while a host
    /// listens and never while the server is writing the value.
    private void QueueChange(string name, Func<object?> payload)
    {
        // Returns without calling payload unless all three conditions pass. So the live value is
        // read and serialized only for events that are actually queued.
        if (!_controls.TryGetValue(name, out var entry) || entry.ScriptWriting || !entry.Listened.Contains("change"))
            return;
        _pendingEvents.Add(new GuiEvent(name, "change", JsonSerializer.Serialize(payload())));
    }

    /// Every text run a text-style assignment must reach: the control's own text run plus the
    /// title label and tab buttons.
    private static IEnumerable<TextRuntime> TextTargets(Entry entry)
    {
        // The order of yields matters: Create takes DefaultFont from the first run yielded.
        switch (entry.Control.Visual)
        {
            // The bare text run counts only for a real "label" control, and not for other
            // Label-based visuals.
            case TextRuntime run when entry.Control is Label && entry.Kind == "label":
                yield return run;
                break;
            case ButtonVisual button:
                yield return button.TextInstance;
                break;
            // Text boxes yield both the input text and the placeholder, so styling reaches both.
            case TextBoxBaseVisual box:
                yield return box.TextInstance;
                yield return box.PlaceholderTextInstance;
                break;
            case CheckBoxVisual check:
                yield return check.TextInstance;
                break;
            case RadioButtonVisual radio:
                yield return radio.TextInstance;
                break;
            case ComboBoxVisual combo:
                yield return combo.TextInstance;
                break;
        }
        // A window's visual matches none of the cases above, so its title label is its first text
        // target.
        if (entry.TitleLabel?.Visual is TextRuntime titleText)
            yield return titleText;
        foreach (var tab in entry.TabButtons)
            if (tab.Visual is ButtonVisual tabText)
                yield return tabText.TextInstance;
    }

    /// A `fontFamily` prop resolves through <see cref="Fonts"/>; null / unknown falls back to
    /// the control's default font.
    private void ApplyFont(Entry entry)
    {
        // A null or empty FontFamily, a missing registry, or a Resolve result of null all give
        // null here. Every target then falls back to DefaultFont.
        var family = _fonts is not null && entry.FontFamily is { Length: > 0 } spec
            ? _fonts.Resolve(spec)
            : null;
        foreach (var target in TextTargets(entry))
            target.Font = family ?? entry.DefaultFont;
    }

    // A pending font load completed — re-resolve every control naming that family.
    private void OnFontFamilyReady(string family)
    {
        // The entry's FontFamily is trimmed before an OrdinalIgnoreCase comparison. The incoming
        // family name is compared as given.
        foreach (var entry in _controls.Values)
            if (string.Equals(entry.FontFamily?.Trim(), family, StringComparison.OrdinalIgnoreCase))
                ApplyFont(entry);
    }

    /// A full-panel, fill-less rectangle used as the click backstop of "panel"/"drawing".
    private static RectangleRuntime MakeBackgroundRectangle() => new(addToManagers: true)
    {
        Width = 100,
        Height = 100,
        WidthUnits = DimensionUnitType.PercentageOfParent,
        HeightUnits = DimensionUnitType.PercentageOfParent,
        IsFilled = false,
        StrokeWidth = 0,
        StrokeRed = 0,
        StrokeGreen = 0,
        StrokeBlue = 0,
    };

    /// <summary>
    /// An unknown name is ignored without logging.
    /// </summary>
    public void Set(string name, JsonElement props)
    {
        if (!_controls.TryGetValue(name, out var entry))
            return;
        // Raising happens after every prop of this call has been applied.
        var bringToFront = false;
        // Focus is applied after every other prop, so a text write cannot undo it.
        bool? focus = null;
        // Selection applies last (after text).
        JsonElement? selection = null;

        // OrderBy is a stable sort, so props of equal rank keep their JSON order. Example:
        // {"checked":…,"parent":…,"text":…} is applied as parent, text, checked.
        foreach (var prop in props.EnumerateObject().OrderBy(p => ApplyOrder(p.Name)))
        {
            if (prop.Name == "bringtofront")
            {
                // Any value other than JSON true, including false, null or a string, clears the
                // request.
                bringToFront = prop.Value.ValueKind == JsonValueKind.True;
                continue;
            }

            if (prop.Name == "focus")
            {
                // Only JSON true sets focus to true. Every other value sets it to false, which
                // asks for focus to be removed.
                focus = prop.Value.ValueKind == JsonValueKind.True;
                continue;
            }

            if (prop.Name == "selection")
            {
                // Clone gives a copy that does not depend on the lifetime of the source
                // JsonDocument, so it stays valid after the loop.
                selection = prop.Value.Clone();
                continue;
            }

            try
            {
                // Each prop has its own try, so one failing prop is logged and the rest are still
                // applied.
                Apply(entry, prop.Name, prop.Value);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[gui] set {name}.{prop.Name} failed: {ex.Message}");
            }
        }

        if (bringToFront)
            BringToFront(entry);

        // Only interactive, enabled controls are granted focus.
        if (focus == true && EffectivelyInteractive(entry) && entry.Control.IsEnabled)
            entry.Control.IsFocused = true;
        else if (focus == false && entry.Control.IsFocused)
            entry.Control.IsFocused = false;

        if (selection is JsonElement selectionValue)
            try
            {
                ApplySelection(entry, selectionValue);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[gui] set {name}.selection failed: {ex.Message}");
            }

        // The interactivity tree is re-applied when the entry has DisabledHits or is not
        // effectively interactive.
        if (entry.DisabledHits is not null || !EffectivelyInteractive(entry))
            ApplyInteractivityTree(entry);
    }

    /// Selection param: "[start,end]" in characters; anything else selects all text.
    private static void ApplySelection(Entry entry, JsonElement value)
    {
        // Only TextBoxBase controls take a selection. For other kinds the prop is ignored.
        if (entry.Control is not TextBoxBase box)
            return;
        var length = GetText(entry)?.Length ?? 0;
        int start, end;
        if (value.ValueKind == JsonValueKind.Array && value.GetArrayLength() == 2)
        {
            // Numbers are truncated toward zero, then clamped to the text length. Example: with
            // length 5, [7,2] clamps to 5 and 2, then swaps to start 2 and end 5, a selection
            // length of 3.
            start = Math.Clamp((int)value[0].GetDouble(), 0, length);
            end = Math.Clamp((int)value[1].GetDouble(), 0, length);
            if (end < start)
                (start, end) = (end, start);
        }
        else
        {
            end = length;
            start = 0;
        }
        // The caret is placed at the selection's end.
        box.CaretIndex = end;
        box.SelectionStart = start;
        box.SelectionLength = end - start;
    }

    /// `parent` applies first; value/selected/checked apply last within one control.set.
    private static int ApplyOrder(string prop) => prop == "parent"
        ? 0
        : prop is "value" or "selected" or "checked" ? 2 : 1;

    /// Re-assigning the parent makes the control the last child, so it draws above its siblings.
    private static void BringToFront(Entry entry)
    {
        var control = entry.Control.Visual;
        var parent = control.Parent;
        // A control with no parent is re-added to the root instead.
        if (parent is null)
        {
            entry.Control.AddToRoot();
            return;
        }
        control.Parent = null;
        control.Parent = parent; // last child added — draws above its siblings
    }
}
