// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): the stock visuals of the
// forms controls, with their named parts, colours and visual states.
using Gum.Converters;
using Gum.DataTypes;
using Gum.Forms.Controls;
using Gum.GueDeriving;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using RenderingLibrary.Graphics;

namespace Gum.Forms.DefaultVisuals.V3
{
    public class ButtonVisual : InteractiveGue
    {
        Color _background = Palette.Button, _focus = Palette.Focus;

        /// <param name="tryCreateFormsObject">Also make the Button this visual belongs to.</param>
        public ButtonVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        {
            RenderableComponent = new InvisibleRenderable();
            Parts.Size(this, 128, 32);
            Background = Parts.Plate(this, Styling.ActiveStyle.NineSlice.Bordered, _background);
            TextInstance = Parts.Caption(this, 0, true);
            FocusedIndicator = Parts.Outline(this, _focus);
            ButtonCategory = new StateSaveCategory(Look, "Enabled", "Disabled", "Highlighted", "Pushed", "Focused", "HighlightedFocused", "DisabledFocused");
            if (tryCreateFormsObject) new Button(this);
        }

        public NineSliceRuntime Background { get; }
        public TextRuntime TextInstance { get; }
        internal RectangleRuntime FocusedIndicator { get; }
        public StateSaveCategory ButtonCategory { get; }
        public Button FormsControl => FormsControlAsObject as Button;

        public Color BackgroundColor { get => _background; set => Background.Color = _background = value; }

        public Color FocusedIndicatorColor { get => _focus; set => FocusedIndicator.StrokeColor = _focus = value; }

        void Look(string state)
        {
            bool disabled = state.StartsWith("Disabled");
            Background.Color = state switch
            {
                "Pushed" => Palette.Darker(_background),
                "Highlighted" or "HighlightedFocused" => Palette.Lighter(_background),
                _ when disabled => Palette.Disabled(_background),
                _ => _background,
            };
            TextInstance.Color = disabled ? Palette.DisabledText : Palette.Text;
            FocusedIndicator.Visible = state.EndsWith("Focused");
        }
    }

    public class WindowVisual : InteractiveGue
    {
        Color _background = Palette.Window;

        public WindowVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        {
            RenderableComponent = new InvisibleRenderable();
            Parts.Size(this, 320, 240);
            Background = Parts.Plate(this, Styling.ActiveStyle.NineSlice.Panel, _background);
            TitleBarInstance = new Panel();
            var bar = TitleBarInstance.Visual;
            (bar.Width, bar.WidthUnits, bar.Height, bar.HeightUnits) = (0, DimensionUnitType.RelativeToParent, 24, DimensionUnitType.Absolute);
            Parts.Plate(bar, Styling.ActiveStyle.NineSlice.Panel, Palette.TitleBar);
            AddChild(bar);
            if (tryCreateFormsObject) new Window(this);
        }

        public NineSliceRuntime Background { get; }

        /// <summary>The strip along the top; the title label and close button go into it.</summary>
        public FrameworkElement TitleBarInstance { get; }

        public Color BackgroundColor { get => _background; set => Background.Color = _background = value; }
    }

    public class TextBoxBaseVisual : InteractiveGue
    {
        /// <summary>Gap between the box's edge and its text.</summary>
        internal const float Inset = 4;
        Color _background = Palette.Field, _foreground = Palette.Text, _focus = Palette.Focus;

        public TextBoxBaseVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        {
            RenderableComponent = new InvisibleRenderable();
            Parts.Size(this, 200, 32);
            Background = Parts.Plate(this, Styling.ActiveStyle.NineSlice.Bordered, _background);
            ClipContainer = new ContainerRuntime { ClipsChildren = true };
            ClipContainer.Dock(Wireframe.Dock.Fill);
            AddChild(ClipContainer);
            SelectionInstance = new RectangleRuntime { Name = "SelectionInstance", IsFilled = true, StrokeWidth = 0, FillColor = Palette.Selection, Visible = false, HasEvents = false };
            ClipContainer.AddChild(SelectionInstance);
            PlaceholderTextInstance = Parts.Caption(ClipContainer, Inset, false);
            PlaceholderTextInstance.Color = Palette.Placeholder;
            TextInstance = Parts.Caption(ClipContainer, Inset, false);
            CaretInstance = new RectangleRuntime { IsFilled = true, StrokeWidth = 0, Width = 1, FillColor = Palette.Text, Visible = false, HasEvents = false };
            ClipContainer.AddChild(CaretInstance);
            FocusedIndicator = Parts.Outline(this, _focus);
            TextboxCategory = new StateSaveCategory(Look, "Enabled", "Disabled", "Highlighted", "Selected");
        }

        public NineSliceRuntime Background { get; }

        /// <summary>Clips the text, caret and selection to the box.</summary>
        public ContainerRuntime ClipContainer { get; }

        public TextRuntime TextInstance { get; }
        public TextRuntime PlaceholderTextInstance { get; }
        public RectangleRuntime CaretInstance { get; }
        internal RectangleRuntime SelectionInstance { get; }
        internal RectangleRuntime FocusedIndicator { get; }
        public StateSaveCategory TextboxCategory { get; }

        public Color BackgroundColor { get => _background; set => Background.Color = _background = value; }
        public Color ForegroundColor { get => _foreground; set => TextInstance.Color = _foreground = value; }
        public Color PlaceholderColor { get => PlaceholderTextInstance.Color; set => PlaceholderTextInstance.Color = value; }
        public Color SelectionBackgroundColor { get => SelectionInstance.FillColor; set => SelectionInstance.FillColor = value; }
        public Color CaretColor { get => CaretInstance.FillColor; set => CaretInstance.FillColor = value; }
        public Color FocusedIndicatorColor { get => _focus; set => FocusedIndicator.StrokeColor = _focus = value; }

        void Look(string state)
        {
            Background.Color = state == "Disabled" ? Palette.Disabled(_background) : state == "Highlighted" ? Palette.Lighter(_background) : _background;
            TextInstance.Color = state == "Disabled" ? Palette.DisabledText : _foreground;
            FocusedIndicator.Visible = state == "Selected";
        }
    }

    public class TextBoxVisual : TextBoxBaseVisual
    {
        public TextBoxVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true) : base(fullInstantiation, tryCreateFormsObject)
        {
            if (tryCreateFormsObject) new TextBox(this);
        }
    }

    public class PasswordBoxVisual : TextBoxBaseVisual
    {
        public PasswordBoxVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true) : base(fullInstantiation, tryCreateFormsObject)
        {
            if (tryCreateFormsObject) new PasswordBox(this);
        }
    }

    public class CheckBoxVisual : InteractiveGue
    {
        Color _background = Palette.Marker, _focus = Palette.Focus;

        public CheckBoxVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        {
            RenderableComponent = new InvisibleRenderable();
            Parts.Size(this, 128, 24);
            CheckBoxBackground = Marker(this, Styling.ActiveStyle.NineSlice.Bordered, out var inner);
            InnerCheck = inner;
            TextInstance = Parts.Caption(this, 28, false);
            (TextInstance.Width, TextInstance.WidthUnits) = (-28, DimensionUnitType.RelativeToParent);
            FocusedIndicator = Parts.Outline(CheckBoxBackground, _focus);
            CheckboxCategory = new StateSaveCategory(Look, "EnabledOn", "EnabledOff", "DisabledOn", "DisabledOff", "HighlightedOn", "HighlightedOff", "PushedOn", "PushedOff");
            if (tryCreateFormsObject) new CheckBox(this);
        }

        public NineSliceRuntime CheckBoxBackground { get; }
        public NineSliceRuntime InnerCheck { get; }
        public TextRuntime TextInstance { get; }
        internal RectangleRuntime FocusedIndicator { get; }
        public StateSaveCategory CheckboxCategory { get; }
        public CheckBox FormsControl => FormsControlAsObject as CheckBox;

        public Color BackgroundColor { get => _background; set => CheckBoxBackground.Color = _background = value; }
        public Color FocusedIndicatorColor { get => _focus; set => FocusedIndicator.StrokeColor = _focus = value; }

        /// <summary>A 20px box at the left, centred vertically, with an inner mark.</summary>
        internal static NineSliceRuntime Marker(GraphicalUiElement parent, StateSave look, out NineSliceRuntime inner)
        {
            var box = new NineSliceRuntime { Width = 20, Height = 20, YUnits = GeneralUnitType.PixelsFromMiddle, YOrigin = VerticalAlignment.Center, Color = Palette.Marker };
            box.ApplyState(look);
            inner = new NineSliceRuntime
            {
                Width = -10, Height = -10, WidthUnits = DimensionUnitType.RelativeToParent, HeightUnits = DimensionUnitType.RelativeToParent,
                XUnits = GeneralUnitType.PixelsFromMiddle, XOrigin = HorizontalAlignment.Center, YUnits = GeneralUnitType.PixelsFromMiddle,
                YOrigin = VerticalAlignment.Center, Color = Palette.Text, HasEvents = false,
            };
            inner.ApplyState(Styling.ActiveStyle.NineSlice.Panel);
            box.AddChild(inner);
            parent.AddChild(box);
            return box;
        }

        internal static Color Shade(string state, Color color) =>
            state.StartsWith("Disabled") ? Palette.Disabled(color) : state.StartsWith("Highlighted") ? Palette.Lighter(color) : state.StartsWith("Pushed") ? Palette.Darker(color) : color;

        void Look(string state)
        {
            InnerCheck.Visible = state.EndsWith("On");
            CheckBoxBackground.Color = Shade(state, _background);
            TextInstance.Color = state.StartsWith("Disabled") ? Palette.DisabledText : Palette.Text;
        }
    }

    public class RadioButtonVisual : InteractiveGue
    {
        Color _background = Palette.Marker, _foreground = Palette.Text, _focus = Palette.Focus;

        public RadioButtonVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        {
            RenderableComponent = new InvisibleRenderable();
            Parts.Size(this, 128, 24);
            RadioBackground = CheckBoxVisual.Marker(this, Styling.ActiveStyle.NineSlice.Bordered, out var dot);
            Radio = dot;
            foreach (var round in new[] { RadioBackground, Radio })
                (round.Texture, round.CustomFrameTextureCoordinateWidth) = (StockTextures.Circle, 7);
            TextInstance = Parts.Caption(this, 28, false);
            (TextInstance.Width, TextInstance.WidthUnits) = (-28, DimensionUnitType.RelativeToParent);
            FocusedIndicator = Parts.Outline(RadioBackground, _focus);
            RadioButtonCategory = new StateSaveCategory(Look, "EnabledOn", "EnabledOff", "DisabledOn", "DisabledOff", "HighlightedOn", "HighlightedOff", "PushedOn", "PushedOff");
            if (tryCreateFormsObject) new RadioButton(this);
        }

        public NineSliceRuntime RadioBackground { get; }

        /// <summary>The dot shown while checked.</summary>
        public NineSliceRuntime Radio { get; }

        public TextRuntime TextInstance { get; }
        internal RectangleRuntime FocusedIndicator { get; }
        public StateSaveCategory RadioButtonCategory { get; }

        public Color BackgroundColor { get => _background; set => RadioBackground.Color = _background = value; }
        public Color ForegroundColor { get => _foreground; set => TextInstance.Color = _foreground = value; }
        public Color FocusedIndicatorColor { get => _focus; set => FocusedIndicator.StrokeColor = _focus = value; }

        void Look(string state)
        {
            Radio.Visible = state.EndsWith("On");
            RadioBackground.Color = CheckBoxVisual.Shade(state, _background);
            TextInstance.Color = state.StartsWith("Disabled") ? Palette.DisabledText : _foreground;
        }
    }

    public class SliderVisual : InteractiveGue
    {
        Color _focus = Palette.Focus;

        public SliderVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        {
            RenderableComponent = new InvisibleRenderable();
            Parts.Size(this, 200, 24);
            TrackInstance = new ContainerRuntime
            {
                XUnits = GeneralUnitType.PixelsFromMiddle, XOrigin = HorizontalAlignment.Center, Width = -16, WidthUnits = DimensionUnitType.RelativeToParent,
                HeightUnits = DimensionUnitType.RelativeToParent,
            };
            AddChild(TrackInstance);
            TrackBackground = new NineSliceRuntime
            {
                XUnits = GeneralUnitType.PixelsFromMiddle, XOrigin = HorizontalAlignment.Center, YUnits = GeneralUnitType.PixelsFromMiddle,
                YOrigin = VerticalAlignment.Center, Width = 0, WidthUnits = DimensionUnitType.RelativeToParent, Height = 6, Color = Palette.Track,
            };
            TrackBackground.ApplyState(Styling.ActiveStyle.NineSlice.Panel);
            TrackInstance.AddChild(TrackBackground);
            ThumbInstance = new ButtonVisual(true, true);
            (ThumbInstance.YUnits, ThumbInstance.YOrigin, ThumbInstance.XOrigin) = (GeneralUnitType.PixelsFromMiddle, VerticalAlignment.Center, HorizontalAlignment.Center);
            (ThumbInstance.Width, ThumbInstance.Height, ThumbInstance.HeightUnits) = (16, 0, DimensionUnitType.RelativeToParent);
            TrackInstance.AddChild(ThumbInstance);
            FocusedIndicator = Parts.Outline(this, _focus);
            if (tryCreateFormsObject) new Slider(this);
        }

        /// <summary>The lane the thumb's centre travels along.</summary>
        public ContainerRuntime TrackInstance { get; }
        public NineSliceRuntime TrackBackground { get; }
        public ButtonVisual ThumbInstance { get; }
        internal RectangleRuntime FocusedIndicator { get; }

        public Color TrackBackgroundColor { get => TrackBackground.Color; set => TrackBackground.Color = value; }
        public Color FocusedIndicatorColor { get => _focus; set => FocusedIndicator.StrokeColor = _focus = value; }
    }

    public class ScrollBarVisual : InteractiveGue
    {
        const float Arrow = 24;

        public ScrollBarVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        {
            RenderableComponent = new InvisibleRenderable();
            Parts.Size(this, 24, 200);
            UpButtonInstance = new ButtonVisual(true, true);
            UpButtonIcon = Icon(UpButtonInstance);
            DownButtonInstance = new ButtonVisual(true, true);
            DownButtonIcon = Icon(DownButtonInstance);
            ThumbContainer = new ContainerRuntime();
            AddChild(ThumbContainer);
            TrackInstance = Parts.Plate(ThumbContainer, Styling.ActiveStyle.NineSlice.Panel, Palette.Track);
            ThumbInstance = new ButtonVisual(true, true);
            ThumbContainer.AddChild(ThumbInstance);
            States = new ScrollBarStates(Orient);
            Orient(false);
            if (tryCreateFormsObject) new ScrollBar(this);
        }

        public ButtonVisual UpButtonInstance { get; }
        public ButtonVisual DownButtonInstance { get; }
        public SpriteRuntime UpButtonIcon { get; }
        public SpriteRuntime DownButtonIcon { get; }

        /// <summary>The lane between the arrows; holds the track and the thumb.</summary>
        public ContainerRuntime ThumbContainer { get; }

        public NineSliceRuntime TrackInstance { get; }
        public ButtonVisual ThumbInstance { get; }
        public ScrollBarStates States { get; }
        public ScrollBar FormsControl => FormsControlAsObject as ScrollBar;

        public Color TrackBackgroundColor { get => TrackInstance.Color; set => TrackInstance.Color = value; }

        SpriteRuntime Icon(ButtonVisual button)
        {
            AddChild(button);
            var icon = new SpriteRuntime
            {
                Texture = StockTextures.Arrow, Width = 12, Height = 12, XUnits = GeneralUnitType.PixelsFromMiddle, XOrigin = HorizontalAlignment.Center,
                YUnits = GeneralUnitType.PixelsFromMiddle, YOrigin = VerticalAlignment.Center, HasEvents = false,
            };
            button.AddChild(icon);
            return icon;
        }

        /// <summary>Lays the arrows at the two ends of the axis and the thumb lane between them.</summary>
        void Orient(bool horizontal)
        {
            foreach (var (button, first) in new[] { (UpButtonInstance, true), (DownButtonInstance, false) })
            {
                var (along, across) = first
                    ? (GeneralUnitType.PixelsFromSmall, GeneralUnitType.PixelsFromMiddle)
                    : (GeneralUnitType.PixelsFromLarge, GeneralUnitType.PixelsFromMiddle);
                if (horizontal)
                {
                    (button.XUnits, button.XOrigin, button.X, button.Width, button.WidthUnits) = (along, first ? HorizontalAlignment.Left : HorizontalAlignment.Right, 0, Arrow, DimensionUnitType.Absolute);
                    (button.YUnits, button.YOrigin, button.Y, button.Height, button.HeightUnits) = (across, VerticalAlignment.Center, 0, 0, DimensionUnitType.RelativeToParent);
                }
                else
                {
                    (button.YUnits, button.YOrigin, button.Y, button.Height, button.HeightUnits) = (along, first ? VerticalAlignment.Top : VerticalAlignment.Bottom, 0, Arrow, DimensionUnitType.Absolute);
                    (button.XUnits, button.XOrigin, button.X, button.Width, button.WidthUnits) = (across, HorizontalAlignment.Center, 0, 0, DimensionUnitType.RelativeToParent);
                }
            }
            UpButtonIcon.Rotation = horizontal ? 90 : 0;
            DownButtonIcon.Rotation = horizontal ? 270 : 180;
            var lane = ThumbContainer;
            (lane.XUnits, lane.XOrigin, lane.X, lane.YUnits, lane.YOrigin, lane.Y) =
                (GeneralUnitType.PixelsFromMiddle, HorizontalAlignment.Center, 0, GeneralUnitType.PixelsFromMiddle, VerticalAlignment.Center, 0);
            (lane.WidthUnits, lane.HeightUnits) = (DimensionUnitType.RelativeToParent, DimensionUnitType.RelativeToParent);
            (lane.Width, lane.Height) = horizontal ? (-2 * Arrow, 0f) : (0f, -2 * Arrow);
        }
    }

    public class ScrollViewerVisual : InteractiveGue
    {
        const float BarThickness = 24;
        Color _background = Palette.Field, _focus = Palette.Focus;

        public ScrollViewerVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        {
            RenderableComponent = new InvisibleRenderable();
            Parts.Size(this, 200, 200);
            Background = Parts.Plate(this, Styling.ActiveStyle.NineSlice.Bordered, _background);
            ClipContainer = new ContainerRuntime { ClipsChildren = true };
            ClipContainer.Dock(Wireframe.Dock.Fill);
            AddChild(ClipContainer);
            InnerPanel = new ContainerRuntime { WidthUnits = DimensionUnitType.RelativeToParent, HeightUnits = DimensionUnitType.RelativeToChildren, ChildrenLayout = Managers.ChildrenLayout.TopToBottomStack };
            ClipContainer.AddChild(InnerPanel);
            VerticalScrollBar = new ScrollBar { IsVisible = false };
            var v = VerticalScrollBar.Visual;
            (v.XUnits, v.XOrigin, v.Width, v.WidthUnits, v.Height, v.HeightUnits) = (GeneralUnitType.PixelsFromLarge, HorizontalAlignment.Right, BarThickness, DimensionUnitType.Absolute, -BarThickness, DimensionUnitType.RelativeToParent);
            AddChild(v);
            HorizontalScrollBar = new ScrollBar { Orientation = Orientation.Horizontal, IsVisible = false };
            var h = HorizontalScrollBar.Visual;
            (h.YUnits, h.YOrigin, h.Height, h.HeightUnits, h.Width, h.WidthUnits) = (GeneralUnitType.PixelsFromLarge, VerticalAlignment.Bottom, BarThickness, DimensionUnitType.Absolute, -BarThickness, DimensionUnitType.RelativeToParent);
            AddChild(h);
            FocusedIndicator = Parts.Outline(this, _focus);
            if (tryCreateFormsObject) new ScrollViewer(this);
        }

        public NineSliceRuntime Background { get; }
        internal ContainerRuntime ClipContainer { get; }
        internal ContainerRuntime InnerPanel { get; }
        internal ScrollBar VerticalScrollBar { get; }
        internal ScrollBar HorizontalScrollBar { get; }
        internal RectangleRuntime FocusedIndicator { get; }

        public Color BackgroundColor { get => _background; set => Background.Color = _background = value; }
        public Color FocusedIndicatorColor { get => _focus; set => FocusedIndicator.StrokeColor = _focus = value; }
    }

    public class ComboBoxVisual : InteractiveGue
    {
        Color _background = Palette.Field, _foreground = Palette.Text, _focus = Palette.Focus;

        public ComboBoxVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        {
            RenderableComponent = new InvisibleRenderable();
            Parts.Size(this, 160, 32);
            Background = Parts.Plate(this, Styling.ActiveStyle.NineSlice.Bordered, _background);
            TextInstance = Parts.Caption(this, 6, false);
            (TextInstance.Width, TextInstance.WidthUnits) = (-30, DimensionUnitType.RelativeToParent);
            DropdownIndicator = new SpriteRuntime
            {
                Texture = StockTextures.Arrow, Rotation = 180, Width = 12, Height = 12, XUnits = GeneralUnitType.PixelsFromLarge, XOrigin = HorizontalAlignment.Right,
                X = -8, YUnits = GeneralUnitType.PixelsFromMiddle, YOrigin = VerticalAlignment.Center, HasEvents = false,
            };
            AddChild(DropdownIndicator);
            FocusedIndicator = Parts.Outline(this, _focus);
            if (tryCreateFormsObject) new ComboBox(this);
        }

        public NineSliceRuntime Background { get; }
        public TextRuntime TextInstance { get; }
        public SpriteRuntime DropdownIndicator { get; }
        internal RectangleRuntime FocusedIndicator { get; }

        public Color BackgroundColor { get => _background; set => Background.Color = _background = value; }
        public Color ForegroundColor { get => _foreground; set => TextInstance.Color = _foreground = value; }
        public Color DropdownIndicatorColor { set => DropdownIndicator.Color = value; }
        public Color FocusedIndicatorColor { get => _focus; set => FocusedIndicator.StrokeColor = _focus = value; }
    }

    public class ListBoxVisual : InteractiveGue
    {
        Color _background = Palette.Field, _focus = Palette.Focus;

        public ListBoxVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        {
            RenderableComponent = new InvisibleRenderable();
            (Width, Height, HeightUnits) = (160, 2, DimensionUnitType.RelativeToChildren);
            Background = Parts.Plate(this, Styling.ActiveStyle.NineSlice.Bordered, _background);
            InnerPanel = new ContainerRuntime
            {
                X = 2, Y = 2, Width = -4, WidthUnits = DimensionUnitType.RelativeToParent, HeightUnits = DimensionUnitType.RelativeToChildren,
                ChildrenLayout = Managers.ChildrenLayout.TopToBottomStack,
            };
            AddChild(InnerPanel);
            FocusedIndicator = Parts.Outline(this, _focus);
            if (tryCreateFormsObject) new ListBox(this);
        }

        public NineSliceRuntime Background { get; }
        internal ContainerRuntime InnerPanel { get; }
        internal RectangleRuntime FocusedIndicator { get; }

        public Color BackgroundColor { get => _background; set => Background.Color = _background = value; }
        public Color FocusedIndicatorColor { get => _focus; set => FocusedIndicator.StrokeColor = _focus = value; }
    }

    public class ListBoxItemVisual : InteractiveGue
    {
        Color _background = Palette.Item, _highlighted = Palette.ItemHover, _selected = Palette.ItemSelected, _focus = Palette.Focus;

        public ListBoxItemVisual(bool fullInstantiation = true, bool tryCreateFormsObject = true)
        {
            RenderableComponent = new InvisibleRenderable();
            (Width, WidthUnits, Height) = (0, DimensionUnitType.RelativeToParent, 28);
            Background = Parts.Plate(this, Styling.ActiveStyle.NineSlice.Panel, _background);
            TextInstance = Parts.Caption(this, 6, false);
            FocusedIndicator = Parts.Outline(this, _focus);
            ItemCategory = new StateSaveCategory(Look, "Enabled", "Disabled", "Highlighted", "Selected");
            if (tryCreateFormsObject) new ListBoxItem(this);
        }

        public NineSliceRuntime Background { get; }
        internal TextRuntime TextInstance { get; }
        internal RectangleRuntime FocusedIndicator { get; }
        internal StateSaveCategory ItemCategory { get; }

        public Color ForegroundColor { get => TextInstance.Color; set => TextInstance.Color = value; }
        public Color HighlightedBackgroundColor { get => _highlighted; set => _highlighted = value; }
        public Color SelectedBackgroundColor { get => _selected; set => _selected = value; }
        public Color FocusedIndicatorColor { get => _focus; set => FocusedIndicator.StrokeColor = _focus = value; }

        void Look(string state) =>
            Background.Color = state == "Highlighted" ? _highlighted : state == "Selected" ? _selected : _background;
    }
}
