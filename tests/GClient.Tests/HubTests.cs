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
/// The client's game object and the UI service it initializes, on a private Xvfb display; never run,
/// only asked for its window, graphics device and focus. One per test process.
/// </summary>
public static class HubGame
{
    private static readonly Lazy<Game1> Instance = new(Create);
    public static Game1 Game => Instance.Value;

    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    private static Game1 Create()
    {
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x720x24 -nolisten tcp")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        xvfb.ErrorDataReceived += (_, _) => { };
        xvfb.BeginErrorReadLine();
        setenv("DISPLAY", ":" + xvfb.StandardOutput.ReadLine()!.Trim(), 1);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { xvfb.Kill(); } catch (InvalidOperationException) { } };
        T("xvfb");
        var game = new Game1();
        T("game");
        ((IGraphicsDeviceManager)game.Services.GetService(typeof(IGraphicsDeviceManager))!).CreateDevice();
        Gum.GumService.Default.Initialize(game, Gum.Forms.DefaultVisualsVersion.V3);
        T("gum");
        return game;
    }
    public static void T(string m) => File.AppendAllText("/tmp/hub/trace.log", DateTime.Now.ToString("HH:mm:ss.fff ") + m + "\n");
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
        HubGame.T("begin");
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
            HubGame.T("frame " + Session.State);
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
    private async Task<HubClient> SignInAsync(string name) => new(servers.Login.Port, await web.NewAccountAsync(name));

    [Fact]
    public async Task TheHubScriptDrawsTheServerList()
    {
        using var c = await SignInAsync("h_list");
        c.Until(() => c.Prop("Hub_Server0", "text") != null);
        Assert.StartsWith("Stand-in World", c.Prop("Hub_Server0", "text"));
    }
}
