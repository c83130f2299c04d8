using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using GClient.Diagnostics;
using GClient.Networking;
using GClient.Scenes;
using GClient.Session;
using GClient.StandIns;
using GClient.UI;
using Microsoft.Xna.Framework;
using RalmeRen.Networking.Packets;
using Xunit;

namespace GClient.Tests;

/// <summary>
/// The client's game object and the UI service it initializes, on a private Xvfb display, owned by one
/// thread that also runs the graphics work other threads queue for it. The game loop never runs; the
/// session only asks the game for its window, graphics device and focus (it has it). One per test process.
/// </summary>
public static class HubGame
{
    private static readonly BlockingCollection<Action> Work = new();
    private static readonly Lazy<Game1> Instance = new(Create);
    public static Game1 Game => Instance.Value;

    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    private static Game1 Create()
    {
        // -displayfd 1 makes Xvfb pick a free display number and print it on stdout, which is read
        // below.
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x720x24 -nolisten tcp")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // stderr is drained so a full pipe cannot stall Xvfb.
        xvfb.ErrorDataReceived += (_, _) => { };
        xvfb.BeginErrorReadLine();
        // setenv changes the native environment that MonoGame's native window code reads; on Unix,
        // Environment.SetEnvironmentVariable changes only the .NET copy.
        setenv("DISPLAY", ":" + xvfb.StandardOutput.ReadLine()!.Trim(), 1);
        // Kill throws InvalidOperationException when Xvfb has already exited.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { xvfb.Kill(); } catch (InvalidOperationException) { } };
        // MonoGame runs graphics calls made off its UI thread when that thread calls Threading.Run.
        var threading = typeof(Microsoft.Xna.Framework.Game).Assembly.GetType("Microsoft.Xna.Framework.Threading")!;
        var runQueued = threading.GetMethod("Run", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!;
        new Thread(() =>
        {
            // Marks this thread as MonoGame's main thread, so graphics calls queued from other
            // threads run here through runQueued.
            threading.GetField("_mainThreadId", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, Environment.CurrentManagedThreadId);
            while (true)
            {
                // Waits at most 1 ms for work, so queued graphics calls keep running between
                // items.
                if (Work.TryTake(out var work, 1)) work();
                runQueued.Invoke(null, null);
            }
        }) { IsBackground = true, Name = "game" }.Start();
        Game1 game = null!;
        // Created on the game thread, so the device belongs to the thread marked as main.
        Post(() =>
        {
            game = new Game1();
            ((IGraphicsDeviceManager)game.Services.GetService(typeof(IGraphicsDeviceManager))!).CreateDevice();
            Gum.GumService.Default.Initialize(game, Gum.Forms.DefaultVisualsVersion.V3);
            // As a focused window: the client then reads the (idle) keyboard and mouse of the display.
            var platform = typeof(Microsoft.Xna.Framework.Game).GetField("Platform", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(game)!;
            platform.GetType().GetProperty("IsActive")!.SetValue(platform, true);
        });
        return game;
    }

    /// <summary>Runs <paramref name="body"/> on the game's thread, as the client runs everything, and waits for it.</summary>
    public static void Run(Action body)
    {
        // The first call starts Xvfb, the game thread and the game.
        _ = Instance.Value;
        Post(body);
    }

    private static void Post(Action body)
    {
        var done = new TaskCompletionSource();
        // SetException carries assertion failures from the game thread back to the waiting test
        // thread.
        Work.Add(() => { try { body(); done.SetResult(); } catch (Exception e) { done.SetException(e); } });
        done.Task.GetAwaiter().GetResult();
    }
}

/// <summary>
/// The client's own ClientSession, NetworkClient, SocialClient and system GUI, signed in to the Login
/// Server stand-in and pumped frame by frame the way Game1.Update does.
/// </summary>
public sealed class HubClient : IDisposable
{
    /// <summary>
    /// Callbacks that the client's services queue for the main thread; Frame runs them.
    /// </summary>
    private readonly ConcurrentQueue<Action> _main = new();
    private readonly string _cache = Directory.CreateTempSubdirectory("gclient-hub-").FullName;
    public readonly NetworkClient Net;
    public readonly ClientSession Session;
    public readonly SceneManager Scenes = new();

    public HubClient(int loginPort, AuthLoginResult login)
    {
        var settings = new ClientSettings { LoginServerPort = loginPort };
        Net = new NetworkClient(_cache);
        var social = new SocialClient(WebStandIns.SocialUrl, _main.Enqueue);
        var lister = new ServerListService(WebStandIns.ListerUrl);
        Session = new ClientSession(Net, settings, lister, social, new GuiManager(), _main.Enqueue);
        Session.Attach(new SceneContext
        {
            Game = HubGame.Game, Network = Net, Settings = settings, Auth = new AuthService(WebStandIns.AuthUrl),
            ServerList = lister, Social = social, Gui = new GuiManager(), Session = Session, Scenes = Scenes,
            Updates = new UpdateService(WebStandIns.UpdateUrl, false), RunOnMainThread = _main.Enqueue,
        });
        Session.Begin(login.AccountName + "@test.invalid", login.AccountName!, login.Token!, login.ExpiresAt, false);
        // Landed once the friends service has sent the list and the social script has drawn it.
        Until(() => Prop("Social_Notice", "text") is { } notice && !notice.Contains("not connected"));
    }

    /// <summary>A property of a control the system scripts made (null when there is no such control).</summary>
    public string? Prop(string control, string prop) => new GuiManager.GuiHostView(Session.SystemGui).Get(control, prop)?.ToString();

    /// <summary>Text typed into a text box.</summary>
    public void Type(string control, string text) =>
        Session.SystemGui.Set(control, JsonSerializer.SerializeToElement(new { text }));

    /// <summary>A click on a button: the event its Gum button queues for the scripts.</summary>
    public void Click(string control) =>
        ((List<GuiManager.GuiEvent>)typeof(GuiManager).GetField("_pendingEvents", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(Session.SystemGui)!).Add(new GuiManager.GuiEvent(control, "onAction", null!));

    /// <summary>Pumps this client and <paramref name="others"/>, a frame at a time, until <paramref name="done"/> holds.</summary>
    public void Until(Func<bool> done, params HubClient[] others)
    {
        // 20 s per wait. The timeout message gives the session state and the social notice, to
        // show where it stuck.
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException($"state {Session.State}, notice '{Prop("Social_Notice", "text")}'");
            Frame();
            // The other clients are pumped too: a client handles its messages only in its own
            // Frame, and the awaited state can depend on what another client sends.
            foreach (var other in others) other.Frame();
            Thread.Sleep(5);
        }
    }

    private void Frame()
    {
        // Zero total time and a 16 ms step, about one frame at 60 Hz.
        var frame = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16));
        while (_main.TryDequeue(out var action)) action();
        Net.Update();
        Scenes.Update(frame);
        Session.Update(frame);
    }

    public void Dispose()
    {
        Scenes.Current?.Exit();
        Session.Shutdown();
        Session.SystemGui.DestroyAll();
        Session.Social.Stop();
        Net.CloseNow();
        // A file still held open in the cache leaves the folder behind instead of failing the
        // test.
        try { Directory.Delete(_cache, true); } catch (IOException) { }
    }
}

/// <summary>The Login Server hub as its system scripts make it.</summary>
[Collection(StandInCollection.Name)]
public sealed class HubTests(WebStandIns web, WorldServers servers) : IClassFixture<WorldServers>
{
    private async Task<AuthLoginResult[]> AccountsAsync(params string[] names) =>
        await Task.WhenAll(names.Select(web.NewAccountAsync));

    [Fact]
    public async Task TheHubListsTheServersAndShowsTheLoginServersAnswerToItsTrigger()
    {
        var logins = await AccountsAsync("h_hub");
        HubGame.Run(() =>
        {
            using var c = new HubClient(servers.Login.Port, logins[0]);
            // The Motd greets the account by name; waiting for Hub_Server0 too makes sure the list
            // is drawn.
            c.Until(() => c.Prop("Hub_Motd", "text") == "Welcome to the Login Server, h_hub!" && c.Prop("Hub_Server0", "text") != null);
            Assert.Equal("Login Server", c.Prop("Hub_Window", "text"));
            // "0 online" because the test account is on the Login Server, not on the world.
            Assert.Equal("Stand-in World  (0 online)", c.Prop("Hub_Server0", "text"));
            Assert.Equal("Pick a server:", c.Prop("Hub_Status", "text"));
        });
    }

    [Fact]
    public async Task TheHubShowsTheClientLogAndGetsItReplayedWhenLoadedAgain()
    {
        var logins = await AccountsAsync("h_log");
        HubGame.Run(() =>
        {
            using var c = new HubClient(servers.Login.Port, logins[0]);
            ClientLog.WriteScript("h_log was here");
            c.Until(() => c.Prop("Hub_Log", "text")!.Contains("[script] h_log was here"));

            // Removing the hub weapon removes its controls, so Hub_Log is gone. Loading the hub
            // again replays the earlier log lines into it.
            c.Session.System!.OnWeaponRemoved("hub");
            Assert.Null(c.Prop("Hub_Log", "text"));
            c.Session.System.OnWeaponReady("hub", new Content(servers.Data).Script("system", "hub"), WeaponFlags.System);
            Assert.Contains("[script] h_log was here", c.Prop("Hub_Log", "text"));
        });
    }

    [Fact]
    public async Task AServerButtonJoinsTheGameServerTheBackButtonReturnsAndAFailedJoinIsReported()
    {
        var logins = await AccountsAsync("h_join");
        // Binds port 0 for a free port, then stops, so nothing listens there and joining Closed
        // World fails.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        string list = Path.Join(web.Root, "data", "servers.json");
        File.WriteAllText(list, JsonSerializer.Serialize(new[]
        {
            new { name = "Stand-in World", ip = "127.0.0.1", port = servers.Game.Port },
            new { name = "Closed World", ip = "127.0.0.1", port = closedPort },
        }));
        try
        {
            HubGame.Run(() =>
            {
                using var c = new HubClient(servers.Login.Port, logins[0]);
                c.Until(() => c.Prop("Hub_Server1", "text") != null);
                c.Click("Hub_Server1");
                c.Until(() => c.Prop("Social_Notice", "text")!.StartsWith("Could not join Closed World: ") && c.Prop("Hub_Server1", "text") != null);
                Assert.True(c.Session.IsOnLoginServer);

                c.Click("Hub_Server0");
                c.Until(() => c.Scenes.Current is GameScene);
                Assert.Equal(("Stand-in World", servers.Game.Port), (c.Session.CurrentServer!.Name, c.Session.CurrentServer.Port));
                Assert.Null(c.Prop("Hub_Window", "text"));   // the hub is not persistent, the friends window is
                Assert.Equal("True", c.Prop("Social_Back", "visible"));
                // Once on a game server, sending to the Login Server is refused.
                Assert.False(c.Session.TrySendToLoginServer(new TriggerServerPacket { ScriptType = "weapon", Name = "hub", ParamsJson = "[]" }));

                c.Click("Social_Back");
                c.Until(() => c.Scenes.Current is LoginServerScene && c.Prop("Hub_Server0", "text") != null);
                Assert.Equal("False", c.Prop("Social_Back", "visible"));
            });
        }
        finally { File.Delete(list); }
    }

    [Fact]
    public async Task AFriendIsAddedShownWhereHeIsAndRemovedAndAnUnknownOneIsRefused()
    {
        var logins = await AccountsAsync("h_fann", "h_fbob");
        HubGame.Run(() =>
        {
            using var ann = new HubClient(servers.Login.Port, logins[0]);
            using (var bob = new HubClient(servers.Login.Port, logins[1]))
            {
                // Typed in capitals: the friend is stored under the account's own spelling, which
                // the list below shows.
                ann.Type("Social_FriendName", "H_FBOB");
                ann.Click("Social_FriendAdd");
                ann.Until(() => ann.Prop("Social_Friend0", "text") == "h_fbob - on Login Server", bob);
                // A successful add clears the name box.
                Assert.Equal("", ann.Prop("Social_FriendName", "text"));
            }
            // Disposing bob disconnects him, so ann's entry turns to offline.
            ann.Until(() => ann.Prop("Social_Friend0", "text") == "h_fbob - offline");

            ann.Click("Social_FriendRemove0");
            ann.Until(() => ann.Prop("Social_Notice", "text") == "h_fbob was removed.");
            Assert.Null(ann.Prop("Social_Friend0", "text"));

            ann.Type("Social_FriendName", "h_nobody");
            ann.Click("Social_FriendAdd");
            // The notice shows the social service's error code as it is.
            ann.Until(() => ann.Prop("Social_Notice", "text") == "Friend h_nobody: not_found");
        });
    }

    [Fact]
    public async Task APmTypedInOneClientIsReadInTheOtherAndOneToAnUnknownAccountFails()
    {
        var logins = await AccountsAsync("h_pann", "h_pbob");
        HubGame.Run(() =>
        {
            using var ann = new HubClient(servers.Login.Port, logins[0]);
            using var bob = new HubClient(servers.Login.Port, logins[1]);
            ann.Type("Social_PmTo", "h_pbob");
            ann.Type("Social_PmText", "hello bob");
            ann.Click("Social_PmSend");
            // ann must be pumped too, or the send queued by her click never goes out.
            bob.Until(() => bob.Prop("Social_PmLog", "text") == "h_pann: hello bob", ann);
            Assert.Equal("to h_pbob: hello bob", ann.Prop("Social_PmLog", "text"));
            Assert.Equal("", ann.Prop("Social_PmText", "text"));

            ann.Type("Social_PmTo", "h_ghost");
            ann.Type("Social_PmText", "anyone?");
            ann.Click("Social_PmSend");
            // The failure is appended to ann's PM log, so only its end is checked.
            ann.Until(() => ann.Prop("Social_PmLog", "text")!.EndsWith("(not delivered to h_ghost: unknown_account)"), bob);
        });
    }

    [Fact]
    public async Task PmsThatArriveWhileNoScriptReadsThemWaitUntilTheSocialScriptOpensThem()
    {
        var logins = await AccountsAsync("h_wann", "h_wbob");
        HubGame.Run(() =>
        {
            using var ann = new HubClient(servers.Login.Port, logins[0]);
            using var bob = new HubClient(servers.Login.Port, logins[1]);
            // With the social script unloaded, no script reads PMs, so they wait in the inbox.
            ann.Session.System!.OnWeaponRemoved("social");
            bob.Type("Social_PmTo", "h_wann");
            bob.Type("Social_PmText", "are you there?");
            bob.Click("Social_PmSend");
            ann.Until(() => ann.Session.Inbox.PendingJson() != "[]", bob);

            ann.Session.System.OnWeaponReady("social", new Content(servers.Data).Script("persistent", "social"), WeaponFlags.Persistent);
            // Loading the social script again hands it the waiting PM and empties the inbox.
            Assert.Equal("h_wbob: are you there?", ann.Prop("Social_PmLog", "text"));
            Assert.Equal("[]", ann.Session.Inbox.PendingJson());
        });
    }
}
