/*
 * Hosts one JavaScriptCore global context behind the JsEngine API. Scripts are run through the
 * native C API, and their results are turned into managed values by FromJs. Managed values passed
 * in are turned into JS values by ToJs. Managed objects enter JS as HostClass objects whose
 * private data is a GCHandle: delegates are wrapped by calling _wrapFn, and other objects get a
 * cached per-type prototype from _defineType. Script calls back into C# through InvokeCallback,
 * which finds the engine in the static Engines map by global context and dispatches through
 * HostBinder. Evaluation, calls and property access pass through Enter first, which rejects a
 * disposed engine and flushes unprotects queued by JscObject finalizers.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TaldeZa.Engines;

namespace TaldeZa.JavaScriptCore;

public sealed partial class JscEngine : JsEngine
{
    // Static dispatch map for trampolined C# callbacks.
    private static readonly ConcurrentDictionary<IntPtr, JscEngine> Engines = new();

    /// <summary>
    /// Created once for the whole type and shared by every engine; objects of this class carry a
    /// GCHandle pointer as private data, which FromJsObject and InvokeCallback read back.
    /// </summary>
    private static readonly IntPtr HostClass = CreateHostClass();

    /// <summary>
    /// The global context for this engine; it is also the key under which InvokeCallback finds this
    /// engine in Engines, and Dispose removes it before releasing the context.
    /// </summary>
    private readonly IntPtr _ctx;
    private readonly JscObject _global;
    /// <summary>
    /// Script function that ProtoFor invokes with a type's SpecJson to build the prototype shared
    /// by host objects of that type.
    /// </summary>
    private readonly JscObject _defineType;
    /// <summary>
    /// Script function that ToJs calls with a host handle holding a Delegate; its return value is
    /// the callable JS value the script sees.
    /// </summary>
    private readonly JscObject _wrapFn;
    /// <summary>
    /// Per-type prototype cache filled lazily by ProtoFor; each entry is disposed in Dispose.
    /// </summary>
    private readonly Dictionary<Type, JscObject> _protos = new();
    /// <summary>
    /// Values released by JscObject finalizers, which run on the finalizer thread; they are
    /// unprotected later, on the next Enter or in Dispose, so the context is not touched from that
    /// thread.
    /// </summary>
    private readonly ConcurrentQueue<IntPtr> _pendingUnprotect = new();
    private bool _disposed;

    public override string Name => "JavaScriptCore";
    public override JsObject Global => _global;
    internal IntPtr Context => _ctx;

    public override void Execute(string code, string? documentName = null) => EvaluateRaw(code, documentName);

    public override object? Evaluate(string code, string? documentName = null) => FromJs(EvaluateRaw(code, documentName));

    private unsafe IntPtr EvaluateRaw(string code, string? documentName)
    {
        // Enter runs before any JSString is created, so a disposed engine throws before allocating
        // anything.
        Enter();
        var src = JscNative.CreateString(code);
        // With no document name, a zero URL is passed and no string needs releasing.
        var url = documentName is null ? IntPtr.Zero : JscNative.CreateString(documentName);
        try
        {
            IntPtr ex = IntPtr.Zero;
            // Script line numbers start at 1; ex stays zero unless the script throws, and
            // ThrowIfException turns a set value into a JsScriptException.
            var r = JscNative.JSEvaluateScript(_ctx, src, IntPtr.Zero, url, 1, &ex);
            ThrowIfException(ex);
            return r;
        }
        finally
        {
            // Both strings are released in finally, so a throwing script does not leak them.
            JscNative.JSStringRelease(src);
            if (url != IntPtr.Zero)
            {
                JscNative.JSStringRelease(url);
            }
        }
    }

    /// <summary>
    /// Nothing is parsed here; the code and name are only stored, so a syntax error first shows up
    /// when Run evaluates it.
    /// </summary>
    public override JsCompiledScript Compile(string code, string? documentName = null) => new JscCompiled(code, documentName);

    public override object? Run(JsCompiledScript script)
    {
        var c = (JscCompiled)script;
        return Evaluate(c.Code, c.DocumentName);
    }

    public override void DrainMicrotasks()
    {
        // Runs a script with no effect of its own; the work done is the evaluation step and the
        // pending-unprotect flush in Enter.
        EvaluateRaw("void 0;", null);
    }

    /// <summary>
    /// This engine gives no heap statistics, so callers always get null.
    /// </summary>
    public override JsHeapInfo? GetHeapInfo() => null;

    public override void CollectGarbage()
    {
        Enter();
        JscNative.JSGarbageCollect(_ctx);
    }

    // -- conversions ----------------------------------------------------------

    internal unsafe object? FromJs(IntPtr value) => JscNative.JSValueGetType(_ctx, value) switch
    {
        JscNative.TypeUndefined => JsUndefined.Value,
        JscNative.TypeNull => null,
        JscNative.TypeBoolean => JscNative.JSValueToBoolean(_ctx, value),
        JscNative.TypeNumber => JscNative.JSValueToNumber(_ctx, value, null),
        JscNative.TypeString or JscNative.TypeBigInt => ToStringValue(value),
        JscNative.TypeObject => FromJsObject(value),
        _ => Wrap(value),
    };

    /// <summary>
    /// A HostClass object with a non-zero handle returns its original managed target; any other
    /// object, or a host object without private data, becomes a new JscObject that protects the
    /// value.
    /// </summary>
    private object FromJsObject(IntPtr value)
    {
        if (JscNative.JSValueIsObjectOfClass(_ctx, value, HostClass))
        {
            var handle = JscNative.JSObjectGetPrivate(value);
            if (handle != IntPtr.Zero)
            {
                return GCHandle.FromIntPtr(handle).Target!;
            }
        }
        return Wrap(value);
    }

    private JsObject Wrap(IntPtr value) => new JscObject(this, value);

    /// <summary>
    /// After HostBinder.NormalizeOut, only double is matched as a number; any value not matched by
    /// an earlier case falls to the default branch and becomes a host object.
    /// </summary>
    internal unsafe IntPtr ToJs(object? value)
    {
        value = HostBinder.NormalizeOut(value);
        switch (value)
        {
            case null:
                return JscNative.JSValueMakeNull(_ctx);
            case JsUndefined:
                return JscNative.JSValueMakeUndefined(_ctx);
            case bool b:
                return JscNative.JSValueMakeBoolean(_ctx, b);
            case double d:
                return JscNative.JSValueMakeNumber(_ctx, d);
            case string s:
            {
                var js = JscNative.CreateString(s);
                var jv = JscNative.JSValueMakeString(_ctx, js);
                // The JSString from CreateString is owned here, so it is released once the JS
                // value has been made.
                JscNative.JSStringRelease(js);
                return jv;
            }
            case JscObject jo:
                // A JscObject's Value belongs to its own engine's context, so one from a different
                // engine is rejected.
                if (!ReferenceEquals(jo.Engine, this))
                {
                    throw new ArgumentException("JsObject from another engine.");
                }
                return jo.Value;
            // Any JsObject that is not a JscObject cannot be turned into a JS value here and is
            // rejected the same way.
            case JsObject:
                throw new ArgumentException("JsObject from another engine.");
            case Delegate del:
            {
                // The delegate is held in a host handle and passed as the single argument to
                // _wrapFn.
                var arg = MakeHostHandle(del);
                var argv = stackalloc IntPtr[] { arg };
                return CallRaw(_wrapFn.Value, IntPtr.Zero, 1, argv);
            }
            default:
            {
                var obj = MakeHostHandle(value);
                // Every object of the same type gets the same prototype: two instances of one
                // class trigger only one _defineType call.
                JscNative.JSObjectSetPrototype(_ctx, obj, ProtoFor(value.GetType()).Value);
                return obj;
            }
        }
    }

    /// <summary>
    /// The GCHandle keeps the target alive while JS can reach the object; its pointer becomes the
    /// object's private data, which FinalizeCallback frees when the object is finalized.
    /// </summary>
    private IntPtr MakeHostHandle(object target)
    {
        var gch = GCHandle.Alloc(target);
        return JscNative.JSObjectMake(_ctx, HostClass, GCHandle.ToIntPtr(gch));
    }

    private JscObject ProtoFor(Type type)
    {
        if (!_protos.TryGetValue(type, out var proto))
        {
            // The first request for a type builds the prototype from its SpecJson and caches it;
            // later requests reuse the cached JscObject.
            proto = (JscObject)_defineType.Invoke(HostBinder.GetTypeInfo(type).SpecJson)!;
            _protos[type] = proto;
        }
        return proto;
    }

    /// <summary>
    /// Uses JS string conversion, so it also serves BigInt values and exception values; a
    /// conversion exception is not rethrown here, and a zero result gives the empty string.
    /// </summary>
    private unsafe string ToStringValue(IntPtr value)
    {
        IntPtr ex = IntPtr.Zero;
        var s = JscNative.JSValueToStringCopy(_ctx, value, &ex);
        if (s == IntPtr.Zero)
        {
            return "";
        }
        try
        {
            return JscNative.ReadString(s);
        }
        finally
        {
            JscNative.JSStringRelease(s);
        }
    }

    // -- calling and property access -------------------------------------------

    internal unsafe object? Call(IntPtr fn, IntPtr thisObj, object?[] args)
    {
        // Enter runs before any argument conversion, since ToJs may call into the context.
        Enter();
        var argc = args.Length;
        // Up to 32 arguments use a stack buffer; Math.Max keeps at least one slot, so a
        // zero-argument call still passes a valid pointer.
        if (argc <= 32)
        {
            var argv = stackalloc IntPtr[Math.Max(argc, 1)];
            for (int i = 0; i < argc; i++)
            {
                argv[i] = ToJs(args[i]);
            }
            return FromJs(CallRaw(fn, thisObj, argc, argv));
        }
        // Large argument lists: heap-allocate and protect against re-entrant GC.
        var heap = new IntPtr[argc];
        // For example, 40 arguments each get converted and protected one by one, and each is
        // unprotected again in the finally below.
        for (int i = 0; i < argc; i++)
        {
            heap[i] = ToJs(args[i]);
            JscNative.JSValueProtect(_ctx, heap[i]);
        }
        try
        {
            // The array is pinned so its address stays fixed during the native call.
            fixed (IntPtr* argv = heap)
            {
                return FromJs(CallRaw(fn, thisObj, argc, argv));
            }
        }
        finally
        {
            // Runs even when the call throws, so no argument stays protected.
            foreach (var v in heap)
            {
                JscNative.JSValueUnprotect(_ctx, v);
            }
        }
    }

    /// <summary>
    /// Unlike the public paths, this does not call Enter itself; ToJs and Call use it directly.
    /// </summary>
    private unsafe IntPtr CallRaw(IntPtr fn, IntPtr thisObj, int argc, IntPtr* argv)
    {
        IntPtr ex = IntPtr.Zero;
        var r = JscNative.JSObjectCallAsFunction(_ctx, fn, thisObj, (UIntPtr)argc, argv, &ex);
        ThrowIfException(ex);
        return r;
    }

    /// <summary>
    /// Returns an unprotected raw value, so callers convert it right away, as JscObject.Get does
    /// through FromJs.
    /// </summary>
    internal unsafe IntPtr GetPropertyRaw(IntPtr obj, string name)
    {
        Enter();
        var n = JscNative.CreateString(name);
        try
        {
            IntPtr ex = IntPtr.Zero;
            var r = JscNative.JSObjectGetProperty(_ctx, obj, n, &ex);
            ThrowIfException(ex);
            return r;
        }
        finally
        {
            JscNative.JSStringRelease(n);
        }
    }

    /// <summary>
    /// The index is cast to uint, so -1 becomes 4294967295.
    /// </summary>
    internal unsafe IntPtr GetIndexRaw(IntPtr obj, int index)
    {
        Enter();
        IntPtr ex = IntPtr.Zero;
        var r = JscNative.JSObjectGetPropertyAtIndex(_ctx, obj, (uint)index, &ex);
        ThrowIfException(ex);
        return r;
    }

    internal unsafe void SetPropertyRaw(IntPtr obj, string name, object? value)
    {
        Enter();
        var n = JscNative.CreateString(name);
        try
        {
            IntPtr ex = IntPtr.Zero;
            // Attributes 0 sets no special property attributes; ToJs runs inside the try, so the
            // name string is released even if the conversion throws.
            JscNative.JSObjectSetProperty(_ctx, obj, n, ToJs(value), 0, &ex);
            ThrowIfException(ex);
        }
        finally
        {
            JscNative.JSStringRelease(n);
        }
    }

    /// <summary>
    /// The message comes from JS string conversion of the thrown value; for objects, a string stack
    /// property is kept, and a string sourceURL adds an "at url:line" frame.
    /// </summary>
    private unsafe void ThrowIfException(IntPtr exception)
    {
        if (exception == IntPtr.Zero)
        {
            return;
        }
        var message = ToStringValue(exception);
        string? stack = null;
        if (JscNative.JSValueIsObject(_ctx, exception))
        {
            // The NoThrow lookup keeps a throwing getter from replacing the error being reported.
            var stackVal = GetPropertyNoThrow(exception, "stack");
            if (stackVal != IntPtr.Zero && JscNative.JSValueGetType(_ctx, stackVal) == JscNative.TypeString)
            {
                stack = ToStringValue(stackVal);
            }
            var sourceUrl = GetPropertyNoThrow(exception, "sourceURL");
            var lineNo = GetPropertyNoThrow(exception, "line");
            if (sourceUrl != IntPtr.Zero && JscNative.JSValueGetType(_ctx, sourceUrl) == JscNative.TypeString)
            {
                var where = ToStringValue(sourceUrl);
                if (lineNo != IntPtr.Zero && JscNative.JSValueGetType(_ctx, lineNo) == JscNative.TypeNumber)
                {
                    where += ":" + (int)JscNative.JSValueToNumber(_ctx, lineNo, null);
                }
                stack = stack is null ? "at " + where : stack + "\n    at " + where;
            }
        }
        throw new JsScriptException(message, stack);
    }

    /// <summary>
    /// Returns zero when the getter throws, which callers check before reading the type.
    /// </summary>
    private unsafe IntPtr GetPropertyNoThrow(IntPtr obj, string name)
    {
        var n = JscNative.CreateString(name);
        try
        {
            IntPtr ex = IntPtr.Zero;
            var r = JscNative.JSObjectGetProperty(_ctx, obj, n, &ex);
            return ex == IntPtr.Zero ? r : IntPtr.Zero;
        }
        finally
        {
            JscNative.JSStringRelease(n);
        }
    }

    // -- lifetime ---------------------------------------------------------------

    private void Enter()
    {
        // Every guarded path stops here once Dispose has run.
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(JscEngine));
        }
        // Drains values queued by finalizers, now on a thread that is using the context.
        while (_pendingUnprotect.TryDequeue(out var v))
        {
            JscNative.JSValueUnprotect(_ctx, v);
        }
    }

    /// <summary>
    /// Called once per JscObject, from Dispose or from its finalizer.
    /// </summary>
    internal void ReleaseValue(IntPtr value, bool fromFinalizer)
    {
        // The flag is set just before the context is released, so later releases are skipped.
        if (_disposed)
        {
            return;
        }
        // The finalizer path only queues the value for the next Enter.
        if (fromFinalizer)
        {
            _pendingUnprotect.Enqueue(value);
            return;
        }
        JscNative.JSValueUnprotect(_ctx, value);
    }

    public override void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The owned wrappers are disposed while _disposed is still false; otherwise ReleaseValue
        // would return early and leave their values protected.
        foreach (var p in _protos.Values)
        {
            p.Dispose();
        }
        _defineType.Dispose();
        _wrapFn.Dispose();
        _global.Dispose();
        while (_pendingUnprotect.TryDequeue(out var v))
        {
            JscNative.JSValueUnprotect(_ctx, v);
        }
        _disposed = true;
        // After removal, InvokeCallback calls for this context return undefined instead of
        // reaching this engine.
        Engines.TryRemove(_ctx, out _);
        JscNative.JSGlobalContextRelease(_ctx);
    }

    // -- static trampolines (AOT: no runtime marshalling stubs) -----------------

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void FinalizeCallback(IntPtr obj)
    {
        // Frees the GCHandle stored by MakeHostHandle so the managed target can be collected;
        // objects with no private data are skipped.
        var handle = JscNative.JSObjectGetPrivate(obj);
        if (handle != IntPtr.Zero)
        {
            GCHandle.FromIntPtr(handle).Free();
        }
    }

    /// <summary>
    /// Expects argv[0] to be the host object, argv[1] a member index number and the rest the call
    /// arguments; argc 4 gives two managed arguments. Any managed exception becomes a JS Error
    /// carrying its message.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe IntPtr InvokeCallback(IntPtr ctx, IntPtr function, IntPtr thisObject, UIntPtr argc,
        IntPtr* argv, IntPtr* exception)
    {
        // The callback's ctx may not be the global context itself, so it is mapped to the global
        // context used as the Engines key.
        var globalContext = JscNative.JSContextGetGlobalContext(ctx);
        if (!Engines.TryGetValue(globalContext, out var engine))
        {
            return JscNative.JSValueMakeUndefined(ctx);
        }
        try
        {
            if (argc < 2 || !JscNative.JSValueIsObjectOfClass(ctx, argv[0], HostClass))
            {
                throw new InvalidOperationException("Host member called on a non-host object.");
            }
            var handle = JscNative.JSObjectGetPrivate(argv[0]);
            var target = GCHandle.FromIntPtr(handle).Target!;
            var member = (int)JscNative.JSValueToNumber(ctx, argv[1], null);
            var args = new object?[(int)argc - 2];
            for (int i = 0; i < args.Length; i++)
            {
                args[i] = engine.FromJs(argv[i + 2]);
            }
            return engine.ToJs(HostBinder.Invoke(target, member, args));
        }
        catch (Exception ex)
        {
            // The message string is built into a JS value to serve as the Error's one constructor
            // argument.
            var js = JscNative.CreateString(ex.Message);
            var jv = JscNative.JSValueMakeString(ctx, js);
            JscNative.JSStringRelease(js);
            *exception = JscNative.JSObjectMakeError(ctx, 1, &jv, null);
            return JscNative.JSValueMakeUndefined(ctx);
        }
    }

    /// <summary>
    /// Holds only the source and name; Run evaluates them again each time.
    /// </summary>
    private sealed class JscCompiled : JsCompiledScript
    {
        public readonly string Code;
        public readonly string? DocumentName;
        public JscCompiled(string code, string? documentName)
        {
            Code = code;
            DocumentName = documentName;
        }
    }
}
