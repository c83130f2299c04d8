using System.Text;
using System.Text.Json;

namespace GClient.Networking;

/// <summary>
/// Client cache of the active flags — mirrors the
/// collection cache's role for scope flags: the GetFlag* script reads answer
/// synchronously from here, kept current by the sync at login (full per
/// scope) and delta pushes (FlagChanged).
/// </summary>
public sealed class FlagCache
{
    /// <summary>
    /// Each scope maps a flag name to its value as raw JSON text.
    /// </summary>
    public Dictionary<string, string> Client { get; } = new();
    public Dictionary<string, string> ClientR { get; } = new();
    public Dictionary<string, string> ServerR { get; } = new();

    /// <summary>The cached scope as the FlagSyncPacket blob shape
    /// (name → raw json object) — what the client reports back in StreamHello
    /// as its per-connection sync baseline.</summary>
    public string JsonFor(string scope)
    {
        var dict = Scope(scope);
        // An empty scope short-circuits to "{}".
        if (dict.Count == 0) return "{}";
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var (name, json) in dict)
            {
                writer.WritePropertyName(name);
                writer.WriteRawValue(json, skipInputValidation: false);
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public void LoadScope(string scope, string objectJson)
    {
        var dict = Scope(scope);
        // The scope is cleared before parsing. Input that isn't a JSON object throws from
        // EnumerateObject and leaves the scope empty.
        dict.Clear();
        using var doc = JsonDocument.Parse(objectJson);
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            dict[prop.Name] = prop.Value.GetRawText();
        }
    }

    /// <summary>One delta: set name → json, or remove (json null).</summary>
    public void Apply(string scope, string name, string? json)
    {
        var dict = Scope(scope);
        // Removing a name that isn't present does nothing.
        if (json is null) dict.Remove(name);
        else dict[name] = json;
    }

    /// <summary>Session boundary: the next login starts from zero.</summary>
    public void Reset()
    {
        Client.Clear();
        ClientR.Clear();
        ServerR.Clear();
    }

    /// <summary>
    /// Any other scope string, including different casing of "client" or "clientr", lands in
    /// ServerR.
    /// </summary>
    private Dictionary<string, string> Scope(string scope) => scope switch
    {
        "client" => Client,
        "clientr" => ClientR,
        _ => ServerR,
    };
}
