using System.IO.Enumeration;

namespace RalmeRen;

/// <summary>Server-side search across the loaded TypeScript game scripts.</summary>
public static class ScriptScanner
{
	/// <summary>Minimum number of characters a search pattern must have.</summary>
	public const int MinQueryLength = 3;

	/// <summary>The <c>/scriptscan</c> type selectors the client accepts.</summary>
	public static readonly IReadOnlyList<string> TypeNames = ["weapons", "classes", "lib", "scripts", "all"];

	/// <summary>
	/// Parses a <c>/scriptscan</c> type selector. <c>scripts</c> means the files directly under the
	/// scripts root rather than a weapons/lib/classes directory, whereas <c>all</c> means every
	/// <c>.ts</c> under the root.
	/// </summary>
	public static bool TryParseType(string token, out ScriptScanType type)
	{
		// Surrounding spaces and case are ignored, so " Lib " parses as Lib.
		switch (token.Trim().ToLowerInvariant())
		{
			case "weapons": type = ScriptScanType.Weapons; return true;
			case "classes": type = ScriptScanType.Classes; return true;
			case "lib": type = ScriptScanType.Lib; return true;
			case "scripts": type = ScriptScanType.Scripts; return true;
			case "all": type = ScriptScanType.All; return true;
			// The out value must be assigned even on failure, so callers must check the return
			// value before using it.
			default: type = ScriptScanType.Weapons; return false;
		}
	}

	/// <summary>
	/// Searches every source file enumerated for <paramref name="type"/> for <paramref name="query"/>
	/// case-insensitively. Missing roots are empty results rather than errors; type-declaration files
	/// (<c>*.d.ts</c>) are skipped.
	/// <paramref name="canRead"/> filters by permission — sources it rejects count as <c>Skipped</c>
	/// rather than being read. Matches past <paramref name="maxMatches"/> are counted but not returned.
	/// Throws <see cref="ArgumentException"/> when <paramref name="query"/> is shorter than
	/// <see cref="MinQueryLength"/>.
	/// </summary>
	public static ScriptScanResult Scan(string scriptsRoot, ScriptScanType type, string query,
		Func<string, bool>? canRead = null, int maxMatches = int.MaxValue)
	{
		if (query.Length < MinQueryLength)
			throw new ArgumentException($"Search text must be at least {MinQueryLength} characters.", nameof(query));
		var matches = new List<ScriptScanMatch>();
		int scanned = 0, skipped = 0, filesWithMatches = 0, totalMatches = 0;
		foreach (var source in EnumerateSources(scriptsRoot, type))
		{
			// The path is prefixed with "scripts/" and uses forward slashes on every platform, so
			// canRead and the match paths see the form the folder rules use. For example,
			// root\weapons\gun.ts becomes "scripts/weapons/gun.ts".
			var rel = "scripts/" + Path.GetRelativePath(scriptsRoot, source).Replace('\\', '/');
			if (canRead != null && !canRead(rel))
			{
				skipped++;
				continue;
			}
			string[] lines;
			try { lines = File.ReadAllLines(source); }
			// A file removed or locked between the enumeration and the read is skipped, never
			// failing the whole scan.
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				skipped++;
				continue;
			}
			scanned++;
			bool anyHere = false;
			// Substring comparison: "not" also matches the "not" inside "cannot".
			for (int li = 0; li < lines.Length; li++)
			{
				if (lines[li].Contains(query, StringComparison.OrdinalIgnoreCase))
				{
					anyHere = true;
					totalMatches++;
					// totalMatches keeps counting past the cap. Only the list stops growing, so
					// the result still reports how many matches were left out.
					if (matches.Count < maxMatches)
						matches.Add(new ScriptScanMatch(rel, li + 1,
							li > 0 ? lines[li - 1] : null, lines[li],
							li + 1 < lines.Length ? lines[li + 1] : null));
				}
			}
			if (anyHere) filesWithMatches++;
		}
		return new ScriptScanResult(matches, scanned, skipped, filesWithMatches, totalMatches);
	}

	/// <summary>
	/// Wraps every case-insensitive occurrence of <paramref name="query"/> in <paramref name="line"/>
	/// with <paramref name="prefix"/> and <paramref name="suffix"/>. The markers are inserted, not
	/// substituted for the text: the line keeps the script's exact casing, so an occurrence the
	/// searcher typed one way is highlighted when the file spells it another.
	/// </summary>
	public static string WrapOccurrences(string line, string query, string prefix, string suffix)
	{
		// IndexOf with an empty query finds a match at the start position without advancing, so
		// returning here keeps the loop below from spinning forever.
		if (query.Length == 0)
			return line;
		// Measured in characters to match what the search found.
		var sb = new System.Text.StringBuilder(line.Length + 16);
		int start = 0;
		while (true)
		{
			int at = line.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
			if (at < 0)
				break;
			sb.Append(line, start, at - start).Append(prefix).Append(line, at, query.Length).Append(suffix);
			// The search resumes after the whole occurrence, so occurrences never overlap: "aaa"
			// in "aaaaaa" is wrapped twice, not four times.
			start = at + query.Length;
		}
		return sb.Append(line, start, line.Length - start).ToString();
	}

	/// <summary>
	/// Script source files (<c>*.ts</c>, not <c>*.d.ts</c>) for one <see cref="ScriptScanType"/>:
	/// a weapons/lib/classes directory recursively, the root's own files for
	/// <see cref="ScriptScanType.Scripts"/>, or every file under it for <see cref="ScriptScanType.All"/>,
	/// in stable order.
	/// </summary>
	public static IEnumerable<string> EnumerateSources(string scriptsRoot, ScriptScanType type)
	{
		// Any other value, including All, scans the whole root recursively.
		var (root, recursive) = type switch
		{
			ScriptScanType.Weapons => (Path.Join(scriptsRoot, "weapons"), true),
			ScriptScanType.Classes => (Path.Join(scriptsRoot, "classes"), true),
			ScriptScanType.Lib => (Path.Join(scriptsRoot, "lib"), true),
			ScriptScanType.Scripts => (scriptsRoot, false),
			_ => (scriptsRoot, true),
		};
		// A missing directory yields no sources instead of letting EnumerateFiles throw.
		if (!Directory.Exists(root)) return Array.Empty<string>();
		var opt = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
		// Sorting case-insensitively by path gives the same result order whatever order the file
		// system enumerates in.
		return Directory.EnumerateFiles(root, "*.ts", opt)
			.Where(IsScriptSource).OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
	}

	// Type-declaration files (*.d.ts) are declarations, not script code.
	private static bool IsScriptSource(string path)
	{
		var name = Path.GetFileName(path);
		return name.EndsWith(".ts", StringComparison.OrdinalIgnoreCase)
			&& !name.EndsWith(".d.ts", StringComparison.OrdinalIgnoreCase);
	}
}
