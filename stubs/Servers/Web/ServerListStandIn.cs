// Stand-in for the server-list web service (GET /api/servers on port 4001): lists the game server
// stand-in, or the servers named in servers.json in the data folder, with live player counts.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GClient.StandIns;

internal static class ServerListStandIn
{
    private sealed record Listed(string Name, string Ip, int Port);

    /// <summary>The game server stand-in, listed when the data folder has no servers.json.</summary>
    private static readonly Listed GameServer = new("Stand-in World", "127.0.0.1", GameServices.GameServerPort);

    public static void Map(WebApplication app, string dataDir, SocialStandIn social)
    {
        string path = Path.Join(dataDir, "servers.json");
        app.MapGet("/api/servers", () =>
        {
            // servers.json: [{"name":…,"ip":…,"port":…},…]; read on every request so it can be edited live.
            var listed = File.Exists(path)
                ? JsonSerializer.Deserialize<List<Listed>>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? []
                : [GameServer];
            // Players are the accounts whose social presence is on that server.
            return Results.Json(new
            {
                servers = listed.Select(s => new { name = s.Name, ip = s.Ip, port = s.Port, players = social.CountAt(s.Ip, s.Port) }),
            });
        });
    }
}
