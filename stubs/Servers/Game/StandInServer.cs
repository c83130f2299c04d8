// Stand-in for what the Login Server and the game servers share: the NetConnection listener with a
// ServerIdentity kept in the data folder, the token login, asset downloads, weapon and class
// scripts, triggers, pings and kicks. One loop thread owns all state; other threads post to it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;
using RalmeRen.Players;

namespace GClient.StandIns;

public abstract class StandInServer : IAsyncDisposable
{
    /// <summary>One connected client and the player state other clients are told about.</summary>
    public sealed class Client(NetConnection connection)
    {
        public readonly NetConnection Connection = connection;
        public uint Id;
        public string Account = "";
        public bool LoggedIn;
        public string Level = "";
        public float X, Y;
        public Direction Direction = Direction.Down;
        public string Ani = "idle", AniParamsJson = "", Head = "", Body = "", Nick = "", Chat = "";
        public PlayerColors Colors = PlayerColors.Default;
        /// <summary>Pongs received, each answering one of the server's pings.</summary>
        public int Pongs;
        /// <summary>The collections the client said it holds in its cache, sent before its login.</summary>
        public readonly List<IPacket> CachedCollections = [];
        public void Send(IPacket packet) => Connection.Send(packet);
    }

    private const int ChunkSize = 16 * 1024;
    private static int _nextPlayerId;
    private static int _nextTransferId;

    protected readonly Content Content;
    protected readonly List<Client> Clients = [];
    private readonly ServerIdentity _identity;
    private readonly ConcurrentQueue<Action> _posted = new();
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _listener;
    /// <summary>Weapons this server grants, name → (script, flags).</summary>
    protected readonly Dictionary<string, (Content.ScriptFile Script, WeaponFlags Flags)> Weapons = new(StringComparer.OrdinalIgnoreCase);
    protected readonly Dictionary<string, Content.ScriptFile> Classes;
    private long _lastPing;

    /// <summary>Seconds between pings to every client.</summary>
    public double PingInterval { get; set; } = 20;
    public int Port { get; private set; }
    /// <summary>The fingerprint clients pin.</summary>
    public string Fingerprint => _identity.Fingerprint;
    public Task Completion { get; private set; } = Task.CompletedTask;
    protected abstract string Tag { get; }

    protected StandInServer(string dataDir, string keyFile)
    {
        Content = new Content(dataDir);
        _identity = ServerIdentity.LoadOrCreate(Path.Combine(dataDir, keyFile));
        Classes = Content.Scripts("classes");
    }

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> (0 picks a free port) until <paramref name="ct"/> is cancelled.</summary>
    public Task StartAsync(int port, CancellationToken ct)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        ct.Register(() => _stop.Cancel());
        Console.WriteLine($"[{Tag}] listening on 127.0.0.1:{Port} (key {Fingerprint})");
        Completion = Task.WhenAll(Task.Run(AcceptLoopAsync), Task.Run(TickLoopAsync));
        return Task.CompletedTask;
    }

    /// <summary>Runs <paramref name="action"/> on the server loop.</summary>
    protected void Post(Action action) => _posted.Enqueue(action);

    /// <summary>Runs <paramref name="query"/> on the server loop and returns its result.</summary>
    protected Task<T> QueryAsync<T>(Func<T> query)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() => { try { done.SetResult(query()); } catch (Exception e) { done.SetException(e); } });
        return done.Task;
    }

    /// <summary>Pongs the server got from <paramref name="account"/>'s connections.</summary>
    public Task<int> PongsFromAsync(string account) => QueryAsync(() => Find(account).Sum(c => c.Pongs));

    /// <summary>Kicks every connection of <paramref name="account"/> with a DisconnectPacket.</summary>
    public void Kick(string account, string reason) => Post(() =>
    {
        foreach (var c in Find(account))
        {
            Console.WriteLine($"[{Tag}] kicking {c.Account}: {reason} ({c.Pongs} pongs)");
            c.Send(new DisconnectPacket { Reason = reason });
            // The client closes on the packet; a client that doesn't is closed shortly after.
            _ = Task.Delay(2000).ContinueWith(_ => c.Connection.Close());
        }
    });

    /// <summary>Takes a weapon away from every connection of <paramref name="account"/> for this session.</summary>
    public void Revoke(string account, string weapon) => Post(() =>
    {
        foreach (var c in Find(account))
            c.Send(new WeaponRemovePacket { Name = weapon });
    });

    protected IEnumerable<Client> Find(string account) =>
        Clients.Where(c => c.LoggedIn && c.Account.Equals(account, StringComparison.OrdinalIgnoreCase)).ToList();

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener!.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { break; }
            _ = Task.Run(async () =>
            {
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    var connection = await NetConnection.AcceptAsync(tcp, _identity, timeout.Token);
                    Post(() => Clients.Add(new Client(connection)));
                }
                catch (Exception e) { Console.WriteLine($"[{Tag}] handshake failed: {e.Message}"); }
            });
        }
        _listener!.Stop();
    }

    private async Task TickLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { Tick(); }
            catch (Exception e) { Console.WriteLine($"[{Tag}] {e}"); }
            try { await Task.Delay(5, _stop.Token); }
            catch (OperationCanceledException) { break; }
        }
        foreach (var c in Clients) c.Connection.Dispose();
        Clients.Clear();
    }

    private void Tick()
    {
        while (_posted.TryDequeue(out var action))
            action();
        foreach (var c in Clients.ToList())
        {
            while (c.Connection.TryReceive(out var packet))
            {
                try { Handle(c, packet); }
                catch (Exception e) { Console.WriteLine($"[{Tag}] {packet.GetType().Name} from {c.Account}: {e.Message}"); }
            }
            if (!c.Connection.IsConnected)
            {
                Clients.Remove(c);
                if (c.LoggedIn) OnLeft(c);
                c.Connection.Dispose();
            }
        }
        long now = Environment.TickCount64;
        if (now - _lastPing >= PingInterval * 1000)
        {
            _lastPing = now;
            foreach (var c in Clients.Where(c => c.LoggedIn))
                c.Send(new PingPacket { Timestamp = now });
        }
        OnTick();
    }

    private void Handle(Client c, IPacket packet)
    {
        if (!c.LoggedIn)
        {
            // Before the login only the cache announcements and the login itself are read.
            if (packet is LoginRequestPacket login) Login(c, login);
            else if (packet is CollectionHavePacket or CollectionCacheHavePacket) c.CachedCollections.Add(packet);
            return;
        }
        switch (packet)
        {
            case AssetRequestPacket request: ServeAsset(c, request); break;
            case WeaponRequestPacket request: ServeWeapon(c, request.Name); break;
            case ClassRequestPacket request:
                if (Classes.TryGetValue(request.Name, out var cls))
                    c.Send(new ClassScriptPacket { Name = cls.Name, Hash = cls.Hash, Js = cls.Js });
                else
                    c.Send(new ClassNotFoundPacket { Name = request.Name });
                break;
            case PongPacket: c.Pongs++; break;
            case TriggerServerPacket trigger:
                Console.WriteLine($"[{Tag}] triggerServer {trigger.ScriptType} '{trigger.Name}' {trigger.ParamsJson} from {c.Account}");
                OnTriggerServer(c, trigger);
                break;
            default: OnPacket(c, packet); break;
        }
    }

    private void Login(Client c, LoginRequestPacket login)
    {
        if (!AuthTokens.TryGetAccount(login.Token, out string account)
            || !account.Equals(login.Account, StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine($"[{Tag}] refused login of '{login.Account}': unknown token");
            c.Send(new LoginResponsePacket
            {
                Success = false, SessionRejected = true,
                Message = "Your session is no longer valid. Please log in again.",
            });
            return;
        }
        c.LoggedIn = true;
        c.Account = account;
        c.Nick = account;
        c.Id = (uint)Interlocked.Increment(ref _nextPlayerId);
        Console.WriteLine($"[{Tag}] {account} logged in as player {c.Id}");
        OnLogin(c);
    }

    /// <summary>Sends the weapon list: every granted weapon with its hash and flags.</summary>
    protected void SendWeaponList(Client c) => c.Send(new WeaponListPacket
    {
        Weapons = Weapons.Values.Select(w => (w.Script.Name, w.Script.Hash, w.Flags)).ToList(),
    });

    private void ServeWeapon(Client c, string name)
    {
        if (name.Length == 0)
        {
            foreach (var w in Weapons.Values)
                c.Send(new WeaponScriptPacket { Name = w.Script.Name, Hash = w.Script.Hash, Js = w.Script.Js, Flags = w.Flags });
            return;
        }
        if (Weapons.TryGetValue(name, out var weapon))
            c.Send(new WeaponScriptPacket { Name = weapon.Script.Name, Hash = weapon.Script.Hash, Js = weapon.Script.Js, Flags = weapon.Flags });
        else
            c.Send(new WeaponNotFoundPacket { Name = name });
    }

    /// <summary>Answers an asset request: up to date, not found, or the file in chunks.</summary>
    private void ServeAsset(Client c, AssetRequestPacket request)
    {
        if (!Content.TryGetAsset(request.Name, out string resolved, out byte[] data))
        {
            c.Send(new AssetNotFoundPacket { Name = request.Name });
            return;
        }
        byte[] hash = System.Security.Cryptography.SHA256.HashData(data);
        if (hash.AsSpan().SequenceEqual(request.CachedHash))
        {
            c.Send(new AssetUpToDatePacket { Name = request.Name });
            return;
        }
        uint id = (uint)Interlocked.Increment(ref _nextTransferId);
        c.Send(new AssetBeginPacket { TransferId = id, Name = request.Name, ResolvedName = resolved, Hash = hash });
        for (int offset = 0; offset < data.Length; offset += ChunkSize)
            c.Send(new AssetChunkPacket { TransferId = id, Data = data[offset..Math.Min(data.Length, offset + ChunkSize)] });
        c.Send(new AssetCompletePacket { TransferId = id });
    }

    protected abstract void OnLogin(Client c);
    protected virtual void OnLeft(Client c) { }
    protected virtual void OnTriggerServer(Client c, TriggerServerPacket trigger) { }
    protected virtual void OnPacket(Client c, IPacket packet) { }
    protected virtual void OnTick() { }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try { await Completion; } catch (OperationCanceledException) { }
        _identity.Dispose();
    }
}
