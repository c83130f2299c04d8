/*
 * Plays the client against a login server and a game server that WorldServers starts on
 * system-chosen ports, using accounts made on the WebStandIns auth server. Two kinds of
 * participant take part. WorldPeer is a bare NetworkClient, pumped on the test thread, whose
 * events become short text lines read with Next. GameClient is the full client: its running
 * scene's parts are fetched by name through Part, while VirtualKeys, Say and Click feed it input.
 * Waits pump until a predicate holds, and WorldPeer's waits throw TimeoutException after ten
 * seconds.
 */
using System.Collections.Concurrent;
using System.Reflection;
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
        // Port 0 lets the system choose each server's port, which tests read back through
        // Login.Port and Game.Port.
        Login = await GameServices.StartLoginServerAsync(Data, 0, default);
        Game = await GameServices.StartGameServerAsync(Data, 0, default);
        Game.PingInterval = 0.2;
    }

    public async Task DisposeAsync()
    {
        // Both servers are shut down before their shared data folder is deleted; an IOException
        // from the delete only leaves files behind.
        await Login.DisposeAsync();
        await Game.DisposeAsync();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

/// <summary>The client's own NetworkClient, pumped on the test thread, with its events recorded as short lines.</summary>
public sealed class WorldPeer : IDisposable
{
    /// <summary>
    /// Each handler turns an event into one line, such as "login False True " for a rejected
    /// session with an empty start level.
    /// </summary>
    private readonly ConcurrentQueue<string> _events = new();
    private readonly string _cache = Directory.CreateTempSubdirectory("gclient-cache-").FullName;
    public readonly NetworkClient Net;

    public WorldPeer()
    {
        Net = new NetworkClient(_cache);
        Net.LoginCompleted += r => _events.Enqueue($"login {r.Success} {r.SessionRejected} {r.StartLevel}");
        Net.PlayerMoved += m => _events.Enqueue($"moved {m.X} {m.Direction}");
        Net.PlayerChatChanged += (_, t) => _events.Enqueue($"chat {t}");
        Net.PlayerPropsChanged += p => _events.Enqueue($"props {p.Nick}");
    }

    public static async Task<WorldPeer> JoinAsync(int port, AuthLoginResult login)
    {
        var peer = new WorldPeer();
        await peer.Net.ConnectAsync("127.0.0.1", port, login.AccountName!, login.Token!);
        // Consumes events until a successful login line arrives, so a refused join surfaces as a
        // timeout.
        peer.Next("login True");
        return peer;
    }

    /// <summary>Pumps the client until <paramref name="done"/> holds.</summary>
    public void Until(Func<bool> done)
    {
        // The deadline is ten seconds; each round checks the predicate first, then pumps the
        // client once and sleeps 2 ms.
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
        // Each check dequeues at most one event and discards it unless it matches, so lines
        // skipped here are gone for later calls. The assignment inside the condition records the
        // match and is always true. Already-queued events are read without pumping.
        Until(() => _events.TryDequeue(out var e) && e.StartsWith(prefix) && (found = e) != null);
        return found!;
    }

    public string? Asset(string name, AssetCategory category = AssetCategory.Image)
    {
        string? path = null;
        bool done = false;
        // A missing asset completes with a null path, so the done flag, not the path, marks
        // completion.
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

    /// <summary>
    /// Makes a new account, then joins the game server with it as a bare, logged-in peer.
    /// </summary>
    private async Task<WorldPeer> JoinGameAsync(string name) => await WorldPeer.JoinAsync(servers.Game.Port, await web.NewAccountAsync(name));

    /// <summary>The client signed in and switched to the game server: its own GameScene runs, in start.glvl.</summary>
    private async Task<GameClient> PlayAsync(string name) => new(servers, await web.NewAccountAsync(name), _cache);

    private static PlayerManager Players(GameClient c) => c.Part<PlayerManager>("_players");

    /// <summary>Holds an arrow key while the client runs until <paramref name="done"/>.</summary>
    private static void Walk(GameClient c, Keys key, Func<bool> done)
    {
        // The finally block releases the key even when the wait throws, so the key isn't left
        // held.
        VirtualKeys.Hold(key, "test");
        try { c.Until(done); }
        finally { VirtualKeys.Release(key); }
    }

    /// <summary>Runs <paramref name="count"/> frames: enough for a position or facing to reach the server.</summary>
    private static void Frames(GameClient c, int count = 5)
    {
        // The predicate counts its own calls, so with the default of 5 it first holds on the sixth
        // call.
        int frames = 0;
        c.Until(() => ++frames > count);
    }

    /// <summary>Opens the chat bar with Tab, writes <paramref name="text"/> in it and sends it with Enter.</summary>
    private static void Say(GameClient c, string text)
    {
        var bar = c.Part<ChatBar>("_chatBar");
        VirtualKeys.Tap(Keys.Tab);
        // Once Tab has opened the bar, its text is set directly through the chatBar control. Enter
        // sends the line, and the wait ends when the bar closes.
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
        // Waits until the client's PlayerManager knows the peer by its PlayerId.
        c.Until(() => (seen = Players(c).Find(peer.Net.PlayerId)) != null);
        return (peer, seen!);
    }

    /// <summary>
    /// Puts the player in the guard's row, west of it, and waits for the guard to greet, walk where
    /// the server sends it and stand idle there.
    /// </summary>
    private static NpcEntity BesideTheGuard(GameClient c)
    {
        // At row 21.5 the player is in the guard's row. NPC 2 is the guard: it greets by account
        // name, then stands idle at X 36 or 40, east of the player at 30.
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
        // The start level is 64 by 64, and the local player stands at the server's start
        // coordinates.
        Assert.Equal((World.StartLevel, 64, 64), (c.Part<string>("_currentLevelName"), (int)level.Data.Width, (int)level.Data.Height));
        Assert.Equal(new Vector2(GameServer.StartX, GameServer.StartY), Players(c).Local.Position);
        Texture2D? tiles = null;
        // The tileset arrives through a callback, so the client is pumped until it is set; each
        // side of the texture measures Art.TilesetTiles times 16.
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
            // The gmap context is null until the player has crossed the link, so the walk goes on.
            if (c.Part<GmapContext>("_gmap") is not { } gmap) return false;
            // Only the cells of the window around the player are loaded: the others wait or are dropped.
            Assert.DoesNotContain(gmap.Loaded.Keys, k => Math.Max(Math.Abs(k.Col - gmap.Center.cx), Math.Abs(k.Row - gmap.Center.cy)) > gmap.WindowRadius);
            // The walk ends once cell (2, 0) is loaded and (0, 0) has been dropped.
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
        // Thanks to the short-circuit, the counter only advances on frames with the walk animation
        // and Y below 11.1, so the walk ends after 20 such frames pressed against the wall.
        Walk(c, Keys.Up, () => me.Ani == "walk" && me.Position.Y < 11.1f && ++stopped == 20);
        Assert.InRange(me.Position.Y, 10.9f, 11.1f);   // held against the wall for 20 frames
        Assert.Equal((27f, Direction.Up), (me.Position.X, me.Direction));
        c.Until(() => me.Ani == "idle");
        // The watcher sees the final move as X 27 facing Up, even after the animation has gone
        // back to idle.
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
        // Only the masked fields change: the animation, the head and colour slot 1.
        other.Net.Send(new PlayerPropsPacket { Mask = PlayerPropMask.Ani | PlayerPropMask.Head | PlayerPropMask.Colors, Ani = "walk", Head = "head1.png", Colors = PlayerColors.Default.With(1, green) });
        // Waits on position and head, then checks that direction, animation and colour arrived
        // too.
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
        // The peer receives the line as a chat event, and the speaker's own player shows it as
        // well.
        Assert.Equal("chat hello there", other.Next("chat"));
        Assert.Equal("hello there", Players(c).Local.Chat);
        other.Net.Send(new PlayerChatPacket { Text = "hi back" });
        // The reply shows on the client's view of the peer.
        c.Until(() => seen.Chat == "hi back");
    }

    [Fact]
    public async Task ChatCommandsSetTheNickHeadBodyAndColoursAndRefuseBadValues()
    {
        using var c = await PlayAsync("w_dresser");
        var (other, _) = await OtherPlayerAsync(c, "w_tailor");
        using var __ = other;
        var me = Players(c).Local;
        // The double space before Annie is dropped. The nocolor value and the ../x.png path leave
        // the earlier colour and head in place, and the coat colour lands in Colors[1].
        foreach (var line in new[] { "setnick  Annie", "sethead head1.png", "setbody body.png", "setcolor coat 200,30,30", "setcolor coat nocolor", "sethead ../x.png", "showname" })
            Say(c, line);
        Assert.Equal(("Annie", "head1.png", "body.png", new Rgb(200, 30, 30)), (me.Nick, me.Head, me.Body, me.Colors[1]));
        Assert.Equal("props Annie", other.Next("props Annie"));
        // Reads the current scene's non-public Ctx property by reflection to check that the
        // nickname was saved to the settings.
        var ctx = (SceneContext)typeof(Scene).GetProperty("Ctx", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(c.Scenes.Current)!;
        Assert.Equal("Annie", ctx.Settings.Nickname);   // re-applied on the next entry
    }

    [Fact]
    public async Task WalkingOntoTheHouseDoorEntersTheHouseAndItsDoorLeadsBack()
    {
        using var c = await PlayAsync("w_door");
        // At X 30.6 the player lines up under the house door. Walking up switches to the house
        // level, 32 tiles wide, and walking down through its door returns to the start level.
        Players(c).SetLocalPosition(30.6f, 20);
        Walk(c, Keys.Up, () => c.Part<string>("_currentLevelName") == World.HouseLevel);
        Assert.Equal(32, c.Part<Level>("_level").Data.Width);
        Walk(c, Keys.Down, () => c.Part<string>("_currentLevelName") == World.StartLevel);
    }

    [Fact]
    public async Task ALevelStillLoadingItsTilesetIsNotEnteredOnceANewerEntryHasStarted()
    {
        using var c = await PlayAsync("w_late");
        var tilesets = c.Part<TilesetCache>("_tilesets");
        // Reflection reaches the tileset cache's pending loads and the level store's pending
        // requests; both being empty marks the end of all loading.
        var loading = (System.Collections.IDictionary)typeof(TilesetCache).GetField("_pending", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tilesets)!;
        var requested = (System.Collections.IDictionary)typeof(LevelStore).GetField("_pendingLevels", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(c.Net.Levels)!;
        var enter = typeof(GameScene).GetMethod("EnterLevel", BindingFlags.NonPublic | BindingFlags.Instance)!;
        tilesets.Replace(Art.TilesetName, "late.png");   // not cached: the house waits for the server's answer
        // EnterLevel is private, so it is invoked by reflection, with null as its second argument.
        enter.Invoke(c.Scenes.Current, [World.HouseLevel, null]);
        // Runs right after the scene's own callback has started loading the house's tileset.
        c.Net.Levels.Request(World.HouseLevel, (_, _) => enter.Invoke(c.Scenes.Current, ["missing.glvl", null]));
        // The missing level is the newer entry. Once nothing is pending, neither it nor the older
        // house entry has replaced the start level.
        c.Until(() => requested.Count == 0 && loading.Count == 0);
        Assert.Equal(World.StartLevel, c.Part<string>("_currentLevelName"));
    }

    [Fact]
    public async Task ServerChatCommandsPaintTilesReplaceLinksWarpAndReloadTheLevel()
    {
        using var c = await PlayAsync("w_builder");
        var level = c.Part<Level>("_level").Data;
        Players(c).SetLocalPosition(10, 20);   // touch point (11, 21.5)
        // A few frames pass so the server has the new position before the commands run.
        Frames(c);
        Say(c, "!paint");
        // After !paint, the tile at (11, 23) is Art.Painted and its collision is blocking.
        c.Until(() => level.GetTile(0, 11, 23) == Art.Painted && level.GetCollision(11, 23) == LevelData.BlockingType);
        Say(c, "!links");
        // !links adds a link at (14, 20) that leads to the house.
        c.Until(() => level.Links.Any(l => (l.X, l.Y, l.DestLevel) == (14, 20, World.HouseLevel)));
        Say(c, "!warp");
        c.Until(() => Players(c).Local.Position == new Vector2(31, 31));
        Say(c, "!reload");
        // !reload swaps in a new LevelData object with different tiles, while the warped position
        // (31, 31) survives it.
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
        // The poke button's reply names the player's account and the action.
        GameClient.Click("Demo_Poke");
        c.Until(() => guard.Chat == "w_npcs did 'poke'");
    }

    [Fact]
    public async Task AnArrowShotAtTheGuardFiresItsOnShot()
    {
        using var c = await PlayAsync("w_archer");
        var guard = BesideTheGuard(c);
        // The player faces east toward the guard, and a few frames carry that facing to the server
        // before the shot.
        Players(c).SetLocalDirection(Direction.Right);
        Frames(c);
        GameClient.Click("Demo_Shoot");
        c.Until(() => guard.Chat == "Ouch!");
    }

    [Fact]
    public async Task AnUnknownTokenIsRejectedAsAnEndedSession()
    {
        using var peer = new WorldPeer();
        // Connects straight to the login server with an unknown token; the result reads as failed,
        // session rejected, and an empty start level.
        await peer.Net.ConnectAsync("127.0.0.1", servers.Login.Port, "w_nobody", "no-such-token");
        Assert.Equal("login False True ", peer.Next("login"));
    }

    [Fact]
    public async Task MissingAssetsAreNotFoundAndCachedAssetsAreUpToDate()
    {
        using var peer = await JoinGameAsync("w_assets");
        string first = peer.Asset("tiles.png")!;
        var stamp = File.GetLastWriteTimeUtc(first);
        // A second request returns the same cached path without rewriting the file, and a missing
        // asset completes with null.
        Assert.Equal(first, peer.Asset("tiles.png"));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(first));   // up to date: not written again
        Assert.Null(peer.Asset("missing.png"));
    }
}
