/*
 * Applies one script-supplied property, given as a name and a JSON value, to a GUI entry and the
 * Gum Forms control it wraps. Apply is a single dispatch: a JSON null for a style property goes to
 * ResetStyle, and any other value is matched by name and written into the entry's own fields, its
 * control, or its sprite, text, background or skin visuals. Many cases only store a base value on
 * the entry and then call a helper such as ApplyGeometry, LayoutStretch, ApplyOpacity or
 * ApplySkinLayout, which brings the control up to date. Most properties are gated on the entry's
 * Kind or control type and are skipped silently when they do not fit, while some bad numbers or
 * malformed strings print a [gui] message and leave the entry unchanged.
 */
using System;
using System.Linq;
using System.Text.Json;
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.Forms.DefaultVisuals.V3;
using Gum.GueDeriving;
using Microsoft.Xna.Framework;

namespace GClient.UI
{
    public sealed partial class GuiManager
    {
        // -------- property setting & control handling --------

        private void Apply(Entry entry, string prop, JsonElement value)
        {
            // Every style property gets a real way back to the control's natural look when the script
            // sends JSON null for it - otherwise null just falls through each case below and changes
            // nothing, so a script has no way to undo a theme override or a skin change.
            if (value.ValueKind == JsonValueKind.Null && StyleProps.Contains(prop))
            {
                ResetStyle(entry, prop);
                // Returning here keeps the null away from the switch, where getters such as
                // GetDouble or GetBoolean would throw on it.
                return;
            }
            // Property names are matched exactly and case-sensitively, and a name with no case
            // below has no effect and prints nothing. The typed JsonElement getters throw when the
            // JSON kind does not match, for example a string sent for "x", and nothing here
            // catches that.
            switch (prop)
            {
                // Only BaseX or BaseY is stored; ApplyGeometry is then called so the control's
                // position is recomputed from the entry's base values.
                case "x": entry.BaseX = (float)value.GetDouble(); ApplyGeometry(entry); break;
                case "y": entry.BaseY = (float)value.GetDouble(); ApplyGeometry(entry); break;

                case "scale":
                    if (entry.Sprite is not null)
                    {
                        double s = value.GetDouble();
                        // Zero, negatives, NaN and infinities are refused: 2.5 is stored and
                        // relaid out, while 0 or -1 only prints the message. Non-sprite entries
                        // ignore scale without any message.
                        if (s > 0 && double.IsFinite(s)) { entry.Scale = (float)s; ApplyGeometry(entry); }
                        else Console.WriteLine($"[gui] scale must be a positive number, got {s}.");
                    }
                    break;

                case "width" or "height":
                    // Both fields are assigned on every pass, but each reads the JSON value only
                    // for its own property and otherwise keeps its current value, so sending width
                    // 120 sets BaseWidth to 120 and leaves BaseHeight as it was.
                    entry.BaseWidth = prop == "width" ? (float)value.GetDouble() : entry.BaseWidth;
                    entry.BaseHeight = prop == "height" ? (float)value.GetDouble() : entry.BaseHeight;
                    ApplyGeometry(entry);
                    break;

                // Stretch-only: the design size and how the design area is scaled to fill the window.
                case "virtualwidth" or "virtualheight":
                    // Non-stretch entries ignore these silently; for a stretch entry, 0, a
                    // negative, NaN or infinity is reported and nothing is stored, so the design
                    // size stays positive.
                    if (entry.Kind != "stretch") break;
                    double v = value.GetDouble();
                    if (v <= 0 || !double.IsFinite(v)) { Console.WriteLine($"[gui] {prop} must be a positive number, got {v}."); break; }
                    if (prop == "virtualwidth") entry.VirtualW = (float)v;
                    else entry.VirtualH = (float)v;
                    LayoutStretch(entry);
                    break;
                case "stretchmode":
                    if (entry.Kind != "stretch") break;
                    // A missing string becomes empty and then fails the check below, so it prints
                    // the message instead of storing a blank mode.
                    string sm = value.GetString() ?? "";
                    if (sm is "stretch" or "fit" or "fill") { entry.StretchMode = sm; LayoutStretch(entry); }
                    else Console.WriteLine($"[gui] stretchmode must be 'stretch', 'fit' or 'fill', got '{sm}'.");
                    break;
                case "scaleskins":
                    if (entry.Kind != "stretch") break;
                    entry.ScaleSkins = value.GetBoolean();
                    // ToList copies the matching entries first, so the calls below can change
                    // _controls without breaking the enumeration. Only entries whose Parent
                    // is this stretch are visited directly.
                    foreach (Entry child in _controls.Values.Where(e => e.Parent == entry.Name).ToList())
                        ApplySkinScaleTree(child);
                    break;

                case "interactive":
                    // JSON null is kept as a null Interactive rather than turned into false,
                    // giving the flag three states; ApplyInteractivityTree is then run from this
                    // entry.
                    entry.Interactive = value.ValueKind == JsonValueKind.Null ? null : value.GetBoolean();
                    ApplyInteractivityTree(entry);
                    break;
                case "visible": entry.Control.IsVisible = value.GetBoolean(); break;

                case "text":
                    SetText(entry, value.GetString() ?? "");
                    break;
                case "placeholder":
                    if (entry.Control is TextBoxBase ph) ph.Placeholder = value.GetString() ?? "";
                    break;
                case "canresize":
                    if (entry.Control is Window win) win.ResizeMode = value.GetBoolean() ? ResizeMode.CanResize : ResizeMode.NoResize;
                    break;
                case "canclose":
                    // canclose only shows or hides the close button when the entry has one; other
                    // entries ignore it.
                    if (entry.CloseButton is not null) entry.CloseButton.IsVisible = value.GetBoolean();
                    break;
                case "closequery":
                    if (entry.Kind == "window") entry.CloseQuery = value.GetBoolean();
                    break;
                case "draw":
                    // The raw JSON element is queued on the entry's canvas as it is; entries
                    // without a canvas ignore draw.
                    if (entry.Canvas is not null) entry.Canvas.Enqueue(value);
                    break;
                case "parent":
                    // Any non-string value, JSON null included, reaches Reparent as null.
                    Reparent(entry, value.ValueKind == JsonValueKind.String ? value.GetString() : null);
                    break;

                case "listen":
                    // Only string elements are added, and numbers or other kinds in the array are
                    // skipped. EnumerateArray throws if the value itself is not an array.
                    foreach (JsonElement ev in value.EnumerateArray())
                        if (ev.ValueKind == JsonValueKind.String) entry.Listened.Add(ev.GetString()!);
                    // The empty RollOn handler is attached at most once per entry, and only when
                    // some listened name is absent from NonPointerEvents; listening only to names
                    // in that set never attaches it.
                    if (!entry.EventHooked && entry.Listened.Any(ev => !NonPointerEvents.Contains(ev)))
                    {
                        entry.EventHooked = true;
                        entry.Control.Visual.RollOn += (_, _) => { };
                    }
                    break;

                case "image": SetImage(entry, value.GetString() ?? ""); break;

                case "imagerect":
                    SetImageRect(entry, value.GetString() ?? "");
                    break;

                case "actor":
                    SetActor(entry, value);
                    break;

                // Sprite entries only: "r,g,b", 0-255.
                case "tint":
                    if (entry.Sprite is null) break;
                    string[] t = (value.GetString() ?? "").Split(',');
                    // The string needs exactly three comma-separated parts that each parse as a
                    // byte: "255,128,0" applies, while "256,0,0" or "10,20" prints the message and
                    // keeps the old tint.
                    if (t.Length == 3 && byte.TryParse(t[0], out byte tintR) && byte.TryParse(t[1], out byte tintG) && byte.TryParse(t[2], out byte tintB))
                    {
                        entry.Sprite.Red = tintR; entry.Sprite.Green = tintG; entry.Sprite.Blue = tintB;
                    }
                    else Console.WriteLine("[gui] tint must be 'r,g,b' (0-255).");
                    break;

                case "alpha":
                    double alpha = value.GetDouble();
                    // NaN and infinities are dropped without a message. Finite values outside 0-1
                    // are clamped, so 1.4 acts as 1; for sprites the clamped value is scaled to
                    // 0-255 and rounded with Math.Round's default to-even rule, so 0.5 gives
                    // 127.5, which becomes 128.
                    if (!double.IsFinite(alpha)) break;
                    alpha = Math.Clamp(alpha, 0, 1);
                    // Sprite entries have their own alpha channel (0-255). Non-sprite entries go through
                    // the opacity path.
                    if (entry.Sprite is not null)
                        entry.Sprite.Alpha = (int)Math.Round(alpha * 255);
                    else
                    {
                        // Non-sprite entries keep the 0-1 value in Opacity, and ApplyOpacity is
                        // what carries it onto the control.
                        entry.Opacity = (float)alpha;
                        ApplyOpacity(entry);
                    }
                    break;

                case "font":
                    // Font properties are skipped when TextTargets yields no text visuals; the
                    // family is stored on the entry and ApplyFont applies it.
                    if (!TextTargets(entry).Any()) break;
                    entry.FontFamily = value.GetString() ?? "";
                    ApplyFont(entry);
                    break;
                case "fontsize":
                    if (!TextTargets(entry).Any()) break;
                    // The size is clamped to 1-256 before the cast truncates it: 12.9 becomes 12,
                    // 0 becomes 1 and 1000 becomes 256. Only the base size is stored, and
                    // ApplyGeometry is called afterwards as with the other base values.
                    entry.BaseFontSize = (int)Math.Clamp(value.GetDouble(), 1, 256);
                    ApplyGeometry(entry);
                    break;
                case "style":
                    if (!TextTargets(entry).Any()) break;
                    (bool bold, bool italic, bool centered) = ParseStyle(value.GetString() ?? "");
                    // Bold and italic go to every text target. Tabs also remember the pair in
                    // TabStyle, and the centered flag is used only for labels, which switch
                    // between centre and left alignment.
                    foreach (TextRuntime target in TextTargets(entry)) { target.IsBold = bold; target.IsItalic = italic; }
                    if (entry.Kind == "tabs") entry.TabStyle = (bold, italic);
                    if (entry.Kind == "label" && entry.Control.Visual is TextRuntime lt)
                        lt.HorizontalAlignment = centered ? RenderingLibrary.Graphics.HorizontalAlignment.Center
                                                         : RenderingLibrary.Graphics.HorizontalAlignment.Left;
                    break;
                case "color": // Label = its text colour; a skinned window = its panel colour; otherwise the background fill
                    // For a label the text takes the RGB, while the parsed alpha is kept in
                    // LabelAlpha and reaches the text through ApplyOpacity rather than being
                    // written directly.
                    if (entry.Control is Label && entry.Control.Visual is TextRuntime tr)
                    {
                        if (TryParseColor(value.GetString() ?? "", out byte r, out byte g, out byte b, out byte ca))
                        {
                            tr.Red = r; tr.Green = g; tr.Blue = b;
                            entry.LabelAlpha = ca;
                            ApplyOpacity(entry);
                        }
                        else Console.WriteLine("[gui] color must be 'r,g,b' or 'r,g,b,a' (0-255).");
                    }
                    else if (entry.Kind == "window" && entry.Skin is { } skin)
                    {
                        string cv = value.GetString() ?? "";
                        // An empty string clears the window's tint. With a skin texture or a
                        // loaded theme the skin colour returns to white; otherwise the active
                        // style's panel state is reapplied.
                        if (cv.Length == 0)
                        {
                            entry.Tint = null;
                            if (entry.SkinTexture is not null || GuiTheme.Loaded) skin.Color = Color.White;
                            else skin.ApplyState(Styling.ActiveStyle.NineSlice.Panel);
                        }
                        else if (TryParseColor(cv, out byte tr2, out byte tg, out byte tb2, out byte ta2))
                        {
                            entry.Tint = new Color(tr2, tg, tb2, ta2);
                            skin.Color = entry.Tint.Value;
                        }
                        else Console.WriteLine("[gui] color must be 'r,g,b' or 'r,g,b,a' (0-255).");
                    }
                    else if (entry.Background is { } clrect)
                    {
                        string cv = value.GetString() ?? "";
                        // For a plain background an empty string switches the fill off, and a
                        // valid colour switches it back on with the new values.
                        if (cv.Length == 0)
                        {
                            clrect.IsFilled = false;
                        }
                        else if (TryParseColor(cv, out byte fr, out byte fgr, out byte fb, out byte fa))
                        {
                            clrect.FillRed = fr; clrect.FillGreen = fgr; clrect.FillBlue = fb;
                            clrect.FillAlpha = fa;
                            clrect.IsFilled = true;
                        }
                        else Console.WriteLine("[gui] color must be 'r,g,b' or 'r,g,b,a' (0-255).");
                    }
                    break;
                case "bordercolor":
                    // A bad colour prints the message only when the entry has a background;
                    // entries without one ignore bordercolor silently.
                    if (entry.Background is { } border
                        && TryParseColor(value.GetString() ?? "", out byte bdr, out byte bdg, out byte bdb, out byte bda))
                    { border.StrokeRed = bdr; border.StrokeGreen = bdg; border.StrokeBlue = bdb; border.StrokeAlpha = bda; }
                    else if (entry.Background is not null) Console.WriteLine("[gui] bordercolor must be 'r,g,b' or 'r,g,b,a' (0-255).");
                    break;
                case "bordersize":
                    if (entry.Background is null) break;
                    // Negative sizes are clamped to 0, so -3 becomes 0, and the base value then
                    // goes through ApplyGeometry.
                    entry.BaseBorderSize = Math.Max(0f, (float)value.GetDouble());
                    ApplyGeometry(entry);
                    break;
                case "borderradius":
                    if (entry.Background is null) break;
                    // Same clamping as bordersize: a negative radius is stored as 0.
                    entry.BaseBorderRadius = Math.Max(0f, (float)value.GetDouble());
                    ApplyGeometry(entry);
                    break;

                case "skin":
                    if (entry.Skin is null) break;
                    SetSkin(entry, value.GetString() ?? "");
                    break;
                case "skinrect":
                    if (entry.Skin is null) break;
                    entry.SkinRect = value.GetString() ?? "";
                    // After a new source rectangle the skin layout is rebuilt first, then both the
                    // button and the text skin states are refreshed.
                    ApplySkinLayout(entry);
                    RefreshButtonSkinStates(entry);
                    RefreshTextSkinStates(entry);
                    break;
                case "skinborder":
                    if (entry.Skin is null) break;
                    entry.SkinBorder = value.GetDouble();
                    ApplySkinLayout(entry);
                    break;
                case "skinrecthover":
                    // Hover and pressed rectangles are kept only for skinned buttons. The disabled
                    // rectangle below also covers any skinned entry that CanDisable accepts, and
                    // it refreshes text skin states as well.
                    if (entry.Kind == "button" && entry.Skin is not null)
                    { entry.SkinRectHover = value.GetString() ?? ""; RefreshButtonSkinStates(entry); }
                    break;
                case "skinrectpressed":
                    if (entry.Kind == "button" && entry.Skin is not null)
                    { entry.SkinRectPressed = value.GetString() ?? ""; RefreshButtonSkinStates(entry); }
                    break;
                case "skinrectdisabled":
                    if (CanDisable(entry) && entry.Skin is not null)
                    { entry.SkinRectDisabled = value.GetString() ?? ""; RefreshButtonSkinStates(entry); RefreshTextSkinStates(entry); }
                    break;
                case "active":
                    if (CanDisable(entry)) SetActive(entry, value.GetBoolean());
                    break;
                case "checked":
                    // The assignment is passed to WriteValue as a lambda instead of being made
                    // directly, the same way slider values and combo box selections are written.
                    if (entry.Control is ToggleButton tb) WriteValue(entry, () => tb.IsChecked = value.GetBoolean());
                    break;
                case "group":
                    // Regroup is called with the button once its new GroupName is set; a missing
                    // string becomes an empty group name.
                    if (entry.Control is RadioButton rb) { rb.GroupName = value.GetString() ?? ""; Regroup(rb, true); }
                    break;
                case "min":
                    // Each bound change is followed by ClampSlider with the entry and the slider.
                    if (entry.Control is Slider smin) { smin.Minimum = value.GetDouble(); ClampSlider(entry, smin); }
                    break;
                case "max":
                    if (entry.Control is Slider smax) { smax.Maximum = value.GetDouble(); ClampSlider(entry, smax); }
                    break;
                case "step":
                    if (entry.Control is not Slider sst) break;
                    double step = value.GetDouble();
                    // A step of 0 is allowed and turns snapping off; 0.5 turns snapping on with
                    // ticks and small change of 0.5. Negative or non-finite steps are reported and
                    // leave the slider unchanged.
                    if (step < 0 || !double.IsFinite(step)) { Console.WriteLine($"[gui] step must be 0 or a positive number, got {step}."); break; }
                    entry.Step = step;
                    sst.IsSnapToTickEnabled = step > 0;
                    if (step > 0) { sst.TicksFrequency = step; sst.SmallChange = step; }
                    ClampSlider(entry, sst);
                    break;
                case "value":
                    if (entry.Control is not Slider slider) break;
                    double sv = value.GetDouble();
                    // NaN and infinities are ignored without a message.
                    if (!double.IsFinite(sv)) break;
                    WriteValue(entry, () => slider.Value = sv);
                    break;

                case "items":
                    if (entry.Control is ComboBox items) SetItems(entry, items, value);
                    break;
                case "tabs":
                    if (entry.Kind == "tabs") SetTabs(entry, value);
                    break;
                case "selected":
                    switch (entry.Control)
                    {
                        case ComboBox box:
                        {
                            // The JSON number is truncated, so 2.7 selects index 2. If the box
                            // ends up with no selection, for example after sending -1, its text is
                            // blanked.
                            int index = (int)value.GetDouble();
                            WriteValue(entry, () => box.SelectedIndex = index);
                            if (box.SelectedIndex < 0) box.Text = "";
                            break;
                        }
                        default:
                            // Any other control reacts only when the entry is a tabs entry, which
                            // passes the same truncated index to SelectTab.
                            if (entry.Kind == "tabs") SelectTab(entry, (int)value.GetDouble());
                            break;
                    }
                    break;
                case "readonly":
                    if (entry.Control is TextBoxBase tbro) tbro.IsReadOnly = value.GetBoolean();
                    break;

                // A missing syntax string falls back to "none".
                case "syntax": if (entry.Control is CodeTextBox sb) sb.Syntax = value.GetString() ?? "none"; break;
                case "syntaxcolors": if (entry.Control is CodeTextBox sbc) sbc.SetColors(ParseSyntaxColors(value)); break;
                case "autoindent": if (entry.Control is CodeTextBox ai) ai.AutoIndent = value.GetBoolean(); break;
                case "softtabs": if (entry.Control is CodeTextBox st) st.SoftTabs = value.GetBoolean(); break;
                // The tab size is truncated to an int with no range check.
                case "tabsize": if (entry.Control is CodeTextBox ts) ts.TabSize = (int)value.GetDouble(); break;
                case "wrap":
                    if (entry.Control is not CodeTextBox wb) break;
                    wb.TextWrapping = value.GetBoolean() ? TextWrapping.Wrap : TextWrapping.NoWrap;
                    // Re-wrapping moves the text's X; shift text and caret back to the wanted left edge.
                    if (wb.Visual is TextBoxBaseVisual wv && entry.TextLeft is { } wantX)
                    {
                        // Example: a wanted left edge of 40 with the text now at 52 gives a drift
                        // of -12, so text and caret both move left by 12 and stay aligned. Nothing
                        // is shifted when TextLeft is unset.
                        float drift = wantX - wv.TextInstance.X;
                        wv.TextInstance.X += drift;
                        wv.CaretInstance.X += drift;
                    }
                    break;

                case "linenumbers":
                    // Only multiline entries take line numbers; other kinds ignore the property.
                    if (entry.Kind == "multiline") SetLineNumbers(entry, value.GetBoolean());
                    break;
            }
        }
    }
}
