using System.Security.Cryptography;
using RalmeRen.Levels;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;

namespace GClient.Networking;

/// <summary>A gmap as served: the grid, its segment size, its tileset and the streaming window radius.</summary>
public sealed record GmapInfo(GmapData Map, int SegWidth, int SegHeight, string TilesetName, int WindowRadius);

/// <summary>
/// Requests levels and gmaps from the server and decodes them. The encoded bytes of every level
/// received are kept in memory for the session's store, and their SHA-256 goes out with the next
/// request for that name, so the server can answer <see cref="LevelUpToDatePacket"/> instead of
/// sending the level again. Names compare case-insensitively.
/// </summary>
public sealed class LevelStore
{
    private readonly Action<IPacket> _send;
    /// <summary>The raw (inflated) level bytes received per name, with the tileset they came with.</summary>
    private readonly Dictionary<string, (byte[] Raw, string TilesetName)> _kept = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Action<LevelData?, string?>>> _pendingLevels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Action<GmapInfo?>>> _pendingGmaps = new(StringComparer.OrdinalIgnoreCase);

    public LevelStore(Action<IPacket> send)
    {
        _send = send;
    }

    /// <summary>
    /// Fetches a level; <paramref name="onReady"/> gets the decoded level and its tileset name,
    /// or (null, null) when it cannot be had. A request for a name already in flight joins it.
    /// Each callback gets its own decoded instance, free to be edited.
    /// </summary>
    public void Request(string levelName, Action<LevelData?, string?> onReady)
    {
        if (_pendingLevels.TryGetValue(levelName, out var waiters))
        {
            waiters.Add(onReady);
            return;
        }
        _pendingLevels[levelName] = [onReady];
        byte[] hash = _kept.TryGetValue(levelName, out var kept) ? SHA256.HashData(kept.Raw) : [];
        _send(new LevelRequestPacket { Name = levelName, CachedHash = hash });
    }

    /// <summary>Fetches a gmap; <paramref name="onReady"/> gets null when it cannot be had.</summary>
    public void RequestGmap(string gmapName, Action<GmapInfo?> onReady)
    {
        if (_pendingGmaps.TryGetValue(gmapName, out var waiters))
        {
            waiters.Add(onReady);
            return;
        }
        _pendingGmaps[gmapName] = [onReady];
        _send(new GmapRequestPacket { Name = gmapName });
    }

    /// <summary>Returns true for the level and gmap replies; a level reload is left to the caller.</summary>
    public bool HandlePacket(IPacket packet)
    {
        switch (packet)
        {
            case LevelDataPacket data:
                byte[]? raw = null;
                try
                {
                    raw = LevelCodec.Decompress(data.DeflatedData, (int)data.RawSize);
                }
                catch (InvalidDataException e)
                {
                    Console.WriteLine($"[level] '{data.Name}' could not be inflated: {e.Message}");
                }
                if (raw is null) _kept.Remove(data.Name);
                else _kept[data.Name] = (raw, data.TilesetName);
                CompleteLevel(data.Name);
                return true;

            case LevelUpToDatePacket upToDate:
                if (_kept.TryGetValue(upToDate.Name, out var kept) && upToDate.TilesetName.Length > 0)
                    _kept[upToDate.Name] = (kept.Raw, upToDate.TilesetName);
                CompleteLevel(upToDate.Name);
                return true;

            case LevelNotFoundPacket notFound:
                _kept.Remove(notFound.Name);
                CompleteLevel(notFound.Name);
                if (_pendingGmaps.Remove(notFound.Name, out var gmapWaiters))
                    foreach (var waiter in gmapWaiters) waiter(null);
                return true;

            case GmapDataPacket gmap:
                GmapInfo? info = null;
                try
                {
                    var map = GmapCodec.Decode(LevelCodec.Decompress(gmap.DeflatedData, (int)gmap.RawSize));
                    info = new GmapInfo(map, gmap.SegWidth, gmap.SegHeight, gmap.TilesetName, gmap.WindowRadius);
                }
                catch (Exception e) when (e is InvalidDataException or EndOfStreamException)
                {
                    Console.WriteLine($"[gmap] '{gmap.Name}' could not be decoded: {e.Message}");
                }
                if (_pendingGmaps.Remove(gmap.Name, out var waiters))
                    foreach (var waiter in waiters) waiter(info);
                return true;

            default:
                return false;
        }
    }

    /// <summary>Ends the session: every pending request completes as failed.</summary>
    public void FailAll()
    {
        var levels = _pendingLevels.Values.ToList();
        var gmaps = _pendingGmaps.Values.ToList();
        _pendingLevels.Clear();
        _pendingGmaps.Clear();
        _kept.Clear();
        foreach (var waiter in levels.SelectMany(w => w)) waiter(null, null);
        foreach (var waiter in gmaps.SelectMany(w => w)) waiter(null);
    }

    /// <summary>Completes the waiters of <paramref name="name"/> from the kept copy, or with (null, null).</summary>
    private void CompleteLevel(string name)
    {
        if (!_pendingLevels.Remove(name, out var waiters)) return;
        foreach (var waiter in waiters)
        {
            LevelData? level = null;
            string? tileset = null;
            if (_kept.TryGetValue(name, out var kept))
            {
                try
                {
                    level = LevelCodec.Decode(kept.Raw);
                    tileset = kept.TilesetName;
                }
                catch (Exception e) when (e is InvalidDataException or EndOfStreamException)
                {
                    Console.WriteLine($"[level] '{name}' could not be decoded: {e.Message}");
                    _kept.Remove(name);
                }
            }
            waiter(level, tileset);
        }
    }
}
