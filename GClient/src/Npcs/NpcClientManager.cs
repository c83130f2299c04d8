/*
 * Keeps this client's NPCs, keyed by server id, for the levels it has loaded, and applies server
 * packets and local script writes to them. HandleAdd builds an NpcEntity, registers it, and loads
 * its client script or class halves into the WeaponRuntime before firing onPlayerEnters. Every
 * removal path (replacement, level leave, member level leave, server removal) goes through
 * RemoveEntity, which detaches chat, unloads the script and raises NpcGone. Update advances queued
 * movement with wall and NPC collision, then fires onMovementFinished for finished local segments
 * after every NPC has moved. Drawing, lighting, script prop reads and the player's blocking test
 * all iterate the same dictionary.
 */
using GClient.Animations;
using GClient.Audio;
using GClient.Rendering;
using GClient.Scripting;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;
using RalmeRen.Npcs;
using RalmeRen.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Npcs;

/// <summary>Client NPC registry; same shape as RemoteCharacterRegistry.</summary>
public sealed class NpcClientManager
{
    /// <summary>
    /// One entry per server NpcId; a repeated add for the same id replaces the previous entity
    /// rather than creating a second one.
    /// </summary>
    private readonly Dictionary<uint, NpcEntity> _npcs = new();

    private readonly GanManager _gans;
    private readonly SoundManager _sounds;
    private readonly WeaponRuntime _runtime;
    /// <summary>
    /// Maps a level name to that level's origin in tiles, or null when the level isn't loaded here;
    /// HandleAdd drops NPCs for which it returns null.
    /// </summary>
    private readonly Func<string, Vector2?> _levelOrigin;
    /// <summary>
    /// Takes an absolute rectangle (x, y, w, h) and reports whether it hits a wall; AdvanceMove
    /// combines it with RectBlockedByNpc.
    /// </summary>
    private readonly Func<double, double, double, double, bool> _onWall;

    // reused to keep client movement allocation-free
    private readonly List<NpcMoveEvent> _moveEvents = new();
    /// <summary>
    /// Ids of NPCs whose local segments finished during the current Update; cleared at the start of
    /// each Update and drained at its end.
    /// </summary>
    private readonly List<uint> _movementFinished = new();

    public NpcClientManager(
        GanManager gans,
        SoundManager sounds,
        WeaponRuntime runtime,
        Func<string, Vector2?> levelOrigin,
        Func<double, double, double, double, bool> onWall)
    {
        _gans = gans; _sounds = sounds; _runtime = runtime;
        _levelOrigin = levelOrigin; _onWall = onWall;
    }

    /// <summary>Add an NPC, loading its client.js and firing onPlayerEnters.</summary>
    public void HandleAdd(NpcAddPacket add, WeaponRuntime.PlayerSnapshot localPlayer)
    {
        var origin = _levelOrigin(add.LevelName);
        if (origin == null) return;   // we aren't in the NPC's level

        // A resync may repeat an add; replace cleanly.
        if (_npcs.Remove(add.NpcId, out var old))
        {
            // The old entity is unloaded and NpcGone is raised before the new entity with the same
            // id is built and registered.
            RemoveEntity(old);
        }

        // Position is relative to the level; OriginTiles is kept so AdvanceMove can turn it into
        // absolute coordinates for collision.
        var npc = new NpcEntity(add.NpcId)
        {
            Position = new Vector2(add.X, add.Y),
            OriginTiles = origin.Value,
            LevelName = add.LevelName,
            Image = add.Image,
            Head = add.Head,
            Body = add.Body,
            Colors = add.Colors,
            HasShape = add.HasShape,
            ShapeX = add.ShapeX,
            ShapeY = add.ShapeY,
            ShapeW = add.ShapeW,
            ShapeH = add.ShapeH,
        };

        // Self-scripted NPCs always load client.js. Class-only NPCs load
        // their class runtimes' client halves instead.
        bool hasClass = false;
        // A joined class counts only if the runtime has a client half for it; server-only classes
        // never make the NPC scripted.
        foreach (string cl in add.JoinedClasses)
            if (_runtime.HasClientClass(cl)) { hasClass = true; break; }
        // Example: ClientJs empty and JoinedClasses holding one class the runtime has no client
        // half for gives false, so no script loads and later trigger and class-leave packets for
        // this NPC are ignored.
        npc.HasClientScript = add.ClientJs.Length > 0 || hasClass;

        if (add.Ani.Length > 0) npc.SetAni(add.Ani, add.AniParamsJson);
        if (add.ShowCharacter) npc.EnableCharacter();
        npc.Blocking = add.Blocking;
        if (add.Chat.Length > 0) npc.SetChat(add.Chat);

        npc.Nick = add.Nick;
        npc.NickStyle = add.NickStyle;
        npc.Attributes.Load(add.AttrsJson, $"npc {add.NpcId}");

        // Registered before the script loads, so Find and ReadProp already return this NPC while
        // onPlayerEnters runs.
        _npcs[add.NpcId] = npc;

        if (npc.HasClientScript)
        {
            // For a class-only NPC ClientJs is empty, so an empty script is loaded under the NPC's
            // key before the classes are joined, the same order HandleClassJoin uses.
            _runtime.LoadNpcScript(add.NpcId, add.ClientJs);
            foreach (string cl in add.JoinedClasses)
                _runtime.JoinNpcClass(add.NpcId, cl);
            // Fired only after the script and all class joins are in place.
            _runtime.TriggerScriptEvent(
                WeaponRuntime.NpcScriptKey(add.NpcId),
                "onPlayerEnters",
                localPlayer);
        }

        // Raised for every add, including a replacement, so subscribers rebuild any cached
        // nameplate.
        NpcAttrsChanged?.Invoke(npc);
    }

    /// <summary>
    /// Raised when an NPC's attributes change. The game layer subscribes so
    /// its nameplate cache can drop a stale entry.
    /// </summary>
    public event Action<NpcEntity>? NpcAttrsChanged;

    /// <summary>
    /// Raised when an NPC genuinely leaves the client — removed, or its
    /// level unloaded. The game layer subscribes so a health bar can
    /// dismiss.
    /// </summary>
    public event Action<NpcEntity>? NpcGone;

    /// <summary>Apply a server attribute mutation.</summary>
    public void HandleAttr(NpcAttrPacket attr)
    {
        // Packets for ids not registered here, such as NPCs of levels this client hasn't loaded,
        // are dropped.
        if (!_npcs.TryGetValue(attr.NpcId, out var npc)) return;
        // An empty ValueJson is passed to Set as null rather than as an empty string.
        npc.Attributes.Set(attr.Name, attr.ValueJson.Length == 0 ? null : attr.ValueJson);
        NpcAttrsChanged?.Invoke(npc);
    }

    /// <summary>
    /// The registered NPC on this client, or null when it is absent — the
    /// game layer resolves its nameplates through this; a vanished NPC
    /// falls back to its snapshotted nameplate.
    /// </summary>
    public NpcEntity? Find(uint npcId)
        => _npcs.TryGetValue(npcId, out var npc) ? npc : null;

    /// <summary>Join one of the NPC's classes. Idempotent.</summary>
    public void HandleClassJoin(ClassJoinPacket join)
    {
        if (!_npcs.TryGetValue(join.NpcId, out var npc)) return;
        // A class without a client half is ignored, so a server-only class never forces a script
        // load.
        if (!_runtime.HasClientClass(join.ClassName)) return;
        // An NPC that had no script gets an empty one first; from then on HasClientScript is true,
        // so RemoveEntity will unload it.
        if (!npc.HasClientScript)
        {
            _runtime.LoadNpcScript(join.NpcId, "");
            npc.HasClientScript = true;
        }

        _runtime.JoinNpcClass(join.NpcId, join.ClassName);
    }

    /// <summary>Leave one of the NPC's classes.</summary>
    public void HandleClassLeave(ClassLeavePacket leave)
    {
        // Without a client script the NPC never joined a client class, since both HandleAdd and
        // HandleClassJoin join only scripted NPCs, so there is nothing to leave.
        if (!_npcs.TryGetValue(leave.NpcId, out var npc) || !npc.HasClientScript) return;
        _runtime.LeaveNpcClass(leave.NpcId, leave.ClassName);
    }

    /// <summary>Apply a coalesced tweak to an existing NPC's visual state.</summary>
    public void HandleProps(NpcPropsChangedPacket props)
    {
        if (!_npcs.TryGetValue(props.NpcId, out var npc)) return;
        // Any X or Y change clears the movement queue first, so Update doesn't keep stepping the
        // NPC away from the position the server just set.
        if (props.Mask.HasFlag(NpcPropMask.X) || props.Mask.HasFlag(NpcPropMask.Y))
            npc.Move.Clear();
        if (props.Mask.HasFlag(NpcPropMask.X)) npc.Position.X = props.X;
        if (props.Mask.HasFlag(NpcPropMask.Y)) npc.Position.Y = props.Y;
        if (props.Mask.HasFlag(NpcPropMask.Dir)) npc.Direction = props.Dir;
        if (props.Mask.HasFlag(NpcPropMask.Image)) npc.Image = props.Image;
        if (props.Mask.HasFlag(NpcPropMask.Chat)) npc.SetChat(props.Chat);
        if (props.Mask.HasFlag(NpcPropMask.Head)) npc.Head = props.Head;
        if (props.Mask.HasFlag(NpcPropMask.Body)) npc.Body = props.Body;
        if (props.Mask.HasFlag(NpcPropMask.Ani)) npc.SetAni(props.Ani, props.AniParamsJson);
        if (props.Mask.HasFlag(NpcPropMask.Colors)) npc.Colors = props.Colors;
        // ShowCharacter can only be switched on here; a false value in the mask changes nothing.
        if (props.Mask.HasFlag(NpcPropMask.ShowCharacter) && props.ShowCharacter)
            npc.EnableCharacter();
        // A shape write always sets HasShape true; no packet path here clears it.
        if (props.Mask.HasFlag(NpcPropMask.Shape))
        {
            npc.HasShape = true;
            npc.ShapeX = props.ShapeX;
            npc.ShapeY = props.ShapeY;
            npc.ShapeW = props.ShapeW;
            npc.ShapeH = props.ShapeH;
        }
        if (props.Mask.HasFlag(NpcPropMask.Blocking)) npc.Blocking = props.Blocking;
        if (props.Mask.HasFlag(NpcPropMask.Nick)) npc.Nick = props.Nick;
        if (props.Mask.HasFlag(NpcPropMask.NickStyle)) npc.NickStyle = props.NickStyle;
    }

    /// <summary>Server-driven movement: enqueue (1) or start-replace (0).</summary>
    public void HandleMove(NpcMovePacket move)
    {
        if (!_npcs.TryGetValue(move.NpcId, out var npc)) return;
        // Refuse the whole command: a non-finite coordinate or duration has
        // no sane interpretation, and a moving character keeps its last queue.
        if (!float.IsFinite(move.ToX) || !float.IsFinite(move.ToY) ||
            !float.IsFinite(move.Duration))
            return;
        // Negative durations are clamped to zero, e.g. -2 becomes 0. Local is false, so finishing
        // this segment never queues onMovementFinished on this client.
        var segment = new NpcMoveSegment(
            move.ToX, move.ToY, MathF.Max(0f, move.Duration),
            move.Options, Local: false);
        // Enqueue appends after the current queue; any other mode calls Start with the segment
        // instead.
        if (move.Mode == NpcMoveMode.Enqueue)
            npc.Move.Enqueue(segment);
        else
            npc.Move.Start(segment);
    }

    /// <summary>Server stop: clear movement and snap to the final position.</summary>
    public void HandleMoveStop(NpcMoveStopPacket stop)
    {
        if (!_npcs.TryGetValue(stop.NpcId, out var npc)) return;
        // The queue is cleared before the snap, so the next Update doesn't move the NPC on from
        // the stop position.
        npc.Move.Clear();
        npc.Position = new Vector2(stop.X, stop.Y);
    }

    /// <summary>Run the selected Npc.trigger<X> client handler.</summary>
    public void HandleClientTrigger(NpcTriggerClientPacket trigger)
    {
        if (!_npcs.TryGetValue(trigger.NpcId, out var npc) || !npc.HasClientScript) return;
        // An empty name means the action has no client handler, and nothing runs.
        string handler = NpcActions.HandlerNameFor(trigger.Action);
        if (handler.Length > 0)
        {
            _runtime.TriggerScriptAction(
                WeaponRuntime.NpcScriptKey(trigger.NpcId),
                handler,
                trigger.ParamsJson,
                Array.Empty<object>());
        }
    }

    /// <summary>Drop everything—the level this local session was viewing was left.</summary>
    public void OnLevelLeft()
    {
        // RemoveEntity runs for each NPC while the dictionary is only read; it is cleared once
        // after the loop.
        foreach (var npc in _npcs.Values)
        {
            RemoveEntity(npc);
        }
        _npcs.Clear();
    }

    /// <summary>Drop the NPCs of a level another connection's client left.</summary>
    public void OnMemberLevelLeft(string levelName)
    {
        // Matching ids are collected in a first pass and removed in a second, so the dictionary
        // isn't changed while it is being enumerated.
        var gone = new List<uint>();
        foreach (var (id, npc) in _npcs)
        {
            // Level names match case-insensitively, e.g. "Town" matches "town".
            if (string.Equals(npc.LevelName, levelName, StringComparison.OrdinalIgnoreCase)) gone.Add(id);
        }
        foreach (uint id in gone)
        {
            if (_npcs.Remove(id, out var npc))
            {
                RemoveEntity(npc);
            }
        }
    }

    /// <summary>Remove an NPC (a map-owned one the server took down).</summary>
    public void HandleRemove(uint npcId)
    {
        // Unknown ids are ignored.
        if (_npcs.Remove(npcId, out var npc))
        {
            RemoveEntity(npc);
        }
    }

    /// <summary>
    /// An NPC left the client: dismiss its health bar, unload its script,
    /// release its chat slot.
    /// </summary>
    private void RemoveEntity(NpcEntity npc)
    {
        npc.DetachChat();

        // Only NPCs that ever loaded a script, through HandleAdd or HandleClassJoin, have one to
        // unload.
        if (npc.HasClientScript)
        {
            _runtime.UnloadScript(WeaponRuntime.NpcScriptKey(npc.Id));
        }

        // Raised after the script is unloaded; every caller except OnLevelLeft has already taken
        // the NPC out of _npcs, and OnLevelLeft clears it right after its loop.
        NpcGone?.Invoke(npc);
    }

    /// <summary>Advance NPC movement + animation (client-side).</summary>
    public void Update(float deltaSeconds)
    {
        _movementFinished.Clear();
        foreach (var npc in _npcs.Values)
        {
            // Only moving NPCs advance position, but every NPC gets its Update for animation and
            // sound.
            if (npc.Move.IsMoving)
            {
                AdvanceMove(npc, deltaSeconds);
            }

            npc.Update(deltaSeconds, _gans, _sounds);
        }

        // Local onMovementFinished, after all movement so a handler can
        // queue the next leg without being stepped in the same frame.
        foreach (uint id in _movementFinished)
        {
            // Each id is looked up again and skipped if the NPC is no longer registered or has no
            // script. An NPC that finished two local segments in one frame appears twice and gets
            // the event twice.
            if (_npcs.TryGetValue(id, out var npc) && npc.HasClientScript)
            {
                _runtime.TriggerScriptEvent(
                    WeaponRuntime.NpcScriptKey(id),
                    "onMovementFinished");
            }
        }
    }

    /// <summary>
    /// Client-side movement of one NPC with wall collision and blocking by
    /// other NPCs. Finished local segments queue onMovementFinished.
    /// </summary>
    private void AdvanceMove(NpcEntity npc, float deltaSeconds)
    {
        // The footprint is an offset and size relative to the NPC's position, used as the
        // collision rectangle during the move.
        var foot = npc.BlockFootprint(_gans);
        var origin = npc.OriginTiles;
        float fx = foot.X, fy = foot.Y, fw = foot.W, fh = foot.H;
        float x = npc.Position.X, y = npc.Position.Y;

        _moveEvents.Clear();
        // The callback turns a candidate level-relative position into absolute coordinates.
        // Example: position (5, 3), origin (64, 0), footprint offset (0.5, 1) tests the rectangle
        // at (69.5, 4). The NPC itself is passed as except so it never blocks itself.
        npc.Move.Advance(ref x, ref y, deltaSeconds,
            (px, py) =>
            {
                float absX = px + origin.X + fx;
                float absY = py + origin.Y + fy;
                return _onWall(absX, absY, fw, fh)
                    || RectBlockedByNpc(absX, absY, fw, fh, npc);
            },
            _moveEvents);

        // The advanced position is written back even if Advance stopped short because of a
        // collision.
        npc.Position = new Vector2(x, y);
        foreach (var ev in _moveEvents)
        {
            // Facing is expected to hold a value whenever AppliesDir is set.
            if (ev.AppliesDir)
                npc.Direction = ev.Facing!.Value;
            // Only local segments queue the event; server segments are created with Local false.
            if (ev.FiresFinished && ev.Segment.Local)
                _movementFinished.Add(npc.Id);
        }
    }

    /// <summary>Draw the image-prop NPCs with image/head/body/color layers.</summary>
    public void DrawImages(SpriteBatch spriteBatch)
    {
        foreach (var npc in _npcs.Values)
        {
            // NPCs shown as characters are skipped here and drawn in depth order through
            // CollectCharacters and DrawCharacter.
            if (!npc.ShowCharacter)
                npc.Draw(spriteBatch, _gans);
        }
    }

    /// <summary>Y-sorted character depths (used when ShowCharacter).</summary>
    public void CollectCharacters(List<CharacterDepth> into)
    {
        foreach (var npc in _npcs.Values)
        {
            if (npc.ShowCharacter)
                into.Add(new CharacterDepth(npc.WorldPosition.Y, into.Count, null, npc));
        }
    }

    /// <summary>Draw one inflated NPC character in depth order.</summary>
    public void DrawCharacter(SpriteBatch spriteBatch, NpcEntity npc)
        => npc.Draw(spriteBatch, _gans);

    /// <summary>Draw each visible NPC's own nickname.</summary>
    public void DrawNameTags(SpriteBatch spriteBatch)
    {
        foreach (var npc in _npcs.Values)
            npc.DrawNameTag(spriteBatch, _gans);
    }

    /// <summary>Anchor every NPC chat bubble to its tile.</summary>
    public void PositionChatBubbles(Vector2 cameraOffsetPx, float zoom)
    {
        foreach (var npc in _npcs.Values)
            npc.PositionChat(cameraOffsetPx, zoom, _gans);
    }

    /// <summary>
    /// Apply a client-side prop write to an NPC locally. Malformed move
    /// entries are skipped; unknown props go to the NPC's light.
    /// </summary>
    public void ApplyLocalSet(uint npcId, System.Text.Json.JsonElement props)
    {
        // Unknown ids are ignored. Each property is checked for its expected JSON kind, and one of
        // the wrong kind falls through to the light in the default case.
        if (!_npcs.TryGetValue(npcId, out var npc)) return;

        foreach (var prop in props.EnumerateObject())
        {
            switch (prop.Name)
            {
                case "x" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.Number:
                    // As in HandleProps, a local x or y write clears queued movement before moving
                    // the NPC.
                    npc.Move.Clear();
                    npc.Position.X = (float)prop.Value.GetDouble();
                    break;
                case "y" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.Number:
                    npc.Move.Clear();
                    npc.Position.Y = (float)prop.Value.GetDouble();
                    break;
                case "dir" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.Number:
                    // The value is truncated to an int and masked to two bits: 6 becomes 2, 2.9
                    // becomes 2, and -1 becomes 3.
                    npc.Direction = (Direction)((int)prop.Value.GetDouble() & 3);
                    break;
                case "moves" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.Array:
                    foreach (var move in prop.Value.EnumerateArray())
                    {
                        // Each move is a four-element array [x, y, duration, options]; other
                        // shapes are skipped.
                        if (move.ValueKind != System.Text.Json.JsonValueKind.Array ||
                            move.GetArrayLength() != 4)
                            continue;
                        float mx = (float)move[0].GetDouble();
                        float my = (float)move[1].GetDouble();
                        if (!float.IsFinite(mx) || !float.IsFinite(my))
                            continue;
                        // Every entry starts from the NPC's current position, which this loop
                        // doesn't change. Options keep only the low five bits, e.g. 35 becomes 3.
                        // Local true makes a finished segment fire onMovementFinished.
                        npc.Move.Move(
                            npc.Position.X, npc.Position.Y, mx, my,
                            (float)move[2].GetDouble(),
                            (NpcMoveOptions)(byte)((int)move[3].GetDouble() & 0b11111),
                            out _,
                            local: true);
                    }
                    break;
                case "image" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.String:
                    npc.Image = prop.Value.GetString();
                    break;
                case "chat" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.String:
                    npc.SetChat(prop.Value.GetString());
                    break;
                case "nick" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.String:
                    npc.Nick = RalmeRen.Networking.Packets.PlayerNick.Sanitize(prop.Value.GetString());
                    break;
                case "nickcolor" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.String:
                    // The nick colour parses as "r,g,b"; on failure the style is left unchanged
                    // and a message is logged.
                    if (PlayerColors.TryParseColor(prop.Value.GetString(), out var nickHue))
                        npc.NickStyle = npc.NickStyle with { Color = nickHue };
                    else Console.WriteLine(
                        $"[npc] nickcolor '{prop.Value.GetString()}' is not 'r,g,b'; ignored.");
                    break;
                case "nickshadow" when prop.Value.ValueKind is System.Text.Json.JsonValueKind.True
                                                            or System.Text.Json.JsonValueKind.False:
                    npc.NickStyle = npc.NickStyle with
                    {
                        Shadow = prop.Value.ValueKind == System.Text.Json.JsonValueKind.True,
                    };
                    break;
                case "nickshadowcolor" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.String:
                    if (PlayerColors.TryParseColor(prop.Value.GetString(), out var nickShade))
                        npc.NickStyle = npc.NickStyle with { ShadowColor = nickShade };
                    else Console.WriteLine(
                        $"[npc] nickshadowcolor '{prop.Value.GetString()}' is not 'r,g,b'; ignored.");
                    break;
                case "head" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.String:
                    npc.Head = prop.Value.GetString();
                    break;
                case "body" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.String:
                    npc.Body = prop.Value.GetString();
                    break;
                case "ani" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.String:
                {
                    // aniParams is read directly from the same object, so its order relative to
                    // ani doesn't matter; a missing, non-array or empty aniParams gives "".
                    string paramsJson = props.TryGetProperty("aniParams", out var aniParams) &&
                                        aniParams.ValueKind == System.Text.Json.JsonValueKind.Array &&
                                        aniParams.GetArrayLength() > 0
                        ? aniParams.GetRawText()
                        : "";
                    npc.SetAni(prop.Value.GetString(), paramsJson);
                    break;
                }
                case "colors" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.Array:
                {
                    var colors = npc.Colors;
                    int channel = 0;
                    // Entry i targets channel i, and the channel advances even when an entry is
                    // skipped: [null, "255,0,0"] changes only channel 1.
                    foreach (var entry in prop.Value.EnumerateArray())
                    {
                        if (entry.ValueKind == System.Text.Json.JsonValueKind.String &&
                            PlayerColors.TryParseColor(entry.GetString(), out var rgb))
                            colors = colors.With(channel, rgb);
                        channel++;
                    }
                    npc.Colors = colors;
                    break;
                }
                // Only true enables the character; false is ignored, as in HandleProps.
                case "showCharacter" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.True:
                    npc.EnableCharacter();
                    break;
                case "shape" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.Array &&
                                  prop.Value.GetArrayLength() == 4:
                    npc.HasShape = true;
                    // The shape needs exactly four elements; negative width or height is clamped
                    // to zero, e.g. -3 becomes 0.
                    npc.ShapeX = (float)prop.Value[0].GetDouble();
                    npc.ShapeY = (float)prop.Value[1].GetDouble();
                    npc.ShapeW = MathF.Max(0, (float)prop.Value[2].GetDouble());
                    npc.ShapeH = MathF.Max(0, (float)prop.Value[3].GetDouble());
                    break;
                case "blocking" when prop.Value.ValueKind is System.Text.Json.JsonValueKind.True
                                                          or System.Text.Json.JsonValueKind.False:
                    npc.Blocking = prop.Value.ValueKind == System.Text.Json.JsonValueKind.True;
                    break;
                // Only true turns the NPC into a light source; nothing here turns it off.
                case "drawaslight" when prop.Value.ValueKind == System.Text.Json.JsonValueKind.True:
                    npc.IsLightSource = true;
                    break;
                // Handled inside the ani case; this no-op keeps it from reaching the light's
                // TryApply.
                case "aniParams":
                    break;   // folded into the ani case above
                default:
                    // Any other property name, or a known name with the wrong JSON kind, is
                    // offered to the NPC's light.
                    npc.Light.TryApply(prop.Name, prop.Value, "npc");
                    break;
            }
        }
    }

    /// <summary>AABB-vs-NPC-blocking-shape check, used by the player's wall test.</summary>
    public bool RectBlockedByNpc(double x, double y, double w, double h, NpcEntity? except = null)
    {
        // Returns true on the first overlapping NPC; the excepted NPC and NPCs without a world
        // block rectangle are skipped.
        foreach (var npc in _npcs.Values)
        {
            if (ReferenceEquals(npc, except)) continue;
            if (!npc.TryGetWorldBlockRect(_gans, out var rect)) continue;
            if (NpcMoveQueue.RectsOverlap((float)x, (float)y, (float)w, (float)h,
                    rect.Item1, rect.Item2, rect.Item3, rect.Item4))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Read a whitelisted NPC prop for script accessors. A missing NPC
    /// reports prop-specific defaults.
    /// </summary>
    public object? ReadProp(uint npcId, string prop)
    {
        if (!_npcs.TryGetValue(npcId, out var npc))
        {
            // A missing NPC reports 0 for numeric and light props, -2 for attrsVersion, "{}" for
            // attrsJson, and "" for everything else.
            return prop switch
            {
                "dir" or "lightintensity" or "lightradius" or "lightdir" or
                    "lightarc" or "lightmode" or "x" or "y" => (object?)0d,
                "attrsVersion" => -2d,
                "attrsJson" => "{}",
                _ => "",
            };
        }

        // Numbers are returned as doubles, dir as its integer value, and booleans as bool; any
        // other prop goes to the light, with a null read returned as "".
        return prop switch
        {
            "x" => (double)npc.Position.X,
            "y" => (double)npc.Position.Y,
            "dir" => (double)(int)npc.Direction,
            "image" => npc.Image,
            "chat" => npc.Chat,
            "nick" => npc.Nick,
            "nickcolor" => npc.NickStyle.Color.ToString(),
            "nickshadow" => npc.NickStyle.Shadow,
            "nickshadowcolor" => npc.NickStyle.ShadowColor.ToString(),
            "head" => npc.Head,
            "body" => npc.Body,
            "colors" => string.Join(";", npc.Colors.ToStrings()),
            "ani" => npc.Ani,
            "aniParamsJson" => npc.AniParams.Json,
            "blocking" => npc.Blocking,
            "attrsJson" => npc.Attributes.Json,
            "attrsVersion" => (double)npc.Attributes.Version,
            // Light reads resolve client-side.
            _ => npc.Light.Read(prop) ?? "",
        };
    }

    /// <summary>Append the drawAsLight NPCs to a lighting frame.</summary>
    public void CollectLights(List<LightingSystem.LightSource> into)
    {
        foreach (var npc in _npcs.Values)
        {
            // NPCs not flagged as lights, or whose light intensity is zero or less, add nothing to
            // the frame.
            if (!npc.IsLightSource || npc.Light.Intensity <= 0f) continue;
            into.Add(npc.Light.ToSource(npc.LightCenterWorldTiles(_gans)));
        }
    }
}
