namespace RalmeRen;

/// <summary>
/// Server-side font helpers. A font request may name an existing font file directly; otherwise the
/// ".ttf" and ".otf" extensions are tried. The extensions come from <see cref="Extensions"/>.
/// </summary>
public static class FontNames
{
    /// <summary>Lower-case extensions tried, in this order, when a request does not already end with one of them.</summary>
    public static readonly string[] Extensions = [".ttf", ".otf"];

    /// <summary>The face name of a family in the given style, e.g. "Family-BoldItalic".</summary>
    public static string FaceName(string family, bool bold, bool italic) =>
        family + (bold && italic ? "-BoldItalic" : bold ? "-Bold" : italic ? "-Italic" : "");

    /// <summary>The file names to try for <paramref name="requestName"/>: the name itself if it already ends with
    /// one of <see cref="Extensions"/> (case-insensitive comparison), otherwise the name plus each extension.</summary>
    public static string[] Candidates(string requestName)
    {
        foreach (var ext in Extensions)
            if (requestName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                return [requestName];
        return Extensions.Select(ext => requestName + ext).ToArray();
    }

    /// <summary>
    /// Finds, among the files of a storage area, the one a client asked for: for each of the
    /// <see cref="Candidates"/> in turn, <c>containsExact</c> tests the candidate first; failing that, the
    /// ordinally first name among <paramref name="fileNames"/> equal to the candidate case-insensitively is taken.
    /// Returns the resolved file name, or null if no candidate is found.
    /// </summary>
    public static string? Find(IReadOnlyCollection<string> fileNames, Func<string, bool> containsExact, string requestName)
    {
        foreach (var candidate in Candidates(requestName))
        {
            if (containsExact(candidate))
                return candidate;
            var shortest = fileNames.Where(n => string.Equals(n, candidate, StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.Ordinal).FirstOrDefault();
            if (shortest is not null) return shortest;
        }
        return null;
    }
}
