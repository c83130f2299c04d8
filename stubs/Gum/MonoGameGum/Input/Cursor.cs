// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): the mouse cursor with
// per-frame button edges and the element under it.
using Gum.Wireframe;
using Microsoft.Xna.Framework.Input;

namespace MonoGameGum.Input
{
    public class Cursor
    {
        const double DoubleClickSeconds = 0.3;

        /// <summary>One mouse button: pressed this frame, held, released this frame, second release in quick succession.</summary>
        struct ButtonEdges
        {
            public bool Push, Down, Click, DoubleClick;
            double _lastClick;

            public void Update(bool down, double now)
            {
                Push = down && !Down;
                Click = !down && Down;
                DoubleClick = Click && now - _lastClick < DoubleClickSeconds;
                if (Click) _lastClick = DoubleClick ? double.MinValue : now;
                Down = down;
            }
        }

        ButtonEdges _primary, _secondary, _middle;
        int _wheel;
        bool _started;

        public int X { get; private set; }
        public int Y { get; private set; }
        public int XChange { get; private set; }
        public int YChange { get; private set; }

        /// <summary>Wheel movement this frame, in notches.</summary>
        public float ScrollWheelChange { get; private set; }

        public bool PrimaryPush => _primary.Push;
        public bool PrimaryDown => _primary.Down;
        public bool PrimaryClick => _primary.Click;
        public bool PrimaryDoubleClick => _primary.DoubleClick;
        public bool SecondaryPush => _secondary.Push;
        public bool SecondaryDown => _secondary.Down;
        public bool SecondaryClick => _secondary.Click;
        public bool SecondaryDoubleClick => _secondary.DoubleClick;
        public bool MiddlePush => _middle.Push;
        public bool MiddleDown => _middle.Down;
        public bool MiddleClick => _middle.Click;
        public bool MiddleDoubleClick => _middle.DoubleClick;

        /// <summary>The top-most element taking events under the cursor; null over empty screen.</summary>
        public GraphicalUiElement VisualOver { get; internal set; }

        internal void Update(MouseState state, double now)
        {
            XChange = _started ? state.X - X : 0;
            YChange = _started ? state.Y - Y : 0;
            ScrollWheelChange = _started ? (state.ScrollWheelValue - _wheel) / 120f : 0;
            (X, Y, _wheel, _started) = (state.X, state.Y, state.ScrollWheelValue, true);
            _primary.Update(state.LeftButton == ButtonState.Pressed, now);
            _secondary.Update(state.RightButton == ButtonState.Pressed, now);
            _middle.Update(state.MiddleButton == ButtonState.Pressed, now);
        }
    }
}
