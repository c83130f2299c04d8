/*
 * Keeps a case-insensitive registry of named JavaScript classes, each holding the server's hash
 * and, once known, its script text. A class list packet sets the names and hashes, raising removal
 * and change events. TryGetJs then resolves the text from memory first, then from the disk cache,
 * and finally by sending one request to the server. Incoming scripts are accepted only if the
 * SHA-256 of their UTF-8 text matches the sent hash. Accepted scripts are cached on disk and
 * announced through ClassReady.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;

namespace GClient.Scripting;

public sealed class ClassStore
{
    /// <summary>
    /// A null Js means the hash is known but the text is not yet in memory.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (byte[] Hash, string? Js)> _classes =
        new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names with an outstanding ClassRequestPacket, so repeated lookups do not resend the request.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _requested =
        new(System.StringComparer.OrdinalIgnoreCase);
    private ClassCache _cache;
    private readonly System.Action<IPacket> _send;

    public event System.Action<string, string>? ClassReady;
    public event System.Action<string>? ClassChanged;
    public event System.Action<string>? ClassRemoved;

    public ClassStore(string cacheRoot, System.Action<IPacket> send)
    {
        _cache = new ClassCache(cacheRoot);
        _send = send;
    }

    /// <summary>
    /// Swaps the cache and forgets all listed and pending names without raising any events.
    /// </summary>
    public void SetRoot(string cacheRoot)
    {
        _cache = new ClassCache(cacheRoot);
        _classes.Clear();
        _requested.Clear();
    }

    /// <summary>
    /// Returns false for any other packet type, so the caller can route it elsewhere.
    /// </summary>
    public bool HandlePacket(IPacket packet)
    {
        switch (packet)
        {
            case ClassListPacket list:
                HandleList(list);
                return true;
            case ClassScriptPacket script:
                HandleScript(script);
                return true;
            case ClassNotFoundPacket notFound:
                Drop(notFound.Name);
                return true;
            default:
                return false;
        }
    }

    public bool TryGetJs(string name, out string js)
    {
        js = "";
        // Names not in the last list are never requested.
        if (!_classes.TryGetValue(name, out var entry)) return false;
        if (entry.Js != null)
        {
            js = entry.Js;
            return true;
        }

        // On a cache hit the text is stored in memory, so later calls skip the disk.
        if (_cache.TryRead(name, entry.Hash, out var cached))
        {
            System.Console.WriteLine($"[class] '{name}' loaded from cache.");
            _classes[name] = (entry.Hash, cached);
            js = cached;
            return true;
        }

        // Add returns false while a request is pending. The method keeps returning false until the
        // script arrives, so callers must try again later.
        if (_requested.Add(name))
        {
            System.Console.WriteLine($"[class] '{name}' missing or outdated; requesting from server.");
            _send(new ClassRequestPacket { Name = name });
        }
        return false;
    }

    public bool IsListed(string name) => _classes.ContainsKey(name);

    private void HandleList(ClassListPacket list)
    {
        var current = new System.Collections.Generic.Dictionary<string, byte[]>(System.StringComparer.OrdinalIgnoreCase);
        // If a name appears twice in the list, the later hash wins.
        foreach (var (name, hash) in list.Classes)
            current[name] = hash;

        // Cached copies absent from the list are deleted even if they were never loaded this
        // session.
        foreach (var name in _cache.CachedNames())
        {
            if (!current.ContainsKey(name))
            {
                System.Console.WriteLine($"[class] '{name}' no longer exists on the server; deleting cached copy.");
                _cache.Delete(name);
            }
        }

        // Names are collected first because removing keys while enumerating the dictionary would
        // throw.
        var removed = new System.Collections.Generic.List<string>();
        foreach (var name in _classes.Keys)
            if (!current.ContainsKey(name)) removed.Add(name);
        foreach (var name in removed)
        {
            _classes.Remove(name);
            ClassRemoved?.Invoke(name);
        }

        foreach (var (name, hash) in current)
        {
            if (_classes.TryGetValue(name, out var entry))
            {
                // A changed hash resets the text to null, so the next TryGetJs fetches the new
                // version. Names that are new to the list are added without raising any event.
                if (!entry.Hash.AsSpan().SequenceEqual(hash))
                {
                    _classes[name] = (hash, null);
                    ClassChanged?.Invoke(name);
                }
            }
            else
            {
                _classes[name] = (hash, null);
            }
        }
    }

    private void HandleScript(ClassScriptPacket script)
    {
        // Clearing the pending flag before verification lets a failed download be requested again.
        _requested.Remove(script.Name);
        var actual = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(script.Js));
        // On a mismatch nothing is written and the existing entry is left as it was.
        if (!actual.AsSpan().SequenceEqual(script.Hash))
        {
            System.Console.WriteLine($"[class] '{script.Name}' failed hash verification; discarding.");
            return;
        }

        _cache.Write(script.Name, script.Hash, script.Js);
        // The entry takes the hash from the packet, even if it differs from the listed hash.
        _classes[script.Name] = (script.Hash, script.Js);
        System.Console.WriteLine($"[class] '{script.Name}' downloaded ({script.Js.Length} chars).");
        ClassReady?.Invoke(script.Name, script.Js);
    }

    /// <summary>
    /// ClassRemoved is raised even when the name was never listed.
    /// </summary>
    private void Drop(string name)
    {
        System.Console.WriteLine($"[class] '{name}' removed by server; deleting cached copy.");
        _requested.Remove(name);
        _classes.Remove(name);
        _cache.Delete(name);
        ClassRemoved?.Invoke(name);
    }
}
