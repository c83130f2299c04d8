using System;
using System.Text.Json;
using GClient.Diagnostics;
using GClient.Input;
using GClient.UI;
using TaldeZa;
using TaldeZa.Engines;
using RalmeRen.Networking.Packets;
using RalmeRen.Players;
using Microsoft.Xna.Framework.Input;

namespace GClient.Scripting;

/// <summary>
/// Engine + <see cref="Dispatcher"/> state shared by the client script hosts. Keeps no store of
/// its own; scripts ride on <see cref="ScriptHost"/>.
///
/// Besides what <see cref="ScriptHost"/> provides, a script gets:
/// <list type="bullet">
///   <item><c>echo(...)</c> -- writes to the client's script log.</item>
///   <item><c>triggerServer(scriptType, scriptName, ...params)</c>.</item>
///   <item>input queries, key emulation, the <c>player</c> object and the GUI surface.</item>
/// </list>
/// Subclasses add identity (<see cref="LogTag"/>) and the server-message wiring
/// (<see cref="SendTriggerServer"/>).
/// </summary>
public abstract class ClientScriptHost : ScriptHost
{
    protected readonly GuiManager Gui;
    private readonly Func<ILocalPlayer?> _localPlayer;
    /// <summary>
    /// Until the UI loop first calls SetInput/SetMouseInput, no key or button reads as pressed and
    /// the mouse is at 0,0.
    /// </summary>
    private KeyboardState _keys;
    private MouseState _mouse;

    protected abstract string LogTag { get; }
    protected abstract void SendTriggerServer(TriggerServerPacket packet);

    // Distinguishes this host's virtual-key owners from its neighbour's ("host\nscript"):
    // VirtualKeys.ReleaseOwned targets exact strings, so two hosts must never share the key.
    private static int _nextHostId;
    /// <summary>
    /// Ids start at 1 and increase with each host created in the process.
    /// </summary>
    private readonly int _hostId = ++_nextHostId;

    protected ClientScriptHost(GuiManager gui, Func<ILocalPlayer?> localPlayer,
        Func<string, bool> hasWeapon)
        : base(ClientJsEngine.Create())
    {
        Gui = gui;
        _localPlayer = localPlayer;
        // Only the lambdas registered here read LogTag, and they run later, so the abstract member
        // is not read during construction.
        RegisterBaseApi(hasWeapon);
    }

    /// <summary>Keyboard state for keydown(); sampled by the UI loop.</summary>
    public void SetInput(KeyboardState keys) => _keys = keys;

    /// <summary>Mouse state for mousex()/mousey()/mousedown(); sampled by the UI loop.</summary>
    public void SetMouseInput(MouseState mouse) => _mouse = mouse;

    /// <summary>
    /// mousex()/mousey(): the mouse, in world tiles. The zoom lives on ILocalPlayer
    /// (ScreenToWorldTiles); without a local player, 16-pixel tiles are assumed.
    /// </summary>
    private (float X, float Y) MouseWorldTiles() =>
        _localPlayer() is { } p ? p.ScreenToWorldTiles(_mouse.X, _mouse.Y)
                                : (_mouse.X / 16f, _mouse.Y / 16f);

    /// <summary>
    /// Load-or-reload the named weapon's script, replacing any same-named one. The bundle's
    /// source name is "weapon:&lt;name&gt;@&lt;digest&gt;". No store: the client keeps no scripts.
    /// </summary>
    public virtual void LoadWeapon(string name, string js)
    {
        // Runs the UnloadScript override first, so a reloaded weapon's old key holds and GUI
        // controls are released before the new source runs.
        UnloadScript(name);
        // '.' is a valid weapon-name character, so it must not delimit the version digest.
        // onCreated runs flushed: whatever the weapon's setup enqueued goes out on return.
        var digest = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(js)))[..8];
        // The digest is the first 8 uppercase hex characters, which are the first 4 bytes of
        // SHA-256 over the UTF-8 source. '@' separates it because a name like "a.b" already
        // contains '.'.
        var owner = $"weapon:{name}@{digest}";
        // Set only while the bundle's top-level code and onCreated run, and cleared in the finally
        // block even if either throws.
        Js.SetGlobal("__currentWeapon", name);
        try
        {
            LoadBundle(name, js, owner)
                .TryInvoke("onCreated");   // optional
        }
        finally
        {
            Js.SetGlobal("__currentWeapon", null);
            // Flushes in finally, so commands queued before a throwing onCreated are still sent.
            // OnWeaponLoaded and the log line run only when loading succeeded.
            Dispatcher.Flush();
        }
        OnWeaponLoaded(name);
        Console.WriteLine($"[{LogTag}] '{name}' running.");
    }

    /// <summary>Subclass hook: per-load log lines (name, description).</summary>
    protected virtual void OnWeaponLoaded(string name) { }

    /// <summary>
    /// Also releases the keys this script's own emulateKey calls are holding: dropping a
    /// script releases what it pressed, nothing else would.
    /// </summary>
    public override bool UnloadScript(string scriptName)
    {
        // The key and GUI release below runs whether or not the base found the script, and its
        // result is returned unchanged.
        var fired = base.UnloadScript(scriptName);
        var owner = KeyOwner(scriptName);
        // Exact match: other scripts of this host and every script of another host, which has a
        // different id prefix, keep their holds.
        VirtualKeys.ReleaseOwned(o => o == owner);
        // Also destroy this script's GUI controls: a dropped script must not leave widgets
        // behind. Flushed: the scripted release goes through the Dispatcher.
        try
        {
            // If this throws, the flush still runs and the exception propagates, skipping the
            // return.
            Js.CallGlobal("__destroyGuiOwnedBy", scriptName);
        }
        finally
        {
            Dispatcher.Flush();
        }
        return fired;
    }

    /// <summary>triggerClient: run the named script's onActionClientSide.</summary>
    public void TriggerClientAction(string weaponName, string paramsJson)
    {
        // A name that is not loaded is only logged, never thrown.
        if (!TriggerScriptAction(weaponName, "onActionClientSide", paramsJson))
            Console.WriteLine($"[{LogTag}] triggerClient: '{weaponName}' is not loaded.");
    }

    /// <summary>
    /// Pump queued GUI events into script-level callbacks. A throwing handler is logged and
    /// skipped. Called by the UI loop once per frame.
    /// </summary>
    public void DispatchGuiEvents()
    {
        var batch = Gui.DrainEvents();
        // An empty batch returns without flushing.
        if (batch.Count == 0) return;
        try
        {
            // Each event is isolated: one failing handler does not stop later events in the batch.
            // Commands are flushed once, after the whole batch.
            foreach (var e in batch)
                try { Js.CallGlobal("__dispatchGuiEvent", e.Control, e.Event, e.Arg); }
                catch (Exception ex)
                {
                    Console.WriteLine($"[gui] '{e.Control}' {e.Event} handler failed: {ex.Message}");
                }
        }
        finally
        {
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// Advance GUI animations by <paramref name="deltaSeconds"/>. Called by the UI loop once
    /// per frame.
    /// </summary>
    public void StepGuiAnimations(double deltaSeconds)
    {
        // Flushes even if stepping throws. The exception still propagates.
        try { GuiScriptBindings.StepAnimations(Js, deltaSeconds); }
        finally { Dispatcher.Flush(); }
    }

    // ------------------------------ base API -----------------------------------------

    /// <summary>
    /// The part all hosts share: dispatcher commands, input queries, screen size, the
    /// <c>player</c> proxy, findweapon and the GUI bindings.
    /// </summary>
    private void RegisterBaseApi(Func<string, bool> hasWeapon)
    {
        Dispatcher.Register("echo", args =>
            ClientLog.WriteScript(args.Length > 0 ? args[0].ToString() ?? "" : ""));
        Dispatcher.Register("triggerServer", args =>
        {
            // Both names must be JSON strings; otherwise nothing is sent and only a log line is
            // written.
            if (args.Length < 2 || args[0].ValueKind != JsonValueKind.String
                || args[1].ValueKind != JsonValueKind.String)
            {
                Console.WriteLine($"[{LogTag}] triggerServer needs (scriptType, scriptName, ...params); dropped.");
                return;
            }
            // Params are re-encoded as a JSON array. For args ("weapon", "bow", 3, {"a":1}),
            // ParamsJson is [3,{"a":1}]. With only the two names, it is "[]".
            var sb = new System.Text.StringBuilder("[");
            for (int i = 2; i < args.Length; i++)
            {
                if (i > 2) sb.Append(',');
                sb.Append(args[i].GetRawText());      // valid JSON per value
            }
            sb.Append(']');
            SendTriggerServer(new TriggerServerPacket
            {
                ScriptType = args[0].GetString(),
                Name = args[1].GetString(),
                ParamsJson = sb.ToString(),
            });
        });
        Dispatcher.Register("setplayer", args =>
        {
            // With fewer than four args or no local player, the whole command is ignored.
            if (args.Length < 4 || _localPlayer() is not ILocalPlayer p) return;
            // A null or non-number keeps the current coordinate, which is how the flush hook says
            // "unchanged". MoveTo is called even when both keep their value.
            float x = args[0].ValueKind == JsonValueKind.Number ? (float)args[0].GetDouble() : p.X;
            float y = args[1].ValueKind == JsonValueKind.Number ? (float)args[1].GetDouble() : p.Y;
            p.MoveTo(x, y);
            // An unknown direction name is ignored and the other fields still apply.
            if (args[2].ValueKind == JsonValueKind.String && TryParseDirection(args[2].GetString(), out var dir))
                p.SetDirection(dir);
            if (args[3].ValueKind == JsonValueKind.String)
                p.SetChat(args[3].GetString());
        });
        Dispatcher.Register("setlook", args =>
        {
            if (args.Length < 2 || _localPlayer() is not ILocalPlayer p) return;
            // A null arg leaves that part of the look unchanged.
            if (args[0].ValueKind == JsonValueKind.String) p.SetHead(args[0].GetString());
            if (args[1].ValueKind == JsonValueKind.String) p.SetBody(args[1].GetString());
        });
        Dispatcher.Register("setcolors", args =>
        {
            if (_localPlayer() is not ILocalPlayer p) return;
            var colors = p.Colors;
            Rgb rgb = default;
            // Only the first five args are read. A non-string or unparsable slot keeps the current
            // color. SetColors is called even if no slot changed.
            for (int i = 0; i < 5 && i < args.Length; i++)
                if (args[i].ValueKind == JsonValueKind.String
                    && PlayerColors.TryParseColor(args[i].GetString(), out rgb))
                    colors = colors.With(i, rgb);
            p.SetColors(colors);
        });

        // gui.* -- the GUI manager. Callbacks reach scripts through __dispatchGuiEvent at
        // frame-loop dispatch time.
        Dispatcher.Register("guicreate", args =>
        {
            if (args.Length >= 2
                && args[0].ValueKind == JsonValueKind.String
                && args[1].ValueKind == JsonValueKind.String)
                Gui.Create(args[0].GetString()!, args[1].GetString()!);
        });
        Dispatcher.Register("guiset", args =>
        {
            // Payload is a JSON property object.
            if (args.Length >= 2
                && args[0].ValueKind == JsonValueKind.String
                && args[1].ValueKind == JsonValueKind.Object)
                Gui.Set(args[0].GetString()!, args[1]);
        });
        Dispatcher.Register("guidestroy", args =>
        {
            if (args.Length >= 1 && args[0].ValueKind == JsonValueKind.String)
                Gui.Destroy(args[0].GetString()!);
        });

        // keydown(k) answers with the keyboard state sampled by the UI loop.
        Js.SetGlobal("keydown", (Func<string, bool>)KeyDown);
        // Game world coordinates (tiles), not pixels -- see MouseWorldTiles.
        Js.SetGlobal("mousex", (Func<double>)(() => MouseWorldTiles().X));
        Js.SetGlobal("mousey", (Func<double>)(() => MouseWorldTiles().Y));
        // Raw window pixels, unaffected by zoom.
        Js.SetGlobal("mousescreenx", (Func<double>)(() => _mouse.X));  // window pixels
        Js.SetGlobal("mousescreeny", (Func<double>)(() => _mouse.Y));
        Js.SetGlobal("mousedown", (Func<string, bool>)MouseDown);       // 'left' | 'right' | 'middle'
        // The wrapper below maps an omitted held to -1 (tap), a truthy held to 1 (hold) and a
        // falsy held to 0 (release).
        Js.SetGlobal("__emulateKey", (Func<string, double, string, bool>)EmulateKey);
        Js.SetGlobal("istouchdevice", (Func<bool>)(() => PlatformInput.IsTouchDevice));
        // Wraps __emulateKey to label the press with the calling script, so unloading that
        // script releases its holds. A closure over the native, which is then deleted.
        // emulateKey(key[, held]): a single press, or hold/release across frames.
        Js.Execute(
            "(function () {\n" +
            "    const emulate = globalThis.__emulateKey;\n" +
            "    delete globalThis.__emulateKey;\n" +
            "    globalThis.emulateKey = function (key, held) {\n" +
            "        return emulate(String(key ?? ''), held === undefined ? -1 : (held ? 1 : 0),\n" +
            "            globalThis.__currentScriptKey ?? null);\n" +
            "    };\n" +
            "})();\n");
        // mouseonui: whether the cursor is over a Gum visual.
        Js.SetGlobal("mouseonui", (Func<bool>)(() => Gum.GumService.Default.Cursor.VisualOver != null));
        // ScreenWidth/ScreenHeight in the viewport's coordinates. Accessor getters: a plain
        // property would freeze the size at script load.
        Js.SetGlobal("__screenw", (Func<double>)(() => Game1.Instance.GraphicsDevice.Viewport.Width));
        // Read on every call, so a resized viewport is seen at once.
        Js.SetGlobal("__screenh", (Func<double>)(() => Game1.Instance.GraphicsDevice.Viewport.Height));
        Js.Execute(
            "Object.defineProperty(globalThis, 'ScreenWidth', { get: () => __screenw() });\n" +
            "Object.defineProperty(globalThis, 'ScreenHeight', { get: () => __screenh() });\n");

        // InstallPlayerProxy deletes this global, so it must be set before that call.
        Js.SetGlobal("__playerHost", new PlayerView(_localPlayer));   // consumed by InstallPlayerProxy
        Js.SetGlobal("__hasweapon", (Func<string, bool>)(name => hasWeapon(name)));

        // findweapon(name) -> { name, trigger(event, ...params) } | null.
        //
        // trigger() clears __currentWeapon for the duration of the call, so anything the
        // callee registers is not attributed to the calling weapon.
        Js.Execute(
            "globalThis.findweapon = function (name) {\n" +
            "    const key = String(name ?? '');\n" +
            "    if (!key || !__scriptTrigger.has(key)) return null;\n" +
            "    return {\n" +
            "        name: key,\n" +
            "        trigger(event, ...params) {\n" +
            "            const prevWeapon = globalThis.__currentWeapon;\n" +
            "            globalThis.__currentWeapon = null;\n" +
            "            try { return __scriptTrigger.trigger(key, String(event ?? ''), params); }\n" +
            "            finally { globalThis.__currentWeapon = prevWeapon; }\n" +
            "        },\n" +
            "    };\n" +
            "};\n" +
            "globalThis.findWeapon = globalThis.findweapon;\n");

        // Client-side GUI surface.
        Js.SetGlobal("__guiHost", new GuiManager.GuiHostView(Gui));
        // Must exist before InstallPlayerProxy, which registers the player object in this map.
        Js.Execute("globalThis.__charRefs = new WeakMap();");   // char object -> ref
        // Needs __playerHost, __hasweapon and __charRefs set above.
        InstallPlayerProxy();
        GuiScriptBindings.Install(Js);
    }

    /// <summary>
    /// The editable <c>player</c> proxy. A property proxy, not accessor getters, so that
    /// <c>player.colors[0] = "0,0,0"</c> mutates. Reads are live; position, look, chat and
    /// color writes are buffered and sent as setplayer/setlook/setcolors commands by the
    /// flush hook.
    /// </summary>
    private void InstallPlayerProxy()
    {
        // Reads return a pending write until the flush hook sends it, so a script sees its own
        // change at once. The hook sends setlook, then setcolors, then setplayer. An unset field
        // goes as null, which the C# handlers treat as unchanged. Colors are normalized before
        // buffering, e.g. " 010, 20 ,255" becomes "10,20,255"; "256,0,0" is dropped. Color slots
        // the script did not write stay null in pendingColors, so setcolors keeps their current
        // value.
        Js.Execute(
            "(function () {\n" +
            "    const host = globalThis.__playerHost;\n" +
            "    delete globalThis.__playerHost;\n" +
            "\n" +
            "    const pending = { x: undefined, y: undefined, dir: undefined, chat: undefined,\n" +
            "                      head: undefined, body: undefined };\n" +
            "    let dirty = false;\n" +
            "\n" +
            "    // player.colors: the five body colors (0 skin, 1 coat,\n" +
            "    // 2 sleeves, 3 shoes, 4 belt) as 'r,g,b'. Index writes buffer\n" +
            "    // into one setcolors command per flush window.\n" +
            "    const COLOR_COUNT = 5;\n" +
            "    const COLOR_RE = /^\\s*\\d{1,3}\\s*,\\s*\\d{1,3}\\s*,\\s*\\d{1,3}\\s*$/;\n" +
            "    let pendingColors = null;\n" +
            "    const colorIndex = name => {\n" +
            "        if (typeof name !== 'string' || !/^\\d+$/.test(name)) return -1;\n" +
            "        const i = Number(name);\n" +
            "        return i < COLOR_COUNT ? i : -1;\n" +
            "    };\n" +
            "    const readColor = i => pendingColors?.[i] ?? host.getColor(i);\n" +
            "    const colorSnapshot = () => Array.from({ length: COLOR_COUNT }, (_, i) => readColor(i));\n" +
            "    function writeColor(i, value) {\n" +
            "        if (i < 0 || value == null) return;\n" +
            "        const text = String(value);\n" +
            "        // Invalid values are ignored, like on the server.\n" +
            "        if (!COLOR_RE.test(text) || text.split(',').some(n => Number(n) > 255)) return;\n" +
            "        pendingColors ??= new Array(COLOR_COUNT).fill(null);\n" +
            "        pendingColors[i] = text.split(',').map(Number).join(',');\n" +
            "        dirty = true;\n" +
            "    }\n" +
            "    const colors = new Proxy([], {\n" +
            "        get(_, name) {\n" +
            "            const i = colorIndex(name);\n" +
            "            if (i >= 0) return readColor(i);\n" +
            "            if (name === 'length') return COLOR_COUNT;\n" +
            "            const arr = colorSnapshot();\n" +
            "            const v = arr[name];\n" +
            "            return typeof v === 'function' ? v.bind(arr) : v;\n" +
            "        },\n" +
            "        set(_, name, value) {\n" +
            "            writeColor(colorIndex(name), value);\n" +
            "            return true;\n" +
            "        },\n" +
            "        has(_, name) { return colorIndex(name) >= 0 || name === 'length'; },\n" +
            "        ownKeys() { return ['0', '1', '2', '3', '4', 'length']; },\n" +
            "        getOwnPropertyDescriptor(_, name) {\n" +
            "            if (name === 'length')\n" +
            "                return { value: COLOR_COUNT, writable: true, enumerable: false, configurable: false };\n" +
            "            const i = colorIndex(name);\n" +
            "            if (i < 0) return undefined;\n" +
            "            return { value: readColor(i), writable: true, enumerable: true, configurable: true };\n" +
            "        },\n" +
            "    });\n" +
            "\n" +
            "    const EMPTY_ATTR = Object.freeze({}), EMPTY_PARAMS = Object.freeze([]);\n" +
            "    globalThis.player = new Proxy({}, {\n" +
            "        get(_, prop) {\n" +
            "            if (prop === 'hasWeapon')\n" +
            "                return name => __hasweapon(String(name ?? ''));\n" +
            "            if (prop === 'colors') return colors;\n" +
            "            // Server-set attributes, read-only. The weapon runtime\n" +
            "            // installs __localAttr; the Login Server has none.\n" +
            "            if (prop === 'attr') return globalThis.__localAttr ? __localAttr() : EMPTY_ATTR;\n" +
            "            if (prop === 'aniParams') return globalThis.__localAniParams ? __localAniParams() : EMPTY_PARAMS;\n" +
            "            if (prop === 'replacedAnis') return JSON.parse(host.replacedAnisJson);\n" +
            "            if (prop === 'replacedTiles') return JSON.parse(host.replacedTilesJson);\n" +
            "            if (pending[prop] !== undefined) return pending[prop];\n" +
            "            return host[prop];\n" +
            "        },\n" +
            "        set(_, prop, value) {\n" +
            "            if (prop === 'x' || prop === 'y') {\n" +
            "                if (typeof value !== 'number' || !Number.isFinite(value))\n" +
            "                    throw new TypeError('player.' + prop + ' must be a finite number');\n" +
            "                pending[prop] = value;\n" +
            "                dirty = true;\n" +
            "                return true;\n" +
            "            }\n" +
            "            if (prop === 'dir') {\n" +
            "                if (value !== 'up' && value !== 'down' && value !== 'left' && value !== 'right')\n" +
            "                    throw new TypeError(\"player.dir must be 'up', 'down', 'left' or 'right'\");\n" +
            "                pending.dir = value;\n" +
            "                dirty = true;\n" +
            "                return true;\n" +
            "            }\n" +
            "            if (prop === 'chat') {\n" +
            "                if (typeof value !== 'string')\n" +
            "                    throw new TypeError('player.chat must be a string');\n" +
            "                pending.chat = value;\n" +
            "                dirty = true;\n" +
            "                return true;\n" +
            "            }\n" +
            "            if (prop === 'head' || prop === 'body') {\n" +
            "                if (typeof value !== 'string')\n" +
            "                    throw new TypeError('player.' + prop + ' must be a string');\n" +
            "                pending[prop] = value;\n" +
            "                dirty = true;\n" +
            "                return true;\n" +
            "            }\n" +
            "            if (prop === 'zoomfactor') {\n" +
            "                // Applied directly (not batched): it reads back at once.\n" +
            "                if (typeof value !== 'number' || !Number.isFinite(value) || value <= 0)\n" +
            "                    throw new TypeError('player.zoomfactor must be a finite number greater than 0');\n" +
            "                host.setZoomFactor(value);\n" +
            "                return true;\n" +
            "            }\n" +
            "            if (prop === 'colors') {\n" +
            "                // player.colors = [...] sets each slot given.\n" +
            "                if (value != null && typeof value === 'object')\n" +
            "                    for (let i = 0; i < COLOR_COUNT && i < value.length; i++)\n" +
            "                        writeColor(i, value[i]);\n" +
            "                return true;\n" +
            "            }\n" +
            "            return false;   // id, name, anything else: read-only (TypeError in module code)\n" +
            "        },\n" +
            "    });\n" +
            "\n" +
            "    __registerFlushHook(function () {\n" +
            "        if (!dirty) return;\n" +
            "        dirty = false;\n" +
            "        if (pending.head !== undefined || pending.body !== undefined) {\n" +
            "            __enqueueCommand('setlook', [\n" +
            "                pending.head === undefined ? null : pending.head,\n" +
            "                pending.body === undefined ? null : pending.body,\n" +
            "            ]);\n" +
            "            pending.head = pending.body = undefined;\n" +
            "        }\n" +
            "        if (pendingColors) {\n" +
            "            __enqueueCommand('setcolors', pendingColors);\n" +
            "            pendingColors = null;\n" +
            "        }\n" +
            "        if (pending.x === undefined && pending.y === undefined\n" +
            "            && pending.dir === undefined && pending.chat === undefined)\n" +
            "            return;\n" +
            "        __enqueueCommand('setplayer', [\n" +
            "            pending.x === undefined ? null : pending.x,\n" +
            "            pending.y === undefined ? null : pending.y,\n" +
            "            pending.dir === undefined ? null : pending.dir,\n" +
            "            pending.chat === undefined ? null : pending.chat,\n" +
            "        ]);\n" +
            "        pending.x = pending.y = pending.dir = pending.chat = undefined;\n" +
            "        dirty = false;\n" +
            "    });\n" +
            "    // ctrl.actor.player = player mirrors the local player.\n" +
            "    __charRefs.set(globalThis.player, { npc: false, get id() { return host.id; } });\n" +
            "})();\n");
    }

    /// <summary>
    /// Script name for a key: MonoGame enum names, with D0..D9 written as their digits.
    /// </summary>
    public static string ScriptKeyName(Keys k) =>
        k is >= Keys.D0 and <= Keys.D9 ? ((char)('0' + (k - Keys.D0))).ToString() : k.ToString();

    /// <summary>
    /// An unknown key name answers false rather than throwing.
    /// </summary>
    private bool KeyDown(string key) =>
        TryParseKey(key, out var k) && _keys.IsKeyDown(k);

    /// <summary>
    /// Resolves key names the way scripts write them: MonoGame enum names
    /// (`A`..`Z` and punctuation like <c>OemQuestion</c>) and the digit aliases
    /// `0`..`9` (MonoGame names them <c>D0</c>..<c>D9</c>), case-insensitively.
    /// </summary>
    private static bool TryParseKey(string key, out Keys parsed)
    {
        parsed = default;
        if (string.IsNullOrEmpty(key)) return false;
        if (key.Length == 1 && char.IsAsciiDigit(key[0]))
        {
            // A single digit maps to D0..D9, e.g. "7" becomes Keys.D7. ScriptKeyName does the
            // reverse.
            parsed = Keys.D0 + (key[0] - '0');
            return true;
        }
        // IsDefined rejects names or numbers that map to no member. The zero check rejects
        // Keys.None. A multi-digit numeric string equal to a defined value, e.g. "65", still
        // parses.
        return Enum.TryParse(key, true, out parsed) && Enum.IsDefined(parsed) && (int)parsed != 0;
    }

    /// <summary>
    /// Owner tag of a held key: this host's id and the holding script, so that unloading a
    /// script releases only its own holds.
    /// </summary>
    private string KeyOwner(string scriptKey) => _hostId + "\n" + scriptKey;

    /// <summary>
    /// emulateKey: a negative mode taps the key for a single frame, a positive one holds it
    /// under the script's owner tag, zero releases it.
    /// </summary>
    private bool EmulateKey(string key, double mode, string scriptKey)
    {
        if (!TryParseKey(key, out var k)) return false;
        // The wrapper only passes -1, 0 or 1. A NaN mode would fail both comparisons and reach
        // Release.
        if (mode < 0) VirtualKeys.Tap(k);                         // single frame
        else if (mode > 0) VirtualKeys.Hold(k, KeyOwner(scriptKey)); // pressed
        else VirtualKeys.Release(k);                              // released
        return true;
    }

    public override void Dispose()
    {
        // Release every key this host's scripts still hold, which would otherwise stay down.
        var prefix = _hostId + "\n";
        // The "\n" in the prefix keeps host 1 ("1\n") from matching host 12's owners ("12\n...").
        VirtualKeys.ReleaseOwned(o => o.StartsWith(prefix, StringComparison.Ordinal));
        base.Dispose();
    }

    /// <summary>
    /// Names are case-sensitive: "Left" or any other string answers false.
    /// </summary>
    private bool MouseDown(string button) => button switch
    {
        "left" => _mouse.LeftButton == ButtonState.Pressed,
        "right" => _mouse.RightButton == ButtonState.Pressed,
        "middle" => _mouse.MiddleButton == ButtonState.Pressed,
        _ => false,
    };

    /// <summary>Client direction byte (Direction enum) as the player-facing name.</summary>
    internal static string DirName(Direction dir) => dir switch
    {
        Direction.Up => "up", Direction.Left => "left", Direction.Right => "right",
        _ => "down",
    };

    /// <summary>
    /// Matching ignores case. On failure dir is still set to Down, so callers must check the
    /// result.
    /// </summary>
    internal static bool TryParseDirection(string? name, out Direction dir)
    {
        switch (name?.ToLowerInvariant())
        {
            case "up": dir = Direction.Up; return true;
            case "down": dir = Direction.Down; return true;
            case "left": dir = Direction.Left; return true;
            case "right": dir = Direction.Right; return true;
            default: dir = Direction.Down; return false;
        }
    }

    /// <summary>
    /// The host object behind the script's `player`. Reads the LIVE local player, not a
    /// snapshot pushed at load, so values track movement. Without a local player every
    /// value is empty/0.
    /// </summary>
    public sealed class PlayerView
    {
        private readonly Func<ILocalPlayer?> _local;
        public PlayerView(Func<ILocalPlayer?> local) => _local = local;

        /// <summary>
        /// 0 when there is no local player.
        /// </summary>
        [JsMember("id")]       public double Id => _local()?.PlayerId ?? 0;
        // `name` and `account` both read the account name; `nick` is the character name.
        [JsMember("name")]    public string Name => _local()?.Account ?? "";
        [JsMember("account")] public string Account => _local()?.Account ?? "";
        [JsMember("nick")]    public string Nick => _local()?.Nick ?? "";
        [JsMember("x")]        public double X => _local()?.X ?? 0;
        [JsMember("y")]        public double Y => _local()?.Y ?? 0;
        [JsMember("chat")]     public string Chat => _local()?.Chat ?? "";
        /// <summary>
        /// Reads as "down" without a local player.
        /// </summary>
        [JsMember("dir")]      public string Dir => DirName(_local()?.Direction ?? Direction.Down);
        [JsMember("ani")]      public string Ani => _local()?.Ani ?? "";
        // JSON object strings; the script re-parses with JSON.parse.
        [JsMember("replacedAnisJson")] public string ReplacedAnisJson => _local()?.ReplacedAnisJson ?? "{}";
        /// <summary>
        /// Without a local player this is "{}", so JSON.parse in the proxy still gets a valid
        /// object.
        /// </summary>
        [JsMember("replacedTilesJson")] public string ReplacedTilesJson => _local()?.ReplacedTilesJson ?? "{}";
        [JsMember("level")]    public string Level => _local()?.Level ?? "";
        [JsMember("instanced")] public bool Instanced => _local()?.Instanced ?? false;
        [JsMember("head")]     public string Head => _local()?.Head ?? "";
        [JsMember("body")]     public string Body => _local()?.Body ?? "";
        // The client's effective zoom.
        [JsMember("zoomfactor")] public double ZoomFactor => _local()?.ZoomFactor ?? 1;

        /// <summary>
        /// A no-op without a local player. The zoom is narrowed to float.
        /// </summary>
        [JsMember("setZoomFactor")] public void SetZoomFactor(double zoom) => _local()?.SetZoomFactor((float)zoom);

        // Current color of a body-color slot, formatted as 'r,g,b'.
        [JsMember("getColor")] public string GetColor(int slot) =>
            (_local()?.Colors ?? PlayerColors.Default).Format(slot);
    }
}
