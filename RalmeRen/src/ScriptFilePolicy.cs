namespace RalmeRen;

/// <summary>What a scripted file operation asks for (mirrors file_operations.cs FileExistRead/Write/Delete).</summary>
public enum ScriptFileAccess
{
    Read,
    /// <summary>
    /// Only Write adds the root and read-only checks.
    /// </summary>
    Write,
}

/// <summary>
///     The sandbox policy for scripted data access — a faithful lift of LegacyServer's file_operations.cs: paths relative to
///     the data folder (slash-normalised, must stay inside it, no symlinked component), hard-blocked / read-only / open
///     classification relative to the protected folders, and the removed containment subsystems simply never hooking in.
///     Pure string/filesystem logic so both the script gateway (server) and the GFileSystem_* hook-handler path (service)
///     share the same rules.
/// </summary>
public static class ScriptFilePolicy
{
    /// <summary>
    ///     Protected folders that are hard-blocked for every scripted data access — read and write alike, at any depth
    ///     (compiled-script caches, gani/npc build output, other servers' account folders).
    /// </summary>
    private static readonly string[] BlockedFolders =
    [
        "accounts", "databases", "compiledScripts", "compiledClientScripts",
        "compiledClassScripts", "ganiCompiled", "npcBuild", "npcCheck",
    ];

    /// <summary>
    ///     Protected folders scripts may only read: legacy contributed scripts are loaded from here, so a script must
    ///     not be able to rewrite what runs next. At the data-folder root this additionally covers the registry files
    ///     legacy auto-loads (<see cref="ReadOnlyFiles" />).
    /// </summary>
    private static readonly string[] ReadOnlyFolders = ["scripts"];
    private static readonly string[] ReadOnlyFiles = ["flags.json", "collections.json"];

    /// <summary>
    ///     Resolves <paramref name="relative" /> (a path the script gave, relative to the data folder) against
    ///     <paramref name="dataRoot" /> and classifies it. On success fills <paramref name="full" /> (the absolute
    ///     path, segments exactly as the script wrote them) and <paramref name="canonical" /> (the slash-relative
    ///     path scripts see, empty for the data folder itself); on failure fills <paramref name="code" /> and
    ///     <paramref name="error" /> with the sandbox's voice (<c>invalid path '...'</c>, <c>'x' is protected</c>, ...).
    /// </summary>
    public static bool TryResolve(
        string dataRoot,
        string relative,
        ScriptFileAccess access,
        out string full,
        out string canonical,
        out string code,
        out string error)
    {
        full = "";
        canonical = "";
        code = "";
        error = "";
        // The root is normalised and its trailing separator trimmed, so the prefix check below
        // compares like with like.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));

        // A leading '/' is stripped, so "/x" means the data folder's x, not the filesystem root. A
        // null path becomes the data folder.
        string rel = (relative ?? "").Replace('\\', '/').TrimStart('/');
        // Colons are refused so drive-relative paths and NTFS alternate streams can't slip
        // through.
        if (rel.Contains('\0') || Path.IsPathRooted(rel) || rel.Contains(':'))
        {
            code = "EINVAL";
            error = "invalid path '" + relative + "'";
            return false;
        }

        // GetFullPath collapses "..", so for example "a/../../x" lands outside the root and fails
        // the prefix check.
        string resolved = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Join(root, rel)));
        // The added separator keeps a sibling like "/data2" from passing as being inside "/data".
        if (resolved != root && !resolved.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            code = "EINVAL";
            error = "path '" + relative + "' escapes the data folder";
            return false;
        }

        // Checks run on the resolved path, so "scripts/../accounts" is judged as "accounts".
        string canon = resolved == root ? "" : Path.GetRelativePath(root, resolved).Replace('\\', '/');

        if (IsBlocked(canon))
        {
            code = "EACCES";
            error = "'" + canon + "' is protected";
            return false;
        }

        if (access == ScriptFileAccess.Write)
        {
            // The root may be read (listed) but never written.
            if (canon.Length == 0)
            {
                code = "EACCES";
                error = "the data folder itself cannot be modified";
                return false;
            }

            if (IsReadOnly(canon))
            {
                code = "EACCES";
                error = "'" + canon + "' is read-only";
                return false;
            }
        }

        // Re-judge when a component is a symlink: the resolved target might be in a protected folder (or the
        // link is a decoy masking what the script really writes).
        if (HasSymlink(root, canon))
        {
            code = "EACCES";
            error = "'" + canon + "' passes through a symbolic link";
            return false;
        }

        // Out values are filled only on success. On failure full and canonical stay "".
        full = resolved;
        canonical = canon;
        return true;
    }

    /// <summary>Whether the canonical (slash-relative, possibly empty) path is hard-blocked for scripts.</summary>
    public static bool IsBlocked(string canonical)
    {
        string top = TopSegment(canonical);
        // Case-insensitive, so "Accounts/x" is blocked even on a case-sensitive filesystem.
        return BlockedFolders.Any(f => string.Equals(f, top, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether the canonical path is script-readable but not script-writable.</summary>
    public static bool IsReadOnly(string canonical)
    {
        string top = TopSegment(canonical);
        if (ReadOnlyFolders.Any(f => string.Equals(f, top, StringComparison.OrdinalIgnoreCase)))
            return true;
        // The registry files are read-only only at the top level: "flags.json" is,
        // "sub/flags.json" is not.
        return canonical.IndexOf('/') < 0 &&
               ReadOnlyFiles.Any(f => string.Equals(f, canonical, StringComparison.OrdinalIgnoreCase));
    }

    private static string TopSegment(string canonical)
    {
        int slash = canonical.IndexOf('/');
        return slash < 0 ? canonical : canonical[..slash];
    }

    /// <summary>True when any existing component under the root is a symbolic link (directory or file/device node).</summary>
    private static bool HasSymlink(string root, string canonical)
    {
        if (canonical.Length == 0)
            return false;

        string current = root;
        foreach (string segment in canonical.Split('/'))
        {
            current = Path.Join(current, segment);
            FileSystemInfo entry = Directory.Exists(current)
                ? new DirectoryInfo(current)
                : new FileInfo(current);
            // Tested before Exists, so a link whose target is missing still counts.
            if (entry.LinkTarget is not null)
                return true;

            // The first missing component ends the walk, since nothing below it exists yet.
            if (!entry.Exists)
                return false;
        }

        return false;
    }
}
