using System.Collections.Concurrent;
using GClient.Animations;
using GClient.Networking;
using GClient.StandIns;
using RalmeRen.Assets;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;
using RalmeRen.Players;
using Xunit;

namespace GClient.Tests;

/// <summary>The Login Server and game server stand-ins on free ports, with a throw-away data folder.</summary>
public sealed class WorldServers : IAsyncLifetime
{
    public readonly string Data = Directory.CreateTempSubdirectory("gclient-world-").FullName;
    public LoginServer Login { get; private set; } = null!;
    public GameServer Game { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Login = await GameServices.StartLoginServerAsync(Data, 0, default);
        Game = await GameServices.StartGameServerAsync(Data, 0, default);
        Game.PingInterval = 0.2;
    }

    public async Task DisposeAsync()
    {
        await Login.DisposeAsync();
        await Game.DisposeAsync();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

/// <summary>The client's own NetworkClient, pumped on the test thread, with its events recorded as short lines.</summary>
public sealed class WorldPeer : IDisposable
{
    private readonly ConcurrentQueue<string> _events = new();
    private readonly string _cache = Directory.CreateTempSubdirectory("gclient-cache-").FullName;
    public readonly NetworkClient Net;

    public WorldPeer()
    {
        Net = new NetworkClient(_cache);
        Net.Weapons.TrustFlags = () => true;
        Net.LoginCompleted += r => _events.Enqueue($"login {r.Success} {r.SessionRejected} {r.StartLevel}");
        Net.Disconnected += e => _events.Enqueue($"disconnected {e?.Message}");
        Net.Weapons.WeaponReady += (n, _, f) => _events.Enqueue($"weapon {n} {(byte)f}");
        Net.Classes.ClassReady += (n, _) => _events.Enqueue($"class {n}");
        Net.ClassJoined += j => _events.Enqueue($"join {j.WeaponName} {j.ClassName}");
        Net.ClientTriggered += (_, n, p) => _events.Enqueue($"trigger {n} {p}");
        Net.PlayerAdded += a => _events.Enqueue($"add {a.Name}");
        Net.PlayerMoved += m => _events.Enqueue($"moved {m.X} {m.Direction}");
        Net.PlayerChatChanged += (_, t) => _events.Enqueue($"chat {t}");
        Net.PlayerPropsChanged += p => _events.Enqueue($"props {p.Nick}");
        Net.PlayerRemoved += _ => _events.Enqueue("removed");
        Net.PlayerWarped += w => _events.Enqueue($"warp {w.Level} {w.X} {w.Y}");
        Net.NpcAdded += n => _events.Enqueue($"npc {n.NpcId} {n.ClientJs.Contains("onPlayerEnters")}");
        Net.NpcClientTriggered += t => _events.Enqueue($"npcsay {t.NpcId} {t.ParamsJson}");
        Net.TilePainted += p => _events.Enqueue($"paint {p.X},{p.Y} {p.TileId}");
        Net.ProjectileAdded += p => _events.Enqueue($"shot {p.Gan}");
        Net.ProjectileStopped += p => _events.Enqueue($"stop {(byte)p.Reason}");
        Net.FlagsReset += () => _events.Enqueue($"flags {Net.Flags.JsonFor("client")}");
        Net.FlagChanged += (s, n, v) => _events.Enqueue($"flag {s}.{n}");
        Net.CollectionQueryResult += r => _events.Enqueue($"query {r.Ok} {r.Records.Count} {r.Error}");
        Net.CollectionChanged += d => _events.Enqueue($"delta {d.Ops[0].Json}");
    }

    public static async Task<WorldPeer> JoinAsync(int port, AuthLoginResult login)
    {
        var peer = new WorldPeer();
        await peer.Net.ConnectAsync("127.0.0.1", port, login.AccountName!, login.Token!);
        peer.Next("login True");
        return peer;
    }

    /// <summary>Pumps the client until <paramref name="done"/> holds.</summary>
    public void Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            Net.Update();
            Thread.Sleep(2);
        }
    }

    /// <summary>The next event starting with <paramref name="prefix"/>, skipping others.</summary>
    public string Next(string prefix)
    {
        string? found = null;
        Until(() => _events.TryDequeue(out var e) && e.StartsWith(prefix) && (found = e) != null);
        return found!;
    }

    public string? Asset(string name, AssetCategory category = AssetCategory.Image)
    {
        string? path = null;
        bool done = false;
        Net.Assets.Request(name, category, p => (done, path) = (true, p));
        Until(() => done);
        return path;
    }

    public void Enter(string level, float x = 30, float y = 30) =>
        Net.Send(new PlayerEnterLevelPacket { LevelName = level, HasSpawn = true, X = x, Y = y });

    public void Dispose()
    {
        Net.CloseNow();
        try { Directory.Delete(_cache, true); } catch (IOException) { }
    }
}

[Collection(StandInCollection.Name)]
public sealed class WorldTests(WebStandIns web, WorldServers servers) : IClassFixture<WorldServers>
{
    private async Task<WorldPeer> JoinGameAsync(string name) => await WorldPeer.JoinAsync(servers.Game.Port, await web.NewAccountAsync(name));

    [Fact]
    public async Task LoginServerAcceptsTheTokenAndPushesTheHubScriptsUnderAStableKey()
    {
        using var peer = await WorldPeer.JoinAsync(servers.Login.Port, await web.NewAccountAsync("w_hub"));
        Assert.Equal($"weapon hub {(byte)WeaponFlags.System}", peer.Next("weapon hub"));
        Assert.Equal($"weapon social {(byte)WeaponFlags.Persistent}", peer.Next("weapon social"));
        Assert.Equal(servers.Login.Fingerprint, peer.Net.ServerFingerprint);
        await using var restarted = new LoginServer(servers.Data);
        Assert.Equal(servers.Login.Fingerprint, restarted.Fingerprint);

        peer.Net.Send(new TriggerServerPacket { ScriptType = "weapon", Name = "hub", ParamsJson = "[\"hello\"]" });
        Assert.Contains("Welcome to the Login Server, w_hub!", peer.Next("trigger hub"));
    }

    [Fact]
    public async Task AnUnknownTokenIsRejectedAsAnEndedSession()
    {
        using var peer = new WorldPeer();
        await peer.Net.ConnectAsync("127.0.0.1", servers.Login.Port, "w_nobody", "no-such-token");
        Assert.Equal("login False True ", peer.Next("login"));
    }

    [Fact]
    public async Task EnteringTheGameLoadsTheStartLevelItsTilesetAndTheWorldAroundIt()
    {
        using var peer = await JoinGameAsync("w_enter");
        (RalmeRen.Levels.LevelData? Level, string? Tileset) start = default;
        peer.Net.Levels.Request(peer.Net.StartLevel, (l, t) => start = (l, t));
        peer.Until(() => start.Tileset != null);
        Assert.Equal((64, 64), (start.Level!.Width, start.Level.Height));
        Assert.True(PngInfo.TryReadSize(peer.Asset(start.Tileset!)!, out int w, out int h));
        Assert.Equal((start.Level.TilesetWidthTiles * 16, start.Level.TilesetHeightTiles * 16), (w, h));

        peer.Enter(peer.Net.StartLevel);
        Assert.Equal("npc 1 True", peer.Next("npc"));
        Assert.StartsWith("paint 20,20", peer.Next("paint"));
        Assert.Contains("Hello w_enter!", peer.Next("npcsay 2"));
        Assert.Equal("shot arrow", peer.Next("shot"));
        Assert.Equal($"stop {(byte)ProjectileStopReason.StrikeTile}", peer.Next("stop"));
    }

    [Fact]
    public async Task AGmapListsSegmentsThatLoadAtTheirSize()
    {
        using var peer = await JoinGameAsync("w_gmap");
        GmapInfo? info = null;
        peer.Net.Levels.RequestGmap(World.GmapName, i => info = i);
        peer.Until(() => info != null);
        RalmeRen.Levels.LevelData? member = null;
        peer.Net.Levels.Request(info!.Map.NameAt(1, 1), (l, _) => member = l);
        peer.Until(() => member != null);
        Assert.Equal((info.SegWidth, info.SegHeight), ((int)member!.Width, (int)member.Height));
    }

    [Fact]
    public async Task ThePlayerAnimationsParseAndTheirImagesAreServed()
    {
        using var peer = await JoinGameAsync("w_ani");
        foreach (string ani in new[] { "idle", "walk" })
        {
            GanData gan = GanParser.Parse(File.ReadAllText(peer.Asset(ani + ".gan", AssetCategory.Gan)!));
            Assert.All(gan.Frames, f => Assert.All(f.Directions, row => Assert.Equal(2, row.Count)));
        }
        Assert.NotNull(peer.Asset("head0.png", AssetCategory.Head));
        Assert.NotNull(peer.Asset("body.png", AssetCategory.Body));
        Assert.NotNull(peer.Asset("step.wav", AssetCategory.Sound));
    }

    [Fact]
    public async Task PlayersInOneLevelSeeEachOtherMoveChatAndRename()
    {
        using var a = await JoinGameAsync("w_ann");
        using var b = await JoinGameAsync("w_ben");
        a.Enter(World.HouseLevel);
        b.Enter(World.HouseLevel);
        Assert.Equal("add w_ann", b.Next("add"));
        Assert.Equal("add w_ben", a.Next("add"));
        a.Net.Send(new PlayerMovePacket { X = 12, Y = 10, Direction = Direction.Left });
        Assert.Equal("moved 12 Left", b.Next("moved"));
        a.Net.Send(new PlayerChatPacket { Text = "hi\tben" });
        Assert.Equal("chat hi ben", b.Next("chat"));
        Assert.Equal("chat hi ben", a.Next("chat"));
        a.Net.Send(new PlayerPropsPacket { Mask = PlayerPropMask.Nick, Nick = "Annie" });
        Assert.Equal("props Annie", b.Next("props"));
        a.Enter(World.StartLevel);
        b.Next("removed");
    }

    [Fact]
    public async Task TouchingALinkWarpsToItsDestination()
    {
        using var peer = await JoinGameAsync("w_link");
        peer.Enter(World.StartLevel);
        peer.Net.Send(new LinkTouchPacket { X = 32, Y = 11.5f });
        Assert.Equal("warp house.glvl 15 26", peer.Next("warp"));
        peer.Enter(World.HouseLevel, 15, 26);
        peer.Net.Send(new LinkTouchPacket { X = 16, Y = 31.5f });
        Assert.Equal("warp start.glvl 31 13", peer.Next("warp"));
    }

    [Fact]
    public async Task TheGameServerGrantsWeaponsAndClassesToTheSceneWithDefaultFlags()
    {
        using var peer = await JoinGameAsync("w_weapon");
        Assert.Equal("join demo greeter", peer.Next("join"));
        Assert.Equal($"weapon demo {(byte)WeaponFlags.Default}", peer.Next("weapon demo"));
        Assert.False(peer.Net.Classes.TryGetJs("greeter", out _));    // requests it
        Assert.Equal("class greeter", peer.Next("class"));
    }

    [Fact]
    public async Task ClientFlagsAreKeptAcrossSessionsAndServerFlagsArePushed()
    {
        var login = await web.NewAccountAsync("w_flags");
        using (var first = await WorldPeer.JoinAsync(servers.Game.Port, login))
        {
            first.Net.Send(new SetPlayerFlagPacket { Name = "visits", ValueJson = "3" });
            first.Until(() => servers.Game.FlagsOfAsync("w_flags").Result.ContainsKey("visits"));
            servers.Game.SetServerFlag("event", "true");
            first.Next("flag serverr.event");
        }
        using var second = await WorldPeer.JoinAsync(servers.Game.Port, login);
        Assert.Contains("\"visits\":3", second.Next("flags"));
    }

    [Fact]
    public async Task TheNewsCollectionAnswersQueriesAndPushesPostedRecords()
    {
        using var peer = await JoinGameAsync("w_news");
        peer.Net.Send(new CollectionQueryPacket { RequestId = 1, Collection = GameServer.NewsCollection, Limit = 1 });
        Assert.Equal("query True 1 ", peer.Next("query"));
        peer.Net.Send(new CollectionQueryPacket { RequestId = 2, Collection = "secrets" });
        Assert.Equal("query False 0 unknown collection 'secrets'", peer.Next("query"));

        peer.Net.Send(new TriggerServerPacket { ScriptType = "weapon", Name = "demo", ParamsJson = "[\"news\",\"extra!\"]" });
        Assert.Contains("extra!", peer.Next("delta"));
        Assert.Equal("trigger demo [\"echo\",\"news\",\"extra!\"]", peer.Next("trigger"));
    }

    [Fact]
    public async Task PingsAreAnsweredAndAKickSendsTheClientBackWithTheReason()
    {
        using var peer = await JoinGameAsync("w_kick");
        peer.Until(() => servers.Game.PongsFromAsync("w_kick").Result > 0);
        servers.Game.Kick("w_kick", "Kicked by a test.");
        Assert.Equal("disconnected Kicked by a test.", peer.Next("disconnected"));
    }

    [Fact]
    public async Task MissingAssetsAndLevelsAreNotFoundAndCachedAssetsAreUpToDate()
    {
        using var peer = await JoinGameAsync("w_assets");
        string first = peer.Asset("tiles.png")!;
        var stamp = File.GetLastWriteTimeUtc(first);
        Assert.Equal(first, peer.Asset("tiles.png"));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(first));   // up to date: not written again
        Assert.Null(peer.Asset("missing.png"));
        (RalmeRen.Levels.LevelData?, string?)? none = null;
        peer.Net.Levels.Request("nowhere.glvl", (l, t) => none = (l, t));
        peer.Until(() => none != null);
        Assert.Equal((null, null), none!.Value);
    }
}
