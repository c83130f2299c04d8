namespace RalmeRen.Text;

/// <summary>
/// The result of an editing command: the new text and the resulting selection.
/// </summary>
public readonly record struct CodeEdit(string Text, int SelStart, int SelLength)
{
	/// <summary>The caret, i.e. the end of the selection.</summary>
	public int Caret => SelStart + SelLength;
}

/// <summary>
/// Pure caret-and-selection editing commands for the script editor. Auto-indentation follows the
/// user's indent unit (spaces or tabs). Everything operates on plain strings; positions are
/// character offsets in UTF-16.
/// </summary>
public static class CodeEditing
{
	private static int LineStart(string text, int index)
	{
		// Searching from index - 1 makes a caret just after a newline belong to the next line.
		// When no newline is found, -1 + 1 gives 0.
		return index > 0 ? text.LastIndexOf('\n', index - 1) + 1 : 0;
	}

	private static int LineEnd(string text, int index)
	{
		int newline = text.IndexOf('\n', index);
		return newline >= 0 ? newline : text.Length;
	}

	private static int LeadingWhitespace(string text, int lineStart, int limit)
	{
		int i = lineStart;
		while (i < limit && (text[i] == ' ' || text[i] == '\t'))
			i++;
		return i - lineStart;
	}

	/// <summary>
	/// Replaces the <paramref name="length"/> characters at <paramref name="start"/> with
	/// <paramref name="insert"/>.
	/// </summary>
	private static string Replace(string text, int start, int length, string insert) =>
		text.Remove(start, length).Insert(start, insert);

	/// <summary>
	/// Enter: the caret goes to a new line carrying the current line's leading whitespace; when the
	/// line's last significant character before the caret opens a block (<c>{</c> <c>(</c> <c>[</c> —
	/// trailing spaces/tabs ignored) the new line is indented one unit, and a matching closer that
	/// directly follows the caret is pushed onto its own line at the parent's indent. The selection
	/// is deleted first, like typing over it.
	/// <paramref name="indentUnit"/> is the user's one indent unit — spaces or a single tab.
	/// </summary>
	public static CodeEdit NewlineWithIndent(string text, int selStart, int selLength, string indentUnit)
	{
		// The selection is removed first, so every later position refers to the shortened text.
		text = Replace(text, selStart, selLength, "");
		int caret = selStart;
		int lineStart = LineStart(text, caret);
		string baseIndent = text.Substring(lineStart, LeadingWhitespace(text, lineStart, caret));
		// Trailing spaces and tabs are skipped, so "if (x) {  " still counts as opening a block.
		int bi = caret - 1;
		while (bi >= lineStart && (text[bi] == ' ' || text[bi] == '\t'))
			bi--;
		char prev = bi >= lineStart ? text[bi] : '\0';
		char closer = prev switch
		{
			'{' => '}',
			'(' => ')',
			'[' => ']',
			_ => '\0',
		};
		if (closer == 0)
			return Insert(text, caret, "\n" + baseIndent);
		string inner = baseIndent + indentUnit;
		int ci = caret;
		while (ci < text.Length && (text[ci] == ' ' || text[ci] == '\t'))
			ci++;
		// Whitespace between the caret and the closer is dropped with it. "{  }" with caret 1, no
		// base indent and a four-space unit becomes "{\n    \n}" with the caret at 6.
		if (ci < text.Length && text[ci] == closer)
			return new CodeEdit(text.Remove(caret, ci - caret).Insert(caret, "\n" + inner + "\n" + baseIndent), caret + 1 + inner.Length, 0);
		return Insert(text, caret, "\n" + inner);
	}

	private static CodeEdit Insert(string text, int at, string insert) =>
		new(text.Insert(at, insert), at + insert.Length, 0);

	/// <summary>
	/// Tab with no selection: deletes the selection and inserts spaces up to the next multiple of
	/// <paramref name="tabSize"/> (a full unit of spaces when the caret is already at such a column).
	/// </summary>
	public static CodeEdit InsertSoftTab(string text, int selStart, int selLength, int tabSize)
	{
		// A size below 1 is raised to 1, which keeps the column remainder from dividing by zero.
		tabSize = Math.Max(1, tabSize);
		text = Replace(text, selStart, selLength, "");
		int column = selStart - LineStart(text, selStart);
		// With tabSize 4, column 6 gets 2 spaces and column 8 gets a full 4.
		return Insert(text, selStart, new string(' ', tabSize - column % tabSize));
	}

	/// <summary>True when the selection covers more than one line.</summary>
	public static bool SpansLines(string text, int selStart, int selLength) =>
		selLength > 0 && text.IndexOf('\n', selStart, Math.Min(selLength, text.Length - selStart)) >= 0;

	/// <summary>
	/// Lines covered by the selection: from the first one's start to the last one's end, with a
	/// selection ending exactly at a line start not counting that line.
	/// </summary>
	private static (int Start, int End) LineRange(string text, int selStart, int selLength)
	{
		int end = selStart + selLength;
		// A selection ending right after a newline stops at the previous line, so selecting whole
		// lines with their final newline does not pull in the next line.
		if (selLength > 0 && end > 0 && text[end - 1] == '\n')
			end--;
		return (LineStart(text, selStart), LineEnd(text, end));
	}

	/// <summary>
	/// Tab over lines: every non-empty line of the selection gains one indent unit; the selection
	/// then covers the indented lines.
	/// </summary>
	public static CodeEdit IndentLines(string text, int selStart, int selLength, string indentUnit)
	{
		var (start, end) = LineRange(text, selStart, selLength);
		string block = text.Substring(start, end - start);
		string[] lines = block.Split('\n');
		for (int i = 0; i < lines.Length; i++)
			if (lines[i].Length > 0)
				lines[i] = indentUnit + lines[i];
		string indented = string.Join('\n', lines);
		return new CodeEdit(text[..start] + indented + text.Substring(end, text.Length - end), start, indented.Length);
	}

	/// <summary>
	/// Shift-tab over lines: removes one indent unit from every line of the selection (a single
	/// tab, or up to a tab-size run of spaces — a partial indent loses what it has). A multi-line
	/// selection then covers the dedented lines; otherwise the selection moves back by what was
	/// removed from its line, not past the line start.
	/// </summary>
	public static CodeEdit DedentLines(string text, int selStart, int selLength, int tabSize)
	{
		tabSize = Math.Max(1, tabSize);
		var (start, end) = LineRange(text, selStart, selLength);
		string block = text.Substring(start, end - start);
		string[] lines = block.Split('\n');
		int firstRemoved = 0;
		for (int i = 0; i < lines.Length; i++)
		{
			string line = lines[i];
			// A leading tab counts as one unit by itself. Otherwise up to tabSize spaces are
			// removed.
			int n = line.StartsWith('\t') ? 1 : 0;
			if (n == 0)
				while (n < tabSize && n < line.Length && line[n] == ' ')
					n++;
			lines[i] = line[n..];
			if (i == 0)
				firstRemoved = n;
		}
		string dedented = string.Join('\n', lines);
		string text2 = text[..start] + dedented + text[end..];
		// This is measured on the original text and selection, before the dedent.
		if (SpansLines(text, selStart, selLength))
		{
			return new CodeEdit(text2, start, dedented.Length);
		}
		// The caret moves back by what the first line lost, but never before the line start. With
		// selStart 6 and 4 spaces removed from a line at 0, the caret lands at 2.
		int caret = Math.Max(start, selStart - firstRemoved);
		// The length is clipped so the selection stays inside the new text.
		return new CodeEdit(text2, caret, Math.Min(selLength, text2.Length - caret));
	}

	/// <summary>
	/// Backspace in the indent: when everything from the line start to the caret is spaces, it
	/// removes back to the previous tab-size column; otherwise null (the editor's native delete
	/// runs).
	/// </summary>
	public static CodeEdit? SmartBackspace(string text, int caret, int tabSize)
	{
		tabSize = Math.Max(1, tabSize);
		int lineStart = LineStart(text, caret);
		int column = caret - lineStart;
		// At the line start there is no indent to remove, so the native delete handles it.
		if (column == 0)
			return null;
		for (int i = lineStart; i < caret; i++)
			if (text[i] != ' ')
				return null;
		// With tabSize 4, column 6 loses 2 spaces and column 8 loses 4.
		int amount = column % tabSize == 0 ? tabSize : column % tabSize;
		return new CodeEdit(text.Remove(caret - amount, amount), caret - amount, 0);
	}
}
