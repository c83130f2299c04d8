using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Gum.DataTypes;
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.Forms.DefaultVisuals.V3;
using Gum.GueDeriving;
using Gum.Managers;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.UI;

/// <summary>
/// The client's default GUI skin: the pieces of guiblue.png driving the stock
/// default visuals, plus slim scrollbars.
/// 
/// Theming a control is just assigning its background drawable a piece rect of
/// the sheet; nothing is painted by hand.
/// </summary>
public static class GuiTheme
{
    /// <summary>A 9-slice piece out of the sheet: source rect + corner border, in sheet pixels.</summary>
    public readonly record struct Piece(Rectangle Rect, int Border);

    /// <summary>The piece names a button draws per state. A null entry falls
    /// back to Normal, tinted where the state calls for it.</summary>
    public sealed class ButtonPieces
    {
        /// <summary>
        /// Never null. Every missing state piece falls back to this one.
        /// </summary>
        public string Normal = "button";
        public string? Hover = "button.hover";
        public string? Pressed = "button.pressed";
        public string? Disabled = "button.disabled";
    }

    static readonly Dictionary<string, Piece> Pieces = [];

    /// <summary>The editor's light-on-dark palette.</summary>
    public static readonly Color Text = new(233, 240, 255);
    public static readonly Color Placeholder = new(132, 154, 200);
    public static readonly Color Selection = new(61, 115, 214);
    public static readonly Color Rim = new(122, 172, 255);

    public static Texture2D? Texture { get; private set; }
    public static bool Loaded => Texture is not null;

    /// <summary>Opt the stock visuals into being themed. Call once per process,
    /// before the controls' visuals are created.
    /// 
    /// Text boxes are always re-pointed (their placeholder text is cleared);
    /// the other controls only once the sheet and its piece map have loaded.</summary>
    public static void Install(GraphicsDevice device)
    {
        var map = FrameworkElement.DefaultFormsTemplates;
        // Registered ahead of the load so text fields lose their placeholder text even when the
        // skin is unavailable.
        map[typeof(Gum.Forms.Controls.TextBox)] = new(
            (_, c) => new ThemedTextBoxVisual(true, c));
        map[typeof(Gum.Forms.Controls.PasswordBox)] = new(
            (_, c) => new ThemedPasswordBoxVisual(true, c));

        // Pieces BEFORE visuals: every visual type touches GuiTheme.Loaded in
        // its ctor, and they are registered below.
        var dir = Path.Combine(AppContext.BaseDirectory, "Content", "UI");
        try
        {
            // Each top-level property of the map is one piece, shaped like { "rect": [x, y, w, h],
            // "border": n }. A missing property or a non-integer value throws, and that turns the
            // whole skin off.
            using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "guiblue.json")));
            foreach (var piece in json.RootElement.EnumerateObject())
            {
                var rect = piece.Value.GetProperty("rect");
                Pieces[piece.Name] = new(
                    new(rect[0].GetInt32(), rect[1].GetInt32(), rect[2].GetInt32(), rect[3].GetInt32()),
                    piece.Value.GetProperty("border").GetInt32());
            }
            // Texture is assigned last, so Loaded only turns true once the whole map has parsed
            // and the sheet has loaded.
            Texture = Texture2D.FromFile(device, Path.Combine(dir, "guiblue.png"));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[gui] default skin unavailable, using Gum's stock look: {ex.Message}");
            // A parse or load failure can leave part of the map filled in. Clearing it keeps
            // TryGetPiece from handing out pieces while Loaded is false.
            Pieces.Clear();
            // Returning here leaves the remaining control types on their stock templates.
            return;
        }

        map[typeof(Gum.Forms.Controls.Button)] = new(
            (_, c) => new ThemedButtonVisual(true, c));
        map[typeof(Gum.Forms.Window)] = new(
            (_, c) => new ThemedWindowVisual(true, c));
        map[typeof(Gum.Forms.Controls.ScrollViewer)] = new(
            (_, c) => new ThemedScrollViewerVisual(true, c));
        map[typeof(Gum.Forms.Controls.ScrollBar)] = new(
            (_, c) => new ThemedScrollBarVisual(true, c));
        map[typeof(Gum.Forms.Controls.CheckBox)] = new(
            (_, c) => new ThemedCheckBoxVisual(true, c));
        map[typeof(Gum.Forms.Controls.RadioButton)] = new(
            (_, c) => new ThemedRadioButtonVisual(true, c));
        map[typeof(Gum.Forms.Controls.Slider)] = new(
            (_, c) => new ThemedSliderVisual(true, c));
        map[typeof(Gum.Forms.Controls.ComboBox)] = new(
            (_, c) => new ThemedComboBoxVisual(true, c));
        map[typeof(Gum.Forms.Controls.ListBox)] = new(
            (_, c) => new ThemedListBoxVisual(true, c));
        map[typeof(Gum.Forms.Controls.ListBoxItem)] = new(
            (_, c) => new ThemedListBoxItemVisual(true, c));
    }

    public static bool TryGetPiece(string name, out Piece piece) => Pieces.TryGetValue(name, out piece);

    /// <summary>A drawable becomes a piece of the sheet, with a uniform corner
    /// border and a white colour. The texture address is Custom so the piece's
    /// raw rect is used as written. Does nothing for an unknown piece or
    /// before the sheet has loaded.</summary>
    public static void ApplyPiece(NineSliceRuntime nine, string name)
    {
        // An unknown name leaves the drawable exactly as it was.
        if (Texture is null || !Pieces.TryGetValue(name, out var piece)) return;

        nine.Texture = Texture;
        // Custom addressing makes the Texture* values plain sheet pixels.
        nine.TextureAddress = TextureAddress.Custom;
        nine.TextureLeft = piece.Rect.X;
        nine.TextureTop = piece.Rect.Y;
        nine.TextureWidth = piece.Rect.Width;
        nine.TextureHeight = piece.Rect.Height;
        // The corner slices stay this many sheet pixels. Only the edges and middle stretch.
        nine.CustomFrameTextureCoordinateWidth = piece.Border;
        nine.Color = Color.White;
    }

    /// <summary>The piece set each themed button draws from.</summary>
    static readonly ConditionalWeakTable<ButtonVisual, ButtonPieces> ButtonSkins = new();

    /// <summary>Tints for the pressed and disabled states when the piece set
    /// has no frame of its own for them.</summary>
    private static readonly Color PressedTint = new(205, 205, 205);
    private static readonly Color DisabledTint = new(150, 150, 160);

    /// <summary>The stock button visual, re-skinned in place.
    /// 
    /// Every state runs its stock Apply first, then puts the state's piece and
    /// tint on the background. Returns the piece set the button draws from.</summary>
    public static ButtonPieces ThemeButton(ButtonVisual visual, ButtonPieces? pieces = null)
    {
        // When the skin is unavailable the set is returned but not recorded. RestoreBackground
        // would not see it.
        if (!Loaded) return pieces ?? new ButtonPieces();
        pieces ??= new ButtonPieces();
        // The weak table drops the entry once the visual is collected. AddOrUpdate lets a second
        // call replace the piece set.
        ButtonSkins.AddOrUpdate(visual, pieces);

        // White, so the piece keeps its own pixels.
        visual.BackgroundColor = Color.White;
        visual.FocusedIndicatorColor = Rim;

        foreach (var state in visual.ButtonCategory.States)
        {
            // Each state's stock Apply and name are captured per iteration. Reading state.Apply
            // inside the lambda would make it call itself.
            var stock = state.Apply;
            var stateName = state.Name;
            state.Apply = () =>
            {
                stock?.Invoke();

                // Only in charge when the skin is; otherwise stock stands.
                if (visual.Background.Texture != Texture
                    || !ButtonSkins.TryGetValue(visual, out var set)) return;

                (string piece, Color tint) frame = stateName switch
                {
                    "Pushed" => (set.Pressed ?? set.Normal, set.Pressed is null ? PressedTint : Color.White),
                    "Highlighted" or "HighlightedFocused" => (set.Hover ?? set.Normal, Color.White),
                    "Disabled" or "DisabledFocused"
                        => (set.Disabled ?? set.Normal, set.Disabled is null ? DisabledTint : Color.White),
                    _ => (set.Normal, Color.White),
                };

                ApplyPiece(visual.Background, frame.piece);
                // Set after ApplyPiece, which always resets the colour to white.
                visual.Background.Color = frame.tint;
            };
        }

        // The resting piece is drawn now. UpdateState re-runs the current state through the
        // wrapped Apply.
        ApplyPiece(visual.Background, pieces.Normal);
        (visual.FormsControl as Gum.Forms.Controls.FrameworkElement)?.UpdateState();
        return pieces;
    }

    /// <summary>Puts a themed control's resting piece back on its background.
    /// False when the skin isn't loaded or the control's visual is not one of
    /// the themed kinds.</summary>
    public static bool RestoreBackground(FrameworkElement control)
    {
        if (!Loaded) return false;
        switch (control.Visual)
        {
            // Only buttons that went through ThemeButton have a recorded set. Any other
            // ButtonVisual falls through to false.
            case ButtonVisual button when ButtonSkins.TryGetValue(button, out var set):
                ApplyPiece(button.Background, set.Normal);
                return true;
            case WindowVisual window:
                ApplyPiece(window.Background, "window");
                return true;
            // Covers both the text box and the password box visuals.
            case TextBoxBaseVisual text:
                ApplyPiece(text.Background, "textedit");
                return true;
            case ScrollViewerVisual scroll:
                ApplyPiece(scroll.Background, "scroll");
                return true;
            case ComboBoxVisual combo:
                ApplyPiece(combo.Background, "textedit");
                return true;
            default:
                return false;
        }
    }

    /// <summary>Clears the stock placeholder text and, with the skin loaded,
    /// puts the text field on the sheet with the light-on-dark palette.</summary>
    internal static void ThemeTextBox(TextBoxBaseVisual box)
    {
        box.PlaceholderTextInstance.Text = string.Empty;

        if (!Loaded) return;
        ApplyPiece(box.Background, "textedit");

        box.BackgroundColor = Color.White;
        box.ForegroundColor = Text;
        box.PlaceholderColor = Placeholder;
        box.SelectionBackgroundColor = Selection;
        box.CaretColor = Color.White;
        box.FocusedIndicatorColor = Rim;
    }
}

/// <summary>
/// The stock button visual, skinned by GuiTheme.ThemeButton.
/// </summary>
public class ThemedButtonVisual : ButtonVisual
{
    /// <summary>The piece set this instance was built with.</summary>
    public GuiTheme.ButtonPieces Pieces { get; }

    public ThemedButtonVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        : base(fullInstantiation, tryCreateFormsObject)
    {
        Pieces = GuiTheme.ThemeButton(this);
    }
}

/// <summary>
/// The stock window visual, drawn from the sheet's window piece.
/// </summary>
public class ThemedWindowVisual : WindowVisual
{
    public ThemedWindowVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        : base(fullInstantiation, tryCreateFormsObject)
    {
        if (!GuiTheme.Loaded) return;
        GuiTheme.ApplyPiece(Background, "window");

        BackgroundColor = Color.White;
    }
}

public class ThemedTextBoxVisual : TextBoxVisual
{
    public ThemedTextBoxVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        : base(fullInstantiation, tryCreateFormsObject)
    {
        GuiTheme.ThemeTextBox(this);
    }
}

public class ThemedPasswordBoxVisual : PasswordBoxVisual
{
    public ThemedPasswordBoxVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        : base(fullInstantiation, tryCreateFormsObject)
    {
        GuiTheme.ThemeTextBox(this);
    }
}

/// <summary>The scroll viewer's own backplate, drawn from the sheet's scroll
/// piece. The scrollbars are the ScrollBarVisual's job.</summary>
public class ThemedScrollViewerVisual : ScrollViewerVisual
{
    public ThemedScrollViewerVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        : base(fullInstantiation, tryCreateFormsObject)
    {
        if (!GuiTheme.Loaded) return;
        GuiTheme.ApplyPiece(Background, "scroll");

        BackgroundColor = Color.White;
        FocusedIndicatorColor = GuiTheme.Rim;
    }
}

/// <summary>Gum's stock ScrollBarVisual, so the stepping logic keeps working,
/// regrafted onto the theme's scrollbar art in a slimmer 14px.
/// 
/// The arrow buttons and the thumb are themed buttons with a single piece
/// each (scrollbar.up/.down/.left/.right, scrollbar.thumb/.thumbh); the track
/// is scrollbar.track/.trackh. The orientation states restyle all of them.
/// </summary>
public class ThemedScrollBarVisual : ScrollBarVisual
{
    const int Thickness = 14;

    /// <summary>
    /// These stay null when the skin is unavailable. Slim then skips the arrows and thumb.
    /// </summary>
    readonly GuiTheme.ButtonPieces? _up, _down, _thumb;

    public ThemedScrollBarVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        : base(fullInstantiation, tryCreateFormsObject)
    {
        if (!GuiTheme.Loaded) return;

        TrackBackgroundColor = Color.White;
        UpButtonIcon.Visible = false;
        DownButtonIcon.Visible = false;

        // A ThemedButtonVisual arrow hands back its own recorded set. Slim edits that same object,
        // so the button's state handlers read the new names.
        _up = Arrow(UpButtonInstance);
        _down = Arrow(DownButtonInstance);
        // With every state piece null, the thumb is drawn tinted when pressed or disabled instead
        // of switching piece.
        _thumb = GuiTheme.ThemeButton(ThumbInstance, new GuiTheme.ButtonPieces
        {
            Normal = "scrollbar.thumb",
            Hover = null,
            Pressed = null,
            Disabled = null,
        });

        // The orientation states run their stock Apply first, then restyle
        // for the axis.
        var stockVertical = States.OrientationStates.Vertical.Apply;
        // Captured before either Apply is replaced, so each wrapper calls the stock step and not
        // itself.
        var stockHorizontal = States.OrientationStates.Horizontal.Apply;
        States.OrientationStates.Vertical.Apply = () =>
        {
            stockVertical?.Invoke();
            Slim(false);
        };
        States.OrientationStates.Horizontal.Apply = () =>
        {
            stockHorizontal?.Invoke();
            Slim(true);
        };

        // The current orientation is styled now; later changes go through the states.
        Slim(FormsControl is ScrollBar { Orientation: Orientation.Horizontal });
    }

    /// <summary>Clears an arrow button's text and themes it; a button that is
    /// already themed keeps its own piece set.</summary>
    static GuiTheme.ButtonPieces? Arrow(ButtonVisual? button)
    {
        if (button is null) return null;
        button.TextInstance.Text = string.Empty;

        return button is ThemedButtonVisual themed
            ? themed.Pieces
            : GuiTheme.ThemeButton(button);
    }

    /// <summary>Restyles the arrows, thumb container, track and thumb for the
    /// axis: arrows get the axis' single piece and a 14px square, the thumb
    /// container the lane between them.</summary>
    void Slim(bool horizontal)
    {
        foreach (var (button, set, piece) in new (ButtonVisual? button, GuiTheme.ButtonPieces? pieces, string piece)[]
        {
            (UpButtonInstance, _up, horizontal ? "scrollbar.left" : "scrollbar.up"),
            (DownButtonInstance, _down, horizontal ? "scrollbar.right" : "scrollbar.down"),
        })
        {
            if (button is null || set is null) continue;
            // The set is changed in place because the button's state handlers look it up through
            // ButtonSkins on every state change.
            set.Normal = piece;
            // Arrows have one piece. Pressed and disabled fall back to it with a tint.
            set.Hover = set.Pressed = set.Disabled = null;

            button.Width = Thickness;
            button.Height = Thickness;
            button.WidthUnits = Gum.DataTypes.DimensionUnitType.Absolute;
            button.HeightUnits = Gum.DataTypes.DimensionUnitType.Absolute;
            if (horizontal)
            {
                // Centred across the lane.
                button.YUnits = Gum.Converters.GeneralUnitType.PixelsFromMiddle;
                button.YOrigin = RenderingLibrary.Graphics.VerticalAlignment.Center;
                button.Y = 0;
            }
            else
            {
                button.XUnits = Gum.Converters.GeneralUnitType.PixelsFromMiddle;
                button.XOrigin = RenderingLibrary.Graphics.HorizontalAlignment.Center;
                button.X = 0;
            }

            (button.FormsControl as FrameworkElement)?.UpdateState();
        }

        if (horizontal)
        {
            // Relative to the parent, the lane is the bar's length minus both 14px arrows. A 200px
            // bar gives a 172px lane.
            ThumbContainer.Width = -2 * Thickness;
            ThumbContainer.WidthUnits = Gum.DataTypes.DimensionUnitType.RelativeToParent;
            ThumbContainer.Height = Thickness;
            ThumbContainer.HeightUnits = Gum.DataTypes.DimensionUnitType.Absolute;
        }
        else
        {
            ThumbContainer.Height = -2 * Thickness;
            ThumbContainer.HeightUnits = Gum.DataTypes.DimensionUnitType.RelativeToParent;
            ThumbContainer.Width = Thickness;
            ThumbContainer.WidthUnits = Gum.DataTypes.DimensionUnitType.Absolute;
        }

        // The track has no states, so its piece is set directly on every orientation change.
        GuiTheme.ApplyPiece(TrackInstance, horizontal ? "scrollbar.trackh" : "scrollbar.track");
        if (_thumb is not null)
        {
            _thumb.Normal = horizontal ? "scrollbar.thumbh" : "scrollbar.thumb";
            // Drawn now. The thumb's state handlers read the updated Normal on later changes.
            GuiTheme.ApplyPiece(ThumbInstance.Background, _thumb.Normal);
        }
    }
}

/// <summary>
/// The stock checkbox visual on a 14px box drawn from the sheet's
/// checkbox.on / checkbox.off pieces. Every state runs its stock Apply first,
/// then relights the box from its name; the stock inner check stays hidden
/// and the disabled states are dulled.
/// </summary>
public class ThemedCheckBoxVisual : CheckBoxVisual
{
    const int Size = 14;

    public ThemedCheckBoxVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        : base(fullInstantiation, tryCreateFormsObject)
    {
        if (!GuiTheme.Loaded) return;
        CheckBoxBackground.Width = Size;
        CheckBoxBackground.Height = Size;
        // Room for the label beside the square.
        TextInstance.Width = -Size - 6;

        BackgroundColor = Color.White;
        FocusedIndicatorColor = GuiTheme.Rim;

        foreach (var state in CheckboxCategory.States)
        {
            var stock = state.Apply;
            // Names ending in "On" draw the lit piece. Every other name, including any third check
            // state, draws the off piece.
            var on = state.Name.EndsWith("On", StringComparison.Ordinal);
            var disabled = state.Name.StartsWith("Disabled", StringComparison.Ordinal);
            state.Apply = () =>
            {
                stock?.Invoke();
                GuiTheme.ApplyPiece(CheckBoxBackground, on ? "checkbox.on" : "checkbox.off");
                // Applied after ApplyPiece, which resets the colour to white. This is the same
                // value as GuiTheme's disabled tint.
                if (disabled) CheckBoxBackground.Color = new Color(150, 150, 160);
                // Hidden after the stock step so it stays hidden whatever that step turns on.
                InnerCheck.Visible = false;
            };
        }

        // The resting piece is drawn now. UpdateState then runs the current state through the
        // wrapped Apply.
        GuiTheme.ApplyPiece(CheckBoxBackground, "checkbox.off");
        InnerCheck.Visible = false;
        (FormsControl as FrameworkElement)?.UpdateState();
    }
}
