using System.Text;
using TaldeZa.Engines;

namespace TaldeZa.JavaScriptCore;

public sealed partial class JscEngine
{
    public unsafe JscEngine()
    {
        _ctx = JscNative.JSGlobalContextCreate(IntPtr.Zero);
        // InvokeCallback finds the engine by global context, which is the pointer created here.
        Engines[_ctx] = this;
        _global = new JscObject(this, JscNative.JSContextGetGlobalObject(_ctx));
        var name = JscNative.CreateString("__hostInvoke");
        var invoke = JscNative.JSObjectMakeFunctionWithCallback(_ctx, name, &InvokeCallback);
        JscNative.JSStringRelease(name);
        // The function is protected while the two helpers below are built around it.
        using var invokeFn = new JscObject(this, invoke);
        using (var factory = (JscObject)Evaluate(HostBinder.PrototypeFactoryJs)!)
        {
            _defineType = (JscObject)factory.Invoke(invokeFn)!;
        }
        // A delegate wrapper calls invoke with DelegateOp (-1) and the call's arguments.
        using (var wrapper = (JscObject)Evaluate("""
            (function (invoke) {
                return function (h) {
                    return function (...args) { return invoke(h, -1, ...args); };
                };
            })
            """)!)
        {
            _wrapFn = (JscObject)wrapper.Invoke(invokeFn)!;
        }
    }

    /// <summary>
    /// The class gets no automatic prototype, because ToJs sets one per CLR type, and no callback
    /// but finalize, which frees the GCHandle held as private data.
    /// </summary>
    private static unsafe IntPtr CreateHostClass()
    {
        var className = Encoding.UTF8.GetBytes("HostObject\0");
        fixed (byte* p = className)
        {
            var def = new JscNative.JSClassDefinition
            {
                Version = 0,
                Attributes = JscNative.ClassAttributeNoAutomaticPrototype,
                ClassName = (IntPtr)p,
                Finalize = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, void>)&FinalizeCallback,
            };
            return JscNative.JSClassCreate(&def);
        }
    }
}
