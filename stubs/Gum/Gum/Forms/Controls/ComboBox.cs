// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): the combo box with its
// drop-down list, and the scroll viewer.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Gum.Forms.DefaultVisuals.V3;
using Gum.GueDeriving;
using Gum.Wireframe;
using RenderingLibrary;

namespace Gum.Forms.Controls
{
    public class ComboBox : FrameworkElement
    {
        static ComboBox _open;
        int _selectedIndex = -1;
        ListBox _list;

        public ComboBox() => Attach(CreateVisual(() => new ComboBoxVisual(true, false)));

        internal ComboBox(InteractiveGue visual) => Attach(visual);

        public Collection<object> Items { get; } = new();

        /// <summary>-1 for none; a valid index shows that item and raises SelectionChanged.</summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                int index = value >= 0 && value < Items.Count ? value : -1;
                if (index == _selectedIndex) return;
                _selectedIndex = index;
                if (index >= 0) Text = Items[index]?.ToString() ?? "";
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// SelectedObject can only be read in this stub, unlike Gum, where setting it selects the
        /// matching item.
        /// </summary>
        public object SelectedObject => _selectedIndex >= 0 && _selectedIndex < Items.Count ? Items[_selectedIndex] : null;

        /// <summary>The shown caption.</summary>
        public string Text
        {
            get => (Visual as ComboBoxVisual)?.TextInstance.Text;
            set { if (Visual is ComboBoxVisual v) v.TextInstance.Text = value; }
        }

        public bool IsDropDownOpen
        {
            get => _list?.Visual.Parent != null;
            set { if (value) Open(); else Close(); }
        }

        public event EventHandler SelectionChanged;

        internal override bool HandleClick()
        {
            if (IsEnabled) IsDropDownOpen = !IsDropDownOpen;
            return true;
        }

        /// <summary>The list opens under the box (above it when there is no room), on top of everything in the root.</summary>
        void Open()
        {
            _list ??= new ListBox { Picked = index => { SelectedIndex = index; Close(); } };
            _list.SetItems(Items, _selectedIndex);
            var box = Visual.GetAbsoluteRect();
            var list = _list.Visual;
            (list.X, list.Y, list.Width) = (box.X, box.Bottom, box.Width);
            GumService.Default.Root.AddChild(list);
            if (box.Bottom + list.GetAbsoluteHeight() > SystemManagers.ScreenBounds.Bottom) list.Y = box.Y - list.GetAbsoluteHeight();
            if (_open != this) _open?.Close();
            _open = this;
        }

        void Close()
        {
            if (_list != null) _list.Visual.Parent = null;
            if (_open == this) _open = null;
        }

        /// <summary>A press anywhere but on the open box or its list closes the list.</summary>
        internal static void CloseDropDownsOutside(List<FrameworkElement> pressed)
        {
            if (_open != null && !pressed.Contains(_open) && !pressed.Contains(_open._list)) _open.Close();
        }
    }

    /// <summary>The list a combo box drops down.</summary>
    public class ListBox : FrameworkElement
    {
        readonly List<ListBoxItem> _items = new();

        public ListBox() => Attach(CreateVisual(() => new ListBoxVisual(true, false)));

        internal ListBox(InteractiveGue visual) => Attach(visual);

        internal Action<int> Picked { get; set; }

        internal void SetItems(IList<object> items, int selected)
        {
            var panel = (Visual as ListBoxVisual)?.InnerPanel ?? (GraphicalUiElement)Visual;
            foreach (var old in _items) old.Visual.Parent = null;
            _items.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                var item = new ListBoxItem { Owner = this, Index = i, IsSelected = i == selected };
                item.Text = items[i]?.ToString() ?? "";
                item.UpdateState();
                panel.AddChild(item.Visual);
                _items.Add(item);
            }
        }
    }

    public class ListBoxItem : FrameworkElement
    {
        public ListBoxItem() => Attach(CreateVisual(() => new ListBoxItemVisual(true, false)));

        internal ListBoxItem(InteractiveGue visual) => Attach(visual);

        internal ListBox Owner { get; set; }
        internal int Index { get; set; }
        internal bool IsSelected { get; set; }

        internal string Text { set { if (Visual is ListBoxItemVisual v) v.TextInstance.Text = value; } }

        internal override StateSaveCategory StateCategory => (Visual as ListBoxItemVisual)?.ItemCategory;

        internal override string StateName() => !IsEnabled ? "Disabled" : IsSelected ? "Selected" : IsHovered ? "Highlighted" : "Enabled";

        internal override bool HandleClick()
        {
            Owner?.Picked?.Invoke(Index);
            return true;
        }
    }

    /// <summary>Children go into an inner panel inside a clipping container; scroll bars show when it overflows.</summary>
    public class ScrollViewer : FrameworkElement
    {
        const float WheelStep = 40;

        public ScrollViewer() => Attach(CreateVisual(() => new ScrollViewerVisual(true, false)));

        internal ScrollViewer(InteractiveGue visual) => Attach(visual);

        ScrollViewerVisual Parts => Visual as ScrollViewerVisual;

        public ContainerRuntime ClipContainer => Parts?.ClipContainer;

        public ContainerRuntime InnerPanel => Parts?.InnerPanel;

        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }

        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }

        /// <summary>Kept for the client; the inner panel is sized by its own units.</summary>
        public SizeMode HorizontalSizeMode { get; set; }

        internal override GraphicalUiElement ContentContainer => (GraphicalUiElement)InnerPanel ?? Visual;

        internal override bool HandleWheel(float notches)
        {
            if (Parts?.VerticalScrollBar is not { IsVisible: true } bar) return false;
            bar.SetValueByUi(bar.Value - notches * WheelStep);
            return true;
        }

        /// <summary>Shows a bar while the inner panel overflows the clip container, and scrolls the panel by its value.</summary>
        internal override void Tick(float seconds)
        {
            if (Parts is not { } v) return;
            var clip = v.ClipContainer.GetAbsoluteRect();
            var inner = v.InnerPanel.GetAbsoluteRect();
            Sync(v.VerticalScrollBar, inner.Height - clip.Height, clip.Height);
            Sync(v.HorizontalScrollBar, inner.Width - clip.Width, clip.Width);
            v.InnerPanel.Y = v.VerticalScrollBar.IsVisible ? -(float)v.VerticalScrollBar.Value : 0;
            v.InnerPanel.X = v.HorizontalScrollBar.IsVisible ? -(float)v.HorizontalScrollBar.Value : 0;
        }

        static void Sync(ScrollBar bar, float overflow, float view)
        {
            bar.IsVisible = overflow > 0;
            bar.Maximum = Math.Max(0, overflow);
            (bar.ViewportSize, bar.LargeChange, bar.SmallChange) = (view, view, WheelStep);
        }
    }
}
