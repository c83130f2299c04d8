using System.Text.Json;

namespace RalmeRen.Animations;

public static class AniParamsRules
{
    /// <summary>Maximum number of parameters an animation definition may declare.</summary>
    public const int MaxCount = 16;

    /// <summary>Maximum serialized length of an animation's params array.</summary>
    public const int MaxJsonLength = 2048;

    /// <summary>
    /// Validates an animation's "params" value — either empty/absent or a JSON array
    /// of at most <see cref="MaxCount"/> entries and <see cref="MaxJsonLength"/> characters —
    /// returning it unchanged, "" for an empty value or array, or null when invalid.
    /// </summary>
    public static string? Normalize(string? json)
    {
        // Null and empty both mean no parameters.
        if (string.IsNullOrEmpty(json))
            return "";
        // The length cap comes before parsing, so oversized input is never parsed. It counts
        // UTF-16 chars, not bytes.
        if (json.Length > MaxJsonLength)
            return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() > MaxCount)
                return null;
            // The caller's text is returned as given, not reformatted. An empty array such as "[]"
            // or "[ ]" becomes "".
            return document.RootElement.GetArrayLength() == 0 ? "" : json;
        }
        catch (JsonException) { return null; }
    }
}
