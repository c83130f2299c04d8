using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Gum;
using Gum.DataTypes;
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.Forms.Controls.Primitives;
using Gum.Forms.DefaultVisuals.V3;
using Gum.GueDeriving;
using Gum.Managers;
using Gum.Wireframe;
using MonoGameGum;
using RalmeRen.Networking;

namespace GClient.UI;

// Maintains one Gum control per element and applies the mutations the UI opcodes carry.
//
// Textures are out-of-band: a skin arrives as an asset NAME and is pulled through
// AssetResolver; until it completes the control is simply unstyled.

public sealed partial class GuiManager
{
    // Carve one piece out of the sprite's texture. Empty clears back to the whole texture.
    private static void SetImageRect(Entry entry, string rect)
    {
        if (entry.Sprite == null) return;
        // Stored even when an actor is present or parsing fails, so the last requested rect is
        // remembered.
        entry.ImageRect = rect;
        // A control with an actor is not carved here.
        if (entry.Actor != null) return;
        if (rect.Length == 0) { entry.Sprite.TextureAddress = TextureAddress.EntireTexture; return; }
        if (!TryParseRect(rect, out var l, out var t, out var w, out var h))
        {
            Console.WriteLine($"[gui] imagerect must be 'left,top,width,height', got '{rect}'.");
            return;
        }
        entry.Sprite.TextureAddress = TextureAddress.Custom;
        entry.Sprite.TextureLeft = l; entry.Sprite.TextureTop = t;
        entry.Sprite.TextureWidth = w; entry.Sprite.TextureHeight = h;
    }

    private static bool TryParseRect(string rect, out int left, out int top, out int width, out int height)
    {
        left = top = width = height = 0;
        var parts = rect.Split(',');
        if (parts.Length != 4
            || !float.TryParse(parts[0], out var l) || !float.TryParse(parts[1], out var t)
            || !float.TryParse(parts[2], out var w) || !float.TryParse(parts[3], out var h))
            return false;
        (left, top, width, height) = ((int)l, (int)t, (int)w, (int)h);
        return true;
    }

    // Point the skin at a decoded texture and take the visual's own background tint off it,
    // so the texture is not multiplied by the stock colour.
    private void ApplySkinTexture(Entry entry, Texture2D texture)
    {
        entry.SkinTexture = texture;
        entry.Skin.Texture = texture;
        entry.Skin.Visible = true;
        UntintVisual(entry);
        // Order matters: the untint and base layout go first, then the state refreshes. Their
        // UpdateState re-applies the per-state rects over the base rect.
        ApplySkinLayout(entry);
        RefreshButtonSkinStates(entry);
        RefreshTextSkinStates(entry);
    }

    private void SetSkin(Entry entry, string assetName)
    {
        if (assetName.Length == 0) { ClearSkin(entry); return; }
        if (AssetResolver == null)
        {
            Console.WriteLine($"[gui] skin '{assetName}' requested before assets are available.");
            return;
        }
        // Recorded before the request so the callback can check that this is still the wanted
        // skin.
        entry.SkinAsset = assetName;
        if (entry.Skin != null && TryGetLoadedTexture(assetName, out var cached))
        {
            ApplySkinTexture(entry, cached);
            return;
        }
        var controlName = entry.Name; // not the entry: _controls can swap it mid-resolution
        AssetResolver(assetName, AssetCategory.Gui, path =>
        {
            if (path == null) { Console.WriteLine($"[gui] skin asset '{assetName}' not found."); return; }
            // A later SetSkin with another name, or ClearSkin (which empties SkinAsset), makes
            // SkinAsset differ here, so a stale response is dropped instead of overwriting the
            // newer skin.
            if (!_controls.TryGetValue(controlName, out var e) || e.Skin == null || e.SkinAsset != assetName)
                return; // destroyed or re-skinned while the request was in flight
            if (!_textures.TryGetValue(path, out var texture))
            {
                // A failed load is not cached, so a later request for the same asset tries the
                // file again.
                try { texture = Texture2D.FromFile(Game1.Instance.GraphicsDevice, path); }
                catch (Exception ex) { Console.WriteLine($"[gui] skin '{assetName}' failed to load: {ex.Message}"); return; }
                // Textures are cached by resolved path, so entries sharing a path share one
                // Texture2D.
                _textures[path] = texture;
            }
            _resolvedAssets[assetName] = path;
            ApplySkinTexture(e, texture);
        });
    }

    // Apply the skin rect, the optional frame border width and the tint (default white).
    private static void ApplySkinLayout(Entry entry)
    {
        if (entry.SkinTexture == null || entry.Skin is not { } nine) return;
        ApplyNineSliceRect(nine, entry.SkinRect);
        // A null border clears any custom frame width left from an earlier skin.
        nine.CustomFrameTextureCoordinateWidth = entry.SkinBorder is { } border ? (float)border : null;
        nine.Color = entry.Tint ?? Color.White;
    }

    private static void ApplyNineSliceRect(NineSliceRuntime nine, string rect)
    {
        if (rect.Length == 0) { nine.TextureAddress = TextureAddress.EntireTexture; return; }
        if (TryParseRect(rect, out var l, out var t, out var w, out var h))
        {
            nine.TextureAddress = TextureAddress.Custom;
            nine.TextureLeft = l; nine.TextureTop = t;
            nine.TextureWidth = w; nine.TextureHeight = h;
        }
        else Console.WriteLine($"[gui] skinrect must be 'left,top,width,height', got '{rect}'.");
    }

    // Replace the button visual's state applies with ones that pick the rect for each state.
    // The original applies are saved once and put back when no per-state rect is left. The
    // replacements read the entry's rects when they run, so later SkinRect/SkinRectHover/
    // SkinRectPressed/SkinRectDisabled changes take effect.
    private static void RefreshButtonSkinStates(Entry entry)
    {
        if (entry.Control is not Button { Visual: ButtonVisual visual } || entry.SkinTexture == null
            || entry.Skin is not { } nine) return;
        if (entry.SkinRectHover.Length == 0 && entry.SkinRectPressed.Length == 0 && entry.SkinRectDisabled.Length == 0)
        {
            RestoreButtonStates(entry, visual);
            entry.Control.UpdateState();
            return;
        }
        // ??= saves the stock applies only on the first refresh. Saving again would capture the
        // replacement closures, and RestoreButtonStates could never get the stock ones back.
        entry.SavedButtonStateApplies ??= visual.ButtonCategory.States
            .Select(s => (s.Name, s.Apply)).ToList();
        foreach (var state in visual.ButtonCategory.States)
        {
            var stateName = state.Name;
            state.Apply = () =>
            {
                var disabled = stateName is "Disabled" or "DisabledFocused";
                // A missing rect falls back along the chain. A pushed button with no pressed rect
                // uses the hover rect, then the base rect.
                var rectString = stateName switch
                {
                    "Pushed" => FirstNonEmpty(entry.SkinRectPressed, entry.SkinRectHover, entry.SkinRect),
                    "Highlighted" or "HighlightedFocused" => FirstNonEmpty(entry.SkinRectHover, entry.SkinRect),
                    _ when disabled => FirstNonEmpty(entry.SkinRectDisabled, entry.SkinRect),
                    _ => entry.SkinRect,
                };
                ApplyNineSliceRect(nine, rectString);
                // Without a disabled rect, a disabled state shows the normal rect under the disabled tint.
                nine.Color = disabled && entry.SkinRectDisabled.Length == 0 ? DisabledSkinTint : Color.White;
            };
        }
        entry.Control.UpdateState();
    }

    private static void RestoreButtonStates(Entry entry, ButtonVisual visual)
    {
        if (entry.SavedButtonStateApplies == null) return;
        foreach (var state in visual.ButtonCategory.States)
            foreach (var (name, apply) in entry.SavedButtonStateApplies)
                if (name == state.Name) state.Apply = apply;
        entry.SavedButtonStateApplies = null;
    }

    // Wrap a TextBox's visual-state applies once so that, after the stock apply, the skin
    // shows skinrect_disabled in the Disabled state and the normal skin rect otherwise.
    private static void RefreshTextSkinStates(Entry entry)
    {
        if (entry.Control is not TextBoxBase { Visual: TextBoxBaseVisual visual } || entry.Skin is not { } nine) return;
        // Wrap once only, because the wrapper reads the entry's rects when it runs. A second wrap
        // would stack a wrapper around a wrapper on every skin change.
        if (!entry.TextStatesWrapped)
        {
            entry.TextStatesWrapped = true;
            foreach (var state in visual.TextboxCategory.States)
            {
                var stock = state.Apply;
                var disabled = state.Name == "Disabled";
                state.Apply = () =>
                {
                    stock?.Invoke();
                    // After ClearSkin sets SkinTexture to null, the wrapper runs only the stock
                    // apply and leaves the nine-slice alone.
                    if (entry.SkinTexture == null) return;
                    if (disabled && entry.SkinRectDisabled.Length > 0)
                    {
                        ApplyNineSliceRect(nine, entry.SkinRectDisabled);
                        // Only the disabled rect resets the colour. The normal branch keeps
                        // whatever tint is already there.
                        nine.Color = Color.White;
                    }
                    else ApplyNineSliceRect(nine, entry.SkinRect);
                };
            }
        }
        entry.Control.UpdateState();
    }

    private static bool CanDisable(Entry entry) =>
        entry.Kind == "button" || entry.Control is TextBoxBase;

    // The disabled flag lives on the Forms control. UpdateState re-applies the visual's
    // states, which is where the disabled look resides. A focused control loses its focus
    // before it is disabled.
    private static void SetActive(Entry entry, bool active)
    {
        // An unchanged flag returns early, so no focus change or state re-apply happens.
        if (entry.Control.IsEnabled == active) return;
        if (!active && entry.Control.IsFocused) entry.Control.IsFocused = false;
        entry.Control.IsEnabled = active;
        entry.Control.UpdateState();
    }

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
            if (value.Length > 0) return value;
        return "";
    }

    private static void ClearSkin(Entry entry)
    {
        entry.SkinAsset = "";
        var hadSkin = entry.SkinTexture != null;
        entry.SkinTexture = null;
        // Without a texture nothing on the visual was touched. Clearing SkinAsset above is still
        // needed so a pending resolve sees the mismatch and is dropped.
        if (!hadSkin) return;
        // SkinTexture is only set together with Skin.Texture in ApplySkinTexture, so Skin is
        // non-null when a texture was present.
        var nine = entry.Skin!;
        if (entry.Kind is "panel" or "drawing")
        {
            nine.Visible = false;
            nine.Texture = null;
            return;
        }
        // Drop the skin, keep the control (later opcodes may set another one). When the
        // theme cannot restore the background, the nine-slice goes back to the active
        // style's panel (windows) or bordered look; the visual's saved background colour
        // and the tint are put back as well.
        if (!GuiTheme.RestoreBackground(entry.Control))
        {
            var style = Gum.Forms.DefaultVisuals.V3.Styling.ActiveStyle.NineSlice;
            nine.ApplyState(entry.Kind == "window" ? style.Panel : style.Bordered);
            // Drop the frame width that ApplySkinLayout may have set for the skin.
            nine.CustomFrameTextureCoordinateWidth = null;
        }
        if (entry.SavedVisualColor is { } stockColor)
        {
            SetVisualBackgroundColor(entry.Control, stockColor);
            entry.SavedVisualColor = null;
        }
        if (entry.Tint is { } tint) nine.Color = tint;
        switch (entry.Control)
        {
            case Button { Visual: ButtonVisual buttonVisual }:
                // Restore the original state applies before UpdateState so the skin's
                // per-state rects are not applied again.
                RestoreButtonStates(entry, buttonVisual);
                entry.Control.UpdateState();
                break;
            case TextBox or PasswordBox or ScrollViewer or ComboBox:
                entry.Control.UpdateState();
                break;
        }
    }

    private static void UntintVisual(Entry entry)
    {
        // ??= keeps the colour from before the first untint. Saving on a second skin would record
        // White and lose the stock colour.
        entry.SavedVisualColor ??= GetVisualBackgroundColor(entry.Control);
        // Visuals outside the listed types give null and keep their own colour.
        if (entry.SavedVisualColor != null)
            SetVisualBackgroundColor(entry.Control, Color.White);
    }

    private static Color? GetVisualBackgroundColor(FrameworkElement control) => control.Visual switch
    {
        ButtonVisual visual => visual.BackgroundColor,
        WindowVisual visual => visual.BackgroundColor,
        TextBoxVisual visual => visual.BackgroundColor,
        PasswordBoxVisual visual => visual.BackgroundColor,
        ScrollViewerVisual visual => visual.BackgroundColor,
        ComboBoxVisual visual => visual.BackgroundColor,
        _ => null,
    };

    private static void SetVisualBackgroundColor(FrameworkElement control, Color color)
    {
        switch (control.Visual)
        {
            case ButtonVisual visual: visual.BackgroundColor = color; break;
            case WindowVisual visual: visual.BackgroundColor = color; break;
            case TextBoxVisual visual: visual.BackgroundColor = color; break;
            case PasswordBoxVisual visual: visual.BackgroundColor = color; break;
            case ScrollViewerVisual visual: visual.BackgroundColor = color; break;
            case ComboBoxVisual visual: visual.BackgroundColor = color; break;
        }
    }

    // Move a control under a named parent (onto its content pane when it has one) or back to
    // the root when there is no such parent, then recompute its factors and skin scale and
    // re-register a radio button's group.
    private void Reparent(Entry entry, string? parentName)
    {
        var root = GumService.Default.Root;
        // Nothing to do when no parent is asked for and the control already sits on the root or
        // has no parent.
        if (parentName == null && entry.Parent == null &&
            (entry.Control.Visual.Parent == null || entry.Control.Visual.Parent == root)) return;
        // Detach first so the visual is never in two child lists.
        Detach(entry.Control);
        if (parentName != null && _controls.TryGetValue(parentName, out var parent))
        {
            // A content element parents on the container's pane; anything else on its actor.
            if (parent.Content is { } pane) pane.AddChild(entry.Control.Visual);
            else parent.Control.AddChild(entry.Control);
            entry.Parent = parentName;
            // A stretch parent hands children its ChildSx/ChildSy instead of its own factors.
            SetFactors(entry, parent.Kind == "stretch" ? parent.ChildSx : parent.Sx,
                              parent.Kind == "stretch" ? parent.ChildSy : parent.Sy);
        }
        else
        {
            entry.Control.AddToRoot();
            entry.Parent = null;
            SetFactors(entry, 1f, 1f);
        }
        ApplySkinScaleTree(entry);
        if (entry.Control is RadioButton radio) Regroup(radio, keep: true);
    }

    // RadioButton keeps its groups in a static table keyed by container, so a control whose
    // parent changes (or which is destroyed) keeps a stale registration. Remove it from every
    // group, dropping emptied groups and containers; keep:true registers it again through its
    // GroupName.
    private static void Regroup(RadioButton radio, bool keep)
    {
        var groups = RadioButton.RadioButtonDictionary;
        // Keys are copied to a list because entries are removed from these dictionaries during the
        // loop, which live enumeration would not allow.
        foreach (var container in groups.Keys.ToList())
        {
            var byName = groups[container];
            // Same snapshot reason: emptied groups are removed while iterating.
            foreach (var name in byName.Keys.ToList())
            {
                if (byName[name].Remove(radio) && byName[name].Count == 0) byName.Remove(name);
            }
            if (byName.Count == 0) groups.Remove(container);
        }
        if (keep) radio.GroupName = radio.GroupName;
    }

    private static void Detach(FrameworkElement control)
    {
        // A visual with no parent is taken to be on the root.
        if (control.Visual.Parent != null) control.Visual.Parent = null;
        else control.RemoveFromRoot();
    }

    // Mark a programmatic write so the control's own change handlers can tell it from a
    // user edit.
    private static void WriteValue(Entry entry, Action write)
    {
        entry.ScriptWriting = true;
        try { write(); }
        finally { entry.ScriptWriting = false; }
    }

    // Snap to step and clamp to the slider's range.
    private static double Snap(Entry entry, Slider slider, double v)
    {
        // Math.Round rounds midpoints to even. With Minimum 0 and Step 5, 12 gives 10, 13 gives
        // 15, and 12.5 gives 2.5 steps, which rounds to 2, so 10.
        if (entry.Step > 0) v = slider.Minimum + Math.Round((v - slider.Minimum) / entry.Step) * entry.Step;
        // Math.Clamp throws when max is below min, so the upper bound is never allowed under
        // Minimum; an inverted range pins the value to Minimum.
        return Math.Clamp(v, slider.Minimum, Math.Max(slider.Minimum, slider.Maximum));
    }

    // LargeChange follows the range (a tenth of it, at least one step); the current value
    // is then snapped and clamped.
    private static void ClampSlider(Entry entry, Slider slider)
    {
        // Range 0..200 with Step 5 gives 20; range 0..50 with Step 10 gives max(5, 10) = 10.
        slider.LargeChange = Math.Max((slider.Maximum - slider.Minimum) / 10d, entry.Step);
        // Runs through WriteValue so the change handlers treat the snap as a script write.
        WriteValue(entry, () => slider.Value = Snap(entry, slider, slider.Value));
    }

    // Replace the combo's items, keeping the previous selection index when it still exists.
    private static void SetItems(Entry entry, ComboBox combo, JsonElement value)
    {
        // Read before the write below resets it to -1.
        var selected = combo.SelectedIndex;
        WriteValue(entry, () =>
        {
            // Drop the selection before the items it points at are cleared.
            combo.SelectedIndex = -1;
            combo.Items.Clear();
            if (value.ValueKind == JsonValueKind.Array)
                foreach (var item in value.EnumerateArray())
                    combo.Items.Add(item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : item.ToString());
            // With a previous index of 2 and a new list of two items, the selection stays cleared.
            if (selected >= 0 && selected < combo.Items.Count) combo.SelectedIndex = selected;
        });
        // With no selection left, clear the stale caption.
        if (combo.SelectedIndex < 0) combo.Text = "";
    }

    // Tabs build as a row of buttons in the strip: each sizes to its text plus 20 and fills
    // the strip's height. Themed tabs take the tab pieces, and the selected tab shows
    // tab.selected.
    private void SetTabs(Entry entry, JsonElement value)
    {
        if (entry.TabStrip is not { } strip) return;
        foreach (var button in entry.TabButtons)
        {
            // Forget the old text defaults so TextDefaults holds no text from removed tabs.
            if (button.Visual is ButtonVisual oldVisual)
                entry.TextDefaults.RemoveAll(t => t.T == oldVisual.TextInstance);
            button.Visual.Parent = null; // the strip's own Children list removes it
        }
        entry.TabButtons.Clear();
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var tabJson in value.EnumerateArray())
            {
                // Taken before the Add below, so the first button gets 0 and each click closure
                // keeps its own index.
                var index = entry.TabButtons.Count;
                var button = new Button
                {
                    Text = tabJson.ValueKind == JsonValueKind.String ? tabJson.GetString() ?? "" : tabJson.ToString(),
                };
                var visual = button.Visual;
                visual.WidthUnits = DimensionUnitType.RelativeToChildren;
                // With RelativeToChildren, this 20 is added to the text's width as padding.
                visual.Width = TabPadding;
                visual.HeightUnits = DimensionUnitType.PercentageOfParent;
                visual.Height = 100f;
                if (visual is ButtonVisual native)
                {
                    native.TextInstance.WidthUnits = DimensionUnitType.RelativeToChildren;
                    native.TextInstance.Width = 0f;
                    var text = native.TextInstance;
                    // The text's stock font and colour are recorded before TabStyle changes them.
                    entry.TextDefaults.Add((text, text.FontSize, text.IsBold, text.IsItalic,
                        text.Red, text.Green, text.Blue, text.Alpha));
                    if (entry.TabStyle is (var bold, var italic)) { text.IsBold = bold; text.IsItalic = italic; }
                }
                if (visual is ThemedButtonVisual themed)
                {
                    themed.Pieces.Normal = "tab";
                    themed.Pieces.Hover = "tab.hover";
                    themed.Pieces.Pressed = "tab.selected";
                    themed.Pieces.Disabled = null;
                }
                // Capture the name, not the entry. ClickTab looks the entry up at click time and
                // ignores clicks once the control is gone or the index is beyond the current tabs.
                var controlName = entry.Name;
                button.Click += (_, _) => ClickTab(controlName, index);
                strip.Children.Add(visual);
                entry.TabButtons.Add(button);
            }
        ApplyFont(entry);
        ApplyGeometry(entry);
        // Reset to -1 and re-select so the previous index is applied to the new buttons. It
        // becomes -1 when the new list is shorter. SelectTab itself never reports a change.
        var restore = entry.TabSelected;
        entry.TabSelected = -1;
        SelectTab(entry, restore);
    }

    private void ClickTab(string name, int index)
    {
        if (!_controls.TryGetValue(name, out var entry) || index >= entry.TabButtons.Count) return;
        // Read before SelectTab, which overwrites TabSelected. Clicking the tab that is already
        // selected therefore reports nothing.
        var selectionChanged = entry.TabSelected != index;
        SelectTab(entry, index);
        // Only a real selection change reports.
        if (selectionChanged) QueueChange(name, () => new { index, text = entry.TabButtons[index].Text ?? "" });
    }

    private static void SelectTab(Entry entry, int index)
    {
        // Any out-of-range index, including a negative one, means no tab is selected.
        if (index < 0 || index >= entry.TabButtons.Count) index = -1;
        entry.TabSelected = index;
        for (var i = 0; i < entry.TabButtons.Count; i++)
        {
            var button = entry.TabButtons[i];
            // Non-themed tabs keep the stock look; only the index is tracked for them.
            if (button.Visual is not ThemedButtonVisual native) continue;
            var selected = i == index;
            native.Pieces.Normal = selected ? "tab.selected" : "tab";
            native.Pieces.Hover = selected ? "tab.selected" : "tab.hover";
            // Re-apply the visual's state now so the new pieces paint without waiting for input.
            button.UpdateState();
        }
    }
}
