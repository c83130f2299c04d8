// Stand-in for all of the game's outside servers in one program: the auth, server-list, social and
// update web services (stubs/Servers/Web) and the Login Server and game servers (stubs/Servers/Game).
using System.Runtime.InteropServices;

namespace GClient.StandIns;

public static class Program
{
    /// <summary>
    /// Usage: Servers [dataDir] [updateFolder version [minVersion]]. The data folder keeps accounts,
    /// sessions, friends and built update zips (default: "data" beside the executable). With an
    /// update folder and version, the update service offers that folder as the release.
    /// </summary>
    public static async Task Main(string[] args)
    {
        string dataDir = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Join(AppContext.BaseDirectory, "data"));
        var release = args.Length >= 3
            ? new UpdateRelease(Path.GetFullPath(args[1]), args[2], args.Length > 3 ? args[3] : "")
            : null;

        using var cts = new CancellationTokenSource();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, s => { s.Cancel = true; cts.Cancel(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, s => { s.Cancel = true; cts.Cancel(); });

        await using var web = await WebServices.StartAsync(dataDir, cts.Token, release);
        Console.WriteLine($"[standins] Data folder {dataDir}");
        Console.WriteLine($"[standins] Auth http://127.0.0.1:{WebServices.AuthPort}, server list http://127.0.0.1:{WebServices.ServerListPort}, " +
                          $"social ws://127.0.0.1:{WebServices.SocialPort}/ws, updates http://127.0.0.1:{WebServices.UpdatePort}" +
                          (release == null ? " (no update seeded)" : $" (offering {release.Version} from {release.Folder})"));
        try
        {
            await GameServices.RunAsync(dataDir, cts.Token);
            await Task.Delay(Timeout.Infinite, cts.Token);
        }
        catch (OperationCanceledException) { }
        Console.WriteLine("[standins] Stopping.");
    }
}
