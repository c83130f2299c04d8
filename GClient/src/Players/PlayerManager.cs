using System.Diagnostics.CodeAnalysis;
using GClient.Animations;
using GClient.Audio;
using GClient.Input;
using GClient.Levels;
using GClient.Networking;
using GClient.Scripting;
using RalmeRen.Levels;
using RalmeRen.Networking.Packets;
using RalmeRen.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Players;

/// <summary>Keeps the local and remote player objects in sync with the
/// server and turns keyboard input into the local player's movement.</summary>
public sealed partial class PlayerManager : IDisposable
{
    /// <summary>
    /// Position is sent at most once per 0.05 s, so at most 20 move packets per second.
    /// </summary>
    private const float SendInterval = 0.05f; // 20 Hz
    private const string IdleAni = "idle";
    private const string WalkAni = "walk";

    private readonly NetworkClient _network;
    private readonly GanManager _gans;
    private readonly SoundManager _sounds;
    private bool _loggedIn;
    private float _sendTimer;
    private Vector2 _lastSentPosition;
    private Direction _lastSentDirection;
    // The current level or gmap, used for walk-blocking.
    private LevelData? _levelData;
    private GmapContext? _gmap;

    public PlayerManager(NetworkClient network, GanManager gans, SoundManager sounds)
    {
        _network = network;
        _gans = gans;
        _sounds = sounds;
        // Hooked once here because the same Local object is reused across sessions; BeginSession
        // does not subscribe again.
        Local.Animation.AniChanged += (prev, next) => PlayerAniChanged?.Invoke(Local, prev, next);

        _onPlayerAdded = add =>
        {
            // The local player is Local and is never stored in the remote map.
            if (add.PlayerId == network.PlayerId)
                return; // ourselves
            // A second add for a known id is treated as a leave followed by a fresh join, so
            // listeners never see two objects for one id.
            if (_remotes.Remove(add.PlayerId, out var previous))
            {
                previous.DetachOverlays();
                PlayerLeft?.Invoke(previous); // clean up a double add
            }
            var remote = new Player(false, new Vector2(add.X, add.Y))
            {
                PlayerId = add.PlayerId,
                Name = add.Name,
                Nick = add.Nick,
                NickStyle = add.NickStyle,
                Direction = add.Direction,
                Head = add.Head,
                Body = add.Body,
                Colors = add.Colors,
            };
            remote.LoadAttrs(add.AttrsJson);
            // Params are set before the first SetAni so the starting ani can read them.
            remote.AniParams = AniParams.From(add.AniParamsJson);
            _remotes[add.PlayerId] = remote;
            // Subscribed before SetAni so the initial ani also raises PlayerAniChanged.
            remote.Animation.AniChanged += (prev, next) => PlayerAniChanged?.Invoke(remote, prev, next);
            // Remote anis are not run through ResolveAni; replacements apply only to the local
            // player.
            remote.Animation.SetAni(add.Ani.Length > 0 ? add.Ani : "idle");
            if (add.Chat.Length > 0)
                remote.SetChat(add.Chat);
            PlayerAttrsChanged?.Invoke(remote);
        };
        _onPlayerRemoved = id =>
        {
            if (_remotes.Remove(id, out var removed))
            {
                removed.DetachOverlays();
                PlayerLeft?.Invoke(removed);
            }
        };
        _onPlayerMoved = moved =>
        {
            if (_remotes.TryGetValue(moved.PlayerId, out var remote))
            {
                remote.Position = new Vector2(moved.X, moved.Y);
                remote.Direction = moved.Direction;
            }
        };
        _onPlayerChatChanged = (id, text) =>
        {
            // Our own chat echoed by the server is shown but not sent again, which would otherwise
            // loop.
            if (id == network.PlayerId)
                SetLocalChat(text, sendToServer: false); // server echo of our own say
            else if (_remotes.TryGetValue(id, out var remote))
            {
                // Compared before SetChat so PlayerChatted fires only on a real change, while a
                // repeated line still goes through SetChat.
                var changed = remote.Chat != text;
                remote.SetChat(text);
                if (changed)
                    PlayerChatted?.Invoke(remote, text);
            }
        };
        _onPlayerProps = props =>
        {
            if (props.PlayerId == network.PlayerId)
            {
                if (props.Mask.HasFlag(PlayerPropMask.Ani))
                {
                    // Recording the server's values as already sent stops SyncAniToServer from
                    // echoing them. If a replacement maps the ani, the resolved name differs and
                    // is sent on the next update.
                    _lastSentAni = props.Ani;
                    _lastSentAniParams = props.AniParamsJson;
                    // Params before the ani, as for remotes below: the new ani may read them.
                    ApplyAniParams(Local, props.AniParamsJson);
                    Local.Animation.SetAni(ResolveAni(props.Ani)); // server state wins
                }

                if (props.Mask.HasFlag(PlayerPropMask.Head))
                    Local.Head = props.Head;
                if (props.Mask.HasFlag(PlayerPropMask.Body))
                    Local.Body = props.Body;
                if (props.Mask.HasFlag(PlayerPropMask.Nick))
                    Local.Nick = props.Nick;
                if (props.Mask.HasFlag(PlayerPropMask.NickStyle))
                    Local.NickStyle = props.NickStyle;
                if (props.Mask.HasFlag(PlayerPropMask.Colors))
                    Local.Colors = props.Colors;
                // Instancing is tracked only for the local player; the flag is ignored for
                // remotes.
                if (props.Mask.HasFlag(PlayerPropMask.Instanced))
                    LocalInstanced = props.Instanced;
            }
            else if (_remotes.TryGetValue(props.PlayerId, out var remote))
            {
                // Script params before the ani: the new ani may read them.
                if (props.Mask.HasFlag(PlayerPropMask.Ani))
                {
                    ApplyAniParams(remote, props.AniParamsJson);
                    // A params-only change leaves the running ani alone; ApplyAniParams above
                    // already raised PlayerAniParamsChanged.
                    if (remote.Ani != props.Ani)
                        remote.Animation.SetAni(props.Ani);
                }

                if (props.Mask.HasFlag(PlayerPropMask.Head))
                    remote.Head = props.Head;
                if (props.Mask.HasFlag(PlayerPropMask.Body))
                    remote.Body = props.Body;
                if (props.Mask.HasFlag(PlayerPropMask.Nick))
                    remote.Nick = props.Nick;
                if (props.Mask.HasFlag(PlayerPropMask.NickStyle))
                    remote.NickStyle = props.NickStyle;
                if (props.Mask.HasFlag(PlayerPropMask.Colors))
                    remote.Colors = props.Colors;
            }
        };
        _onPlayerAttr = attr =>
        {
            // Find covers both local and remote ids; packets for players not loaded are dropped.
            var player = Find(attr.PlayerId);
            if (player is null)
                return;
            // An empty value on the wire clears the attribute.
            player.SetAttr(attr.Name, attr.ValueJson.Length == 0 ? null : attr.ValueJson);
            PlayerAttrsChanged?.Invoke(player);
        };
        _onPlayerAttrs = attrs =>
        {
            var player = Find(attrs.PlayerId);
            if (player is null)
                return;
            player.LoadAttrs(attrs.AttrsJson);
            PlayerAttrsChanged?.Invoke(player);
        };

        network.PlayerAdded += _onPlayerAdded;
        network.PlayerRemoved += _onPlayerRemoved;
        network.PlayerMoved += _onPlayerMoved;
        network.PlayerChatChanged += _onPlayerChatChanged;
        network.PlayerPropsChanged += _onPlayerProps;
        network.PlayerAttrChanged += _onPlayerAttr;
        network.PlayerAttrsReset += _onPlayerAttrs;
    }

    /// <summary>
    /// Built before the constructor body runs, which subscribes to its AniChanged; it starts at
    /// Spawn in tiles.
    /// </summary>
    public Player Local { get; } = new(isLocal: true, Spawn);

    /// <summary>Whether the server placed us in an instance of the current
    /// level.</summary>
    public bool LocalInstanced { get; private set; }

    /// <summary>Starts a logged-in session as the given player: the local
    /// player returns to the spawn with the account name as nick, default
    /// nick style, no attributes and the idle ani.</summary>
    public void BeginSession(uint playerId)
    {
        LocalInstanced = false;
        Local.PlayerId = playerId;
        Local.Name = _network.Account;
        Local.Nick = _network.Account;
        Local.NickStyle = NickStyle.Default;
        Local.LoadAttrs("");
        Local.Position = Spawn;
        _loggedIn = true;
        // Set before SetLocalAni below so the first ani already goes through the replacements.
        Local.Animation.ResolveAni = ResolveAni;
        SetLocalAni(IdleAni);
    }

    public void Dispose()
    {
        _network.PlayerAdded -= _onPlayerAdded;
        _network.PlayerRemoved -= _onPlayerRemoved;
        _network.PlayerMoved -= _onPlayerMoved;
        _network.PlayerChatChanged -= _onPlayerChatChanged;
        _network.PlayerPropsChanged -= _onPlayerProps;
        _network.PlayerAttrChanged -= _onPlayerAttr;
        _network.PlayerAttrsReset -= _onPlayerAttrs;
        Local.DetachOverlays();
        // Overlays are detached but the remote map is left as is.
        foreach (var remote in _remotes.Values)
            remote.DetachOverlays();
    }

    /// <summary>Fired when a player's chat changes.</summary>
    public event Action<Player, string>? PlayerChatted;

    /// <summary>A character's attributes replicated from the server.</summary>
    public event Action<Player>? PlayerAttrsChanged;

    /// <summary>A character's animation changed (player, previous ani, new
    /// ani).</summary>
    public event Action<Player, string, string>? PlayerAniChanged;

    /// <summary>A player's ani script params changed — also fires while the
    /// ani name stays the same.</summary>
    public event Action<Player>? PlayerAniParamsChanged;

    /// <summary>Another player left or logged out.</summary>
    public event Action<Player>? PlayerLeft;

    private readonly Dictionary<uint, Player> _remotes = new();

    /// <summary>Whether the local player's keyboard moves them.</summary>
    public bool DefaultMovementEnabled { get; set; } = true;

    /// <summary>Whether nick tags draw.</summary>
    public bool DefaultNicksEnabled { get; set; } = true;

    /// <summary>Whether chat bubbles draw.</summary>
    public bool DefaultChatEnabled { get; set; } = true;

    /// <summary>The local ani name after replacements (e.g. "idle" →
    /// "chair_idle").</summary>
    public string ResolveAni(string name)
        => _aniReplacements.TryGetValue(name, out var mapped) ? mapped : name;

    /// <summary>Plays `to` whenever `from` is requested, until cleared;
    /// mapping an ani to itself clears its replacement. The local player's
    /// current animation swaps at the start of the next update.</summary>
    public bool ReplaceAni(string from, string to)
    {
        // Both names must pass the image-name rules used for head and body.
        if (from.Length == 0 || to.Length == 0
            || !IsValidImageName(from) || !IsValidImageName(to))
            return false;
        // Captured before the map changes. Example: with idle → chair_idle set, mapping idle → sit
        // queues chair_idle → sit, and mapping idle → idle queues chair_idle → idle.
        var before = ResolveAni(from);
        if (to == from)
            _aniReplacements.Remove(from);
        else
            _aniReplacements[from] = to;
        // Deferred to the next Update, and applied only if the local player is still playing the
        // old ani then.
        QueueAniSwap(before, to);
        return true;
    }

    /// <summary>Removes the given ani replacements, or all of them when
    /// <paramref name="names"/> is null.</summary>
    public void ClearAnis(IEnumerable<string>? names)
    {
        // Restoring a replaced ani is a state swap like any other — without
        // one the player keeps playing the replacement until their next ani
        // change.
        foreach (var name in names ?? new List<string>(_aniReplacements.Keys))
        {
            // When no names are given, the keys were copied into a list first, because removing
            // while enumerating the dictionary itself would throw. Names with no replacement are
            // skipped.
            if (_aniReplacements.Remove(name, out var replacement))
                QueueAniSwap(replacement, name);
        }
    }

    /// <summary>The replacement map as a JSON object for the wire.</summary>
    public string ReplacedAnisJson()
        => System.Text.Json.JsonSerializer.Serialize(_aniReplacements);

    /// <summary>
    /// An empty name is ignored. The ani is sent right away rather than on the next Update.
    /// </summary>
    public void SetLocalAni(string name, string paramsJson = "")
    {
        if (name.Length > 0)
        {
            ApplyAniParams(Local, paramsJson);
            Local.Animation.SetAni(ResolveAni(name));
            SyncAniToServer();
        }
    }

    /// <summary>Sets a character's ani script params and fires
    /// <see cref="PlayerAniParamsChanged"/> when they changed.</summary>
    private void ApplyAniParams(Player player, string paramsJson)
    {
        // Unchanged params neither replace the object nor fire the event.
        if (player.AniParams.SameAs(paramsJson))
            return;
        player.AniParams = AniParams.From(paramsJson);
        PlayerAniParamsChanged?.Invoke(player);
    }

    /// <summary>Sets the local chat line and optionally sends it. Repeats
    /// are sent as well.</summary>
    public void SetLocalChat(string text, bool sendToServer = true)
    {
        // Sanitized before the comparison, so "changed" reflects what the bubble shows.
        text = ChatText.Sanitize(text);
        var changed = Local.Chat != text;
        Local.SetChat(text);
        // Sent even when unchanged, so the server gets repeats. PlayerChatted below still fires
        // only on a change.
        if (sendToServer && _loggedIn && _network.IsConnected)
        {
            _network.Send(new PlayerChatPacket { Text = text });
        }
        if (changed)
            PlayerChatted?.Invoke(Local, text);
    }

    /// <summary>Sets the local nick; empty restores the login name.</summary>
    public void SetLocalNick(string nick)
    {
        nick = PlayerNick.Sanitize(nick);
        // The empty check comes after sanitizing, so a nick that sanitizes to nothing also falls
        // back to the login name.
        if (nick.Length == 0)
            nick = Local.Name; // the nick's default is the user name
        Local.Nick = nick;
        if (_loggedIn && _network.IsConnected)
        {
            _network.Send(new PlayerPropsPacket { Mask = PlayerPropMask.Nick, Nick = nick });
        }
    }

    /// <summary>Sets the local head image and asks the server to replicate.</summary>
    public void SetLocalHead(string head)
    {
        // Invalid names are dropped silently. The empty string passes these rules, so it is
        // accepted as a head or body.
        if (!IsValidImageName(head))
            return;
        Local.Head = head;
        if (_loggedIn && _network.IsConnected)
        {
            _network.Send(new PlayerPropsPacket { Mask = PlayerPropMask.Head, Head = head });
        }
    }

    /// <summary>Sets the local body image and asks the server to replicate.</summary>
    public void SetLocalBody(string body)
    {
        if (!IsValidImageName(body))
            return;
        Local.Body = body;
        if (_loggedIn && _network.IsConnected)
        {
            _network.Send(new PlayerPropsPacket { Mask = PlayerPropMask.Body, Body = body });
        }
    }

    /// <summary>Sets the full color set and asks the server to replicate.
    /// No-op when the colors are unchanged.</summary>
    public void SetLocalColors(PlayerColors colors)
    {
        // The early return also avoids sending a packet for an unchanged color set.
        if (Local.Colors == colors)
            return;
        Local.Colors = colors;
        if (_loggedIn && _network.IsConnected)
        {
            _network.Send(new PlayerPropsPacket { Mask = PlayerPropMask.Colors, Colors = colors });
        }
    }

    /// <summary>Sets one color slot and asks the server to replicate. No-op
    /// for a slot outside the palette.</summary>
    public void SetLocalColor(int slot, Rgb color)
    {
        if (PlayerColors.IsValidSlot(slot))
            SetLocalColors(Local.Colors.With(slot, color));
    }

    /// <summary>At most 120 characters of ASCII letters, digits, '_', '-',
    /// '.' and '/', without "..".</summary>
    private static bool IsValidImageName(string name)
    {
        // ".." is rejected anywhere in the name, even though single dots are allowed.
        if (name.Length > 120 || name.Contains(".."))
            return false;
        foreach (var c in name)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-' && c != '.' && c != '/')
                return false;
        }
        return true;
    }

    public void Update(GameTime gameTime, bool acceptInput)
    {
        var delta = (float)gameTime.ElapsedGameTime.TotalSeconds;

        // Apply the ani swaps queued by replacements since the last frame.
        foreach (var (oldAni, newAni) in _pendingAniSwaps)
        {
            // Swaps run in queue order. One whose old ani is no longer playing is dropped, not
            // kept for later.
            if (Local.Ani == oldAni)
                Local.Animation.SetAni(newAni);
        }
        _pendingAniSwaps.Clear();

        var walking = false;
        // With DefaultMovementEnabled off the local player ignores keys: no
        // walking and no walk/idle switching.
        if (acceptInput && DefaultMovementEnabled)
        {
            // True whenever an arrow key is held, even if walls stop the step, so the walk ani
            // plays against a wall.
            walking = MoveLocal(PlatformInput.GetKeyboardState(), delta);
        }

        if (DefaultMovementEnabled)
        {
            // Walk and idle only replace each other, so a script ani keeps
            // playing.
            if (walking)
            {
                // Local.Ani holds resolved names, so it is compared with the resolved walk and
                // idle names.
                if (Local.Ani.Length == 0 || Local.Ani == ResolveAni(IdleAni))
                    SetLocalAni(WalkAni);
            }
            else if (Local.Ani == ResolveAni(WalkAni))
            {
                SetLocalAni(IdleAni);
            }
        }

        // Set before the players update so sounds started this frame use the current position.
        _sounds.ListenerPosition = Local.Position;

        Local.Update(delta, _gans, _sounds);
        foreach (var remote in _remotes.Values)
        {
            remote.Update(delta, _gans, _sounds);
        }

        SyncToServer(delta);
        // Runs every frame; the gate inside it keeps this from sending unless the ani or params
        // changed.
        SyncAniToServer();
    }

    /// <summary>Pins every player's overlay widgets to their screen
    /// positions. Called once per frame after <c>Gum.Update</c>, which
    /// resets each widget's X/Y.</summary>
    public void PositionOverlays(Vector2 cameraOffsetPx, float zoom)
    {
        Local.PositionOverlays(cameraOffsetPx, zoom);
        foreach (var remote in _remotes.Values)
        {
            remote.PositionOverlays(cameraOffsetPx, zoom);
        }
    }

    /// <summary>Draws every player's nick tag, the local player's last so it
    /// is on top.</summary>
    public void DrawNameTags(SpriteBatch spriteBatch)
    {
        foreach (var remote in _remotes.Values)
            remote.DrawNameTag(spriteBatch);
        // Drawn last so the local nick ends up on top.
        Local.DrawNameTag(spriteBatch);
    }

    /// <summary>Adds every player's depth entry, sorted by the character pass
    /// together with the other world content; the local player comes
    /// last.</summary>
    public void CollectCharacters(List<Rendering.CharacterDepth> into)
    {
        // into.Count gives each entry its insertion index, so remotes come before the local
        // player.
        foreach (var remote in _remotes.Values)
            into.Add(new(remote.Position.Y, into.Count, remote, null));
        into.Add(new(Local.Position.Y, into.Count, Local, null));
    }

    /// <summary>Draws one player's visual; called by the character
    /// pass.</summary>
    public void DrawCharacter(SpriteBatch spriteBatch, Player player) => player.Draw(spriteBatch, _gans);

    private bool MoveLocal(KeyboardState keys, float delta)
    {
        var direction = Vector2.Zero;
        if (keys.IsKeyDown(Keys.Up))
            direction.Y -= 1;
        if (keys.IsKeyDown(Keys.Down))
            direction.Y += 1;
        if (keys.IsKeyDown(Keys.Left))
            direction.X -= 1;
        if (keys.IsKeyDown(Keys.Right))
            direction.X += 1;

        if (direction == Vector2.Zero)
            return false;

        // Normalizing keeps diagonals from being faster: both keys move about 4.24 tiles/s per
        // axis instead of 6.
        direction.Normalize();
        // At 60 fps: 6 × 1/60 = 0.1 tiles per frame along the pressed direction.
        var step = direction * Player.Speed * delta;

        // Each axis moves on its own so the player slides along walls, and a
        // player whose footprint is already blocked may move freely to get
        // out.
        var startBlocked = FootprintBlocked(Local.Position.X, Local.Position.Y);
        // The footprint stays fully inside the level. With a width of 64 and a size of 2, X stays
        // in [0, 62].
        var clampedX = MathHelper.Clamp(Local.Position.X + step.X, 0, _levelWidth - Player.SizeTiles);
        // X is tested at the old Y and Y at the new X, so one axis can still move when the other
        // is blocked.
        if (startBlocked || !FootprintBlocked(clampedX, Local.Position.Y))
            Local.Position.X = clampedX;
        var clampedY = MathHelper.Clamp(Local.Position.Y + step.Y, 0, _levelHeight - Player.SizeTiles);
        if (startBlocked || !FootprintBlocked(Local.Position.X, clampedY))
            Local.Position.Y = clampedY;

        // Facing changes even when both axes were blocked.
        Local.Direction = FacingFrom(direction, Local.Direction);
        return true;
    }

    private bool FootprintBlocked(float x, float y)
    {
        // NPC footprints block like walls; the test covers the row below the
        // anchor across the footprint width.
        if (NpcBlocked?.Invoke(x, y + 1f, Player.SizeTiles, 1f) == true)
            return true;
        // SetLevel and SetGmap leave at most one of these set. With neither set, only NPCs block.
        return _gmap?.RectBlocked(x, y + 1f, Player.SizeTiles, 1f) == true
            || _levelData?.RectBlocked(x, y + 1f, Player.SizeTiles, 1f) == true;
    }

    /// <summary>Walk-blocking against NPC footprints (x, y, width,
    /// height).</summary>
    public Func<float, float, float, float, bool>? NpcBlocked { get; set; }

    /// <summary>Moves the local player to a position with the same
    /// walk-blocking and bounds clamp as the keyboard step
    /// <c>MoveLocal</c>: a blocked start lets either axis move so a stuck
    /// player can be walked out, and the result stays inside the level with
    /// the full footprint. Direction is left untouched. Non-finite values are
    /// ignored.</summary>
    public void MoveLocalTo(float x, float y)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y))
            return;

        // Without default movement the player is placed without blocking.
        if (!DefaultMovementEnabled)
        {
            // Still clamped to the level, just without any blocking tests.
            SetLocalPosition(x, y);
            return;
        }

        var startBlocked = FootprintBlocked(Local.Position.X, Local.Position.Y);
        // Only the destination is tested, not the path to it, so a long jump can pass over walls.
        var clampedX = MathHelper.Clamp(x, 0, _levelWidth - Player.SizeTiles);
        if (startBlocked || !FootprintBlocked(clampedX, Local.Position.Y))
            Local.Position.X = clampedX;
        var clampedY = MathHelper.Clamp(y, 0, _levelHeight - Player.SizeTiles);
        if (startBlocked || !FootprintBlocked(Local.Position.X, clampedY))
            Local.Position.Y = clampedY;
    }

    /// <summary>Sets the local player's position, clamped to the level. No
    /// collision test. Non-finite values ignored.</summary>
    public void SetLocalPosition(float x, float y)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y))
            return;

        Local.Position.X = MathHelper.Clamp(x, 0, _levelWidth - Player.SizeTiles);
        Local.Position.Y = MathHelper.Clamp(y, 0, _levelHeight - Player.SizeTiles);
    }

    /// <summary>Sets the local player's facing direction without moving.</summary>
    public void SetLocalDirection(Direction direction)
    {
        Local.Direction = direction;
    }

    private void SyncToServer(float delta)
    {
        _sendTimer += delta;
        // The timer keeps growing while logged out or idle, so the first change after that is sent
        // at once.
        if (_sendTimer < SendInterval || !_loggedIn || !_network.IsConnected)
        {
            return;
        }

        // Nothing unchanged is sent, and the timer is not reset.
        if (Local.Position == _lastSentPosition && Local.Direction == _lastSentDirection)
        {
            return;
        }

        _network.Send(new PlayerMovePacket
        {
            X = Local.Position.X,
            Y = Local.Position.Y,
            Direction = Local.Direction,
        });
        _lastSentPosition = Local.Position;
        _lastSentDirection = Local.Direction;
        // Reset to 0 rather than reduced by the interval, so any leftover time is dropped.
        _sendTimer = 0;
    }

    /// <summary>Sends the local ani with its script params when either
    /// changed, so other players see it (suppressed while the connection or
    /// login are down).</summary>
    private void SyncAniToServer()
    {
        var paramsJson = Local.AniParams.Json;
        // An empty ani is never sent.
        if (!_loggedIn || !_network.IsConnected || Local.Ani.Length == 0
            || (Local.Ani == _lastSentAni && paramsJson == _lastSentAniParams))
            return;

        _network.Send(new PlayerPropsPacket
        {
            Mask = PlayerPropMask.Ani,
            Ani = Local.Ani,
            AniParamsJson = paramsJson,
        });
        _lastSentAni = Local.Ani;
        _lastSentAniParams = paramsJson;
    }

    private readonly Action<PlayerAddPacket> _onPlayerAdded;
    private readonly Action<uint> _onPlayerRemoved;
    private readonly Action<PlayerMovedPacket> _onPlayerMoved;
    private readonly Action<uint, string> _onPlayerChatChanged;
    private readonly Action<PlayerPropsChangedPacket> _onPlayerProps;
    private readonly Action<PlayerAttrPacket> _onPlayerAttr;
    private readonly Action<PlayerAttrsPacket> _onPlayerAttrs;
    private string _lastSentAni = "";
    private string _lastSentAniParams = "";
    private readonly Dictionary<string, string> _aniReplacements = new(StringComparer.Ordinal);
    /// <summary>Queued ani swaps from replacement changes; applied at the
    /// start of the next update.</summary>
    private readonly List<(string Old, string New)> _pendingAniSwaps = new();

    private void QueueAniSwap(string oldAni, string newAni)
    {
        // Swaps that would change nothing are not queued.
        if (oldAni != newAni)
            _pendingAniSwaps.Add((oldAni, newAni));
    }

    /// <summary>
    /// 64 × 64 tiles until SetLevel or SetGmap gives real bounds.
    /// </summary>
    private int _levelWidth = 64;
    private int _levelHeight = 64;

    public void SetLevel(LevelData level)
    {
        // A level and a gmap exclude each other for blocking.
        _gmap = null;
        _levelWidth = level.Width;
        _levelHeight = level.Height;
        _levelData = level;
        // Re-clamped so the player is inside the new bounds, even before the next move.
        Local.Position.X = MathHelper.Clamp(Local.Position.X, 0, _levelWidth - Player.SizeTiles);
        Local.Position.Y = MathHelper.Clamp(Local.Position.Y, 0, _levelHeight - Player.SizeTiles);
    }

    public void SetGmap(GmapContext gmap)
    {
        _gmap = gmap;
        _levelData = null;
        // A gmap's bounds come from MaxX/MaxY instead of a level size.
        _levelWidth = gmap.MaxX;
        _levelHeight = gmap.MaxY;
        Local.Position.X = MathHelper.Clamp(Local.Position.X, 0, _levelWidth - Player.SizeTiles);
        Local.Position.Y = MathHelper.Clamp(Local.Position.Y, 0, _levelHeight - Player.SizeTiles);
    }

    /// <summary>Drops every remote player on entering a level, detaching
    /// their overlays and firing <see cref="PlayerLeft"/> for each.</summary>
    public void OnLevelEntered()
    {
        // Removal happens after the loop, since clearing the map while iterating it would throw.
        foreach (var remote in _remotes.Values)
        {
            remote.DetachOverlays();
            PlayerLeft?.Invoke(remote);
        }

        _remotes.Clear();
    }

    /// <summary>Finds a loaded player (local or remote) by account name,
    /// ignoring case.</summary>
    public Player? FindByAccount(string account)
    {
        // An empty name never matches, not even a local player whose name is still empty.
        if (string.IsNullOrEmpty(account)) return null;
        if (string.Equals(Local.Name, account, StringComparison.OrdinalIgnoreCase))
            return Local;
        foreach (var p in _remotes.Values)
            if (string.Equals(p.Name, account, StringComparison.OrdinalIgnoreCase))
                return p;
        return null;
    }

    /// <summary>Ids of the loaded players, local first.</summary>
    public IEnumerable<uint> LoadedIds()
    {
        yield return Local.PlayerId;
        foreach (var id in _remotes.Keys)
            yield return id;
    }

    /// <summary>Looks up a loaded player by id (local or remote).</summary>
    public Player? Find(uint playerId)
        => playerId == Local.PlayerId ? Local
            : _remotes.TryGetValue(playerId, out var p) ? p
            : null;

    /// <summary>
    /// In tiles, like Player.Position.
    /// </summary>
    private static readonly Vector2 Spawn = new(30f, 30f);
}
