// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): editable text fields -
// caret, selection, typing, editing keys, wrapping and the password mask.
using System;
using System.Collections.Generic;
using Gum.Converters;
using Gum.DataTypes;
using Gum.Forms.DefaultVisuals.V3;
using Gum.Forms.Input;
using Gum.Wireframe;
using Microsoft.Xna.Framework.Input;
using MonoGameGum.Input;
using RenderingLibrary.Graphics;
using XnaKeys = Microsoft.Xna.Framework.Input.Keys;

namespace Gum.Forms.Controls
{
    public class TextBoxBase : FrameworkElement
    {
        const float RepeatDelay = 0.45f, RepeatInterval = 0.04f;
        static readonly Input.Keys[] EditKeys =
        {
            Input.Keys.Back, Input.Keys.Delete, Input.Keys.Left, Input.Keys.Right, Input.Keys.Up, Input.Keys.Down,
            Input.Keys.Home, Input.Keys.End, Input.Keys.Enter, Input.Keys.Tab,
        };

        string _value = "";
        int _caret, _dragAnchor;
        bool _acceptsReturn;
        TextWrapping _wrapping;
        float _blink, _repeatTimer;
        Input.Keys? _repeatKey;
        float _restX, _restY;

        internal TextBoxBase() { }

        internal TextBoxBaseVisual BoxVisual => Visual as TextBoxBaseVisual;

        /// <summary>The edited string (the password for a password box).</summary>
        internal string Value
        {
            get => _value;
            set
            {
                value ??= "";
                if (value == _value) return;
                _value = value;
                _caret = Math.Clamp(_caret, 0, _value.Length);
                ShowValue();
                OnValueChanged();
            }
        }

        internal virtual void OnValueChanged() { }

        internal virtual string DisplayText => _value;

        public bool AcceptsReturn
        {
            get => _acceptsReturn;
            set { _acceptsReturn = value; LayoutText(); }
        }

        /// <summary>Tab is left to KeyDown handlers instead of moving focus.</summary>
        public bool AcceptsTab { get; set; }

        public bool IsReadOnly { get; set; }

        public int? MaxLength { get; set; }

        public TextWrapping TextWrapping
        {
            get => _wrapping;
            set { _wrapping = value; LayoutText(); }
        }

        public string Placeholder
        {
            get => BoxVisual?.PlaceholderTextInstance.Text;
            set { if (BoxVisual is { } v) v.PlaceholderTextInstance.Text = value; }
        }

        public int CaretIndex
        {
            get => _caret;
            set { _caret = Math.Clamp(value, 0, _value.Length); PlaceCaret(true); }
        }

        public int SelectionStart { get; set; }

        public int SelectionLength { get; set; }

        /// <summary>Raised for the edit keys while the box has focus.</summary>
        public event EventHandler<KeyEventArgs> KeyDown;

        /// <summary>Raised after a user edit (typing, backspace, delete), not for writes through code.</summary>
        public event EventHandler TextChangedByUi;

        internal override bool IsFocusable => true;

        internal override StateSaveCategory StateCategory => BoxVisual?.TextboxCategory;

        internal override string StateName() => !IsEnabled ? "Disabled" : IsFocused ? "Selected" : IsHovered ? "Highlighted" : "Enabled";

        internal override void OnVisualAttached()
        {
            if (BoxVisual is not { } v) return;
            (_restX, _restY) = (v.TextInstance.X, v.TextInstance.Y);
            ShowValue();
        }

        internal override void OnFocusChanged()
        {
            base.OnFocusChanged();
            _blink = 0;
            if (!IsFocused) SelectionLength = 0;
            PlaceCaret(false);
        }

        void ShowValue()
        {
            if (BoxVisual is not { } v) return;
            v.TextInstance.Text = DisplayText;
            v.PlaceholderTextInstance.Visible = _value.Length == 0;
            PlaceCaret(true);
        }

        /// <summary>Multi-line boxes put the text at the top; single-line ones centre it. Wrapping follows TextWrapping.</summary>
        void LayoutText()
        {
            if (BoxVisual is not { } v) return;
            foreach (var t in new[] { v.TextInstance, v.PlaceholderTextInstance })
            {
                (t.YUnits, t.YOrigin, t.Y) = _acceptsReturn
                    ? (GeneralUnitType.PixelsFromSmall, VerticalAlignment.Top, TextBoxBaseVisual.Inset)
                    : (GeneralUnitType.PixelsFromMiddle, VerticalAlignment.Center, 0f);
                (t.WidthUnits, t.Width) = _wrapping == TextWrapping.Wrap
                    ? (DimensionUnitType.RelativeToParent, -2 * TextBoxBaseVisual.Inset)
                    : (DimensionUnitType.RelativeToChildren, 0f);
            }
            _restY = v.TextInstance.Y;
            PlaceCaret(true);
        }

        public virtual void HandleCharEntered(char character)
        {
            if (IsReadOnly || !IsEnabled) return;
            if (character is '\r' or '\n')
            {
                if (!AcceptsReturn) return;
                character = '\n';
            }
            else if (char.IsControl(character) && character != '\t') return;
            var (start, length) = Selection();
            if (MaxLength is int max && _value.Length - length + 1 > max) return;
            Replace(start, length, character.ToString());
        }

        public virtual void HandleBackspace(bool isCtrlDown = false)
        {
            if (IsReadOnly || !IsEnabled) return;
            var (start, length) = Selection();
            if (length > 0) { Replace(start, length, ""); return; }
            if (_caret == 0) return;
            int from = _caret - 1;
            if (isCtrlDown)
            {
                while (from > 0 && char.IsWhiteSpace(_value[from])) from--;
                while (from > 0 && !char.IsWhiteSpace(_value[from - 1])) from--;
            }
            Replace(from, _caret - from, "");
        }

        void HandleDelete()
        {
            if (IsReadOnly || !IsEnabled) return;
            var (start, length) = Selection();
            if (length > 0) Replace(start, length, "");
            else if (_caret < _value.Length) Replace(_caret, 1, "");
        }

        /// <summary>The selection clamped to the text, or an empty one at the caret.</summary>
        (int Start, int Length) Selection()
        {
            if (SelectionLength <= 0) return (_caret, 0);
            int start = Math.Clamp(SelectionStart, 0, _value.Length);
            return (start, Math.Clamp(SelectionLength, 0, _value.Length - start));
        }

        void Replace(int start, int length, string insert)
        {
            SelectionLength = 0;
            _caret = start + insert.Length;
            Value = _value.Remove(start, length).Insert(start, insert);
            PlaceCaret(true);
            TextChangedByUi?.Invoke(this, EventArgs.Empty);
        }

        internal override bool HandlePush(Cursor cursor)
        {
            _caret = _dragAnchor = IndexAt(cursor);
            SelectionLength = 0;
            PlaceCaret(true);
            return true;
        }

        internal override void HandleDrag(Cursor cursor)
        {
            int at = IndexAt(cursor);
            SelectionStart = Math.Min(at, _dragAnchor);
            SelectionLength = Math.Abs(at - _dragAnchor);
            _caret = at;
            PlaceCaret(true);
        }

        int IndexAt(Cursor cursor)
        {
            if (BoxVisual?.TextInstance is not { RenderableComponent: Text text } t) return _caret;
            var r = t.GetAbsoluteRect();
            return Math.Clamp(text.IndexAt(cursor.X - r.X, cursor.Y - r.Y, t.TextWrapWidth(), r.Height), 0, _value.Length);
        }

        internal override void HandleKeys(KeyboardState keys, KeyboardState previous, IEnumerable<char> typed, float seconds)
        {
            foreach (char c in typed)
                if (!char.IsControl(c) && IsFocused) HandleCharEntered(c);
            bool ctrl = keys.IsKeyDown(XnaKeys.LeftControl) || keys.IsKeyDown(XnaKeys.RightControl);
            foreach (var key in EditKeys)
            {
                if (!IsFocused) return;
                var xna = (XnaKeys)(int)key;
                if (!keys.IsKeyDown(xna))
                {
                    if (_repeatKey == key) _repeatKey = null;
                    continue;
                }
                bool fire = !previous.IsKeyDown(xna);
                if (fire) (_repeatKey, _repeatTimer) = (key, RepeatDelay);
                else if (_repeatKey == key && key != Input.Keys.Tab && (_repeatTimer -= seconds) <= 0) (fire, _repeatTimer) = (true, RepeatInterval);
                if (fire) Press(key, ctrl);
            }
        }

        void Press(Input.Keys key, bool ctrl)
        {
            KeyDown?.Invoke(this, new KeyEventArgs { Key = key });
            if (!IsFocused) return;
            switch (key)
            {
                case Input.Keys.Back: HandleBackspace(ctrl); break;
                case Input.Keys.Delete: HandleDelete(); break;
                case Input.Keys.Enter: HandleCharEntered('\n'); break;
                case Input.Keys.Tab: if (!AcceptsTab) FocusNext(); break;
                case Input.Keys.Left: MoveCaret(SelectionLength > 0 ? Selection().Start : _caret - 1); break;
                case Input.Keys.Right: MoveCaret(SelectionLength > 0 ? Selection().Start + Selection().Length : _caret + 1); break;
                case Input.Keys.Home: MoveCaret(_caret == 0 ? 0 : _value.LastIndexOf('\n', _caret - 1) + 1); break;
                case Input.Keys.End: MoveCaret(_value.IndexOf('\n', _caret) is var e and >= 0 ? e : _value.Length); break;
                case Input.Keys.Up: MoveLine(-1); break;
                case Input.Keys.Down: MoveLine(1); break;
            }
        }

        void MoveCaret(int index)
        {
            SelectionLength = 0;
            _caret = Math.Clamp(index, 0, _value.Length);
            _blink = 0;
            PlaceCaret(true);
        }

        void MoveLine(int lines)
        {
            if (!AcceptsReturn || BoxVisual?.TextInstance is not { RenderableComponent: Text text } t) return;
            var r = t.GetAbsoluteRect();
            var at = text.CaretOffset(_caret, t.TextWrapWidth(), r.Height, out _);
            MoveCaret(text.IndexAt(at.X, at.Y + (lines + .5f) * text.LinePitch, t.TextWrapWidth(), r.Height));
        }

        internal override void Tick(float seconds)
        {
            if (BoxVisual is not { } v) return;
            _blink = IsFocused ? (_blink + seconds) % 1f : 0;
            PlaceCaret(false);
            v.CaretInstance.Visible = IsFocused && _blink < .5f;
        }

        /// <summary>Puts caret and selection over the text; when asked, scrolls the text to keep the caret in view.</summary>
        void PlaceCaret(bool scrollIntoView)
        {
            if (BoxVisual is not { } v || v.TextInstance.RenderableComponent is not Text text) return;
            var t = v.TextInstance;
            var clip = v.ClipContainer.GetAbsoluteRect();
            var r = t.GetAbsoluteRect();
            float pitch = text.LinePitch, wrap = t.TextWrapWidth();
            var at = text.CaretOffset(_caret, wrap, r.Height, out _);
            if (scrollIntoView && IsFocused)
            {
                float x = r.X + at.X, y = r.Y + at.Y, dx = 0, dy = 0;
                if (x > clip.Right - TextBoxBaseVisual.Inset) dx = clip.Right - TextBoxBaseVisual.Inset - x;
                else if (x < clip.X + TextBoxBaseVisual.Inset) dx = clip.X + TextBoxBaseVisual.Inset - x;
                if (AcceptsReturn && y + pitch > clip.Bottom) dy = clip.Bottom - y - pitch;
                else if (AcceptsReturn && y < clip.Y) dy = clip.Y - y;
                if (dx != 0 || dy != 0)
                {
                    float nx = Math.Min(_restX, t.X + dx), ny = AcceptsReturn ? Math.Min(_restY, t.Y + dy) : t.Y;
                    (r.X, r.Y) = (r.X + nx - t.X, r.Y + ny - t.Y);
                    (t.X, t.Y) = (nx, ny);
                    v.PlaceholderTextInstance.X = nx;
                }
            }
            v.CaretInstance.X = r.X - clip.X + at.X;
            v.CaretInstance.Y = r.Y - clip.Y + at.Y;
            if (pitch > 0) v.CaretInstance.Height = pitch;
            var (start, length) = Selection();
            var sel = v.SelectionInstance;
            sel.Visible = length > 0 && IsFocused;
            if (!sel.Visible) return;
            var a = text.CaretOffset(start, wrap, r.Height, out int lineA);
            var b = text.CaretOffset(start + length, wrap, r.Height, out int lineB);
            float right = lineA == lineB ? b.X : r.Width;
            (sel.X, sel.Y, sel.Width) = (r.X - clip.X + a.X, r.Y - clip.Y + a.Y, Math.Max(1, right - a.X));
            if (pitch > 0) sel.Height = pitch;
        }
    }

    public class TextBox : TextBoxBase
    {
        public TextBox() => Attach(CreateVisual(() => new TextBoxVisual(true, false)));

        /// <summary>
        /// As with Slider, this stub makes the visual-taking constructor internal. Gum makes it
        /// public, so outside code can wrap an existing visual in a TextBox there but not here.
        /// </summary>
        internal TextBox(InteractiveGue visual) => Attach(visual);

        /// <summary>Writing the text raises no TextChangedByUi.</summary>
        public string Text { get => Value; set => Value = value; }
    }

    public class PasswordBox : TextBoxBase
    {
        public PasswordBox() => Attach(CreateVisual(() => new PasswordBoxVisual(true, false)));

        internal PasswordBox(InteractiveGue visual) => Attach(visual);

        public string Password { get => Value; set => Value = value; }

        /// <summary>Raised whenever the password changes.</summary>
        public event EventHandler PasswordChanged;

        internal override void OnValueChanged() => PasswordChanged?.Invoke(this, EventArgs.Empty);

        internal override string DisplayText => new('*', Value.Length);
    }
}
