/*
 * Reflects host CLR types into numbered operation tables and dispatches script calls back to them.
 * HostTypeInfo gives each public getter, setter and method marked with JsMemberAttribute the next
 * op number and records rows of [name, getOp, setOp, callOp] in SpecJson. PrototypeFactoryJs turns
 * those rows into accessors and methods that call invoke(this, op, ...args). Invoke maps an op
 * back to its HostOp, or calls a delegate directly for DelegateOp, converting arguments with
 * Convert and ConvertArgs.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace TaldeZa.Engines;

// Engine-agnostic reflection over host CLR types. A type is reflected once and cached; each
// engine holds its own prototype-per-type, built from the same HostTypeInfo by its own glue.
public static class HostBinder {
    /// <summary>
    /// Holds one HostTypeInfo per CLR type for the whole process; even if a race builds one twice,
    /// every caller gets the single stored instance.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, HostTypeInfo> Types = new();
    private static readonly ConcurrentDictionary<MethodInfo, ParameterInfo[]> DelegateParams = new();

    // Sentinel op code: the JS value is a host delegate, invoke it directly.
    public const int DelegateOp = -1;

    // Given the host invoke function, yields a builder that turns a HostTypeInfo.SpecJson
    // into a prototype object; -2 marks an absent op.
    public const string PrototypeFactoryJs = /* lang=js */ """
        (function (invoke) {
            return function (specJson) {
                const proto = {};
                for (const [name, getOp, setOp, callOp] of JSON.parse(specJson)) {
                    if (callOp !== -2) {
                        Object.defineProperty(proto, name, {
                            value: function (...args) { return invoke(this, callOp, ...args); },
                            writable: true, configurable: true, enumerable: false
                        });
                        continue;
                    }
                    const desc = { configurable: true, enumerable: true };
                    desc.get = getOp !== -2 ? function () { return invoke(this, getOp); } : undefined;
                    if (setOp !== -2) desc.set = function (v) { invoke(this, setOp, v); };
                    Object.defineProperty(proto, name, desc);
                }
                return proto;
            };
        })
        """;

    // Returns (and caches) the reflected op table for a CLR type.
    public static HostTypeInfo GetTypeInfo(Type type) =>
        Types.GetOrAdd(type, t => new HostTypeInfo(t));

    public static bool IsBindable(Type type) => GetTypeInfo(type).Ops.Length > 0;

    // (object, int, args) -> object — the shared dispatch used by every engine's host-object glue.
    public static object? Invoke(object target, int op, object?[] args) {
        try {
            if (op == DelegateOp) {
                var del = (Delegate)target;
                var del_params = DelegateParams.GetOrAdd(
                    del.Method, m => m.GetParameters());
                var ret = del.DynamicInvoke(ConvertArgs(del_params, args));
                // A void delegate yields JsUndefined rather than null, so the script sees
                // undefined and not null.
                return del.Method.ReturnType == typeof(void) ? JsUndefined.Value : ret;
            }
            var info = GetTypeInfo(target.GetType());
            // The unsigned cast rejects negative and too-large ops in one test: op -2 becomes
            // 4294967294, which is beyond any Ops length.
            if ((uint)op >= (uint)info.Ops.Length)
                throw new InvalidOperationException($"Invalid host op {op} on {target.GetType().Name}.");
            var entry = info.Ops[op];
            switch (entry.Kind) {
                case HostOpKind.Get:
                    return entry.Property!.GetValue(target);
                case HostOpKind.Set:
                    // A setter call with no arguments assigns the converted undefined, e.g. 0 for
                    // an int property, since ToNumber gives NaN and ToInteger turns NaN into 0.
                    entry.Property!.SetValue(target, Convert(args.Length > 0 ? args[0] : JsUndefined.Value, entry.Property.PropertyType));
                    return JsUndefined.Value;
                default:
                    var result = entry.Method!.Invoke(target, ConvertArgs(entry.Parameters!, args));
                    return entry.Method.ReturnType == typeof(void) ? JsUndefined.Value : result;
            }
        } catch (TargetInvocationException tie) when (tie.InnerException != null) {
            // Surface the real host exception so script authors see their error, not a reflection wrapper.
            ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
            // Not reached, because Throw rethrows the inner exception, but the catch block must
            // not fall off a value-returning method.
            throw;
        }
    }

    // Marshals script arguments to the CLR parameter list: missing arguments take the declared
    // default (or the unbound value), and a trailing params array collects the remainder.
    private static object?[] ConvertArgs(ParameterInfo[] ps, object?[] args) {
        // Holds one slot per declared parameter, so extra script arguments are dropped unless a
        // params array takes them.
        var converted = new object?[ps.Length];
        for (var i = 0; i < ps.Length; i++) {
            var p = ps[i];
            // Only a last parameter marked params collects the rest: for (string a, params int[]
            // rest) with args ["x", 1, 2], count is 2 and rest is [1, 2]; with ["x"] alone, rest
            // is empty.
            if (i == ps.Length - 1 && p.IsDefined(typeof(ParamArrayAttribute))) {
                var elem = p.ParameterType.GetElementType()!;
                var count = Math.Max(0, args.Length - i);
                var arr = Array.CreateInstance(elem, count);
                for (var j = 0; j < count; j++)
                    arr.SetValue(Convert(args[i + j], elem), j);
                converted[i] = arr;
                break;
            } else if (i < args.Length && args[i] is not JsUndefined) {
                converted[i] = Convert(args[i], p.ParameterType);
            } else if (p.HasDefaultValue) {
                converted[i] = p.DefaultValue;
            } else {
                // With no argument and no default, undefined is converted: numbers get 0, bool
                // gets false, strings and references get null, and other structs get default(T).
                converted[i] = Convert(i < args.Length ? args[i] : JsUndefined.Value, p.ParameterType);
            }
        }
        return converted;
    }

    // Marshals a script value to the CLR type a method or property expects.
    public static object? Convert(object? value, Type type) {
        if (type == typeof(object))
            return value;

        // Nullable<T> maps null and undefined to null and otherwise converts as T, so int? given
        // 3.7 yields 3.
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying != null) {
            if (value == null || value is JsUndefined)
                return null;
            type = underlying;
        }

        // Follows JS string conversion: null and undefined give null, booleans become lowercase
        // "true"/"false", and doubles go through NumberToString, so 1.0 gives "1".
        if (type == typeof(string))
            return value is null or JsUndefined ? (string?)null
                : value is string s ? s
                : value is bool b ? (b ? "true" : "false")
                : value is double d ? NumberToString(d) : value.ToString();
        // JS truthiness: false for null, undefined, a double 0 or NaN, and the empty string; true
        // for every other value, including script objects.
        if (type == typeof(bool))
            return value is bool b ? b : value is null or JsUndefined ? false : value is double d ? d != 0 && !double.IsNaN(d) : value is string s ? s.Length > 0 : (object)true;
        if (type == typeof(double)) return ToNumber(value);
        if (type == typeof(float)) return (float)ToNumber(value);
        // Integer targets truncate toward zero after ToNumber, so 3.9 gives 3, -2.5 gives -2 and
        // "abc" gives 0.
        if (type == typeof(int)) return (int)ToInteger(value);
        if (type == typeof(long)) return (long)ToInteger(value);
        // Going through long makes negatives wrap: -1 becomes 4294967295.
        if (type == typeof(uint)) return unchecked((uint)(long)ToInteger(value));
        if (type == typeof(ulong)) return unchecked((ulong)ToInteger(value));
        if (type == typeof(short)) return unchecked((short)ToInteger(value));
        if (type == typeof(ushort)) return unchecked((ushort)ToInteger(value));
        if (type == typeof(byte)) return unchecked((byte)ToInteger(value));
        if (type == typeof(sbyte)) return unchecked((sbyte)ToInteger(value));
        if (type == typeof(decimal)) return (decimal)ToNumber(value);
        // Enum.ToObject takes the truncated number whether or not a declared member has that
        // value.
        if (type.IsEnum) return Enum.ToObject(type, (long)ToInteger(value));

        if (value is null or JsUndefined)
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(value))
            return value;
        if (value is JsObject jsObject && jsObject.TryGetHostTarget(out var host) && type.IsInstanceOfType(host))
            return host;
        // Thrown before any reflection call, so it reaches Invoke's caller as an
        // ArgumentException, not a TargetInvocationException.
        throw new ArgumentException($"Cannot convert {value.GetType().Name} to {type.Name}.");
    }

    /// <summary>
    /// Strings parse with invariant culture and Float style, so "1e3" is 1000 and " 12 " is 12;
    /// unparseable text, undefined and non-convertible objects give NaN.
    /// </summary>
    private static double ToNumber(object? value) => value switch {
        double d => d,
        bool b => b ? 1 : 0,
        null => 0,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : double.NaN,
        IConvertible c when value is not JsUndefined => c.ToDouble(CultureInfo.InvariantCulture),
        _ => double.NaN,
    };

    /// <summary>
    /// NaN and the infinities become 0; every other value truncates toward zero.
    /// </summary>
    private static double ToInteger(object? value) {
        var d = ToNumber(value);
        return double.IsNaN(d) || double.IsInfinity(d) ? 0 : Math.Truncate(d);
    }

    /// <summary>
    /// Uses JS spellings for NaN and the infinities; other values use round-trip "R" formatting, so
    /// 0.1 prints as "0.1".
    /// </summary>
    public static string NumberToString(double d) {
        if (double.IsNaN(d)) return "NaN";
        if (double.IsPositiveInfinity(d)) return "Infinity";
        if (double.IsNegativeInfinity(d)) return "-Infinity";
        return d.ToString("R", CultureInfo.InvariantCulture);
    }

    // Values leaving for a script are normalized to primitive forms the engines all
    // understand: numbers widen to double, enums to their numeric value.
    public static object? NormalizeOut(object? value) => value switch {
        null or string or bool or double or JsObject or JsUndefined => value,
        int i => (double)i,
        long l => (double)l,
        float f => (double)f,
        uint ui => (double)ui,
        ulong ul => (double)ul,
        short sh => (double)sh,
        ushort us => (double)us,
        byte by => (double)by,
        sbyte sb => (double)sb,
        decimal m => (double)m,
        char c => c.ToString(),
        Enum e => System.Convert.ToDouble(e, CultureInfo.InvariantCulture),
        _ => value,
    };
}

public enum HostOpKind { Get, Set, Call }

public sealed class HostOp {
    public required string Name { get; init; }
    public required HostOpKind Kind { get; init; }
    public PropertyInfo? Property { get; init; }
    public MethodInfo? Method { get; init; }
    public ParameterInfo[]? Parameters { get; init; }
}

public sealed class HostTypeInfo {
    private const int None = -2;

    public Type Type { get; }
    public HostOp[] Ops { get; }
    /// <summary>
    /// Serialized rows of [name, getOp, setOp, callOp]; a read-write property "x" reflected before
    /// a method "f" gives [["x",0,1,-2],["f",-2,-2,2]].
    /// </summary>
    public string SpecJson { get; }

    internal HostTypeInfo(Type type) {
        Type = type;
        var ops = new List<HostOp>();
        var spec = new List<object[]>();

        // Only public instance members are seen, and only those carrying JsMemberAttribute get a
        // row, so statics are never exposed.
        foreach (var member in type.GetMembers(BindingFlags.Instance | BindingFlags.Public)) {
            var attr = member.GetCustomAttribute<JsMemberAttribute>();
            if (attr is null) continue;

            switch (member) {
                case PropertyInfo p: {
                    var get = None;
                    var set = None;
                    // Each accessor gets its own op only if it is public, so a property with a
                    // private setter has a get op but no set op.
                    if (p.GetMethod is { IsPublic: true }) {
                        get = ops.Count;
                        ops.Add(new HostOp { Name = attr.Name, Kind = HostOpKind.Get, Property = p });
                    }
                    if (p.SetMethod is { IsPublic: true }) {
                        set = ops.Count;
                        ops.Add(new HostOp { Name = attr.Name, Kind = HostOpKind.Set, Property = p });
                    }
                    spec.Add([attr.Name, get, set, None]);
                    break;
                }
                case MethodInfo m: {
                    var call = ops.Count;
                    ops.Add(new HostOp { Name = attr.Name, Kind = HostOpKind.Call, Method = m, Parameters = m.GetParameters() });
                    // Two members sharing a script name each get ops and rows, but the factory
                    // redefines the property per row, so the prototype keeps only the later one.
                    spec.Add([attr.Name, None, None, call]);
                    break;
                }
            }
        }

        Ops = ops.ToArray();
        SpecJson = JsonSerializer.Serialize(spec);
    }
}
