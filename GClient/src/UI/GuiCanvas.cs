using System.Text.Json;
using GClient.Rendering;
using Gum.GueDeriving;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaBlend = Microsoft.Xna.Framework.Graphics.Blend;

namespace GClient.UI;

/// <summary>"Drawing panel": a script-drawable surface. Scripts enqueue canvas primitives
/// (<c>GSL:canvas:value</c>); the queue's contents, run in order into one render target, are what
/// you see, so everything composites in queue order. Each primitive is drawn in its own blend mode
/// (<c>alphablend</c>/<c>add</c>/<c>erase</c>); shapes go down as <see cref="ScanlineFill"/> spans.</summary>
internal sealed class GuiCanvas : IDisposable
{
	/// <summary>The largest side of <see cref="Target"/>.</summary>
	public const int MaxSize = 4096;

	/// <summary>Per-canvas queue bound; overflow drops ops and logs once.</summary>
	private const int MaxQueuedOps = 100_000;

	public GuiCanvas(SpriteRuntime sprite)
	{
		Sprite = sprite;
	}

	public SpriteRuntime Sprite { get; }

	/// <summary>The offscreen surface the queue renders into; <see cref="EnsureSize"/> (re)creates it
	/// to the layout each frame. Null until the first frame.</summary>
	public RenderTarget2D? Target { get; private set; }

	/// <summary>The pending ops, in arrival order (oldest first).</summary>
	public readonly Queue<Op> Ops = new();
	private bool _overflowLogged;

	/// <summary>Parses a <c>GSL:canvas:value</c> payload — an array of ops, each
	/// <c>[command, args..., color, blend]</c> with the color a packed
	/// <c>0xRRGGBBAA</c>; malformed entries are skipped with a log line.</summary>
	public void Enqueue(JsonElement ops)
	{
		if (ops.ValueKind != JsonValueKind.Array)
			return;
		foreach (JsonElement raw in ops.EnumerateArray())
		{
			Op? op;
			try
			{
				op = Parse(raw);
			}
			catch (Exception ex) when (ex is InvalidOperationException or FormatException or IndexOutOfRangeException)
			{
				Console.WriteLine($"[gui] bad draw op {raw.GetRawText()}: {ex.Message}");
				continue;
			}

			if (op is null)
				continue;
			// A clearall would wipe everything queued before it, so those ops are dropped now. The
			// queue is then empty, so the clearall itself always gets in, even when the queue was
			// full.
			if (op.Kind == OpKind.ClearAll)
				Ops.Clear();
			if (Ops.Count >= MaxQueuedOps)
			{
				// The flag is only ever set, so the message prints at most once per canvas.
				if (!_overflowLogged)
					Console.WriteLine($"[gui] drawing panel queue is full ({MaxQueuedOps} ops); dropping draws.");
				_overflowLogged = true;
				continue;
			}

			Ops.Enqueue(op);
		}
	}

	private static Op? Parse(JsonElement raw)
	{
		// A non-array or empty entry is skipped without a log line.
		if (raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() == 0)
			return null;
		string command = raw[0].GetString() ?? "";
		int length = raw.GetArrayLength();
		// expected length per command: name + fixed args + color + blend
		var op = new Op();
		switch (command)
		{
			case "clearall":
				op.Kind = OpKind.ClearAll; // needs ≥ 1 element (checked above); colour and blend aren't used
				return op;
			case "clear":
				op.Kind = OpKind.Clear;
				op.N = Numbers(raw, 1, 4); // left top width height
				// Clear returns before the colour and blend are read: it always erases, and it
				// needs only its four numbers.
				return op;
			case "rect":
				op.Kind = OpKind.Rect;
				op.N = Numbers(raw, 1, 5); // left top right bottom line-width
				break;
			case "fillrect":
				op.Kind = OpKind.FillRect;
				op.N = Numbers(raw, 1, 4); // left top right bottom
				break;
			case "line":
				op.Kind = OpKind.Line;
				op.N = Numbers(raw, 1, 5); // x1 y1 x2 y2 width
				break;
			case "ellipse":
				op.Kind = OpKind.Ellipse;
				op.N = Numbers(raw, 1, 5); // centerX centerY radiusX radiusY line-width
				break;
			case "fillellipse":
				op.Kind = OpKind.FillEllipse;
				op.N = Numbers(raw, 1, 4); // centerX centerY radiusX radiusY
				break;
			case "poly":
				op.Kind = OpKind.Poly;
				op.Points = Numbers(raw[1], 0, raw[1].GetArrayLength()); // x0 y0 … interleaved
				op.N = Numbers(raw, 2, 1); // line-width
				break;
			case "fillpoly":
				op.Kind = OpKind.FillPoly;
				op.Points = Numbers(raw[1], 0, raw[1].GetArrayLength());
				break;
			case "pixel":
				op.Kind = OpKind.Pixel;
				op.N = Numbers(raw, 1, 2); // x y
				break;
			case "img":
				op.Kind = OpKind.Image;
				op.Name = raw[1].GetString() ?? "";
				op.N = Numbers(raw, 2, 8); // left top width height cropX cropY cropW cropH (negative crop size = to the edge; negative width/height = the crop's size)
				break;
			case "text":
				op.Kind = OpKind.Text;
				op.N = [(float)raw[1].GetDouble(), (float)raw[2].GetDouble(), (float)raw[5].GetDouble()]; // left top size
				op.Name = raw[3].GetString() ?? "";
				op.Font = raw[4].GetString() ?? "";
				op.Style = raw[6].GetString() ?? "";
				break;
			default:
				Console.WriteLine($"[gui] unknown draw op '{command}'");
				return null;
		}

		// Colour and blend are always the last two elements, whatever the command, so extra
		// elements between the arguments and the colour are ignored. Example: 0xFF8000FF gives R
		// 255, G 128, B 0, A 255.
		uint packed = (uint)raw[length - 2].GetDouble();
		op.Color = new Color((int)(packed >> 24), (int)((packed >> 16) & 0xff), (int)((packed >> 8) & 0xff), (int)(packed & 0xff));
		// Out-of-range modes are clamped, so 7 becomes erase and -1 becomes alpha. A non-integer
		// value throws FormatException, which Enqueue catches.
		op.Blend = (Blend)Math.Clamp(raw[length - 1].GetInt32(), 0, 2);
		return op;
	}

	private static float[] Numbers(JsonElement array, int start, int count)
	{
		float[] result = new float[count];
		for (int i = 0; i < count; i++)
			result[i] = (float)array[start + i].GetDouble();
		return result;
	}

	/// <summary>Keeps the target exactly at the given size. On a resize the old contents are copied
	/// into the new target top-left aligned, unscaled, and the old target is disposed.
	/// Alpha is kept, so underlying widgets show through.</summary>
	public void EnsureSize(GraphicsDevice device, SpriteBatch batch, int width, int height)
	{
		if (Target is not null && Target.Width == width && Target.Height == height)
			return;
		// PreserveContents matters because the canvas builds up over many frames: each Render adds
		// only new ops onto what is already there, so the contents must survive the target being
		// switched away.
		var fresh = new RenderTarget2D(device, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
		device.SetRenderTarget(fresh);
		device.Clear(Color.Transparent);
		if (Target is not null)
		{
			batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, null, null, null);
			batch.Draw(Target, Vector2.Zero, Color.White);
			batch.End();
			// The old target is disposed only after End, because the deferred batch samples it at
			// End.
			Target.Dispose();
		}

		Target = fresh;
		Sprite.Texture = fresh;
	}

	public void Dispose()
	{
		Sprite.Texture = null;
		Target?.Dispose();
		Target = null;
		Ops.Clear();
	}

	// Images are straight alpha, so they blend (sa, 1-sa); shapes and text use premultiplied
	// colours with XNA's AlphaBlend, (1, 1-sa). Adds come in both forms; erase scales the
	// destination by (1-sa).
	private static readonly BlendState StraightAlpha = new()
	{
		Name = "CanvasStraightAlpha",
		ColorSourceBlend = XnaBlend.SourceAlpha, ColorDestinationBlend = XnaBlend.InverseSourceAlpha,
		AlphaSourceBlend = XnaBlend.One, AlphaDestinationBlend = XnaBlend.InverseSourceAlpha,
	};
	private static readonly BlendState PremultipliedAdd = new()
	{
		Name = "CanvasPremultipliedAdd",
		ColorSourceBlend = XnaBlend.One, ColorDestinationBlend = XnaBlend.One,
		AlphaSourceBlend = XnaBlend.One, AlphaDestinationBlend = XnaBlend.One,
	};
	private static readonly BlendState StraightAdd = new()
	{
		Name = "CanvasStraightAdd",
		ColorSourceBlend = XnaBlend.SourceAlpha, ColorDestinationBlend = XnaBlend.One,
		AlphaSourceBlend = XnaBlend.One, AlphaDestinationBlend = XnaBlend.One,
	};
	private static readonly BlendState Erase = new()
	{
		Name = "CanvasErase",
		ColorSourceBlend = XnaBlend.Zero, ColorDestinationBlend = XnaBlend.InverseSourceAlpha,
		AlphaSourceBlend = XnaBlend.Zero, AlphaDestinationBlend = XnaBlend.InverseSourceAlpha,
	};

	private static BlendState StateFor(Blend blend, bool premultiplied) => blend switch
	{
		Blend.Add => premultiplied ? PremultipliedAdd : StraightAdd,
		Blend.Erase => Erase,
		_ => premultiplied ? BlendState.AlphaBlend : StraightAlpha,
	};

	/// <summary>Draws every queued op into <see cref="Target"/> in queue order, then empties the
	/// queue. Straight-alpha colours are premultiplied on the fly because the canvas uses XNA's
	/// <see cref="BlendState.AlphaBlend"/> formula, which expects premultiplied sources.</summary>
	public void Render(GraphicsDevice device, SpriteBatch batch, Texture2D pixel, IResources resources)
	{
		// EnsureSize must have run first; Target is null until then.
		var clip = new ScanlineFill.Clip(0, 0, Target!.Width, Target.Height);
		// The finally block ends any open batch even if a draw throws, so the SpriteBatch is never
		// left begun.
		_active = null;
		try
		{
			while (Ops.Count > 0)
			{
				Op op = Ops.Peek();
				// Stops at the first op that isn't ready rather than skipping it, so ops that come
				// after it wait too and draw order is kept.
				if (!Draw(device, batch, pixel, resources, op, clip))
					break; // image/font still loading — drawn next frame
				// An op is removed only once it has drawn, or once its resource has failed for
				// good.
				Ops.Dequeue();
			}
		}
		finally
		{
			if (_active is not null)
				batch.End();
			_active = null;
		}
	}

	/// <summary>The blend state the batch is currently begun with; null when no batch is open.</summary>
	private BlendState? _active;

	private void Use(SpriteBatch batch, BlendState state)
	{
		// Ops in a row with the same state share one Begin/End pair.
		if (ReferenceEquals(_active, state))
			return;
		if (_active is not null)
			batch.End();
		batch.Begin(SpriteSortMode.Deferred, state, SamplerState.PointClamp, null, null, null);
		_active = state;
	}

	/// <returns>false when a resource isn't loaded yet; the op stays queued.</returns>
	private bool Draw(GraphicsDevice device, SpriteBatch batch, Texture2D pixel, IResources resources, Op op, ScanlineFill.Clip clip)
	{
		float[] n = op.N;
		// Premultiplies the colour for the AlphaBlend formula, e.g. (255, 0, 0, 128) becomes (128,
		// 0, 0, 128).
		Color color = Color.FromNonPremultiplied(op.Color.R, op.Color.G, op.Color.B, op.Color.A);
		switch (op.Kind)
		{
			case OpKind.ClearAll:
				// Deferred sprites are only painted at End, so the open batch must be ended before
				// the device clear; otherwise draws queued earlier in this frame would land on top
				// of the cleared surface.
				if (_active is not null)
					batch.End();
				_active = null;
				device.Clear(Color.Transparent);
				return true;
			case OpKind.Clear:
				Use(batch, Erase);
				// Unlike fillrect, clear takes a width and height. White has alpha 255, so erase
				// scales what is under it to zero.
				FillBox(batch, pixel, n[0], n[1], n[0] + n[2], n[1] + n[3], Color.White);
				return true;
			case OpKind.FillRect:
				Use(batch, StateFor(op.Blend, true));
				FillBox(batch, pixel, n[0], n[1], n[2], n[3], color);
				return true;
			case OpKind.Rect:
				Use(batch, StateFor(op.Blend, true));
				OutlineBox(batch, pixel, n[0], n[1], n[2], n[3], n[4], color);
				return true;
			case OpKind.Pixel:
				Use(batch, StateFor(op.Blend, true));
				// Floor puts a fractional coordinate on the pixel that contains it, e.g. -0.5 goes
				// to -1.
				batch.Draw(pixel, new Rectangle((int)MathF.Floor(n[0]), (int)MathF.Floor(n[1]), 1, 1), color);
				return true;
			case OpKind.Line:
				_spans.Clear();
				ScanlineFill.Line(n[0], n[1], n[2], n[3], n[4], clip, _spans);
				DrawSpans(batch, pixel, StateFor(op.Blend, true), color);
				return true;
			case OpKind.FillEllipse:
				_spans.Clear();
				ScanlineFill.Ellipse(n[0], n[1], n[2], n[3], clip, _spans);
				DrawSpans(batch, pixel, StateFor(op.Blend, true), color);
				return true;
			case OpKind.Ellipse:
				_spans.Clear();
				ScanlineFill.EllipseRing(n[0], n[1], n[2], n[3], MathF.Max(n[4], 1), clip, _spans);
				DrawSpans(batch, pixel, StateFor(op.Blend, true), color);
				return true;
			case OpKind.FillPoly:
				_spans.Clear();
				ScanlineFill.Polygon(op.Points!, null, clip, _spans);
				DrawSpans(batch, pixel, StateFor(op.Blend, true), color);
				return true;
			case OpKind.Poly:
				DrawPolyOutline(batch, pixel, op.Points!, n[0], clip, StateFor(op.Blend, true), color);
				return true;
			case OpKind.Image:
				return DrawImage(batch, resources, op);
			case OpKind.Text:
				return DrawText(batch, resources, op);
			default:
				return true;
		}
	}

	private readonly List<(int y, int x0, int x1)> _spans = [];
	private readonly List<float> _points = [];

	private void DrawSpans(SpriteBatch batch, Texture2D pixel, BlendState state, Color color)
	{
		if (_spans.Count == 0)
			return;
		Use(batch, state);
		foreach ((int y, int x0, int x1) in _spans)
			batch.Draw(pixel, new Rectangle(x0, y, x1 - x0 + 1, 1), color);
	}

	/// <summary>The whole-pixel box between two corners, for opaque rects (clear, frames).</summary>
	private static Rectangle Box(float x1, float y1, float x2, float y2)
	{
		// Corners may come in any order. Each edge is rounded to even, so 2.5 becomes 2. Example:
		// x 10.4 and 3.6 give left 4, right 10, width 6.
		int left = (int)MathF.Round(MathF.Min(x1, x2));
		int right = (int)MathF.Round(MathF.Max(x1, x2));
		int top = (int)MathF.Round(MathF.Min(y1, y2));
		int bottom = (int)MathF.Round(MathF.Max(y1, y2));
		return new Rectangle(left, top, right - left, bottom - top);
	}

	/// <summary>An opaque block; the state decides what it does against what's under it
	/// (<c>erase</c> punches it out). Degenerate boxes (zero width/height) draw nothing.</summary>
	private static void FillBox(SpriteBatch batch, Texture2D pixel, float x1, float y1, float x2, float y2, Color color)
	{
		Rectangle box = Box(x1, y1, x2, y2);
		if (box.Width > 0 && box.Height > 0)
			batch.Draw(pixel, box, color);
	}

	private static void OutlineBox(SpriteBatch batch, Texture2D pixel, float x1, float y1, float x2, float y2, float lineWidth, Color color)
	{
		Rectangle box = Box(x1, y1, x2, y2);
		if (box.Width <= 0 || box.Height <= 0)
			return;
		int t = Math.Max(1, (int)MathF.Round(lineWidth));
		// When the two strokes would meet or overlap, the whole box is filled instead, e.g. width
		// 10 with t 5.
		if (t * 2 >= box.Width || t * 2 >= box.Height)
		{
			batch.Draw(pixel, box, color);
			return;
		}

		batch.Draw(pixel, new Rectangle(box.X, box.Y, box.Width, t), color); // top
		batch.Draw(pixel, new Rectangle(box.X, box.Bottom - t, box.Width, t), color); // bottom
		// The sides are shortened by 2t so corner pixels aren't covered twice, which would show
		// under add.
		batch.Draw(pixel, new Rectangle(box.X, box.Y + t, t, box.Height - 2 * t), color); // left
		batch.Draw(pixel, new Rectangle(box.Right - t, box.Y + t, t, box.Height - 2 * t), color); // right
	}

	/// <summary>The outline of a closed polygon, every edge as a line (joints overlap; the merge
	/// pass copes). A 2-point "polygon" is a single segment.</summary>
	private void DrawPolyOutline(SpriteBatch batch, Texture2D pixel, float[] pts, float lineWidth, ScanlineFill.Clip clip, BlendState state, Color color)
	{
		// An odd coordinate count leaves the trailing value unused.
		int count = pts.Length / 2;
		if (count < 2)
			return;
		_spans.Clear();
		for (int i = 0; i < count; i++)
		{
			// The wrap-around gives the closing edge from the last point back to the first.
			int j = (i + 1) % count;
			if (count == 2 && i == 1)
				break; // two points: the segment is drawn once
			ScanlineFill.Line(pts[i * 2], pts[i * 2 + 1], pts[j * 2], pts[j * 2 + 1], lineWidth, clip, _spans);
		}

		MergeSpans();
		DrawSpans(batch, pixel, state, color);
	}

	/// <summary>Joins overlapping spans on a row (sorted by row then start), so a joint doesn't blend
	/// twice (harmless for everything but <c>add</c>, but cheap enough to always do).</summary>
	private void MergeSpans()
	{
		if (_spans.Count < 2)
			return;
		// Tuples sort by row, then start, then end, which the merge loop relies on.
		_spans.Sort();
		int write = 0;
		for (int i = 1; i < _spans.Count; i++)
		{
			var current = _spans[write];
			var next = _spans[i];
			// Touching spans merge as well as overlapping ones, e.g. (y, 0, 4) and (y, 5, 9)
			// become (y, 0, 9).
			if (next.y == current.y && next.x0 <= current.x1 + 1)
			{
				_spans[write] = (current.y, current.x0, Math.Max(current.x1, next.x1));
				continue;
			}

			_spans[++write] = next;
		}

		// This drops the entries left over past the last merged span.
		_spans.RemoveRange(write + 1, _spans.Count - write - 1);
	}

	private bool DrawImage(SpriteBatch batch, IResources resources, Op op)
	{
		Texture2D? texture = resources.Texture(op.Name, out bool failed);
		if (texture is null)
			return failed; // empty name or file failed to load: drop the op (failed). Still loading: retry (!failed).

		float[] n = op.N;
		int cropX = (int)n[4];
		int cropY = (int)n[5];
		// A negative crop size runs to the texture edge, e.g. width 64 with cropX 16 gives 48.
		int cropW = n[6] < 0 ? texture.Width - cropX : (int)n[6];
		int cropH = n[7] < 0 ? texture.Height - cropY : (int)n[7];
		// An empty crop consumes the op without drawing anything.
		if (cropW <= 0 || cropH <= 0)
			return true;
		float width = n[2] < 0 ? cropW : n[2]; // negative = the crop's size
		float height = n[3] < 0 ? cropH : n[3];
		// Images keep op.Color unpremultiplied as a tint, to match the straight-alpha state.
		Use(batch, StateFor(op.Blend, false)); // straight alpha
		batch.Draw(texture, new Rectangle((int)MathF.Round(n[0]), (int)MathF.Round(n[1]), (int)MathF.Round(width), (int)MathF.Round(height)),
			new Rectangle(cropX, cropY, cropW, cropH), op.Color);
		return true;
	}

	private bool DrawText(SpriteBatch batch, IResources resources, Op op)
	{
		// Empty text is dropped without asking for a font.
		if (op.Name.Length == 0)
			return true;
		// The style letters b, i and c may appear anywhere in the style string.
		bool bold = op.Style.Contains('b');
		bool italic = op.Style.Contains('i');
		// Font size is rounded to whole pixels, so 12.5 asks for 12.
		SpriteFont? font = resources.Font(op.Font, bold, italic, (int)MathF.Round(op.N[2]), out bool failed);
		if (font is null)
			return failed; // false: still loading — retry next frame

		float x = op.N[0];
		if (op.Style.Contains('c')) // centred on x
			x -= font.MeasureString(op.Name).X / 2;
		Color color = Color.FromNonPremultiplied(op.Color.R, op.Color.G, op.Color.B, op.Color.A);
		Use(batch, StateFor(op.Blend, true));
		batch.DrawString(font, op.Name, new Vector2(MathF.Round(x), MathF.Round(op.N[1])), color);
		return true;
	}

	/// <summary>What draws need from outside: image textures and fonts.</summary>
	public interface IResources
	{
		/// <summary>Null with <paramref name="failed"/> false means "not loaded yet" — draw again next frame.</summary>
		Texture2D? Texture(string name, out bool failed);

		/// <summary>Null with <paramref name="failed"/> false means "not created yet".</summary>
		SpriteFont? Font(string family, bool bold, bool italic, int sizePx, out bool failed);
	}

	public sealed class Op
	{
		public OpKind Kind;
		public float[] N = [];
		public string Name = "";
		public string Font = "";
		public string Style = "";
		public float[]? Points;
		public Color Color = Color.White;
		public Blend Blend;
		public Op()
		{
		}
	}

	public enum Blend
	{
		Alpha,
		Add,
		Erase,
	}

	public enum OpKind
	{
		ClearAll,
		Clear,
		Rect,
		FillRect,
		Line,
		Ellipse,
		FillEllipse,
		Poly,
		FillPoly,
		Pixel,
		Image,
		Text,
	}
}
