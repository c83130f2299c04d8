using System.Collections.Concurrent;
using System.Reflection;
using GClient.Animations;
using GClient.Input;
using GClient.Levels;
using GClient.Networking;
using GClient.Npcs;
using GClient.Players;
using GClient.Scenes;
using GClient.StandIns;
using GClient.UI;
using Gum.Forms.Controls;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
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
public sealed class WorldTests(WebStandIns web, WorldServers servers) : IClassFixture<WorldServers>, IDisposable
{
    private readonly string _cache = Directory.CreateTempSubdirectory("gclient-play-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_cache, true); } catch (IOException) { }
    }

    private async Task<WorldPeer> JoinGameAsync(string name) => await WorldPeer.JoinAsync(servers.Game.Port, await web.NewAccountAsync(name));

    /// <summary>The client signed in and switched to the game server: its own GameScene runs, in start.glvl.</summary>
    private async Task<GameClient> PlayAsync(string name) => new(servers, await web.NewAccountAsync(name), _cache);

    private static PlayerManager Players(GameClient c) => c.Part<PlayerManager>("_players");

    /// <summary>Holds an arrow key while the client runs until <paramref name="done"/>.</summary>
    private static void Walk(GameClient c, Keys key, Func<bool> done)
    {
        VirtualKeys.Hold(key, "test");
        try { c.Until(done); }
        finally { VirtualKeys.Release(key); }
    }

    /// <summary>Runs <paramref name="count"/> frames: enough for a position or facing to reach the server.</summary>
    private static void Frames(GameClient c, int count = 5)
    {
        int frames = 0;
        c.Until(() => ++frames > count);
    }

    /// <summary>Opens the chat bar with Tab, writes <paramref name="text"/> in it and sends it with Enter.</summary>
    private static void Say(GameClient c, string text)
    {
        var bar = c.Part<ChatBar>("_chatBar");
        VirtualKeys.Tap(Keys.Tab);
        c.Until(() => bar.IsOpen);
        ((TextBox)GameClient.Control("chatBar")).Text = text;
        VirtualKeys.Tap(Keys.Enter);
        c.Until(() => !bar.IsOpen);
    }

    /// <summary>A second player (a bare peer) in the start level, once the client sees it.</summary>
    private async Task<(WorldPeer Peer, Player Seen)> OtherPlayerAsync(GameClient c, string name)
    {
        var peer = await JoinGameAsync(name);
        peer.Enter(World.StartLevel, 20, 30);
        Player? seen = null;
        c.Until(() => (seen = Players(c).Find(peer.Net.PlayerId)) != null);
        return (peer, seen!);
    }

    /// <summary>
    /// Puts the player in the guard's row, west of it, and waits for the guard to greet, walk where
    /// the server sends it and stand idle there.
    /// </summary>
    private static NpcEntity BesideTheGuard(GameClient c)
    {
        Players(c).SetLocalPosition(30, 21.5f);
        var guard = c.Part<NpcClientManager>("_npcs").Find(2)!;
        c.Until(() => guard.Chat == $"Hello {c.Net.Account}!");   // the server's "say": its onActionSay
        c.Until(() => !guard.Move.IsMoving && guard.Ani == "idle");
        Assert.Contains(guard.Position.X, new[] { 36f, 40f });
        return guard;
    }

    [Fact]
    public async Task EnteringTheWorldShowsTheStartLevelWithItsTilesetAroundThePlayer()
    {
        using var c = await PlayAsync("w_see");
        var level = c.Part<Level>("_level");
        Assert.Equal((World.StartLevel, 64, 64), (c.Part<string>("_currentLevelName"), (int)level.Data.Width, (int)level.Data.Height));
        Assert.Equal(new Vector2(GameServer.StartX, GameServer.StartY), Players(c).Local.Position);
        Texture2D? tiles = null;
        c.Part<TilesetCache>("_tilesets").Load(Art.TilesetName, t => tiles = t);
        c.Until(() => tiles != null);
        Assert.Equal((Art.TilesetTiles * 16, Art.TilesetTiles * 16), (tiles!.Width, tiles.Height));
    }

    [Fact]
    public async Task TheGmapsCellsStreamInAndOutAsThePlayerWalksAcrossIt()
    {
        using var c = await PlayAsync("w_stream");
        Players(c).SetLocalPosition(60, 30);   // on the path, west of the link to the gmap
        Walk(c, Keys.Right, () =>
        {
            if (c.Part<GmapContext>("_gmap") is not { } gmap) return false;
            // Only the cells of the window around the player are loaded: the others wait or are dropped.
            Assert.DoesNotContain(gmap.Loaded.Keys, k => Math.Max(Math.Abs(k.Col - gmap.Center.cx), Math.Abs(k.Row - gmap.Center.cy)) > gmap.WindowRadius);
            return gmap.Loaded.ContainsKey((2, 0)) && !gmap.Loaded.ContainsKey((0, 0));
        });
    }

    [Fact]
    public async Task ArrowKeysWalkThePlayerAnimatedUntilAWallStopsItAndOthersSeeIt()
    {
        using var c = await PlayAsync("w_walker");
        using var other = await JoinGameAsync("w_watcher");
        other.Enter(World.StartLevel, 20, 30);
        var me = Players(c).Local;
        Players(c).SetLocalPosition(27, 20);   // below the house front (rows 6-11)
        int stopped = 0;
        Walk(c, Keys.Up, () => me.Ani == "walk" && me.Position.Y < 11.1f && ++stopped == 20);
        Assert.InRange(me.Position.Y, 10.9f, 11.1f);   // held against the wall for 20 frames
        Assert.Equal((27f, Direction.Up), (me.Position.X, me.Direction));
        c.Until(() => me.Ani == "idle");
        other.Next("moved 27 Up");
    }

    [Fact]
    public async Task AnotherPlayerIsSeenMovingAndChangingItsLook()
    {
        using var c = await PlayAsync("w_viewer");
        var (other, seen) = await OtherPlayerAsync(c, "w_mover");
        using var _ = other;
        var green = new Rgb(40, 160, 60);
        other.Net.Send(new PlayerMovePacket { X = 22, Y = 30, Direction = Direction.Right });
        other.Net.Send(new PlayerPropsPacket { Mask = PlayerPropMask.Ani | PlayerPropMask.Head | PlayerPropMask.Colors, Ani = "walk", Head = "head1.png", Colors = PlayerColors.Default.With(1, green) });
        c.Until(() => seen.Position.X == 22 && seen.Head == "head1.png");
        Assert.Equal((Direction.Right, "walk", green), (seen.Direction, seen.Ani, seen.Colors[1]));
    }

    [Fact]
    public async Task ChatGoesBothWaysAndShowsAboveThePlayers()
    {
        using var c = await PlayAsync("w_talker");
        var (other, seen) = await OtherPlayerAsync(c, "w_listener");
        using var _ = other;
        Say(c, "hello there");
        Assert.Equal("chat hello there", other.Next("chat"));
        Assert.Equal("hello there", Players(c).Local.Chat);
        other.Net.Send(new PlayerChatPacket { Text = "hi back" });
        c.Until(() => seen.Chat == "hi back");
    }

    [Fact]
    public async Task ChatCommandsSetTheNickHeadBodyAndColoursAndRefuseBadValues()
    {
        using var c = await PlayAsync("w_dresser");
        var (other, _) = await OtherPlayerAsync(c, "w_tailor");
        using var __ = other;
        var me = Players(c).Local;
        foreach (var line in new[] { "setnick  Annie", "sethead head1.png", "setbody body.png", "setcolor coat 200,30,30", "setcolor coat nocolor", "sethead ../x.png", "showname" })
            Say(c, line);
        Assert.Equal(("Annie", "head1.png", "body.png", new Rgb(200, 30, 30)), (me.Nick, me.Head, me.Body, me.Colors[1]));
        Assert.Equal("props Annie", other.Next("props Annie"));
        var ctx = (SceneContext)typeof(Scene).GetProperty("Ctx", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(c.Scenes.Current)!;
        Assert.Equal("Annie", ctx.Settings.Nickname);   // re-applied on the next entry
    }

    [Fact]
    public async Task WalkingOntoTheHouseDoorEntersTheHouseAndItsDoorLeadsBack()
    {
        using var c = await PlayAsync("w_door");
        Players(c).SetLocalPosition(30.6f, 20);
        Walk(c, Keys.Up, () => c.Part<string>("_currentLevelName") == World.HouseLevel);
        Assert.Equal(32, c.Part<Level>("_level").Data.Width);
        Walk(c, Keys.Down, () => c.Part<string>("_currentLevelName") == World.StartLevel);
    }

    [Fact]
    public async Task ServerChatCommandsPaintTilesReplaceLinksWarpAndReloadTheLevel()
    {
        using var c = await PlayAsync("w_builder");
        var level = c.Part<Level>("_level").Data;
        Players(c).SetLocalPosition(10, 20);   // touch point (11, 21.5)
        Frames(c);
        Say(c, "!paint");
        c.Until(() => level.GetTile(0, 11, 23) == Art.Painted && level.GetCollision(11, 23) == LevelData.BlockingType);
        Say(c, "!links");
        c.Until(() => level.Links.Any(l => (l.X, l.Y, l.DestLevel) == (14, 20, World.HouseLevel)));
        Say(c, "!warp");
        c.Until(() => Players(c).Local.Position == new Vector2(31, 31));
        Say(c, "!reload");
        c.Until(() => c.Part<Level>("_level").Data != level);
        Assert.NotEqual(level.GetTile(0, 1, 1), c.Part<Level>("_level").Data.GetTile(0, 1, 1));
        Assert.Equal(new Vector2(31, 31), Players(c).Local.Position);
    }

    [Fact]
    public async Task NpcScriptsGreetWalkAndAnswerAPoke()
    {
        using var c = await PlayAsync("w_npcs");
        var guard = BesideTheGuard(c);
        Assert.Equal("Welcome to the stand-in world!", c.Part<NpcClientManager>("_npcs").Find(1)!.Chat);   // the sign's onPlayerEnters
        GameClient.Click("Demo_Poke");
        c.Until(() => guard.Chat == "w_npcs did 'poke'");
    }

    [Fact]
    public async Task AnArrowShotAtTheGuardFiresItsOnShot()
    {
        using var c = await PlayAsync("w_archer");
        var guard = BesideTheGuard(c);
        Players(c).SetLocalDirection(Direction.Right);
        Frames(c);
        GameClient.Click("Demo_Shoot");
        c.Until(() => guard.Chat == "Ouch!");
    }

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
