namespace TaldeZa.Engines;

// Engine-agnostic handle on a JS value. Functions can be invoked; objects and other values
// are reached through Get/Set/InvokeMethod.
public abstract class JsObject : IDisposable {
    public abstract object? Get(string name);
    public abstract object? Get(int index);
    public abstract void Set(string name, object? value);
    public int Length {
        // A missing, non-numeric or non-positive length reads as 0; fractions truncate, e.g. 3.9
        // gives 3.
        get => Get("length") is double d && d > 0 ? (int)d : 0;
    }
    /// <summary>
    /// Default for handles that wrap no host object.
    /// </summary>
    public virtual bool TryGetHostTarget(out object? target) {
        target = null;
        return false;
    }
    public abstract bool IsFunction { get; }
    public abstract object? Invoke(params object?[] args);
    public abstract object? InvokeMethod(string name, params object?[] args);
    public abstract void Dispose();
}
