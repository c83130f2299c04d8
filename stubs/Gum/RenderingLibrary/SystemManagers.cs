// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): the managers that own the
// renderer and draw layers with MonoGame's SpriteBatch.
using System.Collections.Generic;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenderingLibrary.Graphics;
using RectF = System.Drawing.RectangleF;

namespace RenderingLibrary
{
    public class SystemManagers
    {
        public static SystemManagers Default { get; internal set; }

        /// <summary>Extra scale the client folds into its text measurements; this stand-in draws at 1.</summary>
        public static float GlobalFontScale { get; } = 1f;

        readonly RenderPass _pass;

        internal SystemManagers(GraphicsDevice device)
        {
            GraphicsDevice = device;
            _pass = new RenderPass(device);
        }

        public Renderer Renderer { get; } = new();

        internal GraphicsDevice GraphicsDevice { get; }

        /// <summary>The back buffer: what elements without a parent are laid out in.</summary>
        internal static RectF ScreenBounds
        {
            get
            {
                var pp = Default?.GraphicsDevice?.PresentationParameters;
                return pp == null ? new RectF(0, 0, 800, 600) : new RectF(0, 0, pp.BackBufferWidth, pp.BackBufferHeight);
            }
        }

        /// <summary>Draws one layer in its own SpriteBatch pass: every parentless element on it with its subtree.</summary>
        public void Draw(Layer layer)
        {
            if (layer == null || layer.Elements.Count == 0) return;
            var screen = ScreenBounds;
            _pass.Begin();
            foreach (var element in layer.Elements.ToArray())
                if (element.Parent == null) element.DrawTree(_pass, screen, 1f);
            _pass.End();
        }
    }

    /// <summary>One SpriteBatch pass with a stack of scissor rectangles for clipping containers.</summary>
    internal sealed class RenderPass
    {
        static readonly RasterizerState Scissored = new() { ScissorTestEnable = true, CullMode = CullMode.None };
        readonly GraphicsDevice _device;
        readonly Stack<Rectangle> _clips = new();

        public RenderPass(GraphicsDevice device)
        {
            _device = device;
            Batch = new SpriteBatch(device);
            White = new Texture2D(device, 1, 1);
            White.SetData(new[] { Color.White });
        }

        public SpriteBatch Batch { get; }
        public Texture2D White { get; }

        public Rectangle ClipBounds => _clips.Count > 0 ? _clips.Peek() : _device.Viewport.Bounds;

        public void Begin() => Batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
            DepthStencilState.None, _clips.Count > 0 ? Scissored : RasterizerState.CullNone);

        public void End() => Batch.End();

        public void PushClip(RectF r)
        {
            Batch.End();
            var rect = Rectangle.Intersect(ToRect(r), ClipBounds);
            _clips.Push(rect);
            _device.ScissorRectangle = rect;
            Begin();
        }

        public void PopClip()
        {
            Batch.End();
            _clips.Pop();
            if (_clips.Count > 0) _device.ScissorRectangle = _clips.Peek();
            Begin();
        }

        public void Fill(RectF r, Color color)
        {
            var rect = ToRect(r);
            if (rect.Width > 0 && rect.Height > 0) Batch.Draw(White, rect, color);
        }

        public static Rectangle ToRect(RectF r)
        {
            int left = (int)System.MathF.Round(r.X), top = (int)System.MathF.Round(r.Y);
            return new Rectangle(left, top, (int)System.MathF.Round(r.Right) - left, (int)System.MathF.Round(r.Bottom) - top);
        }

        /// <summary>A straight colour times an opacity, as the premultiplied colour AlphaBlend expects.</summary>
        public static Color Tint(int r, int g, int b, int a, float alpha) =>
            new Color(r, g, b) * (System.Math.Clamp(a, 0, 255) / 255f * alpha);
    }
}

namespace RenderingLibrary.Graphics
{
    public class Renderer
    {
        public Layer MainLayer { get; } = new();

        public Layer AddLayer() => new();

        /// <summary>Draws the given layers in order.</summary>
        public void Draw(SystemManagers managers, IList<Layer> layers)
        {
            foreach (var layer in layers) managers.Draw(layer);
        }
    }

    /// <summary>A draw list: elements added with AddToManagers, drawn by SystemManagers.Draw(layer).</summary>
    public class Layer
    {
        internal List<GraphicalUiElement> Elements { get; } = new();
    }

    /// <summary>The renderable of containers: draws nothing itself, fades its subtree.</summary>
    public class InvisibleRenderable
    {
        internal InvisibleRenderable() { }

        /// <summary>0-255; multiplies the opacity of everything drawn below the container.</summary>
        public int Alpha { get; set; } = 255;

        /// <summary>Whether the group is composited on its own; the fade is applied per element instead.</summary>
        public bool IsRenderTarget { get; set; }
    }

    /// <summary>A run of characters of a Text's RawText with a variable applied; "Color" recolours the run.</summary>
    public class InlineVariable
    {
        public string VariableName { get; set; }
        public int StartIndex { get; set; }
        public int CharacterCount { get; set; }
        public object Value { get; set; }
    }
}

namespace RenderingLibrary.Content
{
    public class LoaderManager
    {
        public static LoaderManager Self { get; } = new();

        /// <summary>Loaded resources by key; the baked fonts are kept here per font signature.</summary>
        public Dictionary<string, System.IDisposable> CachedDisposables { get; } = new();
    }
}
