using System;
using System.Security.Cryptography;
using System.Text;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;

namespace GClient.Scripting;

/// <summary>
/// The weapons the server grants, with their scripts kept in the encrypted <see cref="WeaponCache"/>.
/// A granted weapon whose cached copy matches the announced hash is ready at once; any other is
/// requested from the server once. The weapon counterpart of <see cref="ClassStore"/>.
/// </summary>
public sealed class WeaponStore
{
    /// <summary>The granted weapons with the hash and flags last announced (flags already trust-checked).</summary>
    private readonly System.Collections.Generic.Dictionary<string, (byte[] Hash, WeaponFlags Flags)> _granted =
        new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>Names with a request outstanding, so each is requested once until its reply.</summary>
    private readonly System.Collections.Generic.HashSet<string> _requested =
        new(System.StringComparer.OrdinalIgnoreCase);
    private WeaponCache _cache;
    private readonly System.Action<IPacket> _send;

    /// <summary>The server's flags are passed on only while this answers true; otherwise weapons report <see cref="WeaponFlags.None"/>.</summary>
    public Func<bool>? TrustFlags { get; set; }

    /// <summary>(name, js, flags) for a weapon whose script is at hand.</summary>
    public event System.Action<string, string, WeaponFlags>? WeaponReady;
    /// <summary>(name, flags it had) for a weapon no longer granted.</summary>
    public event System.Action<string, WeaponFlags>? WeaponRemoved;
    /// <summary>The whole granted set after a weapon list was applied.</summary>
    public event System.Action<System.Collections.Generic.IReadOnlyDictionary<string, WeaponFlags>>? WeaponListApplied;

    public WeaponStore(string cacheRoot, System.Action<IPacket> send)
    {
        _cache = new WeaponCache(cacheRoot);
        _send = send;
    }

    /// <summary>
    /// The granted set and pending requests belong to the old cache root, so both are dropped.
    /// </summary>
    public void SetRoot(string cacheRoot)
    {
        _cache = new WeaponCache(cacheRoot);
        _granted.Clear();
        _requested.Clear();
    }

    public bool IsGranted(string name) => _granted.ContainsKey(name);

    public bool HandlePacket(IPacket packet)
    {
        switch (packet)
        {
            case WeaponListPacket list:
                HandleList(list);
                return true;
            case WeaponScriptPacket script:
                HandleScript(script);
                return true;
            case WeaponAddPacket add:
                Grant(add.Name, add.Hash, Trusted(add.Flags));
                return true;
            case WeaponRemovePacket remove:
                _cache.Delete(remove.Name);
                Revoke(remove.Name);
                return true;
            case WeaponNotFoundPacket notFound:
                System.Console.WriteLine($"[weapon] '{notFound.Name}' not found on the server.");
                _requested.Remove(notFound.Name);
                return true;
            default:
                return false;
        }
    }

    private WeaponFlags Trusted(WeaponFlags flags) => TrustFlags?.Invoke() == true ? flags : WeaponFlags.None;

    private void HandleList(WeaponListPacket list)
    {
        var current = new System.Collections.Generic.Dictionary<string, (byte[] Hash, WeaponFlags Flags)>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var (name, hash, flags) in list.Weapons)
            current[name] = (hash, Trusted(flags));

        // Cached copies of weapons missing from the list go too, loaded this session or not.
        foreach (var name in System.Linq.Enumerable.ToList(_cache.CachedNames()))
            if (!current.ContainsKey(name)) _cache.Delete(name);

        foreach (var name in System.Linq.Enumerable.ToList(_granted.Keys))
            if (!current.ContainsKey(name)) Revoke(name);

        foreach (var (name, (hash, flags)) in current)
            Grant(name, hash, flags);

        var granted = new System.Collections.Generic.Dictionary<string, WeaponFlags>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var (name, entry) in _granted) granted[name] = entry.Flags;
        WeaponListApplied?.Invoke(granted);
    }

    /// <summary>
    /// Records a grant. A weapon new to the set, or with another hash or flags, is made ready from
    /// the cache, or requested when the cache has no copy of that hash.
    /// </summary>
    private void Grant(string name, byte[] hash, WeaponFlags flags)
    {
        if (_granted.TryGetValue(name, out var had) && had.Flags == flags && had.Hash.AsSpan().SequenceEqual(hash))
            return;
        _granted[name] = (hash, flags);

        if (_cache.TryRead(name, hash, out var js))
        {
            System.Console.WriteLine($"[weapon] '{name}' loaded from cache.");
            WeaponReady?.Invoke(name, js, flags);
        }
        else if (_requested.Add(name))
        {
            System.Console.WriteLine($"[weapon] '{name}' missing or outdated; requesting from server.");
            _send(new WeaponRequestPacket { Name = name });
        }
    }

    private void Revoke(string name)
    {
        _requested.Remove(name);
        if (_granted.Remove(name, out var had))
            WeaponRemoved?.Invoke(name, had.Flags);
    }

    private void HandleScript(WeaponScriptPacket script)
    {
        // Cleared even when verification fails, so a later grant can request again.
        _requested.Remove(script.Name);
        var actual = SHA256.HashData(Encoding.UTF8.GetBytes(script.Js));
        if (!actual.AsSpan().SequenceEqual(script.Hash))
        {
            System.Console.WriteLine($"[weapon] '{script.Name}' failed hash verification; discarding.");
            return;
        }

        // Written before the event, so the next grant of this hash reads it from the cache.
        _cache.Write(script.Name, script.Hash, script.Js);
        var flags = Trusted(script.Flags);
        _granted[script.Name] = (script.Hash, flags);
        System.Console.WriteLine($"[weapon] '{script.Name}' downloaded ({script.Js.Length} chars).");
        WeaponReady?.Invoke(script.Name, script.Js, flags);
    }
}
