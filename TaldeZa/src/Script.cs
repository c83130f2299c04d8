using TaldeZa.Engines;

namespace TaldeZa;

/// <summary>
/// One loaded script module plus the capability classes it has joined; events go to the module and
/// to each joined class that exports the handler.
/// </summary>
public class Script
{
    public string Group { get; }
    public string SelfName { get; }
    internal IDisposable? OwnedSelf { get; init; }

    // Release the script's JS handles when it unloads.
    internal bool ReleaseOnUnload { get; init; }

    private readonly string _name;
    private readonly string _path;
    private JsObject? _module;
    private readonly JsObject _invoker;

    // Capability classes this script has joined, with their confirmed hashes.
    // Replaced wholesale (never mutated) so a concurrent Dispatch from another
    // thread reads a consistent snapshot.
    private List<JoinedClass> _joined = [];

    // Export-name -> "is it a function", memoized per export while the module is
    // loaded (cleared on ReleaseHandles). Handler lookups happen for every
    // event dispatch; caching turns each into a dictionary hit instead of a JS
    // property fetch plus a throwaway wrapper.
    private readonly Dictionary<string, bool> _ownHandlers = new();

    public Script(string name, string path, JsObject module, JsObject invoker, string group = "",
        string? selfName = null)
    {
        _name = name;
        _path = path;
        _module = module;
        _invoker = invoker;
        Group = group;
        // With no selfName given, the script name is used.
        SelfName = selfName ?? name;
    }

    // The capability classes this script currently implements (server-confirmed).
    public IReadOnlyList<string> JoinedClassNames =>
        _joined.Select(jc => jc.ClassName).ToArray();

    public bool HasJoined(string className) => _joined.Any(jc => jc.ClassName == className);

    // Hash the server confirmed for a joined class, or null if not joined.
    public string? JoinedHash(string className)
        => _joined.FirstOrDefault(jc => jc.ClassName == className)?.HashHex;

    // Binds a capability class, replacing an existing binding of the same class.
    internal void BindClass(string className, string hashHex, JsObject module, JsObject invoker)
    {
        // Copy-on-write: readers holding the old list keep a consistent view.
        var updated = new List<JoinedClass>(_joined);
        var entry = new JoinedClass(className, hashHex, module, invoker);
        int i = updated.FindIndex(jc => jc.ClassName == className);
        if (i >= 0) updated[i] = entry; else updated.Add(entry);
        _joined = updated; // immutable snapshot for concurrent readers
    }

    // Returns true if the class was joined and has been removed.
    internal bool UnbindClass(string className)
    {
        int i = _joined.FindIndex(jc => jc.ClassName == className);
        if (i < 0) return false;
        var updated = new List<JoinedClass>(_joined);
        updated.RemoveAt(i);
        _joined = updated;
        return true;
    }

    // Release the exports object, the invokers and the owned self handle; the
    // Script is then unusable.
    internal void ReleaseHandles()
    {
        _module?.Dispose();
        _module = null;
        // Cached answers belong to the released module and would be stale for the next one.
        _ownHandlers.Clear();
        _invoker.Dispose();
        foreach (var jc in _joined)
        {
            jc.Invoker.Dispose();
        }

        // Every joined invoker is already disposed, so the bindings are dropped too.
        _joined = [];

        OwnedSelf?.Dispose();
    }

    public bool HasHandler(string funcName)
    {
        // After release this answers false rather than throwing, unlike TryInvoke.
        if (_module is null) return false;
        if (HasExport(_ownHandlers, _module, funcName)) return true;
        foreach (var jc in _joined)
        {
            if (HasExport(jc.Handlers, jc.Module, funcName)) return true;
        }

        return false;
    }

    /// <summary>
    /// Invokes the loaded script's exported function if it exists.
    /// </summary>
    public void TryInvoke(string funcName, params object?[] args)
    {
        if (_module is null) throw new Exception($"{_name} is not loaded!");
        // Built lazily and at most once, then shared by the own module and every joined module.
        object[]? call = null;

        var joined = _joined; // snapshot (atomic ref read): concurrent bind swaps in a new list

        // The script's own API surface, then each joined class's. The invoker consumes
        // the handler name, so a function receives only the args.
        if (HasExport(_ownHandlers, _module, funcName))
        {
            call = BuildCall(funcName, args);
            // Don't leak the handle of the invoke result.
            Discard(_invoker.Invoke(call));
        }

        // Each joined module that exports the handler is invoked too, with the
        // same handler name and args as the script's own module.
        foreach (var jc in joined)
        {
            if (!HasExport(jc.Handlers, jc.Module, funcName)) continue;
            call ??= BuildCall(funcName, args);
            Discard(jc.Invoker.Invoke(call));
        }
    }

    /// <summary>
    /// Class-MODULE hook: invokes a capability-class method, but only on the module
    /// that joined the given class. Returns true if that binding exists and exports the
    /// method (invoked; receives only the args); false if the
    /// script didn't join the class or the class has no such method.
    /// </summary>
    public bool TryInvokeClass(string className, string funcName, params object?[] args)
    {
        // BindClass keeps at most one entry per class name, so the first match is the only one.
        foreach (var jc in _joined)
        {
            if (jc.ClassName != className) continue;
            // No other entry can hold this class, so there is nothing further to search.
            if (!HasExport(jc.Handlers, jc.Module, funcName)) return false;
            var call = BuildCall(funcName, args);
            // Don't leak the handle of the invoke result.
            Discard(jc.Invoker.Invoke(call));
            return true;
        }

        return false;
    }

    // Exports don't change while a module is loaded, so a given name's answer is
    // stable - cache per name and skip the probing work.
    private static bool HasExport(Dictionary<string, bool> cache, JsObject module, string funcName)
    {
        lock (cache)
        {
            if (!cache.TryGetValue(funcName, out var isFunction))
            {
                isFunction = IsFunction(module, funcName);
                cache[funcName] = isFunction;
            }

            return isFunction;
        }
    }

    private static bool IsFunction(JsObject module, string funcName)
    {
        var func = module.Get(funcName);
        // An exported object that is not a function is no handler; asked before the dispose below.
        var isFunction = func is JsObject { IsFunction: true };
        // JS function handles are IDisposable - dispose the probe result so a
        // non-invoked handle doesn't leak for the engine's lifetime.
        Discard(func);
        return isFunction;
    }

    private static void Discard(object? value)
    {
        (value as IDisposable)?.Dispose();
    }

    private static object[] BuildCall(string funcName, object?[] args)
    {
        // E.g. "onTick" with args [5, "a"] gives ["onTick", 5, "a"].
        var call = new object[args.Length + 1];
        call[0] = funcName;
        args.CopyTo(call, 1);
        return call;
    }
    
    internal sealed record JoinedClass(string ClassName, string HashHex, JsObject Module, JsObject Invoker)
    {
        /// <summary>
        /// Per-binding cache; a rebind creates a new record, so the cache starts empty for the new
        /// module.
        /// </summary>
        public readonly Dictionary<string, bool> Handlers = new();
    }
}
