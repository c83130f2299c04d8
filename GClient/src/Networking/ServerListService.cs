/*
 * Fetches the public server list over HTTP and wraps it in a ServerListResult holding either the
 * parsed entries or an error message. GetServersAsync sends a GET to the trimmed base URL plus
 * /api/servers and reads each element of the JSON "servers" array into a ServerEntry. A
 * non-success status or any thrown exception yields a failed result with an empty list instead of
 * propagating.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GClient.Networking;

public sealed record ServerListResult(bool Success, string Error, IReadOnlyList<ServerEntry> Servers);

/// <summary>
/// Async web-backend client for the public server list, reading the GET /api/servers response.
/// The caller runs it off the frame path — an HttpClient await never touches the render loop.
/// </summary>
public sealed class ServerListService
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public ServerListService(string baseUrl)
    {
        // Trimming trailing slashes keeps exactly one slash before api/servers whether or not the
        // base ends in one.
        _baseUrl = baseUrl.TrimEnd('/');
        // Exceeding this timeout throws TaskCanceledException, which the catch reports as "timed
        // out".
        _http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(10) };
    }

    public async Task<ServerListResult> GetServersAsync(CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage resp = await _http.GetAsync(_baseUrl + "/api/servers", ct);
            if (!resp.IsSuccessStatusCode)
                return new ServerListResult(false, $"Server list error ({(int)resp.StatusCode}).", System.Array.Empty<ServerEntry>());

            using Stream stream = await resp.Content.ReadAsStreamAsync(ct);
            using JsonDocument doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            List<ServerEntry> servers = new();
            foreach (JsonElement s in doc.RootElement.GetProperty("servers").EnumerateArray())
            {
                // Null names or IPs become empty strings, but a missing property or non-integer
                // port throws, and the catch discards every entry already parsed.
                servers.Add(new ServerEntry(
                    Name: s.GetProperty("name").GetString() ?? "",
                    Ip: s.GetProperty("ip").GetString() ?? "",
                    Port: s.GetProperty("port").GetInt32(),
                    Players: s.GetProperty("players").GetInt32()));
            }
            return new ServerListResult(true, "", servers);
        }
        catch (System.Exception ex)
        {
            return new ServerListResult(false, $"Server list unreachable at {_baseUrl} ({(ex is System.Threading.Tasks.TaskCanceledException ? "timed out" : ex.Message)})", System.Array.Empty<ServerEntry>());
        }
    }
}
