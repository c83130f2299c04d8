/*
 * Test plumbing for xUnit. Data attributes supply the engine name "v8" or "jsc" as a test's only
 * argument, and V8 cases are skipped off x86-64. Engines maps that name to an engine. TestHost is
 * a ScriptHost that sends the script log global into Log and resolves classes from its Classes
 * table, either as bundles or as modules.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using TaldeZa.Engines;
using TaldeZa.JavaScriptCore;
using TaldeZa.V8;
using Xunit;
using Xunit.Sdk;

namespace TaldeZa.Tests;

// No V8 native is served for anything but x86-64, so V8 cases are skipped elsewhere.
static class Arch
{
    /// <summary>
    /// Null means the V8 case runs, and any other value becomes the xUnit Skip reason.
    /// </summary>
    public static string? V8Skip => RuntimeInformation.ProcessArchitecture == Architecture.X64
        ? null : "V8 native is served for x86-64 only.";
}

public abstract class EngineDataAttribute(string name) : DataAttribute
{
    /// <summary>
    /// Exactly one data row, holding the engine name.
    /// </summary>
    public override IEnumerable<object[]> GetData(MethodInfo testMethod) => [[name]];
}

public sealed class V8Attribute : EngineDataAttribute
{
    public V8Attribute() : base("v8") => Skip = Arch.V8Skip;
}

public sealed class JscAttribute() : EngineDataAttribute("jsc");

public sealed class V8FactAttribute : FactAttribute
{
    public V8FactAttribute() => Skip = Arch.V8Skip;
}

static class Engines
{
    /// <summary>
    /// Any name other than "v8" gives a JavaScriptCore engine.
    /// </summary>
    public static JsEngine Create(string name) => name == "v8" ? new V8JsEngine() : new JscEngine();
}

// A host as a client builds one: bundles by key, classes resolved from a table of bundles or modules.
sealed class TestHost : ScriptHost
{
    public readonly List<string> Log = [];
    /// <summary>
    /// Class name to bundle members or, when ClassesAreModules is set, to a module specifier.
    /// </summary>
    public readonly Dictionary<string, string> Classes = [];
    /// <summary>
    /// These names resolve as Deferred before the Classes table is consulted.
    /// </summary>
    public readonly HashSet<string> Deferred = [];
    public bool ClassesAreModules;

    public TestHost(string engine) : this(Engines.Create(engine)) { }

    public TestHost(JsEngine engine) : base(engine) =>
        engine.SetGlobal("log", new Action<object>(v => Log.Add(Convert.ToString(v, CultureInfo.InvariantCulture) ?? "null")));

    public JsEngine Engine => Js;
    public ScriptScheduler Timers => Scheduler;

    // An ES-module-shaped IIFE bundle exporting the members of an object literal.
    public static string Bundle(string members) =>
        "var __bundle = Object.defineProperty({ " + members + " }, '__esModule', { value: true });";

    public Script Load(string key, string members, string group = "", object? self = null, bool created = true,
        string[]? ps = null, object?[]? args = null)
        => LoadBundle(key, Bundle(members), key + ".js", null, group, self, created, true, ps, args);

    public Script LoadJs(string key, string js, string[]? ps = null, object?[]? args = null)
        => LoadBundle(key, js, key + ".js", created: true, factoryParams: ps, factoryArgs: args);

    public Script LoadMod(string key, string specifier) => LoadModule(key, specifier, created: true);

    protected override ClassResolution ResolveClassModule(string className, string joinerKey,
        out string? hashHex, out JsObject? module)
    {
        hashHex = null;
        module = null;
        if (Deferred.Contains(className)) return ClassResolution.Deferred;
        if (!Classes.TryGetValue(className, out var src)) return ClassResolution.NotFound;
        // .NET string hash codes vary between process runs, so this hex value holds steady only
        // within one run.
        hashHex = src.GetHashCode().ToString("x");
        module = ClassesAreModules ? ImportClassModule(className, src) : ImportClassBundle(className, Bundle(src), className + ".js");
        return ClassResolution.Loaded;
    }
}
