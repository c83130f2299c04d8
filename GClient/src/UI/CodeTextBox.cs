using System.Collections.Generic;
using System.Drawing;
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.Forms.DefaultVisuals.V3;
using RalmeRen.Text;
using Microsoft.Xna.Framework.Input;

namespace GClient.UI;

/// <summary>
/// A TextBox that can act as a code editor: syntax colouring plus auto-indent and soft
/// tabs.  All of it is switched off by default, so an ordinary text box stays an ordinary
/// text box.
/// </summary>
public sealed class CodeTextBox : TextBox
{
    /// <summary>Colours for each token kind, RGB.</summary>
    public static readonly IReadOnlyDictionary<CodeTokenKind, Color> DefaultColors = new Dictionary<CodeTokenKind, Color>
    {
        [CodeTokenKind.Keyword]     = Color.FromArgb(199, 146, 234),
        [CodeTokenKind.String]      = Color.FromArgb(195, 232, 141),
        [CodeTokenKind.Tag]         = Color.FromArgb(247, 140, 108),
        [CodeTokenKind.Comment]     = Color.FromArgb(120, 140, 160),
        [CodeTokenKind.Number]      = Color.FromArgb(255, 203, 107),
        [CodeTokenKind.Variable]    = Color.FromArgb(130, 170, 255),
        [CodeTokenKind.Param]       = Color.FromArgb(137, 221, 255),
        [CodeTokenKind.Placeholder] = Color.FromArgb(240, 113, 120),
    };

    private string _syntax = "none";
    private bool _autoIndent;
    private bool _softTabs;
    private int _tabSize = 4;
    private readonly Dictionary<CodeTokenKind, Color> _colorOverrides = new();

    /// <summary>Raised after a keyboard edit this box made itself - a tab insert, an
    /// auto-indent newline, a smart backspace.</summary>
    public event System.Action? CodeEdited;

    public CodeTextBox()
    {
        // Enter has to reach HandleCharEntered as a newline, or auto-indent never sees it.
        AcceptsReturn = true;
        TextWrapping = TextWrapping.Wrap;
        KeyDown += (_, e) =>
        {
            // AcceptsTab follows SoftTabs (set in Refresh), so Tab is handled here only in
            // soft-tab mode, and a read-only box never edits on Tab.
            if (e.Key == Gum.Forms.Input.Keys.Tab && AcceptsTab && !IsReadOnly) HandleTab();
        };
    }

    // the colouring hangs off the visual's TextInstance, which only exists once a visual is
    // attached
    private TextBoxBaseVisual? BoxVisual => Visual as TextBoxBaseVisual;

    // --- configuration -------------------------------------------------------------------

    /// <summary>The syntax to colourise; <c>"none"</c> switches it off.</summary>
    public string Syntax { get => _syntax; set { _syntax = value; Refresh(); } }
    /// <summary>Enter keeps the current line's leading whitespace.</summary>
    public bool AutoIndent { get => _autoIndent; set { _autoIndent = value; Refresh(); } }
    /// <summary>Tab inserts spaces up to the next tab stop; Shift+Tab removes them.</summary>
    public bool SoftTabs { get => _softTabs; set { _softTabs = value; Refresh(); } }
    /// <summary>
    /// Clamped to 1..16, so 0 becomes 1 and 40 becomes 16. It needs no Refresh because IndentUnit
    /// and the tab edits read it at each keystroke.
    /// </summary>
    public int TabSize { get => _tabSize; set => _tabSize = System.Math.Clamp(value, 1, 16); }
    /// <summary>True when any mode that turns editing into a code buffer is on.</summary>
    public bool CodeMode => _syntax != "none" || _autoIndent || _softTabs;

    // --- colours -------------------------------------------------------------------------

    public void SetColors(IReadOnlyDictionary<CodeTokenKind, Color> overrides)
    {
        // The new table replaces the old one. Kinds missing from it fall back to DefaultColors
        // again.
        _colorOverrides.Clear();
        foreach ((var kind, var colour) in overrides) _colorOverrides[kind] = colour;
        Rehighlight();
    }

    /// <summary>
    /// An override wins, then the default. The result is null only when neither table has the kind.
    /// </summary>
    public Color? ColorFor(CodeTokenKind kind) =>
        _colorOverrides.TryGetValue(kind, out var c) ? c
        : DefaultColors.TryGetValue(kind, out var d) ? d : null;

    /// <summary>The override table keyed by the lower-case token kind, with
    /// <c>"r,g,b,a"</c> values.</summary>
    public Dictionary<string, string> ColorOverrides()
    {
        var d = new Dictionary<string, string>();
        // A Keyword override of RGB 199,146,234 with full alpha becomes "keyword" ->
        // "199,146,234,255".
        foreach ((var kind, var c) in _colorOverrides)
            d[kind.ToString().ToLowerInvariant()] = $"{c.R},{c.G},{c.B},{c.A}";
        return d;
    }

    // --- visual wiring -------------------------------------------------------------------

    private void Refresh()
    {
        var box = BoxVisual;
        // With no visual attached yet there is nothing to wire, and the settings stay in the
        // fields.
        if (box == null) return;
        AcceptsTab = _softTabs;          // tabs must reach key handling, not FocusNext
        if (CodeMode)
            CodeHighlight.Register(box.TextInstance, this);
        else
            CodeHighlight.Unregister(box.TextInstance);
        Rehighlight();
    }

    private void Rehighlight()
    {
        // Leaving code mode clears the inline colour runs, so old colouring is not left on plain
        // text.
        if (BoxVisual?.TextInstance.RenderableComponent is RenderingLibrary.Graphics.Text text)
        {
            if (CodeMode) CodeHighlight.Rebuild(this, text);
            else text.InlineVariables.Clear();
        }
    }

    // --- editing modes -------------------------------------------------------------------

    private string IndentUnit => new(' ', _tabSize);

    public override void HandleCharEntered(char character)
    {
        // Both '\r' and '\n' are caught. Returning skips the base handler, so the newline is not
        // inserted twice.
        if (_autoIndent && !IsReadOnly && (character == '\n' || character == '\r'))
        {
            ApplyEdit(CodeEditing.NewlineWithIndent(Text ?? "", SelStart, SelLength, IndentUnit));
            return;
        }
        base.HandleCharEntered(character);
    }

    public override void HandleBackspace(bool isCtrlDown = false)
    {
        // smart backspace takes a whole soft tab of indentation in one go, which is what makes
        // the tabs feel like real ones; anything else is the engine's own character-at-a-time.
        if (_softTabs && !isCtrlDown && SelectionLength == 0
            && CodeEditing.SmartBackspace(Text ?? "", CaretIndex, _tabSize) is { } edit)
        {
            ApplyEdit(edit);
            return;
        }
        base.HandleBackspace(isCtrlDown);
    }

    private void HandleTab()
    {
        // Shift is read from the keyboard state because only the key itself is checked from the
        // event.
        var shift = Keyboard.GetState().IsKeyDown(Keys.LeftShift)
                 || Keyboard.GetState().IsKeyDown(Keys.RightShift);
        var text = Text ?? "";
        if (shift)
        {
            // Shift+Tab dedents even with no selection.
            ApplyEdit(CodeEditing.DedentLines(text, SelStart, SelLength, _tabSize));
            return;
        }
        // A selection across lines indents every line. Otherwise spaces are inserted up to the
        // next tab stop.
        if (CodeEditing.SpansLines(text, SelStart, SelLength))
            ApplyEdit(CodeEditing.IndentLines(text, SelStart, SelLength, IndentUnit));
        else
            ApplyEdit(CodeEditing.InsertSoftTab(text, SelStart, SelLength, _tabSize));
    }

    /// <summary>
    /// With no selection the caret acts as a zero-length selection. Clamping keeps it inside the
    /// text: caret 7 in a 5-char text gives 5.
    /// </summary>
    private int SelStart { get => System.Math.Clamp(
        SelectionLength > 0 ? SelectionStart : CaretIndex, 0, (Text ?? "").Length); }
    /// <summary>
    /// The length is clamped so start plus length never passes the end of the text.
    /// </summary>
    private int SelLength => System.Math.Clamp(SelectionLength, 0, (Text ?? "").Length - SelStart);

    private void ApplyEdit(CodeEdit edit)
    {
        // An edit over MaxLength is dropped whole. Text, caret and selection stay as they were and
        // CodeEdited is not raised.
        if (MaxLength is { } max && edit.Text.Length > max) return;
        Text = edit.Text;
        // Caret and selection are set after the text, so they index the new text.
        CaretIndex = edit.Caret;
        SelectionStart = edit.SelStart;
        SelectionLength = edit.SelLength;
        CodeEdited?.Invoke();
    }
}
