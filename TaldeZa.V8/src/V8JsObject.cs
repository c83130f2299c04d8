/*
 * Wraps a script object and tracks parent-child lifetimes, so a parent's script object is released
 * only after every object read from it through Get has been disposed. Property access, calls and
 * assignments go through the engine's conversion helpers and Guard.
 */
using Microsoft.ClearScript;
using TaldeZa.Engines;

namespace TaldeZa.V8
{
    /// <summary>
    /// A JavaScript object held through a ClearScript script object
    /// </summary>
    public sealed class V8JsObject : JsObject
    {
        private readonly V8JsEngine _engine;
        private readonly V8JsObject? _parent;
        /// <summary>
        /// Counts undisposed children created by Child; while it is above zero, this object is not
        /// released.
        /// </summary>
        private int _liveChildren;
        private bool _disposeRequested;
        private bool _disposed;

        internal V8JsObject(V8JsEngine engine, ScriptObject script, V8JsObject? parent = null)
        {
            _engine = engine;
            Script = script;
            _parent = parent;
            if (parent != null) parent._liveChildren++;
        }

        public ScriptObject Script { get; }

        /// <summary>
        /// Only script objects read through Get become children; Invoke results and other values go
        /// through FromJs without a parent.
        /// </summary>
        private object? Child(object? value) =>
            value is ScriptObject so ? new V8JsObject(_engine, so, this) : _engine.FromJs(value);

        public override object? Get(string name) => V8JsEngine.Guard(() => Child(Script.GetProperty(name)));
        public override object? Get(int index) => V8JsEngine.Guard(() => Child(Script.GetProperty(index)));
        public override void Set(string name, object? value) =>
            V8JsEngine.Guard(() => { Script.SetProperty(name, _engine.ToJs(value)!); return null!; });

        public override bool IsFunction => _engine.IsFunction(Script);
        public override bool TryGetHostTarget(out object? target)
        {
            target = _engine.HostTarget(Script);
            return target != null;
        }

        public override object? Invoke(params object?[] args) =>
            V8JsEngine.Guard(() => _engine.FromJs(Script.InvokeAsFunction(_engine.ToJsArgs(args))));

        public override object? InvokeMethod(string name, params object?[] args) =>
            V8JsEngine.Guard(() => _engine.FromJs(Script.InvokeMethod(name, _engine.ToJsArgs(args))));

        public override void Dispose()
        {
            // Repeated Dispose calls are ignored.
            if (_disposeRequested) return;
            _disposeRequested = true;
            TryRelease();
        }

        private void TryRelease()
        {
            // Release waits while children are live. For example, a parent disposed with two live
            // children stays open; when the second child is released the count drops to 0, and the
            // cascade below releases the parent.
            if (_disposed || !_disposeRequested || _liveChildren > 0) return;
            _disposed = true;
            Script.Dispose();
            if (_parent != null) { _parent._liveChildren--; _parent.TryRelease(); }
        }
    }
}
