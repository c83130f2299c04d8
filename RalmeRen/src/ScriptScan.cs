namespace RalmeRen;

/// <summary>One matching line.</summary>
/// <param name="RelPath">Data-folder relative path ('/' separators).</param>
/// <param name="LineNumber">1-based line number.</param>
/// <param name="Previous">The preceding source line, or <c>null</c> when this is the first line of the file.</param>
/// <param name="Line">The source line itself (length-capped by the scan).</param>
/// <param name="Next">The following source line, or <c>null</c> when this is the last line of the file.</param>
public sealed record ScriptScanMatch(string RelPath, int LineNumber, string? Previous, string Line, string? Next);

/// <summary>The outcome of a script-tree scan.</summary>
/// <param name="Matches">The matching lines (capped at the scan's match limit, in folder/file/line order).</param>
/// <param name="FilesSearched">Files actually read.</param>
/// <param name="FilesSkipped">Files skipped for being unreadable (I/O error) or an over-long line.</param>
/// <param name="MatchingFiles">Distinct files that had at least one match.</param>
/// <param name="TotalMatches">All matches, including the ones dropped by the cap.</param>
public sealed record ScriptScanResult(
    IReadOnlyList<ScriptScanMatch> Matches,
    int FilesSearched,
    int FilesSkipped,
    int MatchingFiles,
    int TotalMatches)
{
    /// <summary>Whether the match list was capped (more matches existed than were kept).</summary>
    public bool Truncated => TotalMatches > Matches.Count;
}
