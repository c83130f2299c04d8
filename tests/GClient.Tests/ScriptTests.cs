using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using GClient.Audio;
using GClient.Input;
using GClient.Networking;
using GClient.Particles;
using GClient.Rendering;
using GClient.Scenes;
using GClient.Scripting;
using GClient.Session;
using GClient.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Xunit;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace GClient.Tests;

/// <summary>
/// The client signed in through its own ClientSession and switched to the game server stand-in,
/// where the real GameScene runs the weapons the server pushes; pumped frame by frame on the test
/// thread the way Game1.Update does.
/// </summary>
public sealed class GameClient : IDisposable
{
    /// <summary>
    /// Work that the session, the social client and the scene context post for the main thread
    /// waits here, and it only runs when Until drains the queue on the test thread.
    /// </summary>
    private readonly ConcurrentQueue<Action> _main = new();
    public readonly NetworkClient Net;
    public readonly ClientSession Session;
    public readonly SceneManager Scenes = new();
    public readonly GuiManager Gui = new();

    /// <summary>
    /// libc setenv writes the native process environment that native libraries such as OpenAL read.
    /// Because overwrite is 0, a driver choice that is already set is kept.
    /// </summary>
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    // Xvfb has no sound card: OpenAL's null output lets sounds load (and play into nothing).
    static GameClient() => setenv("ALSOFT_DRIVERS", "null", 0);

    public GameClient(WorldServers servers, AuthLoginResult login, string cache)
    {
        // Only the login port differs from the default settings.
        var settings = new ClientSettings { LoginServerPort = servers.Login.Port };
        Net = new NetworkClient(cache);
        var social = new SocialClient(WebStandIns.SocialUrl, _main.Enqueue);
        var lister = new ServerListService(WebStandIns.ListerUrl);
        // The session gets its own GuiManager for the system GUI, kept apart from the scene GUI in
        // Gui. Prop reads from one or the other.
        Session = new ClientSession(Net, settings, lister, social, new GuiManager(), _main.Enqueue);
        Session.Attach(new SceneContext
        {
            Game = HubGame.Game, Network = Net, Settings = settings, Auth = new AuthService(WebStandIns.AuthUrl),
            ServerList = lister, Social = social, Gui = Gui, Session = Session, Scenes = Scenes,
            Updates = new UpdateService(WebStandIns.UpdateUrl, false), RunOnMainThread = _main.Enqueue,
        });
        Session.Begin(login.AccountName + "@test.invalid", login.AccountName!, login.Token!, login.ExpiresAt, false);
        // On the Login Server once its system scripts run, as a player waits for the hub.
        Until(() => Session.SystemHasWeapon("hub") && Session.SystemHasWeapon("social"));
        // In the level once the server sends its NPCs, which it does on the client's entry.
        bool entered = false;
        // The handler is subscribed before the connect request so the NPC arrival on entry cannot
        // be missed.
        Net.NpcAdded += _ => entered = true;
        Session.RequestConnect("127.0.0.1", servers.Game.Port, "Stand-in World");
        // All three weapon windows must report a text before the client counts as ready.
        Until(() => entered && Prop("Demo_Window", "text") != null && Prop("Editor_Window", "text") != null && Prop("Effects_Window", "text") != null);
    }

    /// <summary>The cache folder of the game server.</summary>
    public string ServerCache => Net.ServerCacheRoot("127.0.0.1", Session.CurrentServer!.Port);

    /// <summary>A property of a control of the scene GUI (the weapons'), or of the system GUI.</summary>
    public string? Prop(string control, string prop, bool system = false) =>
        new GuiManager.GuiHostView(system ? Session.SystemGui : Gui).Get(control, prop)?.ToString();

    /// <summary>A private part of the running GameScene (its image manager, lighting, particles…).</summary>
    public T Part<T>(string field) => (T)typeof(GameScene).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Scenes.Current)!;

    /// <summary>The Gum control a script made, found by name under the UI root.</summary>
    public static Gum.Forms.Controls.FrameworkElement Control(string name)
    {
        // A depth-first walk with an explicit stack, starting from the Gum root.
        var stack = new Stack<Gum.Wireframe.GraphicalUiElement>([Gum.GumService.Default.Root]);
        while (stack.TryPop(out var e))
        {
            // A matching name alone is not enough. The element must also back a Forms
            // FrameworkElement, and the first such match is returned.
            if (e.Name == name && e.FormsControlAsObject is Gum.Forms.Controls.FrameworkElement f) return f;
            foreach (var child in e.Children) stack.Push(child);
        }
        throw new KeyNotFoundException(name);
    }

    /// <summary>Clicks a script's button as Gum does when the mouse is pressed and released on it.</summary>
    public static void Click(string name) =>
        typeof(Gum.Forms.Controls.FrameworkElement).GetMethod("HandleClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Control(name), null);

    /// <summary>Pumps the client, one frame at a time, until <paramref name="done"/> holds.</summary>
    public void Until(Func<bool> done)
    {
        // The deadline is 20 seconds of wall-clock time per call, not a count of frames.
        var end = DateTime.UtcNow.AddSeconds(20);
        // Every pumped frame reports 16 ms elapsed and a total of zero, whatever real time has
        // passed.
        var frame = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16));
        while (!done())
        {
            // The timeout message carries the session state and the current scene type, to show
            // where the client got stuck.
            if (DateTime.UtcNow > end) throw new TimeoutException($"{Session.State} in {Scenes.Current?.GetType().Name}");
            // Virtual key state is advanced first so the rest of the frame sees this frame's taps.
            VirtualKeys.BeginFrame();
            Gum.GumService.Default.Update(frame);
            while (_main.TryDequeue(out var action)) action();
            Net.Update();
            Scenes.Update(frame);
            Session.Update(frame);
            // The short sleep lets the server and network threads make progress between frames.
            Thread.Sleep(5);
        }
    }

    public void Dispose()
    {
        // Teardown runs from the scene outward: exit the game scene, shut down the session,
        // destroy the system GUI, stop the social client, and close the network last.
        if (Scenes.Current is GameScene scene) scene.Exit();
        Session.Shutdown();
        Session.SystemGui.DestroyAll();
        Session.Social.Stop();
        Net.CloseNow();
    }
}

/// <summary>The game scripts as the game server pushes them and the client runs them.</summary>
[Collection(StandInCollection.Name)]
public sealed class ScriptTests(WebStandIns web, WorldServers servers) : IClassFixture<WorldServers>, IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test, so each test gets its own
    /// temporary cache folder.
    /// </summary>
    private readonly string _cache = Directory.CreateTempSubdirectory("gclient-script-").FullName;

    public void Dispose()
    {
        // A folder still in use is left behind rather than failing the test.
        try { Directory.Delete(_cache, true); } catch (IOException) { }
    }

    private async Task<GameClient> JoinAsync(string name) => new(servers, await web.NewAccountAsync(name), _cache);

    /// <summary>
    /// CollectLights fills a list that the caller supplies. This wraps it so the result can be
    /// counted.
    /// </summary>
    private static List<LightingSystem.LightSource> Lights(ScriptImageManager images)
    {
        var lights = new List<LightingSystem.LightSource>();
        images.CollectLights(lights);
        return lights;
    }

    [Fact]
    public async Task WeaponsAreRequestedRunAndComeFromTheEncryptedCacheOnTheNextJoin()
    {
        var login = await web.NewAccountAsync("s_weapons");
        string file;
        DateTime written;
        // The first join downloads the weapons. The plain window name is absent from editor.gw on
        // disk, which shows the cached weapon file is not stored as readable text.
        using (var first = new GameClient(servers, login, _cache))
        {
            Assert.Equal("Demo", first.Prop("Demo_Window", "text"));
            file = Path.Join(first.ServerCache, "scripts", "weapons", "editor.gw");
            Assert.DoesNotContain("Editor_Window", File.ReadAllText(file));
            written = File.GetLastWriteTimeUtc(file);
        }
        using var second = new GameClient(servers, login, _cache);
        Assert.Equal("Script editor", second.Prop("Editor_Window", "text"));
        // An unchanged write time shows the second join used the cached file instead of writing it
        // again.
        Assert.Equal(written, File.GetLastWriteTimeUtc(file));
    }

    [Fact]
    public async Task TheDemoWeaponJoinsTheGreeterClassAndLeavesItWhenTheServerSaysSo()
    {
        using var c = await JoinAsync("s_class");
        // Joining puts the player in the greeter class. Each click on Demo_Class toggles
        // membership, and the server's answer updates the label.
        c.Until(() => c.Prop("Demo_Classes", "text") == "Classes: greeter - Greetings, s_class!");
        GameClient.Click("Demo_Class");
        c.Until(() => c.Prop("Demo_Classes", "text") == "Classes: none");
        GameClient.Click("Demo_Class");
        c.Until(() => c.Prop("Demo_Classes", "text") == "Classes: greeter - Greetings, s_class!");
    }

    [Fact]
    public async Task TheEditorWindowsControlsAndItsCodeEditorSendTheirEventsToTheScript()
    {
        using var c = await JoinAsync("s_editor");
        Assert.Equal(("js", "True"), (c.Prop("Editor_Code", "syntax"), c.Prop("Editor_Code", "linenumbers")));
        var code = (CodeTextBox)GameClient.Control("Editor_Code");
        // The box must have focus before a typed character counts as an edit that raises the
        // script's event.
        code.IsFocused = true;
        code.HandleCharEntered('x');
        // The expected text is built from the box's current length, so the check follows the typed
        // character.
        c.Until(() => c.Prop("Editor_Status", "text") == $"Edited: 5 lines, {code.Text!.Length} chars");

        ((Gum.Forms.Controls.CheckBox)GameClient.Control("Editor_Wrap")).IsChecked = true;
        // Ticking the checkbox reaches the script, which reports "Wrap on" and sets the code box's
        // wrap property.
        c.Until(() => c.Prop("Editor_Status", "text") == "Wrap on");
        Assert.Equal("True", c.Prop("Editor_Code", "wrap"));

        // With the file box focused, Enter is sent as an emulated key rather than a Gum call.
        GameClient.Control("Editor_File").IsFocused = true;
        VirtualKeys.Tap(Keys.Enter);
        c.Until(() => c.Prop("Editor_Status", "text") == "Submitted hello.js");
    }

    [Fact]
    public async Task AnActorSetWholeOnAnImageStartsFromTheDefaultsWhenAColourIsWrittenInTheSameTick()
    {
        using var c = await JoinAsync("s_actor");
        // Loads an inline bundle straight into the weapon runtime. It first sets five "1,2,3"
        // colours, then in a timeout replaces the whole actor and writes one colour in the same
        // tick.
        c.Part<WeaponRuntime>("_weapons").LoadWeapon("actor", """
            var __bundle = (() => {
                const e = {};
                Object.defineProperty(e, "__esModule", { value: true });
                e.onCreated = function () {
                    const pic = new GuiImageCtrl("Actor_Pic");
                    pic.actor = { colors: ["1,2,3", "1,2,3", "1,2,3", "1,2,3", "1,2,3"] };
                    setTimeout(() => { pic.actor = { ani: "walk" }; pic.actor.colors[1] = "255,0,0"; }, 0);
                };
                return e;
            })();
            """);
        // The expected colours are the player defaults with only index 1 changed, so none of the
        // earlier "1,2,3" values may survive the whole-actor assignment.
        var colors = RalmeRen.Players.PlayerColors.Default.ToStrings();
        colors[1] = "255,0,0";
        // The colours property reads as a single string joined with ';'.
        c.Until(() => c.Prop("Actor_Pic", "actor.colors") == string.Join(";", colors));
    }

    [Fact]
    public async Task EffectsDrawImagesSparksAndLightsMoveTheCameraAndWalkByEmulatedKeys()
    {
        using var c = await JoinAsync("s_effects");
        var images = c.Part<ScriptImageManager>("_images");
        var particles = c.Part<ParticleEmitterManager>("_particles");
        // Ready once the effects weapon's emitter reports live particles and sign.png has loaded
        // with a real size.
        c.Until(() => particles.Read("effects", 3, "", "currentparticlecount") > 0 && images.GetImageSize("sign.png").X > 0);

        // N makes the weapon switch ambient lighting on and add exactly one light.
        VirtualKeys.Tap(Keys.N);
        c.Until(() => c.Part<LightingSystem>("_lighting").AmbientActive && Lights(images).Count == 1);

        // F makes the weapon move the camera, which shows up as a new world transform.
        var transform = c.Scenes.Current!.WorldTransform;
        VirtualKeys.Tap(Keys.F);
        c.Until(() => c.Scenes.Current!.WorldTransform != transform);
        GameClient.Click("Effects_Zoom");
        c.Until(() => c.Session.GamePlayer!.ZoomFactor == 2);

        // Effects_Right walks by holding emulated keys. Success is moving more than 1 px after all
        // emulated keys are released again.
        float x = c.Session.GamePlayer!.X;
        GameClient.Click("Effects_Right");
        c.Until(() => c.Session.GamePlayer!.X > x + 1 && !VirtualKeys.Any);
    }

    [Fact]
    public async Task ARevokedWeaponTakesItsWindowImagesSparksAndHeldKeysAlongAndResetsAmbientAndCamera()
    {
        using var c = await JoinAsync("s_revoke");
        var particles = c.Part<ParticleEmitterManager>("_particles");
        c.Until(() => particles.Read("effects", 3, "", "currentparticlecount") > 0);
        VirtualKeys.Tap(Keys.N);
        VirtualKeys.Tap(Keys.F);
        var lighting = c.Part<LightingSystem>("_lighting");
        c.Until(() => lighting.AmbientActive);
        var camera = c.Part<Camera>("_camera");
        // The camera offset is taken while F keeps it moved away from the player.
        float focusedY = camera.OffsetPx.Y;
        GameClient.Click("Effects_Right");
        // The walk button is clicked, and the test waits until the emulated key is actually held
        // before the revoke.
        c.Until(() => VirtualKeys.Any);

        // Revoking the weapon must undo everything it set up. The assertions that follow check
        // each part in turn, while the demo weapon stays untouched.
        servers.Game.Revoke("s_revoke", "effects");
        c.Until(() => c.Prop("Effects_Window", "text") == null);
        Assert.False(lighting.AmbientActive);
        Assert.True(camera.OffsetPx.Y > focusedY + 100);   // back on the player, south of the house
        Assert.False(VirtualKeys.Any);
        Assert.Empty(Lights(c.Part<ScriptImageManager>("_images")));
        Assert.Equal(0, particles.Read("effects", 3, "", "currentparticlecount"));
        Assert.Equal("Demo", c.Prop("Demo_Window", "text"));
    }

    [Fact]
    public async Task ClientFlagsCountTheVisitsClientrNamesThePlayerAndServerrFlagsArePushed()
    {
        var login = await web.NewAccountAsync("s_flags");
        using (var first = new GameClient(servers, login, _cache))
        {
            // The first visit counts 1, and the line also names the player's id as the network
            // reports it.
            first.Until(() => first.Prop("Demo_Info", "text")?.StartsWith($"Visits: 1   Players online: 1   You: s_flags #{first.Net.PlayerId}") == true);
            // The flag value is passed with quotes so the script shows the plain text.
            servers.Game.SetServerFlag("motd", "\"Flags are live\"");
            first.Until(() => first.Prop("Demo_Info", "text")!.EndsWith("\nFlags are live"));
        }
        using var second = new GameClient(servers, login, _cache);
        // A second join with the same account sees the visit count kept at 2.
        second.Until(() => second.Prop("Demo_Info", "text")?.StartsWith("Visits: 2") == true);
    }

    [Fact]
    public async Task NewsIsMirroredPostedAndQueriedAndFetchedTipsStayCachedForTheNextRun()
    {
        var login = await web.NewAccountAsync("s_news");
        using (var first = new GameClient(servers, login, _cache))
        {
            first.Until(() => first.Prop("Demo_News", "text")?.StartsWith("1. The stand-in world is open") == true);
            GameClient.Click("Demo_Post");
            first.Until(() => first.Prop("Demo_News", "text")!.Contains(". Hello from s_news (s_news)"));
            GameClient.Click("Demo_Query");
            first.Until(() => first.Prop("Demo_Reply", "text")!.StartsWith("Query: [{"));
            GameClient.Click("Demo_Fetch");
            first.Until(() => first.Prop("Demo_Reply", "text") == "Tips: Arrow keys walk / Tab opens the chat / none");
        }
        // Announced from the disk cache before the login, the tips are up to date without a fetch.
        using var second = new GameClient(servers, login, _cache);
        // The second run announces the tips collection from its disk cache, and the records it
        // already holds still contain the fetched tip.
        second.Until(() => second.Net.Collections.ActiveMirrors.Contains(("tips", "")));
        Assert.Contains("Tab opens the chat", second.Net.Collections.RecordsJsonFor("tips", ""));
    }

    [Fact]
    public async Task SavedCodeReachesTheServerWhoseEchoRunsOnActionClientSideAndUpdateLevelReloadsTheLevel()
    {
        using var c = await JoinAsync("s_trigger");
        GameClient.Click("Editor_Save");
        // Saving echoes back with the current length of the code box's text.
        c.Until(() => c.Prop("Editor_Status", "text") == $"Saved hello.js on the server ({((CodeTextBox)GameClient.Control("Editor_Code")).Text!.Length} chars)");
        string? reloaded = null;
        // Subscribed before the click so the reload of start.glvl is caught.
        c.Net.LevelReloaded += name => reloaded = name;
        GameClient.Click("Demo_Update");
        c.Until(() => reloaded != null);
        Assert.Equal("start.glvl", reloaded);
    }

    [Fact]
    public async Task TheGuardsWalkAnimationAsksForItsStepSoundWhichIsFetchedAndLoaded()
    {
        using var c = await JoinAsync("s_sound");
        // The private sound table is read by reflection.
        var loaded = (Dictionary<string, SoundEffect?>)typeof(SoundManager)
            .GetField("_sounds", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(c.Part<SoundManager>("_sounds"))!;
        c.Until(() => loaded.ContainsKey("step.wav"));
        // A null entry would mean the load failed, so the check is for a real SoundEffect.
        Assert.NotNull(loaded["step.wav"]);
        // The cached file begins with the RIFF header of a WAV file.
        Assert.Equal("RIFF", File.ReadAllText(Path.Join(c.ServerCache, "sounds", "step.wav"))[..4]);
    }

    [Fact]
    public async Task PingsAreAnsweredAndAKickSendsThePlayerBackToTheLoginServerWithTheReason()
    {
        using var c = await JoinAsync("s_kick");
        // Blocks on the server's async count inside the predicate, polled once per frame.
        c.Until(() => servers.Game.PongsFromAsync("s_kick").Result > 0);
        servers.Game.Kick("s_kick", "Kicked by a script test.");
        // After the kick, the client is back in the Login Server scene with the reason shown in
        // the system GUI notice.
        c.Until(() => c.Scenes.Current is LoginServerScene
            && c.Prop("Social_Notice", "text", system: true) == "Disconnected: Kicked by a script test.");
    }

    [Fact]
    public async Task TouchModeAndMemoryStatsAreSwitchedOnByTheEnvironment()
    {
        var login = await web.NewAccountAsync("s_switches");
        // The server list names this class's game server; the client process inherits the switches.
        string list = Path.Join(web.Root, "data", "servers.json");
        File.WriteAllText(list, $$"""[{"name":"Script World","ip":"127.0.0.1","port":{{servers.Game.Port}}}]""");
        // Both switches are set before the client process starts so it inherits them. They are
        // cleared right after start, and again in finally if something throws.
        Environment.SetEnvironmentVariable("GCLIENT_TOUCH", "1");
        Environment.SetEnvironmentVariable("GCLIENT_MEMSTATS", "1");
        ClientProcess? client = null;
        try
        {
            client = new ClientProcess(System.Text.Json.JsonSerializer.Serialize(new
            {
                RememberMe = true, Email = "s_switches@test.invalid", login.AccountName, login.Token,
                TokenExpiresAt = login.ExpiresAt, LoginServerPort = servers.Login.Port,
            }));
            Environment.SetEnvironmentVariable("GCLIENT_TOUCH", null);
            Environment.SetEnvironmentVariable("GCLIENT_MEMSTATS", null);
            client.WaitLine(@"\[system\] 'hub' running");
            // The hub's first server button (hub.js: window at 40,40, button at 20,110, 380×34).
            for (var end = DateTime.UtcNow.AddSeconds(20); !client.Output.Contains("[session] Switching"); Thread.Sleep(500))
            {
                // The client output is the failure message if the switch never happens.
                Assert.True(DateTime.UtcNow < end, client.Output);
                // The window at (40,40) plus the button offset (20,110) puts the button at
                // (60,150). Its centre is 60+380/2=250 across and 150+34/2=167 down. The click
                // repeats every 500 ms until the session switches.
                client.Click(250, 167);
            }
            client.WaitLine(@"\[effects\] Touch mode: hold an arrow to walk");
            client.WaitLine(@"\[mem\] v8Total=[\d.]+ v8Used=[\d.]+ scripts=\d+ gcHeap=");
        }
        finally
        {
            Environment.SetEnvironmentVariable("GCLIENT_TOUCH", null);
            Environment.SetEnvironmentVariable("GCLIENT_MEMSTATS", null);
            client?.Dispose();
            // The list file is removed so other tests' hubs do not see this server.
            File.Delete(list);
        }
    }
}
