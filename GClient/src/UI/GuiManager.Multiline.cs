using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Gum.Converters;
using Gum.DataTypes;
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.Forms.DefaultVisuals.V3;
using RenderingLibrary;
using RenderingLibrary.Graphics;
using Gum.Wireframe;
using Microsoft.Xna.Framework.Input;

namespace GClient.UI;

/// <summary>
/// Server-driven UI: a thin bridge between the WebSocket protocol and the Gum UI
/// library (MonoGameGum). The server declares interface elements by name; this
/// layer maps each name to a real Gum UI element (Label, Button, TextBox, ...),
/// Gum draws and lays them out with its own layout system, and input is routed
/// back to the server as events.
/// </summary>
public sealed partial class GuiManager
{
    /// <summary>
    /// Re-syncs the multiline textboxes' line-number gutter and scroll-bars to the
    /// wrapped text. The vertical bar shows when the text is taller than the box less
    /// its top inset; the horizontal bar only for a no-wrap textbox whose longest line
    /// is wider than the room left by the gutter, the vertical bar and the left inset.
    /// Clip container, gutter and bars are re-anchored only when that layout changes;
    /// the bars' ranges and values are synced every call while they show.
    /// </summary>
    private void SyncMultilineChrome()
    {
        const int SB_THICK = ScrollBarThickness;  // the scroll-bar chrome thickness

        // Writes only the values that changed.
        void SyncBar(ScrollBar bar, double max, double view, double small, double value)
        {
            if (bar.Maximum != max) bar.Maximum = max;
            if (bar.Minimum != 0d) bar.Minimum = 0d;
            if (bar.ViewportSize != view) bar.ViewportSize = view;
            if (bar.LargeChange != view) bar.LargeChange = view;   // page step = whole visible window per track click
            if (bar.SmallChange != small) bar.SmallChange = small;
            // The value is held to 0..max, so text displaced past its extent still yields a legal
            // bar position.
            value = Math.Clamp(value, 0, max);
            // Differences of 0.01 or less are left alone so float noise from the position
            // arithmetic never rewrites the bar's value.
            if (Math.Abs(bar.Value - value) > 0.01)
                bar.Value = value;
        }

        foreach (var e in _controls.Values)
        {
            if (e.Kind != "multiline") continue;
            if (e.Control.Visual is not TextBoxBaseVisual v) continue;
            if (v.TextInstance.RenderableComponent is not Text txt) continue;
            if (e.VScroll == null || e.HScroll == null)
                continue;  // scroll-bars not created yet for this control

            var textRt = v.TextInstance;
            // Anything other than a List<string> counts as no lines: contentH is then 0 and the
            // gutter shows only 1.
            var wrapped = txt.WrappedText as List<string> ?? [];

            // Line-number gutter: one number per '\n'-delimited line (empty lines
            // included); wrap-induced continuations get no number.
            float gutterWidth = 0;
            if (e.GutterText is { } gutterText && e.Gutter is not null)
            {
                // The numbers use the text's own font and vertical placement so each
                // number lines up with the line it numbers.
                if (gutterText.Font != textRt.Font) gutterText.Font = textRt.Font;
                if (gutterText.FontSize != textRt.FontSize) gutterText.FontSize = textRt.FontSize;
                if (gutterText.IsBold != textRt.IsBold) gutterText.IsBold = textRt.IsBold;
                if (gutterText.IsItalic != textRt.IsItalic) gutterText.IsItalic = textRt.IsItalic;
                if (gutterText.FontScale != textRt.FontScale) gutterText.FontScale = textRt.FontScale;
                if (gutterText.VerticalAlignment != textRt.VerticalAlignment) gutterText.VerticalAlignment = textRt.VerticalAlignment;

                if (gutterText.YUnits != textRt.YUnits) gutterText.YUnits = textRt.YUnits;
                if (gutterText.YOrigin != textRt.YOrigin) gutterText.YOrigin = textRt.YOrigin;
                if (gutterText.HeightUnits != textRt.HeightUnits) gutterText.HeightUnits = textRt.HeightUnits;
                if (gutterText.Height != textRt.Height) gutterText.Height = textRt.Height;
                if (gutterText.Y != textRt.Y) gutterText.Y = textRt.Y;

                var gutterSb = new System.Text.StringBuilder();
                int lineNoCount = 0;
                // At least one pass runs, so empty text still shows the number 1. wrapped[li - 1]
                // is only read when li > 0.
                for (int li = 0; li < Math.Max(1, wrapped.Count); li++)
                {
                    bool isParagraphStart = li == 0 || wrapped[li - 1].EndsWith('\n');
                    if (li > 0) gutterSb.Append('\n');
                    if (isParagraphStart) gutterSb.Append(++lineNoCount);
                }
                // The loop numbers only lines that have a wrapped entry, and the empty line after
                // a final '\n' has none. Example: "a\nb\n" gives gutter "1\n2\n3".
                if (wrapped is { Count: > 0 } && wrapped[^1].EndsWith('\n'))
                    gutterSb.Append('\n').Append(++lineNoCount);  // trailing '\n'-ended line still counts
                var gutterStr = gutterSb.ToString();
                if (gutterText.Text != gutterStr) gutterText.Text = gutterStr;

                // Width of at least two '9' digits (more for larger line counts) plus 6px.
                int digits = Math.Max(2, lineNoCount.ToString().Length);
                // This measures a string of `digits` nines. Example: 150 lines gives digits 3, so
                // "999" is measured, scaled by FontScale, 6 is added and the result rounded up.
                gutterWidth = float.Ceiling(txt.MeasureString("9" + new string('9', digits - 1)) * txt.FontScale + GutterPadding);
            }

            float lineH = txt.LineHeightInPixels * txt.FontScale * txt.LineHeightMultiplier;
            float contentH = (wrapped.Count) * lineH;
            // Text insets on both sides combined: the top inset (plus 4px) for the
            // vertical extent, the left inset for the horizontal one.
            float textTop = e.TextTop ?? 0;
            float textLeft = e.TextLeft ?? 0;
            float vInset = 2 * Math.Max(0, textTop) + 4;
            float hInset = 2 * Math.Max(0, textLeft);

            // Longest line (horizontal scroll only matters in NoWrap mode).
            float maxLineW = 0;
            var m = e.Control as TextBoxBase;
            // A control that is not a TextBoxBase never counts as no-wrap, so it never gets a
            // horizontal bar.
            bool noWrap = m is not null && m.TextWrapping == TextWrapping.NoWrap;
            if (noWrap)
                foreach (string wl in wrapped)
                    maxLineW = System.Math.Max(maxLineW, txt.MeasureString(wl) * txt.FontScale);
            float totalW = v.GetAbsoluteWidth();
            float totalH = v.GetAbsoluteHeight();
            bool vWouldScroll = contentH > totalH - vInset;
            bool hWouldScroll = noWrap &&
                          maxLineW > totalW - gutterWidth
                            - (vWouldScroll ? SB_THICK : 0)
                            - hInset;
            // The horizontal bar's strip takes height from the text, so the vertical
            // bar is re-checked once the horizontal one shows.
            if (hWouldScroll && !vWouldScroll)
                vWouldScroll = contentH > totalH - ScrollBarThickness - vInset;

            var chrome = (gutterWidth, vWouldScroll, hWouldScroll);
            // Tuple equality compares all three parts, so the layout below is rewritten only when
            // the gutter width or a bar's visibility changes.
            if (e.ChromeLayout != chrome)
            {
            e.ChromeLayout = chrome;

            // Re-anchor only when the gutter width or a bar's visibility changed.
            float rightReserved = vWouldScroll ? SB_THICK : 0;
            float botReserved = hWouldScroll ? SB_THICK : 0;
            var cc = v.ClipContainer;
            cc.XOrigin = HorizontalAlignment.Left;   // left edge (x=0), shifted right by the gutter's width
            cc.XUnits = GeneralUnitType.PixelsFromSmall;
            cc.X = gutterWidth;
            cc.WidthUnits = DimensionUnitType.RelativeToParent;
            cc.Width = -(gutterWidth + rightReserved);  // parent width, less the gutter + vertical-bar strip
            cc.YOrigin = VerticalAlignment.Top;
            cc.YUnits = GeneralUnitType.PixelsFromSmall;
            cc.Y = 0;
            cc.HeightUnits = DimensionUnitType.RelativeToParent;
            cc.Height = -botReserved;
            // The gutter strip keeps the same height as the text window.
            if (e.Gutter is { } gutter)
            {
                gutter.Width = gutterWidth;
                gutter.Height = -botReserved;
            }
            e.VScroll.IsVisible = vWouldScroll;
            e.VScroll.Visual.Height = -botReserved;   // reserve the horizontal bar's own strip below itself
            e.HScroll.IsVisible = hWouldScroll;
            e.HScroll.Visual.X = gutterWidth;            // starts after the gutter's own strip on its left
            e.HScroll.Visual.Width = -(gutterWidth + rightReserved);   // and reserves the vertical bar's strip on its right
            }

            // Sync the bars' ranges to the clip container's size, in the same
            // coordinates the text lays itself out in.
            if (vWouldScroll)
            {
                // This reads the clip container after any re-anchor above, so the range uses the
                // height that is left once the horizontal strip is taken out.
                float viewportH = v.ClipContainer.GetAbsoluteHeight();
                SyncBar(e.VScroll,
                    Math.Max(0, contentH - (viewportH - vInset)),  // max
                    viewportH,  // view
                    lineH,  // small
                    (e.TextTop ?? 0) - textRt.Y);  // value: inset top - displacement
            }

            if (hWouldScroll)
            {
                float viewportW = v.ClipContainer.GetAbsoluteWidth();
                // The floor of 1 keeps the small step from being 0 when the space glyph measures 0
                // wide.
                float caretW = float.Max(1, txt.MeasureString(" ") * txt.FontScale); // one space is the smallest unit of progress
                SyncBar(e.HScroll,
                    Math.Max(0, maxLineW - (viewportW - hInset)),  // max
                    viewportW,  // view
                    caretW * 4,  // small
                    (e.TextLeft ?? 0) - textRt.X);  // value: inset left - displacement
            }
        }
    }

    /// <summary>
    /// Mouse-wheel scroll for a multiline textbox. Walks up from the Gum visual the
    /// pointer is over to the first registered control; if that is a multiline
    /// textbox, its text (and caret) moves by three line-heights per notch, or with
    /// <c>horizontal</c> (no-wrap textboxes only) by four space-widths per unit,
    /// clamped so the text never scrolls past its own extent.
    /// </summary>
    private void ScrollMultiline(object? over, float wheelChange, bool horizontal = false)
    {
        // Walk the Gum visual parent chain up to the first registered control.
        for (var gv = over as GraphicalUiElement; gv is not null; gv = gv.Parent)
        {
            Entry? e = null;
            foreach (var candidate in _controls.Values)
                if (ReferenceEquals(candidate.Control.Visual, gv)) { e = candidate; break; }
            // Visuals that belong to no registered control are skipped and the walk goes on to
            // their parent.
            if (e is null)
                continue;
            // The nearest registered control decides; anything but a multiline textbox ends the scroll.
            if (e.Kind != "multiline" || e.Control.Visual is not TextBoxBaseVisual tv
                || tv.TextInstance.RenderableComponent is not Text txt)
                return;

            if (horizontal)
            {
                // Only a textbox that doesn't wrap can scroll sideways.
                if (e.Control is not TextBoxBase n || n.TextWrapping != TextWrapping.NoWrap) return;
                float contentW = 0;
                foreach (string wrapped in txt.WrappedText ?? [])
                    contentW = System.Math.Max(contentW, txt.MeasureString(wrapped) * txt.FontScale);

                // With no TextLeft recorded, the current X serves as the rest position, so that X
                // becomes the right-hand limit of the clamp.
                float originLeft = e.TextLeft ?? tv.TextInstance.X;  // the text's rest position
                float totalW = tv.ClipContainer.GetAbsoluteWidth();
                float clipW = totalW - 2 * System.Math.Max(0, originLeft);
                float maxScroll = System.Math.Max(0, contentW - clipW);

                float caretW = System.Math.Max(1, txt.MeasureString(" ") * txt.FontScale);
                float shift = System.Math.Clamp(tv.TextInstance.X + wheelChange * 4 * caretW, originLeft - maxScroll, originLeft) - tv.TextInstance.X;
                if (shift != 0)
                {
                    // The caret moves by the same shift so it stays over the glyph it marks.
                    tv.TextInstance.X += shift;
                    tv.CaretInstance.X += shift;
                }
                return;
            }

            float lineH = txt.LineHeightInPixels * txt.FontScale * txt.LineHeightMultiplier;
            float contentH = (txt.WrappedText?.Count ?? 0) * lineH;
            float totalH = tv.ClipContainer.GetAbsoluteHeight();

            // Scroll position 0 means the first line sits at the text's top inset.
            float originTop = e.TextTop ?? tv.TextInstance.Y;
            // The inset is subtracted on both sides, matching the top and bottom margins around
            // the text.
            float clipH = totalH - 2 * System.Math.Max(0, originTop);
            float maxScroll_v = System.Math.Max(0, contentH - clipH);

            // Positive wheel values raise Y and reveal earlier lines. Example: lineH 20, one notch
            // down is -60px, and with originTop 4 and maxScroll 100 Y stays within -96..4.
            float shift_v = System.Math.Clamp(tv.TextInstance.Y + wheelChange * 3 * lineH, originTop - maxScroll_v, originTop) - tv.TextInstance.Y;
            if (shift_v != 0)
            {
                tv.TextInstance.Y += shift_v;
                tv.CaretInstance.Y += shift_v;
            }
            return;
        }
    }

    /// <summary>
    /// Key-lifecycle events (keydown/keyup/submit), polled once per frame. The
    /// <see cref="KeyboardState"/> is compared against the last polled snapshot for
    /// press/release edges, and the keys are routed to the focused control: Enter on
    /// a single-line textbox or password box raises "submit" (when listened for) and
    /// "onAction"; keydown/keyup go to every control on the focused control's visual
    /// parent chain that listens for them.
    /// </summary>
    /// <param name="active">
    /// When false the keyboard isn't polled; an empty state is used instead, so keys
    /// still held are reported as released.
    /// </param>
    public void PollKeyboardEvents(bool active = true)
    {
        // A default KeyboardState has no keys down, so every key held in the last snapshot becomes
        // a keyup edge on the first inactive poll.
        KeyboardState inactive = default;
        var state = active ? GClient.Input.PlatformInput.GetKeyboardState() : inactive;  // platform-aware poll
        var prev = _prevKeyboard;
        // The snapshot is stored before any early return, so a press seen this frame is never
        // reported again on a later frame, even when it was dropped for lack of focus.
        _prevKeyboard = state;

        var downs = state.GetPressedKeys();
        var ups = prev.GetPressedKeys();
        if (downs.Length == 0 && ups.Length == 0)
            return;

        // Keys go to the focused control.
        Entry? focused = null;
        foreach (var e in _controls.Values)
        {
            if (e.Control.IsFocused)
            {
                focused = e;
                break;
            }
        }
        if (focused is null)
            return;

        // A focused control that is no longer interactive loses focus instead of
        // receiving keys.
        if (!EffectivelyInteractive(focused))
        {
            // Nothing is emitted this frame, and because the snapshot already advanced, keys
            // pressed now are not reported once focus returns.
            focused.Control.IsFocused = false;
            return;
        }

        // Enter on a single-line textbox or password box: "submit" with the current
        // text when listened for, then "onAction".
        var kind = focused.Kind;
        bool singleLineWithEvents = kind is "textedit" or "password";
        // Checking the previous snapshot makes Enter fire once per press, not on every frame it is
        // held.
        if (singleLineWithEvents && state.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Enter)
            && !prev.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Enter))
        {
            var now = GetText(focused) ?? "";
            if (focused.Listened.Contains("submit"))
                _pendingEvents.Add(new GuiEvent(focused.Name, "submit", System.Text.Json.JsonSerializer.Serialize(new { text = now })));
            // "onAction" is queued whether or not anything listens for it, unlike "submit".
            _pendingEvents.Add(new GuiEvent(focused.Name, "onAction", null));
        }

        // keydown/keyup go to the focused control and every registered control on its
        // visual parent chain, each mapped back to its entry by reference.
        List<Entry> chain = [];
        // The chain runs from the focused control outward. The break adds at most one entry per
        // visual.
        for (GraphicalUiElement? gv = focused.Control.Visual; gv is not null; gv = gv.Parent)
        {
            foreach (var e in _controls.Values)
                if (ReferenceEquals(e.Control.Visual, gv)) { chain.Add(e); break; }
        }
        if (chain.Any(e => e.Listened.Contains("keydown") || e.Listened.Contains("keyup")))
        {
            bool shiftHeld = state.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftShift) || state.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightShift);
            bool ctrlHeld = state.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftControl) || state.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightControl);

            void EmitKey(string ev, Microsoft.Xna.Framework.Input.Keys k)
            {
                // One payload object serializes once, shared by every emitting
                // entry below (each of which still gets its own GuiEvent carrying its own
                // control name).
                string? payload = null;
                foreach (var e in chain)
                    if (e.Listened.Contains(ev))
                        _pendingEvents.Add(new GuiEvent(e.Name, ev, payload ??= System.Text.Json.JsonSerializer.Serialize(new { key = KeyName(k), shift = shiftHeld, control = ctrlHeld })));
            }

            foreach (Microsoft.Xna.Framework.Input.Keys k in downs)
                if (!prev.IsKeyDown(k)) EmitKey("keydown", k);
            foreach (Microsoft.Xna.Framework.Input.Keys k in ups)
                if (!state.IsKeyDown(k)) EmitKey("keyup", k);
        }
    }

    // Digit keys map to their digit; every other key is its lowercase Keys name.
    private static string KeyName(Microsoft.Xna.Framework.Input.Keys k) => k switch
    {
        >= Microsoft.Xna.Framework.Input.Keys.D0 and <= Microsoft.Xna.Framework.Input.Keys.D9 => ((char)('0' + (k - Microsoft.Xna.Framework.Input.Keys.D0))).ToString(),
        _ => k.ToString().ToLowerInvariant(),
    };

    // --- text measurement -------------------------------------------------
    // Answered synchronously with the same RenderingLibrary.Graphics.Text
    // machinery SyncMultilineChrome uses, against a dedicated reusable offscreen
    // element, so the query works even when no element with that font exists.
    /// <summary>
    /// Measures <paramref name="text"/> and returns its width, height, line height and
    /// wrapped lines as JSON. <c>font</c> resolves through the font registry; an empty
    /// or unresolved font falls back to the default font.
    /// </summary>
    /// <param name="fontsize">
    /// Points, clamped to 1..256. <c>0</c> (or omitted by the server) means the
    /// measuring element's own construction size.
    /// </param>
    /// <param name="style"><c>"bold"</c>/<c>"italic"</c>, space-separated, either or both.</param>
    /// <param name="wrapWidth">
    /// Fixed wrap width. <c>0</c> (or omitted) means unbounded -- the element is sized
    /// to its text. The sizing is reset between calls so a wrapped measurement never
    /// leaks into the next unbounded one.
    /// </param>
    public string MeasureText(string text, string font, double fontsize, string style, double wrapWidth)
    {
        if (_measurer is null)
        {
            // One measuring element is built on first use and reused for every call. Its
            // construction size is captured once, as the 0-fontsize fallback.
            _measurer = new Label().Visual as Gum.GueDeriving.TextRuntime ?? new Gum.GueDeriving.TextRuntime(true);
            _measurerDefaultSize = _measurer.FontSize;
        }
        var rt = _measurer;

        var (bold, italic, _) = ParseStyle(style);
        // Font, size and style changes are batched into a single layout pass at ResumeLayout.
        rt.SuspendLayout();
        // Resolve through the registry so a registered font is measured with the font
        // that renders it.
        rt.Font = font.Length > 0
            ? _fonts?.Resolve(font) ?? "opensans"
            : "opensans";
        // 0/omitted fontsize: back to the element's construction size.
        if (fontsize > 0)
            rt.FontSize = (int)System.Math.Clamp(fontsize, 1, 256);
        else if (rt.FontSize != _measurerDefaultSize)
            rt.FontSize = _measurerDefaultSize;
        rt.IsBold = bold;
        rt.IsItalic = italic;
        rt.ResumeLayout();

        // A fixed width wraps the text; otherwise the width follows the text.
        if (wrapWidth > 0)
        {
            rt.WidthUnits = DimensionUnitType.Absolute;
            rt.Width = (float)wrapWidth;
        }
        else
        {
            // Width is reset to 0 so RelativeToChildren sizes the element to exactly its text and
            // not to the text plus a width left by an earlier wrapped call.
            rt.Width = 0;
            rt.WidthUnits = DimensionUnitType.RelativeToChildren;
        }

        // Setting Text to a different value first forces the setter to re-run even if
        // this call's text matches whatever an earlier query left behind.
        rt.Text = "";
        rt.Text = text;

        double measuredWidth = 0, measuredHeight = 0, lineHeight = 0;
        List<string> wrappedLines = [];
        // When the renderable is not a Text, the reply carries zero sizes and no lines.
        if (rt.RenderableComponent is Text txt)
        {
            measuredWidth = txt.WrappedTextWidth;
            measuredHeight = txt.WrappedTextHeight;
            // Line terminators are dropped so each entry is just the visible text of its line.
            wrappedLines.AddRange(txt.WrappedText.Select(l => l.TrimEnd('\n', '\r')));
            var textScale = txt.FontScale * RenderingLibrary.SystemManagers.GlobalFontScale;
            // The global font scale is included, and without a bitmap font the height is computed
            // from the text's own metrics.
            lineHeight = txt.BitmapFont?.EffectiveLineHeight(textScale, txt.LineHeightMultiplier)
                ?? txt.LineHeightInPixels * txt.LineHeightMultiplier * textScale;
        }

        return System.Text.Json.JsonSerializer.Serialize(new { width = measuredWidth, height = measuredHeight, lineheight = lineHeight, wrapped = wrappedLines });
    }
}
