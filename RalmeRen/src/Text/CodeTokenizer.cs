namespace RalmeRen.Text;

// Source tokenizer behind the script editor's syntax colours.
//
// Language support is configuration, not machinery: each mode is a
// keyword set plus the constructions the lexer has to understand, and
// a new language is a case in `Tokenize`.
public static class CodeTokenizer
{
  // The mode names it accepts, in the order the editor's language picker
  // lists them. Maintained here, next to the modes themselves.
  public static readonly string[] Languages = { "js", "ts", "json" };

  // ECMAScript's keyword list; TypeScript's own words are added below.
  static readonly HashSet<string> JsKeywords = new()
  {
    "break","case","catch","class","const","continue","debugger","default",
    "delete","do","else","export","extends","finally","for","function","if",
    "import","in","instanceof","let","new","return","super","switch","throw",
    "try","typeof","var","void","while","with","yield","async","await","of",
    "from","static"
  };

  // TypeScript: ECMAScript plus its own vocabulary. A superset —
  // `type`, `interface` and the rest are ordinary identifiers in plain JS.
  static readonly HashSet<string> TsKeywords = new(JsKeywords)
  {
    "type","interface","enum","implements","readonly","declare","as",
    "namespace","abstract","private","protected","public","keyof","is",
    "infer","satisfies","any","unknown","never","number","string","boolean",
    "symbol","bigint","object"
  };

  static readonly HashSet<string> JsLiterals =
    new() { "true","false","null","undefined","this","NaN","Infinity" };

  static readonly HashSet<string> JsonLiterals = new() { "true", "false", "null" };

  public static IReadOnlyList<CodeToken> Tokenize(string text, string lang)
  {
    var tokens = new List<CodeToken>();
    // Null and empty text both give an empty list for every mode.
    if (string.IsNullOrEmpty(text)) return tokens;

    switch (lang)
    {
      case "js":
        new JsLexer(text, JsKeywords, tokens).Run();
        break;
      case "ts":
        new JsLexer(text, TsKeywords, tokens).Run();
        break;
      case "json":
        TokenizeJson(text, tokens);
        break;
      // An unknown mode tokenizes to nothing — to the editor, that is
      // plain text.
    }
    return tokens;
  }

  // ── shared scanners ──────────────────────────────────────────────────────

  static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_' || c == '$';
  static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$';

  // A number token ends where a code editor's highlighting would say it
  // does: radix digits after 0x/0b/0o, underscore separators, an exponent,
  // and a BigInt's trailing n.
  static int ScanNumber(string s, int i)
  {
    int n = s.Length;
    // A radix prefix is consumed together with the hex digits and underscores after it. For
    // example, "0xFF_FF" is one token six characters long.
    if (s[i] == '0' && i + 1 < n && "xXbBoO".Contains(s[i + 1]))
    {
      i += 2;
      while (i < n && (Uri.IsHexDigit(s[i]) || s[i] == '_')) i++;
    }
    else
    {
      while (i < n && (char.IsAsciiDigit(s[i]) || s[i] == '_' || s[i] == '.')) i++;
      // The exponent is taken only if a digit follows the optional sign. "1e+5" scans all four
      // characters, but in "1e+" the token stops before the 'e'.
      if (i < n && (s[i] == 'e' || s[i] == 'E'))
      {
        int j = i + 1;
        if (j < n && (s[j] == '+' || s[j] == '-')) j++;
        if (j < n && char.IsAsciiDigit(s[j]))
        {
          i = j;
          while (i < n && (char.IsAsciiDigit(s[i]) || s[i] == '_')) i++;
        }
      }
    }
    if (i < n && s[i] == 'n') i++;     // BigInt
    return i;
  }

  // A quoted string from its opening quote: escapes kept whole, stopping
  // short of any newline (an unterminated string ends at the line).
  // Returns the index just past the closing quote.
  static int ScanQuoted(string s, int i)
  {
    char quote = s[i++];
    while (i < s.Length)
    {
      char c = s[i];
      // An escape skips the next character, so an escaped quote never closes the string. If this
      // runs past the end, the loop exits and s.Length is returned.
      if (c == '\\') { i += 2; continue; }
      // The stop is at the newline, not past it, so the newline is left for the caller.
      if (c == '\n') return i;
      i++;
      // The index advances before the quote test, which makes the returned index land just past
      // the closing quote.
      if (c == quote) return i;
    }
    return s.Length;
  }

  // A comment starting at a `/` whose next char escalates it: `//` to the
  // newline, `/*` through `*/`. Returns the index just past it, or −1.
  static int ScanComment(string s, int i)
  {
    // A lone '/' at the very end of the text is never a comment.
    if (s[i] != '/' || i + 1 >= s.Length) return -1;
    if (s[i + 1] == '/')
    {
      int nl = s.IndexOf('\n', i);
      // A line comment ends before its newline, so the newline is not part of the comment token.
      return nl < 0 ? s.Length : nl;
    }
    if (s[i + 1] == '*')
    {
      int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
      return end < 0 ? s.Length : end + 2;
    }
    return -1;
  }

  // ── json ────────────────────────────────────────────────────────────────

  static void TokenizeJson(string s, List<CodeToken> tokens)
  {
    int i = 0;
    while (i < s.Length)
    {
      char c = s[i];

      if (char.IsWhiteSpace(c)) { i++; continue; }

      int comment = ScanComment(s, i);
      if (comment >= 0)
      {
        tokens.Add(new CodeToken(i, comment - i, CodeTokenKind.Comment));
        i = comment;
        continue;
      }

      if (c == '"')
      {
        int end = ScanQuoted(s, i);
        // A quoted string is a property name when a colon follows —
        // JSON has no other place for one.
        int k = end;
        while (k < s.Length && char.IsWhiteSpace(s[k])) k++;
        // Whitespace between the string and the colon is allowed, as in "key" : 1.
        var kind = k < s.Length && s[k] == ':' ? CodeTokenKind.Property : CodeTokenKind.String;
        tokens.Add(new CodeToken(i, end - i, kind));
        i = end;
        continue;
      }

      // A '-' counts only when a digit follows, and the token starts at the '-'. "-12" is one
      // three-character Number.
      if (char.IsAsciiDigit(c) || (c == '-' && i + 1 < s.Length && char.IsAsciiDigit(s[i + 1])))
      {
        int end = ScanNumber(s, c == '-' ? i + 1 : i);
        tokens.Add(new CodeToken(i, end - i, CodeTokenKind.Number));
        i = end;
        continue;
      }

      if (IsIdentStart(c))
      {
        int end = i + 1;
        while (end < s.Length && IsIdentPart(s[end])) end++;
        // JSON only ever allows these three; any other word gets no token.
        if (JsonLiterals.Contains(s[i..end]))
          tokens.Add(new CodeToken(i, end - i, CodeTokenKind.Literal));
        // Words other than true, false and null are skipped without a token.
        i = end;
        continue;
      }

      // Every remaining character becomes its own one-character Punctuation token.
      tokens.Add(new CodeToken(i, 1, CodeTokenKind.Punctuation));
      i++;
    }
  }

  // ── js / ts (ECMAScript lexer) ──────────────────────────────────────────
  // A plain lexer that knows what an expression expects:
  //   - `/` opens a RegExp literal only where an expression may begin, and
  //     is a division operator after a value.
  //   - backtick templates nest: a `${ }` hole's braces count, so the `}`
  //     that closes one hole never ends the template early.
  //   - a `.member` name, however it's spelled, is a property.

  sealed class JsLexer
  {
    readonly string s;
    readonly HashSet<string> keywords;
    readonly List<CodeToken> tokens;

    // Brace depth of each open template hole; the `}` that returns a
    // depth to zero closes the hole and reopens the template body.
    readonly Stack<int> _holes = new();

    // What was most recently *emitted as a token* (comments don't
    // count) — enough for every context decision the lexer makes.
    CodeTokenKind? _last;
    char _lastPunct;

    public JsLexer(string s, HashSet<string> keywords, List<CodeToken> tokens)
    {
      this.s = s;
      this.keywords = keywords;
      this.tokens = tokens;
    }

    public void Run()
    {
      // Every branch of Step returns an index greater than i, so the loop always ends.
      for (int i = 0; i < s.Length; i = Step(i))
      { }
    }

    void Emit(int start, int end, CodeTokenKind kind)
    {
      // Empty spans are dropped and leave _last unchanged.
      if (end <= start) return;
      tokens.Add(new CodeToken(start, end - start, kind));
      if (kind != CodeTokenKind.Comment) _last = kind;
    }

    // One token (or one whitespace run); returns the next index.
    int Step(int i)
    {
      char c = s[i];

      if (char.IsWhiteSpace(c)) return i + 1;

      int comment = ScanComment(s, i);
      if (comment >= 0)
      {
        Emit(i, comment, CodeTokenKind.Comment);
        return comment;
      }

      if (c == '\'' || c == '"')
      {
        int end = ScanQuoted(s, i);
        Emit(i, end, CodeTokenKind.String);
        return end;
      }

      if (c == '`') return ScanTemplate(i, i + 1);

      // A leading-dot number such as ".5" is caught here, before '.' can become Punctuation.
      if (char.IsAsciiDigit(c) || (c == '.' && i + 1 < s.Length && char.IsAsciiDigit(s[i + 1])))
      {
        int end = ScanNumber(s, i);
        Emit(i, end, CodeTokenKind.Number);
        return end;
      }

      if (IsIdentStart(c))
      {
        int end = i + 1;
        while (end < s.Length && IsIdentPart(s[end])) end++;
        var word = s[i..end];

        // A member name: `obj.if` is spelled like a keyword but names a
        // property — recognised by the preceding `.`.
        if (_last == CodeTokenKind.Punctuation && _lastPunct == '.')
          Emit(i, end, CodeTokenKind.Property);
        else if (JsLiterals.Contains(word))
          Emit(i, end, CodeTokenKind.Literal);
        else if (keywords.Contains(word))
          Emit(i, end, CodeTokenKind.Keyword);
        else
          _last = CodeTokenKind.Text;
        return end;
      }

      // RegExp literal — `/` opens one only where an expression may begin.
      if (c == '/' && RegexAllowed())
      {
        int end = ScanRegex(i);
        // If ScanRegex returns -1, the slash falls through and is emitted as one Punctuation
        // character.
        if (end > 0)
        {
          Emit(i, end, CodeTokenKind.Regex);
          return end;
        }
      }

      // Track template-hole braces so the `}` that returns a hole to
      // depth zero reopens its template rather than continuing as code.
      if (_holes.Count > 0)
      {
        if (c == '{')
        {
          // A `{` inside a hole raises the hole's depth, so an object literal's `}` lowers it
          // again.
          _holes.Push(_holes.Pop() + 1);
        }
        else if (c == '}')
        {
          int d = _holes.Pop();
          // The closing `}` of a hole gets no Punctuation token. It becomes the first character of
          // the resumed template's String token.
          if (d == 0) return ScanTemplate(i, i + 1);
          _holes.Push(d - 1);
        }
      }

      Emit(i, i + 1, CodeTokenKind.Punctuation);
      // _lastPunct is read only while _last is Punctuation, so only a punctuation emit needs to
      // set it.
      _lastPunct = c;
      return i + 1;
    }

    // True where an expression may begin: the previous token is an
    // operator-like one, a keyword such as `return`, or nothing.
    bool RegexAllowed()
    {
      return _last switch
      {
        null => true,
        CodeTokenKind.Punctuation => _lastPunct switch
        {
          ')'
          or ']'
          or '}' => false,    // after a closing bracket `/` divides
          _ => true,          // any other punctuation accepts an operand
        },
        // After a keyword an expression begins.
        CodeTokenKind.Keyword => true,
        _ => false,
      };
    }

    // A RegExp literal body through flags, or −1 if the line ends first —
    // an unterminated regex is not one, and the slash was an operator.
    int ScanRegex(int i)
    {
      bool inClass = false;
      for (int j = i + 1; j < s.Length; j++)
      {
        char c = s[j];
        if (c == '\n') return -1;
        // The extra increment plus the loop's own skips the escaped character, so `\/` does not
        // end the body.
        if (c == '\\') { j++; continue; }
        // Inside a character class a '/' does not close the literal. For example, /[/]/ is one
        // Regex token.
        if (c == '[') { inClass = true; continue; }
        if (c == ']') { inClass = false; continue; }
        if (c == '/' && !inClass)
        {
          j++;
          while (j < s.Length && char.IsAsciiLetterLower(s[j])) j++;
          return j;
        }
      }
      return -1;
    }

    // A template string from its opening backtick or the `}` that closes
    // a hole. Holes are counted, so a nested object or block brace never
    // mistakes itself for `${`'s close.
    int ScanTemplate(int i, int body)
    {
      int j = body;
      while (j < s.Length)
      {
        char c = s[j];
        if (c == '\\') { j += 2; continue; }    // an escaped pair kept whole
        if (c == '`')
        {
          Emit(i, j + 1, CodeTokenKind.String);
          return j + 1;
        }
        if (c == '$' && j + 1 < s.Length && s[j + 1] == '{')
        {
          // The hole is expression code, left to the lexer.
          Emit(i, j + 2, CodeTokenKind.String);
          _holes.Push(0);
          // Setting _last to `{` lets a RegExp begin the hole's expression.
          _last = CodeTokenKind.Punctuation;
          _lastPunct = '{';
          return j + 2;
        }
        j++;
      }
      // No closing backtick: the string runs to the end of the text,
      // newlines and all.
      Emit(i, s.Length, CodeTokenKind.String);
      return s.Length;
    }
  }
}
