/*
 * Wraps one JS value for managed code and protects it from JS collection for as long as the
 * wrapper lives. Property access and calls forward to the owning engine. Dispose or the finalizer
 * releases the protection once; the finalizer path defers it to the engine's queue.
 */
using TaldeZa.Engines;

namespace TaldeZa.JavaScriptCore;

public sealed class JscObject : JsObject
{
    internal readonly JscEngine Engine;
    internal readonly IntPtr Value;
    /// <summary>
    /// 0 while live, 1 once released; swapped atomically so Dispose and the finalizer never both
    /// release.
    /// </summary>
    private int _disposed;

    internal JscObject(JscEngine engine, IntPtr value)
    {
        Engine = engine;
        Value = value;
        // Protected here and unprotected through ReleaseValue.
        JscNative.JSValueProtect(engine.Context, value);
    }

    public override object? Get(string name) => Engine.FromJs(Engine.GetPropertyRaw(Value, name));

    public override object? Get(int index) => Engine.FromJs(Engine.GetIndexRaw(Value, index));

    public override void Set(string name, object? value) => Engine.SetPropertyRaw(Value, name, value);

    public override bool IsFunction
        => JscNative.JSValueIsObject(Engine.Context, Value) && JscNative.JSObjectIsFunction(Engine.Context, Value);

    /// <summary>
    /// A zero this pointer is passed, so no receiver is given.
    /// </summary>
    public override object? Invoke(params object?[] args) => Engine.Call(Value, IntPtr.Zero, args);

    public override object? InvokeMethod(string name, params object?[] args)
    {
        var fn = Engine.GetPropertyRaw(Value, name);
        // Non-functions are rejected before calling, with a TypeError-style message.
        if (!JscNative.JSValueIsObject(Engine.Context, fn) || !JscNative.JSObjectIsFunction(Engine.Context, fn))
        {
            throw new JsScriptException("TypeError: " + name + " is not a function", null);
        }
        return Engine.Call(fn, Value, args);
    }

    public override void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            Engine.ReleaseValue(Value, false);
            GC.SuppressFinalize(this);
        }
    }

    ~JscObject()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            // Passes true, so the unprotect is queued rather than run on the finalizer thread.
            Engine.ReleaseValue(Value, true);
        }
    }
}
