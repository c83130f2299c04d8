using System.IO.Enumeration;

namespace RalmeRen;

/// <summary>
/// One rule of the <see cref="StaffRights"/> folder policy: a permission mode for the scripts
/// files it covers.
/// </summary>
/// <param name="Folder">The relative folder the rule covers (see
/// <c>FolderConfig.ParseFolderPattern</c>).</param>
/// <param name="Pattern">A wildcard matched against the file name (e.g. <c>*.ts</c>).</param>
public sealed record FolderRightRule(FolderAccess Access, string Folder, string Pattern)
{
	/// <summary>Whether this rule's scope covers the exact file.</summary>
	public bool CoversFile(string relPath)
	{
		// The trailing slash keeps folder "scripts" from covering "scriptsold/x.ts". Case is
		// ignored.
		if (!relPath.StartsWith(Folder + "/", StringComparison.OrdinalIgnoreCase))
			return false;
		// Only the name after the last slash is matched against the wildcard, so "scripts" with
		// "*.ts" also covers "scripts/weapons/gun.ts" in subfolders.
		int slash = relPath.LastIndexOf('/');
		return FileSystemName.MatchesSimpleExpression(Pattern, relPath.AsSpan(slash + 1), ignoreCase: true);
	}

	/// <summary>Whether this rule's scope touches a directory — the tree only shows the paths a
	/// rule can actually reach.</summary>
	public bool CoversDirectory(string dirPath)
	{
		// The empty path is the tree root, which every rule reaches.
		if (dirPath.Length == 0)
			return true;
		// Three cases are accepted: the folder itself, a directory inside it, or an ancestor on
		// the way down to it. For example, a rule on "scripts/lib" makes "scripts" listable.
		return dirPath.Equals(Folder, StringComparison.OrdinalIgnoreCase)
			|| dirPath.StartsWith(Folder + "/", StringComparison.OrdinalIgnoreCase)
			|| Folder.StartsWith(dirPath + "/", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>The record line text stored in the rights file: <c>&lt;mode&gt; &lt;folder&gt;/&lt;wildcard&gt;</c>.</summary>
	public string ToLine() => $"{StaffRights.ModeToken(Access)} {Folder}/{Pattern}";
}

/// <summary>
/// An account's granted rights: right ids (see <see cref="Catalog"/>) in <see cref="Granted"/>
/// and the folder policy in <see cref="FolderRules"/>.
/// Right ids are trimmed and lower-cased on entry.
/// </summary>
public sealed class StaffRights
{
	/// <summary>
	/// When set, the folder rules are bypassed entirely. Only All sets it.
	/// </summary>
	private readonly bool _all;

	private StaffRights(IReadOnlySet<string> granted, IReadOnlyList<FolderRightRule> folderRules, bool all = false)
	{
		Granted = granted;
		FolderRules = folderRules;
		_all = all;
	}

	/// <summary>The right ids granted to this account. May be shared: never mutate it.</summary>
	public IReadOnlySet<string> Granted { get; }

	/// <summary>The rules of the folder policy, in file order. May be shared: never mutate it.</summary>
	public IReadOnlyList<FolderRightRule> FolderRules { get; }

	/// <summary>Whether the account holds the right. Admins hold everything.</summary>
	public bool Has(string right) => _all || Granted.Contains(right.ToLowerInvariant());

	/// <summary>The union of the access modes the folder policy grants covering a scripts file
	/// (admins: read+write on everything).</summary>
	public FolderAccess AccessForFile(string relPath)
	{
		// This is checked first because the admin instance carries no folder rules.
		if (_all)
			return FolderAccess.ReadWrite;
		FolderAccess access = FolderAccess.None;
		foreach (FolderRightRule rule in FolderRules)
			if (rule.CoversFile(relPath))
				access |= rule.Access;
		return access;
	}

	/// <summary>
	/// The folder policy grants <paramref name="mode"/> (<c>r</c>/<c>w</c>/<c>rw</c>) on the
	/// scripts file — full access means holding read and write (<c>rw</c> is accepted for the
	/// pair). Admins always pass.
	/// </summary>
	public bool HasFolderAccess(string mode, string relPath)
	{
		if (!ModeFromToken(mode, out FolderAccess asked))
			return false;
		// Every asked bit must be present, so "rw" fails on a file that only has read. An unknown
		// mode token always denies.
		return (AccessForFile(relPath) & asked) == asked;
	}

	/// <summary>Whether the tree should show this directory at all — any rule with read access
	/// reaching it. Admins see everything.</summary>
	public bool CanListDirectory(string dirPath)
	{
		if (_all)
			return true;
		foreach (FolderRightRule rule in FolderRules)
			if ((rule.Access & FolderAccess.Read) != 0 && rule.CoversDirectory(dirPath))
				return true;
		return false;
	}

	/// <summary>Parses a /scriptfolders mode token (<c>r</c>, <c>w</c> or <c>rw</c>).</summary>
	public static bool ModeFromToken(string token, out FolderAccess access)
	{
		// Tokens are compared exactly, untrimmed and case-sensitive: "R" or " r" is rejected.
		switch (token)
		{
			case "r": access = FolderAccess.Read; return true;
			case "w": access = FolderAccess.Write; return true;
			case "rw": access = FolderAccess.ReadWrite; return true;
			default: access = FolderAccess.None; return false;
		}
	}

	/// <summary>The /scriptfolders mode token of an access.</summary>
	public static string ModeToken(FolderAccess access) => access switch
	{
		FolderAccess.Read => "r",
		FolderAccess.Write => "w",
		_ => "rw",
	};

	/// <summary>Parses one rights-file record line (<c>&lt;mode&gt; &lt;folder&gt;/&lt;wildcard&gt;</c>).
	/// <exception cref="InvalidDataException">
	/// The line is malformed; the message carries the line number. <paramref name="lineNumber"/> is
	/// the 1-based position shown in the message.
	/// </exception>
	/// </summary>
	public static FolderRightRule ParseLine(string line, int lineNumber)
	{
		// A null separator array splits on any whitespace, and dropping empty entries lets runs of
		// spaces or tabs separate the columns. A wildcard containing a space therefore gives three
		// columns and is rejected.
		var columns = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
		if (columns.Length != 2)
			throw new InvalidDataException($"line {lineNumber}: expected \"<r|w|rw> <folder>/<wildcard>\", got \"{line}\".");
		if (!ModeFromToken(columns[0], out FolderAccess access))
			throw new InvalidDataException($"line {lineNumber}: unknown mode \"{columns[0]}\" (expected r, w or rw).");
		var (folder, pattern) = FolderConfig.ParseFolderPattern(columns[1], lineNumber);
		return new FolderRightRule(access, folder, pattern);
	}

	/// <summary>
	/// Parses the per-account rights data: the granted rights (ids are lower-cased; unknown ids are
	/// kept) and the folder policy. A malformed folder record is skipped and reported per line
	/// through <paramref name="onBadLine"/> (1-based), so one record's mistake never drops the
	/// others. Blank lines and lines starting with <c>#</c> are ignored.
	/// </summary>
	public static StaffRights Parse(IEnumerable<string> granted, IEnumerable<string> folderLines,
		Action<string>? onBadLine = null)
	{
		// Ids that are empty after trimming are dropped, and duplicates collapse in the set.
		var rights = new HashSet<string>(granted.Select(g => g.Trim().ToLowerInvariant()).Where(g => g.Length > 0));
		var folders = new List<FolderRightRule>();
		int lineNumber = 0;
		foreach (string raw in folderLines)
		{
			// The counter rises before the skip checks, so reported numbers stay 1-based positions
			// in the file, including blank and comment lines.
			lineNumber++;
			string line = raw.Trim();
			// The check runs after trimming, so an indented "#" line is also a comment.
			if (line.Length == 0 || line.StartsWith('#'))
				continue;
			try
			{
				folders.Add(ParseLine(line, lineNumber));
			}
			catch (InvalidDataException ex)
			{
				// The bad record is dropped and parsing continues with the next line.
				onBadLine?.Invoke(ex.Message);
			}
		}
		return new StaffRights(rights, folders);
	}

	/// <summary>
	/// The default folder-policy lines: read+write on every given folder plus the built-in
	/// <c>scripts</c> folder (deduplicated case-insensitively), and read on <c>accounts</c>.
	/// </summary>
	public static List<string> DefaultFolderLines(IEnumerable<string> folders)
	{
		var lines = new List<string>();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// "scripts" is appended last, so a caller's "Scripts" keeps its position and suppresses
		// the built-in entry.
		foreach (string folder in folders.Append("scripts"))
			if (seen.Add(folder))
				lines.Add("rw " + folder + "/*");
		// "accounts" goes through the same set, so if the caller listed it, it already has rw and
		// no read-only line is added.
		if (seen.Add("accounts"))
			lines.Add("r accounts/*");
		return lines;
	}

	/// <summary>
	/// The right ids an account can be granted. Plain-word ids: an account either has the right
	/// or does not.
	/// </summary>
	public static readonly IReadOnlyList<string> Catalog =
	[
		"warp", "warpplayer", "kick", "message", "grantweapons", "playerattrs", "changerights",
		"serveroptions", "folderconfig",
		"scripting", "leveleditor", "ganeditor", "sql", "sqladmin",
		"collections", "clearnpcs", "instances",
	];

	/// <summary>Nothing and no folder access — the baseline an admin builds a new account's rights on.</summary>
	public static StaffRights None { get; } = new(new HashSet<string>(), Array.Empty<FolderRightRule>());

	/// <summary>Admin view: every right and unrestricted access to every file.</summary>
	public static StaffRights All { get; } = new(new HashSet<string>(Catalog), Array.Empty<FolderRightRule>(), all: true);
}
