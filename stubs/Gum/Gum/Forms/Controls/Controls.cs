// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): buttons, labels, panels,
// windows, check boxes and radio buttons.
using System;
using System.Collections.Generic;
using Gum.DataTypes;
using Gum.Forms.DefaultVisuals.V3;
using Gum.GueDeriving;
using Gum.Wireframe;

namespace Gum.Forms.Controls
{
    public class Button : FrameworkElement
    {
        public Button() => Attach(CreateVisual(() => new ButtonVisual(true, false)));

        internal Button(InteractiveGue visual) => Attach(visual);

        public string Text
        {
            get => (Visual as ButtonVisual)?.TextInstance.Text;
            set { if (Visual is ButtonVisual v) v.TextInstance.Text = value; }
        }

        /// <summary>A primary press and release over the enabled button.</summary>
        public event EventHandler Click;

        internal override bool HandleClick()
        {
            if (IsEnabled) Click?.Invoke(this, EventArgs.Empty);
            return true;
        }

        internal override StateSaveCategory StateCategory => (Visual as ButtonVisual)?.ButtonCategory;

        internal override string StateName()
        {
            string focused = IsFocused ? "Focused" : "";
            return !IsEnabled ? "Disabled" + focused : IsPushed && IsHovered ? "Pushed" : IsHovered ? "Highlighted" + focused : IsFocused ? "Focused" : "Enabled";
        }
    }

    /// <summary>A text; its visual is the TextRuntime that shows it.</summary>
    public class Label : FrameworkElement
    {
        public Label() => Attach(CreateVisual(() => new TextRuntime()));

        public TextRuntime TextComponent => Visual as TextRuntime;

        public string Text
        {
            get => TextComponent?.Text;
            set { if (TextComponent != null) TextComponent.Text = value; }
        }
    }

    /// <summary>A plain container, sized by its children until given a size.</summary>
    public class Panel : FrameworkElement
    {
        public Panel() => Attach(CreateVisual(() => new ContainerRuntime
        {
            WidthUnits = DimensionUnitType.RelativeToChildren,
            HeightUnits = DimensionUnitType.RelativeToChildren,
        }));
    }

    public class ToggleButton : FrameworkElement
    {
        bool? _isChecked = false;

        internal ToggleButton() { }

        /// <summary>Raises Checked or Unchecked when it changes, whoever changes it.</summary>
        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnCheckedChanged();
                if (value == true) Checked?.Invoke(this, EventArgs.Empty);
                else Unchecked?.Invoke(this, EventArgs.Empty);
                UpdateState();
            }
        }

        public string Text
        {
            get => TextInstance?.Text;
            set { if (TextInstance != null) TextInstance.Text = value; }
        }

        public event EventHandler Checked;
        public event EventHandler Unchecked;

        internal virtual TextRuntime TextInstance => null;

        internal virtual void OnCheckedChanged() { }

        internal override bool HandleClick()
        {
            if (IsEnabled) IsChecked = IsChecked != true;
            return true;
        }

        internal override string StateName() =>
            (!IsEnabled ? "Disabled" : IsPushed && IsHovered ? "Pushed" : IsHovered ? "Highlighted" : "Enabled") + (IsChecked == true ? "On" : "Off");
    }

    public class CheckBox : ToggleButton
    {
        public CheckBox() => Attach(CreateVisual(() => new CheckBoxVisual(true, false)));

        internal CheckBox(InteractiveGue visual) => Attach(visual);

        internal override TextRuntime TextInstance => (Visual as CheckBoxVisual)?.TextInstance;

        internal override StateSaveCategory StateCategory => (Visual as CheckBoxVisual)?.CheckboxCategory;
    }

    /// <summary>Checking one unchecks the others of its group: same GroupName under the same parent.</summary>
    public class RadioButton : ToggleButton
    {
        static readonly object NoParent = new();
        string _groupName = "";

        /// <summary>Groups by container (the parent visual, or a shared key for parentless buttons), then by name.</summary>
        public static Dictionary<object, Dictionary<string, List<RadioButton>>> RadioButtonDictionary { get; } = new();

        public RadioButton(string groupName)
        {
            Attach(CreateVisual(() => new RadioButtonVisual(true, false)));
            GroupName = groupName;
        }

        internal RadioButton(InteractiveGue visual)
        {
            Attach(visual);
            GroupName = "";
        }

        /// <summary>Setting (re)registers the button under its current parent.</summary>
        public string GroupName
        {
            get => _groupName;
            set
            {
                _groupName = value ?? "";
                Register();
            }
        }

        void Register()
        {
            foreach (var byName in RadioButtonDictionary.Values)
                foreach (var list in byName.Values) list.Remove(this);
            object container = Visual.Parent ?? NoParent;
            if (!RadioButtonDictionary.TryGetValue(container, out var groups)) RadioButtonDictionary[container] = groups = new();
            if (!groups.TryGetValue(_groupName, out var members)) groups[_groupName] = members = new();
            members.Add(this);
        }

        internal override void OnCheckedChanged()
        {
            if (IsChecked != true) return;
            Register();
            foreach (var other in RadioButtonDictionary[Visual.Parent ?? NoParent][_groupName].ToArray())
                if (other != this) other.IsChecked = false;
        }

        internal override bool HandleClick()
        {
            if (IsEnabled) IsChecked = true;
            return true;
        }

        internal override TextRuntime TextInstance => (Visual as RadioButtonVisual)?.TextInstance;

        internal override StateSaveCategory StateCategory => (Visual as RadioButtonVisual)?.RadioButtonCategory;
    }
}

namespace Gum.Forms
{
    /// <summary>A panel with a title bar; children are added to the window's visual.</summary>
    public class Window : Controls.FrameworkElement
    {
        public Window() => Attach(CreateVisual(() => new DefaultVisuals.V3.WindowVisual(true, false)));

        internal Window(InteractiveGue visual) => Attach(visual);

        /// <summary>Kept for the client; this stand-in offers no resizing by dragging.</summary>
        public ResizeMode ResizeMode { get; set; }
    }
}
