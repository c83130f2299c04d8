using System.Drawing;
using RalmeRen.Text;
using RenderingLibrary.Graphics;
using Gum.Wireframe;

namespace GClient.UI;

/// <summary>
/// Token colors for the editor. RenderingLibrary's text model already
/// supports per-range colors — <see cref="InlineVariable" /> carries a
/// <see cref="Color" /> per slice of the string — so the tokenizer's
/// offsets map straight onto the Text's RawText index space.
/// </summary>
public static class CodeHighlight
{
    /// Past this, lay text out undecorated rather than tokenize on every
    /// keystroke.
    public const int MaxHighlightedLength = 20000;

    /// Each TextBox's text element, mapped to its highlight config. The
    /// interception below only tracks elements registered here.
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GraphicalUiElement, CodeTextBox> Boxes
        = new();

    /// Wraps Gum's property hook: a `Text` or `TextNoTranslate` write to a
    /// registered text element goes to RawText and rebuilds the highlight;
    /// elements sized by their children then re-run their layout. Everything
    /// else passes through to the previous hook.
    public static void Install()
    {
        var inner = GraphicalUiElement.SetPropertyOnRenderable;
        GraphicalUiElement.SetPropertyOnRenderable = (renderable, element, name, value) =>
        {
            if ((name is "Text" or "TextNoTranslate") && renderable is Text text
                && Boxes.TryGetValue(element, out var box))
            {
                // The previous hook receives null for the text. The real string then goes straight
                // into RawText, which Rebuild indexes.
                inner(renderable, element, "TextNoTranslate", null);
                text.RawText = value as string;
                Rebuild(box, text);
                // Setting RawText directly skips Gum's own relayout. Elements whose size depends
                // on their children must re-measure here.
                if (element.WidthUnits == Gum.DataTypes.DimensionUnitType.RelativeToChildren
                    || element.HeightUnits == Gum.DataTypes.DimensionUnitType.RelativeToChildren)
                    element.UpdateLayout();
                return;
            }
            inner(renderable, element, name, value);
        };
    }

    /// Starts highlighting <paramref name="textElement" /> with the settings of <paramref name="box" />.
    public static void Register(GraphicalUiElement textElement, CodeTextBox box)
    {
        // Registering again replaces the config. The weak table lets dropped elements be collected
        // without an Unregister call.
        Boxes.AddOrUpdate(textElement, box);
    }

    /// Stops highlighting <paramref name="textElement" />.
    public static void Unregister(GraphicalUiElement textElement)
    {
        Boxes.Remove(textElement);
    }

    /// Re-derives the per-range overlay for <paramref name="text" />'s current
    /// string. <paramref name="box" /> supplies the syntax and the resolved
    /// token colors.
    public static void Rebuild(CodeTextBox box, Text text)
    {
        // Clearing comes first, so empty text, text over the limit and the "none" syntax all show
        // no stale colors. At 20,001 characters the text is laid out plain.
        text.InlineVariables.Clear();

        var source = text.RawText;
        if (string.IsNullOrEmpty(source) || source.Length > MaxHighlightedLength
            || box.Syntax == "none") return;

        // Coalesce adjacent tokens of one color, separated only by whitespace,
        // into one slice — fewer overlay entries.
        int runStart = 0, runEnd = 0;
        Color? runColor = null;
        void Flush()
        {
            if (runColor is { } color && runEnd > runStart)
                text.InlineVariables.Add(new InlineVariable
                {
                    VariableName = nameof(Color),
                    StartIndex = runStart,
                    CharacterCount = runEnd - runStart,
                    Value = color,
                });
        }

        foreach (var token in CodeTokenizer.Tokenize(source, box.Syntax))
        {
            // No color for this kind — left on the plain text color.
            if (box.ColorFor(token.Kind) is not { } color) continue;
            var end = token.Start + token.Length;
            // Tokens must arrive in increasing, non-overlapping order. An overlap gives a negative
            // span length, and AsSpan throws.
            if (runColor == color && source.AsSpan(runEnd, token.Start - runEnd).IsWhiteSpace())
            {
                runEnd = end;
                continue;
            }
            Flush();
            (runStart, runEnd, runColor) = (token.Start, end, color);
        }
        Flush();
    }
}
