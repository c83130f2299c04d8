using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Channels;

namespace RalmeRen.Networking;

/// <summary>
/// Persistent TCP link with one send loop and one receive loop on the shared thread-pool. Both
/// ends dispatch received packets into <see cref="TryReceive"/>; packets are encoded and decoded
/// by <see cref="PacketRegistry"/>.
///
/// An exception in either loop closes the connection instead of being swallowed, and parsing
/// happens on one loop so packets stay ordered.
/// </summary>
// Every write is a complete frame written by the single send pump, so whole frames never interleave.
public sealed class NetConnection : IDisposable
{
    private readonly TcpClient _tcp;
    // Both ends speak the encrypted framed protocol of SecureChannel.
    private readonly SecureChannel _channel;

    /// <summary>
    /// Outbound backlog cap. Past this the peer is not keeping up, so the link is dropped rather
    /// than growing memory without bound. Not a normal-play limit.
    /// </summary>
    private const long MaxQueuedBytes = 32L * 1024 * 1024;
    /// <summary>
    /// Bytes accepted by Enqueue and not yet written by the send pump.
    /// </summary>
    private long _queuedBytes;
    private int _closed;

    /// <summary>
    /// Slow-peer policy. A player on a slow internet connection must not be disconnected while it is
    /// loading a large datafile — senders of droppable bulk content (reliable sounds) instead back
    /// off against this high-water mark and resume once the backlog drains, so a slow peer simply
    /// arrives to the world a little late rather than being dropped. The hard <see cref="MaxQueuedBytes"/>
    /// cap remains the slow-peer protection; this only adds the backpressure that lets a slow client
    /// get a bigger data download without being disconnected.
    /// </summary>
    private const long BulkHighWaterBytes = 2L * 1024 * 1024;

    /// <summary>
    /// A backlog that has been making no progress for this long is a dead/stalled link
    /// even if it is under the backpressure watermark. Zero drain progress on a non-empty backlog
    /// only happens when the peer has stopped reading (buffers full) or is unreachable — a merely
    /// slow peer drains in bites.
    /// </summary>
    private const long StallTimeoutMs = 15_000;
    /// <summary>
    /// Milliseconds from Environment.TickCount64, compared against StallTimeoutMs.
    /// </summary>
    private long _lastProgressMs = Environment.TickCount64;

    /// <summary>Fires exactly once when the link dies, after <see cref="IsConnected"/> is false.</summary>
    public event Action<NetConnection, Exception?>? Disconnected;

    public bool IsConnected => _closed == 0;
    public string RemoteEndPoint { get; }

    /// <summary>Fingerprint of the server this link terminated at, as reported by the secure channel.</summary>
    public string ServerFingerprint => _channel.ServerFingerprint;

    /// <summary>
    /// Unbounded because the limit is enforced in bytes by Send. The send pump is the only reader.
    /// </summary>
    private readonly Channel<byte[]> _outbound = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true });

    private readonly ConcurrentQueue<IPacket> _inbound = new();
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Signalled by the send pump each time a frame drains to the peer, so senders blocked in
    /// <see cref="SendAsync"/> can re-check the backlog. It is released only while its count is 0,
    /// so it holds at most one pending wake.
    /// </summary>
    private readonly SemaphoreSlim _drained = new(0);

    private NetConnection(TcpClient tcp, SecureChannel channel)
    {
        _tcp = tcp;
        _channel = channel;
        // Captured now because the socket is disposed on close.
        RemoteEndPoint = tcp.Client.RemoteEndPoint?.ToString() ?? "unknown";
        // Fire-and-forget is fine here because each pump routes its own failure into Close.
        _ = ReceivePumpAsync();
        _ = SendPumpAsync();
    }

    /// <summary>Client side: dial the engine server and wait for its handshake.</summary>
    public static Task<NetConnection> ConnectAsync(string host, int port, CancellationToken ct = default)
        => ConnectAsync(host, port, null, ct);

    /// <summary>Client side with key pinning: the handshake is checked against the pinned fingerprints.</summary>
    public static async Task<NetConnection> ConnectAsync(
        string host, int port, IReadOnlyCollection<string>? pinnedFingerprints, CancellationToken ct = default)
    {
        // Disables Nagle so small game packets are sent without delay.
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(host, port, ct);
            var channel = await SecureChannel.ConnectHandshakeAsync(tcp.GetStream(), pinnedFingerprints, ct);
            return new NetConnection(tcp, channel);
        }
        catch
        {
            // No NetConnection owns the socket yet, so a failed connect or handshake must dispose
            // it here.
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>Server side: adopt an accepted socket and run the handshake.</summary>
    public static async Task<NetConnection> AcceptAsync(TcpClient tcp, ServerIdentity identity, CancellationToken ct = default)
    {
        try
        {
            tcp.NoDelay = true;
            var channel = await SecureChannel.AcceptHandshakeAsync(tcp.GetStream(), identity, ct);
            return new NetConnection(tcp, channel);
        }
        catch
        {
            // The accepted socket is disposed on failure as well, so the caller must not reuse it.
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>Queues a packet for the send pump; drops the link if the backlog overflows or has stalled.</summary>
    public void Send(IPacket packet)
    {
        // Sends after close are dropped without error, unlike SendAsync, which throws.
        if (!IsConnected) return;
        var payload = PacketRegistry.Serialize(packet);
        var queued = Interlocked.Read(ref _queuedBytes);
        // The cap is 32 MiB (33,554,432 bytes) of unsent payload.
        if (queued + payload.Length > MaxQueuedBytes)
        {
            Close(new IOException($"Outbound queue overflow ({queued / 1024} KB queued): peer is not keeping up."));
            return;
        }
        // Stall check: a backlog with zero drain progress, and now more queued, is a dead link
        // accepting writes that will never leave the machine. Stop the spam at the door.
        if (queued > 0 && Environment.TickCount64 - Interlocked.Read(ref _lastProgressMs) > StallTimeoutMs)
        {
            Close(new IOException($"Outbound queue stalled for {StallTimeoutMs / 1000}s ({queued / 1024} KB queued): peer is not keeping up."));
            return;
        }
        Enqueue(payload);
    }

    /// <summary>
    /// Backpressure-aware send for droppable bulk content (reliable sounds). If the outbound backlog is
    /// over <see cref="BulkHighWaterBytes"/>, wait for it to drain instead of writing — so a slow peer
    /// receives it late rather than dropping the link. Connectivity packets always use
    /// the plain <see cref="Send"/> and are never delayed behind a slow download.
    /// </summary>
    public async ValueTask SendAsync(IPacket packet, CancellationToken ct = default)
    {
        var payload = PacketRegistry.Serialize(packet);
        // The 100 ms timeout re-checks even when another waiter took the single pending wake.
        // Cancelling ct throws out of the wait.
        while (IsConnected && Interlocked.Read(ref _queuedBytes) >= BulkHighWaterBytes)
            await _drained.WaitAsync(100, ct);
        if (!IsConnected) throw new ChannelClosedException();
        Enqueue(payload);
    }

    private void Enqueue(byte[] payload)
    {
        // A total equal to this payload means the backlog was empty. Restarting the clock keeps
        // idle time from counting as a stall.
        if (Interlocked.Add(ref _queuedBytes, payload.Length) == payload.Length)
            Interlocked.Exchange(ref _lastProgressMs, Environment.TickCount64); // link was idle — restart the stall clock
        // TryWrite fails only after Close completed the writer, so the count is rolled back.
        if (!_outbound.Writer.TryWrite(payload))
            Interlocked.Add(ref _queuedBytes, -payload.Length);
    }

    /// <summary>Pops one decoded packet, if any. Cheap for polling game ticks.</summary>
    public bool TryReceive(out IPacket packet)
    {
        if (_inbound.TryDequeue(out var received)) { packet = received; return true; }
        // The packet is null when this returns false, so callers must check the result first.
        packet = null!;
        return false;
    }

    private async Task SendPumpAsync()
    {
        try
        {
            await foreach (var payload in _outbound.Reader.ReadAllAsync(_cts.Token))
            {
                await _channel.WriteFrameAsync(payload, _cts.Token);
                // Bytes leave the count only after the frame is written, so a blocked write keeps
                // them counted.
                Interlocked.Add(ref _queuedBytes, -payload.Length);
                Interlocked.Exchange(ref _lastProgressMs, Environment.TickCount64);
                // Release only when the slot is empty, so at most one wake is pending.
                if (_drained.CurrentCount == 0) _drained.Release();
            }
        }
        catch (Exception ex)
        {
            // Cancellation from Close also ends here. The repeat Close call returns at once.
            Close(ex);
        }
    }

    private async Task ReceivePumpAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var payload = await _channel.ReadFrameAsync(_cts.Token);
                // Packets that decode to null are discarded; the frame was read whole, so the
                // stream is still aligned.
                var packet = PacketRegistry.Deserialize(payload);
                if (packet != null) _inbound.Enqueue(packet);
            }
        }
        catch (Exception ex)
        {
            // After a local close the exception is expected and not reported; otherwise it is
            // passed on to Disconnected. Both paths close, so nothing keeps writing into a dead link.
            Close(_cts.IsCancellationRequested ? null : ex);
        }
    }

    /// <summary>Idempotent teardown: cancels both loops, closes the socket, fires Disconnected once.</summary>
    public void Close(Exception? error = null)
    {
        // Only the first caller passes, so the teardown and Disconnected run exactly once.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        // Cancel before disposing so the receive pump sees cancellation and reports no error.
        _cts.Cancel();
        // Frames still queued are abandoned, and later Enqueue calls fail and roll back.
        _outbound.Writer.TryComplete();
        _tcp.Dispose();
        _channel.Dispose();
        // Runs on whichever thread called Close, possibly a pump, with IsConnected already false.
        Disconnected?.Invoke(this, error);
    }

    public void Dispose()
    {
        Close();
        _cts.Dispose();
        _drained.Dispose();
    }
}
