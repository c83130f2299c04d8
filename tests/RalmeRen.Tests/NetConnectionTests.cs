/*
 * Runs real loopback TCP connections between the client and server ends of NetConnection. They
 * check the handshake, pinning of the server identity by fingerprint, protocol version checks,
 * packet exchange and closing on a tampered frame. Each test instance owns a temp folder for the
 * identity key and a listener on a free port, and Dispose removes both. Tests start AcceptOne
 * before connecting so the server side is already waiting, then poll TryReceive for packets.
 */
using System.Net;
using System.Net.Sockets;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;

namespace RalmeRen.Tests;

public sealed class NetConnectionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own key folder and
    /// listener.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("rr-net").FullName;
    /// <summary>
    /// Port 0 lets the OS pick a free port, which Port reads back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public NetConnectionTests() => _listener.Start();

    public void Dispose()
    {
        _listener.Stop();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Every call uses the same key path, so a later call in the same test loads the key the first
    /// call created.
    /// </summary>
    private ServerIdentity Identity() => ServerIdentity.LoadOrCreate(Path.Combine(_dir, "server.key"));

    private async Task<NetConnection> AcceptOne(ServerIdentity identity) =>
        await NetConnection.AcceptAsync(await _listener.AcceptTcpClientAsync(), identity);

    /// <summary>
    /// Polls up to 500 times, 10 ms apart, for about five seconds in all, and fails if the first
    /// packet is not of type T.
    /// </summary>
    private static async Task<T> Receive<T>(NetConnection c) where T : IPacket
    {
        for (var i = 0; i < 500; i++)
        {
            if (c.TryReceive(out var p)) return Assert.IsType<T>(p);
            await Task.Delay(10);
        }
        throw new TimeoutException("no packet");
    }

    [Fact]
    public async Task Handshake_then_packets_flow_both_ways_with_a_stable_pinned_identity()
    {
        using var identity = Identity();
        var serverTask = AcceptOne(identity);
        // The pin is given in upper case and still matches, so fingerprint comparison ignores
        // case.
        using var client = await NetConnection.ConnectAsync("127.0.0.1", Port, [identity.Fingerprint.ToUpperInvariant()]);
        using var server = await serverTask;

        Assert.Equal(identity.Fingerprint, client.ServerFingerprint);
        Assert.Equal(identity.Fingerprint, server.ServerFingerprint);
        // A non-ASCII chat text checks that strings survive the wire encoding.
        client.Send(new ChatMessagePacket { Text = "héllo" });
        Assert.Equal("héllo", (await Receive<ChatMessagePacket>(server)).Text);
        server.Send(new LoginResponsePacket { Success = true, PlayerId = 7, StartLevel = "start.glvl", StartX = 3.5f });
        var response = await Receive<LoginResponsePacket>(client);
        Assert.True(response.Success);
        Assert.Equal((7u, "start.glvl", 3.5f), (response.PlayerId, response.StartLevel, response.StartX));

        // The key is kept on disk: loading it again gives the same fingerprint.
        using var reloaded = Identity();
        Assert.True(ServerIdentity.FingerprintEquals(identity.Fingerprint, reloaded.Fingerprint));
    }

    [Fact]
    public async Task A_wrong_pin_is_refused()
    {
        using var identity = Identity();
        var serverTask = AcceptOne(identity);
        await Assert.ThrowsAsync<ServerIdentityMismatchException>(
            () => NetConnection.ConnectAsync("127.0.0.1", Port, [new string('0', 64)]));
        // The accept may still finish on the server side, and its end is disposed only if it
        // completed successfully.
        _ = serverTask.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    [Fact]
    public async Task A_version_mismatch_is_reported_on_both_sides()
    {
        // The version one above the current one, as raw bytes in BitConverter's machine order, is
        // sent by hand by each fake peer.
        var newer = BitConverter.GetBytes(SecureChannel.ProtocolVersion + 1);
        // A newer server by hand: its reply starts with its version.
        var fakeServer = Task.Run(async () =>
        {
            using var tcp = await _listener.AcceptTcpClientAsync();
            await tcp.GetStream().WriteAsync(newer);
            // Keeps reading until the client closes, so the socket stays open while the client
            // checks the reply.
            while (await tcp.GetStream().ReadAsync(new byte[256]) > 0) { }
        });
        var ex = await Assert.ThrowsAsync<ProtocolVersionMismatchException>(() => NetConnection.ConnectAsync("127.0.0.1", Port));
        Assert.Equal(SecureChannel.ProtocolVersion + 1, ex.RemoteVersion);
        await fakeServer;

        // A newer client by hand: magic, version, an empty key and a 32-byte nonce.
        using var identity = Identity();
        var serverTask = AcceptOne(identity);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, Port);
        await client.GetStream().WriteAsync((byte[])[.. "RRSC"u8, .. newer, 0, 0, .. new byte[32]]);
        // The server must reject the hand-made greeting and report the client's version.
        var serverEx = await Assert.ThrowsAsync<ProtocolVersionMismatchException>(() => serverTask);
        Assert.Equal(SecureChannel.ProtocolVersion + 1, serverEx.RemoteVersion);
    }

    [Fact]
    public async Task A_tampered_frame_closes_the_link()
    {
        using var identity = Identity();
        // A relay between client and server that flips one bit of client data once armed.
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        var tamper = false;
        // Copies bytes both ways. Once tamper is set, the last byte of each read from the client
        // is flipped before it is forwarded, so the server gets a corrupted frame.
        var relayTask = Task.Run(async () =>
        {
            using var a = await relay.AcceptTcpClientAsync();
            using var b = new TcpClient();
            await b.ConnectAsync(IPAddress.Loopback, Port);
            async Task Pump(NetworkStream from, NetworkStream to, bool upstream)
            {
                var buf = new byte[4096];
                int n;
                while ((n = await from.ReadAsync(buf)) > 0)
                {
                    // The flag is shared across threads, so reads pair with the Volatile.Write in
                    // the test body.
                    if (upstream && Volatile.Read(ref tamper)) buf[n - 1] ^= 1;
                    await to.WriteAsync(buf.AsMemory(0, n));
                }
            }
            // Stops when either direction ends, and an IOException from a dropped socket is
            // expected once the link closes.
            try { await Task.WhenAny(Pump(a.GetStream(), b.GetStream(), true), Pump(b.GetStream(), a.GetStream(), false)); }
            catch (IOException) { }
        });
        var serverTask = AcceptOne(identity);
        using var client = await NetConnection.ConnectAsync("127.0.0.1", ((IPEndPoint)relay.LocalEndpoint).Port);
        using var server = await serverTask;
        var closed = new TaskCompletionSource<Exception?>();
        // Subscribing before tampering starts makes sure the disconnect and its error are not
        // missed.
        server.Disconnected += (_, error) => closed.TrySetResult(error);

        // Tampering starts only after the handshake, so only the ping's frame is altered.
        Volatile.Write(ref tamper, true);
        client.Send(new PingPacket { Timestamp = 1 });
        // Waits up to five seconds for the server to drop the link. After that it reports not
        // connected and has nothing left to receive.
        var error = await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.NotNull(error);
        Assert.False(server.IsConnected);
        Assert.False(server.TryReceive(out _));
        relay.Stop();
    }
}
