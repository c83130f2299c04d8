namespace RalmeRen.Text;

/// <summary>Syntax-highlight classes of a token.</summary>
public enum CodeTokenKind
{
	/// <summary>
	/// Text is value 0, so a default CodeToken has this kind.
	/// </summary>
	Text,
	Keyword,
	BuiltIn,
	String,
	Number,
	Comment,
	Preprocessor,
	Operator,
	Punctuation,
	Emphasis,
	Color,
	Property,
	Literal,
	Regex,
	// Kinds of the editor's template and markup modes.
	Tag,
	Variable,
	Param,
	Placeholder,
}

/// <summary>
/// One token of a highlighted text: <c>[Start, Start + Length)</c> in UTF-16 units.
/// </summary>
public readonly record struct CodeToken(int Start, int Length, CodeTokenKind Kind);
