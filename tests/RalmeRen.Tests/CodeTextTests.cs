/*
 * Checks CodeTokenizer's tokens per language, given as start and length over the text, and the
 * CodeEditing helpers. Each helper returns a CodeEdit of new text plus a resulting start and
 * length.
 */
using RalmeRen.Text;

namespace RalmeRen.Tests;

public class CodeTextTests
{
    /// <summary>
    /// Pairs each token's text with its kind; plain names such as r and a produce no token.
    /// </summary>
    private static List<(string, CodeTokenKind)> Tokens(string text, string lang) =>
        CodeTokenizer.Tokenize(text, lang).Select(t => (text.Substring(t.Start, t.Length), t.Kind)).ToList();

    [Fact]
    public void Js_is_tokenized_with_context()
    {
        // After a dot, if is a property. A slash after a number divides, a slash after + opens a
        // regex, and the slash inside [/] doesn't end it.
        var t = Tokens("let r = a.if / 2 + /x[/]/g; // end", "js");
        Assert.Equal([
            ("let", CodeTokenKind.Keyword), ("=", CodeTokenKind.Punctuation), (".", CodeTokenKind.Punctuation),
            ("if", CodeTokenKind.Property), ("/", CodeTokenKind.Punctuation), ("2", CodeTokenKind.Number),
            ("+", CodeTokenKind.Punctuation), ("/x[/]/g", CodeTokenKind.Regex), (";", CodeTokenKind.Punctuation),
            ("// end", CodeTokenKind.Comment)], t);
    }

    [Fact]
    public void Templates_nest_holes_and_modes_differ()
    {
        var t = Tokens("`a${ {b:1}.b }c` 0x1F_n", "js");
        Assert.Equal(("`a${", CodeTokenKind.String), t[0]);
        Assert.Equal(("}c`", CodeTokenKind.String), t[^2]);
        Assert.Equal(("0x1F_n", CodeTokenKind.Number), t[^1]);
        Assert.Equal(CodeTokenKind.Keyword, Tokens("type", "ts").Single().Item2);
        Assert.Empty(Tokens("type", "js"));
        // In json, a quoted string before a colon is a property, the minus sign belongs to the
        // number, and null is a literal.
        Assert.Equal([("\"k\"", CodeTokenKind.Property), (":", CodeTokenKind.Punctuation), ("-1.5e3", CodeTokenKind.Number),
            (",", CodeTokenKind.Punctuation), ("\"v\"", CodeTokenKind.String), ("null", CodeTokenKind.Literal)],
            Tokens("\"k\" : -1.5e3, \"v\" null", "json"));
        Assert.Empty(Tokens("let", "none"));
    }

    [Fact]
    public void Enter_keeps_the_indent_and_opens_blocks()
    {
        Assert.Equal(new CodeEdit("  a\n  ", 6, 0), CodeEditing.NewlineWithIndent("  a", 3, 0, "    "));
        // Between braces the spaces are dropped, and the inner line gets one indent unit, with the
        // position 6 right after it.
        Assert.Equal(new CodeEdit("{\n    \n}", 6, 0), CodeEditing.NewlineWithIndent("{  }", 1, 0, "    "));
        Assert.Equal(new CodeEdit("f(\n\tx", 4, 0), CodeEditing.NewlineWithIndent("f(SELx", 2, 3, "\t"));
    }

    [Fact]
    public void Tabs_indent_dedent_and_backspace_by_columns()
    {
        Assert.Equal(new CodeEdit("ab  c", 4, 0), CodeEditing.InsertSoftTab("abc", 2, 0, 4));
        // The empty line gets no indent; the result covers the first three lines, now 8 characters
        // long.
        Assert.Equal(new CodeEdit("  a\n\n  b\nc", 0, 8), CodeEditing.IndentLines("a\n\nb\nc", 0, 5, "  "));
        // The tab counts as a full width of 4 and is removed, while the five spaces lose four.
        Assert.Equal(new CodeEdit("a\n b\nc", 0, 4), CodeEditing.DedentLines("\ta\n     b\nc", 1, 4, 4));
        Assert.Equal(new CodeEdit("x", 0, 0), CodeEditing.DedentLines("  x", 2, 0, 4));
        Assert.Equal(new CodeEdit("    ", 4, 0), CodeEditing.SmartBackspace("      ", 6, 4));
        // With text before the position that isn't all spaces, the result is null.
        Assert.Null(CodeEditing.SmartBackspace(" a ", 3, 4));
        Assert.False(CodeEditing.SpansLines("a\nb", 0, 1));
    }
}
