using System.Collections.Generic;
using GClient.Networking;
using GClient.Scenes;
using GClient.Scripting;
using GClient.UI;
using RalmeRen.Networking;

namespace GClient.Session;

/// <summary>
/// The client's long‑lived session: which server this client is signed in to (login or game), the account, and a
/// handle onto the <see cref="NetworkClient"/> and the current <see cref="Scenes.SceneContext"/>. Owns the scene
/// lifecycle — joining the Login Server, then switching to a game server, then back — and tears the whole
/// world down on sign‑out.
/// </summary>
public sealed class ClientSession
{
    /// <summary>The display name the Login Server is known by.</summary>
    public const string LoginServerName = "Login Server";

    private readonly NetworkClient _network;
    private readonly ClientSettings _settings;
    private readonly ServerListService _serverList;
    private readonly System.Action<System.Action> _runOnMainThread;
    private SceneContext? _ctx;
    private int _attempt;
    private bool _connectionIsLogin;
    private ServerTarget? _target;
    private Microsoft.Xna.Framework.Input.KeyboardState _previousSystemKeys;
    private bool _wasTypingForKeys;
    private long _expiresAt;
    private bool _remember;
    private readonly List<System.Action> _deferred = [];
    private readonly List<(string Event, object?[] Args)> _systemEvents = [];
    private readonly List<object> _pmNotifications = [];
    private readonly LoginServerPlayer _loginPlayer;
    public string Account { get; private set; } = "";
    private string _token = "";
    private string _email = "";
    public PmInbox Inbox { get; } = new();

    public event System.Action<object>? PmNotified;

    public ClientSession(NetworkClient network, ClientSettings settings, ServerListService serverList, SocialClient social, UI.GuiManager systemGui, System.Action<System.Action> runOnMainThread)
    {
        _network = network;
        _settings = settings;
        _serverList = serverList;
        Social = social;
        SystemGui = systemGui;
        _runOnMainThread = runOnMainThread;
        _loginPlayer = new LoginServerPlayer(this);

        // on the Login Server assets are requested from it; elsewhere only what the Login Server cached is used
        SystemGui.AssetResolver = (name, category, callback) =>
        {
            // Checked on each request, not when the resolver is set, so it follows server
            // switches.
            if (IsOnLoginServer)
            {
                _network.Assets.Request(name, category, callback);
            }
            else
            {
                // Off the Login Server, assets come only from the Login Server's cache folder.
                // Anything not cached is whatever FindCached returns.
                callback(AssetCache.FindCached(_network.ServerCacheRoot(_settings.LoginServerHost, _settings.LoginServerPort), name, category));
            }
        };
        SystemGui.Fonts = new GClient.Rendering.FontRegistry(SystemGui.AssetResolver);

        // Weapon flags are honoured only while IsTrustedLoginConnection holds: a login connection,
        // a non-empty fingerprint, and either no pins yet or a matching pin.
        _network.Weapons.TrustFlags = IsTrustedLoginConnection;
        _network.Weapons.WeaponReady += OnWeaponReady;
        _network.Weapons.WeaponRemoved += OnWeaponRemoved;
        _network.Weapons.WeaponListApplied += OnWeaponListApplied;
        _network.ClientTriggered += OnClientTriggered;

        _network.LoginCompleted += OnLoginCompleted;
        _network.Disconnected += OnDisconnected;

        // Social events are only queued here and reach the script on the next Update. A null
        // friend is passed to the script as null.
        Social.FriendsChanged += friend => QueueSystemEvent("onFriendsChanged", friend == null ? null : SystemRuntime.FriendJson(friend));
        Social.FriendRemoved += account => QueueSystemEvent("onFriendRemoved", account);
        Social.FriendError += (account, reason) => QueueSystemEvent("onFriendError", account, reason);
        Social.PmFailed += (to, reason) => QueueSystemEvent("onPMFailed", to, reason);
        Social.PmReceived += (sender, text) =>
        {
            Inbox.Add(sender, text);
            var notification = PmInbox.SenderJson(sender);
            QueueSystemEvent("onPMReceived", notification);
            // The same object goes to the script event and to PmNotified subscribers.
            _pmNotifications.Add(notification);
        };
    }

    /// <summary>The one place the rest of the client reads the player object from (system script, ECS bridge):
    /// the instanced script object on a game server, the client's own on the Login Server.</summary>
    public ILocalPlayer? GamePlayer { get; set; }
    public ILocalPlayer CurrentLocalPlayer => GamePlayer ?? _loginPlayer;

    /// <summary>The system GUI — separate from whatever scene is on screen, persistent across switches.</summary>
    public GuiManager SystemGui { get; }

    /// <summary>The system script runtime. Created when the Login Server is first joined and dropped on
    /// shutdown or sign‑out.</summary>
    public SystemRuntime? System { get; private set; }

    public SessionState State { get; private set; } = SessionState.SignedOut;

    /// <summary>The server the player is connected to right now — the Login Server, or a game server. <c>null</c>
    /// until the login succeeds.</summary>
    public ServerTarget? CurrentServer { get; private set; }

    public bool IsOnLoginServer => State == SessionState.OnLogin;

    /// <summary>The social roster/inbox, restarted on every server join.</summary>
    public SocialClient Social { get; }

    /// <summary>
    /// Drives per-frame work: runs deferred requests, raises PM notifications, feeds input to the system script
    /// and fires the <c>onUpdate(deltaSeconds)</c> system event.
    /// </summary>
    public void Update(Microsoft.Xna.Framework.GameTime gameTime)
    {
        if (_deferred.Count > 0)
        {
            // Work runs from a snapshot, so items queued while running wait for the next frame. A
            // SignOut here clears the list, but the rest of the snapshot still runs. Those
            // requests check State and do nothing.
            var work = _deferred.ToArray();
            _deferred.Clear();
            foreach (var item in work)
            {
                item();
            }
        }

        if (_pmNotifications.Count > 0)
        {
            // Snapshot so a handler that raises another notification does not modify the list
            // being enumerated.
            var notifications = _pmNotifications.ToArray();
            _pmNotifications.Clear();
            foreach (var notification in notifications)
            {
                PmNotified?.Invoke(notification);
            }
        }

        // With no runtime, GUI events and queued system events are thrown away, so they never fire
        // into a runtime created later.
        var runtime = System;
        if (runtime == null)
        {
            SystemGui.DrainEvents();
            _systemEvents.Clear();
            // Reset so key edges start fresh once a runtime exists again.
            _previousSystemKeys = default;
            return;
        }

        // Attach must have run before the first runtime exists. Every transition also dereferences
        // _ctx.
        var game = _ctx!.Game;
        // Read before polling, so the frame where a text box loses focus still counts as typing
        // for both keyboard and key-pressed events.
        var wasTyping = SystemGui.TextInputFocused;

        // poll platform input and only hand the system script the device state while the window is focused
        SystemGui.PollPointerEvents();
        SystemGui.PollTouchEvents(game.IsActive);
        SystemGui.PollKeyboardEvents(game.IsActive);
        runtime.DispatchGuiEvents();

        runtime.SetInput(game.IsActive && !wasTyping ? Input.PlatformInput.GetKeyboardState() : default);
        runtime.SetMouseInput(game.IsActive ? Input.PlatformInput.GetMouseState() : default);

        if (_systemEvents.Count > 0)
        {
            var queued = _systemEvents.ToArray();
            _systemEvents.Clear();
            foreach (var evt in queued)
            {
                runtime.TriggerJsonEvent(evt.Event, evt.Args);
            }
        }

        // log lines raised since last frame
        if (GClient.Diagnostics.ClientLog.HasPending)
        {
            GClient.Diagnostics.ClientLog.Drain((source, message) => runtime.TriggerJsonEvent("onLogRaised", source, message));
        }

        var dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        runtime.Tick(dt);
        runtime.StepGuiAnimations(dt);
        DispatchSystemKeyPressed(runtime, wasTyping || _ctx.Gui.TextInputFocused);
        // Raised last, after queued events, log lines, Tick and GUI animations have been applied
        // for this frame.
        runtime.TriggerEvent("onUpdate", (double)dt);
    }

    private void DispatchSystemKeyPressed(SystemRuntime runtime, bool typing)
    {
        var active = _ctx!.Game.IsActive;
        var current = active ? Input.PlatformInput.GetKeyboardState() : default;
        // The snapshot is updated before the suppression check. A key held through typing
        // therefore never fires once typing ends.
        var previous = _previousSystemKeys;
        _previousSystemKeys = current;

        var wasTyping = _wasTypingForKeys;
        _wasTypingForKeys = typing;
        // suppress `onKeyPressed` while the window is unfocused or a GUI text box is typing, and for the first
        // frame after that ends (so Enter-to-submit — or the element-closing Escape — can't double-fire).
        if (!active || typing || wasTyping)
        {
            return;
        }

        foreach (var key in current.GetPressedKeys())
        {
            // Fires only on an up-to-down edge. Keys held from the previous frame are skipped.
            if (!previous.IsKeyDown(key))
            {
                runtime.TriggerEvent("onKeyPressed", ClientScriptHost.ScriptKeyName(key));
            }
        }
    }

    private void QueueSystemEvent(string eventName, params object?[] args) => _systemEvents.Add((eventName, args));

    // ---- public entry points ----

    public void Attach(SceneContext ctx) => _ctx = ctx;

    /// <summary>Starts a session with the given credentials: connects to the Login Server and waits for its handshake.</summary>
    public void Begin(string email, string account, string token, long expiresAt, bool remember)
    {
        _email = email;
        Account = account;
        _token = token;
        _expiresAt = expiresAt;
        _remember = remember;
        ConnectLogin("Connecting to the Login Server…");
    }

    public void RequestRetry() => _deferred.Add(() =>
    {
        if (State == SessionState.LoginUnavailable)
        {
            ConnectLogin("Connecting to the Login Server…");
        }
    });

    /// <summary>Connects to the named server, on the main thread's next update.</summary>
    public void RequestConnect(string host, int port, string name) => _deferred.Add(() => SwitchTo(host, port, name));

    /// <summary>Goes back to the Login Server from wherever the session is.</summary>
    public void RequestReturnToLogin() => _deferred.Add(ReturnToLogin);

    /// <summary>Drops back to the sign-in screen and forgets the saved session.</summary>
    public void RequestSignOut(string message) => _deferred.Add(() => SignOut(message));

    public void RequestServerList(SystemRuntime runtime, int ticket)
    {
        // The fetch runs on the thread pool. Only the result is applied on the main thread.
        _ = global::System.Threading.Tasks.Task.Run(async () =>
        {
            var result = await _serverList.GetServersAsync();
            _runOnMainThread(() =>
            {
                // Drops the result if the runtime was replaced or dropped, for example by
                // sign-out, while the fetch was running.
                if (!ReferenceEquals(System, runtime))
                {
                    return; // the system that asked has changed since the request went out
                }
                runtime.SettleServerList(ticket, result.Success ? result.Servers : null, result.Error);
            });
        });
    }

    /// <summary>
    /// Sends a packet to the Login Server. Returns false if the session isn't currently on the
    /// login connection (nothing is sent).
    /// </summary>
    public bool TrySendToLoginServer(RalmeRen.Networking.IPacket packet)
    {
        // Checks State, not the connection flag, so nothing is sent while the login handshake is
        // still running.
        if (!IsOnLoginServer)
        {
            return false;
        }

        _network.Send(packet);
        return true;
    }

    /// <summary>Whether the system script has loaded the named weapon.</summary>
    public bool SystemHasWeapon(string name) => System?.IsLoaded(name) ?? false;

    /// <summary>
    /// Raises <c>onPlayerChats</c> on the system channel for a chat the local player composed.
    /// </summary>
    public void DeliverLocalChat(string text) => QueueSystemEvent("onPlayerChats", PlayerJson(CurrentLocalPlayer), text);

    /// <summary>
    /// Reconnects to the Login Server, unless the session is signed out, unavailable or already there.
    /// </summary>
    private void ReturnToLogin()
    {
        // LoginUnavailable is left for RequestRetry, and SignedOut for a new Begin.
        if (State is SessionState.SignedOut or SessionState.LoginUnavailable or SessionState.OnLogin)
        {
            return;
        }
        ConnectLogin("Returning to the Login Server…");
    }

    /// <summary>Scripting-facing view of the current server — main-thread reads only.</summary>
    public object CurrentServerScript() => CurrentServer != null
            ? new { name = CurrentServer.Name, ip = CurrentServer.Host, port = CurrentServer.Port, isLoginServer = IsOnLoginServer }
            : new { name = "", ip = "", port = 0, isLoginServer = false };

    /// <summary>
    /// Drops the system script runtime. Called on exit.
    /// </summary>
    public void Shutdown()
    {
        System?.Dispose();
        System = null;
    }

    // ---- transitions ----

    private void ConnectLogin(string status)
    {
        // Every transition bumps this counter, so a connect result that lands after a newer
        // transition has begun fails the attempt check in StartConnect and is dropped.
        var attempt = ++_attempt;
        _network.CloseNow();
        _target = null;
        // Set before connecting so IsTrustedLoginConnection already answers for the login
        // connection during the handshake.
        _connectionIsLogin = true;
        State = SessionState.ConnectingLogin;
        _ctx!.Scenes.Switch(new ConnectingScene(_ctx, status));
        // check the Login Server against the pinned keys, if any are known yet
        var pins = _settings.LoginServerKeys.Count > 0 ? _settings.LoginServerKeys : null;
        StartConnect(attempt, _settings.LoginServerHost, _settings.LoginServerPort, pins);
    }

    private void SwitchTo(string host, int port, string name)
    {
        if (State is not (SessionState.OnLogin or SessionState.OnGame))
        {
            global::System.Console.WriteLine($"[session] servers.connect ignored while {State}.");
            return;
        }
        // Host matches ignoring case, and port must match exactly. This routes to ReturnToLogin,
        // which does nothing if already on the Login Server.
        if (IsLoginEndpoint(host, port))
        {
            ReturnToLogin();
            return;
        }

        var attempt = ++_attempt;
        if (State == SessionState.OnLogin)
        {
            // Only leaving the Login Server notifies the script. Game-to-game switches do not.
            System?.OnLeftLoginServer();
        }

        _network.CloseNow();

        _target = new ServerTarget(
            name.Length > 0 ? name : $"{host}:{port}",
            host,
            port);
        _connectionIsLogin = false;
        State = SessionState.Switching;
        global::System.Console.WriteLine($"[session] Switching to {_target.Name} ({host}:{port}).");
        _ctx!.Scenes.Switch(new ConnectingScene(_ctx, "Connecting to " + _target.Name + "…"));
        // Game servers are connected with no pins, so no key check is made on them.
        StartConnect(attempt, host, port, null);
    }

    /// <summary>
    /// async void, so every exception has to be caught here. Anything that escapes cannot be
    /// observed by a caller.
    /// </summary>
    private async void StartConnect(int attempt, string host, int port, IReadOnlyCollection<string>? pins)
    {
        try
        {
            await _network.ConnectAsync(host, port, Account, _token, pinnedFingerprints: pins);
        }
        catch (ProtocolVersionMismatchException ex) when (_connectionIsLogin)
        {
            // The await may resume off the main thread, so the outcome is handed to
            // _runOnMainThread and checked against the current attempt there.
            _runOnMainThread(() =>
            {
                if (attempt != _attempt)
                {
                    return;
                }
                global::System.Console.WriteLine("[session] " + ex.Message);
                // A remote version above SecureChannel.ProtocolVersion means this client is the
                // outdated side. The session signs out but keeps the saved token (forgetToken: false).
                var outdated = ex.RemoteVersion > SecureChannel.ProtocolVersion;
                if (outdated)
                {
                    _ctx!.Updates.MarkProtocolRejected();
                }
                SignOut(outdated
                    ? "This client is out of date. Please update to keep playing."
                    : "The Login Server is running an older version than this client.", forgetToken: false);
            });
        }
        catch (System.Exception ex)
        {
            _runOnMainThread(() =>
            {
                if (attempt == _attempt)
                {
                    OnConnectFailed(ex is ProtocolVersionMismatchException pex
                        ? pex.RemoteVersion > SecureChannel.ProtocolVersion
                            ? "That server runs a newer version — update your client to join it."
                            : "That server runs an older version than your client."
                        : ex is ServerIdentityMismatchException
                            ? "The Login Server's identity key doesn't match the pinned key — refusing to log in."
                            : ex.Message);
                }
            });
        }
    }

    private void OnConnectFailed(string reason)
    {
        global::System.Console.WriteLine($"[session] Connect failed ({State}): {reason}");
        _network.CloseNow();

        if (State == SessionState.ConnectingLogin)
        {
            LoginUnavailable("Could not reach the Login Server: " + reason);
            return;
        }

        // switching to a game server failed mid-flight: bounce the player back to the Login Server with a message
        if (State == SessionState.Switching)
        {
            // Captured before ConnectLogin, which clears _target, so the event and status text
            // still name the server that failed.
            var failed = _target;
            // Queued before reconnecting. The runtime survives the trip back, so the script gets
            // this on a later Update.
            QueueSystemEvent("onServerSwitchFailed", TargetJson(failed), reason);
            ConnectLogin($"Could not join {failed?.Name}: {reason}\nReturning to the Login Server…");
        }
    }

    private void LoginUnavailable(string message)
    {
        // Bumping the counter with no new connect makes any handshake still in flight land as
        // stale, so it cannot move the session out of this screen.
        _attempt++;
        _network.CloseNow();
        State = SessionState.LoginUnavailable;
        _ctx!.Scenes.Switch(new ConnectingScene(_ctx, message, canRetry: true));
    }

    public void SignOut(string message, bool forgetToken = true)
    {
        // The counter and SignedOut state come first, so callbacks from the close below find no
        // matching attempt and no case in OnDisconnected.
        _attempt++;
        State = SessionState.SignedOut;
        _network.CloseNow();
        _target = null;
        CurrentServer = null;
        System?.Dispose();
        System = null;
        SystemGui.DestroyAll();
        Social.Stop();
        Inbox.Clear();
        _systemEvents.Clear();
        _pmNotifications.Clear();
        _deferred.Clear();
        _token = "";
        // With forgetToken false, the session stored in settings survives for the next launch.
        if (forgetToken)
        {
            // no saved session left behind — the next launch starts at the sign-in screen again
            _settings.ClearSession();
            _settings.Save();
        }
        _ctx!.Scenes.Switch(new LoginScene(_ctx, message));
    }

    private void OnLoginCompleted(RalmeRen.Networking.Packets.LoginResponsePacket response)
    {
        // A login response outside a connecting state closes the connection and is ignored.
        if (State is not (SessionState.ConnectingLogin or SessionState.Switching))
        {
            _network.CloseNow();
            return;
        }

        if (!response.Success)
        {
            global::System.Console.WriteLine("[session] Login refused: " + response.Message);
            _network.CloseNow();
            // a rejected session signs out; any other refusal is a failed connect
            if (response.SessionRejected)
            {
                SignOut(response.Message, forgetToken: true);
            }
            else
            {
                OnConnectFailed(response.Message);
            }
            return;
        }

        if (State == SessionState.ConnectingLogin)
        {
            OnLoginServerJoined();
        }
        else
        {
            OnGameServerJoined();
        }
    }

    private void OnLoginServerJoined()
    {
        var fingerprint = _network.ServerFingerprint;
        // First use: the key offered now is added to the pins and saved below. ConnectLogin checks
        // it on every later connect.
        if (_settings.LoginServerKeys.Count == 0)
        {
            // nothing pinned yet: the first key offered is trusted and pinned, and checked on every later connect
            global::System.Console.WriteLine("[session] WARNING: no Login Server key pinned; trusting and pinning " + fingerprint
                + " (first use). Pin it explicitly in settings.json for production.");
            _settings.LoginServerKeys.Add(fingerprint);
        }
        global::System.Console.WriteLine("[session] Login Server verified (" + fingerprint + ").");
        _settings.Email = _email;
        _settings.RememberMe = _remember;
        // Without remember-me the saved session is cleared. Email and RememberMe are still stored.
        if (_remember)
        {
            _settings.AccountName = Account;
            _settings.Token = _token;
            _settings.TokenExpiresAt = _expiresAt;
        }
        else
        {
            _settings.ClearSession();
        }
        // This also persists a key pinned above.
        _settings.Save();
        State = SessionState.OnLogin;
        CurrentServer = new ServerTarget(LoginServerName, _settings.LoginServerHost, _settings.LoginServerPort);

        // the system runtime persists across server changes — only create one if nothing's there
        System ??= new SystemRuntime(SystemGui, () => CurrentLocalPlayer, this);
        Social.Start(Account, _token, new SocialServer(LoginServerName, CurrentServer.Host, CurrentServer.Port));
        _ctx!.Scenes.Switch(new LoginServerScene(_ctx!));
        QueueSystemEvent("onServerChanged", CurrentServerScript(), true);
    }

    private void OnGameServerJoined()
    {
        // Non-null here: only SwitchTo enters Switching, and it sets _target first.
        var target = _target!;
        global::System.Console.WriteLine("[session] Joined " + target.Name + ".");
        State = SessionState.OnGame;
        CurrentServer = target;
        Social.Start(Account, _token, new SocialServer(target.Name, target.Host, target.Port));
        _ctx!.Scenes.Switch(new GameScene(_ctx));
        QueueSystemEvent("onServerChanged", CurrentServerScript(), false);
    }

    private void OnDisconnected(System.Exception? error)
    {
        var reason = error?.Message ?? "connection closed";
        // SignedOut and LoginUnavailable are left alone, so a disconnect after sign-out or a
        // failed login changes nothing.
        switch (State)
        {
            case SessionState.OnGame:
                // losing a game server returns the player to the Login Server
                global::System.Console.WriteLine("[session] Left " + CurrentServer?.Name + ": " + reason);
                QueueSystemEvent("onServerDisconnected", reason);
                ConnectLogin($"Disconnected from {CurrentServer?.Name}: {reason}\nReturning to the Login Server…");
                break;
            case SessionState.OnLogin:
                LoginUnavailable("Lost connection to the Login Server: " + reason);
                break;
            case SessionState.ConnectingLogin or SessionState.Switching:
                OnConnectFailed(reason);
                break;
        }
    }

    private bool IsTrustedLoginConnection()
    {
        if (!_connectionIsLogin)
        {
            return false;
        }

        if (State != SessionState.ConnectingLogin && State != SessionState.OnLogin)
        {
            return false;
        }

        var fingerprint = _network.ServerFingerprint;
        if (fingerprint.Length == 0)
        {
            return false;
        }

        // With no pins this returns true for any non-empty fingerprint, including during the first
        // handshake.
        if (_settings.LoginServerKeys.Count == 0)
        {
            // nothing pinned to check against yet (first-use bootstrap)
            return true;
        }

        foreach (var known in _settings.LoginServerKeys)
        {
            if (ServerIdentity.FingerprintEquals(known, fingerprint))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsLoginEndpoint(string host, int port) => port == _settings.LoginServerPort
        && string.Equals(host, _settings.LoginServerHost, global::System.StringComparison.OrdinalIgnoreCase);

    private static object? TargetJson(ServerTarget? target) => target is null
        ? null
        : new { name = target.Name, ip = target.Host, port = target.Port };

    private static object PlayerJson(ILocalPlayer player) => new
    {
        id = player.PlayerId,
        account = player.Account,
        name = player.Account,
        nick = player.Nick,
        x = player.X,
        y = player.Y,
        direction = ClientScriptHost.DirName(player.Direction),
        chat = player.Chat,
        level = player.Level
    };

    /// <summary>Forwards a weapon to the system script only when it carries flags.</summary>
    private void OnWeaponReady(string name, string js, RalmeRen.Networking.Packets.WeaponFlags flags)
    {
        if (flags != RalmeRen.Networking.Packets.WeaponFlags.None)
        {
            System?.OnWeaponReady(name, js, flags);
        }
    }

    private void OnWeaponRemoved(string name, RalmeRen.Networking.Packets.WeaponFlags flags)
    {
        // Unflagged weapons are also removed from the script while on the Login Server.
        if (flags != RalmeRen.Networking.Packets.WeaponFlags.None || IsOnLoginServer)
        {
            System?.OnWeaponRemoved(name);
        }
    }

    private void OnWeaponListApplied(IReadOnlyDictionary<string, RalmeRen.Networking.Packets.WeaponFlags> granted)
    {
        if (IsTrustedLoginConnection())
        {
            System?.OnWeaponListApplied(granted);
        }
    }

    /// <summary>Routes a server's instruction to run a named weapon script, from its <c>ClientTrigger</c> packet — honoured only on the Login Server.</summary>
    private void OnClientTriggered(string scriptType, string name, string paramsJson)
    {
        // Only weapon scripts (type compared ignoring case) that the system script has loaded can
        // be triggered.
        if (IsOnLoginServer && System != null && string.Equals(scriptType, "weapon", global::System.StringComparison.OrdinalIgnoreCase) && System.IsLoaded(name))
        {
            System.TriggerClientAction(name, paramsJson);
        }
    }

    /// <summary>A server the session can connect to.</summary>
    public sealed record ServerTarget(string Name, string Host, int Port);

    /// <summary>The local player as seen on the Login Server, where there is no world to stand in.</summary>
    private sealed class LoginServerPlayer : ILocalPlayer
    {
        private readonly ClientSession _session;

        public LoginServerPlayer(ClientSession session)
        {
            _session = session;
        }

        public uint PlayerId => _session._network.PlayerId;
        public string Account => _session.Account;
        /// <summary>
        /// An empty nickname falls back to the account name.
        /// </summary>
        public string Nick => _session._settings.Nickname.Length > 0 ? _session._settings.Nickname : _session.Account;
        public float X => 0f;
        public float Y => 0f;
        public string Chat => "";
        public RalmeRen.Players.Direction Direction => RalmeRen.Players.Direction.Down;
        public string Ani => "";
        public string ReplacedAnisJson => "{}";
        public string ReplacedTilesJson => "{}";
        public string Level => "";
        public bool Instanced => false;
        public string Head => "";
        public string Body => "";
        public RalmeRen.Players.PlayerColors Colors => RalmeRen.Players.PlayerColors.Default;
        public float ZoomFactor => 1f;

        /// <summary>
        /// The Login Server has no world, so the setters below do nothing.
        /// </summary>
        public void MoveTo(float x, float y)
        {
        }

        public void SetDirection(RalmeRen.Players.Direction direction)
        {
        }

        public void SetChat(string text)
        {
        }

        public void SetHead(string head)
        {
        }

        public void SetBody(string body)
        {
        }

        public void SetColors(RalmeRen.Players.PlayerColors colors)
        {
        }

        public void SetZoomFactor(float zoom)
        {
        }

        /// <summary>
        /// Example: a screen point (32, 48) gives (2, 3).
        /// </summary>
        public (float, float) ScreenToWorldTiles(float screenX, float screenY) => (screenX / 16f, screenY / 16f);
    }
}
