using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalmeRen.Networking.Packets;

namespace GClient.Networking;

/// <summary>
/// The client's mirror of collections streamed to it, serving the script
/// APIs' synchronous reads. Two modes per
/// collection: `active` = subscribed — mirror kept exact by snapshot +
/// deltas; `cache` = client-persist read-through mirror (cross-session).
/// </summary>
public sealed class CollectionCache
{
    /// <summary>
    /// Keyed by (collection name, scope). MirrorFor creates a mirror the first time any packet
    /// names the pair.
    /// </summary>
    private readonly Dictionary<(string, string), Mirror> _mirrors = new();
    private string _cachePath = "";
    private bool _dirty;
    private long _lastSaveMs;
    private const long SaveIntervalMs = 1000;

    /// <summary>Loads the per-accountName cache file and readies the mirror.
    /// Corrupt or missing cache = empty first-login state.</summary>
    public void BeginSession(string cacheRoot, string host, int port, string account)
    {
        _mirrors.Clear();
        // One file per server and account, e.g. host "h", port 7000, account "Alice" gives
        // collections/h_7000/alice.json. Lowercasing makes case variants of an account share one
        // file.
        _cachePath = Path.Join(cacheRoot, "collections", Sanitize($"{host}_{port}"), Sanitize(account.ToLowerInvariant()) + ".json");
        _dirty = false;
        if (!File.Exists(_cachePath)) return;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(_cachePath));
            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                // Restored mirrors start inactive, so only a server reply (snapshot, delta, fetch
                // or up-to-date) makes them active again.
                var mirror = new Mirror
                {
                    Version = entry.GetProperty("version").GetUInt64(),
                    Active = false, // every restore waits for StreamHello
                    CacheMode = entry.TryGetProperty("cache", out var c) && c.GetBoolean(),
                };
                foreach (var rec in entry.GetProperty("records").EnumerateObject())
                {
                    mirror.Records[rec.Name] = rec.Value.GetRawText();
                }
                // A missing name, scope, version or records field throws, and the whole file is
                // discarded by the catch.
                _mirrors[(entry.GetProperty("name").GetString()!, entry.GetProperty("scope").GetString()!)] = mirror;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[collections] cache read failed (" + ex.Message + "); starting cold-less.");
            // Mirrors loaded before the failing entry are cleared too, so a partly bad file never
            // yields a partial state.
            _mirrors.Clear();
        }
    }

    /// <summary>Collections the client mirrors (subscribed and/or cached),
    /// for the StreamHello announcement.</summary>
    public IEnumerable<(string name, string scope, ulong version, bool cache, List<string> keys)> CachedAnnouncements =>
        _mirrors.Select(m => (m.Key.Item1, m.Key.Item2, m.Value.Version,
            m.Value.CacheMode,
            m.Value.CacheMode ? m.Value.Records.Keys.ToList() : EmptyKeys)).ToList();

    /// <summary>Announce-only mirrors (no records held) also ride the hello:
    /// a restricted subscriber's REAL subscription must survive reconnect
    /// even though its mirror can't hold records. Empty records + active.</summary>
    public IEnumerable<(string name, string scope)> ActiveMirrors =>
        _mirrors.Where(m => m.Value.Active).Select(m => m.Key).ToList();

    /// <summary>The mirror's records as a JSON object, for the cache-write-through
    /// flush.</summary>
    public string RecordsJsonFor(string name, string scope)
    {
        // An unknown mirror, or one with no records, yields "{}".
        if (!_mirrors.TryGetValue((name, scope), out var mirror) || mirror.Records.Count == 0) return "{}";
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var (key, json) in mirror.Records)
            {
                writer.WritePropertyName(key);
                // Records are held as raw JSON text. Validation makes a malformed record throw
                // here rather than produce invalid output.
                writer.WriteRawValue(json, skipInputValidation: false);
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public void LoadSnapshot(CollectionSnapshotPacket snapshot)
    {
        var mirror = MirrorFor(snapshot.Collection, snapshot.Scope);
        mirror.Version = snapshot.Version;
        mirror.Active = true;
        mirror.CacheMode = false; // an explicit subscription supersedes read-through caching
        // A snapshot replaces the record set, so keys absent from it disappear.
        mirror.Records.Clear();
        foreach (var (key, json) in snapshot.Records)
        {
            mirror.Records[key] = json;
        }
        MarkDirty();
    }

    /// <summary>Applies a delta to the mirror and activates it. Returns true
    /// when the mirror was not active before, so the caller re-subscribes
    /// (re-snapshot).</summary>
    public bool ApplyDelta(CollectionDeltaPacket delta)
    {
        var mirror = MirrorFor(delta.Collection, delta.Scope);
        // CacheMode is deliberately left untouched: a subscription snapshot may
        // already have superseded a cache fill of this collection (this same
        // session), and a superseded delta must not stomp the subscription's
        // mode.
        bool resync = !mirror.Active;
        // resync is captured before this assignment. Once the mirror is active, later deltas
        // report false.
        mirror.Active = true;
        mirror.Version = delta.Version;
        foreach (var op in delta.Ops)
        {
            switch (op.Kind)
            {
                case CollectionOpKind.Put:
                    mirror.Records[op.Key] = op.Json;
                    break;
                case CollectionOpKind.Patch:
                    // op.Json is the patch body, not necessarily the whole new
                    // record — apply it to the mirror's existing record.
                    mirror.Records[op.Key] = MergePatch(
                        mirror.Records.TryGetValue(op.Key, out var existing) ? existing : null, op.Json);
                    break;
                case CollectionOpKind.Remove:
                    mirror.Records.Remove(op.Key);
                    break;
            }
        }
        MarkDirty();
        return resync;
    }

    /// <summary>Record merge: each top-level field of the patch body wins
    /// wholesale; absence keeps. If either side isn't a JSON object (or there
    /// is no existing record), the patch body IS the value.</summary>
    private static string MergePatch(string? existingJson, string fieldsJson)
    {
        // Merge example: existing {"a":1,"b":{"x":1}} with patch {"b":{"y":2}} gives
        // {"a":1,"b":{"y":2}}. Nested objects are replaced, not merged. A null field value is
        // written as JSON null rather than removing the field.
        if (existingJson is null ||
            JsonNode.Parse(existingJson) is not JsonObject existing ||
            JsonNode.Parse(fieldsJson) is not JsonObject fields) return fieldsJson;
        // DeepClone is needed because a JsonNode can belong to only one parent, and each value is
        // still attached to fields.
        foreach (var (key, value) in fields)
            existing[key] = value?.DeepClone();
        return existing.ToJsonString();
    }

    /// <summary>Marks a mirror as no longer subscribed; its records stay held.</summary>
    public void Drop(string name, string scope)
    {
        if (_mirrors.TryGetValue((name, scope), out var mirror))
        {
            mirror.Active = false;
        }
    }

    public void ApplyFetchResult(CollectionFetchResultPacket result)
    {
        var mirror = MirrorFor(result.Collection, result.Scope);
        // Only an inactive mirror is cleared, so a dormant mirror's old records can't outlive a
        // fresh fill. A fetch into an active mirror overwrites by key and keeps keys the result
        // omits.
        if (!mirror.Active) mirror.Records.Clear(); // fresh cache-mode fill
        mirror.Active = true;
        mirror.CacheMode = true;
        mirror.Version = result.Version;
        foreach (var (k, json) in result.Records) mirror.Records[k] = json;
        MarkDirty();
    }

    public void ActivateUpToDate(CollectionUpToDatePacket upToDate)
    {
        var mirror = MirrorFor(upToDate.Collection, upToDate.Scope);
        mirror.Version = upToDate.Version;
        // No MarkDirty: the new version reaches disk only when some other change marks the cache
        // dirty.
        mirror.Active = true;
        // Keeps whatever mode the announcement installed: up-to-date on a
        // cache announcement means the cached version was right.
    }

    /// <summary>Persists dirty mirrors, throttled so a burst of deltas (and
    /// the flush thread) stays cheap.</summary>
    public void SaveIfDue()
    {
        // TickCount64 is monotonic milliseconds. After a save at 4500, a change at 5200 is written
        // on the first call at or after 5500.
        if (!_dirty || Environment.TickCount64 - _lastSaveMs < SaveIntervalMs) return;
        Save();
    }

    public void EndSession()
    {
        // The final save ignores the throttle.
        if (_dirty) Save();
        _mirrors.Clear();
        _cachePath = "";
        _dirty = false;
    }

    private void Save()
    {
        // Before BeginSession or after EndSession the path is empty and nothing is written.
        if (_cachePath.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartArray();
                foreach (var ((name, scope), mirror) in _mirrors)
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", name);
                    writer.WriteString("scope", scope);
                    writer.WriteNumber("version", mirror.Version);
                    // The flag is written only when true. BeginSession reads its absence as false.
                    if (mirror.CacheMode) writer.WriteBoolean("cache", true);
                    writer.WriteStartObject("records");
                    foreach (var (key, json) in mirror.Records)
                    {
                        writer.WritePropertyName(key);
                        writer.WriteRawValue(json, skipInputValidation: false);
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            // Writing to a temp file and then moving it over the old one means a failed write
            // leaves the previous cache file in place.
            var tmp = _cachePath + ".tmp";
            File.WriteAllBytes(tmp, stream.ToArray());
            File.Move(tmp, _cachePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[collections] cache write failed: " + ex.Message);
        }
        _dirty = false;
        _lastSaveMs = Environment.TickCount64;
    }

    /// <summary>
    /// Shared by every non-cache announcement, so callers must not add to it.
    /// </summary>
    private static readonly List<string> EmptyKeys = new();

    private Mirror MirrorFor(string name, string scope)
    {
        if (!_mirrors.TryGetValue((name, scope), out var m)) _mirrors[(name, scope)] = m = new Mirror();
        return m;
    }

    private void MarkDirty()
    {
        _dirty = true;
        // Stamping the clock on the first change makes the first save wait a full interval. With
        // zero, the gap since 0 would pass the throttle at once.
        if (_lastSaveMs == 0) _lastSaveMs = Environment.TickCount64;
    }

    private static string Sanitize(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Anything outside ASCII letters, digits, '-', '.' and '_' becomes '_', e.g. "a b@c"
            // becomes "a_b_c". An empty input becomes "_", so a path segment is never empty.
            sb.Append(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '_');
        }
        return sb.Length > 0 ? sb.ToString() : "_";
    }

    private sealed class Mirror
    {
        public ulong Version;
        public bool Active;
        public bool CacheMode;
        public readonly Dictionary<string, string> Records = new();
    }
}
