using System.Text.Json;
using GClient.Animations;
using GClient.Audio;
using GClient.Input;
using GClient.Levels;
using GClient.Networking;
using GClient.Npcs;
using GClient.Particles;
using GClient.Players;
using GClient.Projectiles;
using GClient.Rendering;
using GClient.Scripting;
using RalmeRen.Animations;
using RalmeRen.Levels;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;
using RalmeRen.Players;
using GClient.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GClient.Scenes;

/// <summary>
/// In-game scene: world render, player physics, local-player sync. Server
/// dictates which level we're in and where to spawn (via StartLevel).
/// </summary>
public sealed class GameScene : Scene
{
    private const string DefaultStartLevel = "start.glvl";
    private static readonly TimeSpan ImageSizeTimeout = TimeSpan.FromSeconds(10);

    private Level? _level;
    /// <summary>The zoned collective of the current <c>.gmap</c>, when the
    /// player is inside one (<see cref="GmapContext"/>). Non-<c>null</c> in a
    /// gmap, <c>null</c> on a plain level — the two are mutually exclusive.
    /// Mirrors GServer's <c>GameScene._gmap</c>.</summary>
    private GmapContext? _gmap;
    /// <summary>Name of the current map — a level name, or a <c>.gmap</c> when
    /// playing inside one. Exposed to scripts as <c>getMapName()</c>.</summary>
    private string _currentLevelName = "";
    private PlayerManager? _players;
    private WeaponRuntime? _weapons;
    private NpcClientManager? _npcs;
    private ProjectileClientManager? _projectiles;
    private readonly Camera _camera = new();
    private ScriptImageManager? _images;
    private TilesetCache? _tilesets;
    private FontRegistry? _fonts;
    private ParticleEmitterManager? _particles;
    private LightingSystem? _lighting;
    private GanManager? _gans;
    private SoundManager? _sounds;
    private readonly List<LightingSystem.LightSource> _lightScratch = new();
    private readonly List<CharacterDepth> _characterScratch = new();
    private ChatBar? _chatBar;
    private readonly List<(Player Player, string Text)> _pendingChats = new();
    private KeyboardState _previousKeys;
    private KeyboardState _previousScriptKeys;
    /// <summary>
    /// "PM notification" trigger: a GScript-visible
    /// <see cref="GClient.Session.ClientSession.PmNotified"/>, forwarded to
    /// <c>onTextNotified</c>. Wired in <see cref="Enter"/>, removed in
    /// <see cref="Exit"/>.
    /// </summary>
    private Action<object?>? _onPmNotified;

    private Action<string, string, WeaponFlags>? _onWeaponReady;
    private Action<string, WeaponFlags>? _onWeaponRemoved;
    private Action<ClassJoinPacket>? _onClassJoined;
    private Action<ClassLeavePacket>? _onClassLeft;
    private Action<string, string, string>? _onClientTriggered;
    private Action<string, string, string>? _onFlagChanged;
    private Action? _onFlagsReset;
    private Action<string, string>? _onCollectionReset;
    private Action<CollectionDeltaPacket>? _onCollectionChanged;
    private Action<string, string>? _onCollectionDropped;
    private Action<CollectionQueryResultPacket>? _onCollectionQueryResult;
    private Action<CollectionFetchResultPacket>? _onCollectionFetchResult;
    private Action<PaintTilePacket>? _onTilePainted;
    private Action<PaintTileTypePacket>? _onTileTypesPainted;
    private Action<LevelLinksPacket>? _onLevelLinksChanged;
    private Action<PlayerWarpPacket>? _onPlayerWarped;
    private Action<string>? _onLevelReloaded;
    private Action<NpcAddPacket>? _onNpcAdded;
    private Action<NpcPropsChangedPacket>? _onNpcProps;
    private Action<NpcTriggerClientPacket>? _onNpcTriggered;
    private Action<NpcRemovePacket>? _onNpcRemoved;
    private Action<NpcMovePacket>? _onNpcMoved;
    private Action<NpcMoveStopPacket>? _onNpcMoveStopped;
    private Action<NpcAttrPacket>? _onNpcAttr;
    private Action<PlayerAddPacket>? _onPlayerAddedNpc;
    private Action<ProjectileAddPacket>? _onProjectileAdded;
    private Action<ProjectileStopPacket>? _onProjectileStopped;
    private bool _inLink;

    // Incremented on every Enter, so a fetch still in flight when a main
    // (map-warp) link teleports us again is dropped rather than clobbering
    // the state the teleport already installed.
    private int _enterSeq;

    // "Set-use" GAni controller (ccweapon.cs setUseGraphics): watches each
    // player's/NPC's attributes and (un)layers the <useAni> GAni named by the
    // <ccsetuse> attribute. Created in Enter; nulled in Exit.
    private AttrGaniController? _attrGanis;

    // Client-side counterpart of the server's `mem journal`: periodically log
    // the JS heap and the .NET heap. Off by default — set GCLIENT_MEMSTATS to a
    // positive number (seconds between reports; 1 = every second) to turn it on.
    private static readonly double MemStatsInterval =
        double.TryParse(Environment.GetEnvironmentVariable("GCLIENT_MEMSTATS"), out var memStatsSec)
            ? memStatsSec
            : 0;
    private double _memStatsElapsed;

    public GameScene(SceneContext ctx) : base(ctx) { }

    public override void Enter()
    {
        _gans = new GanManager((name, category, onReady, onCached) =>
            Ctx.Network.Assets.Request(name, category, onReady, onCached));
        Ctx.Network.Assets.Refreshed += _gans.OnAssetRefreshed;
        _sounds = new SoundManager((name, cb) =>
            Ctx.Network.Assets.Request(name, AssetCategory.Sound, cb));

        _players = new PlayerManager(Ctx.Network, _gans, _sounds);
        _players.BeginSession(Ctx.Network.PlayerId);
        if (Ctx.Settings.Nickname.Length > 0) _players.SetLocalNick(Ctx.Settings.Nickname);
        _images = new ScriptImageManager(
            (name, cb) => Ctx.Network.Assets.Request(name, AssetCategory.Image, cb),
            (string name, out string path) => Ctx.Network.RequestBlocking(
                name, AssetCategory.Image, ImageSizeTimeout, out path));
        _tilesets = new TilesetCache((name, cb) =>
            Ctx.Network.Assets.Request(name, AssetCategory.Image, cb));
        _fonts = new FontRegistry((name, category, cb) =>
            Ctx.Network.Assets.Request(name, category, cb));
        _images.Fonts = _fonts;
        Ctx.Gui.Fonts = _fonts;
        var adapter = new WeaponRuntime.LocalPlayerAdapter(
            _players,
            () => _currentLevelName,
            // Expose the current level's *real* tileset — not a synthetic one
            // built from tile dimensions — so the script sees the true
            // tilew/tileh/tiles and its getTile lookups hit the frames this
            // client has actually loaded.
            () => _tilesets.ReplacedJson(),
            _camera);
        Ctx.Session.GamePlayer = adapter;
        _weapons = new WeaponRuntime(
            _players, adapter, Ctx.Gui, _images, _camera,
            // Version-aware route: v1-only sends are swallowed.
            p => Ctx.Network.Send(p),
            // getLevel(player) can call onLevelUpdate() to refresh the
            // cached LevelList before the first server cadence tick.
            RequestLevelUpdate,
            // Raw client map in level-local tile coordinates. This mirrors
            // GServer's 3-layer grid, including row-major accessor order and
            // falling through to lower layers for transparent tiles.
            GetTile,
            // scriptCollidesWithScreenMask: the static map plus the NPC bodies
            // the ccjoined carry rules block on (0.6s/game.py:2704).
            ScriptOnWall,
            TileType,
            GmapToLevel,
            LevelToGmap,
            Ctx.Network.Flags.JsonFor,
            SendClientFlag,
            Ctx.Network.Weapons.IsGranted,
            // Collections: queries resolve
            // through server round-trips the runtime correlates.
            () => Ctx.Network.Collections.ActiveMirrors,
            Ctx.Network.Collections.RecordsJsonFor,
            p => Ctx.Network.Send(p));
        // The npcserver singleton is the local id 0 in this same roster, so
        // self()/findPlayer/echoChat all resolve it unchanged, and
        // checkAttrConditions(0, key, op, value) finally finds a real provider.
        _npcs = new NpcClientManager(_gans, _sounds, _weapons,
            LevelOriginFor, OnWall);
        _weapons.AttachNpcs(_npcs);
        Ctx.Gui.CharacterResolver = (npc, id) =>
            npc ? _npcs.Find(id) : _players.Find(id);
        _weapons.AttachTilesets(_tilesets);
        // ccjoined: directional rule blocking a player's joined NPC if
        // ANY player matches. Wired through PlayerManager rather than
        // the runtime so redirect/warp-to target chains can consult
        // every known player.
        _players.NpcBlocked = (x, y, w, h) => _npcs.RectBlockedByNpc(x, y, w, h);
        _particles = new ParticleEmitterManager(_images,
            (name, cb) => Ctx.Network.Assets.Request(name, AssetCategory.Image, cb));
        _weapons.AttachParticles(_particles);
        _lighting = new LightingSystem();
        _weapons.AttachLighting(_lighting);
        _onPmNotified = s => _weapons?.TriggerPmNotification(s);
        Ctx.Session.PmNotified += _onPmNotified;
        _weapons.AttachClasses(Ctx.Network.Classes);
        _projectiles = new ProjectileClientManager(_gans, _sounds, _weapons,
            name => string.Equals(name, _currentLevelName, StringComparison.OrdinalIgnoreCase),
            OnWall,
            () => Ctx.Network.PlayerId);
        _chatBar = new ChatBar();
        _chatBar.Submitted += SubmitChat;
        _weapons.ChatSubmitted += raw => SubmitChat(ChatText.Sanitize(raw));
        // Queued instead of dispatched. Update delivers these before the script Tick.
        _players.PlayerChatted += (player, text) => _pendingChats.Add((player, text));
        _players.PlayerAniChanged += (player, _, next) =>
        {
            // Swap the animation script with the animation — before the body
            // request, so a fresh script receives the initial ani and the
            // request is async besides. No client GAni (cached or
            // vanilla) → the old keep-old-script fallback, and
            // UnloadGaniScript already dropped any stale subscriptions. The gan
            // arrives by callback, so the player's animation must still be the
            // one this callback was linked to.
            _weapons?.UnloadGaniScript(player.PlayerId);
            // The request is asynchronous, so this callback can run frames later, after further
            // ani changes or after the player has left.
            _gans.Request(next, gan =>
            {
                if (gan is null || gan.Script.Length == 0 || _weapons is null)
                    return;
                // Both checks matter. The ani may have changed again before this gan arrived, and
                // the id may now belong to a different Player object after a leave and rejoin. In
                // either case the script belongs to a stale state and is not loaded.
                if (player.Ani != next || _players.Find(player.PlayerId) is not { } current
                    || !ReferenceEquals(current, player))
                {
                    return;
                }
                _weapons.LoadGaniScript(player.PlayerId, next, gan.Script,
                    player.AniParams.Json);
            });
        };
        _players.PlayerAniParamsChanged += player =>
            _weapons?.SetGaniScriptParams(player.PlayerId, player.AniParams.Json);
        // Per-player animation scripts: the join/leave half the ani-change hook
        // above lacks — without it a departed player's <aniscript> instance
        // (and its client-action subscriptions) lingers for the session.
        _players.PlayerLeft += player =>
        {
            _weapons?.UnloadGaniScript(player.PlayerId);
            _weapons?.ForgetPlayerHandle(player.PlayerId);
        };
        // Set-use GAnis (ccweapon.cs setUseGraphics): the <ccsetuse> attribute
        // names a GAni layered over the wearer's own while the attribute is
        // non-zero.
        _attrGanis = new AttrGaniController(_gans, () => _weapons,
            o => o.IsNpc ? _npcs.Find(o.Id) : _players.Find(o.Id));
        _players.PlayerAttrsChanged += p =>
            _attrGanis.Sync(new GaniOwner(false, p.PlayerId), p, p.Attrs);
        // PlayerLeft has a second handler above, and both run: one unloads the player's ani
        // script, this one removes its set-use GAni.
        _players.PlayerLeft += p =>
            _attrGanis.Remove(new GaniOwner(false, p.PlayerId), p);
        _npcs.NpcAttrsChanged += n =>
            _attrGanis.Sync(new GaniOwner(true, n.Id), n, n.Attributes.Values);
        _npcs.NpcGone += n =>
            _attrGanis.Remove(new GaniOwner(true, n.Id), n);
        _onWeaponReady = (name, js, flags) =>
        {
            // Only this layer's weapons (18.2/18.3).
            if (flags != WeaponFlags.Default) return;
            try { _weapons?.LoadWeapon(name, js); }
            catch (Exception e) { Console.WriteLine($"[weapon] '{name}' failed to load: {e.Message}"); }
        };
        _onWeaponRemoved = (name, flags) =>
        {
            if (flags != WeaponFlags.Default) return;
            // Remove this weapon's classes from the live NPC state, not
            // just from the roster — a removed weapon's contribution must
            // stop applying. Idempotent: a weapon
            // whose classes were never joined simply removes nothing.
            _weapons?.ForgetWeaponClassState(name);
            // The resets below run whether or not a script was actually unloaded.
            if (_weapons is not null && _weapons.UnloadScript(name))
                Console.WriteLine($"[weapon] '{name}' unloaded.");
            // Script-set local state dies with the script without wire
            // packets of its own, so force movement, camera focus and
            // ambient light back to the vanilla defaults.
            _players.DefaultMovementEnabled = true;
            _camera.ResetFocus();
            _lighting.ResetAmbient();
        };
        _onClientTriggered = (scriptType, name, paramsJson) =>
        {
            if (!string.Equals(scriptType, "weapon", StringComparison.OrdinalIgnoreCase))
            {
                // Legacy GraalScript type — logged, no script isolate exists.
                Console.WriteLine($"[weapon] triggerClient with unknown type '{scriptType}'; dropped.");
                return;
            }
            if (_weapons is null)
            {
                Console.WriteLine($"[weapon] triggerClient for '{name}' before any weapon loaded; dropped.");
                return;
            }
            // Unknowns are dropped silently by the runtime (ccweapon.cs:4218
            // ignores unknown weapon names the same way).
            _weapons.TriggerClientAction(name, paramsJson);
        };
        _onFlagChanged = (scope, name, json) => _weapons?.ApplyFlagDelta(scope, name, json);
        _onFlagsReset = () => _weapons?.ReseedFlags();
        // Collections. A reset or
        // post-drop reauthorization reseeds the local mirror; deltas and
        // drops arrive pre-filtered by the server.
        _onCollectionReset = (name, scope) => _weapons?.ReseedCollection(name, scope);
        _onCollectionChanged = delta => _weapons?.ApplyCollectionDelta(delta);
        _onCollectionDropped = (name, scope) => _weapons?.DropCollection(name, scope);
        // Query results settle the script's pending waitFor continuations.
        _onCollectionQueryResult = result => _weapons?.SettleCollectionQuery(result);
        _onCollectionFetchResult = result => _weapons?.SettleCollectionFetch(result);
        _onPlayerWarped = warp =>
        {
            // Same level, !reenter: a repositioning add — no re-entry, keeps
            // sparring partners in sync (PlayerWarpPacket.Reenter).
            if (!warp.Reenter && string.Equals(warp.Level, _currentLevelName,
                    StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"[level] Server moved us to ({warp.X},{warp.Y}).");
                _players.SetLocalPosition(warp.X, warp.Y);
                return;
            }
            // In a gmap _currentLevelName holds the gmap name, so a warp naming a member does not
            // take the shortcut above and re-enters through EnterLevel.
            Console.WriteLine($"[level] Server warped us to '{warp.Level}' ({warp.X},{warp.Y}).");
            EnterLevel(warp.Level, new Vector2(warp.X, warp.Y));
        };
        _onLevelReloaded = levelName =>
        {
            if (string.Equals(levelName, _currentLevelName, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"[level] '{levelName}' changed on the server; hot-reloading.");
                // Don't pass a spawn: the local player is already standing
                // somewhere plausible, and re-resolving their position would
                // teleport them.
                EnterLevel(_currentLevelName);
            }
            // A .gmap member's LevelBoard just changed on the server. Re-request
            // the cell. Evict the in-memory copy
            // first — OnAssetRefreshed already rewrote the disk file, so a
            // direct Request would be a silent cache hit serving the old bytes
            // — and drop any NPCs that were derived from it so the re-entry's
            // WeaponObject seeding can't resurrect stale copies.
            else if (_gmap is not null
                     && _gmap.Map.TryFind(levelName, out int memberCx, out int memberCy))
            {
                Console.WriteLine(
                    $"[gmap] Member '{levelName}' changed on the server; re-requesting its cell.");
                _gmap.DropCached(levelName);
                _npcs.OnMemberLevelLeft(levelName);
                // Only a cell that was loaded or is in the current window is fetched again. Any
                // other member was just evicted from the cache and loads fresh when the window
                // reaches it.
                if (_gmap.Loaded.ContainsKey((memberCx, memberCy))
                    || InWindow(_gmap, (memberCx, memberCy)))
                {
                    RequestMemberCell((memberCx, memberCy), levelName);
                }
            }
        };
        _onTilePainted = paint =>
        {
            if (LevelDataFor(paint.LevelName) is not { } data) return;
            if (paint.Layer >= data.Layers.Count || paint.X >= data.Width || paint.Y >= data.Height) return;
            // Vanilla accepts tile ids up to the loaded tileset's max tile
            // and rejects the rest; 65535 is the
            // undefined -1 "erase to transparent" sentinel.
            if (paint.TileId != 65535 && paint.TileId >= data.MaxTileId((int)paint.Layer))
                return;
            data.SetTile((int)paint.Layer, (int)paint.X, (int)paint.Y, paint.TileId);
            Console.WriteLine($"[tile] {paint.LevelName} L{paint.Layer} ({paint.X},{paint.Y}) = {paint.TileId}");
        };
        _onLevelLinksChanged = update =>
        {
            // Drop out-of-bounds links before applying, for the same reason
            // ApplyLevelData filters them at install time (commit 2bdea15):
            // a link whose X exceeds this client's width wraps mod 64 and
            // would fire warpto on the wrong row every frame, not just once.
            if (LevelDataFor(update.LevelName) is not { } data) return;
            data.Links = update.Links.FindAll(l => l.IsValidIn(data.Width, data.Height));
            // A freshly-rebuilt link the player is already standing on must not
            // count as a fresh edge (else the loop below needs a step off and
            // back on); _inLink records that "on" state without firing a warp.
            _inLink = true;
        };
        _onTileTypesPainted = paint =>
        {
            if (LevelDataFor(paint.LevelName) is not { } data) return;
            // The whole rectangle must fit, and a paint that overhangs the edge is dropped
            // entirely rather than clipped. With Width 64, X 60 and W 5, 60 + 5 = 65 > 64, so
            // nothing is applied.
            if (paint.X + paint.W > data.Width || paint.Y + paint.H > data.Height) return;
            // Collision grid trimmed to nothing (0x26);
            // rebuild in memory as the server does, full-walkable first.
            if (data.Collision.Length == 0)
            {
                data.Collision = new byte[data.Width * data.Height];
                Array.Fill(data.Collision, (byte)1);
            }
            for (int yy = 0; yy < paint.H; yy++)
                for (int xx = 0; xx < paint.W; xx++)
                {
                    // Types is row-major with stride W. For W = 3, the cell at column 2 of row 1
                    // is Types[1 * 3 + 2] = Types[5].
                    byte t = paint.Types[yy * paint.W + xx];
                    if (t != 0) // 0 = leave alone
                        data.SetCollision(paint.X + xx, paint.Y + yy, t);
                }
        };
        // Each NPC add receives a snapshot of the local player as it stands at that moment.
        _onNpcAdded = add => _npcs.HandleAdd(add, new WeaponRuntime.PlayerSnapshot(_players.Local));
        _onNpcProps = props => _npcs.HandleProps(props);
        _onNpcTriggered = trigger => _npcs.HandleClientTrigger(trigger);
        _onNpcRemoved = remove => _npcs.HandleRemove(remove.NpcId);
        _onNpcMoved = move => _npcs.HandleMove(move);
        _onNpcMoveStopped = stop => _npcs.HandleMoveStop(stop);
        _onNpcAttr = attr => _npcs.HandleAttr(attr);
        _onProjectileAdded = add => _projectiles.HandleAdd(add);
        _onProjectileStopped = stop => _projectiles.HandleStop(stop);
        _onPlayerAddedNpc = add =>
        {
            // onPlayerEnters for the "npc" group (ccweapon.cs:10879,
            // :11094): a roster player adding during
            // play is a player entering this client's level. Their own
            // join is not in `players` yet at the initial enter — that
            // is the arrival snapshot, not an event.
            if (_weapons is null) return;
            var p = _players.Find(add.PlayerId);
            if (p is not null)
                _weapons.TriggerGroupEvent("npc", "onPlayerEnters",
                    new WeaponRuntime.PlayerSnapshot(p));
        };
        _onClassJoined = join =>
        {
            // One roster, two states: weapon
            // class state and NPC class state are symmetric mutations on
            // the same roster — a mutation of one never touches the other.
            if (join.TargetKind == ClassTargetKind.Weapon)
                _weapons?.HandleWeaponClassMembership(join.WeaponName, join.ClassName, true);
            else
                _npcs?.HandleClassJoin(join);
        };
        _onClassLeft = leave =>
        {
            if (leave.TargetKind == ClassTargetKind.Weapon)
                _weapons?.HandleWeaponClassMembership(leave.WeaponName, leave.ClassName, false);
            else
                _npcs?.HandleClassLeave(leave);
        };
        Ctx.Network.Weapons.WeaponReady += _onWeaponReady;
        Ctx.Network.Weapons.WeaponRemoved += _onWeaponRemoved;
        Ctx.Network.ClassJoined += _onClassJoined;
        Ctx.Network.ClassLeft += _onClassLeft;
        Ctx.Network.NpcAdded += _onNpcAdded;
        Ctx.Network.NpcPropsChanged += _onNpcProps;
        Ctx.Network.NpcClientTriggered += _onNpcTriggered;
        Ctx.Network.NpcRemoved += _onNpcRemoved;
        Ctx.Network.NpcMoved += _onNpcMoved;
        Ctx.Network.NpcMoveStopped += _onNpcMoveStopped;
        Ctx.Network.NpcAttrChanged += _onNpcAttr;
        Ctx.Network.ProjectileAdded += _onProjectileAdded;
        Ctx.Network.ProjectileStopped += _onProjectileStopped;
        Ctx.Network.PlayerAdded += _onPlayerAddedNpc;
        Ctx.Network.ClientTriggered += _onClientTriggered;
        Ctx.Network.FlagChanged += _onFlagChanged;
        Ctx.Network.FlagsReset += _onFlagsReset;
        Ctx.Network.CollectionReset += _onCollectionReset;
        Ctx.Network.CollectionChanged += _onCollectionChanged;
        Ctx.Network.CollectionDropped += _onCollectionDropped;
        Ctx.Network.CollectionQueryResult += _onCollectionQueryResult;
        Ctx.Network.CollectionFetchResult += _onCollectionFetchResult;
        Ctx.Network.TilePainted += _onTilePainted;
        Ctx.Network.TileTypesPainted += _onTileTypesPainted;
        Ctx.Network.LevelLinksChanged += _onLevelLinksChanged;
        Ctx.Network.PlayerWarped += _onPlayerWarped;
        Ctx.Network.LevelReloaded += _onLevelReloaded;
        // An empty StartLevel from the server falls back to DefaultStartLevel. The spawn
        // coordinates are passed as given either way.
        var startLevel = Ctx.Network.StartLevel.Length > 0 ? Ctx.Network.StartLevel : DefaultStartLevel;
        EnterLevel(startLevel, new Vector2(Ctx.Network.StartX, Ctx.Network.StartY));
    }

    /// <summary>
    /// Client-local v2.1 command set:
    /// /setnick, /sethead, /setbody, /setcolor. They set the local player's
    /// appearance and are echoed to attached GScripts as a local (not
    /// received) chat — GS2 Player.cs:2676-2731 / Networking.cs:2573.
    /// Head/body names are stored verbatim: the server NUL-truncates and,
    /// only for a name containing '.', resolves against its image cache and
    /// falls back to default.txt when the image is unavailable.
    /// </summary>
    private bool TrySetNickCommand(string text)
    {
        if (!text.StartsWith("setnick", StringComparison.OrdinalIgnoreCase)) return false;
        // Must be exactly /setnick or /setnick <nick>, not /setnickfoo
        // (Player.cs:2681-2683).
        if (text.Length > 7 && text[7] != ' ') return false;
        // The argument keeps its separating space: "setnick Bob" passes " Bob" to Sanitize, and a
        // bare "setnick" passes an empty string.
        var nick = PlayerNick.Sanitize(text.Substring(7, text.Length - 7));
        _players!.SetLocalNick(nick);
        // Unconditionally show the name tag for a moment (Player.cs:2661-2675)
        _players.Local.ShowNameTag();
        // Saves the nick as stored on the local player after sanitizing, not the typed text.
        Ctx.Settings.Nickname = _players.Local.Nick;
        Ctx.Settings.Save();
        return true;
    }

    private bool TrySetAppearanceCommand(string text)
    {
        bool head = TryStripCommand(text, "sethead", out var arg);
        if (!head && !TryStripCommand(text, "setbody", out arg)) return false;
        arg = arg.Trim();
        // A name that isn't an image file falls back to no change
        // (Player.cs:2697-2706); names are NUL-truncated at 223 chars.
        // Vanilla has no explicit empty case: "/sethead" (no argument)
        // passes "" through to LoadImage (Player.cs:2690-2731) — there is
        // no "reset to default" syntax. Match that: an empty argument is
        // passed through unchanged.
        if (arg.Length > 0 && !arg.Contains('.')) return true;
        if (head) _players!.SetLocalHead(arg);
        else _players!.SetLocalBody(arg);
        return true;
    }

    private bool TrySetColorCommand(string text)
    {
        if (!TryStripCommand(text, "setcolor", out var arg)) return false;
        // At most two parts: "setcolor 2 red" gives ["2", "red"], and everything after the slot
        // stays in the colour part. The method returns true whether or not parsing succeeds, so a
        // malformed colour is consumed without any change.
        var parts = arg.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        Rgb rgb = default;
        if (parts.Length == 2
            && PlayerColors.TryParseSlot(parts[0], out int slot)
            && PlayerColors.TryParseColor(parts[1], out rgb))
        {
            _players!.SetLocalColor(slot, rgb);
        }
        return true;
    }

    /// <summary>"/cmd" or "/cmd&nbsp;&lt;arg&gt;" (case-insensitive); argument empty when there is none.</summary>
    private static bool TryStripCommand(string text, string command, out string argument)
    {
        argument = "";
        if (!text.StartsWith(command, StringComparison.OrdinalIgnoreCase)) return false;
        // The command must end the text or be followed by a space. "sethead" gives "", "sethead
        // a.png" gives "a.png", and "setheadx" is not a match.
        if (text.Length > command.Length && text[command.Length] != ' ') return false;
        if (text.Length > command.Length) argument = text[(command.Length + 1)..];
        return true;
    }

    public override void Exit()
    {
        if (_onWeaponReady is not null) Ctx.Network.Weapons.WeaponReady -= _onWeaponReady;
        if (_onWeaponRemoved is not null) Ctx.Network.Weapons.WeaponRemoved -= _onWeaponRemoved;
        if (_onClassJoined is not null) Ctx.Network.ClassJoined -= _onClassJoined;
        if (_onClassLeft is not null) Ctx.Network.ClassLeft -= _onClassLeft;
        if (_onNpcAdded is not null) Ctx.Network.NpcAdded -= _onNpcAdded;
        if (_onNpcProps is not null) Ctx.Network.NpcPropsChanged -= _onNpcProps;
        if (_onNpcTriggered is not null) Ctx.Network.NpcClientTriggered -= _onNpcTriggered;
        if (_onNpcRemoved is not null) Ctx.Network.NpcRemoved -= _onNpcRemoved;
        if (_onNpcMoved is not null) Ctx.Network.NpcMoved -= _onNpcMoved;
        if (_onNpcMoveStopped is not null) Ctx.Network.NpcMoveStopped -= _onNpcMoveStopped;
        if (_onNpcAttr is not null) Ctx.Network.NpcAttrChanged -= _onNpcAttr;
        if (_onProjectileAdded is not null) Ctx.Network.ProjectileAdded -= _onProjectileAdded;
        if (_onProjectileStopped is not null) Ctx.Network.ProjectileStopped -= _onProjectileStopped;
        if (_onPlayerAddedNpc is not null) Ctx.Network.PlayerAdded -= _onPlayerAddedNpc;
        if (_onClientTriggered is not null) Ctx.Network.ClientTriggered -= _onClientTriggered;
        if (_onFlagChanged is not null) Ctx.Network.FlagChanged -= _onFlagChanged;
        if (_onFlagsReset is not null) Ctx.Network.FlagsReset -= _onFlagsReset;
        if (_onCollectionReset is not null) Ctx.Network.CollectionReset -= _onCollectionReset;
        if (_onCollectionChanged is not null) Ctx.Network.CollectionChanged -= _onCollectionChanged;
        if (_onCollectionDropped is not null) Ctx.Network.CollectionDropped -= _onCollectionDropped;
        if (_onCollectionQueryResult is not null) Ctx.Network.CollectionQueryResult -= _onCollectionQueryResult;
        if (_onCollectionFetchResult is not null) Ctx.Network.CollectionFetchResult -= _onCollectionFetchResult;
        if (_onTilePainted is not null) Ctx.Network.TilePainted -= _onTilePainted;
        if (_onTileTypesPainted is not null) Ctx.Network.TileTypesPainted -= _onTileTypesPainted;
        if (_onLevelLinksChanged is not null) Ctx.Network.LevelLinksChanged -= _onLevelLinksChanged;
        if (_onPlayerWarped is not null) Ctx.Network.PlayerWarped -= _onPlayerWarped;
        if (_onLevelReloaded is not null) Ctx.Network.LevelReloaded -= _onLevelReloaded;
        if (_onPmNotified is not null) Ctx.Session.PmNotified -= _onPmNotified;
        // Pairs with the subscription at the top of Enter. The null-forgiving use assumes Exit
        // always follows an Enter.
        Ctx.Network.Assets.Refreshed -= _gans!.OnAssetRefreshed;
        // Drop the binding before disposing, so the Gui.* singletons never
        // hold a disposed world and a subsequent scene change can't leak
        // through into it.
        Ctx.Session.GamePlayer = null;
        _chatBar?.Close();
        _npcs?.OnLevelLeft();
        _projectiles?.Clear();
        // Nulled right after disposal. The closures built in Enter call _weapons?.…, and the gan
        // callback checks for null, so a callback arriving after Exit never touches the disposed
        // runtime.
        _weapons?.Dispose();
        _weapons = null;
        _images?.Clear();
        _particles?.Clear();
        _lighting?.Dispose();
        Ctx.Gui.DestroyAll();
        Ctx.Gui.Fonts = null;
        Ctx.Gui.CharacterResolver = null;
        _fonts?.Close();
        _players!.Dispose();
        _level = null;
        _gmap = null;
        // Disposed last, after _level and _gmap are cleared.
        _tilesets?.Dispose();
    }

    public override void Update(GameTime gameTime)
    {
        // Capture before HandleChatKeys: Tab opens chat this very frame.
        bool uiTextWasFocused = Ctx.Gui.TextInputFocused;
        HandleChatKeys();
        bool uiTextFocused = Ctx.Gui.TextInputFocused;

        if (_weapons is { } weapons)
        {
            float delta = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Chat dispatch before Tick, the rest after: onPlayerChats
            // (ccscriptengine.cs:445) runs ahead of the script idle that
            // lets chat-driven pauses (setTimer coroutines) resume — same
            // ordering the .yco spawn site uses (WeaponRuntime.Tick).
            DispatchChatEvents();
            Ctx.Gui.PollPointerEvents();
            Ctx.Gui.PollTouchEvents(Ctx.Game.IsActive);
            Ctx.Gui.PollKeyboardEvents(Ctx.Game.IsActive);
            // GUI-sent buttonClicked packets, delivered synchronously from
            // script context.
            weapons.DispatchGuiEvents();
            // Rising edges since the last Tick, delivered to available script
            // hosts during this tick.
            weapons.SetInput(Ctx.Game.IsActive && !uiTextFocused
                ? PlatformInput.GetKeyboardState() : default);
            // Mouse too: the client.lastMouse* getters and pendingMouse*
            // accumulators (weapon_function_gScript_client.json:787-960).
            weapons.SetMouseInput(Ctx.Game.IsActive
                ? PlatformInput.GetMouseState() : default);
            weapons.Tick((float)gameTime.ElapsedGameTime.TotalSeconds);
            weapons.StepGuiAnimations(delta);
            LogMemStats((float)gameTime.ElapsedGameTime.TotalSeconds);
            // Key presses run after Tick.
            DispatchKeyPressed(Ctx.Game.IsActive && !uiTextFocused
                && !uiTextWasFocused);
            // onUpdate runs after the poll (ccscriptengine.cs:440): listeners
            // see key events and pendingMouse* state first. delta = seconds
            // since the last tick.
            weapons.TriggerEvent("onUpdate",
                (double)delta);
            // The "npc" group's onUpdate (ccweapon.cs:11085) — every weapon
            // that has called joinNpcClientScript.
            weapons.TriggerGroupEvent("npc", "onUpdate",
                (double)delta);
        }
        else
        {
            // With no runtime, GUI events and queued chats are discarded every frame so nothing
            // builds up to replay later.
            Ctx.Gui.DrainEvents();
            _pendingChats.Clear();
        }
        _players!.Update(gameTime, Ctx.Game.IsActive && !uiTextFocused);
        UpdateGmapWindow();
        // getNPCs/findplayer read every NPC and character this same frame
        // (WeaponRuntime.Tick) — update first so they see settled
        // positions, then overlays below draw them where they stand.
        _npcs!.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
        _projectiles!.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
        // Server-fired particle emitters: tick before
        // lighting + draw so a frame sees the just-simulated particles. The
        // client owns the run (server values untouched).
        _particles!.Update((float)gameTime.ElapsedGameTime.TotalSeconds, ViewRectPx());
        CheckLinkTouch();
        var viewport = Ctx.Game.GraphicsDevice.Viewport;
        // The camera targets Position + (1, 1), the same offset used to pick the gmap center cell.
        _camera.Update(_players.Local.Position + new Vector2(1f), viewport.Width, viewport.Height);
        // WorldText scales baked fonts to match the camera zoom, only while a
        // script holds it — see WorldText.Zoom (ccscriptengine.cs:15579-15624,
        // setFocus).
        WorldText.Zoom = _camera.AppliedZoom;
        _players.PositionOverlays(_camera.OffsetPx, _camera.AppliedZoom);
        // Head balloons track their NPC / remote player per frame (the
        // GraalScriptClient chat.js blocks), clamped into the view.
        _npcs.PositionChatBubbles(_camera.OffsetPx, _camera.AppliedZoom);
        // Lighting (server lighting commands): gather due sources before
        // the capture. Two-pass as on the server — stamping step, then a
        // blur of just that rect (ccscriptengine.cs:8252-8338).
        _lightScratch.Clear();
        // Light sources: each NPC/player with the lightsource attr adds a source at
        // its position, gated on its shareability (server at-least for
        // "Everybody", self-or-server-player for "All players") so the client
        // renders exactly what the server would have computed.
        _npcs.CollectLights(_lightScratch);
        _images!.CollectLights(_lightScratch);
        _particles.CollectLights(_lightScratch, ViewRectPx());
        _lighting!.Update(Ctx.Game.GraphicsDevice, ViewRectPx(), IsTileSolid, _lightScratch);
    }

    public override Matrix WorldTransform => _camera.Transform;

    /// <summary>
    /// Link touch-and-warp — verified against vanilla dumps: links have no
    /// level-side touch logic;
    /// the server evaluates touch (Levels.cs). Edge-detected (set
    /// _inLink on enter to avoid warps on spawn).
    /// </summary>
    private void CheckLinkTouch()
    {
        // The link probe is offset by (1, 1.5) from Position. The packet sends this zone-level
        // point, while the Contains test below uses the member-local tx/ty.
        float px = _players!.Local.Position.X + 1f;
        float py = _players.Local.Position.Y + 1.5f;
        // Links are per-member LevelBoard data in a gmap, so resolve the cell
        // the player is over and test its links in that member's coordinates.
        LevelData? links;
        float tx = px, ty = py;
        if (_gmap is not null)
        {
            // With no loaded member under the probe, links stays null and the block below clears
            // _inLink.
            links = _gmap.TryResolve(px, py, out int gcx, out int gcy, out tx, out ty)
                    && _gmap.Loaded.TryGetValue((gcx, gcy), out var lvlCell)
                        ? lvlCell.Data : null;
        }
        else
        {
            links = _level?.Data;
        }

        if (links is null || links.Links.Count == 0)
        {
            // With nothing to test, the player counts as outside. Only a later LevelLinksChanged
            // or a level entry sets _inLink back to true without sending a touch.
            _inLink = false;
            return;
        }

        bool inside = false;
        foreach (var link in links.Links)
        {
            if (!link.Contains(tx, ty)) continue;
            inside = true;
            break;
        }

        // Only the outside-to-inside edge sends. While the player stays on a link nothing more is
        // sent until they leave it.
        if (inside && !_inLink)
        {
            // Edge: entered a link — report position, server fires the warp.
            Ctx.Network.Send(new LinkTouchPacket { X = px, Y = py });
        }
        _inLink = inside;
    }

    /// <summary>
    /// GCLIENT_MEMSTATS diagnostics: one line per interval with the V8 heap
    /// (total/used) and the .NET heap. No-op unless MemStatsInterval > 0 and a
    /// weapon runtime is loaded.
    /// </summary>
    private void LogMemStats(float delta)
    {
        if (MemStatsInterval <= 0 || _weapons is null) return;
        // Time accumulates across frames and resets to 0 on each report. With a 1 s interval and
        // 16 ms frames, the line prints on the frame that crosses 1 s and the overshoot is
        // discarded.
        if ((_memStatsElapsed += delta) < MemStatsInterval) return;
        _memStatsElapsed = 0;
        // Independent of the script host: TaldeZa.JavaScriptCore's DLL has no
        // heap-stats export, so a JavaScriptCore build logs "js=n/a" (the .NET
        // GC line below is unaffected).
        var js = _weapons.GetHeapInfo();
        string jsPart = js is null
            ? "js=n/a"
            : $"v8Total={js.TotalHeapSize / 1048576.0:F1} v8Used={js.UsedHeapSize / 1048576.0:F1}";
        Console.WriteLine(
            $"[mem] {jsPart} " +
            $"scripts={_weapons.LoadedScriptCount} gcHeap={GC.GetGCMemoryInfo().HeapSizeBytes / 1048576.0:F1}");
    }

    /// <summary>
    /// onPlayerChats with the case's echo payload (GS2
    /// PlayerChatEvent.cs:51-58) — queued once per chat packet by
    /// <see cref="_players"/>' PlayerChatted hook (fires for local and
    /// remote players). The parenthesized argument form passes the two
    /// WeaponObjects and their string, which is indistinguishable from the
    /// comma form in vanilla's parser.
    /// </summary>
    private void DispatchChatEvents()
    {
        if (_pendingChats.Count == 0 || _weapons is null) return;
        // Snapshot and clear first, because a handler can queue more chats: a script's
        // ChatSubmitted reaches SubmitChat, whose /-path adds here. Those new chats wait for the
        // next frame instead of changing the list mid-loop.
        var chats = _pendingChats.ToArray();
        _pendingChats.Clear();
        foreach (var (player, text) in chats)
        {
            var snapshot = new WeaponRuntime.PlayerSnapshot(player);
            _weapons.TriggerEvent("onPlayerChats", snapshot, text);
            _weapons.TriggerGroupEvent("npc", "onPlayerChats", snapshot, text);
        }
    }

    /// <summary>
    /// onKeyPressed for every key that went down since the last frame. The
    /// previous state is always tracked, so a key held while dispatch was
    /// disabled doesn't fire once it is enabled again.
    /// </summary>
    private void DispatchKeyPressed(bool enabled)
    {
        var keys = Ctx.Game.IsActive ? PlatformInput.GetKeyboardState() : default;
        var previous = _previousScriptKeys;
        _previousScriptKeys = keys;
        if (!enabled) return;
        foreach (var key in keys.GetPressedKeys())
        {
            if (previous.IsKeyDown(key)) continue;
            string name = ClientScriptHost.ScriptKeyName(key);
            _weapons!.TriggerEvent("onKeyPressed", name);
            _weapons.TriggerGroupEvent("npc", "onKeyPressed", name);
        }
    }

    /// <summary>
    /// Sends and echoes one line of submitted text — the ChatBar callback.
    /// Vanilla behavior (gs2emu Client/PlayerControl.cs:349-382): a
    /// /setnick, /sethead, /setbody or /setcolor command is sent to the server
    /// AND echoed to attached GScripts as a local chat (the `true` parameter),
    /// so a script like weaponSetChatAndNick.gs2bc can react to the nick
    /// change. Other /-commands are swallowed, not sent (no server command
    /// parser). Everything else is sent as chat, shown locally,
    /// and echoed to scripts through the chat-events path below.
    /// </summary>
    private void SubmitChat(string text)
    {
        if (TrySetNickCommand(text)
            || TrySetAppearanceCommand(text)
            || TrySetColorCommand(text))
        {
            _players!.SetLocalChat(text, true);
        }
        else if (text.Equals("showname", StringComparison.OrdinalIgnoreCase))
        {
            // setNick command for showing the own nick tag
            _players!.Local.ShowNameTag();
        }
        else if (text.StartsWith('/'))
        {
            _pendingChats.Add((_players!.Local, text));
            Ctx.Session.DeliverLocalChat(text);
        }
        else
        {
            _players!.SetLocalChat(text, true);
        }
    }

    private void HandleChatKeys()
    {
        var keys = PlatformInput.GetKeyboardState();
        // Edges are computed and _previousKeys is advanced before the focus check. A key pressed
        // while the window is unfocused is therefore already "previous" on refocus and never
        // counts as a press.
        bool tabPressed = keys.IsKeyDown(Keys.Tab) && _previousKeys.IsKeyUp(Keys.Tab);
        bool enterPressed = keys.IsKeyDown(Keys.Enter) && _previousKeys.IsKeyUp(Keys.Enter);
        _previousKeys = keys;
        if (!Ctx.Game.IsActive) return; // a press while unfocused doesn't count

        if (!_players!.DefaultChatEnabled)
        {
            // The script layer owns the ring (sendPMAlertRing): a chat box
            // opened before the ring was taken must not out-live it.
            if (_chatBar!.IsOpen) _chatBar.Close();
            return;
        }
        if (_chatBar!.IsOpen)
        {
            if (enterPressed) _chatBar.Submit();
            else if (tabPressed) _chatBar.Close();
            // Letters arrive through SDL_StartTextInput events; typing
            // happens regardless of which window is focused.
        }
        else if (tabPressed && !Ctx.Gui.TextInputFocused)
        {
            // Focused GUI text entry outranks Tab.
            _chatBar.Open();
        }
    }

    public override void Draw(SpriteBatch spriteBatch)
    {
        var view = ViewRectPx();
        if (_gmap is { } gz)
        {
            // One member per zone cell, drawn at its tile-grid world offset.
            // Only a cell the frustum touches is drawn: off-screen member
            // draws dominate the frame on a 13-cell gmap.
            int segPxX = gz.SegW * 16, segPxY = gz.SegH * 16;
            foreach (var ((gcx, gcy), lvl) in gz.Loaded)
            {
                var cell = new Rectangle(gcx * segPxX, gcy * segPxY, segPxX, segPxY);
                if (!cell.Intersects(view)) continue;
                lvl.Draw(spriteBatch, gz.OriginPx(gcx, gcy));
            }
        }
        else
        {
            _level?.Draw(spriteBatch);
        }
        // Overhead nick tags draw under everything else, like the weapon
        // text layer the bubbles extend (GraalScriptClient input.js:175).
        if (_players!.DefaultNicksEnabled)
        {
            _players.DrawNameTags(spriteBatch);
            _npcs!.DrawNameTags(spriteBatch);
        }
        // Three image layers in GS1 process order (GlobalData
        // imagesUnderPlayer/imagesOverPlayer): under the players, among
        // the NPC graphics, among the projectiles, over everything. GUI
        // (backLayer "screen") is drawn last, under chat.
        _images!.DrawUnderPlayer(spriteBatch, view);
        _npcs!.DrawImages(spriteBatch);
        // Y-order depth: NPC graphics and player body/head cells
        // interleave per character (baddy.cs:56 vs :974).
        _characterScratch.Clear();
        _npcs.CollectCharacters(_characterScratch);
        _players.CollectCharacters(_characterScratch);
        // Equal feet: vanilla insertion order — players sit earlier in
        // baddies_copy than NPCs, and the drawStuff walk (:6220) UnShifts,
        // so the higher draw id is painted first (under) and the lower
        // last (over). List.Sort isn't stable, so equal keys must be
        // tie-broken explicitly rather than assuming insertion order.
        _characterScratch.Sort(CharacterDepth.Comparer);
        foreach (var c in _characterScratch)
        {
            if (c.Npc is { } npc) _npcs.DrawCharacter(spriteBatch, npc);
            else if (c.Player is { } p) _players.DrawCharacter(spriteBatch, p);
        }
        _projectiles!.Draw(spriteBatch);
        _images.DrawOverPlayer(spriteBatch, view);

        // Particle emitters: additive world pass over
        // the images, under the (transform-only) lighting darkness. World space.
        _particles!.Draw(spriteBatch, WorldTransform, view);

        // Lighting last: it darkens the map and adds its own additive pass
        // (server imagehalo.gif sprites around sources, ccscriptengine.cs
        // :8224-8250) — the server composites sources around the GUI
        // element stack, so a GUI drawn here keeps its server-side
        // positions.
        _lighting!.Draw(spriteBatch, WorldTransform);
    }

    public override void DrawScreen(SpriteBatch spriteBatch)
    {
        var viewport = Ctx.Game.GraphicsDevice.Viewport.Bounds;
        // Always drawn, even with an empty image layer: its chrome draws
        // also clean up the GUI auto-animation popups.
        _images!.DrawScreen(spriteBatch, viewport);
    }

    private Rectangle ViewRectPx()
    {
        var vp = Ctx.Game.GraphicsDevice.Viewport;
        float zoom = _camera.AppliedZoom;
        // The offset floors and the size rounds up plus 1, so a partly visible pixel column at
        // either edge is still inside. An 800x600 viewport at zoom 2 gives 401x301 world pixels.
        return new Rectangle(
            (int)MathF.Floor(_camera.OffsetPx.X),
            (int)MathF.Floor(_camera.OffsetPx.Y),
            (int)MathF.Ceiling(vp.Width / zoom) + 1,
            (int)MathF.Ceiling(vp.Height / zoom) + 1);
    }

    private void RequestLevelUpdate() => Ctx.Network.Send(new UpdateLevelPacket());

    private void SendClientFlag(string name, string json)
    {
        // "Everybody" trust model over a v1 link.
        Ctx.Network.Flags.Apply("client", name, json);
        // Applied to the local flag store first, then sent. A null value goes over the wire as an
        // empty string.
        Ctx.Network.Send(new SetPlayerFlagPacket { Name = name, ValueJson = json ?? "" });
    }

    private double GetTile(int layer, int x, int y)
    {
        // gmap mode: route to the resolved member cell; falls through to the
        // vanilla 3-layer/-1 rule (getTile/index.js setTile/index.js).
        if (_gmap is { } gz) return gz.GetTile(layer, x, y);
        // Returns -1 when there is no level, and for any out-of-range layer or coordinate.
        if (_level is null) return -1;
        var data = _level.Data;
        if (layer < 0 || layer >= data.Layers.Count
            || x < 0 || x >= data.Width || y < 0 || y >= data.Height)
        {
            return -1;
        }
        return data.GetTile(layer, x, y);
    }

    private bool OnWall(double x, double y, double w, double h)
    {
        // gmap mode: resolve the rect's far corner to the cell it is mostly
        // inside (WeaponRuntime.OnWall, getpixel.cs:692-701) and test that
        // member's collision in its own coordinates.
        if (_gmap is { } gz) return gz.RectBlocked((float)x, (float)y, (float)w, (float)h);
        // With no level loaded, every rect counts as blocked.
        return _level is null || _level.Data.RectBlocked((float)x, (float)y, (float)w, (float)h);
    }

    /// <summary>
    /// scriptCollidesWithScreenMask (ccweapon.cs:2042-2063): the static map
    /// OR any bound NPC whose body rect is in the way — the level-square
    /// scan plus the trial sprite-1 move of scriptIsTouchingModifiedPath
    /// (ccweapon.cs:1934-2041). The trial move's server-side
    /// ccNPCPushesPlayer is skipped: the client view is display state.
    /// </summary>
    private bool ScriptOnWall(double x, double y, double w, double h)
        => OnWall(x, y, w, h) || (_npcs?.RectBlockedByNpc(x, y, w, h) ?? false);

    private double TileType(double x, double y)
    {
        if (_gmap is { } gz) return gz.TileType((float)x, (float)y);
        // Returns -1 when there is no level, which IsTileSolid treats as solid.
        return _level is null ? -1 : _level.Data.TileType((float)x, (float)y);
    }

    /// <summary>Water (144..149) is walkable, so "solid" is: off-map (-1)
    /// or a wood board (22) — the setWater clip test and water_test.gs2bc
    /// (link.cs:108, :885 vs water.gs2bc mainFunc1:55).</summary>
    private bool IsTileSolid(int x, int y)
    {
        double type = TileType(x, y);
        return type < 0 || type == 22;
    }

    /// <summary>
    /// Vanilla getLevel(gmappixel) resolution, gmap mode only — mirrors
    /// gscript.cs getLevel + gmap.cs MapToLocal. toMember accepts any member
    /// whose cell is crossed (mostly, when none are: last match);
    /// member-local requests carry the exact member name. Returns the JSON
    /// payload for the script wrapper, or null (vanilla returns null).
    /// </summary>
    private string? GmapToLevel(string gmapName, double gx, double gy)
    {
        var active = _gmap;
        if (active is null
            || (gmapName.Length > 0
                && !string.Equals(gmapName, active.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        if (!active.Map.TryToLocal((float)gx, (float)gy,
                                   active.SegW, active.SegH,
                                   out var member, out _, out _, out float lx, out float ly))
        {
            return null;
        }
        // This payload uses the key level, while LevelToGmap uses levelname. Scripts receive these
        // names exactly as written.
        return JsonSerializer.Serialize(new { level = member, x = lx, y = ly });
    }

    /// <summary>gmap mode getLevel(levelname, levelpixel) — member coordinates
    /// to zone coordinates (link.cs:885).</summary>
    private string? LevelToGmap(string levelName, double x, double y)
    {
        var active = _gmap;
        // Null outside a gmap, since a plain level has no zone to convert to.
        if (active is null) return null;
        if (!active.Map.TryToGlobal(levelName, (float)x, (float)y,
                                    active.SegW, active.SegH, out float gx, out float gy))
        {
            return null;
        }
        return JsonSerializer.Serialize(new { levelname = active.Name, x = gx, y = gy });
    }

    /// <summary>The parsed data of a level this client could be mutating in
    /// response to a map packet: the current level, or the member with that
    /// name in a gmap. Null for anything else (packet refers to a level we
    /// aren't on).</summary>
    private LevelData? LevelDataFor(string levelName)
    {
        // Vanilla getLevel(levelname) semantics (gmap.cs:7180-7229): the name
        // resolves to a loaded member inside the gmap zone. Pixel coordinates
        // are the member's own ("getLevel(levelname, ...)", myio.cs:15224;
        // gscript.cs:16457).
        if (_gmap is { } gz)
        {
            // In gmap mode only members installed in Loaded resolve. A member the map knows but
            // that sits outside the window yields null, so packets for it are ignored.
            if (gz.Map.TryFind(levelName, out int gcx, out int gcy)
                && gz.Loaded.TryGetValue((gcx, gcy), out var level))
            {
                return level.Data;
            }
            return null;
        }
        return (_level is not null
                && string.Equals(levelName, _currentLevelName, StringComparison.OrdinalIgnoreCase))
            ? _level.Data : null;
    }

    /// <summary>Position all member-local world drawing (overlay text, NPC
    /// graphics, lights) adds to turn a server world anchor into member
    /// pixels: member pixel = world position − this origin, where the world
    /// anchor is "local pixel + cell origin" (setPos;
    /// gmap.cs:59-73 for the tile-grid frame). Zero here.</summary>
    private Vector2? LevelOriginFor(string levelName)
    {
        if (_gmap is { } gz)
        {
            // Unlike LevelDataFor, any member the map knows gets an origin, loaded or not.
            return gz.Map.TryFind(levelName, out int cx, out int cy)
                ? gz.OriginTiles(cx, cy)
                : null;
        }
        // On a plain level only the current name resolves, with a zero origin. Any other name
        // gives null.
        return string.Equals(levelName, _currentLevelName, StringComparison.OrdinalIgnoreCase)
            ? Vector2.Zero : null;
    }

    /// <param name="spawn">Where to place the local player once the level is
    /// in hand; null to keep the player's current position (hot-reload).</param>
    private void EnterLevel(string levelName, Vector2? spawn = null)
    {
        // A .gmap is a zoned collective — a different beast from a level, and
        // namespaced by the folder walk rather than exposed as one level's
        // SquareLevelKeys.
        if (levelName.EndsWith(".gmap", StringComparison.OrdinalIgnoreCase))
        {
            EnterGmap(levelName, spawn);
            return;
        }

        // Pre-incremented, so each call owns a distinct number that its callbacks compare against
        // the field.
        int seq = ++_enterSeq;
        Ctx.Network.Levels.Request(levelName, (data, tilesetName) =>
        {
            // A newer Enter superseded this one while the fetch was in flight
            // (a link warp or hot-reload landed first) — drop the stale level.
            if (seq != _enterSeq) return;
            // Either value missing counts as a failed load, and the current level stays in place.
            if (data is null || tilesetName is null)
            {
                Console.WriteLine($"[level] Could not load '{levelName}'.");
                return;
            }

            var level = new Level(data);
            // Build the level only once its PNG is decoded, so spawn — and any
            // warp to/from this level — resolves against its real collision.
            level.BindTilesets(_tilesets!, tilesetName, () =>
            {
                // A newer Enter started while the tilesets were decoding.
                if (seq != _enterSeq) return;
                // The TilesetCache is shared, but Level keeps a non-owning
                // (ownsTileset: false) binding to it — disposing the previous
                // Level only drops this Level's reference.
                _npcs!.OnLevelLeft();
                _projectiles!.Clear();
                // Level state switches only here, after the tilesets are bound. Until then the
                // previous level keeps drawing and colliding.
                _level = level;
                _gmap = null;
                _currentLevelName = levelName;
                _players.SetLevel(level.Data);
                _players.OnLevelEntered();
                // A null spawn (hot-reload) keeps the current position, and the packet below then
                // reports that same position.
                if (spawn.HasValue) _players.SetLocalPosition(spawn.Value.X, spawn.Value.Y);
                // ScriptPlayer.x/y is bound for the current level at enter and
                // updated as the player crosses to another level (GS1
                // player.cs setPlayerColXY)
                Ctx.Network.Send(new PlayerEnterLevelPacket
                {
                    LevelName = levelName, HasSpawn = true,
                    X = _players.Local.Position.X, Y = _players.Local.Position.Y
                });
                _inLink = true;   // assumed-in state until link poll confirms edge
            });
        });
    }

    /// <summary>
    /// Enters a .gmap: lists its folder (GetGmapInfo), fetches the tileset
    /// once, then requests the 3x3 window around the spawn member. Each
    /// arriving cell both installs into the static grid and recomputes the
    /// window.
    /// </summary>
    private void EnterGmap(string gmapName, Vector2? spawn)
    {
        int seq = ++_enterSeq;
        // Shares _enterSeq with EnterLevel, so a level entry started later also supersedes this
        // gmap entry, and the other way round.
        Ctx.Network.Levels.RequestGmap(gmapName, info =>
        {
            if (seq != _enterSeq) return;                 // superseded
            // A failed gmap listing leaves the current map as it is.
            if (info is null)
            {
                Console.WriteLine($"[gmap] Could not load '{gmapName}'.");
                return;
            }

            // A fresh context is built per entry. RequestMemberCell relies on this identity to
            // tell replies from an earlier entry apart.
            var ctx = new GmapContext(gmapName, info.Map, info.SegWidth,
                info.SegHeight, info.TilesetName, info.WindowRadius);

            // Spawn member: the cell under the supplied spawn point, else
            // under the player's current position.
            var spawnPos = spawn ?? _players!.Local.Position;
            // Uses the same +1 offset as UpdateGmapWindow, so entry and the per-frame window pick
            // the same center cell. The first UpdateGmapWindow after entry therefore sees no
            // change unless the player has moved.
            var center = ctx.CellAt(spawnPos.X + 1f, spawnPos.Y + 1f);
            // Clamped like the per-frame center. A spawn outside the map, for example cx = -1 or
            // cx = Width, starts at the nearest edge cell.
            center = new ValueTuple<int, int>(
                Math.Clamp(center.cx, 0, ctx.Map.Width - 1),
                Math.Clamp(center.cy, 0, ctx.Map.Height - 1));

            // Materialized once, so its Count seeds the counter and the loop below walks exactly
            // the same cells.
            var window = new List<(int cx, int cy)>(ctx.WindowCells(center));

            // Tileset + dimension-gated member data: one shared tileset load,
            // then the member reads. Build the window only when
            // every piece has landed.
            int outstanding = 1 + window.Count;
            void PieceDone()
            {
                // Counts down one piece per arrival. The shared tileset is the extra 1, and each
                // window cell reports once: straight away for a failed or wrong-sized member, or
                // after its own tilesets load. Nine window cells start the count at 10, and only
                // the tenth arrival builds the window. Even then it builds only if no newer Enter
                // has bumped _enterSeq in the meantime.
                if (--outstanding > 0 || seq != _enterSeq) return;
                FinishGmapEntry(ctx, center, spawn);
            }

            // This load is the 1 in outstanding.
            _tilesets!.LoadAll([info.TilesetName], PieceDone);
            foreach (var cell in window)
            {
                string memberName = ctx.Map.NameAt(cell.cx, cell.cy);
                Ctx.Network.Levels.Request(memberName, (data, _) =>
                {
                    if (data is null)
                    {
                        Console.WriteLine($"[gmap] Could not load member '{memberName}'.");
                    }
                    else if (data.Width != ctx.SegW || data.Height != ctx.SegH)
                    {
                        // Dimension check — a member is exactly
                        // one segment; anything else is a bad member, dropped.
                        Console.WriteLine(
                            $"[gmap] Member '{memberName}' is {data.Width}x{data.Height}, " +
                            $"expected {ctx.SegW}x{ctx.SegH}; dropped.");
                    }
                    else
                    {
                        // Keyed by its grid cell; to install, the member
                        // binds its own PNGs.
                        ctx.CacheData(memberName, data);
                        // This returns without calling PieceDone, because LoadAll reports this
                        // member's piece once its tilesets are decoded. Calling PieceDone here as
                        // well would count the member twice.
                        _tilesets!.LoadAll(Level.TilesetNames(data, ctx.TilesetName), PieceDone);
                        return;
                    }
                    PieceDone();
                });
            }
        });
    }

    /// <summary>Installs a freshly-entered gmap window and tells the server
    /// where the player is (PlayerEnterLevelPacket → to-level scripts fire).</summary>
    private void FinishGmapEntry(GmapContext ctx, ValueTuple<int, int> center,
                                 Vector2? spawn)
    {
        Console.WriteLine($"[gmap] Entered '{ctx.Name}': {ctx.Map.Width}x{ctx.Map.Height} " +
                          $"members of {ctx.SegW}x{ctx.SegH}, window radius {ctx.WindowRadius}, " +
                          $"tileset '{ctx.TilesetName}'.");
        // Old NPCs and projectiles are cleared before _gmap switches, so nothing from the previous
        // map carries over into this one.
        _npcs!.OnLevelLeft();
        _projectiles!.Clear();
        _level = null;
        _gmap = ctx;
        ctx.Center = center;

        // The window's cached members are already decoded (cache hits above),
        // so build their Levels synchronously rather than waiting on callbacks.
        foreach (var cell in ctx.WindowCells(center))
        {
            if (ctx.TryGetCached(ctx.Map.NameAt(cell.cx, cell.cy), out var data))
                InstallMember(ctx, cell, ctx.Map.NameAt(cell.cx, cell.cy), data);
        }
        _currentLevelName = ctx.Name;
        _players.SetGmap(ctx);
        _players.OnLevelEntered();
        if (spawn.HasValue) _players.SetLocalPosition(spawn.Value.X, spawn.Value.Y);

        Ctx.Network.Send(new PlayerEnterLevelPacket
        {
            LevelName = ctx.Name, HasSpawn = true,
            X = _players.Local.Position.X, Y = _players.Local.Position.Y
        });

        // Fetch any window member we didn't get from the cache.
        foreach (var cell in ctx.WindowCells(center))
        {
            // Members that failed, were dropped for their size, or were never cached are fetched
            // here one by one through RequestMemberCell.
            if (!ctx.Loaded.ContainsKey(cell))
                RequestMemberCell(cell, ctx.Map.NameAt(cell.cx, cell.cy));
        }

        // Recomputes the center from the placed player and returns at once if it is the same cell.
        UpdateGmapWindow();
        _inLink = true;                       // assumed-in until a poll confirms an edge
    }

    /// <summary>
    /// Chebyshev distance makes the window a square. From (2, 3) to (4, 2) the distance is max(2,
    /// 1) = 2, which is outside a radius-1 window of 3x3 cells.
    /// </summary>
    private static int Chebyshev((int cx, int cy) a, (int cx, int cy) b)
        => Math.Max(Math.Abs(a.cx - b.cx), Math.Abs(a.cy - b.cy));

    private static bool InWindow(GmapContext gmap, ValueTuple<int, int> cell)
        => Chebyshev(cell, gmap.Center) <= gmap.WindowRadius;

    /// <summary>
    /// Recomputes the zone-centred window around the local player: evicts
    /// loaded cells that left the window (static slot reverts to border,
    /// NPC instances dropped) and requests cells that entered it.
    /// </summary>
    private void UpdateGmapWindow()
    {
        if (_gmap is not { } gz) return;

        var player = _players!.Local.Position;
        var newCenter = gz.CellAt(player.X + 1f, player.Y + 1f);
        // A gmap is a bounded box of zones — it does NOT loop (vanilla
        // drops a neighbour past its edge). Off
        // the map the center clamps to the edge zone, so the player stays
        // rendered and collided on it rather than vanishing into a wrapped one.
        newCenter = new ValueTuple<int, int>(
            Math.Clamp(newCenter.cx, 0, gz.Map.Width - 1),
            Math.Clamp(newCenter.cy, 0, gz.Map.Height - 1));
        // Eviction and fetching run only when the center cell changes, so standing still costs
        // nothing per frame. A member whose fetch failed is requested again only after the center
        // moves.
        if (newCenter.cx == gz.Center.cx && newCenter.cy == gz.Center.cy) return;
        gz.Center = newCenter;

        // Evict cells that left the window.
        var leaving = new List<(int cx, int cy)>();
        foreach (var key in gz.Loaded.Keys)
        {
            if (!InWindow(gz, key)) leaving.Add(key);
        }
        foreach (var key in leaving)
        {
            gz.Loaded.Remove(key);
            _npcs!.OnMemberLevelLeft(gz.Map.NameAt(key.cx, key.cy));
        }

        // Request cells that entered the window.
        foreach (var cell in gz.WindowCells(newCenter))
        {
            if (!gz.Loaded.ContainsKey(cell))
                RequestMemberCell(cell, gz.Map.NameAt(cell.cx, cell.cy));
        }
    }

    /// <summary>Fetches a (possibly trimmed) member, decodes its tilesets, and
    /// installs it into its static cell slot — guarded against the window
    /// having moved on (or the gmap having been exited) while it was in
    /// flight.</summary>
    private void RequestMemberCell(ValueTuple<int, int> cell, string memberName)
    {
        var ctx = _gmap;
        // Pending stops a second request for a cell whose reply has not arrived yet. A cached
        // member skips the network entirely.
        if (ctx is null || ctx.Pending.Contains(cell)) return;

        if (ctx.TryGetCached(memberName, out var cached))
        {
            InstallMember(ctx, cell, memberName, cached);
            return;
        }

        ctx.Pending.Add(cell);
        Ctx.Network.Levels.Request(memberName, (data, _) =>
        {
            // Compared by reference: each gmap entry builds a new GmapContext, so a reply for an
            // exited or re-entered gmap is ignored even when the name matches. Pending is cleared
            // only after this guard, and only on the context that issued the request.
            if (!ReferenceEquals(_gmap, ctx)) return;     // exited the gmap
            ctx.Pending.Remove(cell);
            if (data is null)
            {
                Console.WriteLine($"[gmap] Could not load member '{memberName}'.");
                return;
            }
            // Same dimension gate as the entry window: a differently-sized
            // member would be clipped incorrectly by the cached tileset
            // binding, so it is dropped, never cached.
            if (data.Width != ctx.SegW || data.Height != ctx.SegH)
            {
                Console.WriteLine(
                    $"[gmap] Member '{memberName}' is {data.Width}x{data.Height}, " +
                    $"expected {ctx.SegW}x{ctx.SegH}; dropped.");
                return;
            }
            // Cached before the window check, so a member that lands after the player scrolled
            // away is still a cache hit when its cell comes back into the window.
            ctx.CacheData(memberName, data);
            if (!InWindow(ctx, cell)) return;             // scrolled past before it landed
            InstallMember(ctx, cell, memberName, data);
        });
    }

    private void InstallMember(GmapContext ctx, ValueTuple<int, int> cell,
                               string memberName, LevelData data)
    {
        var level = new Level(data);
        level.BindTilesets(_tilesets!, ctx.TilesetName, null);
        // Overwrites any Level already in the slot, which is how a re-requested member replaces
        // its old copy.
        ctx.Loaded[cell] = level;
    }

}
