/*
 * Hosts the system's weapon scripts and gives them a JavaScript API for the session, the server
 * list, friends and private messages. Each loaded weapon is tracked by the SHA-256 of its source
 * and its flags, so a resent identical script only updates its flags. Grant-list changes and
 * leaving the Login Server unload weapons through one path that clears both the tracking entry and
 * the script. The constructor installs the API: a script call to servers.list() sends a numbered
 * ticket to the session, and SettleServerList later settles that ticket's promise.
 */
using System.Text.Json;
using GClient.Diagnostics;
using GClient.Networking;
using GClient.Session;
using GClient.UI;
using TaldeZa.Engines;
using RalmeRen.Networking.Packets;

namespace GClient.Scripting;

public sealed class SystemRuntime : ClientScriptHost
{
    private readonly ClientSession _session;

    protected override string LogTag => "system";

    /// <summary>
    /// Keys ignore case. An entry is added only after LoadWeapon succeeds, so IsLoaded and
    /// IsPersistent report on this table, not on what the base host may hold.
    /// </summary>
    private readonly Dictionary<string, (string Hash, WeaponFlags Flags)> _loaded =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The base host receives a predicate that defers to the session on whether the system owns a
    /// weapon of a given name.
    /// </summary>
    public SystemRuntime(GuiManager gui, Func<ILocalPlayer?> localPlayer,
                         ClientSession session)
        : base (gui, localPlayer, name => session.SystemHasWeapon(name))
    {
        _session = session;
        // Must follow the _session assignment, because InstallSystemApi reads _session.Social at
        // once.
        InstallSystemApi();
    }

    public bool IsLoaded(string name) => _loaded.ContainsKey(name);

    protected override void OnWeaponLoaded(string name)
    {
        // Only scripts that define an onLogRaised handler get the replay; each (source, message)
        // pair from the replay becomes one onLogRaised event for that weapon alone.
        if (ScriptHasHandler(name, "onLogRaised"))
            ClientLog.Replay((source, message) => TriggerScriptEvent(name, "onLogRaised", source, message));
    }

    /// <summary>
    /// Unknown names report false.
    /// </summary>
    public bool IsPersistent(string name)
        => _loaded.TryGetValue(name, out var weapon) && weapon.Flags.HasFlag(WeaponFlags.Persistent);

    protected override void SendTriggerServer(TriggerServerPacket packet)
    {
        // When the session refuses the packet, it is dropped and only a console line records it.
        if (_session.TrySendToLoginServer(packet))
            return;
        Console.WriteLine($"[system] triggerServer('{packet.ScriptType}', '{packet.Name}') ignored — not on the Login Server.");
    }

    public void OnWeaponReady(string name, string js, WeaponFlags flags)
    {
        // Uppercase hex of the SHA-256 of the UTF-8 source. Resending the same text with only
        // Persistent added matches the stored hash, so the script is not reloaded and only the
        // stored flags change.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(js)));
        if (_loaded.TryGetValue(name, out var have) && have.Hash == hash)
        {
            if (have.Flags != flags)
            {
                _loaded[name] = (hash, flags);
                Console.WriteLine($"[system] '{name}' is now {flags}.");
            }
            return;
        }
        // On failure, UnloadWeapon clears any earlier entry. A later OnWeaponReady with the same
        // text then finds no hash match and tries the load again.
        try
        {
            LoadWeapon(name, js);
            _loaded[name] = (hash, flags);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[system] '{name}' failed to load: {ex.Message}");
            UnloadWeapon(name);
        }
    }

    public void OnWeaponRemoved(string name) => UnloadWeapon(name);

    public void OnWeaponListApplied(IReadOnlyDictionary<string, WeaponFlags> granted)
    {
        // Iterates a copy of the keys because UnloadWeapon removes entries. A name that is missing
        // from the grant or granted with None is unloaded. Granted names not yet loaded are left
        // for OnWeaponReady.
        foreach (string name in new List<string>(_loaded.Keys))
            if (!granted.TryGetValue(name, out var flags) || flags == WeaponFlags.None)
                UnloadWeapon(name);
    }

    public void OnLeftLoginServer()
    {
        // Copies the entries for the same reason as above. Weapons flagged Persistent stay loaded
        // after the client leaves the Login Server.
        foreach ((string name, (_, WeaponFlags flags)) in new List<KeyValuePair<string, (string, WeaponFlags)>>(_loaded))
        {
            if (flags.HasFlag(WeaponFlags.Persistent))
                continue;
            UnloadWeapon(name);
        }
    }

    private void UnloadWeapon(string name)
    {
        // The entry is removed even when UnloadScript returns false; the console line is printed
        // only when it returns true.
        _loaded.Remove(name);
        if (UnloadScript(name))
            Console.WriteLine($"[system] '{name}' unloaded.");
    }

    /// <summary>
    /// Fires an event to every loaded script with its arguments serialized as one
    /// camel-cased JSON array.
    /// </summary>
    public void TriggerJsonEvent(string eventName, params object[] args)
        => TriggerGroupAction("", eventName, JsonSerializer.Serialize(args, EventJson));

    /// <summary>
    /// Settles one pending servers.list() promise with the servers, or rejects it with
    /// the error when there are none.
    /// </summary>
    public void SettleServerList(int ticket, IReadOnlyList<ServerEntry>? servers, string? error)
    {
        // A null list becomes the literal "null", which the script turns into a rejection carrying
        // the error, or a default message when the error is null.
        string json = servers is null ? "null" : JsonSerializer.Serialize(servers.ConvertAllToScript(), EventJson);
        // The script side ignores unknown tickets, so settling a ticket twice does nothing the
        // second time. Dispatcher.Flush runs whether or not the call threw.
        try { Js.CallGlobal("__settleServerList", ticket, json, error); }
        catch (Exception ex) { Console.WriteLine($"[system] servers.list callback failed: {ex.Message}"); }
        finally { Dispatcher.Flush(); }
    }

    /// <summary>
    /// The script-facing shape of one friend: account, online and the server they are on.
    /// </summary>
    public static object FriendJson(FriendInfo f) => new
    {
        account = f.Account,
        online  = f.Online,
        server  = f.Server is null ? null : new { name = f.Server.Name, host = f.Server.Host, port = f.Server.Port },
    };

    /// <summary>
    /// Host functions are published as globals and then captured in a closure that deletes them.
    /// Other script code then sees only the frozen session, servers and friends objects and the
    /// openPM and pendingPMs functions. "logout" and "sendPM" are not in the delete list and stay
    /// under those names.
    /// </summary>
    private void InstallSystemApi()
    {
        var social = _session.Social;

        Dispatcher.Register("__serversList", args =>
        {
            // A ticket that is not a number is ignored and the session gets no request.
            if (args.Length >= 1 && args[0].ValueKind == JsonValueKind.Number)
                _session.RequestServerList(this, (int)args[0].GetDouble());
        });
        Dispatcher.Register("__serversConnect", args =>
        {
            // Only the argument kinds are checked here. The integer check and the 1–65535 port
            // range are enforced by servers.connect in script before this is reached.
            if (args.Length < 2 || args[0].ValueKind != JsonValueKind.String || args[1].ValueKind != JsonValueKind.Number)
            { Console.WriteLine("[system] servers.connect needs { host, port }; dropped."); return; }
            // The optional third argument is the server name; it defaults to "" when missing or
            // not a string.
            string name = args.Length >= 3 && args[2].ValueKind == JsonValueKind.String ? args[2].GetString()! : "";
            _session.RequestConnect(args[0].GetString()!, (int)args[1].GetDouble(), name);
        });
        Dispatcher.Register("__serversReturn", _ => _session.RequestReturnToLogin());
        Dispatcher.Register("logout", _ => _session.RequestSignOut("Signed out."));
        Dispatcher.Register("__friendAdd", args =>
        { if (args.Length >= 1 && args[0].ValueKind == JsonValueKind.String) social.AddFriend(args[0].GetString()!); });
        Dispatcher.Register("__friendRemove", args =>
        { if (args.Length >= 1 && args[0].ValueKind == JsonValueKind.String) social.RemoveFriend(args[0].GetString()!); });
        Dispatcher.Register("sendPM", args =>
        {
            if (args.Length < 2 || args[0].ValueKind != JsonValueKind.String || args[1].ValueKind != JsonValueKind.String)
            { Console.WriteLine("[system] sendPM needs (account, text); dropped."); return; }
            social.SendPm(args[0].GetString()!, args[1].GetString()!);
        });

        Js.SetGlobal("__sessionHost", new SessionView(_session));
        Js.SetGlobal("__socialHost", new SocialView(social));
        Js.SetGlobal("__openPM", (Func<string, string>)(account => _session.Inbox.OpenJson(account)));
        Js.SetGlobal("__pendingPMs", (Func<string>)(() => _session.Inbox.PendingJson()));

        // Tickets count up from 1, so the first list() waits on ticket 1 until SettleServerList(1,
        // …) resolves or rejects it. connect accepts host or ip, so an entry from list() can be
        // passed straight back. The friend snapshot is parsed again only when social.version
        // differs from the cached value, which starts at -1 to force the first parse. list and get
        // return copies, so callers cannot alter the cache. Account lookups lowercase both sides.
        Js.Execute(@"
            (function () {
                const sessionHost = globalThis.__sessionHost;
                const social = globalThis.__socialHost;
                const openPM = globalThis.__openPM, pendingPMs = globalThis.__pendingPMs;
                const add = globalThis.__friendAdd, remove = globalThis.__friendRemove;
                const list = globalThis.__serversList, connect = globalThis.__serversConnect;
                const back = globalThis.__serversReturn;
                for (const k of ['__sessionHost', '__socialHost', '__openPM', '__pendingPMs', '__friendAdd',
                                 '__friendRemove', '__serversList', '__serversConnect', '__serversReturn'])
                    delete globalThis[k];

                globalThis.session = Object.freeze({
                    get account() { return sessionHost.account; },
                    get onLoginServer() { return sessionHost.onLoginServer; },
                    get server() { return JSON.parse(sessionHost.serverJson()); },
                });

                const waiting = new Map();
                let nextTicket = 0;
                globalThis.__settleServerList = (ticket, json, error) => {
                    const p = waiting.get(ticket);
                    if (!p) return;
                    waiting.delete(ticket);
                    const servers = JSON.parse(json);
                    if (servers) p.resolve(servers); else p.reject(new Error(error || 'server list unavailable'));
                };
                globalThis.servers = Object.freeze({
                    list() {
                        return new Promise((resolve, reject) => {
                            const ticket = ++nextTicket;
                            waiting.set(ticket, { resolve, reject });
                            list(ticket);
                        });
                    },
                    connect(server) {
                        const host = String(server?.host ?? server?.ip ?? '');
                        const port = Number(server?.port);
                        if (!host || !Number.isInteger(port) || port < 1 || port > 65535)
                            throw new TypeError('servers.connect needs { host, port }');
                        connect(host, port, String(server?.name ?? ''));
                    },
                    returnToLogin() { back(); },
                });

                // The host list only changes between frames; parse once per version.
                let version = -1, cache = [];
                const snapshot = () => {
                    if (social.version !== version) {
                        cache = JSON.parse(social.listJson());
                        version = social.version;
                    }
                    return cache;
                };
                const copy = f => ({ account: f.account, online: f.online, server: f.server && { ...f.server } });
                const find = account => {
                    const key = String(account ?? '').toLowerCase();
                    return snapshot().find(f => f.account.toLowerCase() === key);
                };
                globalThis.friends = Object.freeze({
                    get connected() { return social.connected; },
                    get account() { return social.account; },
                    list() { return snapshot().map(copy); },
                    get(account) { const f = find(account); return f ? copy(f) : null; },
                    has(account) { return find(account) !== undefined; },
                    add(account) { add(String(account ?? '')); },
                    remove(account) { remove(String(account ?? '')); },
                });

                const senderOf = s => typeof s === 'string' ? s : String(s?.account ?? '');
                globalThis.openPM = sender => JSON.parse(openPM(senderOf(sender)));
                globalThis.pendingPMs = () => JSON.parse(pendingPMs());
            })();
        ");
    }

    /// <summary>
    /// Applied to event arguments and server entries: Name, Port and Players serialize as name,
    /// port and players.
    /// </summary>
    private static readonly JsonSerializerOptions EventJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// The script-facing session: the signed-in account, whether the client is on the
    /// Login Server, and the current server as JSON.
    /// </summary>
    public sealed class SessionView(ClientSession session)
    {
        [JsMember("account")] public string Account => session.Account;
        [JsMember("onLoginServer")] public bool OnLoginServer => session.IsOnLoginServer;
        /// <summary>
        /// Uses default options, so property names keep the shape CurrentServerScript returns.
        /// </summary>
        [JsMember("serverJson")] public string ServerJson() => JsonSerializer.Serialize(session.CurrentServerScript());
    }

    /// <summary>
    /// The script-facing social handle. Script re-reads the friend list whenever
    /// version changes.
    /// </summary>
    public sealed class SocialView(SocialClient social)
    {
        /// <summary>
        /// The script compares this with !== and parses listJson again when it changes.
        /// </summary>
        [JsMember("version")] public double Version => social.Version;
        [JsMember("connected")] public bool Connected => social.Connected;
        [JsMember("account")] public string? Account => social.Account;

        /// <summary>The friend list as JSON: online friends first, each group ordered by account name.</summary>
        [JsMember("listJson")] public string ListJson()
        {
            // Sorting a copy leaves social.Friends in its own order. An online "bob" sorts before
            // an offline "Alice". Among online friends, "alice" comes before "Bob" because the
            // comparison ignores case.
            var all = new List<FriendInfo>(social.Friends);
            all.Sort((a, b) => a.Online != b.Online ? (a.Online ? -1 : 1)
                                                     : string.Compare(a.Account, b.Account, StringComparison.OrdinalIgnoreCase));
            return JsonSerializer.Serialize(all.ConvertAll(FriendJson));
        }
    }
}

/// <summary>
/// Maps the Login Server's server listing onto the script shape, exposing the wire
/// Ip as host.
/// </summary>
internal static class ServerEntryScriptExtensions
{
    public static List<object> ConvertAllToScript(this IReadOnlyList<ServerEntry> servers)
    {
        var list = new List<object>(servers.Count);
        foreach (var s in servers)
            list.Add(new { s.Name, host = s.Ip, s.Port, s.Players });
        return list;
    }
}
