/*
 * Declares P/Invoke bindings to the JavaScriptCore C API plus small helpers for JSString handling.
 * Every import names the macOS framework path. A resolver set in the static constructor loads the
 * GTK library instead when that framework folder does not exist. The type constants are the JSType
 * values compared against JSValueGetType results, and JSClassDefinition is passed by pointer to
 * JSClassCreate, so its field order matters.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TaldeZa.JavaScriptCore;

// Direct P/Invoke over the public C API of JavaScriptCore.framework (or its GTK port on Linux).
internal static class JscNative
{
    /// <summary>
    /// Also serves as the name the import resolver compares against.
    /// </summary>
    private const string Lib = "/System/Library/Frameworks/JavaScriptCore.framework/JavaScriptCore";

    /// <summary>
    /// Where the framework folder does not exist (Linux), Lib resolves to the GTK port's library,
    /// which exports the same C API.
    /// </summary>
    private const string LinuxLib = "libjavascriptcoregtk-4.1.so.0";

    static JscNative()
    {
        // Returning IntPtr.Zero lets the runtime use its default loading, so the GTK library is
        // loaded only when the framework's folder is missing.
        NativeLibrary.SetDllImportResolver(typeof(JscNative).Assembly, (name, assembly, path) =>
            name == Lib && !Directory.Exists(Path.GetDirectoryName(Lib))
                ? NativeLibrary.Load(LinuxLib, assembly, path)
                : IntPtr.Zero);
    }

    /// <summary>
    /// FromJs switches on these; TypeSymbol has no case of its own there and falls to its default
    /// branch.
    /// </summary>
    public const int TypeUndefined = 0, TypeNull = 1, TypeBoolean = 2, TypeNumber = 3, TypeString = 4, TypeObject = 5,
        TypeSymbol = 6, TypeBigInt = 7;

    /// <summary>
    /// Bit 1, the value 2.
    /// </summary>
    public const uint ClassAttributeNoAutomaticPrototype = 1 << 1;

    // Context and values

    [DllImport(Lib)] public static extern unsafe IntPtr JSGlobalContextCreate(IntPtr globalObjectClass);
    [DllImport(Lib)] public static extern unsafe void JSGlobalContextRelease(IntPtr ctx);
    [DllImport(Lib)] public static extern unsafe IntPtr JSContextGetGlobalObject(IntPtr ctx);
    /// <summary>
    /// Used by InvokeCallback to map a callback's context to the key in the Engines map.
    /// </summary>
    [DllImport(Lib)] public static extern unsafe IntPtr JSContextGetGlobalContext(IntPtr ctx);
    [DllImport(Lib)] public static extern unsafe void JSGarbageCollect(IntPtr ctx);

    /// <summary>
    /// The exception pointer receives the thrown value, or stays unchanged when nothing is thrown.
    /// </summary>
    [DllImport(Lib)] public static extern unsafe IntPtr JSEvaluateScript(IntPtr ctx, IntPtr script, IntPtr thisObject, IntPtr sourceURL, int startingLineNumber, IntPtr* exception);

    // Strings

    [DllImport(Lib)] public static extern unsafe IntPtr JSStringCreateWithCharacters(char* chars, UIntPtr numChars);

    /// <summary>Create a JSString from a managed string. The caller owns the reference (release it).</summary>
    public static unsafe IntPtr CreateString(string s)
    {
        // The string is pinned for the call; the length passed is in UTF-16 code units, matching
        // char.
        fixed (char* p = s)
        {
            return JSStringCreateWithCharacters(p, (UIntPtr)s.Length);
        }
    }

    [DllImport(Lib)] public static extern unsafe void JSStringRelease(IntPtr str);
    [DllImport(Lib)] public static extern unsafe UIntPtr JSStringGetLength(IntPtr str);

    /// <summary>
    /// Points into the JSString's own storage, so it is only read while that string is alive.
    /// </summary>
    [DllImport(Lib)] public static extern unsafe char* JSStringGetCharactersPtr(IntPtr str);

    /// <summary>Valid only while <paramref name="str"/> is alive; copies synchronously.</summary>
    public static unsafe string ReadString(IntPtr str)
    {
        // A zero length skips the pointer read and returns the empty string.
        var len = (int)JSStringGetLength(str);
        return len == 0 ? "" : new string(JSStringGetCharactersPtr(str), 0, len);
    }

    // Values

    [DllImport(Lib)] public static extern unsafe int JSValueGetType(IntPtr ctx, IntPtr value);
    /// <summary>
    /// Marshalled as one byte to match the C bool return.
    /// </summary>
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool JSValueIsObject(IntPtr ctx, IntPtr value);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool JSValueIsObjectOfClass(IntPtr ctx, IntPtr value, IntPtr jsClass);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool JSValueToBoolean(IntPtr ctx, IntPtr value);
    [DllImport(Lib)] public static extern unsafe double JSValueToNumber(IntPtr ctx, IntPtr value, IntPtr* exception);

    /// <summary>Returns a JSString reference the caller must release.</summary>
    [DllImport(Lib)] public static extern unsafe IntPtr JSValueToStringCopy(IntPtr ctx, IntPtr value, IntPtr* exception);

    [DllImport(Lib)] public static extern unsafe IntPtr JSValueToObject(IntPtr ctx, IntPtr value, IntPtr* exception);

    [DllImport(Lib)] public static extern unsafe IntPtr JSValueMakeUndefined(IntPtr ctx);
    [DllImport(Lib)] public static extern unsafe IntPtr JSValueMakeNull(IntPtr ctx);
    [DllImport(Lib)] public static extern unsafe IntPtr JSValueMakeBoolean(IntPtr ctx, [MarshalAs(UnmanagedType.U1)] bool value);
    [DllImport(Lib)] public static extern unsafe IntPtr JSValueMakeNumber(IntPtr ctx, double value);
    [DllImport(Lib)] public static extern unsafe IntPtr JSValueMakeString(IntPtr ctx, IntPtr str);

    /// <summary>
    /// Protection is counted, so each Protect must be balanced by one Unprotect, as JscObject and
    /// Call do.
    /// </summary>
    [DllImport(Lib)] public static extern unsafe void JSValueProtect(IntPtr ctx, IntPtr value);
    [DllImport(Lib)] public static extern unsafe void JSValueUnprotect(IntPtr ctx, IntPtr value);

    // Classes and objects

    [StructLayout(LayoutKind.Sequential)]
    public struct JSClassDefinition
    {
        /// <summary>
        /// Field order must match the native struct, since it is passed by pointer.
        /// </summary>
        public int Version;
        public uint Attributes;
        public IntPtr ClassName;
        public IntPtr ParentClass;
        public IntPtr StaticValues;
        public IntPtr StaticFunctions;
        public IntPtr Initialize;
        public IntPtr Finalize;
        public IntPtr HasProperty;
        public IntPtr GetProperty;
        public IntPtr SetProperty;
        public IntPtr DeleteProperty;
        public IntPtr GetPropertyNames;
        public IntPtr CallAsFunction;
        public IntPtr CallAsConstructor;
        public IntPtr HasInstance;
        public IntPtr ConvertToType;
    }

    [DllImport(Lib)] public static extern unsafe IntPtr JSClassCreate(JSClassDefinition* definition);
    [DllImport(Lib)] public static extern unsafe void JSClassRelease(IntPtr jsClass);

    /// <summary>
    /// The data pointer becomes the private data that JSObjectGetPrivate returns.
    /// </summary>
    [DllImport(Lib)] public static extern unsafe IntPtr JSObjectMake(IntPtr ctx, IntPtr jsClass, IntPtr data);
    [DllImport(Lib)] public static extern unsafe IntPtr JSObjectGetPrivate(IntPtr obj);
    [DllImport(Lib)] public static extern unsafe void JSObjectSetPrototype(IntPtr ctx, IntPtr obj, IntPtr value);

    /// <summary>
    /// InvokeCallback calls this with one argument, the message string, to build the thrown Error.
    /// </summary>
    [DllImport(Lib)] public static extern unsafe IntPtr JSObjectMakeError(IntPtr ctx, UIntPtr argumentCount, IntPtr* arguments, IntPtr* exception);

    [DllImport(Lib)] public static extern unsafe IntPtr JSObjectGetProperty(IntPtr ctx, IntPtr obj, IntPtr propertyName, IntPtr* exception);
    [DllImport(Lib)] public static extern unsafe IntPtr JSObjectGetPropertyAtIndex(IntPtr ctx, IntPtr obj, uint index, IntPtr* exception);
    [DllImport(Lib)] public static extern unsafe void JSObjectSetProperty(IntPtr ctx, IntPtr obj, IntPtr propertyName, IntPtr value, uint attributes, IntPtr* exception);

    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool JSObjectIsFunction(IntPtr ctx, IntPtr obj);
    [DllImport(Lib)] public static extern unsafe IntPtr JSObjectCallAsFunction(IntPtr ctx, IntPtr obj, IntPtr thisObject, UIntPtr argumentCount, IntPtr* arguments, IntPtr* exception);

    /// <summary>
    /// The function pointer's parameter list must match InvokeCallback's signature and Cdecl
    /// convention exactly.
    /// </summary>
    [DllImport(Lib)]
    public static extern unsafe IntPtr JSObjectMakeFunctionWithCallback(IntPtr ctx, IntPtr name,
        delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, UIntPtr, IntPtr*, IntPtr*, IntPtr> callAsFunction);
}
