// Stand-in for a game server: the start level, levels and a .gmap, players relayed within a level,
// link warps, chat commands that change the world ("!warp", "!paint", "!links", "!reload") or kick the
// player ("!kick"), NPCs with client scripts, projectiles, painted tiles, weapons (Default flags) and
// classes, flags, one collection ("news"), triggers and kicks.
using System.Text.Json;
using RalmeRen.Levels;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;
using RalmeRen.Players;

namespace GClient.StandIns;

public sealed class GameServer : StandInServer
{
    /// <summary>An NPC of a level, as NpcAddPacket describes it.</summary>
    private sealed record Npc(uint Id, string Level, NpcAddPacket Add);

    public const float StartX = 30, StartY = 30;
    public const string NewsCollection = "news", TipsCollection = "tips";
    /// <summary>The tips never change, so their version stays.</summary>
    private const ulong TipsVersion = 1;

    public readonly World World = new();
    private readonly List<Npc> _npcs = [];
    private readonly List<(long At, Action Run)> _timers = [];
    /// <summary>client.* flags per account, kept across sessions.</summary>
    private readonly Dictionary<string, Dictionary<string, string>> _savedFlags = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _serverFlags = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, string> _news = new(StringComparer.Ordinal);
    private ulong _newsVersion = 1;
    /// <summary>Records scripts fetch by key and the client keeps in its cache across runs.</summary>
    private readonly Dictionary<string, string> _tips = new()
    {
        ["1"] = """{"text":"Arrow keys walk"}""",
        ["2"] = """{"text":"Tab opens the chat"}""",
    };
    private uint _nextProjectile;
    private bool _guardAway;
    /// <summary>Accounts whose demo weapon has left the greeter class.</summary>
    private readonly HashSet<string> _demoLeft = new(StringComparer.OrdinalIgnoreCase);

    protected override string Tag => "game";

    public GameServer(string dataDir) : base(dataDir, "game-server.key")
    {
        foreach (var script in Content.Scripts("weapons").Values)
            Weapons[script.Name] = (script, WeaponFlags.Default);
        _news["1"] = JsonSerializer.Serialize(new { title = "The stand-in world is open", author = "staff" });
        _news["2"] = JsonSerializer.Serialize(new { title = "Try the house north of the spawn", author = "staff" });
        _serverFlags["motd"] = "\"Welcome to the stand-in game server\"";
        _npcs.Add(new Npc(1, World.StartLevel, new NpcAddPacket
        {
            NpcId = 1, LevelName = World.StartLevel, X = 24, Y = 27, Image = "sign.png",
            ClientJs = Content.Script("npcs", "sign"), HasShape = true, ShapeW = 32, ShapeH = 32,
        }));
        _npcs.Add(new Npc(2, World.StartLevel, new NpcAddPacket
        {
            NpcId = 2, LevelName = World.StartLevel, X = 36, Y = 22, ShowCharacter = true,
            Head = "head0.png", Body = "body.png", Ani = "idle", Nick = "Guard",
            ClientJs = Content.Script("npcs", "guard"), JoinedClasses = ["greeter"],
        }));
    }

    // ---- operations a test runs (posted to the loop) ----

    /// <summary>Sets a serverr flag for everyone; "" deletes it.</summary>
    public void SetServerFlag(string name, string valueJson) => Post(() =>
    {
        if (valueJson.Length == 0) _serverFlags.Remove(name); else _serverFlags[name] = valueJson;
        foreach (var c in Clients.Where(c => c.LoggedIn))
            c.Send(new ServerFlagPacket { Name = name, ValueJson = valueJson });
    });

    // ---- session ----

    protected override void OnLogin(Client c)
    {
        c.Send(new LoginResponsePacket { Success = true, PlayerId = c.Id, StartLevel = World.StartLevel, StartX = StartX, StartY = StartY });
        // Flags and collections first, so that the weapons find them when they start.
        c.Send(new FlagSnapshotPacket
        {
            ClientJson = JsonObject(SavedFlags(c.Account)),
            ClientRJson = JsonSerializer.Serialize(new { account = c.Account, id = c.Id }),
            ServerRJson = JsonObject(_serverFlags),
        });
        SendCollections(c);
        c.Send(new ClassListPacket { Classes = Classes.Values.Select(k => (k.Name, k.Hash)).ToList() });
        SendWeaponList(c);
        // The demo weapon is a member of the greeter class.
        _demoLeft.Remove(c.Account);
        c.Send(new ClassJoinPacket { TargetKind = ClassTargetKind.Weapon, WeaponName = "demo", ClassName = "greeter" });
        SetServerFlag("online", Clients.Count(o => o.LoggedIn).ToString());
    }

    protected override void OnLeft(Client c)
    {
        LeaveLevel(c);
        SetServerFlag("online", Clients.Count(o => o.LoggedIn && o != c).ToString());
    }

    protected override void OnPacket(Client c, IPacket packet)
    {
        switch (packet)
        {
            case LevelRequestPacket request: ServeLevel(c, request); break;
            case GmapRequestPacket request:
                if (!request.Name.Equals(World.GmapName, StringComparison.OrdinalIgnoreCase))
                {
                    c.Send(new LevelNotFoundPacket { Name = request.Name });
                    break;
                }
                byte[] gmap = GmapCodec.Encode(World.Gmap);
                c.Send(new GmapDataPacket
                {
                    Name = request.Name, TilesetName = Art.TilesetName, WindowRadius = 1,
                    SegWidth = World.SegSize, SegHeight = World.SegSize,
                    RawSize = (uint)gmap.Length, DeflatedData = LevelCodec.Compress(gmap),
                });
                break;
            case PlayerEnterLevelPacket enter: EnterLevel(c, enter); break;
            case PlayerMovePacket move:
                (c.X, c.Y, c.Direction) = (move.X, move.Y, move.Direction);
                Broadcast(c.Level, new PlayerMovedPacket { PlayerId = c.Id, X = c.X, Y = c.Y, Direction = c.Direction }, except: c);
                break;
            case PlayerPropsPacket props:
                if (props.Mask.HasFlag(PlayerPropMask.Ani)) (c.Ani, c.AniParamsJson) = (props.Ani, props.AniParamsJson);
                if (props.Mask.HasFlag(PlayerPropMask.Head)) c.Head = props.Head;
                if (props.Mask.HasFlag(PlayerPropMask.Body)) c.Body = props.Body;
                if (props.Mask.HasFlag(PlayerPropMask.Nick)) c.Nick = PlayerNick.Sanitize(props.Nick) is { Length: > 0 } nick ? nick : c.Account;
                if (props.Mask.HasFlag(PlayerPropMask.Colors)) c.Colors = props.Colors;
                Broadcast(c.Level, new PlayerPropsChangedPacket
                {
                    PlayerId = c.Id, Mask = props.Mask & (PlayerPropMask.Ani | PlayerPropMask.Head | PlayerPropMask.Body | PlayerPropMask.Nick | PlayerPropMask.Colors),
                    Ani = c.Ani, AniParamsJson = c.AniParamsJson, Head = c.Head, Body = c.Body, Nick = c.Nick, Colors = c.Colors,
                }, except: c);
                break;
            case PlayerChatPacket chat:
                if (WorldCommand(c, ChatText.Sanitize(chat.Text))) break;
                c.Chat = ChatText.Sanitize(chat.Text);
                Broadcast(c.Level, new PlayerChatPacket { PlayerId = c.Id, Text = c.Chat });
                break;
            case LinkTouchPacket touch:
                if (World.FindLink(c.Level, touch.X, touch.Y) is { } link)
                {
                    Console.WriteLine($"[game] {c.Account} takes the link to {link.DestLevel}");
                    c.Send(new PlayerWarpPacket { Level = link.DestLevel, X = link.DestX, Y = link.DestY, Reenter = true });
                }
                break;
            case NpcTriggerActionPacket action:
                var npc = _npcs.Where(n => n.Level.Equals(c.Level, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(n => MathF.Abs(n.Add.X - action.X) + MathF.Abs(n.Add.Y - action.Y)).FirstOrDefault();
                Console.WriteLine($"[game] {c.Account} triggers '{action.Action}' at ({action.X},{action.Y}) {action.ParamsJson}");
                if (npc is not null)
                    c.Send(new NpcTriggerClientPacket { NpcId = npc.Id, Action = "say", ParamsJson = JsonSerializer.Serialize(new[] { $"{c.Nick} did '{action.Action}'" }) });
                break;
            case SetPlayerFlagPacket flag:
                var saved = SavedFlags(c.Account);
                if (flag.ValueJson.Length == 0) saved.Remove(flag.Name);
                else saved[flag.Name] = flag.ValueJson;
                Console.WriteLine($"[game] {c.Account} client.{flag.Name} = {flag.ValueJson}");
                break;
            case CollectionQueryPacket query:
                c.Send(query.Collection != NewsCollection
                    ? new CollectionQueryResultPacket { RequestId = query.RequestId, Ok = false, Error = $"unknown collection '{query.Collection}'" }
                    : new CollectionQueryResultPacket
                    {
                        RequestId = query.RequestId, Ok = true,
                        Records = _news.Skip(Math.Max(0, query.Offset)).Take(query.Limit > 0 ? query.Limit : int.MaxValue).Select(r => (r.Key, r.Value)).ToList(),
                    });
                break;
            case CollectionFetchPacket fetch:
                IDictionary<string, string>? records = fetch.Collection switch { NewsCollection => _news, TipsCollection => _tips, _ => null };
                c.Send(records is null
                    ? new CollectionFetchResultPacket { RequestId = fetch.RequestId, Ok = false, Error = $"unknown collection '{fetch.Collection}'" }
                    : new CollectionFetchResultPacket
                    {
                        RequestId = fetch.RequestId, Ok = true, Collection = fetch.Collection, Scope = "",
                        Version = fetch.Collection == TipsCollection ? TipsVersion : _newsVersion,
                        Records = fetch.Keys.Where(records.ContainsKey).Select(k => (k, records[k])).ToList(),
                        Missing = fetch.Keys.Where(k => !records.ContainsKey(k)).ToList(),
                    });
                break;
            case UpdateLevelPacket:
                if (c.Level.Length > 0) c.Send(new LevelReloadPacket { Name = c.Level });
                break;
        }
    }

    /// <summary>
    /// Weapon calls: "shoot" fires a projectile from the player, "news" posts a record, "class"
    /// makes the demo weapon leave the greeter class or join it again; every call is echoed back to
    /// the calling weapon's onActionClientSide.
    /// </summary>
    protected override void OnTriggerServer(Client c, TriggerServerPacket trigger)
    {
        var args = JsonSerializer.Deserialize<JsonElement[]>(trigger.ParamsJson) ?? [];
        string verb = args.Length > 0 && args[0].ValueKind == JsonValueKind.String ? args[0].GetString()! : "";
        if (verb == "shoot")
        {
            float angle = c.Direction switch { Direction.Up => MathF.PI / 2, Direction.Left => MathF.PI, Direction.Down => -MathF.PI / 2, _ => 0 };
            Shoot(c.Level, c.X + 1, c.Y + 1.5f, angle, c.Id);
        }
        else if (verb == "news" && args.Length > 1)
            PutNews((_news.Count + 1).ToString(), JsonSerializer.Serialize(new { title = args[1].ToString(), author = c.Account }));
        else if (verb == "class")
        {
            bool join = _demoLeft.Remove(c.Account);
            if (!join) _demoLeft.Add(c.Account);
            Console.WriteLine($"[game] {c.Account}'s demo weapon {(join ? "joins" : "leaves")} the greeter class");
            c.Send(join
                ? new ClassJoinPacket { TargetKind = ClassTargetKind.Weapon, WeaponName = "demo", ClassName = "greeter" }
                : new ClassLeavePacket { TargetKind = ClassTargetKind.Weapon, WeaponName = "demo", ClassName = "greeter" });
        }
        c.Send(new TriggerClientPacket { ScriptType = "weapon", Name = trigger.Name, ParamsJson = JsonSerializer.Serialize<object[]>(["echo", .. args]) });
    }

    /// <summary>
    /// Chat commands for the server-driven world changes, said where the player stands:
    /// "!warp" moves the player to the middle of the level (or gmap member), "!paint" paints a blocking row two
    /// tiles below the player, "!links" lays a door three tiles to the right that leads into the
    /// house, "!reload" swaps grass and flowers in the level (or gmap member) and has it reloaded,
    /// "!kick" kicks the player who says it.
    /// </summary>
    private bool WorldCommand(Client c, string text)
    {
        if (!text.StartsWith('!') || World.Resolve(c.Level, c.X + 1, c.Y + 1.5f) is not { } at) return false;
        int x = (int)at.X, y = (int)at.Y;
        Console.WriteLine($"[game] {c.Account} says {text} in {at.Name} at ({x},{y})");
        switch (text)
        {
            case "!warp":
                // (x, y) of the level's top-left corner in the map the player is in (a gmap or the level).
                float ox = c.X + 1 - at.X, oy = c.Y + 1.5f - at.Y;
                (c.X, c.Y) = (ox + at.Data.Width / 2 - 1, oy + at.Data.Height / 2 - 1);
                c.Send(new PlayerWarpPacket { Level = c.Level, X = c.X, Y = c.Y, Reenter = false });
                return true;
            case "!paint":
                if (y + 2 >= at.Data.Height) return true;
                for (int px = Math.Max(0, x - 1); px <= Math.Min(at.Data.Width - 1, x + 1); px++)
                    Broadcast(c.Level, new PaintTilePacket { LevelName = at.Name, Layer = 0, X = (ushort)px, Y = (ushort)(y + 2), TileId = Art.Painted });
                Broadcast(c.Level, new PaintTileTypePacket { LevelName = at.Name, X = (ushort)Math.Max(0, x - 1), Y = (ushort)(y + 2), W = 3, H = 1, Types = [LevelData.BlockingType, LevelData.BlockingType, LevelData.BlockingType] });
                return true;
            case "!links":
                if (x + 5 > at.Data.Width || y < 1) return true;
                var door = new LevelLink { X = (ushort)(x + 3), Y = (ushort)(y - 1), W = 2, H = 2, DestLevel = World.HouseLevel, DestX = 15, DestY = 26 };
                at.Data.Links.RemoveAll(l => l.DestLevel == door.DestLevel && l.H == 2);
                at.Data.Links.Add(door);
                for (int i = 0; i < 4; i++)
                {
                    at.Data.SetTile(0, door.X + i % 2, door.Y + i / 2, Art.Door);
                    Broadcast(c.Level, new PaintTilePacket { LevelName = at.Name, Layer = 0, X = (ushort)(door.X + i % 2), Y = (ushort)(door.Y + i / 2), TileId = Art.Door });
                }
                Broadcast(c.Level, new LevelLinksPacket { LevelName = at.Name, Links = at.Data.Links });
                return true;
            case "!reload":
                for (int ty = 0; ty < at.Data.Height; ty++)
                    for (int tx = 0; tx < at.Data.Width; tx++)
                        if (at.Data.GetTile(0, tx, ty) is (Art.Grass or Art.Flowers) and var tile)
                            at.Data.SetTile(0, tx, ty, tile == Art.Grass ? Art.Flowers : Art.Grass);
                Broadcast(c.Level, new LevelReloadPacket { Name = at.Name });
                return true;
            case "!kick":
                Kick(c.Account, "Kicked by the !kick command.");
                return true;
        }
        return false;
    }

    protected override void OnTick()
    {
        long now = Environment.TickCount64;
        foreach (var timer in _timers.Where(t => t.At <= now).ToList())
        {
            _timers.Remove(timer);
            timer.Run();
        }
    }

    // ---- levels and players ----

    private void ServeLevel(Client c, LevelRequestPacket request)
    {
        if (!World.Levels.TryGetValue(request.Name, out var level))
        {
            c.Send(new LevelNotFoundPacket { Name = request.Name });
            return;
        }
        byte[] raw = LevelCodec.Encode(level);
        if (System.Security.Cryptography.SHA256.HashData(raw).AsSpan().SequenceEqual(request.CachedHash))
            c.Send(new LevelUpToDatePacket { Name = request.Name, TilesetName = Art.TilesetName });
        else
            c.Send(new LevelDataPacket { Name = request.Name, TilesetName = Art.TilesetName, RawSize = (uint)raw.Length, DeflatedData = LevelCodec.Compress(raw) });
    }

    private void EnterLevel(Client c, PlayerEnterLevelPacket enter)
    {
        bool sameLevel = c.Level.Equals(enter.LevelName, StringComparison.OrdinalIgnoreCase);
        if (!sameLevel) LeaveLevel(c);
        c.Level = enter.LevelName;
        if (enter.HasSpawn) (c.X, c.Y) = (enter.X, enter.Y);
        Console.WriteLine($"[game] {c.Account} enters {c.Level} at ({c.X},{c.Y})");
        // The client drops every remote player on entering, so the others are sent again.
        foreach (var other in InLevel(c.Level).Where(o => o != c))
        {
            c.Send(AddOf(other));
            if (!sameLevel) other.Send(AddOf(c));
        }
        foreach (var npc in _npcs.Where(n => n.Level.Equals(c.Level, StringComparison.OrdinalIgnoreCase)))
            c.Send(npc.Add);
        if (!c.Level.Equals(World.StartLevel, StringComparison.OrdinalIgnoreCase)) return;
        // Something to see on arrival: a painted tile with a blocking type, the guard walking and
        // greeting, and an arrow the guard shoots at the wall.
        c.Send(new PaintTilePacket { LevelName = c.Level, Layer = 0, X = 20, Y = 20, TileId = Art.Painted });
        c.Send(new PaintTileTypePacket { LevelName = c.Level, X = 20, Y = 20, W = 1, H = 1, Types = [LevelData.BlockingType] });
        _guardAway = !_guardAway;
        _npcs[1].Add.X = _guardAway ? 40 : 36;   // where later arrivals see it and arrows hit it
        Broadcast(c.Level, new NpcPropsChangedPacket { NpcId = 2, Mask = NpcPropMask.Ani, Ani = "walk" });
        Broadcast(c.Level, new NpcMovePacket { NpcId = 2, Mode = NpcMoveMode.Start, ToX = _npcs[1].Add.X, ToY = 22, Duration = 1.5f });
        // Server-driven moves raise no onMovementFinished on the client: the server sets idle itself.
        string level = c.Level;
        _timers.Add((Environment.TickCount64 + 1500, () => Broadcast(level, new NpcPropsChangedPacket { NpcId = 2, Mask = NpcPropMask.Ani, Ani = "idle" })));
        c.Send(new NpcTriggerClientPacket { NpcId = 2, Action = "say", ParamsJson = JsonSerializer.Serialize(new[] { $"Hello {c.Nick}!" }) });
        Shoot(c.Level, 36, 24, MathF.PI / 2, 0);
    }

    private void LeaveLevel(Client c)
    {
        if (c.Level.Length == 0) return;
        Broadcast(c.Level, new PlayerRemovePacket { PlayerId = c.Id }, except: c);
        c.Level = "";
    }

    /// <summary>Adds a projectile for everyone in the level and stops it where it strikes a wall or NPC.</summary>
    private void Shoot(string level, float x, float y, float angle, uint shooter)
    {
        const float Speed = 12, Lifetime = 2;
        uint id = ++_nextProjectile;
        Broadcast(level, new ProjectileAddPacket
        {
            ProjectileId = id, LevelName = level, Gan = "arrow", X = x, Y = y, Angle = angle, Speed = Speed,
            Lifetime = Lifetime, DataJson = JsonSerializer.Serialize(new { shooter }),
        });
        var (vx, vy) = ProjectileMath.VelocityFor(angle, Speed);
        World.Levels.TryGetValue(level, out var data);
        var stop = new ProjectileStopPacket { ProjectileId = id, Reason = ProjectileStopReason.Clean };
        float t = 0;
        for (; t < Lifetime; t += 0.02f)
        {
            float px = x + vx * t, py = y + vy * t;
            (stop.X, stop.Y) = (px, py);
            if (data is not null && (px < 0 || py < 0 || px >= data.Width || py >= data.Height || data.GetCollision((int)px, (int)py) == LevelData.BlockingType))
            {
                stop.Reason = ProjectileStopReason.StrikeTile;
                break;
            }
            if (_npcs.FirstOrDefault(n => n.Level == level && MathF.Abs(n.Add.X + 1 - px) < 1 && MathF.Abs(n.Add.Y + 1 - py) < 1) is { } hit && t > 0.1f)
            {
                (stop.Reason, stop.HitId) = (ProjectileStopReason.HitNpc, hit.Id);
                break;
            }
        }
        _timers.Add((Environment.TickCount64 + (long)(t * 1000), () => Broadcast(level, stop)));
    }

    /// <summary>
    /// The collections at entry: the news subscription as a snapshot, or up to date when the
    /// client announced the current version from its cache; the tips it fetched in an earlier run,
    /// up to date when the cached version is current, else the cached keys again.
    /// </summary>
    private void SendCollections(Client c)
    {
        if (c.CachedCollections.OfType<CollectionHavePacket>().Any(h => h.Collection == NewsCollection && h.Version == _newsVersion))
            c.Send(new CollectionUpToDatePacket { Collection = NewsCollection, Scope = "", Version = _newsVersion });
        else
            c.Send(new CollectionSnapshotPacket { Collection = NewsCollection, Scope = "", Version = _newsVersion, Records = _news.Select(r => (r.Key, r.Value)).ToList() });
        if (c.CachedCollections.OfType<CollectionCacheHavePacket>().FirstOrDefault(h => h.Collection == TipsCollection) is not { } tips) return;
        c.Send(tips.Version == TipsVersion
            ? new CollectionUpToDatePacket { Collection = TipsCollection, Scope = "", Version = TipsVersion }
            : new CollectionDeltaPacket
            {
                Collection = TipsCollection, Scope = "", Version = TipsVersion,
                Ops = tips.Keys.Select(k => _tips.TryGetValue(k, out var json)
                    ? new CollectionOp { Kind = CollectionOpKind.Put, Key = k, Json = json }
                    : new CollectionOp { Kind = CollectionOpKind.Remove, Key = k }).ToList(),
            });
    }

    private void PutNews(string key, string json)
    {
        _news[key] = json;
        _newsVersion++;
        foreach (var c in Clients.Where(c => c.LoggedIn))
            c.Send(new CollectionDeltaPacket
            {
                Collection = NewsCollection, Scope = "", Version = _newsVersion,
                Ops = [new CollectionOp { Kind = CollectionOpKind.Put, Key = key, Json = json }],
            });
    }

    private PlayerAddPacket AddOf(Client c) => new()
    {
        PlayerId = c.Id, Name = c.Account, X = c.X, Y = c.Y, Direction = c.Direction, Chat = c.Chat,
        Ani = c.Ani, AniParamsJson = c.AniParamsJson, Head = c.Head, Body = c.Body, Nick = c.Nick, Colors = c.Colors,
    };

    private IEnumerable<Client> InLevel(string level) =>
        Clients.Where(c => c.LoggedIn && c.Level.Length > 0 && c.Level.Equals(level, StringComparison.OrdinalIgnoreCase));

    private void Broadcast(string level, IPacket packet, Client? except = null)
    {
        foreach (var c in InLevel(level))
            if (c != except) c.Send(packet);
    }

    private Dictionary<string, string> SavedFlags(string account)
    {
        if (!_savedFlags.TryGetValue(account, out var flags))
            _savedFlags[account] = flags = new(StringComparer.Ordinal);
        return flags;
    }

    /// <summary>A JSON object of name → raw JSON values.</summary>
    private static string JsonObject(Dictionary<string, string> values) =>
        "{" + string.Join(",", values.Select(kv => JsonSerializer.Serialize(kv.Key) + ":" + kv.Value)) + "}";
}
