// Stand-in for the social web-socket service (ws://127.0.0.1:4002/ws): token auth, friends lists
// kept in friends.json in the data folder, presence, and private messages between connected clients.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GClient.StandIns;

internal sealed class SocialStandIn
{
    private sealed record Place(string Name, string Host, int Port);

    private sealed class Connection(WebSocket socket, string account)
    {
        public readonly WebSocket Socket = socket;
        public readonly string Account = account;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public Place? Server;
    }

    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly AccountStore _accounts;
    private readonly string _friendsPath;
    private readonly Dictionary<string, List<string>> _friends;
    private readonly List<Connection> _connections = [];
    private readonly object _gate = new();

    public SocialStandIn(AccountStore accounts, string dataDir)
    {
        _accounts = accounts;
        _friendsPath = Path.Join(dataDir, "friends.json");
        _friends = new(File.Exists(_friendsPath)
            ? JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(_friendsPath)) ?? new()
            : new(), StringComparer.OrdinalIgnoreCase);
    }

    public void Map(WebApplication app)
    {
        app.UseWebSockets();
        app.Map("/ws", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
            try { await RunAsync(socket, stop.Token); }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        });
    }

    /// <summary>Distinct accounts whose presence is the given server, for the server list.</summary>
    public int CountAt(string host, int port)
    {
        lock (_gate)
            return _connections.Where(c => c.Server != null && c.Server.Host == host && c.Server.Port == port)
                .Select(c => c.Account).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }

    private async Task RunAsync(WebSocket socket, CancellationToken ct)
    {
        using var first = await ReceiveAsync(socket, ct);
        if (first == null) return;
        var root = first.RootElement;
        if (Str(root, "t") != "auth" || !_accounts.TryGetAccount(Str(root, "token"), out string account))
        {
            var rejected = new Connection(socket, "");
            await SendAsync(rejected, new { t = "auth.fail", error = "invalid_token" });
            await socket.CloseAsync((WebSocketCloseStatus)4001, "session rejected", ct);
            return;
        }

        var me = new Connection(socket, account) { Server = ParsePlace(root) };
        lock (_gate) _connections.Add(me);
        try
        {
            await SendAsync(me, new { t = "auth.ok", account });
            await SendAsync(me, new { t = "friends", list = FriendsOf(account).Select(FriendJson).ToList() });
            await AnnounceAsync(account);
            while (true)
            {
                using var message = await ReceiveAsync(socket, ct);
                if (message == null) break;
                await HandleAsync(me, message.RootElement);
            }
        }
        finally
        {
            lock (_gate) _connections.Remove(me);
            await AnnounceAsync(account);
        }
    }

    private async Task HandleAsync(Connection me, JsonElement msg)
    {
        switch (Str(msg, "t"))
        {
            case "presence":
                lock (_gate) me.Server = ParsePlace(msg);
                await AnnounceAsync(me.Account);
                break;
            case "friend.add":
            {
                string name = Str(msg, "account");
                string? friend = _accounts.FindAccount(name);
                string? error = friend == null ? "not_found"
                    : friend.Equals(me.Account, StringComparison.OrdinalIgnoreCase) ? "self" : null;
                if (error != null) { await SendAsync(me, new { t = "friend.error", account = name, error }); break; }
                lock (_gate)
                {
                    if (!_friends.TryGetValue(me.Account, out var list)) _friends[me.Account] = list = [];
                    if (!list.Contains(friend!, StringComparer.OrdinalIgnoreCase)) { list.Add(friend!); SaveFriends(); }
                }
                await SendAsync(me, new { t = "friend.update", friend = FriendJson(friend!) });
                break;
            }
            case "friend.remove":
            {
                string name = Str(msg, "account");
                bool removed;
                lock (_gate)
                {
                    removed = _friends.TryGetValue(me.Account, out var list)
                        && list.RemoveAll(f => f.Equals(name, StringComparison.OrdinalIgnoreCase)) > 0;
                    if (removed) SaveFriends();
                }
                await SendAsync(me, removed
                    ? new { t = "friend.removed", account = _accounts.FindAccount(name) ?? name }
                    : (object)new { t = "friend.error", account = name, error = "not_friend" });
                break;
            }
            case "pm":
            {
                string to = Str(msg, "to");
                int id = msg.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt32() : 0;
                string? target = _accounts.FindAccount(to);
                List<Connection> targets;
                lock (_gate) targets = target == null ? [] : _connections.Where(c => c.Account == target).ToList();
                string? error = target == null ? "unknown_account" : targets.Count == 0 ? "offline" : null;
                string server;
                lock (_gate) server = me.Server?.Name ?? "";
                foreach (var c in targets)
                    await SendAsync(c, new { t = "pm", from = new { account = me.Account, server, system = false }, text = Str(msg, "text") });
                await SendAsync(me, new { t = "pm.result", id, to, ok = error == null, error });
                break;
            }
        }
    }

    /// <summary>Tells every connected account that lists <paramref name="account"/> as a friend where it now is.</summary>
    private async Task AnnounceAsync(string account)
    {
        List<Connection> watchers;
        lock (_gate)
            watchers = _connections.Where(c => _friends.TryGetValue(c.Account, out var list)
                && list.Contains(account, StringComparer.OrdinalIgnoreCase)).ToList();
        var update = new { t = "friend.update", friend = FriendJson(account) };
        foreach (var c in watchers) await SendAsync(c, update);
    }

    private List<string> FriendsOf(string account)
    {
        lock (_gate) return _friends.TryGetValue(account, out var list) ? [.. list] : [];
    }

    private object FriendJson(string account)
    {
        lock (_gate)
        {
            var live = _connections.Where(c => c.Account.Equals(account, StringComparison.OrdinalIgnoreCase)).ToList();
            var place = live.LastOrDefault(c => c.Server != null)?.Server;
            return new
            {
                account,
                online = live.Count > 0,
                server = place == null ? null : new { name = place.Name, host = place.Host, port = place.Port },
            };
        }
    }

    private static Place? ParsePlace(JsonElement msg) =>
        msg.TryGetProperty("server", out var s) && s.ValueKind == JsonValueKind.Object
            ? new Place(Str(s, "name"), Str(s, "host"),
                s.TryGetProperty("port", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0)
            : null;

    private void SaveFriends() => File.WriteAllText(_friendsPath, JsonSerializer.Serialize(_friends));

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";

    private static async Task SendAsync(Connection c, object message)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, Json));
        await c.SendLock.WaitAsync();
        try { await c.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        finally { c.SendLock.Release(); }
    }

    /// <summary>One whole JSON message; null when the peer closes or sends something that isn't JSON.</summary>
    private static async Task<JsonDocument?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
                return null;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            try { return JsonDocument.Parse(message.ToArray()); }
            catch (JsonException) { message.SetLength(0); }
        }
    }
}
