// Stand-in for the Login Server (127.0.0.1:14901) and one game server (127.0.0.1:14902): starts
// both in this process. Program.cs calls RunAsync; tests start either one on a chosen port.
namespace GClient.StandIns;

public static class GameServices
{
    public const int LoginServerPort = 14901;
    public const int GameServerPort = 14902;

    /// <summary>Runs the Login Server and the game server until <paramref name="ct"/> is cancelled.</summary>
    public static async Task RunAsync(string dataDir, CancellationToken ct)
    {
        await using var login = await StartLoginServerAsync(dataDir, LoginServerPort, ct);
        await using var game = await StartGameServerAsync(dataDir, GameServerPort, ct);
        await Task.WhenAll(login.Completion, game.Completion);
    }

    /// <summary>Starts a Login Server on 127.0.0.1:<paramref name="port"/> (0 = any free port, see <see cref="StandInServer.Port"/>).</summary>
    public static async Task<LoginServer> StartLoginServerAsync(string dataDir, int port, CancellationToken ct)
    {
        var server = new LoginServer(dataDir);
        await server.StartAsync(port, ct);
        return server;
    }

    /// <summary>Starts a game server on 127.0.0.1:<paramref name="port"/> (0 = any free port).</summary>
    public static async Task<GameServer> StartGameServerAsync(string dataDir, int port, CancellationToken ct)
    {
        var server = new GameServer(dataDir);
        await server.StartAsync(port, ct);
        return server;
    }
}
