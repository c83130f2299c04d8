using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using GClient.Networking;
using GClient.Scenes;
using GClient.Session;
using GClient.UI;
using Microsoft.Xna.Framework;
using Xunit;

namespace GClient.Tests;

/// <summary>
/// The client's game object and the UI service it initializes, on a private Xvfb display, owned by one
/// thread: graphics objects may only be made there. The game never runs; the session only asks it for
/// its window, graphics device and focus. One per test process.
/// </summary>
public static class HubGame
{
    private static readonly BlockingCollection<Action> Work = new();
    public static Game1 Game { get; private set; } = null!;

    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    static HubGame()
    {
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x720x24 -nolisten tcp")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        xvfb.ErrorDataReceived += (_, _) => { };
        xvfb.BeginErrorReadLine();
        setenv("DISPLAY", ":" + xvfb.StandardOutput.ReadLine()!.Trim(), 1);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { xvfb.Kill(); } catch (InvalidOperationException) { } };
        new Thread(() =>
        {
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true, Name = "game" }.Start();
        Run(() =>
        {
            Game = new Game1();
            ((IGraphicsDeviceManager)Game.Services.GetService(typeof(IGraphicsDeviceManager))!).CreateDevice();
            Gum.GumService.Default.Initialize(Game, Gum.Forms.DefaultVisualsVersion.V3);
        });
    }

    /// <summary>Runs <paramref name="body"/> on the game's thread and waits for it.</summary>
    public static void Run(Action body)
    {
        var done = new TaskCompletionSource();
        Work.Add(() => { try { body(); done.SetResult(); } catch (Exception e) { done.SetException(e); } });
        done.Task.GetAwaiter().GetResult();
    }
}

/// <summary>
/// The client's own ClientSession, NetworkClient, SocialClient and system GUI, pumped on the test thread
/// the way Game1.Update does, signed in to the Login Server stand-in.
/// </summary>
public sealed class HubClient : IDisposable
{
    private readonly ConcurrentQueue<Action> _main = new();
    private readonly string _cache = Directory.CreateTempSubdirectory("gclient-hub-").FullName;
    public readonly NetworkClient Net;
    public readonly ClientSession Session;
    public readonly SceneManager Scenes = new();
    private readonly GuiManager.GuiHostView _view;

    public HubClient(int loginPort, AuthLoginResult login)
    {
        var settings = new ClientSettings { LoginServerPort = loginPort };
        Net = new NetworkClient(_cache);
        var social = new SocialClient(WebStandIns.SocialUrl, _main.Enqueue);
        var lister = new ServerListService(WebStandIns.ListerUrl);
        var systemGui = new GuiManager();
        _view = new GuiManager.GuiHostView(systemGui);
        Session = new ClientSession(Net, settings, lister, social, systemGui, _main.Enqueue);
        Session.Attach(new SceneContext
        {
            Game = HubGame.Game,
            Network = Net, Settings = settings, Auth = new AuthService(WebStandIns.AuthUrl), ServerList = lister,
            Social = social, Gui = new GuiManager(), Session = Session, Scenes = Scenes,
            Updates = new UpdateService(WebStandIns.UpdateUrl, false), RunOnMainThread = _main.Enqueue,
        });
        Session.Begin(login.AccountName + "@test.invalid", login.AccountName!, login.Token!, login.ExpiresAt, false);
    }

    /// <summary>A property of a control the system scripts made.</summary>
    public string? Prop(string control, string prop) => _view.Get(control, prop)?.ToString();

    /// <summary>Pumps the client, one frame at a time, until <paramref name="done"/> holds.</summary>
    public void Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(15);
        var frame = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16));
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            while (_main.TryDequeue(out var action)) action();
            Net.Update();
            Scenes.Update(frame);
            Session.Update(frame);
            Thread.Sleep(5);
        }
    }

    public void Dispose()
    {
        Session.Shutdown();
        Session.Social.Stop();
        Net.CloseNow();
        try { Directory.Delete(_cache, true); } catch (IOException) { }
    }
}

[Collection(StandInCollection.Name)]
public sealed class HubTests(WebStandIns web, WorldServers servers) : IClassFixture<WorldServers>
{
    [Fact]
    public async Task TheHubScriptDrawsTheServerList()
    {
        var login = await web.NewAccountAsync("h_list");
        HubGame.Run(() =>
        {
            using var c = new HubClient(servers.Login.Port, login);
            c.Until(() => c.Prop("Hub_Server0", "text") != null);
            Assert.StartsWith("Stand-in World", c.Prop("Hub_Server0", "text"));
        });
    }
}
