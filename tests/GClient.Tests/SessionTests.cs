using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using GClient.StandIns;
using RalmeRen.Networking;
using Xunit;

namespace GClient.Tests;

/// <summary>The session with the Login Server: resume, sign-out, retry, protocol version and key pinning (jobs A-4…A-9).</summary>
[Collection(StandInCollection.Name)]
public sealed class SessionTests(WebStandIns web) : IAsyncLifetime
{
    private readonly List<string> _dirs = [];
    private readonly List<LoginServer> _servers = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var s in _servers) await s.DisposeAsync();
        foreach (var d in _dirs) try { Directory.Delete(d, true); } catch (IOException) { }
    }

    /// <summary>A Login Server stand-in with its own data folder (so its own identity key).</summary>
    private async Task<LoginServer> StartLoginServerAsync(int port = 0, string? data = null)
    {
        data ??= Directory.CreateTempSubdirectory("gclient-session-").FullName;
        _dirs.Add(data);
        var server = await GameServices.StartLoginServerAsync(data, port, default);
        _servers.Add(server);
        return server;
    }

    [Fact]
    public async Task ASavedSessionResumesAtStartAndPinsTheLoginServerKeyOnFirstUse()
    {
        var ls = await StartLoginServerAsync();
        var login = await web.NewAccountAsync("ss_resume");
        using var client = new ClientProcess(JsonSerializer.Serialize(new
        {
            RememberMe = true, Email = "ss_resume@test.invalid", login.AccountName, login.Token,
            TokenExpiresAt = login.ExpiresAt, LoginServerPort = ls.Port,
        }));
        Assert.Equal(ls.Fingerprint, client.WaitLine(@"trusting and pinning (\w+) \(first use\)").Groups[1].Value);
        client.WaitLine(@"\[session\] Login Server verified");
        Assert.DoesNotContain("[auth]", client.Output);   // no password round trip

        JsonObject? saved = null;
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end && saved?["LoginServerKeys"]?.AsArray().Count != 1; Thread.Sleep(100))
            try { saved = JsonNode.Parse(File.ReadAllText(client.SettingsFile))!.AsObject(); } catch (Exception e) when (e is IOException or JsonException) { }
        Assert.Equal(ls.Fingerprint, (string?)saved!["LoginServerKeys"]![0]);
        Assert.Equal(login.Token, (string?)saved["Token"]);
    }

    [Fact]
    public void OnlyARememberedTokenWithMoreThanAMinuteLeftResumesAndSignOutForgetsIt()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var settings = new ClientSettings { RememberMe = true, Email = "a@b.c", Token = "t", TokenExpiresAt = now + 70_000 };
        Assert.True(settings.HasUsableSession);
        settings.TokenExpiresAt = now + 50_000;
        Assert.False(settings.HasUsableSession);
        settings.TokenExpiresAt = now + 70_000;
        settings.RememberMe = false;
        Assert.False(settings.HasUsableSession);

        settings.RememberMe = true;
        settings.ClearSession();
        Assert.Equal((false, "", true, "a@b.c"), (settings.HasUsableSession, settings.Token, settings.RememberMe, settings.Email));
    }

    [Fact]
    public async Task SignOutClosesTheLinkWithoutADisconnectAndTheTokenStillSignsInAgain()
    {
        var ls = await StartLoginServerAsync();
        var login = await web.NewAccountAsync("ss_signout");
        using var peer = await WorldPeer.JoinAsync(ls.Port, login);
        int disconnects = 0;
        peer.Net.Disconnected += _ => disconnects++;
        peer.Net.CloseNow();
        peer.Net.Update();
        Assert.Equal((false, ""), (peer.Net.IsConnected, peer.Net.ServerFingerprint));

        await peer.Net.ConnectAsync("127.0.0.1", ls.Port, login.AccountName!, login.Token!);
        Assert.StartsWith("login True", peer.Next("login"));
        Assert.Equal(0, disconnects);
    }

    [Fact]
    public async Task AnUnreachableLoginServerFailsUntilItRunsAndADropIsReported()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var login = await web.NewAccountAsync("ss_retry");
        using var peer = new WorldPeer();
        var refused = await Assert.ThrowsAsync<SocketException>(() => peer.Net.ConnectAsync("127.0.0.1", port, login.AccountName!, login.Token!));
        Assert.Equal(SocketError.ConnectionRefused, refused.SocketErrorCode);

        // Retry, once the server runs: the same client connects.
        var ls = await StartLoginServerAsync(port);
        await peer.Net.ConnectAsync("127.0.0.1", port, login.AccountName!, login.Token!);
        Assert.StartsWith("login True", peer.Next("login"));

        await ls.DisposeAsync();
        _servers.Remove(ls);
        Assert.StartsWith("disconnected", peer.Next("disconnected"));
        Assert.False(peer.Net.IsConnected);
    }

    [Fact]
    public async Task ALoginServerOfAnotherProtocolVersionIsRefusedWithItsVersion()
    {
        // A server that answers the handshake's hello with a newer version, as a newer Login Server does.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var serve = Task.Run(async () =>
        {
            using var tcp = await listener.AcceptTcpClientAsync();
            var stream = tcp.GetStream();
            await stream.WriteAsync(BitConverter.GetBytes(SecureChannel.ProtocolVersion + 1));
            try { await stream.CopyToAsync(Stream.Null); } catch (IOException) { }   // until the client hangs up
        });
        using var peer = new WorldPeer();
        var login = await web.NewAccountAsync("ss_version");
        var ex = await Assert.ThrowsAsync<ProtocolVersionMismatchException>(() =>
            peer.Net.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, login.AccountName!, login.Token!));
        Assert.Equal((11, 12), (ex.LocalVersion, ex.RemoteVersion));
        await serve.WaitAsync(TimeSpan.FromSeconds(10));
        listener.Stop();

        // Nothing of the refused link is left behind: the client can sign in elsewhere.
        var ls = await StartLoginServerAsync();
        await peer.Net.ConnectAsync("127.0.0.1", ls.Port, login.AccountName!, login.Token!);
        Assert.StartsWith("login True", peer.Next("login"));
    }

    [Fact]
    public async Task APinnedKeyIsAcceptedAcrossRestartsAndAChangedKeyIsRefused()
    {
        var data = Directory.CreateTempSubdirectory("gclient-session-").FullName;
        var ls = await StartLoginServerAsync(data: data);
        string[] pins = [ls.Fingerprint.ToUpperInvariant()];
        await ls.DisposeAsync();
        _servers.Remove(ls);
        var login = await web.NewAccountAsync("ss_pinned");

        var restarted = await StartLoginServerAsync(data: data);
        using (var peer = new WorldPeer())
        {
            await peer.Net.ConnectAsync("127.0.0.1", restarted.Port, login.AccountName!, login.Token!, pinnedFingerprints: pins);
            Assert.StartsWith("login True", peer.Next("login"));
        }

        var other = await StartLoginServerAsync();
        using var refused = new WorldPeer();
        var ex = await Assert.ThrowsAsync<ServerIdentityMismatchException>(() =>
            refused.Net.ConnectAsync("127.0.0.1", other.Port, login.AccountName!, login.Token!, pinnedFingerprints: pins));
        Assert.Equal(other.Fingerprint, ex.Fingerprint);
        Assert.False(refused.Net.IsConnected);
    }
}
