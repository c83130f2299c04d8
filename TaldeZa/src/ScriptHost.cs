using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TaldeZa.Engines;

namespace TaldeZa;

/// <summary>
/// Loads ES modules and IIFE bundles and dispatches events to script exports.
///
/// The host stays runtime-neutral: it never walks a script's exported object or
/// knows what an event means. Each script is invoked through one JS invoker
/// built by the prelude.
///
/// Dispatch is flush-once: commands queued during a host call are applied as a
/// single batch when the call returns.
/// </summary>
public abstract class ScriptHost : IDisposable
{
    protected readonly JsEngine Js;
    protected readonly CommandDispatcher Dispatcher;

    /// <summary>Injected scripts' timers and tickables — see <see cref="ScriptScheduler"/>.</summary>
    private readonly ScriptScheduler _scheduler;
    protected ScriptScheduler Scheduler => _scheduler;

    /// <summary>Registration key → script.</summary>
    private readonly Dictionary<string, Script> _scripts = new();

    /// <summary>(scriptKey, className) pairs with a join in progress, to suppress recursive joins.</summary>
    private readonly HashSet<(string ScriptKey, string ClassName)> _joining = new();

    /// <summary>Factory callbacks per bundle shape (param list + bundle js), reused by every <c>LoadBundle</c> of that shape.</summary>
    private readonly Dictionary<string, JsObject> _bundleFactories = new();
    /// <summary>
    /// Must stay equal to the name hard-coded in the GetBundleFactory wrapper.
    /// </summary>
    public const string BundleGlobalName = "__bundle";

    protected ScriptHost(JsEngine engine)
    {
        Js = engine;
        Dispatcher = new CommandDispatcher(Js);
        // The dispatcher and scheduler are bound to the engine before the prelude runs.
        _scheduler = new ScriptScheduler(Js);

        // __scriptSelves persists the default self object per script so the
        // class-join path can reuse it when binding each joined class.
        Js.Execute("""
            globalThis.__currentScript = null;
            globalThis.__currentScriptKey = null;
            globalThis.__scriptSelves = new Map();
            // Registration key -> the script's own module namespace, so
            // this.<ownExport>() resolves inside a script (see
            // __resolveSelfFn). Set by LoadModule only — class invokers
            // share the joiner's key and must not overwrite it.
            globalThis.__scriptMods = new Map();
            globalThis.__registerScriptModule = function (key, mod) { __scriptMods.set(key, mod); };
            globalThis.__unregisterScriptSelf = function (key) {
                __scriptSelves.delete(key);
                __scriptMods.delete(key);
                __joinedClassMods.delete(key);
            };
            globalThis.__getScriptSelf = function (key) { return __scriptSelves.get(key); };
            // Self of the script whose handler/timer/module load is on
            // the stack. bundle.mjs rewrites `this` in top-level script
            // functions to fall back to this, so a bare helper() call
            // from a handler still sees the script as `this`.
            globalThis.__currentScriptSelf = function () {
                return __scriptSelves.get(globalThis.__currentScriptKey);
            };

            // Joined class modules per script key, in join order — the
            // runtime half of this.<classFn>() / this.<ownFn>(): property
            // gets on a script's self fall through to joined class exports
            // and then to the script's own exports, so helpers are directly
            // callable with `this` = the script (JS method-call semantics
            // bind the receiver) — no fn.call(this, ...) needed.
            globalThis.__joinedClassMods = new Map();
            globalThis.__bindJoinedModule = function (key, cls, mod) {
                let arr = __joinedClassMods.get(key);
                if (!arr) { arr = []; __joinedClassMods.set(key, arr); }
                const i = arr.findIndex(e => e.cls === cls);
                if (i >= 0) arr[i] = { cls, mod }; else arr.push({ cls, mod });
            };
            globalThis.__unbindJoinedModule = function (key, cls) {
                const arr = __joinedClassMods.get(key);
                if (!arr) return;
                const i = arr.findIndex(e => e.cls === cls);
                if (i >= 0) arr.splice(i, 1);
                if (!arr.length) __joinedClassMods.delete(key);
            };
            globalThis.__resolveSelfFn = function (key, prop) {
                if (typeof prop !== 'string') return undefined;
                const arr = __joinedClassMods.get(key);
                // Later joins win, then the script's own export — GS2's
                // last-definition-wins for direct calls (a joined class is
                // appended after the script's own body; event dispatch
                // still fires all of them).
                if (arr) {
                    for (let i = arr.length - 1; i >= 0; i--) {
                        const fn = arr[i].mod[prop];
                        if (typeof fn === 'function') return fn;
                    }
                }
                const own = __scriptMods.get(key)?.[prop];
                return typeof own === 'function' ? own : undefined;
            };
            globalThis.__makeDefaultSelf = function (name, key) {
                const base = {
                    name,
                    join(className) { return __classApi.joinClass(key, String(className)); },
                    leave(className) { return __classApi.leaveClass(key, String(className)); },
                    get joinedclasses() { return JSON.parse(__classApi.joinedClasses(key)); }
                };
                // Proxy so joined class exports and the script's own
                // exports are callable on `this`; own properties
                // (including state the script assigns) always win.
                return new Proxy(base, {
                    get(target, prop, receiver) {
                        if (prop in target) return Reflect.get(target, prop, receiver);
                        return __resolveSelfFn(key, prop);
                    }
                });
            };
            // LoadBundle: runs one copy of a bundle factory (strict, `this`
            // undefined like module top level) and shapes what it exported
            // into what importing the ESM build would have given — a
            // null-prototype, non-extensible namespace with sorted keys
            // whose exports stay live (esbuild's getters are copied, not
            // read). An entry without import/export is CommonJS to
            // esbuild: its ESM build is `export default require_x()`, and
            // it exports nothing (undefined) when it never touches exports.
            globalThis.__instantiateBundle = function (factory, ...args) {
                const exp = factory.apply(undefined, args);
                const ns = Object.create(null);
                if (exp !== undefined) {
                    const esm = exp !== null && typeof exp === 'object'
                        && Object.prototype.hasOwnProperty.call(exp, '__esModule')
                        && !Object.prototype.propertyIsEnumerable.call(exp, '__esModule');
                    if (esm) {
                        for (const k of Object.keys(exp).sort())
                            Object.defineProperty(ns, k, Object.getOwnPropertyDescriptor(exp, k));
                    } else {
                        Object.defineProperty(ns, 'default', { value: exp, enumerable: true, writable: true });
                    }
                }
                Object.defineProperty(ns, Symbol.toStringTag, { value: 'Module' });
                return Object.preventExtensions(ns);
            };
            // Parses a JSON array string into a live JS array (null when
            // the string isn't one) — see ParseJsonArgsArray.
            globalThis.__parseArgsArray = function (json) {
                try {
                    const v = JSON.parse(json);
                    return Array.isArray(v) ? v : null;
                } catch {
                    return null;
                }
            };
            globalThis.__makeScriptInvoker = function (mod, name, key, customSelf) {
                const self = customSelf ?? __makeDefaultSelf(name, key);
                __scriptSelves.set(key, self);
                return function (fnName, ...args) {
                    const fn = mod[fnName];
                    if (typeof fn !== 'function')
                        return;
                    const prevName = globalThis.__currentScript;
                    const prevKey = globalThis.__currentScriptKey;
                    globalThis.__currentScript = name;
                    globalThis.__currentScriptKey = key;
                    try { return fn.apply(self, args); }
                    finally {
                        globalThis.__currentScript = prevName;
                        globalThis.__currentScriptKey = prevKey;
                    }
                };
            };
            """, "script-host-prelude");

        // Bridges for the script API. `__scriptTrigger` serves `trigger()` with
        // the flat (key, eventName, argsArray) arguments. `__classApi` backs
        // `this.join(...)` / `this.leave(...)` / `this.joinedclasses` on the
        // default self object.
        Js.SetGlobal("__classApi", new ClassApiBridge(this));
        // The bridges are set after the prelude, which is fine because prelude functions read
        // __classApi and __scriptTrigger only when they are called.
        Js.SetGlobal("__scriptTrigger", new ScriptTriggerBridge(this));
    }

    /// <summary>Direct <c>__scriptTrigger</c> target — dispatches (key, eventName, argsArray) by registration key.</summary>
    public sealed class ScriptTriggerBridge
    {
        private readonly ScriptHost _host;

        internal ScriptTriggerBridge(ScriptHost host) { _host = host; }

        [JsMember("has")]
        public bool Has(string key) => _host._scripts.ContainsKey(key);

        [JsMember("trigger")]
        public bool Trigger(string key, string eventName, object argsArray)
            => _host.TriggerScriptNested(key, eventName, argsArray);
    }

    /// <summary>Bridge for the default self object's join/leave/joinedclasses — fed the script's registration key from the JS prelude.</summary>
    public sealed class ClassApiBridge
    {
        private readonly ScriptHost _host;

        internal ClassApiBridge(ScriptHost host) { _host = host; }

        [JsMember("joinClass")]
        public bool JoinClass(string key, string className) => _host.JoinClass(key, className);

        [JsMember("leaveClass")]
        public bool LeaveClass(string key, string className) => _host.LeaveClass(key, className);

        [JsMember("joinedClasses")]
        public string JoinedClasses(string key) => _host.JoinedClassesJson(key);
    }

    /// <summary>Nested trigger for the script-API's trigger helper — returns
    /// false for unknown keys or handler errors. No flush here: a nested
    /// trigger runs inside an outer dispatch that flushes.</summary>
    public bool TriggerScriptNested(string key, string eventName, object argsArray) {
        if (!_scripts.TryGetValue(key, out var script))
            return false;

        object[] args = Array.Empty<object>();
        // Anything that isn't a JS object, such as undefined, dispatches with no arguments.
        if (argsArray is JsObject obj) {
            args = ToArgs(obj);
        }

        try {
            // No flush here; the enclosing dispatch that led to this call flushes once when it
            // returns.
            script.TryInvoke(eventName, args);
        } catch (Exception ex) {
            Console.WriteLine($"Script '{key}' failed handling {eventName}: {ex.Message}");
            return false;
        }
        return true;
    }

    /// <summary>One-call snapshot of the engine's heap. See <see cref="JsHeapInfo"/>.</summary>
    public JsHeapInfo GetHeapInfo() => Js.GetHeapInfo();

    /// <summary>Advance script timers by <paramref name="deltaSeconds"/>. Call from the host's frame loop, outside any JS call (same contract as <see cref="TriggerEvent"/>). Commands are flushed only when the scheduler ran something.</summary>
    public void Tick(double deltaSeconds) {
        // Release the handles of unloaded scripts at this clean boundary.
        if (_pendingRelease.Count > 0) {
            // Releasing happens before the scheduler runs, at a point where no script code is on
            // the stack.
            foreach (Script s in _pendingRelease) s.ReleaseHandles();
            _pendingRelease.Clear();
        }
        // Flushing only when the scheduler ran something avoids an empty flush every frame.
        if (_scheduler.Tick(deltaSeconds)) {
            Dispatcher.Flush();
        }
    }

    /// <summary>Dispatch an event to loaded scripts that define it as a function, without serializing arguments.</summary>
    public void TriggerEvent(string eventName, params object[] args)
        => TriggerGroupEvent("", eventName, args);

    /// <summary>Dispatch an event to loaded scripts in a specific group, without serializing arguments.</summary>
    public void TriggerGroupEvent(string group, string eventName, params object[] args) {
        List<(string Key, Script Script)>? matched = null;
        // Matching scripts are collected first and invoked in a second pass. Handlers may load or
        // unload scripts, and changing _scripts while it is being enumerated would throw.
        foreach (var (key, script) in _scripts) {
            // Group "" is a group in its own right, so TriggerEvent only reaches scripts loaded
            // with the default group, not every script.
            if (script.Group != group) continue;
            bool has;
            try { has = script.HasHandler(eventName); }
            catch (Exception ex) { Console.WriteLine($"Script '{key}' failed handling {eventName}: {ex.Message}"); continue; }
            // A HasHandler failure is logged and that script is left out; the other scripts still
            // get the event.
            if (has) (matched ??= new List<(string, Script)>()).Add((key, script));
        }
        if (matched == null) return;

        try {
            foreach (var (key, script) in matched) {
                // Skip scripts unloaded by an earlier handler.
                if (!_scripts.ContainsKey(key)) continue;
                try { script.TryInvoke(eventName, args); }
                catch (Exception ex) { Console.WriteLine($"Script '{key}' failed handling {eventName}: {ex.Message}"); }
            }
        } finally {
            // Flush staged commands even if dispatch threw.
            Dispatcher.Flush();
        }
    }

    /// <summary>Directly invoke a loaded script's exported event function without serializing arguments.</summary>
    public bool TriggerScriptEvent(string scriptName, string eventName, params object[] args) {
        // The lookup is by registration key. The method returns false only for an unknown key; a
        // handler error still returns true after it is logged.
        if (!_scripts.TryGetValue(scriptName, out var script)) return false;

        try {
            script.TryInvoke(eventName, args);
        } catch (Exception ex) {
            Console.WriteLine($"Script '{scriptName}' failed handling {eventName}: {ex.Message}");
        } finally {
            Dispatcher.Flush();
        }
        return true;
    }

    protected Script LoadModule(string scriptName, string specifier, string? selfName = null, string group = "",
                                object? self = null, bool created = false, bool initialize = true)
    {
        // Resolve the engine's module capability up front (throws if the
        // engine has none).
        IJsModuleEngine modules = ModuleEngine;
        return LoadScriptCore(scriptName, specifier, releaseSelf: false,
            () => modules.ImportModule(specifier, "__loader_" + scriptName),
            selfName, group, self, created, initialize);
    }

    private IJsModuleEngine ModuleEngine =>
        Js as IJsModuleEngine ?? throw new NotSupportedException(
            $"The {Js.Name} engine can't load ES modules; load an IIFE bundle (LoadBundle) instead.");

    /// <summary>Load an IIFE-bundled script (e.g. esbuild --bundle, --format=iife): the bundle is wrapped
    /// in a strict-mode factory that returns its <c>__bundle</c> global, instantiated into a module-like
    /// namespace and registered like a module script. Its handles are released on unload.</summary>
    /// <param name="factoryParams">Parameter list of the factory function wrapping the bundle.</param>
    /// <param name="factoryArgs">Values for <paramref name="factoryParams"/>, passed to the factory in
    /// order; must have the same length.</param>
    /// <param name="created">
    /// True only when the script was created in this session (default false).
    /// </param>
    protected Script LoadBundle(string scriptName, string bundleJs, string documentName,
                                string? selfName = null, string group = "",
                                object? self = null, bool created = false, bool initialize = true,
                                string[]? factoryParams = null, object?[]? factoryArgs = null)
    {
        // Example: ["a", "b"] become "a, b". A null list and a null args array both mean a factory
        // with no parameters.
        string paramList = factoryParams == null ? "" : string.Join(", ", factoryParams);
        int argc = factoryArgs?.Length ?? 0;
        // The length check runs before anything is compiled or evaluated, so a mismatch leaves the
        // host unchanged.
        if (argc != (factoryParams?.Length ?? 0))
            throw new ArgumentException("factoryArgs must match factoryParams.", nameof(factoryArgs));
        var factory = GetBundleFactory(paramList, bundleJs, documentName);
        var instantiate = InstantiateBundleFn;
        return LoadScriptCore(scriptName, documentName, releaseSelf: true, () => {
            // Each load instantiates its own copy of the bundle, so scripts
            // never share module-level state.
            var ns = (JsObject)(argc == 0
                ? instantiate.Invoke(factory)
                : instantiate.Invoke([factory, .. factoryArgs!]))!;
            // Run queued microtasks right after evaluation.
            Js.DrainMicrotasks();
            return ns;
        }, selfName, group, self, created, initialize);
    }

    /// <summary>Cached factory function per (param list, bundle) pair for LoadBundle.</summary>
    private JsObject GetBundleFactory(string paramList, string bundleJs, string documentName) {
        // "\0" can't occur in a joined parameter list or a real bundle script,
        // so the key is collision-free without hashing megabytes per load.
        string key = paramList + "\0" + bundleJs;
        if (!_bundleFactories.TryGetValue(key, out var factory))
        {
            // The wrapper is compiled once per key, and the bundle body runs on every factory
            // call. The bundle must assign the global named by BundleGlobalName, which the wrapper
            // returns.
            factory = (JsObject)Js.Evaluate(
                "(function (" + paramList + ") {\n\"use strict\";\n" + bundleJs
                    + "\n;return __bundle;\n})", documentName);
            _bundleFactories[key] = factory;
        }
        return factory;
    }

    private JsObject? _instantiateBundle;
    /// <summary>
    /// The global is looked up once and the handle is cached for every later bundle load.
    /// </summary>
    private JsObject InstantiateBundleFn => _instantiateBundle ??=
        (JsObject)Js.GetGlobal("__instantiateBundle")!;

    /// <summary>Shared tail of LoadModule/LoadBundle: point the script-scope globals at the script for the duration of the evaluation step, register, invoke onCreated/onInitialized, always reset the globals and dispatch queued commands.</summary>
    private Script LoadScriptCore(string scriptName, string path, bool releaseSelf,
                                  Func<JsObject> evaluate,
                                  string? selfName, string group = "",
                                  object? self = null, bool created = false, bool initialize = true) {
        // The script-scope globals point at this script during top-level evaluation. The finally
        // block restores the previous values, even when evaluation throws.
        var prevName = Js.GetGlobal("__currentScript");
        var prevKey = Js.GetGlobal("__currentScriptKey");
        try {
            Js.SetGlobal("__currentScript", selfName ?? scriptName);
            Js.SetGlobal("__currentScriptKey", scriptName);
            var mod = evaluate();
            // Only loaded scripts are recorded in __scriptMods. Class invokers share the joiner's
            // key and must not replace its own namespace.
            Js.CallGlobal("__registerScriptModule", scriptName, mod);

            var invoker = (JsObject)Js.CallGlobal("__makeScriptInvoker", mod, selfName ?? scriptName, scriptName, self)!;
            var script = new Script(scriptName, path, mod, invoker, group, selfName) {
                ReleaseOnUnload = releaseSelf,
                // Only a script that owns its own self releases it at unload.
                OwnedSelf = releaseSelf ? self as IDisposable : null,
            };
            // The script is registered before its lifecycle handlers run, so they can already join
            // classes or trigger by their own key.
            _scripts[scriptName] = script;
            // onCreated always runs before onInitialized. If either one throws, the exception
            // reaches the caller, but the script stays registered.
            if (created) {
                script.TryInvoke("onCreated");
            }
            if (initialize) {
                script.TryInvoke("onInitialized");
            }
            return script;
        } finally {
            Js.SetGlobal("__currentScript", prevName);
            Js.SetGlobal("__currentScriptKey", prevKey);
            Dispatcher.Flush();
        }
    }

    /// <summary>Validates the shared class/module naming charset [A-Za-z0-9_-], 1..64 chars.</summary>
    public static bool IsValidClassName(string name) {
        // Example: "my-class_1" passes, while "a.b", non-ASCII letters and 65-character names
        // fail.
        if (string.IsNullOrEmpty(name) || name.Length > 64) return false;
        foreach (char ch in name)
            if (!(char.IsAsciiLetterOrDigit(ch) || ch == '_' || ch == '-')) return false;
        return true;
    }

    /// <summary>Resolve a class module for <paramref name="className"/> on behalf of the joining script.
    /// Returns Loaded with the module and its hash, Deferred when it isn't available yet, or NotFound.
    /// The base host resolves nothing.</summary>
    protected virtual ClassResolution ResolveClassModule(string className, string joinerKey,
                                                         out string? hashHex, out JsObject? module) {
        hashHex = null;
        module = null;
        return ClassResolution.NotFound;
    }

    /// <summary>
    /// Invoked synchronously after JoinClass or LeaveClass changes a script's joined-class set
    /// (a first join or a removed binding, not a rebind or re-join). The base host does nothing.
    /// </summary>
    protected virtual void OnClassMembershipChanged(string scriptKey, string className, bool joined) {}

    /// <summary>
    /// Opens an optional scope around a join-time onCreated invocation. The base host opens none.
    /// </summary>
    protected virtual IDisposable? BeginClassCreatedScope(string joinerKey) => null;

    /// <summary>
    /// Joins one class onto a loaded script: resolves the class module, binds its exports to
    /// the script (rebinding when the module's hash changed) and fires the class's onCreated.
    /// Returns true when the class was joined or its resolution was deferred; false on an
    /// invalid class name, an unknown script, a recursive join, or a class that wasn't found.
    /// </summary>
    public bool JoinClass(string scriptKey, string className) {
        // Reentrancy-guarded against (scriptKey, className): a recursive join is ignored.
        if (!IsValidClassName(className)) {
            Console.WriteLine($"Script '{scriptKey}': invalid class name '{className}'.");
            return false;
        }
        if (!_scripts.TryGetValue(scriptKey, out var script)) {
            Console.WriteLine($"join('{className}'): no script registered under '{scriptKey}'.");
            return false;
        }
        // The guard is per (script, class) pair. A class's onCreated that joins the same class
        // again gets false, while joining a different class nests normally.
        var guard = (scriptKey, className);
        if (!_joining.Add(guard)) {
            Console.WriteLine($"Script '{scriptKey}': ignoring recursive join('{className}').");
            return false;
        }
        try {
            // Three outcomes: Deferred (nothing to bind yet), NotFound (terminal),
            // or Loaded (module is ready to bind now).
            ClassResolution resolution = ResolveClassModule(className, scriptKey, out var hashHex, out var module);
            // A deferred join binds nothing, fires no onCreated and raises no membership change,
            // yet still reports true.
            if (resolution == ClassResolution.Deferred) return true;
            if (resolution == ClassResolution.NotFound) {
                Console.WriteLine($"Script '{scriptKey}': class '{className}' not found.");
                return false;
            }

            // Rejoining a class already bound with the same hash keeps the binding;
            // a changed hash rebinds to the new module.
            bool wasAlreadyJoined = script.HasJoined(className);
            // On Loaded, hashHex and module are expected to be non-null. An equal hash on a
            // re-join keeps the existing binding and invoker.
            if (!wasAlreadyJoined || script.JoinedHash(className) != hashHex) {
                JsObject joinInvoker = BuildClassInvoker(script, scriptKey, module!);
                script.BindClass(className, hashHex!, module!, joinInvoker);
                // The JS table mirrors the Script binding. A rebind replaces the entry in place,
                // so the class keeps its position in join order for this.<fn>() lookup.
                Js.CallGlobal("__bindJoinedModule", scriptKey, className, module);
            }
            // onCreated fires on every Loaded join, including a re-join with an unchanged hash.
            FireClassCreated(script, scriptKey, className);
            // Membership is announced only on the first join, never on a rebind or re-join.
            if (!wasAlreadyJoined) OnClassMembershipChanged(scriptKey, className, joined: true);
            return true;
        } finally {
            // The guard is removed even when resolution or binding throws, so a failed join can be
            // retried.
            _joining.Remove(guard);
            // Join commonly runs outside a TriggerEvent boundary, so the dispatcher
            // must flush here too rather than relying on an enclosing call's flush.
            Dispatcher.Flush();
        }
    }

    /// <summary>Whether a script is currently registered under <paramref name="scriptKey"/>.</summary>
    protected bool IsScriptLoaded(string scriptKey) => _scripts.ContainsKey(scriptKey);

    /// <summary>Number of scripts currently loaded in this host (count of registration keys). Monitoring/debug surface.</summary>
    public int LoadedScriptCount => _scripts.Count;

    /// <summary>Whether a specific loaded script defines a handler for the named event. False if no script is registered under <paramref name="scriptKey"/>.</summary>
    protected bool ScriptHasHandler(string scriptKey, string eventName)
        => _scripts.TryGetValue(scriptKey, out var s) && s.HasHandler(eventName);

    /// <summary>Class names this script's joins have bound, in join order.</summary>
    public IReadOnlyList<string> JoinedClassesOf(string scriptKey) {
        // An unknown key yields an empty list rather than null.
        return _scripts.TryGetValue(scriptKey, out var s) ? s.JoinedClassNames : Array.Empty<string>();
    }

    /// <summary>Whether any loaded script currently has a binding to <paramref name="className"/>.</summary>
    protected bool AnyScriptJoined(string className) {
        foreach (var script in _scripts.Values) {
            if (script.HasJoined(className)) return true;
        }
        return false;
    }

    /// <summary>Remove one class binding — the reverse join (this.leave(className)). Returns true if there was a binding to remove.</summary>
    public bool LeaveClass(string scriptKey, string className) {
        if (!_scripts.TryGetValue(scriptKey, out var script)) return false;
        bool removed = script.UnbindClass(className);
        if (!removed) return false;
        // The JS binding is removed only after the Script binding was actually removed, and
        // commands are flushed only in that case.
        Js.CallGlobal("__unbindJoinedModule", scriptKey, className);
        OnClassMembershipChanged(scriptKey, className, joined: false);
        Dispatcher.Flush();
        return true;
    }

    /// <summary>JSON array of the script's joined class names.</summary>
    public string JoinedClassesJson(string scriptKey) =>
        _scripts.TryGetValue(scriptKey, out var s)
            ? JsonSerializer.Serialize(s.JoinedClassNames)
            : "[]";

    /// <summary>
    /// Re-bind every script joined to a recompiled class to its new exports (with a
    /// freshly built invoker) and fire the class's onCreated for each. Returns the
    /// joiner keys rebound.
    /// </summary>
    public List<string> RebindJoinedClass(string className, string hashHex, JsObject module) {
        var rebound = new List<string>();
        // The snapshot lets onCreated handlers load or unload scripts during the loop. Membership
        // is unchanged here, so OnClassMembershipChanged isn't raised.
        foreach (var (scriptKey, script) in _scripts.ToArray()) {
            if (script.HasJoined(className)) {
                JsObject invoker = BuildClassInvoker(script, scriptKey, module);
                script.BindClass(className, hashHex, module, invoker);
                Js.CallGlobal("__bindJoinedModule", scriptKey, className, module);
                FireClassCreated(script, scriptKey, className);
                rebound.Add(scriptKey);
            }
        }
        Dispatcher.Flush();
        return rebound;
    }

    /// <summary>Import a class module by specifier as an ES module, without registering it under any script key.</summary>
    protected JsObject ImportClassModule(string className, string specifier) {
        var prevName = Js.GetGlobal("__currentScript");
        var prevKey = Js.GetGlobal("__currentScriptKey");
        try {
            Js.SetGlobal("__currentScript", className);
            // Class top-level code runs under a "class:" key rather than any joiner's key. Nothing
            // is registered under it by this host.
            Js.SetGlobal("__currentScriptKey", $"class:{className}");
            return ModuleEngine.ImportModule(specifier, "__classloader_" + specifier);
        } finally {
            Js.SetGlobal("__currentScript", prevName);
            Js.SetGlobal("__currentScriptKey", prevKey);
            Dispatcher.Flush();
        }
    }

    /// <summary>Evaluate a class's IIFE-format bundle with the same wrapper as <see cref="LoadBundle"/> and return its exports.</summary>
    protected JsObject ImportClassBundle(string className, string bundleJs, string documentName) {
        var prevName = Js.GetGlobal("__currentScript");
        var prevKey = Js.GetGlobal("__currentScriptKey");
        try {
            Js.SetGlobal("__currentScript", className);
            Js.SetGlobal("__currentScriptKey", $"class:{className}");
            // Class bundles take no factory arguments. They share the factory cache with
            // LoadBundle, so identical bundle text compiles once.
            var factory = GetBundleFactory("", bundleJs, documentName);
            var ns = (JsObject)InstantiateBundleFn.Invoke(factory)!;
            Js.DrainMicrotasks();
            return ns;
        } finally {
            Js.SetGlobal("__currentScript", prevName);
            Js.SetGlobal("__currentScriptKey", prevKey);
            Dispatcher.Flush();
        }
    }

    private JsObject BuildClassInvoker(Script script, string scriptKey, JsObject module) {
        // Reuse the joiner's own default self so onCreated's `this` is the same
        // object the script's own handlers see.
        object? joinerDefaultSelf = Js.CallGlobal("__getScriptSelf", scriptKey);
        try {
            return (JsObject)Js.CallGlobal(
                "__makeScriptInvoker", module, script.SelfName, scriptKey, joinerDefaultSelf)!;
        }
        finally { (joinerDefaultSelf as JsObject)?.Dispose(); }
    }

    private void FireClassCreated(Script script, string scriptKey, string className) {
        // A null scope is allowed by using. The scope is closed even when onCreated fails.
        using (BeginClassCreatedScope(scriptKey)) {
            try {
                script.TryInvokeClass(className, "onCreated");
            } catch (Exception ex) {
                Console.WriteLine($"Class '{className}' onCreated failed for '{scriptKey}': {ex.Message}");
            }
        }
    }

    /// <summary>Invoke a script's event with fixed leading values followed by the elements of a JSON args array; malformed args are ignored and logged.</summary>
    public bool TriggerScriptAction(string scriptName, string eventName, string argsJson, params object[] leadingArgs) {
        if (!_scripts.TryGetValue(scriptName, out var script)) return false;

        try {
            var extra = leadingArgs;
            var array = ParseJsonArgsArray(argsJson);
            if (array != null) {
                var parsed = ToArgs(array);
                // The parsed JS array is disposed right after its elements are copied out.
                array.Dispose();
                // Example: leadingArgs [a] and "[1,2]" give [a, 1, 2]. Malformed JSON passes only
                // leadingArgs.
                extra = new object[leadingArgs.Length + parsed.Length];
                leadingArgs.CopyTo(extra, 0);
                parsed.CopyTo(extra, leadingArgs.Length);
            } else {
                Console.WriteLine($"Script '{scriptName}': ignoring malformed {eventName} params.");
            }
            script.TryInvoke(eventName, extra);
        } catch (Exception ex) {
            Console.WriteLine($"Script '{scriptName}' failed handling {eventName}: {ex.Message}");
        } finally {
            Dispatcher.Flush();
        }
        return true;
    }

    /// <summary>Dispatch to a group with a JSON args array; malformed args dispatch with no arguments.</summary>
    public void TriggerGroupAction(string group, string eventName, string argsJson) {
        object[] args;
        var array = ParseJsonArgsArray(argsJson);
        if (array != null) {
            args = ToArgs(array);
            array.Dispose();
        } else {
            Console.WriteLine($"Ignoring malformed {eventName} params for group '{group}'.");
            args = Array.Empty<object>();
        }
        TriggerGroupEvent(group, eventName, args);
    }

    /// <summary>Parse a JSON array string into a live JS array (null when the string isn't one, or on a malformed JSON value).</summary>
    private JsObject? ParseJsonArgsArray(string json)
        => Js.CallGlobal("__parseArgsArray", json) as JsObject;

    /// <summary>Copy a live JS array's elements into a host array.</summary>
    private static object[] ToArgs(JsObject array) {
        int length = array.Length;
        var args = new object[length];
        for (int i = 0; i < length; i++) {
            // A JSON null element is stored as null despite the null-forgiving operator.
            args[i] = array.Get(i)!;
        }
        return args;
    }

    /// <summary>Unload a script by its registration key; a future LoadModule of the same key re-evaluates fresh. Returns false if the key wasn't registered.</summary>
    public virtual bool UnloadScript(string scriptName) {
        _scheduler.CancelOwnedBy(scriptName);
        Js.CallGlobal("__unregisterScriptSelf", scriptName);
        // Timers are cancelled and the JS-side self, module and joined-class entries are dropped
        // before the key is checked, so this cleanup also runs for a key that isn't registered.
        if (!_scripts.Remove(scriptName, out var script)) return false;
        // Handles are released at the top of the next Tick rather than here, because a handler of
        // this very script can be on the stack when it is unloaded (TriggerGroupEvent skips
        // scripts unloaded mid-dispatch).
        if (script.ReleaseOnUnload) _pendingRelease.Add(script);
        return true;
    }

    /// <summary>Remove and reload a module-backed script via LoadModule.</summary>
    public Script ReloadModule(string scriptName, string specifier, string? selfName = null,
                               string group = "", object? self = null,
                               bool created = false, bool initialize = true)
    {
        // The result of the unload is ignored, so an unregistered key simply loads fresh.
        UnloadScript(scriptName);
        return LoadModule(scriptName, specifier, selfName, group, self, created, initialize);
    }

    /// <summary>Unloaded scripts whose handles are released at the top of the
    /// next Tick.</summary>
    private readonly List<Script> _pendingRelease = new();

    public virtual void Dispose() {
        // Dispatcher and scheduler are disposed before the engine they were built on.
        Dispatcher.Dispose();
        _scheduler.Dispose();
        Js.Dispose();
    }
}
