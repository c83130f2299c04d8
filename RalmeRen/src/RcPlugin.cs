namespace RalmeRen;

/// <summary>
/// A native window plugin: its id, title, window size and owner.
/// </summary>
public sealed class RcPlugin
{
    public required string Id { get; init; }
    public required string Title { get; set; }
    /// <summary>A caption text drawn at the right end of the title bar, or null.</summary>
    public string? Right { get; set; }
    /// <summary>Window width in pixels.</summary>
    public int Width { get; set; }
    /// <summary>Window height in pixels.</summary>
    public int Height { get; set; }
    /// <summary>Owner key of the plugin.</summary>
    public required string OwnerKey { get; set; }
    /// <summary>Owner display name. Null = title only.</summary>
    public string? OwnerName { get; set; }
}

/// <summary>
/// A user's live native-plugin connection: the window the plugin interface is rendered on and the client
/// that renders it.
/// </summary>
/// <typeparam name="TClient">The concrete client type.</typeparam>
public sealed class RcPluginSession<TClient> where TClient : class
{
    public required long Id { get; init; }
    public required TClient Client { get; init; }
    public required int WindowId { get; init; }
    public required string PluginId { get; init; }
    /// <summary>Set while the session is orphaned; null while live.</summary>
    public long? OrphanedAt { get; set; }
    /// <summary>Pending window operations for the client.</summary>
    internal List<string> Ops { get; } = [];
}
