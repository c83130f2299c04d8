/*
 * Runs JavaScript on a ClearScript V8 engine and converts values between script and .NET in both
 * directions. At construction it evaluates a small script that returns helper functions and hides
 * a HostInvoker so that only those helpers can reach it. When a bindable .NET object goes into
 * script, ToJs wraps it in an object whose prototype is built once per type from HostBinder's
 * spec. That prototype forwards each property read, write and method call as an operation code to
 * HostInvoker, which converts the arguments with FromJs, runs HostBinder.Invoke and converts the
 * result back with ToJs. Guard rethrows script errors from execution calls as JsScriptException.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;
using Microsoft.ClearScript.V8;
using TaldeZa.Engines;

namespace TaldeZa.V8
{
    /// <summary>
    /// The V8 backend, built on Microsoft ClearScript
    /// </summary>
    public sealed class V8JsEngine : JsEngine, IJsModuleEngine
    {
        private readonly V8ScriptEngine _engine;
        private readonly V8JsObject _global;

        /// <summary>
        /// Holds one prototype per host type, filled lazily by ProtoFor and shared by every wrapper
        /// of that type.
        /// </summary>
        private readonly Dictionary<Type, ScriptObject> _protos = new Dictionary<Type, ScriptObject>();
        // Helpers that live at the JavaScript level:
        // 1.build prototypes and wrappers
        // 2.inspect script values
        private readonly ScriptObject _wrapHost;  
        private readonly ScriptObject _wrapFn;
        private readonly ScriptObject _defineType;
        private readonly ScriptObject _isFunction;
        private readonly ScriptObject _hostTarget;
        /// <summary>
        /// Compiled on the first DrainMicrotasks call and reused after that.
        /// </summary>
        private V8Script? _drain;

        public V8JsEngine() : this(new V8ScriptEngine()) { }
        
        public V8JsEngine(V8ScriptEngine engine)
        {
            _engine = engine;
            _global = new V8JsObject(this, (ScriptObject)engine.Script);

            // Bind runs before the invoker is exposed, so the owner is set before any script can
            // call it.
            var invoker = new HostInvoker();
            invoker.Bind(this);
            engine.AddHostObject("__v8HostInvoker", invoker);

            // This helper object is built at the JS level to perform wrapping,
            // host object operations, function checks and host target lookup
            var helper = (ScriptObject)engine.Evaluate($@"
                (function () {{
                    const H = Symbol('host');
                    const inv = globalThis.__v8HostInvoker;
                    delete globalThis.__v8HostInvoker;
                    const invoke = (w, op, ...args) => inv.invoke(w[H], op, ...args);
                    return {{
                        defineType: (
            (function (invoke) {{
                return function (specJson) {{
                    const proto = {{}};
                    for (const [name, getOp, setOp, callOp] of JSON.parse(specJson)) {{
                        if (callOp !== -2) {{
                            Object.defineProperty(proto, name, {{
                                value: function (...args) {{ return invoke(this, callOp, ...args); }},
                                writable: true, configurable: true, enumerable: false
                            }});
                            continue;
                        }}
                        const desc = {{ configurable: true, enumerable: true }};
                        desc.get = getOp !== -2 ? function () {{ return invoke(this, getOp); }} : undefined;
                        if (setOp !== -2) desc.set = function (v) {{ invoke(this, setOp, v); }};
                        Object.defineProperty(proto, name, desc);
                    }}
                    return proto;
                }};
            }}))(invoke),
                        wrapHost(raw, proto) {{
                            const o = Object.create(proto);
                            Object.defineProperty(o, H, {{ value: raw }});
                            return o;
                        }},
                        wrapFn(raw) {{
                            return function (...args) {{ return inv.invoke(raw, -1, ...args); }};
                        }},
                        isFunction: v => typeof v === 'function',
                        hostTarget: v => v !== null && typeof v === 'object' && H in v ? v[H] : undefined,
                    }};
                }})()");

            // defineType takes a JSON array of [name, getOp, setOp, callOp] entries, where -2
            // means absent. An entry with a callOp becomes a writable, non-enumerable method;
            // otherwise it becomes an enumerable accessor, read-only when setOp is -2. For example
            // ["Count", 3, -2, -2] gives a getter that calls invoke(this, 3) and no setter.
            _defineType = (ScriptObject)helper["defineType"];
            // Wrappers keep the host object under a symbol private to the helper script, and
            // hostTarget reads it back from there; the global name used to hand over the invoker
            // was deleted inside the script.
            _wrapHost = (ScriptObject)helper["wrapHost"];
            _wrapFn = (ScriptObject)helper["wrapFn"];
            _isFunction = (ScriptObject)helper["isFunction"];
            _hostTarget = (ScriptObject)helper["hostTarget"];
        }

        /// <summary>
        /// The underlying V8 engine, for interop code that wants to talk 
        /// directly to the ClearScript API
        /// </summary>
        public V8ScriptEngine Native => _engine;

        public override string Name => "V8";
        public override JsObject Global => _global;

        public override void Execute(string code, string? documentName = null)
        {
            Guard(() =>
            {
                if (documentName != null)
                    _engine.Execute(new DocumentInfo(documentName), code);
                else
                    _engine.Execute(code);
                // Guard needs a return value, so statement-style calls return null, which is
                // discarded.
                return null!;
            });
        }

        public override object? Evaluate(string code, string? documentName = null)
        {
            return Guard(() =>
            {
                var result = documentName != null
                    ? _engine.Evaluate(new DocumentInfo(documentName), code)
                    : _engine.Evaluate(code);
                // Script objects come back as V8JsObject with no parent, and undefined comes back
                // as JsUndefined.
                return FromJs(result);
            });
        }

        public override JsCompiledScript Compile(string code, string? documentName = null)
        {
            var compiled = documentName != null
                ? _engine.Compile(new DocumentInfo(documentName), code)
                : _engine.Compile(code);
            return new V8Compiled(compiled);
        }

        public override object? Run(JsCompiledScript script)
        {
            // The cast throws InvalidCastException for a compiled script that is not a V8Compiled.
            return Guard(() => FromJs(_engine.Evaluate(((V8Compiled)script).Script)));
        }

        public override void DrainMicrotasks()
        {
            // Executes a no-op script; the compiled form is cached in _drain so repeated calls
            // skip compilation.
            _drain ??= _engine.Compile(DrainCode);
            Guard(() => { _engine.Execute(_drain); return null!; });
        }

        public override JsHeapInfo GetHeapInfo()
        {
            var info = _engine.GetRuntimeHeapInfo();
            return new JsHeapInfo(info.TotalHeapSize, info.UsedHeapSize, info.HeapSizeLimit);
        }

        /// <summary>
        /// Passing true requests an exhaustive collection.
        /// </summary>
        public override void CollectGarbage() => _engine.CollectGarbage(true);

        // ---- module loading ----

        public void AddModule(string specifier, string source)
        {
            // Registers the source as a standard module document under the specifier so later
            // imports can resolve it; nothing runs until ImportModule.
            _engine.DocumentSettings.AddSystemDocument(specifier, ModuleCategory.Standard, source);
        }

        public JsObject ImportModule(string specifier, string loaderName)
        {
            Guard(() =>
            {
                // The loader document must be in the module category for import syntax to be
                // accepted; the specifier is spliced into the source text as-is, inside single
                // quotes.
                _engine.Execute(new DocumentInfo(loaderName) { Category = ModuleCategory.Standard },
                    $"import * as mod from '{specifier}'; globalThis.__loadedModule = mod;");
                return null!;
            });
            // The namespace comes back through a global, which is then set to undefined so it does
            // not stay reachable from script. The returned object is a child of _global.
            var mod = (JsObject)_global.Get("__loadedModule")!;
            _global.Set("__loadedModule", JsUndefined.Value);
            return mod;
        }

        // ---- construction ----

        // JS value -> .NET
        internal object? FromJs(object? value) =>
            value is ScriptObject so ? new V8JsObject(this, so)
            : value is Undefined  ? JsUndefined.Value
            : HostBinder.NormalizeOut(value);

        // JsObject, host object, etc. -> JS 
        internal object? ToJs(object? value)
        {
            // Normalisation runs first so the type tests below see the normalised value.
            value = HostBinder.NormalizeOut(value);
            if (value is null or string or bool or double) return value;
            if (value is JsUndefined) return Undefined.Value;
            // Order matters: a V8JsObject unwraps to its script object, while any other JsObject
            // is rejected before the generic handling below.
            if (value is V8JsObject v) return v.Script;
            if (value is JsObject) throw new ArgumentException("JsObject from another engine.");

            // A .NET delegate passed into JS becomes a JS function
            if (value is Delegate f) return _wrapFn.InvokeAsFunction(f);

            // Everything else: a bindable host class instance crosses as a small proxy
            var type = value.GetType();
            // Non-bindable objects are handed to ClearScript unchanged; bindable ones get a
            // wrapper whose prototype comes from the per-type cache. A delegate becomes a new JS
            // function on each crossing, which calls the invoker with op -1.
            return HostBinder.IsBindable(type) ? _wrapHost.InvokeAsFunction(value, ProtoFor(type)) : value;
        }

        internal object?[] ToJsArgs(object?[] args)
        {
            // Converts element by element into a new array and leaves the input unchanged.
            var result = new object?[args.Length];
            for (int i = 0; i < args.Length; i++)
                result[i] = ToJs(args[i]);
            return result;
        }

        private ScriptObject ProtoFor(Type type)
        {
            if (!_protos.TryGetValue(type, out var proto))
            {
                // The first request for a type builds its prototype in script from the type's spec
                // JSON; later requests hit the cache.
                proto = (ScriptObject)_defineType.InvokeAsFunction(HostBinder.GetTypeInfo(type).SpecJson);
                _protos[type] = proto;
            }
            return proto;
        }

        /// <summary>
        /// Only a value whose typeof is function yields true, because the helper's result is
        /// compared with boxed true.
        /// </summary>
        internal bool IsFunction(ScriptObject so) => _isFunction.InvokeAsFunction(so) is true;

        internal object? HostTarget(ScriptObject so)
        {
            var result = _hostTarget.InvokeAsFunction(so);
            // Non-wrappers give undefined. A ScriptObject stored under the symbol also maps to
            // null, so only .NET values count as host targets.
            return result is Undefined or ScriptObject ? null : result;
        }

        internal static object? Guard(Func<object?> action)
        {
            // Only ScriptEngineException is translated, keeping its message and error details with
            // the original as the inner exception; other exceptions pass through unchanged.
            try { return action(); }
            catch (ScriptEngineException ex) { throw new JsScriptException(ex.Message, ex.ErrorDetails, ex); }
        }

        public override void Dispose() => _engine.Dispose();

        private static readonly string DrainCode = "void 0;";

        // This is the C# (real .NET) side of a host object
        // The inner invoker behind every wrapper
        public sealed class HostInvoker
        {  
            private V8JsEngine? _owner;

            // target: the host object. op & args: operation code & arguments
            [ScriptMember("invoke")]
            public object? Invoke(object target, int op, params object?[] args)
            {
                // Relies on Bind having run; the engine constructor calls it before registering
                // the invoker.
                var owner = _owner!;
                var a = new object[args.Length];
                // Arguments arrive as script values and are converted to .NET values; op is -1 for
                // wrapped delegates and a spec code otherwise.
                for (int i = 0; i < args.Length; i++) a[i] = owner.FromJs(args[i])!;
                return owner.ToJs(HostBinder.Invoke(target, op, a));
            }

            internal void Bind(V8JsEngine owner) => _owner = owner;
        }

        private sealed class V8Compiled : JsCompiledScript
        {
            public readonly V8Script Script;
            public V8Compiled(V8Script script) => Script = script;
            /// <summary>
            /// Disposing the compiled wrapper also disposes its V8Script.
            /// </summary>
            public override void Dispose() => Script.Dispose();
        }
    }
}
