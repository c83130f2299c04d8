// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): the service that owns the
// root element, the managers and the cursor, and runs input once per frame.
using System.Collections.Generic;
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.GueDeriving;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using MonoGameGum.Input;
using RenderingLibrary;

namespace Gum
{
    public class GumService
    {
        readonly Queue<char> _typed = new();

        public static GumService Default { get; } = new();

        public SystemManagers SystemManagers { get; private set; }

        /// <summary>The window-sized container controls are added to by AddToRoot; drawn on the main layer.</summary>
        public ContainerRuntime Root { get; private set; }

        public Cursor Cursor { get; } = new();

        /// <summary>Creates the managers and the root, and takes the window's typed characters.</summary>
        public void Initialize(Game game, DefaultVisualsVersion defaultVisualsVersion)
        {
            SystemManagers = SystemManagers.Default = new SystemManagers(game.GraphicsDevice);
            Root = new ContainerRuntime { Name = "Root", HasEvents = false };
            Root.Dock(Wireframe.Dock.Fill);
            Root.AddToManagers(SystemManagers, null);
            game.Window.TextInput += (_, e) => _typed.Enqueue(e.Character);
        }

        // The root is laid out in the back buffer every time it is read, so it always follows the window.
        public void EnableExpandToWindow() { }

        /// <summary>Polls the mouse and keyboard, finds the element under the cursor and drives the controls.</summary>
        public void Update(GameTime gameTime)
        {
            if (Root == null) return;
            Cursor.Update(Mouse.GetState(), gameTime.TotalGameTime.TotalSeconds);
            bool inWindow = SystemManagers.ScreenBounds.Contains(Cursor.X, Cursor.Y);
            Cursor.VisualOver = inWindow ? HitTest(Cursor.X, Cursor.Y) : null;
            FrameworkElement.UpdateInput(Cursor, Keyboard.GetState(), _typed, (float)gameTime.ElapsedGameTime.TotalSeconds);
            _typed.Clear();
        }

        /// <summary>Hit-tests the main layer's trees, the last drawn first; the root itself is never a hit.</summary>
        GraphicalUiElement HitTest(float x, float y)
        {
            var elements = SystemManagers.Renderer.MainLayer.Elements;
            for (int i = elements.Count - 1; i >= 0; i--)
                if (elements[i].Parent == null && elements[i].HitTest(x, y, SystemManagers.ScreenBounds) is { } hit) return hit;
            return null;
        }
    }
}
