using RalmeRen.Networking;

namespace RalmeRen;

/// <summary>
/// One rule of the server's asset data configuration. A rule maps a kind of file (<see cref="Category"/>)
/// onto a search <see cref="Folder"/> (relative to the server's data directory) plus a <see cref="Pattern"/>,
/// a .NET <see cref="System.IO.Enumeration.FileSystemName"/> simple expression: '?' matches any single character and '*'
/// matches any sequence, case-insensitively.
/// <para>
/// Text format (see <see cref="FolderConfig.DefaultText"/> / <see cref="FolderConfig.Load(string, string)"/>): one rule per line,
/// "&lt;type&gt; &lt;folder relative to the data directory&gt;/&lt;filename pattern&gt;", blank lines and
/// '#' comments ignored. Types: gan, file, image, head, body, sound, font, level (at least one level rule is
/// required). Only the last path segment may contain wildcards, so a rule names exactly one folder. Several
/// rules may share a folder (e.g. images/head.png and images/body.png).
/// </para>
/// </summary>
public sealed record FolderConfigRule(AssetCategory Category, string Folder, string Pattern)
{
    /// <summary>Case-insensitive file-name test against <see cref="Pattern"/>; see <see cref="System.IO.Enumeration.FileSystemName.MatchesSimpleExpression"/>.</summary>
    public bool MatchesFileName(string fileName) =>
        System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(Pattern, fileName);
}

/// <summary>The loaded, validated server folder configuration (<c>data/folders.cfg</c>).
/// Paths below a rule's <see cref="FolderConfigRule.Folder"/> are free; its <see cref="FolderConfigRule.Pattern"/>
/// must contain no '/' (enforced by <see cref="FolderConfig.Parse(string)"/>).</summary>
public sealed class FolderConfig
{
    public IReadOnlyList<FolderConfigRule> Rules { get; }
    /// <summary>Distinct folders of the level rules, in rule order.</summary>
    public IReadOnlyList<string> LevelFolders { get; }
    /// <summary>Each distinct (category, folder) pair of the rules, in rule order.</summary>
    public IReadOnlyList<(AssetCategory Category, string Folder)> DistinctRoots { get; }

    private FolderConfig(List<FolderConfigRule> rules)
    {
        Rules = rules;
        LevelFolders = rules.Where(r => r.Category == AssetCategory.Level).Select(r => r.Folder).Distinct(StringComparer.Ordinal).ToList();
        var roots = new List<(AssetCategory, string)>();
        foreach (var rule in rules)
            if (!roots.Contains((rule.Category, rule.Folder))) roots.Add((rule.Category, rule.Folder));
        DistinctRoots = roots;
    }

    /// <summary>The text written to a new <c>data/folders.cfg</c> (assets/ganis, assets/images, assets/sounds,
    /// assets/fonts, everything else under assets and levels under levels).</summary>
    public static string DefaultText => """
        # Folder configuration — one rule per line: <type> <folder>/<wildcard>
        # Types: gan, file, image, head, body, sound, font, level.
        # Paths are relative to the server's data/ directory and are searched in order.
        gan assets/ganis/*.gan
        image assets/images/*.png
        head assets/images/*.png
        body assets/images/*.png
        sound assets/sounds/*.wav
        font assets/fonts/*
        file assets/*
        level levels/*
        """ + "\n";

    /// <summary>Looks up the category of a <c>data/folders.cfg</c> rule <c>&lt;type&gt;</c> token; false if unknown.</summary>
    public static bool CategoryFromToken(string token, out AssetCategory category) =>
        TokenToCategory.TryGetValue(token, out category);

    private static readonly Dictionary<string, AssetCategory> TokenToCategory = new(StringComparer.OrdinalIgnoreCase)
    {
        ["file"] = AssetCategory.File,
        ["gan"] = AssetCategory.Gan,
        ["image"] = AssetCategory.Image,
        ["head"] = AssetCategory.Head,
        ["body"] = AssetCategory.Body,
        ["sound"] = AssetCategory.Sound,
        ["level"] = AssetCategory.Level,
        ["font"] = AssetCategory.Font,
    };

    /// <summary>
    /// The rules to search when the server resolves a file of the given category: every rule of the wanted
    /// category first (in rule order), then, as a fallback, the "file" rules. For <see cref="AssetCategory.File"/>
    /// this is just the "file" rules.
    /// </summary>
    public IReadOnlyList<FolderConfigRule> RulesFor(AssetCategory category) => category == AssetCategory.File
        ? Rules.Where(r => r.Category == AssetCategory.File).ToList()
        : Rules.Where(r => r.Category == category).Concat(Rules.Where(r => r.Category == AssetCategory.File)).ToList();

    /// <summary>Parses the folder configuration text. Throws InvalidDataException on a malformed line (unknown
    /// type, bad folder/pattern, traversal...) or when no level rule is present.</summary>
    public static FolderConfig Parse(string text)
    {
        var rules = new List<FolderConfigRule>();
        var lines = text.Split('\n');
        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var line = lines[lineIndex].Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;

            var parts = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                throw new InvalidDataException($"line {lineIndex + 1}: expected \"<type> <folder>/<wildcard>\", got \"{line}\".");
            if (!CategoryFromToken(parts[0], out var category))
                throw new InvalidDataException($"line {lineIndex + 1}: unknown type \"{parts[0]}\" " +
                    $"(expected one of: {string.Join(", ", TokenToCategory.Keys)}).");
            rules.Add(ParseRule(category, parts[1], lineIndex + 1));
        }

        if (!rules.Any(r => r.Category == AssetCategory.Level))
            throw new InvalidDataException("at least one \"level\" rule is required.");
        return new FolderConfig(rules);
    }

    private static FolderConfigRule ParseRule(AssetCategory category, string path, int lineNumber)
    {
        var (folder, pattern) = ParseFolderPattern(path, lineNumber);
        return new FolderConfigRule(category, folder, pattern);
    }

    /// <summary>Splits a rule path in the "folder/wildcard" form into its folder and filename pattern,
    /// rejecting malformed or unsafe paths (backslashes accepted). The wildcard may contain '?' and '*'.</summary>
    public static (string Folder, string Pattern) ParseFolderPattern(string path, int lineNumber)
    {
        var normalized = path.Replace('\\', '/');
        if (normalized.Contains('\0'))
            throw new InvalidDataException($"line {lineNumber}: path contains a NUL character.");
        if (Path.IsPathRooted(normalized) || normalized.StartsWith('/'))
            throw new InvalidDataException($"line {lineNumber}: \"{path}\" must be relative to the data directory.");
        var slash = normalized.LastIndexOf('/');
        if (slash < 0)
            throw new InvalidDataException($"line {lineNumber}: \"{path}\" needs a folder and a wildcard (e.g. images/*.png); rules directly at the data root are not allowed.");
        var folder = normalized[..slash];
        var pattern = normalized[(slash + 1)..];
        if (pattern.Length == 0)
            throw new InvalidDataException($"line {lineNumber}: \"{path}\" is missing the filename wildcard.");
        foreach (var segment in folder.Split('/'))
        {
            if (segment.Length == 0 || segment == "." || segment == "..")
                throw new InvalidDataException($"line {lineNumber}: \"{path}\" must not contain empty, \".\" or \"..\" segments.");
            if (segment.IndexOfAny(['*', '?']) >= 0)
                throw new InvalidDataException($"line {lineNumber}: wildcards are only allowed in the filename part of \"{path}\".");
        }
        return (folder, pattern);
    }

    /// <summary>Loads the configuration from a file. A missing file is created with the defaults.
    /// A malformed one falls back to the defaults. Any configured folder is created inside the data root.</summary>
    public static FolderConfig Load(string path, string dataRoot)
    {
        FolderConfig config;
        if (!File.Exists(path))
        {
            config = Parse(DefaultText);
            try { File.WriteAllText(path, DefaultText); Console.WriteLine($"[folders] Created default {Path.GetFileName(path)}."); }
            catch (Exception ex) { Console.WriteLine($"[folders] Could not write default {Path.GetFileName(path)}: {ex.Message}"); }
        }
        else
        {
            try { config = Parse(File.ReadAllText(path)); }
            catch (Exception ex) { Console.WriteLine($"[folders] Failed to load {Path.GetFileName(path)}: {ex.Message} — using defaults."); config = Parse(DefaultText); }
        }
        try { config.EnsureFoldersExist(dataRoot); }
        catch (Exception ex) { Console.WriteLine($"[folders] Could not create a configured folder: {ex.Message}"); }
        return config;
    }

    /// <summary>Creates every rule's folder under the data root if it does not exist yet.</summary>
    public void EnsureFoldersExist(string dataRoot)
    {
        var rootFull = Path.GetFullPath(dataRoot);
        foreach (var folder in Rules.Select(r => r.Folder).Distinct(StringComparer.Ordinal))
        {
            var full = Path.GetFullPath(Path.Combine(rootFull, folder));
            if (!full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException($"folder \"{folder}\" escapes the data directory.");
            Directory.CreateDirectory(full);
        }
    }
}
