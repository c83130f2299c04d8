/*
 * Runs client scripts in the Js engine and wires up the host API they call, linking script-side
 * proxies to the client's players, camera, images, particles, NPCs, flags and collections. Script
 * writes collect in JavaScript buffers. Registered flush hooks turn them into named commands, and
 * the Dispatcher handlers registered here apply those commands to host objects when
 * Dispatcher.Flush runs. Changes flowing from host to script (flag deltas, collection deltas,
 * query and fetch replies, class pushes) enter through CallGlobal, and a flush follows so any
 * commands they cause apply at once. Class modules are imported once per content hash and cached,
 * and joins are parked until a class's JS arrives. The constructor installs the core API; the
 * Attach methods add NPC, tileset, lighting, particle and class support afterwards.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GClient.Players;
using GClient.Rendering;
using TaldeZa;
using TaldeZa.Engines;
using RalmeRen.Animations;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;
using RalmeRen.Players;
using Microsoft.Xna.Framework;

namespace GClient.Scripting;

/// <summary>
/// Runs client-side weapon, NPC and gani scripts. A script can only act on
/// the client. Host commands that scripts queue are applied on the main
/// thread through the dispatcher.
/// </summary>
public sealed class WeaponRuntime : ClientScriptHost
{
    /// <summary>
    /// Source and target for the player side of the API: the default movement, nick and chat
    /// toggles, setAni, animation replacement, player id lookups and the live PlayerHandleView
    /// reads.
    /// </summary>
    private readonly PlayerManager _players;
    /// <summary>
    /// Applies imgset and imgdestroy commands and answers getimgwidth/getimgheight. UnloadScript
    /// sweeps it by owner key after the script-side images are destroyed.
    /// </summary>
    private readonly ScriptImageManager _images;
    /// <summary>
    /// Drives setfocus/resetfocus and supplies camerax/cameray. Those getters read OffsetPx at call
    /// time rather than after a flush.
    /// </summary>
    private readonly Camera _camera;
    /// <summary>
    /// Outgoing packet sink for triggerServer packets and for the NPC triggerAction packets built
    /// in AttachNpcs.
    /// </summary>
    private readonly Action<IPacket> _send;
    /// <summary>
    /// Run by the 'updatelevel' command, which takes no arguments.
    /// </summary>
    private readonly Action _updateLevel;
    /// <summary>
    /// Takes (layer, x, y), which the gettile global has already truncated to int.
    /// </summary>
    private readonly Func<int, int, int, double> _getTile;
    /// <summary>
    /// Called through __onwall with (x, y, w, h). The script wrapper onwall defaults w and h to 0.
    /// </summary>
    private readonly Func<double, double, double, double, bool> _onWall;
    /// <summary>
    /// Returns the tile type at a tile coordinate. TileTypeRectJson calls it once per cell and
    /// truncates each result to int.
    /// </summary>
    private readonly Func<double, double, double> _tileType;
    /// <summary>
    /// Both translators return JSON text, or null when the source is not a loaded GMAP. The script
    /// wrappers parse the text and pass null through.
    /// </summary>
    private readonly Func<string, double, double, string> _gmapToLevel;
    private readonly Func<string, double, double, string> _levelToGmap;
    /// <summary>
    /// Returns the JSON object text for one scope ('client', 'clientr' or 'serverr'), which
    /// ReseedFlags hands to __seedFlags.
    /// </summary>
    private readonly Func<string, string> _flagSnapshot;
    /// <summary>
    /// Receives a flag name and its JSON text from the 'setclientflag' command; null JSON means
    /// delete the flag.
    /// </summary>
    private readonly Action<string, string> _setClientFlag;
    /// <summary>
    /// Lists the (collection, scope) pairs that ReseedCollections seeds.
    /// </summary>
    private readonly Func<IEnumerable<(string Collection, string Scope)>> _collectionMirrors;
    /// <summary>
    /// Returns a snapshot of one collection scope as a JSON object mapping key to record;
    /// __seedCollection parses it and deep-freezes each record.
    /// </summary>
    private readonly Func<string, string, string> _collectionSnapshot;
    /// <summary>
    /// Sends CollectionQueryPacket and CollectionFetchPacket on behalf of CollectionQueryHostView.
    /// </summary>
    private readonly Action<IPacket> _collectionQuerySend;
    /// <summary>
    /// Null until AttachParticles runs. UnloadScript and the 'imgdestroy' handler reach it through
    /// ?., so both work when no particle system is attached.
    /// </summary>
    private GClient.Particles.ParticleEmitterManager? _particles;
    /// <summary>
    /// Upper bound for each side of a tiletyperect request, so one call reads at most 1024 × 1024
    /// tiles.
    /// </summary>
    private const int TileTypeRectMaxSide = 1024;
    /// <summary>
    /// Parameter names for a gani bundle's factory, matched by position to the handle and params
    /// object passed in LoadGaniScriptCore.
    /// </summary>
    private static readonly string[] GaniFactoryParams = ["player", "params"];

    // Imported class modules by class name, with the content hash they were
    // imported from.
    private readonly Dictionary<string, (string Hash, JsObject Module)> _loadedClassModules =
        new(StringComparer.OrdinalIgnoreCase);
    // 'class missing from store' queue — a join can outrace the class push
    // it needs. The store fires ClassReady when a missing class lands; parked
    // joiners then join. Main-thread only, cleaned on class removal.
    private readonly Dictionary<string, List<string>> _pendingJoins = new(StringComparer.OrdinalIgnoreCase);
    // Class memberships per client weapon, replayed on weapon load — joins
    // on an unloaded weapon are skipped.
    private readonly Dictionary<string, List<string>> _weaponJoinState =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Animation names that have already produced the uncompiled-script warning. HashSet.Add
    /// returns false on repeats, so each name warns once for the runtime's lifetime.
    /// </summary>
    private readonly HashSet<string> _uncompiledGaniWarned = new(StringComparer.Ordinal);

    /// <summary>
    /// The localPlayer reaches the base as a lambda and hasWeapon is forwarded unchanged; every
    /// other dependency is stored in a field for the host API to use.
    /// </summary>
    public WeaponRuntime(PlayerManager players, ILocalPlayer localPlayer, GClient.UI.GuiManager gui,
        ScriptImageManager images, Camera camera, Action<IPacket> send, Action updateLevel,
        Func<int, int, int, double> getTile, Func<double, double, double, double, bool> onWall,
        Func<double, double, double> tileType, Func<string, double, double, string> gmapToLevel,
        Func<string, double, double, string> levelToGmap, Func<string, string> flagSnapshot,
        Action<string, string> setClientFlag, Func<string, bool> hasWeapon,
        Func<IEnumerable<(string Collection, string Scope)>> collectionMirrors,
        Func<string, string, string> collectionSnapshot, Action<IPacket> collectionQuerySend)
        : base(gui, () => localPlayer, hasWeapon)
    {
        _players = players;
        _images = images;
        _camera = camera;
        _send = send;
        _updateLevel = updateLevel;
        _getTile = getTile;
        _onWall = onWall;
        _tileType = tileType;
        _flagSnapshot = flagSnapshot;
        _setClientFlag = setClientFlag;
        _gmapToLevel = gmapToLevel;
        _levelToGmap = levelToGmap;
        _collectionMirrors = collectionMirrors;
        _collectionSnapshot = collectionSnapshot;
        _collectionQuerySend = collectionQuerySend;
        // Must run after every field assignment. InstallFlagApi and InstallCollectionApi seed
        // their mirrors at once through _flagSnapshot, _collectionMirrors and _collectionSnapshot,
        // and the registered lambdas capture these fields.
        RegisterHostApi();
    }

    /// <summary>
    /// Hooks the class store: pushed classes resolve 'class missing from
    /// store' joiners, and live edits rerun their loaded joiners.
    /// </summary>
    public void AttachClasses(ClassStore store)
    {
        // Until this runs, ResolveClassModule returns NotFound and HasClientClass returns false.
        // In that state HandleWeaponClassMembership only records memberships and JoinNpcClass does
        // nothing.
        _classStore = store;
        // ClassReady carries the class JS. Its handler both refreshes scripts already joined and
        // releases the joiners parked by ResolveClassModule.
        store.ClassReady += OnClassReady;
        // ClassChanged only names the class, so OnClassChanged fetches the JS from the store
        // itself.
        store.ClassChanged += OnClassChanged;
        // Dropping the parked list on removal means a later ClassReady of the same name joins only
        // scripts that resolved after the removal.
        store.ClassRemoved += className => _pendingJoins.Remove(className);
    }

    /// <summary>
    /// There are three outcomes. NotFound when no store is attached or the class is unknown.
    /// Deferred when the class is listed but its JS has not arrived, in which case the joiner waits
    /// for ClassReady. Loaded with the module and its hash.
    /// </summary>
    protected override ClassResolution ResolveClassModule(
        string className, string joinerKey, out string? hashHex, out JsObject? module)
    {
        // Both out values stay null for the NotFound and Deferred outcomes; only Loaded fills
        // them.
        hashHex = null;
        module = null;
        // IsListed separates a class the store has never listed (NotFound) from one that is listed
        // but whose JS has not been pushed yet (Deferred).
        if (_classStore == null || !_classStore.IsListed(className))
            return ClassResolution.NotFound;
        if (!_classStore.TryGetJs(className, out var js))
        {
            // Class missing from store: park joiners for ClassReady. A
            // per-run outcome — the joiner keeps its script.
            if (!_pendingJoins.TryGetValue(className, out var waiters))
                _pendingJoins[className] = waiters = [];
            // The Contains check keeps each joiner key once, so a script that resolves the same
            // class twice before ClassReady is joined a single time.
            if (!waiters.Contains(joinerKey))
                waiters.Add(joinerKey);
            // The parked list stays in place until OnClassReady takes it or ClassRemoved drops it.
            return ClassResolution.Deferred;
        }
        // Reuses the cached module when the JS hashes the same as the last import, so all joiners
        // of one class version share one module.
        var (hash, bundle) = EnsureClassModule(className, js);
        hashHex = hash;
        module = bundle;
        return ClassResolution.Loaded;
    }

    /// <summary>
    /// Imports the class's module bundle once per content hash and returns
    /// the hash with the module.
    /// </summary>
    private (string Hash, JsObject Module) EnsureClassModule(string className, string js)
    {
        // SHA-256 over the UTF-8 bytes, written as 64 uppercase hex characters, so identical class
        // text always produces the same key.
        var hashHex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(js)));
        // A cache hit needs both the class name (compared case-insensitively) and the exact hash.
        // Any edit to the JS changes the hash and forces a new import.
        if (_loadedClassModules.TryGetValue(className, out var loaded) && loaded.Hash == hashHex)
            return loaded;
        // The module name carries the first 8 hash characters in lowercase. A hash beginning
        // 3FA9C01B for class Door gives "class:Door@3fa9c01b", so each content version gets a
        // distinct name.
        var module = ImportClassBundle(className, js, $"class:{className}@{hashHex[..8].ToLowerInvariant()}");
        // Overwrites the previous entry, so only the newest module per class stays cached.
        _loadedClassModules[className] = (hashHex, module);
        return (hashHex, module);
    }

    /// <summary>
    /// Sets __currentWeapon to the joiner's key while the class's creation code runs. Images and
    /// collection listeners created then are owned by that key and are swept when the joiner
    /// unloads.
    /// </summary>
    protected override IDisposable? BeginClassCreatedScope(string joinerKey)
    {
        Js.SetGlobal("__currentWeapon", joinerKey);
        return new CurrentWeaponScope(this);
    }

    /// <summary>
    /// Disposing sets __currentWeapon to null rather than to any earlier value.
    /// </summary>
    private sealed class CurrentWeaponScope(WeaponRuntime runtime) : IDisposable
    {
        public void Dispose() =>
            runtime.Js.SetGlobal("__currentWeapon", null);
    }

    /// <summary>
    /// Runs the refresh first, so scripts already joined to an older version of the class rebind.
    /// The parked scripts then join using the now-cached module.
    /// </summary>
    private void OnClassReady(string className, string js)
    {
        RefreshJoiners(className, js);
        // Remove with an out value takes the list and deletes it in one step, so the same waiters
        // are never processed twice.
        if (_pendingJoins.Remove(className, out var waiters))
        {
            // A parked joiner whose script was unloaded while it waited is skipped rather than
            // joined.
            foreach (var weaponName in waiters)
                if (IsScriptLoaded(weaponName))
                    JoinClass(weaponName, className);
        }
    }

    /// <summary>
    /// Skips classes no script has joined. Their import waits until a join resolves them through
    /// ResolveClassModule.
    /// </summary>
    private void OnClassChanged(string className)
    {
        if (!AnyScriptJoined(className))
            return;
        // _classStore is assigned in AttachClasses before this handler is subscribed. When the
        // store has no JS for the class, nothing happens.
        if (_classStore!.TryGetJs(className, out var js))
            RefreshJoiners(className, js);
    }

    /// <summary>
    /// Re-imports the class module when its content changed and rebinds the
    /// scripts that joined it.
    /// </summary>
    private void RefreshJoiners(string className, string js)
    {
        // Returning early on a matching hash makes a repeated push of unchanged text a no-op: no
        // reimport and no rebinding.
        var hashHex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(js)));
        if (_loadedClassModules.TryGetValue(className, out var loaded) && loaded.Hash == hashHex)
            return;
        // Reached only on a hash mismatch or a first load, so EnsureClassModule imports and caches
        // the new module.
        var (newHash, module) = EnsureClassModule(className, js);
        // RebindJoinedClass returns the joiners it recreated. An empty result means no script had
        // joined, and nothing is logged.
        var recreated = RebindJoinedClass(className, newHash, module);
        if (recreated.Count > 0)
            Console.WriteLine($"[class] '{className}' updated; rebound {recreated.Count} joiner(s).");
    }

    /// <summary>
    /// Records a client weapon's class membership and applies it to the
    /// weapon's script when that script is loaded.
    /// </summary>
    public void HandleWeaponClassMembership(string weaponName, string className, bool joined)
    {
        // The membership is recorded before anything else, so OnWeaponLoaded can replay it even
        // when the weapon's script is not loaded yet.
        if (joined)
        {
            if (!_weaponJoinState.TryGetValue(weaponName, out var list))
                _weaponJoinState[weaponName] = list = [];
            // Keeps each class once per weapon, so repeated join messages still replay a single
            // join.
            if (!list.Contains(className))
                list.Add(className);
            // The join is applied now only when the class is listed and the script is loaded.
            // Otherwise the recorded entry waits for OnWeaponLoaded.
            if (HasClientClass(className) && IsScriptLoaded(weaponName))
                JoinClass(weaponName, className);
        }
        else
        {
            // Removing the record first means a later weapon load no longer replays this class.
            if (_weaponJoinState.TryGetValue(weaponName, out var list))
                list.Remove(className);
            // LeaveClass runs only for a loaded script, since an unloaded one has nothing joined
            // to leave.
            if (IsScriptLoaded(weaponName))
                LeaveClass(weaponName, className);
        }
    }

    /// <summary>Drops a weapon's recorded class memberships.</summary>
    public void ForgetWeaponClassState(string weaponName) =>
        _weaponJoinState.Remove(weaponName);

    /// <summary>
    /// Fires onPMReceived in weapon and NPC scripts with the given sender.
    /// </summary>
    public void TriggerPmNotification(object sender)
    {
        // Builds a one-element JSON array of the sender, passed as the action's arguments. A
        // string sender "someone" becomes ["someone"].
        var args = JsonSerializer.Serialize(new object[] { sender });
        // Fires twice, once with an empty group and once with "npc", reaching the weapon and NPC
        // script groups named in the summary.
        TriggerGroupAction("", "onPMReceived", args);
        TriggerGroupAction("npc", "onPMReceived", args);
    }

    /// <summary>Fired when a script sends chat text.</summary>
    public event Action<string>? ChatSubmitted;

    /// <summary>Whether a pushed class of this name is listed.</summary>
    public bool HasClientClass(string className) =>
        _classStore?.IsListed(className) ?? false;

    /// <summary>
    /// Joins an NPC's script to a class when that class is known on the client.
    /// </summary>
    public void JoinNpcClass(
        uint npcId, string className)
    {
        // Unlike weapons, nothing is recorded for NPCs when the class is unknown, so the join is
        // not replayed if the class is pushed later.
        if (!HasClientClass(className))
            return;
        // Joins under the same "npc:<id>" key that LoadNpcScript uses; NPC 42 becomes "npc:42".
        JoinClass(NpcScriptKey(npcId), className);
    }

    /// <summary>The NPC leave, counterpart of JoinNpcClass.</summary>
    public void LeaveNpcClass(
        uint npcId, string className) =>
        LeaveClass(NpcScriptKey(npcId), className);

    /// <summary>
    /// Tag the base class uses in its own log output.
    /// </summary>
    protected override string LogTag => "weapon";

    /// <summary>
    /// Sends triggerServer packets straight through the packet sink with no extra processing.
    /// </summary>
    protected override void SendTriggerServer(TriggerServerPacket packet) =>
        _send(packet);

    /// <summary>
    /// Replays every recorded class membership for the weapon. Classes not listed in the store are
    /// skipped but stay recorded for the next load.
    /// </summary>
    protected override void OnWeaponLoaded(string name)
    {
        // Class memberships recorded before the weapon loaded replay now.
        if (_weaponJoinState.TryGetValue(name, out var classes))
            foreach (var className in classes)
                if (HasClientClass(className))
                    JoinClass(name, className);
    }

    public override bool UnloadScript(string scriptName)
    {
        // The base unload runs first. The script-side sweeps below run whether or not it reported
        // a removal.
        var removed = base.UnloadScript(scriptName);
        // The try/finally guarantees the flush even if a sweep throws, so imgdestroy commands
        // already queued by __destroyImagesOwnedBy still reach the host.
        try
        {
            // Destroy the script's images and collection listeners.
            Js.CallGlobal("__destroyImagesOwnedBy", scriptName);
            // Without this, collection change and reset events would keep calling listeners
            // registered by the unloaded script.
            Js.CallGlobal("__removeCollectionListenersOwnedBy", scriptName);
        }
        finally
        {
            // Applies the queued imgdestroy commands. Each one tells the particle manager and then
            // the image manager about a destroyed image.
            Dispatcher.Flush();
        }
        // Host-side sweeps by the same owner key run after the flush and clear anything still
        // registered to this script.
        _images.DestroyOwnedBy(scriptName);
        _particles?.DestroyOwnedBy(scriptName);
        // Returns the base class's result, not the outcome of the sweeps.
        return removed;
    }

    /// <summary>
    /// Runs a .gani's server-compiled script for a player, with `player` and
    /// `params` passed to its factory.
    /// </summary>
    public void LoadGaniScript(
        uint playerId, string aniName, string script, string paramsJson) =>
        LoadGaniScriptCore(GaniScriptKey(playerId), isNpc: false, ownerId: playerId,
            aniName, script, paramsJson.Length > 0 ? paramsJson : "[]");

    /// <summary>
    /// Updates a playing gani's params without reloading it — the running
    /// script's params view sees the new values, onCreated doesn't re-run.
    /// </summary>
    public void SetGaniScriptParams(
        uint playerId, string paramsJson)
    {
        // Player 7's own animation gani uses the key "gani:7".
        var key = GaniScriptKey(playerId);
        // Params for a gani that is not loaded are dropped. For a loaded one, the stable params
        // view reads the stored array, so the running script sees the new values on its next read.
        if (IsScriptLoaded(key))
            Js.CallGlobal("__setGaniParams", key, paramsJson.Length > 0 ? paramsJson : "[]");
    }

    /// <summary>
    /// Unloads the script and clears the params for the player's own gani key.
    /// </summary>
    public void UnloadGaniScript(
        uint playerId) =>
        UnloadGaniKey(GaniScriptKey(playerId));

    /// <summary>
    /// A gani attached through an attribute to an NPC or another player: runs
    /// under its own per-(owner, attribute) key with `player` bound to that
    /// NPC's or player's handle and the attribute's params.
    /// </summary>
    public void LoadAttrGaniScript(
        bool isNpc, uint ownerId,
        string attrName, string ganName, string script,
        string paramsJson) =>
        LoadGaniScriptCore(
            AttrGaniScriptKey(isNpc, ownerId, attrName), isNpc, ownerId,
            ganName, script, paramsJson);

    /// <summary>
    /// Keys look like "ganiattr:npc:5:attr1" or "ganiattr:p:5:attr1". Unloading one attribute gani
    /// therefore leaves the owner's other attribute ganis and its plain gani running.
    /// </summary>
    public void UnloadAttrGaniScript(
        bool isNpc, uint ownerId, string attrName) =>
        UnloadGaniKey(AttrGaniScriptKey(isNpc, ownerId, attrName));

    /// <summary>
    /// Shared by player ganis and attribute ganis. The key decides which running script is replaced
    /// and under which owner its images and params are filed.
    /// </summary>
    private void LoadGaniScriptCore(
        string key, bool isNpc, uint ownerId, string aniName,
        string script, string paramsJson)
    {
        // Unloading first makes a reload start from fresh state: the old script, its images and
        // its params entry are gone before the new one starts.
        UnloadGaniKey(key);
        // Only server-compiled gani bundles run; an uncompiled script gets a
        // one-time diagnostic.
        if (!script.StartsWith("/*gani-bundle*/\n", StringComparison.Ordinal))
        {
            // Only the first refusal for each animation name is logged.
            if (_uncompiledGaniWarned.Add(aniName))
                Console.WriteLine($"[gani] script of '{aniName}' wasn't compiled by the server; not running it.");
            return;
        }
        // Params are stored before the factory runs, so the params view handed to it already
        // returns the new values.
        Js.CallGlobal("__setGaniParams", key, paramsJson);
        // Makes the key the owner of any images and collection listeners created while the factory
        // and onCreated run.
        Js.SetGlobal("__currentWeapon", key);
        // NPC owners get a frozen read-only handle whose dir masks the stored value with & 3, so a
        // dir of 6 reads as 'down'. Players get the cached handle that findplayer and players also
        // return.
        var handle = (JsObject)(isNpc
            ? Js.CallGlobal("__npcHandle", (double)ownerId)
            : Js.CallGlobal("__playerHandle", (double)ownerId));
        // Returns one stable Proxy per key that reads the current deep-frozen array. Writes,
        // deletes and defines through it are refused.
        var paramsObj = (JsObject)Js.CallGlobal("__ganiParams", key);
        try
        {
            // Binds the handle and the params view to the factory parameters named in
            // GaniFactoryParams.
            var module = LoadBundle(key, script, $"gani:{aniName}", aniName, "",
                null, false, true, GaniFactoryParams, new object[] { handle, paramsObj });
            // TryInvoke lets a bundle with no onCreated load normally.
            module.TryInvoke("onCreated");
        }
        catch (Exception e)
        {
            // A failure in the factory or in onCreated is logged and the key is unloaded, so no
            // half-started script or stale params stay behind.
            Console.WriteLine($"[gani] script of '{aniName}' ({key}) failed: {e.Message}");
            UnloadGaniKey(key);
        }
        finally
        {
            // Release the handles passed to the factory.
            handle.Dispose();
            paramsObj.Dispose();
            // Clearing __currentWeapon here, on success or failure, stops later script calls from
            // being attributed to this gani key.
            Js.SetGlobal("__currentWeapon", null);
            // Applies commands queued by the factory and onCreated, such as image writes, right
            // after the load.
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// Clears the static only when it still holds this runtime's function, so a newer runtime that
    /// already replaced it keeps its own.
    /// </summary>
    public override void Dispose()
    {
        // Don't leave player snapshots pointed at a disposed runtime's
        // freezing function.
        if (PlayerSnapshot.FrozenJson == _frozenJson)
            PlayerSnapshot.FrozenJson = null;
        base.Dispose();
    }

    /// <summary>
    /// Removes a player's cached script handle, so a later lookup gets a
    /// fresh one.
    /// </summary>
    public void ForgetPlayerHandle(uint playerId) =>
        Js.CallGlobal("__forgetPlayerHandle", (double)playerId);

    /// <summary>
    /// Passing null removes both the stored params and the cached view, so a later load under the
    /// same key builds a new view.
    /// </summary>
    private void UnloadGaniKey(string key)
    {
        UnloadScript(key);
        Js.CallGlobal("__setGaniParams", key, null);
    }

    /// <summary>
    /// Key for a player's own animation gani, kept apart from the "ganiattr:" keys.
    /// </summary>
    private static string GaniScriptKey(uint playerId) => "gani:" + playerId;

    /// <summary>Distinct from the plain 'gani:' key, so a player's own
    /// animation gani and attribute ganis of other owners never share a key.</summary>
    private static string AttrGaniScriptKey(bool isNpc, uint ownerId, string attrName) =>
        $"ganiattr:{(isNpc ? "npc" : "p")}:{ownerId}:{attrName}";
    /// <summary>
    /// Public so other code can address an NPC script by the same key that loading and class joins
    /// use.
    /// </summary>
    public static string NpcScriptKey(uint npcId) => "npc:" + npcId;

    /// <summary>
    /// Null until AttachClasses runs; the class methods treat null as having no store.
    /// </summary>
    private ClassStore? _classStore;
    /// <summary>
    /// The __frozenJson wrapper this runtime installed into PlayerSnapshot. Dispose compares
    /// against it.
    /// </summary>
    private Func<string, object?>? _frozenJson;

    /// <summary>
    /// Wires the client NPC host API: 'npcset' and 'triggerAction' commands,
    /// the read-only NPC handle and the `this` view used by client NPC
    /// scripts.
    /// </summary>
    public void AttachNpcs(GClient.Npcs.NpcClientManager npcs)
    {
        // Applies one NPC's batched writes. The props object can hold replicated number, string
        // and bool props, colors with null for untouched slots, moves in call order, shape,
        // blocking, showCharacter, drawaslight and aniParams.
        Dispatcher.Register("npcset", (args) =>
        {
            // Malformed commands are dropped without a log line. The id arrives as a JSON number
            // and is cast to uint.
            if (args.Length >= 2 && args[0].ValueKind == JsonValueKind.Number
                && args[1].ValueKind == JsonValueKind.Object)
                npcs.ApplyLocalSet((uint)args[0].GetDouble(), args[1]);
        });

        // triggerAction(x, y, action, ...params): sends the action with its
        // params to the server.
        Dispatcher.Register("triggerAction", (args) =>
        {
            // Needs a number x, a number y and a string action; anything else is logged and
            // dropped.
            if (args.Length < 3
                || args[0].ValueKind != JsonValueKind.Number
                || args[1].ValueKind != JsonValueKind.Number
                || args[2].ValueKind != JsonValueKind.String)
            {
                Console.WriteLine("[npc] triggerAction needs (x, y, action, ...params); dropped.");
                return;
            }
            // Copies the remaining arguments' raw JSON into one array. Arguments [3, 4, "open", 1,
            // "a"] give ParamsJson [1,"a"], and no extra arguments give [].
            var sb = new System.Text.StringBuilder("[");
            for (int i = 3; i < args.Length; i++)
            {
                if (i > 3) sb.Append(',');
                sb.Append(args[i].GetRawText());
            }
            sb.Append(']');
            // Values that overflow float, such as 1e39, become infinity, and the action is then
            // dropped without a log line.
            float x = (float)args[0].GetDouble(), y = (float)args[1].GetDouble();
            if (!float.IsFinite(x) || !float.IsFinite(y))
                return;
            // GetString cannot return null here because args[2] was already checked to be a JSON
            // string.
            _send(new NpcTriggerActionPacket
            {
                X = x,
                Y = y,
                Action = args[2].GetString()!,
                ParamsJson = sb.ToString(),
            });
        });

        // `this` for client NPC scripts: a Proxy over the NPC's replicated
        // properties; writes are batched and applied through 'npcset' on flush.
        Js.SetGlobal("__npcHost", new NpcHostView(npcs));
        // The script captures __npcHost in a closure and deletes the global, so only these
        // functions can call read. Writes through any NPC `this` collect in dirty, one pending
        // object per NPC id. Reads of replicated props look there first, so a script sees its own
        // writes before the flush. Colors are validated 'r,g,b' slots: this.colors[1] = '300,0,0'
        // is ignored because 300 exceeds 255. The flush hook enqueues one npcset per NPC with
        // pending writes and empties the map. Results of __npcHandle and __makeNpcSelf are
        // registered in __charRefs so GUI actors can mirror them.
        Js.Execute(@"
            (function () {
                const host = globalThis.__npcHost;
                delete globalThis.__npcHost;

                const dirty = new Map();   // npcId -> pending props object
                const NUMBER_PROPS = new Set(['x', 'y', 'dir', 'lightintensity', 'lightradius', 'lightdir', 'lightarc', 'lightmode']);
                const STRING_PROPS = new Set(['image', 'chat', 'nick', 'nickcolor', 'nickshadowcolor', 'head', 'body', 'ani', 'lightcolor', 'lightshape']);
                const BOOL_PROPS = new Set(['nickshadow']);

                function pendingFor(id) {
                    let p = dirty.get(id);
                    if (!p) { p = Object.create(null); dirty.set(id, p); }
                    return p;
                }

                // this.colors: the NPC's five body colors (0 skin, 1 coat,
                // 2 sleeves, 3 shoes, 4 belt) as 'r,g,b'. Index writes are
                // validated here and batched with the NPC's other props;
                // invalid indices or values are ignored.
                const COLOR_COUNT = 5;
                const COLOR_RE = /^\s*\d{1,3}\s*,\s*\d{1,3}\s*,\s*\d{1,3}\s*$/;
                function normalizeColor(value) {
                    if (value == null) return null;
                    const text = String(value);
                    if (!COLOR_RE.test(text)) return null;
                    const parts = text.split(',').map(Number);
                    return parts.some(n => n > 255) ? null : parts.join(',');
                }
                function readColors(id) {
                    const stored = String(host.read(id, 'colors') || '').split(';');
                    const pending = dirty.get(id)?.colors;
                    return Array.from({ length: COLOR_COUNT }, (_, i) => pending?.[i] ?? stored[i] ?? '');
                }
                function writeColor(id, i, value) {
                    const color = normalizeColor(value);
                    if (i < 0 || i >= COLOR_COUNT || color === null) return;
                    const p = pendingFor(id);
                    p.colors ??= new Array(COLOR_COUNT).fill(null);
                    p.colors[i] = color;
                }
                function colorsArray(id) {
                    const index = name => typeof name === 'string' && /^\d+$/.test(name) ? Number(name) : -1;
                    return new Proxy([], {
                        get(_, name) {
                            const i = index(name);
                            if (i >= 0) return i < COLOR_COUNT ? readColors(id)[i] : undefined;
                            if (name === 'length') return COLOR_COUNT;
                            const arr = readColors(id);
                            const v = arr[name];
                            return typeof v === 'function' ? v.bind(arr) : v;
                        },
                        set(_, name, value) {
                            writeColor(id, index(name), value);
                            return true;
                        },
                        has(_, name) { const i = index(name); return (i >= 0 && i < COLOR_COUNT) || name === 'length'; },
                        ownKeys() { return ['0', '1', '2', '3', '4', 'length']; },
                        getOwnPropertyDescriptor(_, name) {
                            if (name === 'length')
                                return { value: COLOR_COUNT, writable: true, enumerable: false, configurable: false };
                            const i = index(name);
                            if (i < 0 || i >= COLOR_COUNT) return undefined;
                            return { value: readColors(id)[i], writable: true, enumerable: true, configurable: true };
                        },
                    });
                }

                // A read-only attr getter for NPC id: deep-frozen, re-parsed
                // only when the server changed the NPC's attributes.
                function attrReader(id) {
                    let version = -1, attr;
                    return () => {
                        const ver = host.read(id, 'attrsVersion');
                        if (ver !== version) { attr = __frozenJson(host.read(id, 'attrsJson')); version = ver; }
                        return attr;
                    };
                }

                // A frozen aniParams reader for NPC id, re-parsed only when
                // the params JSON changed.
                function aniParamsReader(id) {
                    let json, params;
                    return () => {
                        const next = host.read(id, 'aniParamsJson');
                        if (next !== json) { params = __frozenJson(next || '[]'); json = next; }
                        return params;
                    };
                }

                // `player` inside a gani attached to an NPC through an attribute:
                // a read-only live view shaped like a player handle.
                const DIRS = ['up', 'left', 'down', 'right'];
                globalThis.__npcHandle = function (id) {
                    const attr = attrReader(id);
                    const aniParams = aniParamsReader(id);
                    return Object.freeze({
                        get id() { return id; },
                        get name() { return 'npc-' + id; },
                        get account() { return ''; },
                        get nick() { return host.read(id, 'nick'); },
                        get nickcolor() { return host.read(id, 'nickcolor'); },
                        get nickshadow() { return host.read(id, 'nickshadow'); },
                        get nickshadowcolor() { return host.read(id, 'nickshadowcolor'); },
                        get x() { return host.read(id, 'x'); },
                        get y() { return host.read(id, 'y'); },
                        get dir() { return DIRS[host.read(id, 'dir') & 3]; },
                        get chat() { return host.read(id, 'chat'); },
                        get ani() { return host.read(id, 'ani'); },
                        get aniParams() { return aniParams(); },
                        get head() { return host.read(id, 'head'); },
                        get body() { return host.read(id, 'body'); },
                        get image() { return host.read(id, 'image'); },
                        get colors() { return Object.freeze(String(host.read(id, 'colors')).split(';')); },
                        get islocal() { return false; },
                        get isnpc() { return true; },
                        get attr() { return attr(); },
                    });
                };

                globalThis.__makeNpcSelf = function (id) {
                    const bag = {};
                    const key = 'npc:' + id;
                    const CLASS_PROPS = new Set(['join', 'leave', 'joinedclasses']);
                    const attr = attrReader(id);
                    const aniParams = aniParamsReader(id);
                    let colors;
                    return new Proxy({}, {
                        get(_, prop) {
                            if (typeof prop !== 'string') return bag[prop];
                            if (prop === 'id') return id;
                            if (prop === 'attr') return attr();
                            if (prop === 'colors') return colors ??= colorsArray(id);
                            if (prop === 'name') return 'npc-' + id;
                            if (prop === 'showCharacter') return () => { pendingFor(id).showCharacter = true; };
                            if (prop === 'drawaslight') return () => { pendingFor(id).drawaslight = true; };
                            // Graal dontblock()/blockagain(): client-local like the other writes.
                            if (prop === 'dontblock') return () => { pendingFor(id).blocking = false; };
                            if (prop === 'blockagain') return () => { pendingFor(id).blocking = true; };
                            if (prop === 'blocking') {
                                const p = dirty.get(id);
                                return p && 'blocking' in p ? p.blocking : host.read(id, 'blocking');
                            }
                            if (prop === 'setAni') return (name, ...params) => {
                                const p = pendingFor(id);
                                p.ani = String(name ?? '');
                                p.aniParams = params;
                            };
                            if (prop === 'aniParams') {
                                const p = dirty.get(id);   // read-your-writes
                                return p && 'aniParams' in p ? __frozenJson(JSON.stringify(p.aniParams)) : aniParams();
                            }
                            // Graal move(dx, dy, time, options): client-local
                            // animation, applied in call order at flush.
                            if (prop === 'move') return (dx, dy, time, options) => {
                                const m = [Number(dx), Number(dy), Number(time ?? 0), Number(options ?? 0) | 0];
                                if (!m.every(Number.isFinite))
                                    throw new TypeError('move needs finite dx, dy, time');
                                (pendingFor(id).moves ??= []).push(m);
                            };
                            if (prop === 'setShape') return (x, y, w, h) => {
                                const shape = [Number(x), Number(y), Number(w), Number(h)];
                                if (!shape.every(Number.isFinite))
                                    throw new TypeError('setShape needs four finite numbers');
                                pendingFor(id).shape = shape;
                            };
                            if (prop === 'join') return c => __classApi.joinClass(key, String(c));
                            if (prop === 'leave') return c => __classApi.leaveClass(key, String(c));
                            if (prop === 'joinedclasses')
                                return JSON.parse(__classApi.joinedClasses(key));
                            if (NUMBER_PROPS.has(prop) || STRING_PROPS.has(prop) || BOOL_PROPS.has(prop)) {
                                const p = dirty.get(id);
                                if (p && prop in p) return p[prop];   // read-your-writes
                                return host.read(id, prop);
                            }
                            // State the script assigned wins over joined class
                            // and own exports; helpers are callable otherwise.
                            if (prop in bag) return bag[prop];
                            const joinedFn = __resolveSelfFn(key, prop);
                            if (joinedFn) return joinedFn;
                            return bag[prop];
                        },
                        set(_, prop, value) {
                            if (typeof prop !== 'string') { bag[prop] = value; return true; }
                            if (NUMBER_PROPS.has(prop)) {
                                const n = Number(value);
                                if (!Number.isFinite(n))
                                    throw new TypeError('this.' + prop + ' must be a finite number');
                                pendingFor(id)[prop] = n;
                                return true;
                            }
                            if (STRING_PROPS.has(prop)) {
                                pendingFor(id)[prop] = String(value ?? '');
                                if (prop === 'ani') pendingFor(id).aniParams = []; // this.ani = x clears params
                                return true;
                            }
                            if (BOOL_PROPS.has(prop)) {
                                pendingFor(id)[prop] = !!value;
                                return true;
                            }
                            if (prop === 'colors') {
                                // this.colors = [...] sets each slot given.
                                if (value != null && typeof value === 'object')
                                    for (let i = 0; i < COLOR_COUNT && i < value.length; i++)
                                        writeColor(id, i, value[i]);
                                return true;
                            }
                            if (prop === 'id' || prop === 'name' || prop === 'blocking' || prop === 'attr' || CLASS_PROPS.has(prop))
                                throw new TypeError('this.' + prop + ' is read-only');
                            bag[prop] = value;
                            return true;
                        },
                        has(_, prop) {
                            return prop === 'id' || prop === 'name' || prop === 'colors' || prop === 'attr' || CLASS_PROPS.has(prop)
                                || NUMBER_PROPS.has(prop) || STRING_PROPS.has(prop) || BOOL_PROPS.has(prop) || prop in bag;
                        },
                    });
                };
                // GUI actors can mirror an NPC's look (ctrl.actor.player = this
                // or an NPC handle); tag both so the GUI knows what they are.
                for (const name of ['__npcHandle', '__makeNpcSelf']) {
                    const make = globalThis[name];
                    globalThis[name] = id => {
                        const handle = make(id);
                        __charRefs.set(handle, { npc: true, id: Number(id) });
                        return handle;
                    };
                }

                __registerFlushHook(function () {
                    for (const [id, p] of dirty)
                        __enqueueCommand('npcset', [id, p]);
                    dirty.clear();
                });
            })();
        ");
    }

    /// <summary>
    /// Wires tileset replacement: replaceTiles(from, to) / clearTiles(...names).
    /// </summary>
    public void AttachTilesets(GClient.Levels.TilesetCache tilesets)
    {
        // Returns false for a name the tileset cache rejects, and replaceTiles then echoes a
        // notice.
        Js.SetGlobal("__replacetiles", new Func<string, string, bool>(
            (from, to) => tilesets.Replace(from, to)));
        // Names travel as a JSON string array: clearTiles('a', 'b') passes ["a","b"], and
        // clearTiles() passes null to Clear.
        Js.SetGlobal("__cleartiles", new Action<string>(
            (json) => tilesets.Clear(json == null
                ? null
                : System.Text.Json.JsonSerializer.Deserialize<string[]>(json))));
        // Arguments are coerced with String(x ?? ''), so null or undefined become empty strings
        // before the host checks them.
        Js.Execute(@"
            globalThis.replaceTiles = (from, to) => {
                if (!__replacetiles(String(from ?? ''), String(to ?? '')))
                    echo('replaceTiles: invalid tileset name (' + from + ' -> ' + to + '); ignored.');
            };
            globalThis.clearTiles = (...names) =>
                __cleartiles(names.length ? JSON.stringify(names.map(String)) : null);
        ");
    }

    /// <summary>
    /// Wires the setambient(r, g, b) and resetambient commands to the
    /// lighting system.
    /// </summary>
    public void AttachLighting(GClient.Rendering.LightingSystem lighting)
    {
        // Needs three JSON numbers, and ColorByte clamps each one into a byte.
        Dispatcher.Register("setambient", (args) =>
        {
            if (args.Length < 3
                || args[0].ValueKind != JsonValueKind.Number
                || args[1].ValueKind != JsonValueKind.Number
                || args[2].ValueKind != JsonValueKind.Number)
            {
                Console.WriteLine("[weapon] setambient needs (r, g, b) 0-255; dropped.");
                return;
            }

            // For example, (300, -5, 127.9) becomes (255, 0, 127): out-of-range values clamp and
            // the byte cast drops the fraction.
            lighting.SetAmbient(
                ColorByte(args[0]),
                ColorByte(args[1]),
                ColorByte(args[2]));
        });

        // Ignores any arguments.
        Dispatcher.Register("resetambient", (_) => lighting.ResetAmbient());
    }

    /// <summary>
    /// Clamps before the cast, so a value like 256 becomes 255 instead of being converted out of
    /// the byte range.
    /// </summary>
    internal static byte ColorByte(JsonElement value) =>
        (byte)Math.Clamp(value.GetDouble(), 0.0, 255.0);

    /// <summary>
    /// Wires the particle emitter API: emitter writes are batched into host
    /// commands that ParticleEmitterManager applies on the main thread, and
    /// live counts are read back through a host view.
    /// </summary>
    public void AttachParticles(GClient.Particles.ParticleEmitterManager particles)
    {
        // Kept so UnloadScript and the imgdestroy handler can clear emitters owned by a script or
        // an image.
        _particles = particles;
        // Carries one emitter's buffered writes as (owner, id, path, pending). path is '' for the
        // root emitter and 'drop' for its dropemitter, and pending may hold nested particle,
        // emissionoffset and clippingbox objects.
        Dispatcher.Register("ptcset", (args) =>
        {
            if (args.Length >= 4
                && args[0].ValueKind == JsonValueKind.String
                && args[1].ValueKind == JsonValueKind.Number
                && args[2].ValueKind == JsonValueKind.String
                && args[3].ValueKind == JsonValueKind.Object)
                particles.Set(args[0].GetString()!, (int)args[1].GetDouble(),
                    args[2].GetString()!, args[3]);
        });
        // ptcemit, ptcclear and ptcmodclear share the (owner, id, path) prefix that IsEmitterRef
        // checks. Each arrives after a ptcset carrying that emitter's earlier writes.
        Dispatcher.Register("ptcemit", (args) =>
        {
            if (IsEmitterRef(args))
                particles.Emit(args[0].GetString()!, (int)args[1].GetDouble(), args[2].GetString()!);
        });
        Dispatcher.Register("ptcclear", (args) =>
        {
            if (IsEmitterRef(args))
                particles.RemoveParticles(args[0].GetString()!, (int)args[1].GetDouble(), args[2].GetString()!);
        });
        Dispatcher.Register("ptcmodclear", (args) =>
        {
            if (IsEmitterRef(args))
                particles.RemoveModifiers(args[0].GetString()!, (int)args[1].GetDouble(), args[2].GetString()!);
        });
        // Arguments are owner, id, path, modifier id, scope, schedule, range min, range max and an
        // entry array. addlocalmodifier('range', 0, 1, 'alpha', 'add', 0, -1) on a root emitter
        // sends [owner, id, '', 0, 'local', 'range', 0, 1, [['alpha', 'add', 0, -1]]].
        Dispatcher.Register("ptcmodadd", (args) =>
        {
            if (args.Length >= 9
                && IsEmitterRef(args)
                && args[3].ValueKind == JsonValueKind.Number
                && args[4].ValueKind == JsonValueKind.String
                && args[5].ValueKind == JsonValueKind.String
                && args[6].ValueKind == JsonValueKind.Number
                && args[7].ValueKind == JsonValueKind.Number
                && args[8].ValueKind == JsonValueKind.Array)
                particles.AddModifier(args[0].GetString()!, (int)args[1].GetDouble(),
                    args[2].GetString()!, (int)args[3].GetDouble(), args[4].GetString()!,
                    args[5].GetString()!, (float)args[6].GetDouble(), (float)args[7].GetDouble(),
                    args[8]);
        });
        // Appends one [variable, type, min, max] entry to an existing modifier. A call to addmod
        // on the object returned by an add*modifier call produces this command.
        Dispatcher.Register("ptcmodextend", (args) =>
        {
            if (args.Length >= 5 && IsEmitterRef(args)
                && args[3].ValueKind == JsonValueKind.Number
                && args[4].ValueKind == JsonValueKind.Array)
                particles.ExtendModifier(args[0].GetString()!, (int)args[1].GetDouble(),
                    args[2].GetString()!, (int)args[3].GetDouble(), args[4]);
        });

        // Emitter views: a Proxy over string-keyed entries plus nested
        // sub-objects (particle, emissionoffset, clippingbox) and a
        // lazily-created dropemitter view. Writes batch through the commands
        // above and land on the next flush; method calls flush the emitter's
        // own buffer first so program order holds.
        Js.SetGlobal("__particleHost", new ParticleHostView(particles));
        // Each (owner, id) gets one root emitter state in registry, created by __emitterFor on
        // first use; its dropemitter is a second state with path 'drop'. Writes are type-checked,
        // kept in applied for reads and copied into pending, and the flush hook sends one ptcset
        // per dirty state. Setting maxparticles and then calling emit therefore reaches the host
        // as ptcset followed by ptcemit. Modifier ids count up from 0 for each state.
        // __destroyEmitterFor flushes pending writes rather than discarding them before it drops
        // the state.
        Js.Execute(@"
            (function () {
                const host = globalThis.__particleHost;
                delete globalThis.__particleHost;

                const registry = new Map();   // 'owner\0id' -> root emitter state
                const dirty = new Set();

                const EMITTER_PROPS = {
                    delaymin: 'number', delaymax: 'number', nrofparticles: 'number',
                    maxparticles: 'number',
                    emitautomatically: 'boolean', isfrozen: 'boolean',
                    continueafterdestroy: 'boolean', attachposition: 'boolean',
                    firstinfront: 'boolean', autorotation: 'boolean',
                    cliptoscreen: 'boolean', wraptoclippingbox: 'boolean',
                };
                const EMITTER_DEFAULTS = {
                    delaymin: 0.5, delaymax: 0.5, nrofparticles: 1, maxparticles: 100,
                    emitautomatically: true, isfrozen: false, continueafterdestroy: false,
                    attachposition: false, firstinfront: true, autorotation: false,
                    cliptoscreen: false, wraptoclippingbox: false,
                };
                // zangle/zd/zd1/zd2 are accepted for Graal script compatibility
                // and ignored (no 3D axis here).
                const PARTICLE_PROPS = {
                    x: 'number', y: 'number', movex: 'number', movey: 'number',
                    angle: 'number', zangle: 'number', speed: 'number', spin: 'number',
                    lifetime: 'number', alpha: 'number', rotation: 'number', zoom: 'number',
                    stretchx: 'number', stretchy: 'number',
                    red: 'number', green: 'number', blue: 'number',
                    mode: 'number', image: 'string',
                    drawaslight: 'boolean', lightcolor: 'string', lightintensity: 'number',
                    lightradius: 'number', lightshape: 'string', lightdir: 'number',
                    lightarc: 'number', lightmode: 'number',
                };
                const PARTICLE_DEFAULTS = {
                    x: 0, y: 0, movex: 0, movey: 0, angle: 0, zangle: 0, speed: 0, spin: 0,
                    lifetime: 1, alpha: 1, rotation: 0, zoom: 1, stretchx: 1, stretchy: 1,
                    red: 1, green: 1, blue: 1, mode: 1, image: '',
                    drawaslight: false, lightcolor: '255,255,255', lightintensity: 1,
                    lightradius: 8, lightshape: 'circle', lightdir: 0, lightarc: 90, lightmode: 0,
                };
                const OFFSET_DEFAULTS = { xd: 0, yd: 0, zd: 0 };
                const CLIP_DEFAULTS = { xd1: 0, yd1: 0, zd1: 0, xd2: 0, yd2: 0, zd2: 0 };
                const MOD_VARS = new Set(['x', 'y', 'movex', 'movey', 'angle', 'speed',
                    'rotation', 'spin', 'stretchx', 'stretchy', 'red', 'green', 'blue',
                    'alpha', 'zoom', 'lightintensity', 'lightradius', 'lightdir', 'lightarc']);

                function numbersOnly(defaults) {
                    const map = Object.create(null);
                    for (const key of Object.keys(defaults)) map[key] = 'number';
                    return map;
                }
                const OFFSET_PROPS = numbersOnly(OFFSET_DEFAULTS);
                const CLIP_PROPS = numbersOnly(CLIP_DEFAULTS);

                function checkType(prop, value, type) {
                    if (typeof value !== type)
                        throw new TypeError(String(prop) + ' must be a ' + type);
                    if (type === 'number' && !Number.isFinite(value))
                        throw new TypeError(String(prop) + ' must be finite');
                }

                // Method calls enqueue directly, but buffered property writes
                // travel via the flush hook and would otherwise land AFTER
                // them in the same batch. Flushing the emitter's buffer here
                // keeps program order.
                function flushPendingNow(st) {
                    if (Object.keys(st.pending).length > 0) {
                        __enqueueCommand('ptcset', [st.owner, st.id, st.path, st.pending]);
                        st.pending = Object.create(null);
                    }
                    dirty.delete(st);
                }

                function makeSubProxy(st, key, props, defaults) {
                    const applied = Object.assign(Object.create(null), defaults);
                    return new Proxy({}, {
                        get(_, prop) {
                            if (typeof prop !== 'string') return undefined;
                            return applied[prop];
                        },
                        set(_, prop, value) {
                            const type = props[prop];
                            if (type === undefined)
                                return false;   // unknown prop: TypeError in module code
                            checkType(prop, value, type);
                            applied[prop] = value;
                            let sub = st.pending[key];
                            if (!sub) sub = st.pending[key] = Object.create(null);
                            sub[prop] = value;
                            dirty.add(st);
                            return true;
                        },
                    });
                }

                function makeEntry(schedule, variable, modtype, valuemin, valuemax) {
                    const v = String(variable), mt = String(modtype);
                    if (!MOD_VARS.has(v))
                        throw new TypeError(""'"" + v + ""' is not a modifiable particle variable"");
                    if (mt !== 'replace' && mt !== 'add' && mt !== 'multiply')
                        throw new TypeError(""modification type must be 'replace', 'add' or 'multiply'"");
                    if (schedule === 'range' && mt === 'multiply')
                        throw new TypeError(""range modifiers only allow 'replace' or 'add'"");
                    const lo = Number(valuemin), hi = Number(valuemax);
                    if (!Number.isFinite(lo) || !Number.isFinite(hi))
                        throw new TypeError('valuemin/valuemax must be finite numbers');
                    return [v, mt, lo, hi];
                }

                function makeModifierApi(st, scope) {
                    return function (type, rangemin, rangemax, variable, modtype, valuemin, valuemax) {
                        const schedule = String(type);
                        if (schedule !== 'once' && schedule !== 'impulse' && schedule !== 'range')
                            throw new TypeError(""modifier type must be 'once', 'impulse' or 'range'"");
                        const rmin = Number(rangemin), rmax = Number(rangemax);
                        if (!Number.isFinite(rmin) || !Number.isFinite(rmax))
                            throw new TypeError('rangemin/rangemax must be finite numbers');
                        const entry = makeEntry(schedule, variable, modtype, valuemin, valuemax);
                        flushPendingNow(st);
                        const modId = st.nextModId++;
                        __enqueueCommand('ptcmodadd',
                            [st.owner, st.id, st.path, modId, scope, schedule, rmin, rmax, [entry]]);
                        return {
                            addmod(v, mt, lo, hi) {
                                __enqueueCommand('ptcmodextend', [st.owner, st.id, st.path, modId,
                                    makeEntry(schedule, v, mt, lo, hi)]);
                                return this;
                            },
                        };
                    };
                }

                function makeEmitter(owner, id, path) {
                    const st = {
                        owner, id, path,
                        pending: Object.create(null),
                        applied: Object.assign(Object.create(null), EMITTER_DEFAULTS),
                        nextModId: 0,
                        dropState: null,
                        proxy: null,
                    };
                    const particleProxy = makeSubProxy(st, 'particle', PARTICLE_PROPS, PARTICLE_DEFAULTS);
                    const offsetProxy = makeSubProxy(st, 'emissionoffset', OFFSET_PROPS, OFFSET_DEFAULTS);
                    const clipProxy = makeSubProxy(st, 'clippingbox', CLIP_PROPS, CLIP_DEFAULTS);
                    const addLocal = makeModifierApi(st, 'local');
                    const addGlobal = makeModifierApi(st, 'global');
                    const addEmit = makeModifierApi(st, 'emit');

                    st.proxy = new Proxy({}, {
                        get(_, prop) {
                            if (typeof prop !== 'string') return undefined;
                            if (prop === 'particle') return particleProxy;
                            if (prop === 'emissionoffset') return offsetProxy;
                            if (prop === 'clippingbox') return clipProxy;
                            if (prop === 'dropemitter') {
                                if (st.path !== '')
                                    throw new Error('nested dropemitter is not supported');
                                if (!st.dropState) st.dropState = makeEmitter(owner, id, 'drop');
                                return st.dropState.proxy;
                            }
                            if (prop === 'currentparticlecount' || prop === 'emittedparticles')
                                return host.read(owner, id, st.path, prop);
                            if (prop === 'emit') return () => {
                                flushPendingNow(st);
                                __enqueueCommand('ptcemit', [owner, id, st.path]);
                            };
                            if (prop === 'removeparticles') return () => {
                                flushPendingNow(st);
                                __enqueueCommand('ptcclear', [owner, id, st.path]);
                            };
                            if (prop === 'removemodifiers') return () => {
                                flushPendingNow(st);
                                __enqueueCommand('ptcmodclear', [owner, id, st.path]);
                            };
                            if (prop === 'addlocalmodifier') return addLocal;
                            if (prop === 'addglobalmodifier') return addGlobal;
                            if (prop === 'addemitmodifier') return addEmit;
                            return st.applied[prop];
                        },
                        set(_, prop, value) {
                            if (prop === 'emissionoffset' || prop === 'clippingbox') {
                                if (value === null || typeof value !== 'object')
                                    throw new TypeError(String(prop) + ' must be an object');
                                const target = prop === 'emissionoffset' ? offsetProxy : clipProxy;
                                for (const key of Object.keys(value)) target[key] = value[key];
                                return true;
                            }
                            const type = EMITTER_PROPS[prop];
                            if (type === undefined) return false;
                            checkType(prop, value, type);
                            st.applied[prop] = value;
                            st.pending[prop] = value;
                            dirty.add(st);
                            return true;
                        },
                    });
                    return st;
                }

                globalThis.__emitterFor = function (owner, id) {
                    const key = owner + '\0' + id;
                    let st = registry.get(key);
                    if (!st) { st = makeEmitter(owner, id, ''); registry.set(key, st); }
                    return st.proxy;
                };

                // Runs from destroyImage BEFORE it enqueues imgdestroy, so
                // flushing here (not discarding) lands buffered writes like
                // continueafterdestroy=true ahead of the destroy command.
                globalThis.__destroyEmitterFor = function (owner, id) {
                    const st = registry.get(owner + '\0' + id);
                    if (st) {
                        flushPendingNow(st);
                        if (st.dropState) flushPendingNow(st.dropState);
                        registry.delete(owner + '\0' + id);
                    }
                };

                __registerFlushHook(function () {
                    for (const st of dirty) {
                        if (Object.keys(st.pending).length > 0) {
                            __enqueueCommand('ptcset', [st.owner, st.id, st.path, st.pending]);
                            st.pending = Object.create(null);
                        }
                    }
                    dirty.clear();
                });
            })();
        ");
    }

    /// <summary>
    /// True when the first three arguments are a string owner, a number id and a string path.
    /// Callers then read those three without further checks.
    /// </summary>
    private static bool IsEmitterRef(System.Text.Json.JsonElement[] args) =>
        args.Length >= 3
        && args[0].ValueKind == JsonValueKind.String
        && args[1].ValueKind == JsonValueKind.Number
        && args[2].ValueKind == JsonValueKind.String;

    /// <summary>
    /// Runs an NPC's client-side script (main-thread only). onCreated runs
    /// with `this` bound to the NPC's view.
    /// </summary>
    public void LoadNpcScript(uint npcId, string js)
    {
        // Uses the same "npc:<id>" key as NPC class joins, so joins made through JoinNpcClass
        // attach to this script.
        var key = NpcScriptKey(npcId);
        UnloadScript(key);   // rerun = fresh state
        // The content hash names the module.
        var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(js)))[..8];
        // Makes the key the owner of images and listeners created while the self proxy is built,
        // the bundle loads and onCreated runs.
        Js.SetGlobal("__currentWeapon", key);
        try
        {
            // The self proxy first answers id, name, attr, colors and its method props. Next come
            // replicated props with read-your-writes, then state the script assigned, then
            // functions from joined classes via __resolveSelfFn. Assigning id, name, blocking,
            // attr or a class prop throws.
            var self = (JsObject)Js.CallGlobal("__makeNpcSelf", (double)npcId);
            // The module name is "npc:" plus the first 8 uppercase hash characters of the script.
            // The display name is "npc-" plus the id, e.g. "npc-42".
            var module = LoadBundle(key, js, $"npc:{version}", $"npc-{npcId}", "npc",
                self: self, created: false);
            // onCreated is optional; a script without it loads without error.
            module.TryInvoke("onCreated");
        }
        catch (Exception e)
        {
            // A script that throws during load is logged and unloaded, so it leaves no partial
            // state.
            Console.WriteLine($"[npc] clientside script of NPC {npcId} failed: {e.Message}");
            UnloadScript(key);
        }
        finally
        {
            // Cleared even on failure, so later calls are not attributed to this NPC.
            Js.SetGlobal("__currentWeapon", null);
            // Applies the commands queued during load, including the first npcset batch from the
            // self proxy.
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// JSON rows of tile types for a rect; each side is clamped to 1024 tiles
    /// and the coordinates are floored.
    /// </summary>
    private string TileTypeRectJson(double x, double y, double w, double h)
    {
        // Any NaN or infinite argument yields an empty array instead of a loop over an undefined
        // size.
        if (!(double.IsFinite(x) && double.IsFinite(y)
              && double.IsFinite(w) && double.IsFinite(h)))
            return "[]";
        var maxSide = TileTypeRectMaxSide;
        // Sides are floored and then clamped: w = 2.7 reads 2 columns, w = -3 reads none and gives
        // "[]", and w = 5000 reads 1024.
        var width = (int)Math.Clamp(Math.Floor(w), 0, maxSide);
        var height = (int)Math.Clamp(Math.Floor(h), 0, maxSide);
        // Floors rather than truncates, so x = -0.5 starts at column -1.
        var x0 = Math.Floor(x);
        var y0 = Math.Floor(y);
        // Initial capacity guess of about three characters per cell plus row brackets. The builder
        // grows if tile types print longer.
        var json = new StringBuilder(2 + height * (width * 3 + 3));
        json.Append('[');
        // Rows are outer and columns inner, so x = 10.4, y = 3, w = 2, h = 2 gives
        // [[t(10,3),t(11,3)],[t(10,4),t(11,4)]].
        for (var dy = 0; dy < height; dy++)
        {
            if (dy > 0) json.Append(',');
            json.Append('[');
            for (var dx = 0; dx < width; dx++)
            {
                if (dx > 0) json.Append(',');
                // Each double tile type is truncated to an integer before printing.
                json.Append((int)_tileType(x0 + dx, y0 + dy));
            }
            json.Append(']');
        }
        return json.Append(']').ToString();
    }

    private void RegisterHostApi()
    {
        // Called from script code via the command queue — always runs on the
        // main thread.
        Dispatcher.Register("disabledefmovement", (_) => _players.DefaultMovementEnabled = false);
        // Each toggle command flips one PlayerManager flag and reads no arguments.
        Dispatcher.Register("enabledefmovement", (_) => _players.DefaultMovementEnabled = true);
        Dispatcher.Register("disabledefnicks", (_) => _players.DefaultNicksEnabled = false);
        Dispatcher.Register("enabledefnicks", (_) => _players.DefaultNicksEnabled = true);
        Dispatcher.Register("disabledefchat", (_) => _players.DefaultChatEnabled = false);
        Dispatcher.Register("enabledefchat", (_) => _players.DefaultChatEnabled = true);
        // Raises ChatSubmitted with the text; with no subscriber, the text goes nowhere.
        Dispatcher.Register("sendchat", (args) =>
        {
            if (args.Length < 1 || args[0].ValueKind != JsonValueKind.String) {
                Console.WriteLine("[weapon] sendchat needs a string; dropped.");
                return;
            }
            ChatSubmitted?.Invoke(args[0].GetString()!);
        });
        // Arguments after the name become the params array: setAni('sword', 1, 'x') passes
        // [1,"x"], and setAni('idle') passes an empty string.
        Dispatcher.Register("setAni", (args) =>
        {
            if (args.Length < 1 || args[0].ValueKind != JsonValueKind.String) {
                Console.WriteLine("[weapon] setAni needs an animation name; dropped.");
                return;
            }
            var paramsJson = args.Length > 1
                ? JsonSerializer.Serialize(args.AsSpan(1).ToArray())
                : "";
            // A null result means AniParamsRules rejected the params. The command is then dropped
            // and the animation does not change.
            var normalized = AniParamsRules.Normalize(paramsJson);
            if (normalized == null)
            {
                Console.WriteLine(
                    $"[weapon] setAni params exceed {16} values or {2048} characters of JSON; dropped.");
                return;
            }
            // Applies the name and the normalized params to the local player.
            _players.SetLocalAni(args[0].GetString()!, normalized);
        });
        // Needs two numbers in tile units. Values that overflow float become infinity after the
        // cast and are dropped without a log line.
        Dispatcher.Register("setfocus", (args) =>
        {
            if (args.Length < 2
                || args[0].ValueKind != JsonValueKind.Number
                || args[1].ValueKind != JsonValueKind.Number)
            {
                Console.WriteLine("[weapon] setfocus needs (x, y) in tiles; dropped.");
                return;
            }
            var x = (float)args[0].GetDouble();
            var y = (float)args[1].GetDouble();
            if (!float.IsFinite(x) || !float.IsFinite(y))
                return;
            _camera.SetFocus(x, y);
        });
        // Returns the camera to its default focus and ignores any arguments.
        Dispatcher.Register("resetfocus", (_) => _camera.ResetFocus());
        // Asks the level owner to update; the command takes no arguments.
        Dispatcher.Register("updatelevel", (_) => _updateLevel());
        // Applies one image's pending props from the image flush hook. pending holds only the
        // props written since the last flush, with colour sent as red, green and blue rather than
        // tint.
        Dispatcher.Register("imgset", (args) =>
        {
            if (args.Length >= 3
                && args[0].ValueKind == JsonValueKind.String
                && args[1].ValueKind == JsonValueKind.Number
                && args[2].ValueKind == JsonValueKind.Object)
                _images.Set(args[0].GetString()!, (int)args[1].GetDouble(), args[2]);
        });
        // Queued by destroyImage after that image's emitter writes were flushed, so an emitter
        // write such as continueafterdestroy arrives first.
        Dispatcher.Register("imgdestroy", (args) =>
        {
            if (args.Length >= 2
                && args[0].ValueKind == JsonValueKind.String
                && args[1].ValueKind == JsonValueKind.Number)
            {
                var owner = args[0].GetString()!;
                var id = (int)args[1].GetDouble();
                // The particle manager learns about the destroyed image before the image itself is
                // destroyed.
                _particles?.OnImageDestroyed(owner, id);
                _images.Destroy(owner, id);
            }
        });

        // Getters / queries — these run synchronously at their statement.
        Js.SetGlobal("camerax", new Func<double>(() => _camera.OffsetPx.X));
        // camerax and cameray read the current camera offset in pixels at the moment of the call.
        Js.SetGlobal("cameray", new Func<double>(() => _camera.OffsetPx.Y));
        // A null name is treated as an empty string before the size lookup.
        Js.SetGlobal("getimgwidth", new Func<string, double>(name => _images.GetImageSize(name ?? "").X));
        Js.SetGlobal("getimgheight", new Func<string, double>(name => _images.GetImageSize(name ?? "").Y));
        // The int casts truncate coordinates toward zero, so -0.5 becomes 0, unlike the flooring
        // in tiletyperect.
        Js.SetGlobal("gettile", new Func<double, double, double, double>((layer, x, y) =>
            _getTile((int)layer, (int)x, (int)y)));
        Js.SetGlobal("__onwall", new Func<double, double, double, double, bool>((x, y, w, h) =>
            _onWall(x, y, w, h)));
        // Passes doubles straight through; any rounding happens inside the tile-type function.
        Js.SetGlobal("tiletype", new Func<double, double, double>((x, y) => _tileType(x, y)));
        // Returns JSON text, which the tiletyperect wrapper parses into nested arrays.
        Js.SetGlobal("__tiletyperect", new Func<double, double, double, double, string>(TileTypeRectJson));
        Js.Execute("globalThis.onwall = (x, y, w = 0, h = 0) => __onwall(Number(x), Number(y), Number(w), Number(h));" +
            "globalThis.tiletyperect = (x, y, w, h) => JSON.parse(__tiletyperect(Number(x), Number(y), Number(w), Number(h)));");

        // GMAP translations (null when the source isn't a loaded GMAP).
        Js.SetGlobal("__gmaptolevel", new Func<string, double, double, string>(
            (gmapName, gx, gy) => _gmapToLevel(gmapName, gx, gy)));
        // Follows the same null-for-unknown contract as __gmaptolevel.
        Js.SetGlobal("__leveltogmap", new Func<string, double, double, string>(
            (levelName, x, y) => _levelToGmap(levelName, x, y)));
        // The wrappers coerce arguments with String and Number. A null or empty reply becomes
        // null; anything else becomes parsed JSON.
        Js.Execute("""
            globalThis.gmaptolevel = (gmapName, gx, gy) => {
                const json = __gmaptolevel(String(gmapName ?? ''), Number(gx), Number(gy));
                return json ? JSON.parse(json) : null;
            };
            globalThis.leveltogmap = (levelName, x, y) => {
                const json = __leveltogmap(String(levelName ?? ''), Number(x), Number(y));
                return json ? JSON.parse(json) : null;
            };
            """);

        // player override commands (applied at the next player draw).
        Js.SetGlobal("__replaceani", new Func<string, string, bool>(
            (from, to) => _players.ReplaceAni(from, to)));
        // Uses the same JSON-array-or-null handoff as clearTiles: clearAnis() passes null and
        // clearAnis('a') passes ["a"].
        Js.SetGlobal("__clearanis", new Action<string>(
            (json) => _players.ClearAnis(json == null
                ? null
                : System.Text.Json.JsonSerializer.Deserialize<string[]>(json))));
        // replaceAni echoes a notice when PlayerManager rejects the pair.
        Js.Execute("""
            globalThis.replaceAni = (from, to) => {
                if (!__replaceani(String(from ?? ''), String(to ?? '')))
                    echo('replaceAni: invalid animation name (' + from + ' -> ' + to + '); ignored.');
            };
            globalThis.clearAnis = (...names) =>
                __clearanis(names.length ? JSON.stringify(names.map(String)) : null);
            """);

        // Player handles for scripts: a read-only live view of a player
        // (identity, position, chat, etc.), plus gani scripts' `params`.
        Js.SetGlobal("__ganiPlayer", new Func<double, object?>(
            (id) => new PlayerHandleView(_players, (uint)id)));
        // Returns a JSON array of loaded player ids. The players getter uses it both to list
        // handles and to prune cached handles whose ids are gone.
        Js.SetGlobal("__playerIds", new Func<string>(() =>
            System.Text.Json.JsonSerializer.Serialize(_players.LoadedIds())));
        // Returns -1 when no player has that account, and findplayer maps any negative id to null.
        Js.SetGlobal("__playerIdByAccount", new Func<string, double>(account =>
        {
            var player = _players.FindByAccount(account);
            return player == null ? -1 : player.PlayerId;
        }));
        // Read by __localAttr and __localAniParams in the script below. That script caches one
        // frozen handle per player id, and findplayer, players, __playerHandle and gani factories
        // all return that same object. It lasts until __forgetPlayerHandle deletes it or the
        // players getter prunes an id that is no longer loaded; a later lookup then builds a new
        // handle.
        Js.SetGlobal("__localPlayerId",
            new Func<double>(() => _players.Local.PlayerId));
        // Per player: a deep-frozen attr view plus a frozen aniParams view,
        // each re-parsed only when the server changed the player's data.
        Js.Execute("""
            (function () {
                const makeView = globalThis.__ganiPlayer;
                const handles = new Map();
                function deepFreeze(value) {
                    if (value !== null && typeof value === 'object') {
                        for (const key of Object.keys(value)) deepFreeze(value[key]);
                        Object.freeze(value);
                    }
                    return value;
                }
                // Parses a JSON object into a deep-frozen value; attrs are
                // read-only on the client, so writes throw in module code.
                globalThis.__frozenJson = json => deepFreeze(JSON.parse(json || '{}'));
                function makeHandle(id) {
                    const v = makeView(id);
                    // attr re-parses only when the player's attributes changed;
                    // aniParams only when the params JSON changed.
                    let attrVersion = -1, attr, aniParamsJson, aniParams;
                    return Object.freeze({
                        get id() { return id; },
                        get name() { return v.name; },
                        get account() { return v.name; },
                        get nick() { return v.nick; },
                        get nickcolor() { return v.nickcolor; },
                        get nickshadow() { return v.nickshadow; },
                        get nickshadowcolor() { return v.nickshadowcolor; },
                        get x() { return v.x; },
                        get y() { return v.y; },
                        get dir() { return v.dir; },
                        get chat() { return v.chat; },
                        get ani() { return v.ani; },
                        get aniParams() {
                            const json = v.aniParamsJson;
                            if (json !== aniParamsJson) { aniParams = __frozenJson(json || '[]'); aniParamsJson = json; }
                            return aniParams;
                        },
                        get head() { return v.head; },
                        get body() { return v.body; },
                        get colors() { return Object.freeze([0, 1, 2, 3, 4].map(i => v.getColor(i))); },
                        get islocal() { return v.islocal; },
                        get isnpc() { return false; },
                        get attr() {
                            const ver = v.attrsVersion;
                            if (ver !== attrVersion) { attr = __frozenJson(v.attrsJson); attrVersion = ver; }
                            return attr;
                        },
                    });
                }
                // The cached handle for a player id (same object as in `players`).
                function handleFor(id) {
                    let h = handles.get(id);
                    if (!h) {
                        handles.set(id, h = makeHandle(id));
                        __charRefs.set(h, { npc: false, id });   // ctrl.actor.player
                    }
                    return h;
                }
                globalThis.__playerHandle = id => handleFor(Number(id));
                globalThis.__forgetPlayerHandle = id => { handles.delete(Number(id)); };
                // Gani scripts' `params`: one stable array view per script
                // key, reading the key's current (deep-frozen) params.
                const ganiParams = new Map(), ganiViews = new Map();
                globalThis.__setGaniParams = (key, json) => {
                    if (json == null) { ganiParams.delete(key); ganiViews.delete(key); }
                    else ganiParams.set(key, deepFreeze(JSON.parse(json)));
                };
                globalThis.__ganiParams = key => {
                    let view = ganiViews.get(key);
                    if (!view) {
                        const current = () => ganiParams.get(key) ?? EMPTY_PARAMS;
                        view = new Proxy([], {
                            get(_, name) {
                                const arr = current();
                                const value = Reflect.get(arr, name, arr);
                                return typeof value === 'function' ? value.bind(arr) : value;
                            },
                            has(_, name) { return name in current(); },
                            ownKeys() { return Reflect.ownKeys(current()); },
                            getOwnPropertyDescriptor(_, name) {
                                const d = Reflect.getOwnPropertyDescriptor(current(), name);
                                // Proxy invariants vs the empty target: only 'length'
                                // (writable there) may be reported non-configurable.
                                if (d && name === 'length') d.writable = true;
                                else if (d) d.configurable = true;
                                return d;
                            },
                            set() { return false; },
                            deleteProperty() { return false; },
                            defineProperty() { return false; },
                        });
                        ganiViews.set(key, view);
                    }
                    return view;
                };
                const EMPTY_PARAMS = Object.freeze([]);
                // Local `player.attr` (the player proxy is installed before this).
                globalThis.__localAttr = () => handleFor(__localPlayerId()).attr;
                globalThis.__localAniParams = () => handleFor(__localPlayerId()).aniParams;
                // findplayer(account): a handle on a player this client can
                // see (local player included), or null.
                globalThis.findplayer = account => {
                    const id = __playerIdByAccount(String(account ?? ''));
                    return id < 0 ? null : handleFor(id);
                };
                Object.defineProperty(globalThis, 'players', {
                    get() {
                        const ids = JSON.parse(__playerIds());
                        const live = new Set(ids);
                        for (const id of handles.keys())
                            if (!live.has(id)) handles.delete(id);
                        return ids.map(handleFor);
                    },
                });
            })();
        """);
        // __frozenJson was defined by the script just run. Wrapping it lets PlayerSnapshot freeze
        // attrs with the same deep-freeze, with a null result mapped to JsUndefined. The wrapper
        // is kept in _frozenJson so Dispose can tell whether the static still points here.
        var frozenJson = (JsObject)Js.GetGlobal("__frozenJson");
        // Player snapshots freeze their attrs with the same function.
        PlayerSnapshot.FrozenJson = _frozenJson = json => frozenJson.Invoke(json) ?? JsUndefined.Value;

        // Client flag writes from scripts are batched and applied on flush.
        Dispatcher.Register("setclientflag", (args) =>
        {
            // Without a string name the command is dropped. A non-string second argument is passed
            // on as null, which requests deletion.
            if (args.Length < 2 || args[0].ValueKind != JsonValueKind.String)
                return;
            string? json = args[1].ValueKind == JsonValueKind.String ? args[1].GetString() : null;
            _setClientFlag(args[0].GetString()!, json);
        });
        // Installed after __frozenJson and the player handles. The image API looks up __emitterFor
        // only when an emitter is read, so AttachParticles may run later.
        InstallImageApi();
        InstallFlagApi();
        // Collections are installed last and seed their mirrors at once through ReseedCollections.
        InstallCollectionApi();
    }

    private void InstallFlagApi()
    {
        // Writes to client need a name of 1 to 128 characters and JSON of at most 8192 characters.
        // The value is stored as a parse of its JSON, so client.pos = {x: 1} holds a copy, not the
        // caller's object. Each write or delete records the name in dirty with its JSON text or
        // null. Later writes in one flush window overwrite earlier ones, so only the last value
        // per name is sent as setclientflag. clientr and serverr accept only reads; writes and
        // deletes echo a notice and return true so the script keeps running.
        Js.Execute("""
            (function () {
                const state = { client: {}, clientr: {}, serverr: {} };
                const dirty = new Map();   // name -> raw JSON string | null (delete)

                function deepFreeze(value) {
                    if (value && typeof value === 'object') {
                        for (const key of Object.keys(value))
                            deepFreeze(value[key]);
                        Object.freeze(value);
                    }
                    return value;
                }

                globalThis.__seedFlags = function (scope, json) {
                    const obj = JSON.parse(json);
                    if (scope !== 'client')
                        for (const key of Object.keys(obj))
                            deepFreeze(obj[key]);
                    state[scope] = obj;
                };
                globalThis.__applyFlagDelta = function (scope, name, json) {
                    if (json === null || json === undefined)
                        delete state[scope][name];
                    else
                        state[scope][name] = scope === 'client'
                            ? JSON.parse(json) : deepFreeze(JSON.parse(json));
                };

                globalThis.client = new Proxy({}, {
                    get(_, name) {
                        return typeof name === 'string' ? state.client[name] : undefined;
                    },
                    set(_, name, value) {
                        if (typeof name !== 'string') return false;
                        if (name.length === 0 || name.length > 128)
                            throw new TypeError('flag name must be 1-128 characters');
                        if (value === null || value === undefined) {
                            delete state.client[name];
                            dirty.set(name, null);
                            return true;
                        }
                        const json = JSON.stringify(value);
                        if (json === undefined)
                            throw new TypeError('client.' + name + ' must be JSON-serializable');
                        if (json.length > 8192)
                            throw new TypeError('client.' + name + ' exceeds 8192 characters of JSON');
                        state.client[name] = JSON.parse(json);
                        dirty.set(name, json);
                        return true;
                    },
                    deleteProperty(_, name) {
                        if (typeof name === 'string') {
                            delete state.client[name];
                            dirty.set(name, null);
                        }
                        return true;
                    },
                    has(_, name) { return name in state.client; },
                    ownKeys(_) { return Reflect.ownKeys(state.client); },
                    getOwnPropertyDescriptor(_, name) {
                        if (!(name in state.client)) return undefined;
                        return { value: state.client[name], writable: true,
                                 enumerable: true, configurable: true };
                    },
                });

                function readonlyBag(scope) {
                    return new Proxy({}, {
                        get(_, name) {
                            return typeof name === 'string' ? state[scope][name] : undefined;
                        },
                        set(_, name, value) {
                            echo('[weapon] ' + scope + '.' + String(name)
                                + ' is read-only on the client; write ignored.');
                            return true;   // swallow rather than crash the script
                        },
                        deleteProperty(_, name) {
                            echo('[weapon] ' + scope + '.' + String(name)
                                + ' is read-only on the client; delete ignored.');
                            return true;
                        },
                        has(_, name) { return name in state[scope]; },
                        ownKeys(_) { return Reflect.ownKeys(state[scope]); },
                        getOwnPropertyDescriptor(_, name) {
                            if (!(name in state[scope])) return undefined;
                            return { value: state[scope][name], writable: false,
                                     enumerable: true, configurable: true };
                        },
                    });
                }
                globalThis.clientr = readonlyBag('clientr');
                globalThis.serverr = readonlyBag('serverr');

                __registerFlushHook(function () {
                    for (const [name, json] of dirty)
                        __enqueueCommand('setclientflag', [name, json]);
                    dirty.clear();
                });
            })();
        """);
        // Also called directly so the views reflect state loaded before this
        // method runs.
        ReseedFlags();
    }

    /// <summary>
    /// Applies a flag change to the script-side mirror of the given scope.
    /// Main-thread only, like all script code.
    /// </summary>
    public void ApplyFlagDelta(string scope, string name, string? json) =>
        Js.CallGlobal("__applyFlagDelta", scope, name, json);

    /// <summary>
    /// Reinstalls the flag mirrors from the current flag state.
    /// </summary>
    public void ReseedFlags()
    {
        // Each call replaces the whole scope object. On seeding, clientr and serverr values are
        // deep-frozen per key, while client values stay mutable.
        Js.CallGlobal("__seedFlags", "client", _flagSnapshot("client"));
        Js.CallGlobal("__seedFlags", "clientr", _flagSnapshot("clientr"));
        Js.CallGlobal("__seedFlags", "serverr", _flagSnapshot("serverr"));
    }

    /// <summary>
    /// Installs `collection(name)` plus the `__applyCollectionOps` /
    /// `__dropCollection` / `__seedCollection` globals the host calls when
    /// mirror state changes, and the change/reset/query/fetch plumbing.
    /// </summary>
    private void InstallCollectionApi()
    {
        // Both query and fetch get a numeric ticket from this host view. The script stores its
        // promise callbacks under that ticket, and SettleCollectionQuery or SettleCollectionFetch
        // later resolves or rejects them; unknown tickets are ignored. fetch skips keys already
        // mirrored or known missing and waits on any fetch already in flight for a key. It sends
        // one request for the rest, so fetch(['a', 'b']) with 'a' mirrored requests only ['b'].
        Js.SetGlobal("__collQueryHost", new CollectionQueryHostView(this));
        // colls holds, per collection name, the records of each scope, the change and reset
        // listeners, the keys confirmed missing and the fetches in flight. get returns the first
        // scope that has the key, and keys returns the sorted union over all scopes. An op of kind
        // 2 deletes the record and fires change with null. Kind 1 merges into an existing plain
        // object, so {a:1} plus {b:2} stores {a:1, b:2}; other kinds replace. Stored records are
        // deep-frozen, and a record appearing clears its key from the missing set. Listeners run
        // with their owner as the current script, and a throwing listener is echoed without
        // stopping the rest.
        Js.Execute("""
            (function () {
                const colls = new Map();   // name -> { scopes: Map<scope, records>, listeners }

                function deepFreeze(value) {
                    if (value && typeof value === 'object') {
                        for (const key of Object.keys(value))
                            deepFreeze(value[key]);
                        Object.freeze(value);
                    }
                    return value;
                }

                function stateOf(name) {
                    let state = colls.get(name);
                    if (!state)
                        colls.set(name, state = {
                            scopes: new Map(),
                            listeners: { change: [], reset: [] },
                            // Replicate-'cache' fetch state: keys the server
                            // confirmed missing (fetch resolves null without a
                            // round trip) and keys with a fetch in flight
                            // (coalesced onto one promise). Session-only.
                            negatives: new Set(),
                            inflight: new Map(),
                        });
                    return state;
                }

                function fire(state, event, args) {
                    const listeners = state.listeners[event];
                    if (!listeners || listeners.length === 0)
                        return;
                    // Copy: a listener may add/remove listeners while running.
                    for (const entry of [...listeners]) {
                        const prevOwner = globalThis.__currentWeapon;
                        const prevKey = globalThis.__currentScriptKey;
                        globalThis.__currentWeapon = entry.owner;
                        globalThis.__currentScriptKey = entry.owner;
                        try { entry.fn(...args); }
                        catch (e) {
                            echo('[collection] ' + event + " listener failed: "
                                + (e && e.message ? e.message : String(e)));
                        }
                        finally {
                            globalThis.__currentWeapon = prevOwner;
                            globalThis.__currentScriptKey = prevKey;
                        }
                    }
                }

                globalThis.__seedCollection = function (name, scope, json) {
                    const state = stateOf(name);
                    const records = JSON.parse(json);
                    for (const key of Object.keys(records))
                        deepFreeze(records[key]);
                    state.scopes.set(scope, records);
                    fire(state, 'reset', []);
                };
                globalThis.__applyCollectionOps = function (name, scope, opsJson) {
                    const state = stateOf(name);
                    let records = state.scopes.get(scope);
                    if (!records)
                        state.scopes.set(scope, records = Object.create(null));
                    for (const op of JSON.parse(opsJson)) {
                        const key = op.key;
                        if (op.kind === 2) {
                            if (key in records) {
                                delete records[key];
                                fire(state, 'change', [key, null]);
                            }
                            continue;
                        }
                        // The host embeds the record JSON raw inside the ops
                        // array, so it arrives here already parsed.
                        let record = typeof op.json === 'string' ? JSON.parse(op.json) : op.json;
                        if (op.kind === 1) {
                            const existing = records[key];
                            if (existing && typeof existing === 'object' && !Array.isArray(existing)
                                && record && typeof record === 'object' && !Array.isArray(record))
                                record = Object.assign({}, existing, record);
                        }
                        deepFreeze(record);
                        records[key] = record;
                        // A record appearing invalidates a cached fetch miss.
                        state.negatives.delete(key);
                        fire(state, 'change', [key, record]);
                    }
                };
                globalThis.__dropCollection = function (name, scope) {
                    const state = colls.get(name);
                    if (!state || !state.scopes.delete(scope))
                        return;
                    fire(state, 'reset', []);
                };
                globalThis.__removeCollectionListenersOwnedBy = function (owner) {
                    for (const state of colls.values()) {
                        for (const event of Object.keys(state.listeners))
                            state.listeners[event] =
                                state.listeners[event].filter(l => l.owner !== owner);
                    }
                };

                globalThis.__collQueryPending = new Map();
                globalThis.__collSettleQuery = function (ticket, ok, payload) {
                    const pending = __collQueryPending.get(ticket);
                    if (!pending)
                        return;
                    __collQueryPending.delete(ticket);
                    if (ok) pending.resolve(JSON.parse(payload));
                    else pending.reject(new Error(payload));
                };

                globalThis.__collFetchPending = new Map();
                globalThis.__collSettleFetch = function (ticket, ok, payload) {
                    const pending = __collFetchPending.get(ticket);
                    if (!pending)
                        return;
                    __collFetchPending.delete(ticket);
                    const state = stateOf(pending.name);
                    for (const key of pending.keys)
                        state.inflight.delete(key);
                    if (ok) {
                        // Fetched records were already applied through
                        // __applyCollectionOps; only the misses remain.
                        for (const key of JSON.parse(payload).missing)
                            state.negatives.add(key);
                        pending.resolve();
                    } else {
                        pending.reject(new Error(payload));
                    }
                };

                globalThis.collection = function (name) {
                    name = String(name);
                    const handle = {
                        name,
                        get(key) {
                            key = String(key);
                            for (const records of stateOf(name).scopes.values()) {
                                if (key in records)
                                    return records[key];
                            }
                            return undefined;
                        },
                        keys() {
                            const all = new Set();
                            for (const records of stateOf(name).scopes.values())
                                for (const key of Object.keys(records))
                                    all.add(key);
                            return [...all].sort();
                        },
                        forEach(fn) {
                            for (const key of handle.keys())
                                fn(key, handle.get(key));
                        },
                        on(event, fn) {
                            if (event !== 'change' && event !== 'reset')
                                throw new TypeError("unknown collection event '" + String(event) + "'");
                            if (typeof fn !== 'function')
                                throw new TypeError('listener must be a function');
                            stateOf(name).listeners[event].push({
                                fn,
                                owner: globalThis.__currentScriptKey ?? globalThis.__currentWeapon ?? null,
                            });
                            return handle;
                        },
                        off(event, fn) {
                            const state = colls.get(name);
                            if (!state || !state.listeners[event])
                                return;
                            state.listeners[event] = fn
                                ? state.listeners[event].filter(l => l.fn !== fn)
                                : [];
                        },
                        async query(opts) {
                            opts = opts ?? {};
                            const ticket = __collQueryHost.run(name,
                                opts.scope === undefined || opts.scope === null ? '' : String(opts.scope),
                                opts.where === undefined ? '' : String(opts.where),
                                JSON.stringify(opts.params ?? []),
                                Number(opts.limit ?? 0), Number(opts.offset ?? 0));
                            return await new Promise((resolve, reject) =>
                                __collQueryPending.set(ticket, { resolve, reject }));
                        },
                        async fetch(keyOrKeys) {
                            // Replicate-'cache' collections only: resolves the
                            // record (null when it doesn't exist) from the local
                            // mirror when cached, otherwise round-trips to the
                            // server — which registers this client for pushed
                            // updates to exactly the fetched keys. Concurrent
                            // fetches of one key coalesce onto one request.
                            const single = !Array.isArray(keyOrKeys);
                            const keys = (single ? [keyOrKeys] : keyOrKeys).map(String);
                            const state = stateOf(name);
                            const waits = new Set();
                            const toFetch = new Set();
                            for (const key of keys) {
                                if (handle.get(key) !== undefined || state.negatives.has(key))
                                    continue;
                                const pending = state.inflight.get(key);
                                if (pending) waits.add(pending);
                                else toFetch.add(key);
                            }
                            if (toFetch.size > 0) {
                                const wanted = [...toFetch];
                                const promise = new Promise((resolve, reject) => {
                                    const ticket = __collQueryHost.fetch(name, JSON.stringify(wanted));
                                    __collFetchPending.set(ticket,
                                        { name, keys: wanted, resolve, reject });
                                });
                                for (const key of wanted)
                                    state.inflight.set(key, promise);
                                waits.add(promise);
                            }
                            await Promise.all([...waits]);
                            const found = keys.map(key => {
                                const record = handle.get(key);
                                return record === undefined ? null : record;
                            });
                            return single ? found[0] : found;
                        },
                    };
                    return handle;
                };
            })();
        """);
        // Seeds every mirrored scope right away, so collection() reads state that existed before
        // the install.
        ReseedCollections();
    }

    /// <summary>Settles a pending collection query ticket with the server's
    /// reply.</summary>
    public void SettleCollectionQuery(CollectionQueryResultPacket result)
    {
        // On success the payload is an array of {key, record} objects with each record's JSON
        // spliced in raw: ("k1", {"a":1}) gives [{"key":"k1","record":{"a":1}}]. On failure the
        // payload is the error text.
        string payload;
        if (result.Ok)
        {
            // Assemble the result array by hand, splicing each record's raw
            // JSON in.
            using var stream = new MemoryStream();
            // The inner using disposes the writer before ToArray, so everything written is flushed
            // into the stream first.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartArray();
                foreach (var (key, json) in result.Records)
                {
                    writer.WriteStartObject();
                    writer.WriteString("key", key);
                    writer.WritePropertyName("record");
                    writer.WriteRawValue(json);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            payload = Encoding.UTF8.GetString(stream.ToArray());
        }
        else
            payload = result.Error;
        try
        {
            // The ticket travels as a double to match JavaScript numbers. ok selects between
            // resolving with the parsed array and rejecting with an Error that carries the text.
            Js.CallGlobal("__collSettleQuery", (double)result.RequestId, result.Ok, payload);
        }
        catch (Exception e)
        {
            // A throw from the script side is logged rather than passed on to the packet handler.
            Console.WriteLine($"[collection] settling query #{result.RequestId} failed: {e.Message}");
        }
        finally
        {
            // Flushes commands queued during settling, even when settling failed.
            Dispatcher.Flush();
        }
    }

    /// <summary>Settles a pending collection fetch ticket: fetched records
    /// apply through the normal op path; the missing keys become
    /// negative-result entries (client-local cache — resolves null without a
    /// future round trip).</summary>
    public void SettleCollectionFetch(CollectionFetchResultPacket result)
    {
        try
        {
            string payload;
            if (result.Ok)
            {
                // Fetched records go through the normal op path first, so listeners fire and the
                // mirror holds the records before the fetch promise settles.
                if (result.Records.Count > 0)
                {
                    using var stream = new MemoryStream();
                    using (var writer = new Utf8JsonWriter(stream))
                    {
                        writer.WriteStartArray();
                        foreach (var (key, json) in result.Records)
                        {
                            writer.WriteStartObject();
                            // The script deletes on kind 2, merges on kind 1 and replaces
                            // otherwise, so the numeric value of Upsert decides which of these
                            // happens.
                            writer.WriteNumber("kind", (int)CollectionOpKind.Upsert);
                            writer.WriteString("key", key);
                            writer.WritePropertyName("json");
                            writer.WriteRawValue(json);
                            writer.WriteEndObject();
                        }
                        writer.WriteEndArray();
                    }
                    // Must run before __collSettleFetch, because fetch reads its results back from
                    // the mirror after the promise resolves.
                    Js.CallGlobal("__applyCollectionOps", result.Collection, result.Scope,
                        Encoding.UTF8.GetString(stream.ToArray()));
                }
                // Misses are sent as {"missing":[...]}, e.g. keys a and b give
                // {"missing":["a","b"]}. The script adds them to the negatives set, so later
                // fetches of those keys resolve to null locally.
                using var missingStream = new MemoryStream();
                using (var writer = new Utf8JsonWriter(missingStream))
                {
                    writer.WriteStartObject();
                    writer.WriteStartArray("missing");
                    foreach (var key in result.Missing)
                        writer.WriteStringValue(key);
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                payload = Encoding.UTF8.GetString(missingStream.ToArray());
            }
            else
                payload = result.Error;
            // The script clears the in-flight entries for every requested key, then resolves with
            // no value or rejects with the error text.
            Js.CallGlobal("__collSettleFetch", (double)result.RequestId, result.Ok, payload);
        }
        catch (Exception e)
        {
            // Errors from either script call are logged, and the flush still runs.
            Console.WriteLine($"[collection] settling fetch #{result.RequestId} failed: {e.Message}");
        }
        finally
        {
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// Applies a server-pushed collection delta. Runs on the main thread
    /// only, like all host script API, so listeners run where scripts expect.
    /// </summary>
    public void ApplyCollectionDelta(CollectionDeltaPacket delta)
    {
        // Serialises the ops into the array shape __applyCollectionOps expects: a kind number, the
        // key and, for non-delete ops, the raw record JSON under json.
        using var stream = new MemoryStream();
        string opsJson;
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var op in delta.Ops)
            {
                writer.WriteStartObject();
                writer.WriteNumber("kind", (int)op.Kind);
                writer.WriteString("key", op.Key);
                // Delete ops carry no record, which matches the script, since it checks for kind 2
                // before reading json.
                if (op.Kind != CollectionOpKind.Delete)
                {
                    writer.WritePropertyName("json");
                    writer.WriteRawValue(op.Json);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        opsJson = Encoding.UTF8.GetString(stream.ToArray());
        try
        {
            // Listeners fire inside this call, so commands they enqueue are applied by the flush
            // below.
            Js.CallGlobal("__applyCollectionOps", delta.Collection, delta.Scope, opsJson);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[collection] delta to '{delta.Collection}' failed: {e.Message}");
        }
        finally
        {
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// Replaces a collection scope wholesale from its current snapshot,
    /// firing reset.
    /// </summary>
    public void ReseedCollection(string name, string scope)
    {
        // Replaces the scope's records from a fresh snapshot and fires reset, so listeners re-read
        // the collection instead of receiving per-key changes.
        try
        {
            Js.CallGlobal("__seedCollection", name, scope, _collectionSnapshot(name, scope));
        }
        catch (Exception e)
        {
            Console.WriteLine($"[collection] reseeding '{name}' failed: {e.Message}");
        }
        finally
        {
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// A mirror scope stopped: empty it, firing reset.
    /// Main-thread only, like all host script API.
    /// </summary>
    public void DropCollection(string name, string scope)
    {
        try
        {
            // With no catch here, an error from the script side reaches the caller after the flush
            // runs. A collection or scope that is not mirrored returns without firing reset.
            Js.CallGlobal("__dropCollection", name, scope);
        }
        finally
        {
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// Seeds every mirrored collection scope from its current snapshot.
    /// </summary>
    public void ReseedCollections()
    {
        // Has no try or flush, unlike ReseedCollection; each seeded scope still fires reset.
        foreach (var (name, scope) in _collectionMirrors())
            Js.CallGlobal("__seedCollection", name, scope, _collectionSnapshot(name, scope));
    }

    /// <summary>
    /// Installs findimg/hideimg: image handles buffer property writes, and a
    /// flush hook on the dispatcher batches them into one 'imgset' command
    /// per dirty image.
    /// </summary>
    private void InstallImageApi()
    {
        // findimg returns the proxy for (owner, id), creating it on first use. The owner is
        // __currentScriptKey or else __currentWeapon, so a call outside any script context throws.
        // Writes are type-checked against PROPS, and an unknown prop returns false, which throws
        // in module code. tint and red/green/blue share one colour: tint '255,128,0' sets the
        // channels to 1, about 0.502 and 0, and then red = 0.5 makes tint read '128,128,0'.
        // polygon takes zero, or 6 to 2048 finite numbers in pairs, and stores a frozen copy. A
        // destroyed image's proxy throws on writes.
        Js.Execute("""
            (function () {
                const registry = new Map();   // 'owner\0id' -> state
                const dirty = new Set();

                const PROPS = {
                    x: 'number', y: 'number', zoom: 'number', alpha: 'number',
                    red: 'number', green: 'number', blue: 'number',
                    width: 'number', height: 'number', layer: 'number',
                    fontsize: 'number',
                    visible: 'boolean', screen: 'boolean', textshadow: 'boolean',
                    image: 'string', imagerect: 'string', tint: 'string',
                    text: 'string', style: 'string', font: 'string',
                    shadowoffset: 'string', shadowcolor: 'string',
                    polygon: 'polygon',
                    lightcolor: 'string', lightshape: 'string',
                    lightintensity: 'number', lightradius: 'number',
                    lightdir: 'number', lightarc: 'number', lightmode: 'number',
                };
                const DEFAULTS = {
                    x: 0, y: 0, zoom: 1, alpha: 1, red: 1, green: 1, blue: 1,
                    width: -1, height: -1,
                    layer: 4, fontsize: 16, screen: false, textshadow: false,
                    visible: true, image: '', imagerect: '', tint: '255,255,255',
                    text: '', style: '', font: '',
                    shadowoffset: '1,1', shadowcolor: '0,0,0',
                    polygon: Object.freeze([]),
                    lightcolor: '255,255,255', lightshape: 'circle',
                    lightintensity: 1, lightradius: 8, lightdir: 0, lightarc: 90, lightmode: 0,
                };

                // red/green/blue (0-1 floats) and tint ('r,g,b' 0-255) are two
                // views of ONE color: writing either keeps the other readable
                // and consistent. Only the channels travel to the host, so a
                // mixed sequence of tint/channel writes in one flush window
                // applies in write order (a pending 'tint' could otherwise
                // outrank a later channel write).
                const CHANNELS = ['red', 'green', 'blue'];
                function parseTint(tint) {
                    const parts = tint.split(',');
                    const rgb = parts.map(p => Number(p.trim()));
                    if (parts.length !== 3 || rgb.some(v => !Number.isInteger(v) || v < 0 || v > 255))
                        throw new TypeError("tint must be 'r,g,b' (0-255), got '" + tint + "'");
                    return rgb.map(v => v / 255);
                }
                function tintOf(applied) {
                    return CHANNELS.map(c => Math.round(Math.min(1, Math.max(0, applied[c])) * 255)).join(',');
                }

                function currentOwner() {
                    // The registration key, matching what UnloadScript sweeps by
                    // (not __currentScript, the display name — see note above).
                    const owner = globalThis.__currentScriptKey ?? globalThis.__currentWeapon;
                    if (typeof owner !== 'string')
                        throw new Error('findimg/hideimg need a script context');
                    return owner;
                }

                function makeImage(owner, id) {
                    const state = {
                        owner, id,
                        applied: Object.assign(Object.create(null), DEFAULTS),
                        pending: Object.create(null),
                        destroyed: false,
                        proxy: null,
                    };

                    state.proxy = new Proxy({}, {
                        get(_, prop) {
                            if (prop === 'id') return id;
                            if (prop === 'emitter')
                                return globalThis.__emitterFor ? globalThis.__emitterFor(owner, id) : undefined;
                            if (prop === 'show') return () => { state.proxy.visible = true; };
                            if (prop === 'hide') return () => { state.proxy.visible = false; };
                            if (prop === 'destroy') return () => destroyImage(state);
                            // One-way like the NPC version; rides the same
                            // coalesced imgset so it lands with the light* props.
                            if (prop === 'drawaslight') return () => {
                                if (state.destroyed)
                                    throw new Error('image ' + owner + ':' + id + ' was destroyed');
                                state.pending.drawaslight = true;
                                dirty.add(state);
                            };
                            if (typeof prop !== 'string') return undefined;
                            return state.applied[prop];
                        },
                        set(_, prop, value) {
                            if (state.destroyed)
                                throw new Error('image ' + owner + ':' + id + ' was destroyed');
                            const type = PROPS[prop];
                            if (type === undefined)
                                return false;   // unknown prop: TypeError in module code
                            if (type === 'polygon') {
                                if (!Array.isArray(value))
                                    throw new TypeError('polygon must be an array of numbers (x,y pairs)');
                                if (value.length !== 0 && (value.length < 6 || value.length % 2 !== 0))
                                    throw new TypeError('polygon needs at least 3 x,y pairs (an even count of numbers), got ' + value.length);
                                if (value.length > 2048)
                                    throw new TypeError('polygon is limited to 1024 vertices');
                                for (let i = 0; i < value.length; i++)
                                    if (typeof value[i] !== 'number' || !Number.isFinite(value[i]))
                                        throw new TypeError('polygon[' + i + '] must be a finite number');
                                // Frozen defensive copy: later mutation of the
                                // caller's array never leaks into what was
                                // applied, and reads hand back this snapshot.
                                const copy = Object.freeze(value.slice());
                                state.applied.polygon = copy;
                                state.pending.polygon = copy;
                                dirty.add(state);
                                return true;
                            }
                            if (typeof value !== type)
                                throw new TypeError(String(prop) + ' must be a ' + type);
                            if (type === 'number' && !Number.isFinite(value))
                                throw new TypeError(String(prop) + ' must be finite');
                            if (prop === 'tint') {
                                const rgb = parseTint(value);
                                CHANNELS.forEach((c, i) => { state.applied[c] = rgb[i]; state.pending[c] = rgb[i]; });
                                state.applied.tint = value;
                                dirty.add(state);
                                return true;
                            }
                            state.applied[prop] = value;
                            state.pending[prop] = value;
                            if (CHANNELS.includes(prop))
                                state.applied.tint = tintOf(state.applied);
                            dirty.add(state);
                            return true;
                        },
                    });

                    registry.set(owner + '\0' + id, state);
                    return state;
                }

                function destroyImage(state) {
                    if (state.destroyed) return;
                    state.destroyed = true;
                    dirty.delete(state);
                    registry.delete(state.owner + '\0' + state.id);
                    if (globalThis.__destroyEmitterFor)
                        globalThis.__destroyEmitterFor(state.owner, state.id);
                    __enqueueCommand('imgdestroy', [state.owner, state.id]);
                }

                globalThis.findimg = function (id) {
                    id = Math.trunc(Number(id));
                    if (!Number.isFinite(id))
                        throw new TypeError('findimg needs a numeric id');
                    const owner = currentOwner();
                    const state = registry.get(owner + '\0' + id) ?? makeImage(owner, id);
                    return state.proxy;
                };

                globalThis.hideimg = function (id) {
                    id = Math.trunc(Number(id));
                    const state = registry.get(currentOwner() + '\0' + id);
                    if (state) destroyImage(state);
                };

                globalThis.__destroyImagesOwnedBy = function (owner) {
                    for (const state of [...registry.values()])
                        if (state.owner === owner) destroyImage(state);
                };

                __registerFlushHook(function () {
                    for (const state of dirty) {
                        if (Object.keys(state.pending).length > 0)
                            __enqueueCommand('imgset', [state.owner, state.id, state.pending]);
                        state.pending = Object.create(null);
                    }
                    dirty.clear();
                });
            })();
        """);
    }

    /// <summary>
    /// Reads live emitter counters synchronously, so currentparticlecount and emittedparticles
    /// reflect host state rather than buffered writes.
    /// </summary>
    public sealed class ParticleHostView(GClient.Particles.ParticleEmitterManager particles)
    {
        [JsMember("read")]
        public double Read(string owner, double id, string path, string prop) =>
            particles.Read(owner, (int)id, path, prop);
    }

    /// <summary>
    /// Keeps separate counters for queries and fetches, both starting at 1. The script holds their
    /// pending promises in separate maps, so the same number can serve one query and one fetch at
    /// once.
    /// </summary>
    public sealed class CollectionQueryHostView(WeaponRuntime runtime)
    {
        private uint _nextRequestId = 1;
        private uint _nextFetchId = 1;

        [JsMember("run")]
        public double Run(string name, string scope, string where, string paramsJson,
            double limit, double offset)
        {
            // Post-increment, so the first query sends and returns ticket 1.
            var requestId = _nextRequestId++;
            // limit and offset are truncated to int; the script sends 0 when they are not given.
            runtime._collectionQuerySend(new CollectionQueryPacket
            {
                RequestId = requestId,
                Collection = name,
                Scope = scope,
                Where = where,
                ParamsJson = paramsJson,
                Limit = (int)limit,
                Offset = (int)offset,
            });
            return requestId;
        }

        [JsMember("fetch")]
        public double Fetch(string name, string keysJson)
        {
            var requestId = _nextFetchId++;
            var packet = new CollectionFetchPacket { RequestId = requestId, Collection = name };
            // keysJson is a JSON string array built by the script; a null entry becomes an empty
            // key.
            using var document = JsonDocument.Parse(keysJson);
            foreach (var key in document.RootElement.EnumerateArray())
                packet.Keys.Add(key.GetString() ?? "");
            runtime._collectionQuerySend(packet);
            return requestId;
        }
    }

    /// <summary>
    /// Every property looks the player up again, so a handle stays usable across player reloads.
    /// While the player is not found it returns defaults: empty strings, position 0, direction
    /// Down, local false.
    /// </summary>
    public sealed class PlayerHandleView(PlayerManager players, uint playerId)
    {
        /// <summary>
        /// Looks the player up by id on each access; nothing is cached.
        /// </summary>
        private Player? Owner => players.Find(playerId);

        [JsMember("id")]
        public double Id => playerId;

        [JsMember("name")]
        public string Name => Owner?.Name ?? "";

        [JsMember("nick")]
        public string Nick => Owner?.Nick ?? "";

        [JsMember("x")]
        public double X => Owner?.Position.X ?? 0;

        [JsMember("y")]
        public double Y => Owner?.Position.Y ?? 0;

        /// <summary>
        /// Falls back to Down when the player is missing, then formats the direction with DirName.
        /// </summary>
        [JsMember("dir")]
        public string Dir => ClientScriptHost.DirName(Owner?.Direction ?? Direction.Down);

        [JsMember("chat")]
        public string Chat => Owner?.Chat ?? "";

        [JsMember("ani")]
        public string Ani => Owner?.Ani ?? "";

        [JsMember("nickcolor")]
        public string NickColor => (Owner?.NickStyle ?? NickStyle.Default).Color.ToString();

        [JsMember("nickshadow")]
        public bool NickShadow => (Owner?.NickStyle ?? NickStyle.Default).Shadow;

        [JsMember("nickshadowcolor")]
        public string NickShadowColor => (Owner?.NickStyle ?? NickStyle.Default).ShadowColor.ToString();

        [JsMember("head")]
        public string Head => Owner?.Head ?? "";

        [JsMember("body")]
        public string Body => Owner?.Body ?? "";

        /// <summary>
        /// Formats one colour slot; the script handle asks for slots 0 to 4.
        /// </summary>
        [JsMember("getColor")]
        public string GetColor(int slot) => (Owner?.Colors ?? PlayerColors.Default).Format(slot);

        [JsMember("islocal")]
        public bool IsLocal => Owner?.IsLocal ?? false;

        /// <summary>Raw attrs object JSON; scripts parse + freeze whenever AttrsVersion moves.</summary>
        [JsMember("attrsJson")]
        public string AttrsJson => Owner?.AttrsJson ?? "{}";

        /// <summary>
        /// The -2 fallback differs from the script cache's initial -1, so even a missing player's
        /// handle parses "{}" once on its first attr read.
        /// </summary>
        [JsMember("attrsVersion")]
        public double AttrsVersion => Owner?.AttrsVersion ?? -2;

        /// <summary>
        /// An empty string makes the script side parse '[]'.
        /// </summary>
        [JsMember("aniParamsJson")]
        public string AniParamsJson => Owner?.AniParams.Json ?? "";
    }

    /// <summary>
    /// Reads one replicated NPC prop by id for the NPC script proxies. The id arrives as a
    /// JavaScript number and is cast to uint.
    /// </summary>
    public sealed class NpcHostView(GClient.Npcs.NpcClientManager npcs)
    {
        [JsMember("read")]
        public object? Read(double npcId, string prop) =>
            npcs.ReadProp((uint)npcId, prop);
    }

    /// <summary>
    /// Implements ILocalPlayer over PlayerManager's local player. level, replacedTiles and camera
    /// are optional and fall back to the defaults below.
    /// </summary>
    public sealed class LocalPlayerAdapter(PlayerManager players,
        Func<string>? level = null, Func<string>? replacedTiles = null,
        Camera? camera = null) : ILocalPlayer
    {
        /// <summary>
        /// Without a level source, the level name is empty.
        /// </summary>
        private readonly Func<string> _level = level ?? (() => "");
        /// <summary>
        /// Without a source, the replaced tiles read as an empty JSON object.
        /// </summary>
        private readonly Func<string> _replacedTiles = replacedTiles ?? (() => "{}");

        public uint PlayerId => players.Local.PlayerId;

        /// <summary>
        /// Account is the local player's Name, matching the script handle, whose account getter
        /// also returns name.
        /// </summary>
        public string Account => players.Local.Name;

        public string Nick => players.Local.Nick;

        public float X => players.Local.Position.X;

        public float Y => players.Local.Position.Y;

        public string Chat => players.Local.Chat;

        public Direction Direction => players.Local.Direction;

        public string Ani => players.Local.Ani;

        /// <summary>
        /// Comes from PlayerManager rather than from the local player object.
        /// </summary>
        public string ReplacedAnisJson => players.ReplacedAnisJson();

        public string ReplacedTilesJson => _replacedTiles();

        public string Level => _level();

        /// <summary>
        /// Read from PlayerManager, not from the local player object.
        /// </summary>
        public bool Instanced => players.LocalInstanced;

        public string Head => players.Local.Head;

        public string Body => players.Local.Body;

        public PlayerColors Colors => players.Local.Colors;

        public void MoveTo(float x, float y) => players.MoveLocalTo(x, y);

        public void SetDirection(
            Direction direction) =>
            players.SetLocalDirection(direction);

        /// <summary>
        /// Chat set through this adapter is also sent to the server.
        /// </summary>
        public void SetChat(string text) =>
            players.SetLocalChat(text, sendToServer: true);

        public void SetHead(string head) => players.SetLocalHead(head);

        public void SetBody(string body) => players.SetLocalBody(body);

        public void SetColors(PlayerColors colors) =>
            players.SetLocalColors(colors);

        /// <summary>
        /// Without a camera, the zoom reads 1.
        /// </summary>
        public float ZoomFactor =>
            camera?.Zoom ?? 1f;

        /// <summary>
        /// Without a camera, the call does nothing.
        /// </summary>
        public void SetZoomFactor(float zoom)
        {
            if (camera != null)
                camera.Zoom = zoom;
        }

        /// <summary>
        /// Undoes the zoom, adds the camera offset and divides by 16. Screen (160, 80) at zoom 2
        /// with offset (32, 0) gives ((80 + 32) / 16, 40 / 16) = (7, 2.5).
        /// </summary>
        public (float X, float Y) ScreenToWorldTiles(float screenX, float screenY)
        {
            var offset = camera?.OffsetPx ?? Vector2.Zero;
            var zoom = camera?.AppliedZoom ?? 1f;
            return ((screenX / zoom + offset.X) / 16f,
                (screenY / zoom + offset.Y) / 16f);
        }
    }

    /// <summary>
    /// Read-only snapshot of a player: identity, position, chat, and the
    /// deep-frozen `attr` object.
    /// </summary>
    public sealed class PlayerSnapshot
    {
        /// <summary>
        /// Shared by all snapshots. RegisterHostApi sets it, and Dispose clears it only while it
        /// still belongs to that runtime.
        /// </summary>
        internal static Func<string, object?>? FrozenJson;
        private readonly string _attrsJson;
        private object? _attr;

        /// <summary>
        /// Copies the fields at construction, so a snapshot keeps its values after the player moves
        /// or chats. Attrs are parsed only on the first read of Attr.
        /// </summary>
        public PlayerSnapshot(Player player)
        {
            _attrsJson = player.AttrsJson;
            Id = player.PlayerId;
            Name = player.Name;
            Nick = player.Nick;
            X = player.Position.X;
            Y = player.Position.Y;
            Dir = ClientScriptHost.DirName(player.Direction);
            Chat = player.Chat;
        }

        [JsMember("id")]
        public double Id { get; }

        [JsMember("name")]
        public string Name { get; }

        [JsMember("nick")]
        public string Nick { get; }

        [JsMember("x")]
        public double X { get; }

        [JsMember("y")]
        public double Y { get; }

        [JsMember("dir")]
        public string Dir { get; }

        [JsMember("chat")]
        public string Chat { get; }

        /// <summary>
        /// The first read's result is cached, including JsUndefined when no FrozenJson was set at
        /// that moment, so later reads return the same object.
        /// </summary>
        [JsMember("attr")]
        public object Attr =>
            _attr ??= FrozenJson?.Invoke(_attrsJson) ?? JsUndefined.Value;
    }
}
