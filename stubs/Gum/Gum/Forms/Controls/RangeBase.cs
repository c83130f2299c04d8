// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): range controls - sliders and
// scroll bars with arrows, track paging and thumb dragging.
using System;
using Gum.Converters;
using Gum.DataTypes;
using Gum.Forms.Controls.Primitives;
using Gum.Forms.DefaultVisuals.V3;
using Gum.Wireframe;
using MonoGameGum.Input;
using RenderingLibrary.Graphics;

namespace Gum.Forms.Controls.Primitives
{
    public class RangeBase : FrameworkElement
    {
        double _minimum, _maximum = 100, _value;

        internal RangeBase() { }

        public double Minimum { get => _minimum; set { _minimum = value; _value = Coerce(_value); PlaceThumb(); } }
        public double Maximum { get => _maximum; set { _maximum = value; _value = Coerce(_value); PlaceThumb(); } }

        /// <summary>Held within Minimum..Maximum (at Minimum when the range is inverted).</summary>
        public double Value { get => _value; set { _value = Coerce(value); PlaceThumb(); } }

        public double SmallChange { get; set; } = 1;
        public double LargeChange { get; set; } = 10;

        /// <summary>Raised when the user (not code) changes the value.</summary>
        public event EventHandler ValueChangedByUi;

        double Coerce(double v) => Math.Max(_minimum, Math.Min(_maximum, v));

        /// <summary>
        /// This stub has only ValueChangedByUi. Gum's RangeBase also has a ValueChanged event that
        /// is raised for any change of Value, including changes made through code, and that event
        /// does not exist here.
        /// </summary>
        internal void SetValueByUi(double value)
        {
            double old = _value;
            Value = value;
            if (_value != old) ValueChangedByUi?.Invoke(this, EventArgs.Empty);
        }

        internal virtual void PlaceThumb() { }

        internal override void Tick(float seconds) => PlaceThumb();

        /// <summary>Fraction 0..1 of the value within the range.</summary>
        internal double Fraction => _maximum > _minimum ? (_value - _minimum) / (_maximum - _minimum) : 0;
    }
}

namespace Gum.Forms.Controls
{
    public class Slider : RangeBase
    {
        float _grab;

        public Slider() => Attach(CreateVisual(() => new SliderVisual(true, false)));

        /// <summary>
        /// This constructor is internal in this stub, so code outside the assembly cannot wrap an
        /// existing visual in a Slider. Gum's controls expose a public constructor that takes an
        /// InteractiveGue.
        /// </summary>
        internal Slider(InteractiveGue visual) => Attach(visual);

        /// <summary>A press on the track jumps the thumb there (else it pages by LargeChange).</summary>
        public bool IsMoveToPointEnabled { get; set; }

        public bool IsSnapToTickEnabled { get; set; }

        public double TicksFrequency { get; set; } = 1;

        SliderVisual Parts => Visual as SliderVisual;

        internal override bool HandlePush(Cursor cursor)
        {
            if (Parts is not { } v) return false;
            var thumb = v.ThumbInstance?.GetAbsoluteRect();
            if (thumb is { } t && t.Contains(cursor.X, cursor.Y)) { _grab = cursor.X - (t.X + t.Width / 2); return true; }
            if (IsMoveToPointEnabled) { _grab = 0; SetValueByUi(Snap(ValueAt(cursor.X))); return true; }
            SetValueByUi(Snap(Value + (ValueAt(cursor.X) > Value ? LargeChange : -LargeChange)));
            return false;
        }

        internal override void HandleDrag(Cursor cursor) => SetValueByUi(Snap(ValueAt(cursor.X - _grab)));

        double ValueAt(float x)
        {
            var track = Parts.TrackInstance.GetAbsoluteRect();
            double f = track.Width > 0 ? Math.Clamp((x - track.X) / track.Width, 0, 1) : 0;
            return Minimum + f * (Maximum - Minimum);
        }

        double Snap(double v) => IsSnapToTickEnabled && TicksFrequency > 0
            ? Minimum + Math.Round((v - Minimum) / TicksFrequency) * TicksFrequency
            : v;

        internal override void PlaceThumb()
        {
            if (Parts?.ThumbInstance is not { } thumb) return;
            (thumb.XUnits, thumb.XOrigin) = (GeneralUnitType.PixelsFromSmall, HorizontalAlignment.Center);
            thumb.X = (float)(Fraction * Parts.TrackInstance.GetAbsoluteWidth());
        }
    }

    public class ScrollBar : RangeBase
    {
        const float MinThumb = 16;
        Orientation _orientation = Orientation.Vertical;
        float _grab;

        public ScrollBar() => Attach(CreateVisual(() => new ScrollBarVisual(true, false)));

        internal ScrollBar(InteractiveGue visual) => Attach(visual);

        /// <summary>Setting runs the visual's orientation state.</summary>
        public Orientation Orientation
        {
            get => _orientation;
            set { _orientation = value; ApplyOrientation(); }
        }

        /// <summary>The visible share of the content, in value units; sizes the thumb.</summary>
        public double ViewportSize { get; set; } = 10;

        ScrollBarVisual Parts => Visual as ScrollBarVisual;
        bool Horizontal => _orientation == Orientation.Horizontal;

        internal override void OnVisualAttached()
        {
            if (Parts is not { } v) return;
            if (v.UpButtonInstance?.FormsControl is { } up) up.Click += (_, _) => SetValueByUi(Value - SmallChange);
            if (v.DownButtonInstance?.FormsControl is { } down) down.Click += (_, _) => SetValueByUi(Value + SmallChange);
            ApplyOrientation();
        }

        void ApplyOrientation()
        {
            if (Parts is not { } v) return;
            (Horizontal ? v.States.OrientationStates.Horizontal : v.States.OrientationStates.Vertical).Apply?.Invoke();
            PlaceThumb();
        }

        internal override bool HandlePush(Cursor cursor)
        {
            if (Parts is not { } v) return false;
            var thumb = v.ThumbInstance.GetAbsoluteRect();
            var lane = v.ThumbContainer.GetAbsoluteRect();
            float at = Horizontal ? cursor.X : cursor.Y;
            if (thumb.Contains(cursor.X, cursor.Y)) { _grab = at - (Horizontal ? thumb.X : thumb.Y); return true; }
            if (lane.Contains(cursor.X, cursor.Y))
                SetValueByUi(Value + (at > (Horizontal ? thumb.X : thumb.Y) ? LargeChange : -LargeChange));
            return false;
        }

        internal override void HandleDrag(Cursor cursor)
        {
            var lane = Parts.ThumbContainer.GetAbsoluteRect();
            float length = Horizontal ? lane.Width : lane.Height, thumb = ThumbLength(length);
            float at = (Horizontal ? cursor.X - lane.X : cursor.Y - lane.Y) - _grab;
            if (length - thumb > 0) SetValueByUi(Minimum + Math.Clamp(at / (length - thumb), 0, 1) * (Maximum - Minimum));
        }

        float ThumbLength(float lane)
        {
            double range = Math.Max(0, Maximum - Minimum);
            double share = ViewportSize > 0 ? ViewportSize / (range + ViewportSize) : 1;
            return Math.Min(lane, Math.Max(MinThumb, (float)(lane * share)));
        }

        internal override void PlaceThumb()
        {
            if (Parts?.ThumbInstance is not { } thumb) return;
            var lane = Parts.ThumbContainer.GetAbsoluteRect();
            float length = Horizontal ? lane.Width : lane.Height, size = ThumbLength(length);
            float offset = (float)(Fraction * (length - size));
            (thumb.XUnits, thumb.YUnits, thumb.XOrigin, thumb.YOrigin) = (GeneralUnitType.PixelsFromSmall, GeneralUnitType.PixelsFromSmall, HorizontalAlignment.Left, VerticalAlignment.Top);
            if (Horizontal)
                (thumb.X, thumb.Y, thumb.Width, thumb.Height, thumb.WidthUnits, thumb.HeightUnits) = (offset, 0, size, 0, DimensionUnitType.Absolute, DimensionUnitType.RelativeToParent);
            else
                (thumb.X, thumb.Y, thumb.Width, thumb.Height, thumb.WidthUnits, thumb.HeightUnits) = (0, offset, 0, size, DimensionUnitType.RelativeToParent, DimensionUnitType.Absolute);
        }
    }
}
