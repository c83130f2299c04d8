/*
 * Removes controls and turns mouse and touch input into queued named events such as mouseenter,
 * click, mousewheel and touchstart, which the caller collects with DrainEvents. Poll methods fill
 * _pendingEvents from _controls, keyed by name, and track state between frames: the hovered names,
 * the names pressed per mouse button, and a captured chain and last position per touch pointer.
 * PollPointerEvents also keeps text box carets and selections the same height as the text, and two
 * helpers build scroll bars and a line-number gutter inside a text box visual.
 */
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.Forms.DefaultVisuals;
using Gum.Forms.DefaultVisuals.V3;
using Gum;
using Gum.Wireframe;
using Gum.GueDeriving;
using MonoGameGum;
using MonoGameGum.GueDeriving;
using MonoGameGum.Input;
using GClient.Animations;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace GClient.UI;

public sealed partial class GuiManager
{
	public void Destroy(string name)
	{
		// The entry is removed before recursing, so a name already gone, including a child reached
		// twice, is a no-op.
		if (!_controls.Remove(name, out var entry))
		{
			return;
		}

		// Snapshot with ToList because each recursive Destroy removes from _controls during the
		// loop.
		foreach (var child in _controls.Values.Where(c => c.Parent == name).ToList())
		{
			Destroy(child.Name);
		}

		Detach(entry.Control);
		if (entry.Control is RadioButton radio)
		{
			Regroup(radio, false);
		}

		entry.Actor?.Dispose();
		entry.Canvas?.Dispose();
		// Events already queued for this control are dropped, so DrainEvents never reports a
		// destroyed name.
		_pendingEvents.RemoveAll(e => e.Control == name);
	}

	public void DestroyAll()
	{
		// Keys are copied first; children removed by an earlier parent's recursion simply hit
		// Destroy's early return.
		foreach (var name in _controls.Keys.ToList())
		{
			Destroy(name);
		}

		_pendingEvents.Clear();
		_hovered.Clear();
		// Sets every button's pushed-name list to null, so no mouseup is owed after a reset.
		Array.Clear(_pushed);
		_gans = null;
		_canvasRequested.Clear();
		_canvasFailed.Clear();
	}

	public IReadOnlyList<GuiEvent> DrainEvents()
	{
		// With nothing queued, an empty collection is returned without copying; otherwise the
		// caller gets its own list and the queue is emptied.
		if (_pendingEvents.Count == 0)
		{
			return [];
		}

		var events = _pendingEvents.ToList();
		_pendingEvents.Clear();
		return events;
	}

	public void PollPointerEvents()
	{
		SyncCaretHeights();
		SyncMultilineChrome();

		var cursor = GumService.Default.Cursor;
		var keyboard = Keyboard.GetState();
		bool shift = keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift);

		if (cursor.ScrollWheelChange != 0)
		{
			// The third argument is the shift state here, while the horizontal wheel below always
			// passes true.
			ScrollMultiline(cursor.VisualOver, cursor.ScrollWheelChange, shift);
		}

		// The horizontal wheel is read as a running total, so only its change since the last poll
		// is used: going from 0 to 240 scrolls by -(240 - 0) / 120 = -2.
		int horizontalWheel = Mouse.GetState().HorizontalScrollWheelValue;
		if (horizontalWheel != _prevHorizontalWheel)
		{
			ScrollMultiline(cursor.VisualOver, -(horizontalWheel - _prevHorizontalWheel) / 120f, true);
		}
		_prevHorizontalWheel = horizontalWheel;

		// Wheel scrolling above still runs when this returns early.
		if (_hovered.Count == 0 && _pushed.All(p => p == null) && !_controls.Values.Any(c => c.Listened.Count > 0))
		{
			return;
		}

		// Walks from the visual under the cursor up through its parents, so the chain lists the
		// innermost control first. A matching control that is not interactive is left out, but the
		// walk still goes on to its ancestors.
		var current = new List<Entry>();
		for (GraphicalUiElement? visual = cursor.VisualOver; visual != null; visual = visual.Parent)
		{
			foreach (var entry in _controls.Values)
			{
				if (entry.Control.Visual == visual)
				{
					if (!EffectivelyInteractive(entry))
					{
						break;
					}

					current.Add(entry);
					break;
				}
			}
		}

		foreach (var entry in current)
		{
			if (!_hovered.Contains(entry.Name))
			{
				QueuePointerEvent(entry, "mouseenter", PositionPayload(entry, cursor));
			}
		}

		// A name whose control no longer exists gets no mouseleave.
		foreach (var name in _hovered)
		{
			if (!current.Any(e => e.Name == name) && _controls.TryGetValue(name, out var entry))
			{
				QueuePointerEvent(entry, "mouseleave", PositionPayload(entry, cursor));
			}
		}

		_hovered.Clear();
		foreach (var entry in current)
		{
			_hovered.Add(entry.Name);
		}

		if (cursor.XChange != 0 || cursor.YChange != 0)
		{
			foreach (var entry in current)
			{
				QueuePointerEvent(entry, "mousemove", PositionPayload(entry, cursor));
			}
		}

		// Index 0 is the primary button, 1 the secondary and 2 the middle; each array is read with
		// the same index.
		bool[] push = [cursor.PrimaryPush, cursor.SecondaryPush, cursor.MiddlePush];
		bool[] down = [cursor.PrimaryDown, cursor.SecondaryDown, cursor.MiddleDown];
		bool[] clicks = [cursor.PrimaryClick, cursor.SecondaryClick, cursor.MiddleClick];
		bool[] doubles = [cursor.PrimaryDoubleClick, cursor.SecondaryDoubleClick, cursor.MiddleDoubleClick];

		for (var i = 0; i < 3; i++)
		{
			if (push[i])
			{
				foreach (var entry in current)
				{
					QueuePointerEvent(entry, "mousedown", ButtonPayload(entry, i, cursor));
				}

				// Records who received mousedown, so the release can be sent to them even if the
				// cursor has moved away.
				_pushed[i] = current.Select(e => e.Name).ToList();
			}
			else if (_pushed[i] is { } pushedNames && !down[i])
			{
				foreach (var name in pushedNames)
				{
					if (_controls.TryGetValue(name, out var entry))
					{
						QueuePointerEvent(entry, "mouseup", ButtonPayload(entry, i, cursor));
					}
				}

				if (clicks[i])
				{
					foreach (var entry in current)
					{
						if (pushedNames.Contains(entry.Name))
						{
							QueuePointerEvent(entry, "click", ButtonPayload(entry, i, cursor));
							if (doubles[i])
							{
								QueuePointerEvent(entry, "doubleclick", ButtonPayload(entry, i, cursor));
							}
						}
					}
				}

				// Cleared so each press yields a single mouseup.
				_pushed[i] = null;
			}
		}

		if (cursor.ScrollWheelChange != 0)
		{
			foreach (var entry in current)
			{
				var (x, y) = LocalPosition(entry, cursor);
				QueuePointerEvent(entry, "mousewheel", new
				{
					delta = cursor.ScrollWheelChange,
					x,
					y
				});
			}
		}
	}

	public void PollTouchEvents(bool active = true)
	{
		// Passing active false treats every touch as lifted, so all captured pointers end with
		// touchend this call.
		var touches = active ? GClient.Input.PlatformInput.GetTouches() : [];
		if (touches.Count == 0 && _touchCaptures.Count == 0)
		{
			return;
		}

		var live = new HashSet<int>();
		foreach (var (pointer, pos) in touches)
		{
			live.Add(pointer);
			// A pointer keeps the chain chosen at touchstart, and touchmove fires only when its
			// position changes, even if the finger leaves those controls.
			if (_touchCaptures.TryGetValue(pointer, out var chain))
			{
				if (_touchPositions.TryGetValue(pointer, out var last) && last == (pos.X, pos.Y))
				{
					continue;
				}

				_touchPositions[pointer] = (pos.X, pos.Y);
				foreach (var name in chain)
				{
					TouchEmit(name, "touchmove", pointer, pos.X, pos.Y);
				}
			}
			else
			{
				var captured = TouchChain(pos.X, pos.Y);
				_touchCaptures[pointer] = captured;
				_touchPositions[pointer] = (pos.X, pos.Y);
				foreach (var name in captured)
				{
					TouchEmit(name, "touchstart", pointer, pos.X, pos.Y);
				}
			}
		}

		// Pointers missing this frame end at their last recorded position; keys are copied because
		// the loop removes them.
		foreach (var pointer in _touchCaptures.Keys.Where(p => !live.Contains(p)).ToList())
		{
			var (x, y) = _touchPositions[pointer];
			foreach (var name in _touchCaptures[pointer])
			{
				TouchEmit(name, "touchend", pointer, x, y);
			}

			_touchCaptures.Remove(pointer);
			_touchPositions.Remove(pointer);
		}
	}

	/// <summary>
	/// Picks the deepest control under the point that is visible, interactive and listens for a
	/// touch event, with depth counted as the number of parents; because of &gt;= a tie goes to the
	/// entry enumerated last. The hit box is half-open: with left 10 and width 50, x from 10 up to
	/// but not including 60 hits. The chain then climbs from that control through its ancestors,
	/// keeping only those that listen and are interactive.
	/// </summary>
	private List<string> TouchChain(float x, float y)
	{
		Entry? top = null;
		var topDepth = -1;
		foreach (var entry in _controls.Values)
		{
			if (!TouchEvents.Any(entry.Listened.Contains) || !EffectivelyVisible(entry.Control.Visual) || !EffectivelyInteractive(entry))
			{
				continue;
			}

			var visual = entry.Control.Visual;
			var left = entry.Control.AbsoluteLeft;
			var topEdge = entry.Control.AbsoluteTop;
			if (x < left || y < topEdge || x >= left + visual.GetAbsoluteWidth() || y >= topEdge + visual.GetAbsoluteHeight())
			{
				continue;
			}

			var depth = 0;
			for (var parent = visual.Parent; parent != null; parent = parent.Parent)
			{
				depth++;
			}

			if (depth >= topDepth)
			{
				top = entry;
				topDepth = depth;
			}
		}

		var chain = new List<string>();
		// When nothing was hit, top is null and the chain stays empty.
		for (GraphicalUiElement? visual = top?.Control.Visual; visual != null; visual = visual.Parent)
		{
			foreach (var entry in _controls.Values)
			{
				if (entry.Control.Visual == visual)
				{
					if (!TouchEvents.Any(entry.Listened.Contains) || !EffectivelyInteractive(entry))
					{
						break;
					}

					chain.Add(entry.Name);
					break;
				}
			}
		}

		return chain;
	}

	private static bool EffectivelyVisible(GraphicalUiElement visual)
	{
		// Hidden if the visual or any ancestor is not visible.
		for (GraphicalUiElement? node = visual; node != null; node = node.Parent)
		{
			if (!node.Visible)
			{
				return false;
			}
		}

		return true;
	}

	private void SyncCaretHeights()
	{
		foreach (var entry in _controls.Values)
		{
			if (entry.Control is not TextBoxBase)
			{
				continue;
			}

			if (entry.Control.Visual is not TextBoxBaseVisual box || box.TextInstance.RenderableComponent is not RenderingLibrary.Graphics.Text text)
			{
				continue;
			}

			// Caret height follows the rendered line height, for example 18 pixels at scale 1.5
			// gives 27; a result of zero or less skips the box.
			var height = MathF.Round(text.LineHeightInPixels * text.FontScale);
			if (height <= 0)
			{
				continue;
			}

			if (box.CaretInstance.Height != height)
			{
				box.CaretInstance.Height = height;
			}

			if (entry.Kind == "multiline")
			{
				// Multiline selection rectangles with an absolute height are resized to match the
				// caret height.
				foreach (var child in box.ClipContainer.Children)
				{
					if (child is GraphicalUiElement { Name: "SelectionInstance" } selection &&
						selection.HeightUnits == Gum.DataTypes.DimensionUnitType.Absolute &&
						selection.Height != height)
					{
						selection.Height = height;
					}
				}
			}
		}
	}

	/// <summary>
	/// Adds two hidden scroll bars of ScrollBarThickness to the box: the vertical one along the
	/// right edge at full height, the horizontal one along the bottom at full width.
	/// </summary>
	private static void AddMultilineScrollBars(Entry entry, TextBoxBaseVisual box)
	{
		var vertical = new ScrollBar
		{
			Orientation = Gum.Forms.Controls.Orientation.Vertical,
			IsVisible = false
		};

		vertical.Visual.XOrigin = RenderingLibrary.Graphics.HorizontalAlignment.Right;
		vertical.Visual.XUnits = Gum.Converters.GeneralUnitType.PixelsFromLarge;
		vertical.Visual.X = 0;
		vertical.Visual.YOrigin = RenderingLibrary.Graphics.VerticalAlignment.Top;
		vertical.Visual.YUnits = Gum.Converters.GeneralUnitType.PixelsFromSmall;
		vertical.Visual.Y = 0;
		vertical.Visual.WidthUnits = Gum.DataTypes.DimensionUnitType.Absolute;
		vertical.Visual.Width = ScrollBarThickness;
		vertical.Visual.HeightUnits = Gum.DataTypes.DimensionUnitType.RelativeToParent;
		// A height of 0 relative to the parent makes the bar exactly as tall as the box.
		vertical.Visual.Height = 0;

		vertical.ValueChangedByUi += (_, _) =>
		{
			// Sets the text Y to TextTop minus the bar value and shifts the caret by the same
			// amount: with TextTop 4, value 30 and Y -10, delta is -16 and Y becomes -26.
			var delta = entry.TextTop.GetValueOrDefault() - (float)vertical.Value - box.TextInstance.Y;
			box.TextInstance.Y += delta;
			box.CaretInstance.Y += delta;
		};

		var horizontal = new ScrollBar
		{
			Orientation = Gum.Forms.Controls.Orientation.Horizontal,
			IsVisible = false
		};

		horizontal.Visual.XOrigin = RenderingLibrary.Graphics.HorizontalAlignment.Left;
		horizontal.Visual.XUnits = Gum.Converters.GeneralUnitType.PixelsFromSmall;
		horizontal.Visual.YOrigin = RenderingLibrary.Graphics.VerticalAlignment.Bottom;
		horizontal.Visual.YUnits = Gum.Converters.GeneralUnitType.PixelsFromLarge;
		horizontal.Visual.Y = 0;
		horizontal.Visual.WidthUnits = Gum.DataTypes.DimensionUnitType.RelativeToParent;
		horizontal.Visual.HeightUnits = Gum.DataTypes.DimensionUnitType.Absolute;
		horizontal.Visual.Height = ScrollBarThickness;

		horizontal.ValueChangedByUi += (_, _) =>
		{
			// Same rule along X, keeping text and caret aligned while scrolling sideways.
			var delta = entry.TextLeft.GetValueOrDefault() - (float)horizontal.Value - box.TextInstance.X;
			box.TextInstance.X += delta;
			box.CaretInstance.X += delta;
		};

		box.AddChild(vertical.Visual);
		box.AddChild(horizontal.Visual);
		entry.VScroll = vertical;
		entry.HScroll = horizontal;
	}

	// A full-height clipping column holding a right-aligned numbers Text.
	private static void SetLineNumbers(Entry entry, bool on)
	{
		// Nothing to do for other visuals or when the gutter already matches the requested state.
		if (entry.Control.Visual is not TextBoxBaseVisual box || on == (entry.Gutter != null))
		{
			return;
		}

		if (!on)
		{
			box.RemoveChild(entry.Gutter!);
			entry.Gutter = null;
			entry.GutterText = null;
			return;
		}

		var gutter = new Gum.GueDeriving.ContainerRuntime { Name = "LineNumberGutter", HeightUnits = Gum.DataTypes.DimensionUnitType.RelativeToParent, Height = 0, Width = 0, ClipsChildren = true };
		// Width -3 relative to the gutter leaves a 3-pixel margin on the right of the
		// right-aligned numbers; the text starts empty.
		var text = new Gum.GueDeriving.TextRuntime { Name = "LineNumbers", WidthUnits = Gum.DataTypes.DimensionUnitType.RelativeToParent, Width = -3, HorizontalAlignment = RenderingLibrary.Graphics.HorizontalAlignment.Right, Red = 120, Green = 140, Blue = 160, Text = "" };
		gutter.AddChild(text);
		box.AddChild(gutter);
		entry.Gutter = gutter;
		entry.GutterText = text;
	}
}
