namespace TaldeZa.Engines;

// Engine-agnostic host operations. Each script engine implements this.
public abstract class JsEngine : IDisposable {
    public abstract void Execute(string code, string? documentName = null);
    public abstract object? Evaluate(string code, string? documentName = null);
    public abstract JsCompiledScript Compile(string code, string? documentName = null);
    public abstract object? Run(JsCompiledScript script);

    public abstract JsObject Global { get; }
    public object? GetGlobal(string name) => Global.Get(name);
    public void SetGlobal(string name, object? value) => Global.Set(name, value);
    public object? CallGlobal(string name, params object?[] args) => Global.InvokeMethod(name, args);

    /// <summary>
    /// Runs pending promise continuations. The scheduler calls it after each owned callback while
    /// that owner's context is still set.
    /// </summary>
    public abstract void DrainMicrotasks();

    // Engine heap figures, as the engine reports them.
    public abstract JsHeapInfo GetHeapInfo();
    public abstract void CollectGarbage();
    public abstract string Name { get; }
    public abstract void Dispose();
}

public sealed record JsHeapInfo(ulong TotalHeapSize, ulong UsedHeapSize, ulong HeapSizeLimit);

// Engine-agnostic compiled script handle; Run(JsCompiledScript) executes it.
public abstract class JsCompiledScript : IDisposable {
    public virtual void Dispose() { }
}

// Represents a JS `undefined` that has crossed the host boundary.
public sealed class JsUndefined {
    /// <summary>
    /// The private constructor keeps Value the only instance, so type tests and reference checks
    /// agree.
    /// </summary>
    private JsUndefined() { }
    public static readonly JsUndefined Value = new();
    public override string ToString() => "undefined";
}

public sealed class JsScriptException : Exception {
    /// <summary>
    /// The script-side stack, kept apart from the CLR stack trace.
    /// </summary>
    public string? ScriptStack { get; }
    public JsScriptException(string message, string? scriptStack = null, Exception? inner = null) : base(message, inner) {
        ScriptStack = scriptStack;
    }
}
