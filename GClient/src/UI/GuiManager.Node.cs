/*
 * Reads back a named control's current property value for a caller that addresses controls by name
 * and properties by lowercase strings. The control's entry is looked up in _controls, and one
 * switch expression maps the property name to a value: a double for numbers, a string for colours,
 * fonts and selections, a bool for flags, or null. Many arms are guarded by the entry's Kind or by
 * the control's runtime type, so a property the control does not support falls through to the
 * final arm and yields null.
 */
using System;
using System.Linq;
using System.Text.Json;
using Gum.GueDeriving;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Gum.Forms;
using Gum.Forms.Controls;
using KernSmith;
using RenderingLibrary.Graphics;
using RalmeRen;

namespace GClient.UI;

public sealed partial class GuiManager
{
    /// <summary>Read a control's <i>current</i> value for the given property name, or
    /// <c>null</c> when the control or the property does not exist.</summary>
    public object? GetProp(string name, string prop)
    {
        // An unknown control name returns the same null as an unknown or unsupported property, so
        // a null result does not say which of the two was missing.
        if (!_controls.TryGetValue(name, out var e))
        {
            return null;
        }
        return prop switch
        {
            "text" => GetText(e),
            // Positions are divided by the control's scale so the value reads back in the
            // same units the script wrote it in.
            "x" => (double)(e.Control.X / e.Sx),
            "y" => (double)(e.Control.Y / e.Sy),
            "width" => (double)(e.BaseWidth ?? e.Control.Width / UnitsOf(e).Item1),
            "height" => (double)(e.BaseHeight ?? e.Control.Height / UnitsOf(e).Item2),
            "scale" when e.Sprite != null => (double)e.Scale,
            "alpha" => e.Sprite is { } s ? s.Alpha / 255.0 : e.Opacity,
            "tint" when e.Sprite != null => $"{e.Sprite.Red},{e.Sprite.Green},{e.Sprite.Blue}",
            "virtualwidth" when e.Kind == "stretch" => (double)(e.VirtualW ?? DesignWidth(e)),
            "virtualheight" when e.Kind == "stretch" => (double)(e.VirtualH ?? DesignHeight(e)),
            "stretchmode" when e.Kind == "stretch" => e.StretchMode,
            "scaleskins" when e.Kind == "stretch" => (object)(e.ScaleSkins ?? ScalesSkins(e)),
            "interactive" => EffectivelyInteractive(e),
            "absx" => (double)e.Control.AbsoluteLeft,
            "absy" => (double)e.Control.AbsoluteTop,
            "visible" => e.Control.IsVisible,
            // Mirror what SetProp writes: a control whose font was never reported yields the
            // empty string instead of a runtime default the script never asked for.
            "font" when TextTargets(e).Any() => e.FontFamily ?? "",
            "fontsize" => TextTargets(e).FirstOrDefault() is { } f0 ? (double)(e.BaseFontSize ?? f0.FontSize) : null,
            "style" => TextTargets(e).FirstOrDefault() is { } f1
                ? (f1.IsBold ? "b" : "") + (f1.IsItalic ? "i" : "")
                    + (e.Kind == "label" && f1.HorizontalAlignment == HorizontalAlignment.Center ? "c" : "")
                : null,
            "color" => e.Control switch
            {
                Label l when l.Visual is TextRuntime t =>
                    $"{t.Red},{t.Green},{t.Blue},{e.LabelAlpha}",
                _ when e.Kind == "window" =>
                    e.Tint is { } p ? $"{p.R},{p.G},{p.B},{p.A}" : null,
                _ => e.Background is { IsFilled: true } r
                    ? $"{r.FillRed},{r.FillGreen},{r.FillBlue},{r.FillAlpha}"
                    : null,
            },
            "bordercolor" => e.Background is { } r
                ? $"{r.StrokeRed},{r.StrokeGreen},{r.StrokeBlue},{r.StrokeAlpha}"
                : null,
            "bordersize" => e.Background == null ? null : (double)(e.BaseBorderSize ?? e.Background.StrokeWidth),
            "borderradius" => e.Background == null ? null : (double)(e.BaseBorderRadius ?? e.Background.CornerRadius),
            "skin" when e.Skin != null => e.SkinAsset,
            "skinrect" when e.Skin != null => e.SkinRect,
            "skinborder" when e.Skin != null => e.SkinBorder,
            "skinrecthover" when e.Kind == "button" => e.SkinRectHover,
            "skinrectpressed" when e.Kind == "button" => e.SkinRectPressed,
            "skinrectdisabled" when CanDisable(e) => e.SkinRectDisabled,
            "active" when CanDisable(e) => e.Control.IsEnabled,
            "canclose" when e.CloseButton != null => e.CloseButton.IsVisible,
            "closequery" when e.Kind == "window" => e.CloseQuery,
            "checked" when e.Control is ToggleButton tb => tb.IsChecked ?? false,
            "group" when e.Control is RadioButton rb => rb.GroupName ?? "",
            "min" when e.Control is Slider sl => sl.Minimum,
            "max" when e.Control is Slider sl => sl.Maximum,
            "value" when e.Control is Slider sl => sl.Value,
            "step" when e.Kind == "slider" => e.Step,
            "selected" when e.Control is ComboBox cb => (double)cb.SelectedIndex,
            "selected" when e.Kind == "tabs" => (double)e.TabSelected,
            "selectedtext" when e.Control is ComboBox cb => cb.SelectedObject?.ToString() ?? "",
            "selectedtext" when e.Kind == "tabs" =>
                e.TabSelected < 0 ? "" : e.TabButtons[e.TabSelected].Text ?? "",
            "selectedtext" when e.Control is TextBoxBase tb => SelectedText(e, tb),
            "readonly" when e.Control is TextBoxBase tb => tb.IsReadOnly,
            "selectionstart" when e.Control is TextBoxBase tb => (double)SelectionRange(e, tb).Item1,
            "selectionend" when e.Control is TextBoxBase tb => (double)SelectionRange(e, tb).Item2,
            "cursorpos" when e.Control is TextBoxBase tb
                => (double)Math.Clamp(tb.CaretIndex, 0, (GetText(e) ?? "").Length),
            "syntax" when e.Control is CodeTextBox ct => ct.Syntax,
            "syntaxcolors" when e.Control is CodeTextBox ct
                => System.Text.Json.JsonSerializer.Serialize(ct.ColorOverrides()),
            "autoindent" when e.Control is CodeTextBox ct => ct.AutoIndent,
            "softtabs" when e.Control is CodeTextBox ct => ct.SoftTabs,
            "tabsize" when e.Control is CodeTextBox ct => (double)ct.TabSize,
            "wrap" when e.Control is CodeTextBox ct => ct.TextWrapping != TextWrapping.NoWrap,
            "linenumbers" when e.Kind == "multiline" => e.Gutter != null,
            // Actor props. `.x`/`.y` are the offset in pixels.
            "actor.ani" => e.Actor?.Animation.AniName,
            "actor.head" => e.Actor?.EffectiveHead,
            "actor.body" => e.Actor?.EffectiveBody,
            "actor.colors" => e.Actor is { } ga ? string.Join(";", ga.EffectiveColors.ToStrings()) : null,
            "actor.attr" => e.Actor?.Attributes.Json,
            "actor.aniParams" => e.Actor?.AniParams.Json,
            "actor.dir" => e.Actor is { } gd ? GClient.Scripting.ClientScriptHost.DirName(gd.Direction) : null,
            "actor.x" => e.Actor is { } gax ? (double)gax.OffsetPx.X : null,
            "actor.y" => e.Actor is { } gay ? (double)gay.OffsetPx.Y : null,
            _ => null,
        };
    }
}
