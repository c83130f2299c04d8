using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenderingLibrary;
using RenderingLibrary.Graphics;
using RenderingLibrary.Graphics.Fonts;
using Gum;
using Gum.Forms;
using GClient.Diagnostics;
using GClient.Input;
using GClient.Networking;
using GClient.Rendering;
using GClient.Scenes;
using GClient.Session;
using GClient.UI;
using KernSmith;
using KernSmith.Gum;
using RalmeRen.Networking;
using Gum.Wireframe;

namespace GClient;

public class Game1 : Game
{
    /// <summary>
    /// Callbacks from background threads (social client, session) are queued here. Update drains
    /// the queue on the game thread.
    /// </summary>
    private readonly ConcurrentQueue<Action> _mainThreadActions = new();

    /// The login-server connection's message pump.
    public NetworkClient? Network { get; private set; }

    /// The running game.
    public static Game1 Instance { get; private set; } = null!;

    GraphicsDeviceManager _graphics;
    SpriteBatch _spriteBatch;
    GuiManager _gui = null!;
    ClientSettings _settings = null!;

    // Set while OnClientSizeChanged applies the new size, so the resize it causes is ignored.
    bool _applyingResize;
    AuthService _auth = null!;
    ServerListService _serverList = null!;
    UpdateService _updates = null!;
    SocialClient _social = null!;
    SceneManager _scenes = null!;
    ClientSession _session = null!;

    public Game1()
    {
        _graphics = new GraphicsDeviceManager(this);
        // Draw switches render targets every frame. Preserving contents keeps the back buffer from
        // being discarded when it is switched back.
        _graphics.PreparingDeviceSettings += (_, e) => e.GraphicsDeviceInformation.PresentationParameters.RenderTargetUsage = RenderTargetUsage.PreserveContents;
        _graphics.PreferredBackBufferWidth = 1280;
        _graphics.PreferredBackBufferHeight = 720;
        Window.Title = "Lanlabex";
        Window.AllowUserResizing = true;
        Window.ClientSizeChanged += OnClientSizeChanged;
        Content.RootDirectory = "Content";
        IsMouseVisible = true;
        Instance = this;
    }

    // A user drag (corner or maximize) changes the client size under us without
    // touching the back buffer, so stretch mode would scale the old frame. Re-apply
    // the preferred size whenever the window changes on its own.
    void OnClientSizeChanged(object? sender, EventArgs e)
    {
        // ApplyChanges can raise ClientSizeChanged again, and this flag stops that re-entry.
        if (_applyingResize) return;
        var bounds = Window.ClientBounds;
        // A minimized window reports a zero size. Skipping it avoids requesting an empty back
        // buffer.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        _applyingResize = true;
        _graphics.PreferredBackBufferWidth = bounds.Width;
        _graphics.PreferredBackBufferHeight = bounds.Height;
        _graphics.ApplyChanges();
        _applyingResize = false;
    }

    protected override void Initialize()
    {
        // Initialize the Gum service
        GumService.Default.Initialize(this, DefaultVisualsVersion.V3);
        GuiTheme.Install(GraphicsDevice);
        GumService.Default.EnableExpandToWindow();

        // The layer is created after Gum is initialized. Draw renders it on its own, between the
        // Gum pass and the scene's screen pass.
        ChatBubble.WorldOverlayLayer = GumService.Default.SystemManagers.Renderer.AddLayer();

        // Register fonts into Gum's in-memory font map before any content loads:
        // OpenSans Regular/Bold/Italic/BoldItalic from Content/Fonts/, then Arial.
        CustomSetPropertyOnRenderable.InMemoryFontCreator = new KernSmithFontCreator(GraphicsDevice);
        foreach (var (style, suffix) in GumFontStyles)
        {
            try { KernSmithFontCreator.RegisterFont("opensans", $"Content/Fonts/OpenSans{suffix}.ttf", style); }
            catch (Exception ex) { Console.WriteLine($"[content] font 'OpenSans{suffix}.ttf' failed to register: {ex.Message}"); }
        }
        RegisterArial();
        GumFontFixes.Install();
        // This wraps whichever SetPropertyOnRenderable hook is installed at this point, so it must
        // come after Gum's initialization.
        CodeHighlight.Install();

        // Initialize singletons
        _gui = new GuiManager();
        _settings = ClientSettings.Load();
        _auth = new AuthService(_settings.AuthUrl);
        _serverList = new ServerListService(_settings.ListerUrl);
        // A non-empty GCLIENT_UPDATES overrides the release flag: "1" turns updates on and any
        // other value turns them off. iOS is always off.
        var updateEnv = Environment.GetEnvironmentVariable("GCLIENT_UPDATES") ?? "";
        _updates = new UpdateService(
            _settings.UpdateUrl,
            // iOS updates through the store; the in-place updater can't run in the sandbox.
            !OperatingSystem.IsIOS() && (updateEnv.Length > 0 ? updateEnv == "1" : _settings.IsRelease));
        Console.WriteLine($"[update] GClient {UpdateService.CurrentVersion} ({UpdateService.Rid}), updates {(_updates.Enabled ? "on" : "off")}.");
        _social = new SocialClient(_settings.SocialUrl, a => _mainThreadActions.Enqueue(a));
        Network = new NetworkClient(ClientSettings.CacheDir);
        Network.ChatReceived += (player, text) => Console.WriteLine($"[chat] {player}: {text}");

        // Hand the GUI the cache lookup for assets it doesn't have yet.
        _gui.AssetResolver = (name, category, cb) => Network.Assets.Request(name, category, cb);

        // A second GUI manager for the session, so its content rides along into
        // the next scene instead of dying with this one.
        var systemGui = new GuiManager();
        _session = new ClientSession(Network, _settings, _serverList, _social, systemGui,
            a => _mainThreadActions.Enqueue(a));
        _scenes = new SceneManager();

        var ctx = new SceneContext
        {
            Game = this,
            Network = Network,
            Settings = _settings,
            Auth = _auth,
            ServerList = _serverList,
            Social = _social,
            Gui = _gui,
            Session = _session,
            Scenes = _scenes,
            Updates = _updates,
            RunOnMainThread = a => _mainThreadActions.Enqueue(a),
        };
        // The session is attached before the first scene switch, so LoginScene starts with a wired
        // session.
        _session.Attach(ctx);
        _scenes.Switch(new LoginScene(ctx));

        // base.Initialize calls LoadContent, so script fonts register only after everything above.
        base.Initialize();
    }

    // Gum style names (null is Regular) and the matching OpenSans file suffixes
    // (`-Regular`/`-Bold`/`-Italic`/`-BoldItalic`).
    private static readonly (string? Style, string Suffix)[] GumFontStyles =
    [
        (null,          "-Regular"),
        ("Bold",        "-Bold"),
        ("Italic",      "-Italic"),
        ("Bold Italic", "-BoldItalic"),
    ];

    // Registers Arial from the system's real faces (macOS `/System/Library/Fonts/Supplemental`,
    // then the Windows Fonts folder); each missing style falls back to the matching OpenSans file.
    private static void RegisterArial()
    {
        var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        foreach (var (style, mac, win) in new[]
        {
            ((string?)null,   "Arial.ttf",     "arial.ttf"),
            ("Bold",          "Arial Bold.ttf", "arialbd.ttf"),
            ("Italic",        "Arial Italic.ttf", "ariali.ttf"),
            ("Bold Italic",   "Arial Bold Italic.ttf", "arialbi.ttf"),
        })
        {
            try
            {
                var real = Path.Combine("/System/Library/Fonts/Supplemental", mac);
                // The Fonts folder path is empty where the platform has none. Those systems get
                // OpenSans under the Arial name for all four styles.
                if (!File.Exists(real) && winDir.Length > 0)
                    real = Path.Combine(winDir, win);
                if (File.Exists(real))
                    KernSmithFontCreator.RegisterFont("Arial", File.ReadAllBytes(real), style);
                else
                {
                    // Every style in this table also appears in GumFontStyles, so First finds a
                    // match. Any failure is logged by the catch below.
                    var openSansSuffix = GumFontStyles.First(s => s.Style == style).Suffix;
                    KernSmithFontCreator.RegisterFont("Arial", $"Content/Fonts/OpenSans{openSansSuffix}.ttf", style);
                }
            }
            catch (Exception ex) { Console.WriteLine($"[content] Arial '{style ?? "Regular"}' failed to register: {ex.Message}"); }
        }
    }

    protected override void LoadContent()
    {
        _spriteBatch = new SpriteBatch(GraphicsDevice);

        // Script images and name tags rasterize their text with these faces.
        var scriptFonts = new ScriptFontCache(GraphicsDevice);
        foreach (var (bold, italic, face) in new[]
        {
            (false, false, "OpenSans-Regular.ttf"),
            (true,  false, "OpenSans-Bold.ttf"),
            (false, true,  "OpenSans-Italic.ttf"),
            (true,  true,  "OpenSans-BoldItalic.ttf"),
        })
        {
            try { scriptFonts.RegisterFace(string.Empty, bold, italic, Path.Join(AppContext.BaseDirectory, "Content", "Fonts", face)); }
            catch (Exception ex) { Console.WriteLine($"[content] script font '{face}' failed to register: {ex.Message}"); }
        }

        ScriptImageManager.FontCache = scriptFonts;
        NameTag.FontCache = scriptFonts;

        base.LoadContent();
    }

    protected override void Update(GameTime gameTime)
    {
        // Virtual key state is reset before anything this frame reads it.
        VirtualKeys.BeginFrame();

        // Exit logic: back on gamepad or Escape on keyboard
        bool exitButtonPressed = GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed;
        bool escapePressed = Keyboard.GetState().IsKeyDown(Keys.Escape);

        if (exitButtonPressed || escapePressed)
            Exit();

        // IDE hook: GCLIENT_SNAPSHOT_DIR turns on snapshot capture, and the F10
        // key triggers it.
        if (SnapshotDir.Length > 0)
        {
            var f10 = Keyboard.GetState().IsKeyDown(Keys.F10);
            // Edge-triggered: holding F10 takes one snapshot, not one per frame.
            if (f10 && !_snapshotKeyHeld) _snapshotPending = true;
            _snapshotKeyHeld = f10;
        }

        // Update Gum
        GumService.Default.Update(gameTime);

        // Run main thread actions from background threads
        while (_mainThreadActions.TryDequeue(out var act))
            act();

        // Run the open connection's receive loop before the scenes update.
        Network.Update();

        // Update scene
        _scenes.Update(gameTime);
        // The session updates after the scene, so it sees the scene's changes from this frame.
        _session.Update(gameTime);

        // Update GUI actors
        float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        _gui.UpdateActors(deltaTime);

        // Same for the session's GUI.
        _session.SystemGui.UpdateActors(deltaTime);

        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        // Render GUI actors into render targets BEFORE the Clear/Begin block below:
        // switching render targets inside an open sprite batch would corrupt it.
        _gui.RenderActors(_spriteBatch);
        _session.SystemGui.RenderActors(_spriteBatch);
        _gui.RenderCanvases(_spriteBatch);
        _session.SystemGui.RenderCanvases(_spriteBatch);

        GraphicsDevice.Clear(Color.Black);

        // Game world: the active scene supplies its transform, or identity.
        _spriteBatch.Begin(
            sortMode: SpriteSortMode.Deferred,
            blendState: BlendState.AlphaBlend,
            samplerState: SamplerState.PointClamp,
            transformMatrix: _scenes.Current?.WorldTransform ?? Matrix.Identity);
        _scenes.Draw(_spriteBatch);
        _spriteBatch.End();

        var renderer = GumService.Default.SystemManagers;
        renderer.Renderer.Draw(renderer, NoLayers);

        // World-positioned Gum overlays (chat bubbles) live on a layer of their own.
        var worldLayer = ChatBubble.WorldOverlayLayer;
        if (worldLayer is not null)
            renderer.Draw(worldLayer);

        // Screen-space drawing of the active scene.
        _spriteBatch.Begin(sortMode: SpriteSortMode.Deferred, blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointClamp);
        _scenes.Current?.DrawScreen(_spriteBatch);
        _spriteBatch.End();

        // Gum's main layer last, on top of the scene's screen drawing.
        renderer.Draw(renderer.Renderer.MainLayer);

        // The capture comes after every draw pass and before base.Draw presents, so it holds the
        // fully composed frame.
        if (_snapshotPending)
        {
            _snapshotPending = false;
            try
            {
                var backBuffer = GraphicsDevice.PresentationParameters;
                int width = backBuffer.BackBufferWidth;
                int height = backBuffer.BackBufferHeight;
                // One Color per pixel. At 1280×720 that is 921,600 entries, about 3.7 MB per
                // capture.
                var data = new Color[width * height];
                GraphicsDevice.GetBackBufferData(data);
                using var snapshot = new Texture2D(GraphicsDevice, width, height);
                snapshot.SetData(data);
                var dir = SnapshotDir;
                // The index restarts at 0 each run, and File.Create overwrites, so a new run
                // replaces earlier snapshot files in the same folder.
                var path = Path.Join(dir, $"snapshot-{_snapshotIndex++}.png");
                using var stream = File.Create(path);
                snapshot.SaveAsPng(stream, width, height);
                Console.WriteLine($"[snapshot] {path}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[snapshot] failed: {ex.Message}");
            }
        }

        base.Draw(gameTime);
    }

    protected override void OnExiting(object? sender, ExitingEventArgs args)
    {
        // The scene exits and the session shuts down before the network is disposed, so both still
        // have a live connection.
        _scenes?.Current?.Exit();
        _session?.Shutdown();
        Network?.Dispose();
        base.OnExiting(sender, args);
    }

    /// IDE hook: with GCLIENT_SNAPSHOT_DIR set, F10 writes the back buffer as PNGs there.
    static readonly string SnapshotDir = Environment.GetEnvironmentVariable("GCLIENT_SNAPSHOT_DIR") ?? "";
    bool _snapshotKeyHeld;
    bool _snapshotPending;
    int _snapshotIndex;

    // Static empty layer list — Gum's Renderer.Draw takes an IList<Layer> though we
    // don't use layers; allocate once instead of per frame.
    static readonly List<Layer> NoLayers = new();
}
