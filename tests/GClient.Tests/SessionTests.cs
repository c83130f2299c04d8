using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GClient.Networking;
using GClient.StandIns;
using RalmeRen.Networking;
using Xunit;

namespace GClient.Tests;

/// <summary>The session with the Login Server: resume, sign-out, retry, protocol version and key pinning.</summary>
[Collection(StandInCollection.Name)]
public sealed class SessionTests(WebStandIns web) : IAsyncLifetime
{
    /// <summary>
    /// Data folders created by the tests, deleted in DisposeAsync.
    /// </summary>
    private readonly List<string> _dirs = [];
    /// <summary>
    /// Servers still running, disposed in DisposeAsync. A test that stops one itself removes it
    /// from this list.
    /// </summary>
    private readonly List<LoginServer> _servers = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Servers are stopped before their folders are deleted.
        foreach (var s in _servers) await s.DisposeAsync();
        foreach (var d in _dirs) try { Directory.Delete(d, true); } catch (IOException) { }
    }

    /// <summary>A Login Server stand-in with its own data folder (so its own identity key).</summary>
    private async Task<LoginServer> StartLoginServerAsync(int port = 0, string? data = null)
    {
        // Passing an existing folder reuses its identity key. A new temporary folder gives a new
        // key.
        data ??= Directory.CreateTempSubdirectory("gclient-session-").FullName;
        _dirs.Add(data);
        var server = await GameServices.StartLoginServerAsync(data, port, default);
        _servers.Add(server);
        return server;
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick a free port. The listener is stopped at once so
        // connections to that port are refused until a server starts on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A remembered session, as the client saves it, for the Login Server on <paramref name="port"/>.</summary>
    private static string SavedSession(AuthLoginResult login, int port) => JsonSerializer.Serialize(new
    {
        RememberMe = true, Email = login.AccountName + "@test.invalid", login.AccountName, login.Token,
        TokenExpiresAt = login.ExpiresAt, LoginServerPort = port,
    });

    /// <summary>A server that answers the handshake's hello with another protocol version, as a newer Login Server does.</summary>
    private static (TcpListener, Task) VersionServer(int version)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return (listener, Task.Run(async () =>
        {
            using var tcp = await listener.AcceptTcpClientAsync();
            var stream = tcp.GetStream();
            // Only the 4-byte version is sent, in machine byte order, as the reply to the client's
            // hello.
            await stream.WriteAsync(BitConverter.GetBytes(version));
            // The stream is drained until the client closes it. A reset shows up as an IOException
            // and is ignored.
            try { await stream.CopyToAsync(Stream.Null); } catch (IOException) { }   // until the client hangs up
        }));
    }

    /// <summary>The settings file of a client run, once <paramref name="done"/> holds for it.</summary>
    private static JsonObject SettingsWhen(ClientProcess client, Func<JsonObject, bool> done, Action? meanwhile = null)
    {
        // Polls every 200 ms until ClientProcess.Timeout. The meanwhile action, such as a click,
        // runs on every poll.
        for (var end = DateTime.UtcNow + ClientProcess.Timeout; ; Thread.Sleep(200))
        {
            meanwhile?.Invoke();
            // The file may be missing or half written while the client saves it, so read and parse
            // errors just mean trying again.
            try { if (JsonNode.Parse(File.ReadAllText(client.SettingsFile)) is JsonObject s && done(s)) return s; }
            catch (Exception e) when (e is IOException or JsonException) { }
            if (DateTime.UtcNow > end) throw new TimeoutException(client.Output);
        }
    }

    // The status box: 420 px wide, centred, 40 px from the top; its buttons 180 x 32 at y 110, 16 px in from each side.
    private const int BoxLeft = (1280 - 420) / 2, ButtonY = 40 + 110 + 16;
    /// <summary>
    /// BoxLeft = (1280−420)/2 = 430 and ButtonY = 166. Retry is at the centre of the left button,
    /// 430+16+90 = 536, and Sign out is at the centre of the right one, 430+420−16−90 = 744.
    /// </summary>
    private const int RetryX = BoxLeft + 16 + 90, SignOutX = BoxLeft + 420 - 16 - 90;

    [Fact]
    public async Task ASavedSessionResumesAtStartAndPinsTheLoginServerKeyOnFirstUse()
    {
        var ls = await StartLoginServerAsync();
        var login = await web.NewAccountAsync("ss_resume");
        using var client = new ClientProcess(SavedSession(login, ls.Port));
        // The fingerprint the client pins on first contact must be the one this server presents.
        Assert.Equal(ls.Fingerprint, client.WaitLine(@"trusting and pinning (\w+) \(first use\)").Groups[1].Value);
        client.WaitLine(@"\[session\] Login Server verified");
        // No auth output means the token was resumed without signing in again.
        Assert.DoesNotContain("[auth]", client.Output);   // no password round trip

        // Waits until the client has saved exactly one pinned key.
        var saved = SettingsWhen(client, s => s["LoginServerKeys"]?.AsArray().Count == 1);
        Assert.Equal(ls.Fingerprint, (string?)saved["LoginServerKeys"]![0]);
        Assert.Equal(login.Token, (string?)saved["Token"]);
    }

    [Fact]
    public async Task ALoginServerThatIsDownOffersRetryWhichJoinsOnceItRunsAndSignOutForgetsTheToken()
    {
        // Nothing listens on this port yet, so the first connect is refused.
        int port = FreePort();
        var login = await web.NewAccountAsync("ss_down");
        using var client = new ClientProcess(SavedSession(login, port));
        client.WaitLine(@"\[session\] Connect failed \(ConnectingLogin\): Connection refused");

        // The server comes up on the same port, and Retry joins it.
        var ls = await StartLoginServerAsync(port);
        client.Click(RetryX, ButtonY);
        client.WaitLine(@"\[session\] Login Server verified");

        // Dropped: the status box again, and its Sign out forgets the saved session but not the email.
        await ls.DisposeAsync();
        // Already disposed, so it is removed to keep DisposeAsync from disposing it again.
        _servers.Remove(ls);
        // Sign out is clicked on each poll until the saved token is empty.
        var saved = SettingsWhen(client, s => (string?)s["Token"] == "", () => client.Click(SignOutX, ButtonY));
        Assert.Equal((true, login.AccountName + "@test.invalid"), ((bool)saved["RememberMe"]!, (string?)saved["Email"]));
    }

    [Fact]
    public async Task AClientRefusedForAnOlderProtocolIsSignedOutButKeepsItsSavedSession()
    {
        // The peer answers with one version above the client's.
        var (listener, serve) = VersionServer(SecureChannel.ProtocolVersion + 1);
        var login = await web.NewAccountAsync("ss_outdated");
        using var client = new ClientProcess(SavedSession(login, ((IPEndPoint)listener.LocalEndpoint).Port));
        // The expected line assumes the client's ProtocolVersion is 11, so the peer speaks 12.
        client.WaitLine(@"\[session\] Protocol version mismatch: this side speaks 11, the peer speaks 12");
        // Back on the login form (its controls are listed again on every show)...
        for (var end = DateTime.UtcNow + ClientProcess.Timeout; Regex.Matches(client.Output, @"\[ui\] email:").Count < 2; Thread.Sleep(100))
            Assert.True(DateTime.UtcNow < end, client.Output);
        // ...with the saved session left as it was.
        Assert.Equal(login.Token, (string?)JsonNode.Parse(File.ReadAllText(client.SettingsFile))!["Token"]);
        await serve.WaitAsync(TimeSpan.FromSeconds(10));
        listener.Stop();
    }

    [Fact]
    public void OnlyARememberedTokenWithMoreThanAMinuteLeftResumesAndSignOutForgetsIt()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // 70,000 ms is more than a minute left, so the session is usable. 50,000 ms is less, so it
        // is not.
        var settings = new ClientSettings { RememberMe = true, Email = "a@b.c", Token = "t", TokenExpiresAt = now + 70_000 };
        Assert.True(settings.HasUsableSession);
        settings.TokenExpiresAt = now + 50_000;
        Assert.False(settings.HasUsableSession);
        settings.TokenExpiresAt = now + 70_000;
        settings.RememberMe = false;
        // A token that is not remembered never resumes, whatever its expiry.
        Assert.False(settings.HasUsableSession);

        settings.RememberMe = true;
        // ClearSession empties the token but keeps RememberMe and the email.
        settings.ClearSession();
        Assert.Equal((false, "", true, "a@b.c"), (settings.HasUsableSession, settings.Token, settings.RememberMe, settings.Email));
    }

    [Fact]
    public async Task APinnedKeyIsAcceptedAcrossRestartsAndAChangedKeyIsRefused()
    {
        var data = Directory.CreateTempSubdirectory("gclient-session-").FullName;
        var ls = await StartLoginServerAsync(data: data);
        // The pin is stored upper-cased, and the connect below accepts it.
        string[] pins = [ls.Fingerprint.ToUpperInvariant()];
        await ls.DisposeAsync();
        _servers.Remove(ls);
        var login = await web.NewAccountAsync("ss_pinned");

        // The same data folder gives the restarted server the same key, so the pin still matches.
        var restarted = await StartLoginServerAsync(data: data);
        using (var peer = new WorldPeer())
        {
            await peer.Net.ConnectAsync("127.0.0.1", restarted.Port, login.AccountName!, login.Token!, pinnedFingerprints: pins);
            Assert.StartsWith("login True", peer.Next("login"));
        }

        // A new folder gives a new key, which the pins do not contain.
        var other = await StartLoginServerAsync();
        using var refused = new WorldPeer();
        var ex = await Assert.ThrowsAsync<ServerIdentityMismatchException>(() =>
            refused.Net.ConnectAsync("127.0.0.1", other.Port, login.AccountName!, login.Token!, pinnedFingerprints: pins));
        // The exception carries the fingerprint that was actually presented, and the connection is
        // not left open.
        Assert.Equal(other.Fingerprint, ex.Fingerprint);
        Assert.False(refused.Net.IsConnected);
    }
}
