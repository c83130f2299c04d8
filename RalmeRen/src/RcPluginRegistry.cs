using System.Text.Json;
using System.Text.RegularExpressions;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;

namespace RalmeRen;

/// <summary>The result of resolving an event a client sent for a plugin window.</summary>
public enum RcPluginEventResolution
{
    /// <summary>Deliver the event to script.</summary>
    Deliver,

    /// <summary>Unknown window, an unknown plugin id or an orphaned session: drop silently.</summary>
    Ignore,

    /// <summary>The player lost the right mid-session: the window <em>and</em> the plugin are gone.</summary>
    Revoked,
}

/// <summary>
///     The plugin windows ("rcplugins") of one engine: which scripts have announced how they render, and
///     which player has which window open.
/// </summary>
/// <remarks>
///     <para>
///         An rcplugin is to the rcGUI what a <c>class script</c> is to an entity: it was legacy's
///         <c>filecheck</c> that ran the client half of a plugin; with the server ticking that half, the
///         plugin becomes a normal script with messages and windows
///         (<c>scriptFunctions.allServerFunctions.cs.InitializeRcPlugins</c>).
///     </para>
///     <para>
///         The registry is pure — no sockets, no clock owner and no script callbacks — which is what lets it
///         be unit-tested: the engine ticks <see cref="Flush" /> (which owns the orphan-grace clock), the
///         tests drive everything below it.
///     </para>
/// </remarks>
public sealed class RcPluginRegistry<TClient> where TClient : class
{
    /// <summary>How long a session survives its plugin: the scripts reload for every save.</summary>
    public const long OrphanGraceMs = 3000;

    /// <summary>The batch split threshold (a little over clientgui's historical 800k read buffer).</summary>
    public const int MaxOpsBytes = 960 * 1024;

    /// <summary>
    ///     The window size used when the registration doesn't carry one: the clientgui's historical rcplugin
    ///     frame.
    /// </summary>
    public const int DefaultWidth = 800;
    public const int DefaultHeight = 600;

    private static readonly Regex IdPattern = new("^[A-Za-z0-9_.-]{1,64}$", RegexOptions.Compiled);
    private static readonly Regex RightPattern = new("^[a-z0-9_]{1,32}$", RegexOptions.Compiled);

    private readonly Func<TClient, string, bool> _hasRight;

    /// <summary>Send one packet to one client (the serialise + frame + deflate stack lives server-side).</summary>
    private readonly Action<TClient, IPacket> _send;
    /// <summary>
    /// Only differences of two readings are used, so the origin doesn't matter.
    /// </summary>
    private readonly Func<long> _clock;
    private bool _listDirty;
    private readonly Dictionary<string, RcPlugin> _plugins = new(StringComparer.Ordinal);
    private readonly Dictionary<long, RcPluginSession<TClient>> _sessions = [];
    /// <summary>
    /// Ids start at 1 and are never reused here, so a stale id from an old callback misses rather
    /// than hitting a newer session.
    /// </summary>
    private long _nextSessionId = 1;

    /// <param name="hasRight">
    ///     The engine's right check (the same one the `rcHasRight` line predicate uses): account level 8,
    ///     a game-server-known right, or an alt letter.
    /// </param>
    /// <param name="send">One-packet send (the wire stack lives server-side).</param>
    /// <param name="clock">Milliseconds with a monotonic origin (<see cref="Environment.TickCount64" />).</param>
    public RcPluginRegistry(
        Func<TClient, string, bool> hasRight,
        Action<TClient, IPacket> send,
        Func<long>? clock = null)
    {
        _hasRight = hasRight;
        _send = send;
        _clock = clock ?? (() => Environment.TickCount64);
    }

    /// <summary>The registered plugins, in registration order.</summary>
    public IReadOnlyCollection<RcPlugin> Plugins => _plugins.Values;

    /// <summary>The distinct rights declared by any plugin (the Staff Admin rights editor lists these).</summary>
    public IReadOnlyList<string> DeclaredRights =>
        _plugins.Values.Select(p => p.Right).OfType<string>().Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
            .ToList();

    /// <summary>Looks a plugin up by id (a null <c>out</c> when it isn't registered).</summary>
    public bool TryGetPlugin(string id, out RcPlugin? plugin) => _plugins.TryGetValue(id, out plugin);

    /// <summary>Looks a session up by id (outstanding callbacks can outlive their session).</summary>
    public RcPluginSession<TClient>? GetSession(long id) => _sessions.GetValueOrDefault(id);

    /// <summary>
    ///     Whether <paramref name="client" /> may use <paramref name="plugin" /> right now: no right needed,
    ///     or the engine's right check passes (re-read per use, like the `has`/`rehash` builtins).
    /// </summary>
    public bool CanUse(TClient client, RcPlugin plugin) =>
        plugin.Right is null || _hasRight(client, plugin.Right);

    /// <summary>
    ///     Registers a plugin (the script half) — called from the `RegisterRcPlugin` builtin. Re-running a
    ///     script registers again, keeping open windows on their session (same owner) and updating the
    ///     metadata; another owner's id is refused.
    /// </summary>
    /// <returns>
    ///     The orphaned sessions of this id: their plugin is back, so re-run the player's window through
    ///     <see cref="Open" /> (or kick the player with a message).
    /// </returns>
    /// <exception cref="ArgumentException">The id, title or right is malformed.</exception>
    /// <exception cref="InvalidOperationException">The id belongs to another script.</exception>
    public List<RcPluginSession<TClient>> Register(
        string id,
        string title,
        string? right,
        int width,
        int height,
        string ownerKey,
        string ownerName)
    {
        if (!IdPattern.IsMatch(id))
            throw new ArgumentException("Invalid plugin id \"" + id + "\": use 1-64 letters, digits, '_', '-' or '.'.");

        title = title.Trim();
        // Trimmed first, so a whitespace-only title fails with length 0.
        if (title.Length is <= 0 or > 64)
            throw new ArgumentException("A plugin title must be 1-64 characters.");

        string? normalizedRight = null;
        if (!string.IsNullOrWhiteSpace(right))
        {
            // Lowercased before matching, so "Admin" is accepted and stored as "admin". A blank
            // right becomes null, meaning no right is needed.
            normalizedRight = right.Trim().ToLowerInvariant();
            if (!RightPattern.IsMatch(normalizedRight))
                throw new ArgumentException("Invalid right \"" + right +
                                            "\": use 1-32 lowercase letters, digits or '_'.");
        }

        // Zero or negative means the default. Otherwise the value is clamped, for example 100
        // becomes 300 and 5000 becomes 2400. Height maps 150 to 200 and 0 to 600.
        width = width <= 0 ? DefaultWidth : Math.Clamp(width, 300, 2400);
        height = height <= 0 ? DefaultHeight : Math.Clamp(height, 200, 1600);

        if (_plugins.TryGetValue(id, out RcPlugin? existing))
        {
            // The same id with the same owner updates in place, keeping the existing RcPlugin
            // instance. OwnerKey never changes.
            if (existing.OwnerKey != ownerKey)
                throw new InvalidOperationException(
                    $"Plugin \"{id}\" is already registered by '{existing.OwnerKey}'.");
            existing.Title = title;
            existing.Right = normalizedRight;
            existing.Width = width;
            existing.Height = height;
            existing.OwnerName = ownerName;
        }
        else
        {
            _plugins[id] = new RcPlugin
            {
                Id = id,
                Title = title,
                Right = normalizedRight,
                Width = width,
                Height = height,
                OwnerKey = ownerKey,
                OwnerName = ownerName,
            };
        }

        // Dirty even on an update, since title, right or size may have changed.
        _listDirty = true;
        var reopen = new List<RcPluginSession<TClient>>();
        RcPlugin registered = _plugins[id];
        // Snapshot, because CloseSession removes from _sessions during the loop.
        foreach (RcPluginSession<TClient> session in _sessions.Values.ToList())
        {
            // Only orphaned sessions of this id are revisited. Live ones are left as they are.
            if (session.PluginId != id || session.OrphanedAt is null) continue;

            // The plugin may now ask for a different right, so an orphaned window is rechecked
            // before it is handed back.
            if (!CanUse(session.Client, registered))
                CloseSession(session, "You don't have the " + registered.Right + " right.");
            else
            {
                // Stops the Flush grace timer and lets Enqueue and ResolveEvent accept this
                // session again.
                session.OrphanedAt = null;
                reopen.Add(session);
            }
        }

        return reopen;
    }

    /// <summary>
    ///     Unregisters a plugin — called from the `UnregisterRcPlugin` builtin (and on script reloads via
    ///     <see cref="UnregisterOwnedBy" />).
    /// </summary>
    public List<RcPluginSession<TClient>> Unregister(string id)
    {
        var orphaned = new List<RcPluginSession<TClient>>();
        // An unknown id changes nothing and leaves the list clean.
        if (!_plugins.Remove(id)) return orphaned;

        _listDirty = true;
        foreach (RcPluginSession<TClient> session in _sessions.Values.ToList())
        {
            if (session.PluginId != id) continue;

            CloseSession(session, "The plugin was removed.");
            // Every session of the id is closed, but only the live ones are returned. Orphaned
            // ones were already reported by UnregisterOwnedBy.
            if (session.OrphanedAt is null) orphaned.Add(session);
        }

        return orphaned;
    }

    /// <summary>
    ///     Unregisters everything of a script that just reloaded (the `React<type>` convention: OnReload
    ///     re-registers what it wants back). Its sessions survive for <see cref="OrphanGraceMs" />.
    /// </summary>
    public List<RcPluginSession<TClient>> UnregisterOwnedBy(string ownerKey)
    {
        var orphaned = new List<RcPluginSession<TClient>>();
        HashSet<string> ids = _plugins.Values.Where(p => p.OwnerKey == ownerKey).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        // A script that owns no plugin leaves the list clean.
        if (ids.Count == 0) return orphaned;

        foreach (string id in ids) _plugins.Remove(id);
        _listDirty = true;
        // One timestamp for the whole reload, so its sessions expire in the same Flush.
        long now = _clock();
        foreach (RcPluginSession<TClient> session in _sessions.Values)
        {
            // An already orphaned session keeps its first timestamp, so back-to-back reloads don't
            // extend its grace.
            if (!ids.Contains(session.PluginId) || session.OrphanedAt is not null) continue;

            session.OrphanedAt = now;
            // Queued ops are dropped. Nothing is sent while orphaned, and Enqueue refuses new
            // ones.
            session.Ops.Clear();
            orphaned.Add(session);
        }

        return orphaned;
    }

    /// <summary>
    ///     Opens a window (the legacy `rcplugin` command): null when the plugin is unknown or gone (a close
    ///     for the window fallback goes back to the client) or the client already has a window open; a
    ///     "window closed" when the right is missing.
    /// </summary>
    public RcPluginSession<TClient>? Open(TClient client, int windowId, string pluginId)
    {
        // One session per (client, window id). A repeat open sends nothing and returns null.
        if (FindSession(client, windowId) is not null) return null;

        if (!_plugins.TryGetValue(pluginId, out RcPlugin? plugin))
        {
            // clientgui's file-less "ERROR: failed to find" window said "plugin not found": a clean close
            // keeps the client's window bookkeeping in sync.
            _send(client,
                new RcPluginClosePacket { WindowId = windowId, Reason = "This plugin is no longer available." });
            // The client asked for a plugin it should no longer list, so it gets a fresh list on
            // the next Flush.
            _listDirty = true;
            return null;
        }

        if (!CanUse(client, plugin))
        {
            _send(client,
                new RcPluginClosePacket { WindowId = windowId, Reason = "You don't have the " + plugin.Right + " right." });
            return null;
        }

        var session = new RcPluginSession<TClient>
        {
            Id = _nextSessionId++,
            Client = client,
            WindowId = windowId,
            PluginId = pluginId,
        };
        _sessions[session.Id] = session;
        return session;
    }

    /// <summary>
    ///     Resolves an event a client sent for its window (the URL fetches are separate — see
    ///     <see cref="CanFetchAssets" />).
    /// </summary>
    public RcPluginEventResolution ResolveEvent(TClient client, int windowId, out RcPluginSession<TClient>? session)
    {
        session = FindSession(client, windowId);
        // Orphaned windows and windows whose plugin is gone are dropped without a close packet.
        if (session is null || session.OrphanedAt is not null || !_plugins.TryGetValue(session.PluginId, out RcPlugin? plugin))
            return RcPluginEventResolution.Ignore;
        if (!CanUse(client, plugin))
        {
            CloseSession(session, "You no longer have the " + plugin.Right + " right.");
            return RcPluginEventResolution.Revoked;
        }

        return RcPluginEventResolution.Deliver;
    }

    /// <summary>
    ///     Whether the client may fetch a window's local assets: its live plugin's right is still held, or
    ///     its orphan grace is running (the ⟳ button after an edit).
    /// </summary>
    public bool CanFetchAssets(TClient client, int windowId)
    {
        RcPluginSession<TClient>? session = FindSession(client, windowId);
        if (session is null) return false;
        // A live plugin needs the right. Without a plugin, assets are served only during the
        // orphan grace.
        return _plugins.TryGetValue(session.PluginId, out RcPlugin? plugin)
            ? CanUse(client, plugin)
            : session.OrphanedAt is not null;
    }

    /// <summary>
    ///     The client closed its window (its X button): the close is final, so the session ends without the
    ///     `CloseRcPlugin` echo.
    /// </summary>
    public RcPluginSession<TClient>? ClientClosed(TClient client, int windowId)
    {
        RcPluginSession<TClient>? session = FindSession(client, windowId);
        // No close packet, and queued ops are discarded unsent.
        if (session is not null) _sessions.Remove(session.Id);
        return session;
    }

    /// <summary>The client disconnected: drops every session it had (no orphan grace: there's no one to
    /// reopen).</summary>
    public List<RcPluginSession<TClient>> ClientGone(TClient client)
    {
        // Clients are matched by reference, not Equals. No close packets are sent, and pending ops
        // are dropped.
        var gone = _sessions.Values.Where(s => ReferenceEquals(s.Client, client)).ToList();
        foreach (RcPluginSession<TClient> session in gone) _sessions.Remove(session.Id);
        return gone;
    }

    /// <summary>Closes a session from script: its window closes on the client.</summary>
    /// <returns>The session it closed, or <c>null</c> when the id is unknown (a stale dispatch).</returns>
    public RcPluginSession<TClient>? CloseFromScript(long sessionId, string reason = "")
    {
        if (!_sessions.TryGetValue(sessionId, out RcPluginSession<TClient>? session)) return null;
        CloseSession(session, reason);
        return session;
    }

    /// <summary>
    ///     A player's rights changed (login, staff fetch, logout updates): close the windows whose right is
    ///     gone.
    /// </summary>
    public List<RcPluginSession<TClient>> RecheckRights(TClient client)
    {
        // Dirty even when no window closes: the list itself may change.
        _listDirty = true; // The right gates what the player sees in the list and for registrations
        var closed = new List<RcPluginSession<TClient>>();
        foreach (RcPluginSession<TClient> session in _sessions.Values.ToList())
        {
            // Orphaned windows are skipped here. Register rechecks their right when the plugin
            // comes back.
            if (!ReferenceEquals(session.Client, client) || session.OrphanedAt is not null) continue;
            if (!_plugins.TryGetValue(session.PluginId, out RcPlugin? plugin) || CanUse(client, plugin)) continue;

            CloseSession(session, "You no longer have the " + plugin.Right + " right.");
            closed.Add(session);
        }

        return closed;
    }

    /// <summary>Queues a UI op for the next flush (false when the session is gone).</summary>
    public bool Enqueue(long sessionId, string opJson)
    {
        // Orphaned sessions take no ops, so nothing builds up during the grace.
        if (!_sessions.TryGetValue(sessionId, out RcPluginSession<TClient>? session) || session.OrphanedAt is not null)
            return false;
        // Stored as given and spliced raw into a JSON array by SendOps, so each op must be one
        // complete JSON value.
        session.Ops.Add(opJson);
        return true;
    }

    /// <summary>Marks the list dirty (own registrations and RC privilege changes).</summary>
    public void MarkListDirty() => _listDirty = true;

    /// <summary>The player's plugin window list (only the plugins they may use).</summary>
    public RcPluginListPacket ListFor(TClient client) => new()
    {
        PluginsJson = JsonSerializer.Serialize(
            _plugins.Values
                .Where(p => CanUse(client, p))
                .OrderBy(p => p.Title, StringComparer.OrdinalIgnoreCase)
                .Select(p => new { id = p.Id, title = p.Title, width = p.Width, height = p.Height })),
    };

    /// <summary>
    ///     Sends every session's queued ops (batched below the client's read cap), closes orphaned sessions
    ///     past their grace and pushes a changed list — called once per game tick (the batching delta also
    ///     lets a replace-batch and its grace delete reach the client in one read).
    /// </summary>
    public void Flush(IEnumerable<TClient> rcClients)
    {
        long now = _clock();
        // Snapshot, because CloseSession removes sessions mid-loop.
        foreach (RcPluginSession<TClient> session in _sessions.Values.ToList())
        {
            if (session.OrphanedAt is { } orphanedAt)
            {
                // For example, a session orphaned at 10000 ms closes on the first Flush at or
                // after 13000 ms. The real grace is rounded up to the tick.
                if (now - orphanedAt >= OrphanGraceMs)
                    CloseSession(session, "The plugin is no longer available.");
            }
            else if (session.Ops.Count > 0)
                SendOps(session);
        }

        if (!_listDirty) return;

        // Cleared before sending. Every client in rcClients gets a fresh list, changed or not.
        _listDirty = false;
        foreach (TClient rcClient in rcClients)
            _send(rcClient, ListFor(rcClient));
    }

    private void SendOps(RcPluginSession<TClient> session)
    {
        var current = new System.Text.StringBuilder("[");
        // Counts UTF-8 bytes, not chars, starting with the '['.
        int currentBytes = 1;
        foreach (string raw in session.Ops)
        {
            string op = raw;
            int opBytes = System.Text.Encoding.UTF8.GetByteCount(op);
            // Both brackets count here. A lone op must fit as "[op]", so with MaxOpsBytes = 983040
            // an op of 983038 UTF-8 bytes still goes out alone, and one of 983039 is replaced.
            if (opBytes + 2 > MaxOpsBytes)
            {
                // One op over the client's read cap would fail the whole batch (a runaway script): replace
                // it with an error note (never the empty string — the ops envelope only takes a non-empty op).
                op = JsonSerializer.Serialize(new
                    { call = "error", message = $"A UI update was too large to send ({opBytes / 1024} KB)." });
                opBytes = System.Text.Encoding.UTF8.GetByteCount(op);
            }

            // The +2 reserves the comma before this op and the closing ']'. A batch therefore
            // never exceeds MaxOpsBytes. currentBytes > 1 means the batch already holds an op, so
            // an empty "[]" is never sent.
            if (currentBytes > 1 && currentBytes + opBytes + 2 > MaxOpsBytes)
            {
                SendBatch(session, current.Append(']').ToString());
                current.Clear().Append('[');
                currentBytes = 1;
            }

            if (currentBytes > 1)
            {
                current.Append(',');
                currentBytes++;
            }

            current.Append(op);
            currentBytes += opBytes;
        }

        session.Ops.Clear();
        // SendOps only runs with ops queued, so at least one batch goes out.
        if (currentBytes > 1) SendBatch(session, current.Append(']').ToString());
    }

    private void SendBatch(RcPluginSession<TClient> session, string opsJson) =>
        _send(session.Client, new RcPluginUiPacket { WindowId = session.WindowId, OpsJson = opsJson });

    /// <summary>
    /// A linear scan over all sessions of every client.
    /// </summary>
    private RcPluginSession<TClient>? FindSession(TClient client, int windowId)
    {
        foreach (RcPluginSession<TClient> session in _sessions.Values)
        {
            if (session.WindowId == windowId && ReferenceEquals(session.Client, client))
                return session;
        }

        return null;
    }

    private void CloseSession(RcPluginSession<TClient> session, string reason)
    {
        // Last words the plugin queued before its window went away (the replacement path) still arrive.
        if (session.OrphanedAt is null && session.Ops.Count > 0) SendOps(session);

        // Removed before the close goes out, so nothing can queue to it afterwards.
        _sessions.Remove(session.Id);
        _send(session.Client, new RcPluginClosePacket { WindowId = session.WindowId, Reason = reason });
    }
}
