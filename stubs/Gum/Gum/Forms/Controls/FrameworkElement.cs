// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): the base of the forms
// controls - visual creation from templates, geometry forwarding, focus, visual states and mouse routing.
using System;
using System.Collections.Generic;
using Gum.DataTypes;
using Gum.Forms.DefaultVisuals.V3;
using Gum.Wireframe;
using Microsoft.Xna.Framework.Input;
using MonoGameGum.Input;

namespace Gum.Forms.Controls
{
    /// <summary>Builds a control's visual; the bool says whether the visual should make its own control.</summary>
    public class VisualTemplate
    {
        readonly Func<object, bool, GraphicalUiElement> _create;

        public VisualTemplate(Func<object, bool, GraphicalUiElement> create) => _create = create;

        internal GraphicalUiElement CreateContent(object context, bool createFormsInternally) => _create(context, createFormsInternally);
    }

    public class FrameworkElement
    {
        static FrameworkElement _focused;
        static List<FrameworkElement> _hovered = new(), _pressed = new();
        static FrameworkElement _captured;
        static GraphicalUiElement _lastOver;
        static KeyboardState _previousKeys;

        bool _enabled = true;
        internal bool IsHovered, IsPushed;

        /// <summary>Visual factories by control type; a control without one gets its stock visual.</summary>
        public static Dictionary<Type, VisualTemplate> DefaultFormsTemplates { get; } = new();

        /// <summary>
        /// In this stub FrameworkElement can only be created from inside its own assembly. Gum's
        /// FrameworkElement has public constructors, including one that takes an existing visual.
        /// </summary>
        internal FrameworkElement() { }

        public InteractiveGue Visual { get; private set; }

        /// <summary>The registered template for this control type (or the nearest base type), else the stock visual.</summary>
        internal InteractiveGue CreateVisual(Func<InteractiveGue> stock)
        {
            for (var t = GetType(); t != null && t != typeof(FrameworkElement); t = t.BaseType)
                if (DefaultFormsTemplates.TryGetValue(t, out var template) && template.CreateContent(this, false) is InteractiveGue made)
                    return made;
            return stock();
        }

        internal void Attach(InteractiveGue visual)
        {
            Visual = visual;
            visual.FormsControlAsObject = this;
            OnVisualAttached();
            UpdateState();
        }

        internal virtual void OnVisualAttached() { }

        public string Name { get => Visual.Name; set => Visual.Name = value; }
        public float X { get => Visual.X; set => Visual.X = value; }
        public float Y { get => Visual.Y; set => Visual.Y = value; }

        /// <summary>Setting a width on a control sized by its content makes it that many pixels.</summary>
        public float Width
        {
            get => Visual.Width;
            set
            {
                Visual.Width = value;
                if (Visual.WidthUnits == DimensionUnitType.RelativeToChildren) Visual.WidthUnits = DimensionUnitType.Absolute;
            }
        }

        public float Height
        {
            get => Visual.Height;
            set
            {
                Visual.Height = value;
                if (Visual.HeightUnits == DimensionUnitType.RelativeToChildren) Visual.HeightUnits = DimensionUnitType.Absolute;
            }
        }

        public DimensionUnitType WidthUnits { get => Visual.WidthUnits; set => Visual.WidthUnits = value; }
        public DimensionUnitType HeightUnits { get => Visual.HeightUnits; set => Visual.HeightUnits = value; }
        public float AbsoluteLeft => Visual.GetAbsoluteRect().X;
        public float AbsoluteTop => Visual.GetAbsoluteRect().Y;
        public float ActualWidth => Visual.GetAbsoluteWidth();
        public float ActualHeight => Visual.GetAbsoluteHeight();
        public bool IsVisible { get => Visual.Visible; set => Visual.Visible = value; }

        /// <summary>A disabled control takes no clicks or typing and gives up focus.</summary>
        public bool IsEnabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!value && IsFocused) IsFocused = false;
                UpdateState();
            }
        }

        public bool IsFocused
        {
            get => _focused == this;
            set
            {
                if (value) Focus(this);
                else if (_focused == this) Focus(null);
            }
        }

        /// <summary>Where AddChild puts children: the visual itself unless the control has an inner panel.</summary>
        internal virtual GraphicalUiElement ContentContainer => Visual;

        public void AddChild(FrameworkElement child) => ContentContainer.AddChild(child.Visual);

        public void AddChild(GraphicalUiElement child) => ContentContainer.AddChild(child);

        public void AddToRoot() => GumService.Default.Root.AddChild(Visual);

        public void RemoveFromRoot()
        {
            if (Visual.Parent == GumService.Default.Root) Visual.Parent = null;
        }

        public void Dock(Wireframe.Dock dock) => Visual.Dock(dock);

        public void Anchor(Wireframe.Anchor anchor) => Visual.Anchor(anchor);

        /// <summary>Runs the visual's state for the control's current enabled/pushed/hover/focus/check condition.</summary>
        public void UpdateState()
        {
            var category = StateCategory;
            if (category == null) return;
            (category.Find(StateName()) ?? category.Find("Enabled"))?.Apply?.Invoke();
        }

        internal virtual StateSaveCategory StateCategory => null;

        internal virtual string StateName() =>
            !IsEnabled ? "Disabled" : IsPushed && IsHovered ? "Pushed" : IsHovered ? "Highlighted" : IsFocused ? "Focused" : "Enabled";

        internal virtual bool IsFocusable => false;

        /// <summary>A primary press on the control; true captures the mouse for HandleDrag until release.</summary>
        internal virtual bool HandlePush(Cursor cursor) => false;

        internal virtual void HandleDrag(Cursor cursor) { }

        /// <summary>A press and release over the control; true when the control used it.</summary>
        internal virtual bool HandleClick() => false;

        internal virtual bool HandleWheel(float notches) => false;

        internal virtual void HandleKeys(KeyboardState keys, KeyboardState previous, IEnumerable<char> typed, float seconds) { }

        /// <summary>Per-frame upkeep of a shown control (caret, scroll bars, thumbs).</summary>
        internal virtual void Tick(float seconds) { }

        internal virtual void OnFocusChanged() => UpdateState();

        internal static void Focus(FrameworkElement element)
        {
            if (_focused == element) return;
            var old = _focused;
            _focused = element;
            InteractiveGue.CurrentInputReceiver = element != null && element.IsFocusable ? element : null;
            old?.OnFocusChanged();
            element?.OnFocusChanged();
        }

        /// <summary>Moves focus to the next shown, enabled focusable control within the same parent container;
        /// a control placed straight on the root keeps focus.</summary>
        internal void FocusNext()
        {
            if (Visual.Parent == null || Visual.Parent == GumService.Default.Root) return;
            var all = new List<FrameworkElement>();
            void Walk(GraphicalUiElement e)
            {
                if (!e.Visible) return;
                if (e.FormsControlAsObject is FrameworkElement { IsFocusable: true, IsEnabled: true } f && f.Visual == e) all.Add(f);
                foreach (var c in e.Children) Walk(c);
            }
            Walk(Visual.Parent);
            if (all.Count > 0) Focus(all[(all.IndexOf(this) + 1) % all.Count]);
        }

        static List<FrameworkElement> ControlsAt(GraphicalUiElement over)
        {
            var chain = new List<FrameworkElement>();
            for (var v = over; v != null; v = v.Parent)
                if (v.FormsControlAsObject is FrameworkElement f && f.Visual == v) chain.Add(f);
            return chain;
        }

        /// <summary>Once per frame: hover and push states, clicks, drags, the wheel, keys for the focused control, upkeep.</summary>
        internal static void UpdateInput(Cursor cursor, KeyboardState keys, IEnumerable<char> typed, float seconds)
        {
            var over = cursor.VisualOver;
            var chain = ControlsAt(over);
            if (over != _lastOver)
            {
                var old = new HashSet<GraphicalUiElement>();
                for (var v = _lastOver; v != null; v = v.Parent) old.Add(v);
                for (var v = over; v != null; v = v.Parent)
                    if (!old.Contains(v) && v is InteractiveGue { HasEvents: true } g) g.RaiseRollOn();
                _lastOver = over;
            }
            foreach (var c in _hovered)
                if (!chain.Contains(c)) { c.IsHovered = false; c.UpdateState(); }
            foreach (var c in chain)
                if (!c.IsHovered) { c.IsHovered = true; c.UpdateState(); }
            _hovered = chain;

            if (cursor.PrimaryPush)
            {
                for (var v = over; v != null; v = v.Parent)
                    if (v is InteractiveGue { HasEvents: true } g) g.RaisePush();
                ComboBox.CloseDropDownsOutside(chain);
                Focus(chain.Find(c => c.IsFocusable && c.IsEnabled));
                _pressed = chain;
                _captured = null;
                foreach (var c in chain)
                {
                    if (!c.IsEnabled) continue;
                    c.IsPushed = true;
                    c.UpdateState();
                    if (c.HandlePush(cursor)) { _captured = c; break; }
                }
            }
            if (cursor.PrimaryDown) _captured?.HandleDrag(cursor);
            if (cursor.PrimaryClick)
            {
                var pressed = _pressed;
                _pressed = new List<FrameworkElement>();
                _captured = null;
                foreach (var c in pressed) { c.IsPushed = false; c.UpdateState(); }
                foreach (var c in chain)
                    if (pressed.Contains(c) && c.IsEnabled && c.Visual.IsShown() && c.HandleClick()) break;
            }
            if (cursor.ScrollWheelChange != 0)
                foreach (var c in chain)
                    if (c.IsEnabled && c.HandleWheel(cursor.ScrollWheelChange)) break;

            if (_focused != null && (!_focused.IsEnabled || !_focused.Visual.IsShown())) Focus(null);
            _focused?.HandleKeys(keys, _previousKeys, typed, seconds);
            _previousKeys = keys;
            Tick(GumService.Default.Root, seconds);
        }

        static void Tick(GraphicalUiElement element, float seconds)
        {
            if (!element.Visible) return;
            if (element.FormsControlAsObject is FrameworkElement f && f.Visual == element) f.Tick(seconds);
            for (int i = 0; i < element.Children.Count; i++) Tick(element.Children[i], seconds);
        }
    }
}
