/*
 * Keeps a websocket to the social server open for one signed-in token and turns its JSON messages
 * into friend-list, presence and private-message events. Start creates a Session whose RunAsync
 * loop connects, sends an auth message, then sends queued outgoing JSON while it reads incoming
 * messages. Each incoming message is posted to the main thread and handled by Apply, which updates
 * the friend dictionary, Connected, Account and Version and raises events. Commands serialize into
 * the session's outbox channel. Stop cancels the session, and Post drops any callback that arrives
 * after that, so a stopped session cannot change client state.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace GClient.Networking;

/// <summary>
/// Client side of the social channel: friends, presence, private messages.
/// Connects to GSocial with the session's bearer token.
///
/// While connected it announces the local server (name, host, port) so
/// friends see where their friends play.
///
/// The socket and reconnect loop are owned by a background task; every
/// mutation is routed back to the game thread through the supplied
/// <c>runOnMainThread</c>, so <see cref="Friends"/> and the events are only
/// ever touched there.
/// </summary>
public sealed class SocialClient
{
    private readonly string _url;
    private readonly Action<Action> _runOnMainThread;
    /// <summary>
    /// Replaced on each Start with a new token and set to null by Stop; commands dereference it
    /// only after checking Connected, which can only be true while a session exists.
    /// </summary>
    private Session? _session;          // main thread only
    /// <summary>
    /// Pre-incremented for each PM, so the first id sent is 1; Stop and Start do not reset it.
    /// </summary>
    private int _nextPmId;              // main thread only

    /// <summary>
    /// Keys ignore case, so "Bob" and "bob" share one entry.
    /// </summary>
    private readonly Dictionary<string, FriendInfo> _friends
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Becomes true on the server's auth.ok, not when the socket opens.
    /// </summary>
    public bool Connected { get; private set; }
    public string Account { get; private set; } = "";
    /// <summary>
    /// Incremented on every change to the friend list, including removals that raise FriendRemoved
    /// instead of FriendsChanged, so callers can compare it with a saved value.
    /// </summary>
    public int Version { get; private set; }

    public IEnumerable<FriendInfo> Friends => _friends.Values;

    /// <summary>Friends changed; <c>null</c> args mean a full list replacement.</summary>
    public event Action<FriendInfo?>? FriendsChanged;
    public event Action<string>? FriendRemoved;
    /// <summary>An add or remove was rejected (account, error code).</summary>
    public event Action<string, string>? FriendError;

    public event Action<PmSender, string>? PmReceived;
    /// <summary>A PM could not be delivered (recipient, error code).</summary>
    public event Action<string, string>? PmFailed;

    public event Action<bool>? ConnectionChanged;

    /// <param name="runOnMainThread">Marshals a delegate back to the game
    /// thread.</param>
    public SocialClient(string url, Action<Action> runOnMainThread)
    {
        _url = url;
        _runOnMainThread = runOnMainThread;
    }

    // ---- lifecycle ---------------------------------------------------

    /// <summary>
    /// Open the social socket for the signed-in account. Starting again for
    /// the same token just updates the announced server; any other change
    /// tears the old socket down and opens a new one.
    /// </summary>
    public void Start(string account, string token, SocialServer? server)
    {
        // With the same token the existing socket is kept and a presence message carries the new
        // server, or null to clear it. If no connection is open at this moment, the next
        // connection's new channel discards the queued message, but that connection's auth message
        // already carries the updated Server.
        if (_session != null && _session.Token == token)
        {
            _session.Server = server;
            _session.Enqueue(new { t = "presence", server = ServerJson(server) });
            return;
        }

        // Any other token, or no session yet, cancels the old session first so only one socket
        // loop feeds this client.
        Stop();
        _session = new Session(this, account, token, server);
        // The returned task is not awaited; the loop keeps running in the background until Cancel.
        _session.RunAsync();
    }

    public void Stop()
    {
        if (_session == null) return;
        // Cancelling before clearing the field makes the old session's pending Post callbacks see
        // the cancellation and do nothing.
        _session.Cancel();
        _session = null;
        SetDisconnected();
        // Only raises the change when there was something to clear, so a second Stop raises
        // nothing.
        if (_friends.Count > 0)
        {
            _friends.Clear();
            Version++;
            FriendsChanged?.Invoke(null);
        }
    }

    // ---- commands ----------------------------------------------------

    public void AddFriend(string account)
    {
        // Reported through the same event as a server rejection, with the code "disconnected".
        if (!Connected) { FriendError?.Invoke(account, "disconnected"); return; }
        _session!.Enqueue(new { t = "friend.add", account });
    }

    public void RemoveFriend(string account)
    {
        if (!Connected) { FriendError?.Invoke(account, "disconnected"); return; }
        _session!.Enqueue(new { t = "friend.remove", account });
    }

    public void SendPm(string to, string text)
    {
        if (!Connected) { PmFailed?.Invoke(to, "disconnected"); return; }
        // The server answers with pm.result; a failure is reported by recipient through PmFailed.
        _session!.Enqueue(new { t = "pm", id = ++_nextPmId, to, text });
    }

    // ---- main-thread state -------------------------------------------

    private void SetDisconnected()
    {
        // The loop posts this after every connection attempt, failed ones included, so the guard
        // keeps ConnectionChanged(false) to once per drop.
        if (!Connected) return;
        Connected = false;
        ConnectionChanged?.Invoke(false);
    }

    /// <summary>
    /// A null server serializes as JSON null, so presence and auth send server: null when there is
    /// none.
    /// </summary>
    private static object? ServerJson(SocialServer? server)
        => server == null ? null
            : new { name = server.Name, host = server.Host, port = server.Port };

    /// <summary>
    /// Missing name or host become "", a missing or non-numeric port becomes 0, and online is true
    /// only for a JSON true; a missing account property throws.
    /// </summary>
    private static FriendInfo ParseFriend(JsonElement e)
    {
        SocialServer? server = null;
        if (e.TryGetProperty("server", out var s) && s.ValueKind == JsonValueKind.Object)
            server = new SocialServer(
                s.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                s.TryGetProperty("host", out var h) ? h.GetString() ?? "" : "",
                s.TryGetProperty("port", out var p) && p.ValueKind == JsonValueKind.Number
                    ? p.GetInt32() : 0);
        return new FriendInfo(
            e.GetProperty("account").GetString() ?? "",
            e.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.True,
            server);
    }

    /// <summary>Missing or non-string members read as "".</summary>
    private static string Str(JsonElement root, string name)
        => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()! : "";

    /// <summary>
    /// Runs on the main thread through Post; unknown t values, including a missing t that reads as
    /// "", match no case and are ignored.
    /// </summary>
    private void Apply(JsonElement msg)
    {
        switch (Str(msg, "t"))
        {
            case "auth.ok":
                // Set before Connected and the event, so ConnectionChanged handlers can read it.
                Account = Str(msg, "account");
                Connected = true;
                ConnectionChanged?.Invoke(true);
                break;
            case "auth.fail":
                // Only logged here; the session loop decides from the close status whether to
                // retry.
                Console.WriteLine($"[social] Auth failed: {Str(msg, "error")}");
                break;

            // Full replacement: if an account appears twice, the later entry wins, and handlers
            // get null meaning reload everything.
            case "friends":
                _friends.Clear();
                foreach (var e in msg.GetProperty("list").EnumerateArray())
                {
                    var f = ParseFriend(e);
                    _friends[f.Account] = f;
                }
                Version++;
                FriendsChanged?.Invoke(null);
                break;
            case "friend.update":
            {
                var f = ParseFriend(msg.GetProperty("friend"));
                _friends[f.Account] = f;
                Version++;
                FriendsChanged?.Invoke(f);
                break;
            }
            case "friend.removed":
            {
                var account = Str(msg, "account");
                // Removing an account that is not in the list changes nothing: no Version bump and
                // no event.
                if (_friends.Remove(account))
                {
                    Version++;
                    FriendRemoved?.Invoke(account);
                }
                break;
            }
            case "friend.error":
                FriendError?.Invoke(Str(msg, "account"), Str(msg, "error"));
                break;

            case "pm":
            {
                var from = msg.GetProperty("from");
                var sender = new PmSender(
                    Str(from, "account"),
                    Str(from, "server"),
                    from.TryGetProperty("system", out var sy) && sy.ValueKind == JsonValueKind.True);
                PmReceived?.Invoke(sender, Str(msg, "text"));
                break;
            }
            case "pm.result":
                // Anything other than ok: true, including a missing ok, counts as a failure.
                if (!(msg.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
                    PmFailed?.Invoke(Str(msg, "to"), Str(msg, "error"));
                break;
        }
    }

    // ---- background session ------------------------------------------

    private sealed class Session
    {
        /// <summary>
        /// Cap for the reconnect delay: 1s doubles to 2, 4, 8 and 16, then stays at 30.
        /// </summary>
        private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

        private readonly SocialClient _owner;
        private readonly string _account;
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Replaced with a new channel on each connection.
        /// </summary>
        private Channel<string> _outbox = Channel.CreateUnbounded<string>();

        public string Token { get; }
        public SocialServer? Server { get; set; }

        public Session(SocialClient owner, string account, string token, SocialServer? server)
        {
            _owner = owner;
            _account = account;
            Token = token;
            Server = server;
        }

        public void Cancel() => _cts.Cancel();

        /// <summary>
        /// TryWrite on an unbounded channel only queues the text; PumpOutboxAsync sends it once a
        /// connection is open.
        /// </summary>
        public void Enqueue(object message)
            => _outbox.Writer.TryWrite(JsonSerializer.Serialize(message));

        /// <summary>
        /// Drops the action if the session has been cancelled by the time it runs on the main
        /// thread.
        /// </summary>
        private void Post(Action action) => _owner._runOnMainThread(() =>
        {
            if (!_cts.IsCancellationRequested) action();
        });

        public async Task RunAsync()
        {
            var ct = _cts.Token;
            var backoff = TimeSpan.FromSeconds(1);
            // The failure message is logged once per run of failures; a later auth.ok prints
            // Reconnected and re-arms it.
            var loggedFailure = false;

            while (!ct.IsCancellationRequested)
            {
                // Tracks whether auth.ok arrived on this connection; the 4001 check below needs
                // it.
                bool authed = false;
                using (var ws = new ClientWebSocket())
                {
                    try
                    {
                        await ws.ConnectAsync(new Uri(_owner._url), ct);

                        // Fresh channel per connection.
                        _outbox = Channel.CreateUnbounded<string>();
                        // Auth is sent directly, before the pump starts, so it is the first
                        // message the server sees on this connection.
                        await SendTextAsync(ws, JsonSerializer.Serialize(
                            new { t = "auth", token = Token, account = _account,
                                  server = ServerJson(Server) }), ct);

                        // Linked to the session token so Stop also stops the pump, and cancelled
                        // on its own in finally when receiving ends.
                        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        var sender = PumpOutboxAsync(ws, linked.Token);
                        try
                        {
                            // Ends when the server closes the socket; a read error throws out to
                            // the catch below.
                            await foreach (var raw in ReceiveAsync(ws, ct))
                            {
                                using var doc = JsonDocument.Parse(raw);
                                // Checked here, off the main thread, so backoff and logging reset
                                // before Apply runs.
                                if (Str(doc.RootElement, "t") == "auth.ok")
                                {
                                    authed = true;
                                    backoff = TimeSpan.FromSeconds(1);
                                    if (loggedFailure) Console.WriteLine("[social] Reconnected.");
                                    loggedFailure = false;
                                }
                                // Clone detaches the element from doc, which is disposed at the
                                // end of this iteration, before the posted Apply runs.
                                var msg = doc.RootElement.Clone();
                                Post(() => _owner.Apply(msg));
                            }
                        }
                        finally
                        {
                            linked.Cancel();
                            // Awaiting the pump passes any send error to the outer catch; its own
                            // cancellation is expected and swallowed.
                            try { await sender; } catch (OperationCanceledException) { }
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Leaves without posting SetDisconnected, since Stop has already done
                        // that; other cancellations are treated as connection failures below.
                        break;
                    }
                    catch (Exception e)
                    {
                        if (!loggedFailure)
                            Console.WriteLine($"[social] Connection to {_owner._url} failed: {e.Message}");
                        loggedFailure = true;
                    }

                    // Posted after every attempt, successful or not; SetDisconnected ignores it
                    // when already disconnected.
                    Post(_owner.SetDisconnected);
                    if (ct.IsCancellationRequested) break;

                    // Server closes a rejected auth with 4001.
                    // Reconnecting on the same token would loop forever; end the
                    // session and wait for the next Start.
                    if (!authed && ws.CloseStatus == (WebSocketCloseStatus)4001)
                    {
                        Console.WriteLine("[social] Session rejected by GSocial; friends and PMs are off until next login.");
                        break;
                    }

                    // Cancellation during the wait ends the loop.
                    try { await Task.Delay(backoff, ct); }
                    catch (OperationCanceledException) { break; }
                    // Doubles after each attempt up to MaxBackoff; for example 16s becomes 32s,
                    // which is capped to 30s.
                    backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
                }
            }
        }

        private async Task PumpOutboxAsync(ClientWebSocket ws, CancellationToken ct)
        {
            // Sends in queue order, one at a time, so messages are never interleaved on the
            // socket.
            await foreach (var text in _outbox.Reader.ReadAllAsync(ct))
                await SendTextAsync(ws, text, ct);
        }

        /// <summary>
        /// Each message goes as one complete text frame.
        /// </summary>
        private static Task SendTextAsync(ClientWebSocket ws, string text, CancellationToken ct)
            => ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, ct);

        /// <summary>One complete text message per value; ends on close.</summary>
        private static async IAsyncEnumerable<string> ReceiveAsync(
            ClientWebSocket ws, [System.Runtime.CompilerServices.EnumeratorCancellation]
            CancellationToken ct)
        {
            // Messages larger than the buffer arrive over several reads and are collected until
            // EndOfMessage; a 20000-byte message takes reads of 8192, 8192 and 3616.
            var buffer = new byte[8192];
            var message = new List<byte>();
            while (ws.State == WebSocketState.Open)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Answers the server's close; a failure here is ignored because the sequence
                    // ends anyway.
                    try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct); }
                    catch { }
                    yield break;
                }
                message.AddRange(buffer.AsSpan(0, result.Count).ToArray());
                if (!result.EndOfMessage) continue;
                // Decoding only after the last fragment keeps a multi-byte UTF-8 character from
                // being split across reads.
                yield return Encoding.UTF8.GetString(message.ToArray());
                message.Clear();
            }
        }
    }
}
