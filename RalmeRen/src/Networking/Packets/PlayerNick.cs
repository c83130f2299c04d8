namespace RalmeRen.Networking.Packets;

/// <summary>
/// Display-time sanitization for player nicknames, truncated to <see cref="MaxLength"/>.
/// </summary>
public static class PlayerNick
{
    public const int MaxLength = 40;

    /// <summary><see cref="ChatText.Sanitize"/> + truncation to <see cref="MaxLength"/>.</summary>
    public static string Sanitize(string? nick)
    {
        string s = ChatText.Sanitize(nick);
        // Truncation happens before TrimEnd, so the result can be shorter than MaxLength. For
        // example, if characters 38 and 39 are spaces, 38 remain.
        return s.Length <= MaxLength ? s : s[..MaxLength].TrimEnd();
    }
}
