using System.Collections.Concurrent;
using GClient.Animations;
using GClient.Audio;
using GClient.Input;
using GClient.Levels;
using GClient.Networking;
using GClient.Npcs;
using GClient.Players;
using GClient.Projectiles;
using GClient.Rendering;
using GClient.Scripting;
using GClient.StandIns;
using GClient.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RalmeRen.Assets;
using RalmeRen.Levels;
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
    /// <summary>One frame of the client; the network alone unless a <see cref="WorldClient"/> drives it.</summary>
    public Action? OnFrame;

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
        Net.TileTypesPainted += p => _events.Enqueue($"types {p.X},{p.Y} {p.W}x{p.H} {p.Types[0]}");
        Net.LevelLinksChanged += l => _events.Enqueue($"links {string.Join(" ", l.Links.Select(k => $"{k.X},{k.Y}>{k.DestLevel}"))}");
        Net.LevelReloaded += n => _events.Enqueue($"reload {n}");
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
            (OnFrame ?? Net.Update)();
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

/// <summary>
/// A peer with the world parts GameScene joins to the network, wired as GameScene.Enter wires them:
/// the PlayerManager, the script runtime with the NPCs and projectiles, on one level (no window,
/// nothing drawn: no animation or image is fetched).
/// </summary>
public sealed class WorldClient : IDisposable
{
    private const float Dt = 1 / 60f;
    public readonly WorldPeer Peer;
    public readonly PlayerManager Players;
    public readonly WeaponRuntime Scripts;
    public readonly NpcClientManager Npcs;
    public LevelData Level = null!;
    private string _levelName = "";

    public WorldClient(WorldPeer peer)
    {
        Peer = peer;
        var net = peer.Net;
        ChatBubble.WorldOverlayLayer ??= new RenderingLibrary.Graphics.Layer();   // Game1.Initialize adds it to the GUI
        var gans = new GanManager((_, _, _, _) => { });
        var sounds = new SoundManager((_, _) => { });
        var camera = new Camera();
        Players = new PlayerManager(net, gans, sounds);
        Players.BeginSession(net.PlayerId);
        var images = new ScriptImageManager((_, _) => { }, (string _, out string? path) => (path = null) != null);
        Scripts = new WeaponRuntime(Players, new WeaponRuntime.LocalPlayerAdapter(Players, () => _levelName, null, camera),
            new GuiManager(), images, camera, net.Send, () => { }, (_, _, _) => -1, OnWall, (_, _) => 0,
            (_, _, _) => null!, (_, _, _) => null!, net.Flags.JsonFor, (_, _) => { }, net.Weapons.IsGranted,
            () => [], (_, _) => "{}", net.Send);
        Npcs = new NpcClientManager(gans, sounds, Scripts, name => name == _levelName ? Vector2.Zero : null, OnWall);
        Scripts.AttachNpcs(Npcs);
        Scripts.AttachClasses(net.Classes);
        Players.NpcBlocked = (x, y, w, h) => Npcs.RectBlockedByNpc(x, y, w, h);
        var projectiles = new ProjectileClientManager(gans, sounds, Scripts, name => name == _levelName, OnWall, () => net.PlayerId);
        net.NpcAdded += add => Npcs.HandleAdd(add, new WeaponRuntime.PlayerSnapshot(Players.Local));
        net.NpcPropsChanged += Npcs.HandleProps;
        net.NpcMoved += Npcs.HandleMove;
        net.NpcClientTriggered += Npcs.HandleClientTrigger;
        net.ProjectileAdded += projectiles.HandleAdd;
        net.ProjectileStopped += projectiles.HandleStop;
        peer.OnFrame = () =>
        {
            net.Update();
            Players.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(Dt)), true);
            Npcs.Update(Dt);
            projectiles.Update(Dt);
            Scripts.Tick(Dt);
        };
    }

    public static async Task<WorldClient> JoinAsync(int port, AuthLoginResult login) => new(await WorldPeer.JoinAsync(port, login));

    private bool OnWall(double x, double y, double w, double h) => Level.RectBlocked((float)x, (float)y, (float)w, (float)h);

    /// <summary>Enters a level as GameScene.EnterLevel does once the level is in hand.</summary>
    public void Enter(string name, float x, float y)
    {
        LevelData? data = null;
        Peer.Net.Levels.Request(name, (l, _) => data = l);
        Peer.Until(() => data != null);
        (Level, _levelName) = (data!, name);
        Npcs.OnLevelLeft();
        Players.SetLevel(data!);
        Players.OnLevelEntered();
        Players.SetLocalPosition(x, y);
        Peer.Net.Send(new PlayerEnterLevelPacket { LevelName = name, HasSpawn = true, X = x, Y = y });
    }

    /// <summary>Holds an arrow key for <paramref name="seconds"/> of frames, then lets it go.</summary>
    public void Walk(Keys key, float seconds)
    {
        VirtualKeys.Hold(key, "test");
        try
        {
            for (float t = 0; t < seconds; t += Dt) Peer.OnFrame!();
            Assert.Equal("walk", Players.Local.Ani);
        }
        finally { VirtualKeys.Release(key); }
        Frames(10);
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Peer.OnFrame!();
    }

    public void Dispose()
    {
        Scripts.Dispose();
        Players.Dispose();
        Peer.Dispose();
    }
}

[Collection(StandInCollection.Name)]
public sealed class WorldTests(WebStandIns web, WorldServers servers) : IClassFixture<WorldServers>
{
    private async Task<WorldPeer> JoinGameAsync(string name) => await WorldPeer.JoinAsync(servers.Game.Port, await web.NewAccountAsync(name));
    private async Task<WorldClient> JoinWorldAsync(string name) => await WorldClient.JoinAsync(servers.Game.Port, await web.NewAccountAsync(name));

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
        // Cells stream in and out with the player: the window around the west edge leaves out the east column.
        var gmap = new GmapContext(World.GmapName, info.Map, info.SegWidth, info.SegHeight, info.TilesetName, info.WindowRadius);
        Assert.DoesNotContain((2, 0), gmap.WindowCells(gmap.CellAt(3, 31)));
        Assert.Contains((2, 0), gmap.WindowCells(gmap.CellAt(70, 31)));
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
    public async Task WalkingOntoALinkAndTouchingItWarpsToItsDestination()
    {
        using var c = await JoinWorldAsync("w_link");
        foreach (var (level, x, y, key, warp) in new[] { (World.StartLevel, 30.6f, 20f, Keys.Up, "house.glvl 15 26"), (World.HouseLevel, 15f, 26f, Keys.Down, "start.glvl 31 13") })
        {
            c.Enter(level, x, y);
            c.Walk(key, 2);
            // The point GameScene.CheckLinkTouch tests and sends.
            var touch = c.Players.Local.Position + new Vector2(1, 1.5f);
            Assert.Contains(c.Level.Links, l => l.Contains(touch.X, touch.Y));
            c.Peer.Net.Send(new LinkTouchPacket { X = touch.X, Y = touch.Y });
            Assert.Equal("warp " + warp, c.Peer.Next("warp"));
        }
    }

    [Fact]
    public async Task ArrowKeysWalkThePlayerAnimatedUntilAWallStopsItAndOthersSeeIt()
    {
        using var a = await JoinWorldAsync("w_walker");
        using var b = await JoinWorldAsync("w_watcher");
        a.Enter(World.StartLevel, 27, 20);   // below the house front (rows 6-11)
        b.Enter(World.StartLevel, 20, 20);
        a.Walk(Keys.Up, 2);
        var me = a.Players.Local;
        Assert.Equal((27f, Direction.Up, "idle"), (me.Position.X, me.Direction, me.Ani));
        Assert.InRange(me.Position.Y, 10.9f, 11.1f);   // the feet row stops under the wall
        Player? seen = null;
        b.Peer.Until(() => (seen = b.Players.Find(me.PlayerId)) != null && seen.Position == me.Position && seen.Ani == "idle");
        Assert.Equal(Direction.Up, seen!.Direction);
    }

    [Fact]
    public async Task ChatNickHeadAndColoursReachTheOtherPlayerAndBadValuesAreRefused()
    {
        using var a = await JoinWorldAsync("w_looker");
        using var b = await JoinWorldAsync("w_seer");
        a.Enter(World.HouseLevel, 5, 5);
        b.Enter(World.HouseLevel, 20, 5);
        Player? seen = null;
        b.Peer.Until(() => (seen = b.Players.Find(a.Players.Local.PlayerId)) != null);
        a.Players.SetLocalChat("hi\tthere");
        a.Players.SetLocalNick("  Annie ");
        a.Players.SetLocalHead("head1.png");
        a.Players.SetLocalHead("../secret.png");   // refused: climbs out
        Assert.False(PlayerColors.TryParseColor("nocolor", out _));
        Assert.True(PlayerColors.TryParseSlot("coat", out int coat));
        Assert.True(PlayerColors.TryParseColor("200,30,30", out var red));
        a.Players.SetLocalColor(coat, red);
        b.Peer.Until(() => seen!.Colors == a.Players.Local.Colors);
        Assert.Equal(("hi there", "Annie", "head1.png", red), (seen!.Chat, seen.Nick, seen.Head, seen.Colors[coat]));
        b.Players.SetLocalChat("hello");
        a.Peer.Until(() => a.Players.Find(b.Players.Local.PlayerId)?.Chat == "hello");
    }

    [Fact]
    public async Task ChatCommandsMakeTheServerPaintRelinkWarpAndReload()
    {
        using var c = await JoinWorldAsync("w_cmds");
        c.Enter(World.HouseLevel, 10, 10);   // touch point (11, 11.5)
        c.Players.SetLocalChat("!paint");
        Assert.Equal("paint 10,13 7", c.Peer.Next("paint"));
        Assert.Equal($"types 10,13 3x1 {LevelData.BlockingType}", c.Peer.Next("types"));
        c.Players.SetLocalChat("!links");
        Assert.EndsWith(" 14,10>house.glvl", c.Peer.Next("links"));
        c.Peer.Net.Send(new LinkTouchPacket { X = 14.5f, Y = 10.5f });
        Assert.Equal("warp house.glvl 15 26", c.Peer.Next("warp"));
        c.Players.SetLocalChat("!warp");
        Assert.Equal("warp house.glvl 15 15", c.Peer.Next("warp"));

        const string member = "world_0_0.glvl";
        LevelData? before = null, after = null;
        c.Peer.Net.Levels.Request(member, (l, _) => before = l);
        c.Peer.Until(() => before != null);
        c.Peer.Enter(World.GmapName, 2, 20);
        c.Players.SetLocalChat("!reload");
        Assert.Equal("reload " + member, c.Peer.Next("reload"));
        c.Peer.Net.Levels.Request(member, (l, _) => after = l);
        c.Peer.Until(() => after != null);
        Assert.NotEqual(before!.GetTile(0, 0, 0), after!.GetTile(0, 0, 0));
    }

    [Fact]
    public async Task NpcScriptsGreetFollowServerMovesAndAnswerActions()
    {
        using var c = await JoinWorldAsync("w_npcs");
        var guard = EnterBesideTheGuard(c);
        Assert.Equal("Welcome to the stand-in world!", c.Npcs.Find(1)!.Chat);   // the sign's onPlayerEnters
        // An action near the guard (the demo weapon's "Poke NPC") is answered with a "say" to it.
        c.Peer.Net.Send(new NpcTriggerActionPacket { X = guard.Position.X + 1, Y = 23, Action = "poke" });
        c.Peer.Until(() => guard.Chat == "w_npcs did 'poke'");
    }

    [Fact]
    public async Task AnArrowThatHitsTheGuardFiresItsOnShot()
    {
        using var c = await JoinWorldAsync("w_archer");
        var guard = EnterBesideTheGuard(c);
        c.Players.SetLocalDirection(Direction.Right);
        c.Frames(5);
        c.Peer.Net.Send(new TriggerServerPacket { ScriptType = "weapon", Name = "demo", ParamsJson = "[\"shoot\"]" });
        c.Peer.Until(() => guard.Chat == "Ouch!");
    }

    /// <summary>
    /// Enters the start level in the guard's row, west of it: the guard greets through its
    /// onActionSay, walks to where the server sends it and is set idle there.
    /// </summary>
    private static NpcEntity EnterBesideTheGuard(WorldClient c)
    {
        c.Enter(World.StartLevel, 30, 21.5f);
        NpcEntity? guard = null;
        c.Peer.Until(() => (guard = c.Npcs.Find(2)) != null);
        float to = MathF.Round(guard!.Position.X) == 36 ? 40 : 36;
        c.Peer.Until(() => guard.Chat == $"Hello {c.Peer.Net.Account}!");
        c.Peer.Until(() => MathF.Abs(guard.Position.X - to) < 0.01f && guard.Ani == "idle");
        return guard;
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
