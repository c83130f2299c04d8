using System.IO;
using System.Security.Cryptography;
using System.Text;
using RalmeRen;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;

namespace GClient.Networking;

/// <summary>
/// The game's single connection to a server. Owns the <see cref="NetConnection"/>,
/// routes packets to the asset, level, weapon and class stores, keeps
/// server-synced flags and collections cached, and raises every other packet
/// as an event for the game to consume.
/// </summary>
public sealed class NetworkClient : IDisposable
{
    /// <summary>
    /// Null whenever no session is active; ConnectAsync refuses to start while this is set.
    /// </summary>
    private NetConnection? _connection;

    /// <summary>Host the current (or last) connection targets.</summary>
    public string Host { get; private set; } = "";
    public int Port { get; private set; }

    /// <summary>
    /// The server certificate's fingerprint on the current connection, or ""
    /// if not currently connected.
    /// </summary>
    public string ServerFingerprint => _connection?.ServerFingerprint ?? "";

    /// <summary>
    /// Cache directory for the given server: the cache root's "servers"
    /// folder plus a key built from host and port.
    /// </summary>
    public string ServerCacheRoot(string host, int port) =>
        Path.Join(_cacheRoot, "servers", CacheKey(host, port));

    /// <summary>
    /// Turns host and port into a directory name. Characters other than ASCII
    /// letters, digits, '.' and '-' become '_', so the key can't escape the cache.
    /// </summary>
    private static string CacheKey(string host, int port)
    {
        StringBuilder key = new();
        foreach (char c in host)
            key.Append(char.IsAsciiLetterOrDigit(c) || c is '.' or '-' ? c : '_');
        // For example, host "my host!" on port 7000 gives "my_host__7000".
        return $"{key}_{port}";
    }

    /// <summary>True while connected.</summary>
    public bool IsConnected => _connection?.IsConnected == true;

    /// <summary>This client's player id, once logged in.</summary>
    public uint PlayerId { get; private set; }

    /// <summary>The level to start in. Set from the login response.</summary>
    public string StartLevel { get; private set; } = "";

    /// <summary>Spawn position inside the start level. Set from the login response.</summary>
    public float StartX { get; private set; }
    public float StartY { get; private set; }

    /// <summary>Server-synced flags (client, clientr and serverr scopes).</summary>
    public FlagCache Flags { get; } = new();

    /// <summary>
    /// Server-synced maintained collections, cached across reconnects. Changes
    /// arrive as deltas while connected.
    /// </summary>
    public CollectionCache Collections { get; } = new();
    private readonly string _cacheRoot;
    /// <summary>Downloaded assets (sprites, tilesets) cached on disk and in memory.</summary>
    public AssetCache Assets { get; }

    /// <summary>Downloaded levels.</summary>
    public LevelStore Levels { get; }

    /// <summary>Downloaded and compiled weapon scripts, cached per server.</summary>
    public GClient.Scripting.WeaponStore Weapons { get; }

    /// <summary>Downloaded and compiled class scripts, cached per server.</summary>
    public GClient.Scripting.ClassStore Classes { get; }

    /// <summary>
    /// Set from a DisconnectPacket and reported by Update as the disconnect error when the
    /// transport gave none; cleared in EndSession.
    /// </summary>
    string _serverCloseReason = "";

    /// <summary>The server warped the local player.</summary>
    public event Action<PlayerWarpPacket>? PlayerWarped;

    /// <summary>
    /// Creates a client that caches downloaded assets and scripts under
    /// <paramref name="cacheRoot"/>; each connection uses its own server
    /// directory below it.
    /// </summary>
    public NetworkClient(string cacheRoot)
    {
        _cacheRoot = cacheRoot;
        // The stores get this wrapper before any connection exists; it drops packets while not
        // connected instead of sending on a closed connection.
        void Send(IPacket packet)
        {
            if (_connection is { IsConnected: true } c)
                c.Send(packet);
        }
        Assets = new AssetCache(cacheRoot, Send);
        Levels = new LevelStore(Send);
        Weapons = new(cacheRoot, Send);
        Classes = new(cacheRoot, Send);
    }

    /// <summary>Raised once login completes (first connect or reconnect).</summary>
    public event Action<LoginResponsePacket>? LoginCompleted;

    /// <summary>Received chat: the sender's name, then the text.</summary>
    public event Action<string, string>? ChatReceived;

    /// <summary>Raised once the connection has closed, with the error if there was one.</summary>
    public event Action<Exception?>? Disconnected;
    /// <summary>A player joined the shared level.</summary>
    public event Action<PlayerAddPacket>? PlayerAdded;
    /// <summary>A player left the shared level.</summary>
    public event Action<uint>? PlayerRemoved;
    /// <summary>A remote player moved.</summary>
    public event Action<PlayerMovedPacket>? PlayerMoved;
    /// <summary>A remote player's chat message changed.</summary>
    public event Action<uint, string>? PlayerChatChanged;
    /// <summary>A remote player's props changed.</summary>
    public event Action<PlayerPropsChangedPacket>? PlayerPropsChanged;
    /// <summary>A player's attribute value changed.</summary>
    public event Action<PlayerAttrPacket>? PlayerAttrChanged;
    /// <summary>A player's attributes were sent as a whole.</summary>
    public event Action<PlayerAttrsPacket>? PlayerAttrsReset;
    /// <summary>A tile was painted in the current level.</summary>
    public event Action<PaintTilePacket>? TilePainted;
    /// <summary>Tile types were painted in the current level.</summary>
    public event Action<PaintTileTypePacket>? TileTypesPainted;
    /// <summary>Links (ways between levels) in the current level changed.</summary>
    public event Action<LevelLinksPacket>? LevelLinksChanged;
    /// <summary>Server asked a client script to raise a trigger: script type, name, parameters.</summary>
    public event Action<string, string, string>? ClientTriggered;
    /// <summary>A server-synced flag was set in one of the synced scopes.</summary>
    public event Action<string, string, string?>? FlagChanged;

    /// <summary>Server-synced flags were reloaded from a snapshot.</summary>
    public event Action? FlagsReset;

    /// <summary>
    /// A collection's set was replaced as a whole (snapshot, up-to-date cache,
    /// or a version gap) — a consumer's signal to re-evaluate its own derived state.
    /// </summary>
    public event Action<string, string>? CollectionReset;
    /// <summary>A maintained collection was applied as a delta (informational; cache already updated).</summary>
    public event Action<CollectionDeltaPacket>? CollectionChanged;
    /// <summary>A maintained collection was dropped server-side (informational; cache already updated).</summary>
    public event Action<string, string>? CollectionDropped;
    /// <summary>Result of a collection query this client made.</summary>
    public event Action<CollectionQueryResultPacket>? CollectionQueryResult;

    /// <summary>Result of a collection fetch this client made.</summary>
    public event Action<CollectionFetchResultPacket>? CollectionFetchResult;

    /// <summary>An NPC appeared in the current level.</summary>
    public event Action<NpcAddPacket>? NpcAdded;
    /// <summary>An NPC's displayed props changed.</summary>
    public event Action<NpcPropsChangedPacket>? NpcPropsChanged;
    /// <summary>An NPC's client script should raise a trigger.</summary>
    public event Action<NpcTriggerClientPacket>? NpcClientTriggered;
    /// <summary>An NPC left the current level.</summary>
    public event Action<NpcRemovePacket>? NpcRemoved;
    /// <summary>An NPC started moving.</summary>
    public event Action<NpcMovePacket>? NpcMoved;
    /// <summary>An NPC stopped moving.</summary>
    public event Action<NpcMoveStopPacket>? NpcMoveStopped;
    /// <summary>An NPC attribute changed.</summary>
    public event Action<NpcAttrPacket>? NpcAttrChanged;
    /// <summary>The current level was reloaded server-side.</summary>
    public event Action<string>? LevelReloaded;
    /// <summary>A projectile appeared in the current level.</summary>
    public event Action<ProjectileAddPacket>? ProjectileAdded;
    /// <summary>A projectile died in the current level.</summary>
    public event Action<ProjectileStopPacket>? ProjectileStopped;
    /// <summary>A player joined a weapon's class in the shared level.</summary>
    public event Action<ClassJoinPacket>? ClassJoined;
    /// <summary>A player left a weapon's class in the shared level.</summary>
    public event Action<ClassLeavePacket>? ClassLeft;

    /// <summary>
    /// Packets that RequestBlocking read but the asset cache didn't take; Update handles them
    /// before new ones so their order is kept.
    /// </summary>
    private readonly Queue<IPacket> _deferredPackets = new();

    /// <summary>
    /// Connects to <paramref name="host"/>:<paramref name="port"/> and sends the
    /// login request. The login result arrives through <see cref="LoginCompleted"/>.
    /// </summary>
    public async Task ConnectAsync(string host, int port, string account, string token,
        ClientType clientType = ClientType.Game,
        IReadOnlyCollection<string>? pinnedFingerprints = null,
        CancellationToken ct = default)
    {
        // Disconnect alone doesn't clear _connection; that happens when Update reports the close,
        // or in CloseNow. Only then can this be called again.
        if (_connection is not null)
            throw new InvalidOperationException("Already connected.");

        Host = host;
        Port = port;

        // The roots switch before connecting, so everything cached from here on goes under this
        // server's directory.
        string serverRoot = ServerCacheRoot(host, port);
        Assets.SetRoot(serverRoot);
        Weapons.SetRoot(serverRoot);
        Classes.SetRoot(serverRoot);
        using CancellationTokenSource timeout =
            CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels on either the caller's token or this 10 second limit.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        NetConnection connection;
        try
        {
            connection = await NetConnection.ConnectAsync(host, port, pinnedFingerprints,
                timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"Timed out connecting to {host}:{port}.");
        }
        connection.Disconnected += (closed, error) =>
        {
            // A connection that is no longer current, replaced or torn down by CloseNow, must not
            // end the current session.
            if (_connection != closed)
                return;
            // The error is stored before the volatile flag is set, so Update, which reads the flag
            // first, sees it. Disconnected is raised later from Update, not from this callback.
            _disconnectError = error;
            _disconnectPending = true;
        };
        _connection = connection;
        Account = account;
        if (clientType == ClientType.Game)
        {
            // Only game clients keep collections.
            Collections.BeginSession(_cacheRoot, host, port, account);
            // Each cached collection is announced with the version held, and a full cache also
            // lists its keys, before the login request. An unchanged collection can then come back
            // as a CollectionUpToDatePacket instead of a snapshot.
            foreach ((string name, string scope, ulong version, bool full, List<string> keys)
                     in Collections.CachedAnnouncements)
                connection.Send(!full
                    ? new CollectionHavePacket { Collection = name, Scope = scope, Version = version }
                    : new CollectionCacheHavePacket { Collection = name, Scope = scope, Version = version, Keys = keys });
        }
        // Login goes by token; the password is always sent empty.
        connection.Send(new LoginRequestPacket
        {
            ClientType = clientType,
            Account = account,
            Password = "",
            Token = token,
        });
    }

    /// <summary>Closes the current connection, if any. The game keeps running and may reconnect.</summary>
    public void Disconnect() => _connection?.Close();

    /// <summary>Tears the connection down at once, without raising
    /// <see cref="Disconnected"/>, and ends the session so that no further
    /// packets from it are handled.</summary>
    public void CloseNow()
    {
        NetConnection? c = _connection;
        if (c is null)
            return;
        // Cleared before Close, so the Disconnected callback Close may raise fails the
        // current-connection check and no disconnect is queued.
        _connection = null;
        _disconnectPending = false;   // the next Update() must not raise Disconnected
        c.Close();
        // Pending asset and level requests fail, and flags and collections are dropped, so nothing
        // from this session is handled later.
        EndSession();
    }

    private volatile bool _disconnectPending;        // raised via a flag, delivered at the end of Update
    private Exception? _disconnectError;

    /// <summary>
    /// Pumps the connection: handles deferred and received packets, saves the
    /// collection cache when due, and raises <see cref="Disconnected"/> once the
    /// connection has closed. No-op when not connected.
    /// </summary>
    public void Update()
    {
        NetConnection? connection = _connection;   // local snapshot: the pump must not follow a reassigned _connection
        if (connection is null)
            return;

        // Re-checked each turn: a handler that calls CloseNow or ConnectAsync changes _connection,
        // and the rest of this loop belongs to the old session.
        while (_connection == connection)
        {
            Assets.RunHeld();
            if (_connection != connection)
                break;
            // Deferred packets were received earlier than anything still on the connection, so
            // they go first.
            if (!_deferredPackets.TryDequeue(out var packet) &&
                !connection.TryReceive(out packet))
                break;
            HandlePacket(packet);
        }
        Assets.RunHeld();   // a HandlePacket callback may have queued a serialized task while nothing was held
        if (_connection != connection)
            return;   // a HandlePacket callback ended the session

        // Runs only while the session that owns the cache is still current.
        Collections.SaveIfDue();

        if (_disconnectPending)
        {
            _disconnectPending = false;
            // Cleared before the event, so a Disconnected handler can call ConnectAsync at once.
            _connection = null;
            // A transport error wins over the server's stated reason; null means a plain close.
            Exception? error = _disconnectError ?? (_serverCloseReason.Length > 0 ? new IOException(_serverCloseReason) : null);
            EndSession();
            Disconnected?.Invoke(error);
        }
    }

    /// <summary>
    /// Requests an asset and, if it isn't available at once, pumps the
    /// connection until it arrives. Packets the asset cache doesn't take are
    /// deferred for <see cref="Update"/>. Returns false on timeout or disconnect.
    /// </summary>
    public bool RequestBlocking(string assetName, AssetCategory category, TimeSpan timeout, out string path)
    {
        bool done = false;
        string? result = null;
        // The callback can run inside Request when the asset is already available, in which case
        // done is already true here.
        Assets.Request(assetName, category, p => { done = true; result = p; });
        if (done) { path = result; return true; }

        NetConnection? connection = _connection;
        // Milliseconds on a monotonic clock; a 2 second timeout gives a deadline 2000 ticks from
        // now.
        long deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        // The finally resets holding on every exit, including the early return once the asset is
        // found.
        Assets.SetHolding(true);
        try
        {
        // Also stops once a disconnect is pending; Update then reports it and fails what is
        // outstanding.
        while (connection is not null && _connection == connection && !_disconnectPending)
        {
            if (Assets.TryGetHeld(assetName, out path))
                return true;
            if (Environment.TickCount64 >= deadline)
                break; // timed out
            if (!connection.TryReceive(out IPacket? packet))
                Thread.Sleep(1);
            else if (!Assets.HandlePacket(packet))
                _deferredPackets.Enqueue(packet);
        }
        }
        finally { Assets.SetHolding(false); }
        path = null;
        return false;
    }

    private void EndSession()
    {
        // Deferred packets belong to the old session and must not reach the next one.
        _deferredPackets.Clear();
        Assets.FailAll();
        Levels.FailAll();
        Flags.Reset();
        Collections.EndSession();
        // So a later close isn't blamed on this session's server reason.
        _serverCloseReason = "";
    }

    /// <summary>
    /// Store order matters: the first store that returns true takes the packet, and events are
    /// raised only for packets no store takes.
    /// </summary>
    private void HandlePacket(IPacket packet)
    {
        // The stores get the first chance at each packet; everything else is
        // raised as an event.
        if (Assets.HandlePacket(packet))
            return;
        if (Levels.HandlePacket(packet))
            return;
        if (Weapons.HandlePacket(packet))
            return;
        if (Classes.HandlePacket(packet))
            return;

        switch (packet)
        {
            case ClassJoinPacket q:
                ClassJoined?.Invoke(q);
                break;
            case ClassLeavePacket q:
                ClassLeft?.Invoke(q);
                break;
            case LoginResponsePacket response:
                // Stored before the event so LoginCompleted handlers can read PlayerId and the
                // start values.
                PlayerId = response.PlayerId;
                StartLevel = response.StartLevel;
                StartX = response.StartX;
                StartY = response.StartY;
                LoginCompleted?.Invoke(response);
                break;

            case ChatMessagePacket chat:
                ChatReceived?.Invoke(chat.PlayerName, chat.Text);
                break;

            case PlayerAddPacket add:
                PlayerAdded?.Invoke(add);
                break;
            case PlayerRemovePacket remove:
                PlayerRemoved?.Invoke(remove.PlayerId);
                break;
            case PlayerMovedPacket moved:
                PlayerMoved?.Invoke(moved);
                break;
            case PlayerChatPacket chat:
                PlayerChatChanged?.Invoke(chat.PlayerId, chat.Text);
                break;
            case PlayerPropsChangedPacket props:
                PlayerPropsChanged?.Invoke(props);
                break;
            case PlayerAttrPacket attr:
                PlayerAttrChanged?.Invoke(attr);
                break;
            case PlayerAttrsPacket attrs:
                PlayerAttrsReset?.Invoke(attrs);
                break;
            case PaintTilePacket paint:
                TilePainted?.Invoke(paint);
                break;
            case PaintTileTypePacket paintTileTypes:
                TileTypesPainted?.Invoke(paintTileTypes);
                break;
            case LevelLinksPacket links:
                LevelLinksChanged?.Invoke(links);
                break;
            case TriggerClientPacket trigger:
                ClientTriggered?.Invoke(trigger.ScriptType, trigger.Name, trigger.ParamsJson);
                break;
            case FlagSnapshotPacket snapshot:
                Flags.LoadScope("client", snapshot.ClientJson);
                Flags.LoadScope("clientr", snapshot.ClientRJson);
                Flags.LoadScope("serverr", snapshot.ServerRJson);
                // Raised after all three scopes are loaded, so handlers see a complete set.
                FlagsReset?.Invoke();
                break;
            case PlayerFlagPacket packetFlag:
            {
                // Every scope other than ClientR is treated as "client".
                string scope = packetFlag.Scope == FlagMessageClient.ClientR ? "clientr" : "client";
                // An empty value is passed to the cache and to handlers as null.
                string? value = packetFlag.ValueJson.Length == 0 ? null : packetFlag.ValueJson;
                Flags.Apply(scope, packetFlag.Name, value);
                FlagChanged?.Invoke(scope, packetFlag.Name, value);
                break;
            }
            case ServerFlagPacket serverFlag:
            {
                string? value = serverFlag.ValueJson.Length == 0 ? null : serverFlag.ValueJson;
                Flags.Apply("serverr", serverFlag.Name, value);
                FlagChanged?.Invoke("serverr", serverFlag.Name, value);
                break;
            }
            case CollectionSnapshotPacket snap:
                Collections.LoadSnapshot(snap);
                CollectionReset?.Invoke(snap.Collection, snap.Scope);
                break;
            case CollectionDeltaPacket delta:
                if (Collections.ApplyDelta(delta))
                    // A version discontinuity — our state for this
                    // collection is gone; signal consumers as a full sync.
                    CollectionReset?.Invoke(delta.Collection, delta.Scope);
                else
                    CollectionChanged?.Invoke(delta);
                break;
            // Raised after the cache has been updated, like every collection event here.
            case CollectionUpToDatePacket upToDate:
                // Served from the cache: the same reset signal a full
                // snapshot sends — consumers re-evaluate.
                Collections.ActivateUpToDate(upToDate);
                CollectionReset?.Invoke(upToDate.Collection, upToDate.Scope);
                break;
            case CollectionDropPacket drop:
                Collections.Drop(drop.Collection, drop.Scope);
                CollectionDropped?.Invoke(drop.Collection, drop.Scope);
                break;
            case CollectionQueryResultPacket query:
                CollectionQueryResult?.Invoke(query);
                break;
            case CollectionFetchResultPacket fetch:
                // A failed fetch leaves the cache as it is; the result event is raised either way.
                if (fetch.Ok)
                    // A successful fetch updates the cached collection.
                    Collections.ApplyFetchResult(fetch);
                CollectionFetchResult?.Invoke(fetch);
                break;
            case PlayerWarpPacket warp:
                PlayerWarped?.Invoke(warp);
                break;

            case NpcMovePacket move:
                NpcMoved?.Invoke(move);
                break;
            case NpcMoveStopPacket stop:
                NpcMoveStopped?.Invoke(stop);
                break;
            case NpcAttrPacket attr:
                NpcAttrChanged?.Invoke(attr);
                break;
            case NpcAddPacket npcAdd:
                NpcAdded?.Invoke(npcAdd);
                break;
            case NpcPropsChangedPacket npcProps:
                NpcPropsChanged?.Invoke(npcProps);
                break;
            case NpcTriggerClientPacket npcTrigger:
                NpcClientTriggered?.Invoke(npcTrigger);
                break;
            case NpcRemovePacket npcRemove:
                NpcRemoved?.Invoke(npcRemove);
                break;
            case LevelReloadPacket reload:
                LevelReloaded?.Invoke(reload.Name);
                break;
            case ProjectileAddPacket projAdd:
                ProjectileAdded?.Invoke(projAdd);
                break;
            case ProjectileStopPacket projStop:
                ProjectileStopped?.Invoke(projStop);
                break;
            case PingPacket ping:
                // Answer with the same timestamp.
                _connection?.Send(new PongPacket { Timestamp = ping.Timestamp });
                break;
            case DisconnectPacket stale:
                // Closing here only starts the disconnect; Update reports it, with this reason,
                // once the connection signals the close.
                Console.WriteLine($"[net] Server closed the connection: {stale.Reason}");
                _serverCloseReason = stale.Reason;
                _connection?.Close();
                break;
            default:
                break;
        }
    }

    /// <summary>Sends a chat message from the local player.</summary>
    public void SendChat(string text) =>
        _connection?.Send(new ChatMessagePacket { Text = text});

    /// <summary>
    /// Sends a packet on the current connection, if any.
    /// </summary>
    public void Send(IPacket packet) => _connection?.Send(packet);

    /// <inheritdoc />
    public void Dispose()
    {
        // Leaves session state and events as they are; Disconnected is not raised from here.
        _connection?.Dispose();
        _connection = null;
    }

    /// <summary>Account being logged into; empty when no connection has happened.</summary>
    public string Account { get; private set; } = "";
}
