/*
 * Keeps, for each owner, the attribute-bound gan scripts that are running, and compares each full
 * attribute snapshot against them. Entries that changed or were dropped are unloaded through the
 * runtime, and new entries are requested from GanManager and loaded when their gan arrives.
 * Start's callback checks again that the owner's identity and spec still match before loading, so
 * a result that arrives after the state has changed is discarded. Remove tears down all of an
 * owner's scripts, and TryParseSpec turns an attribute's JSON into a gan name plus its call
 * params.
 */
using System.Text;
using System.Text.Json;
using GClient.Animations;

namespace GClient.Scripting;

/// <summary>
///     Keeps attribute-bound effect GAN scripts alive beside the permanent <c>setani</c> layer.
/// </summary>
public sealed class AttrGaniController(
    GanManager gans,
    Func<WeaponRuntime?> runtime,
    Func<GaniOwner, object?> find) {
    private readonly Dictionary<GaniOwner, Dictionary<string, Spec>> _active = [];

    /// <summary>
    ///     Replaces the owner's map with its complete authoritative attribute state.
    /// </summary>
    public void Sync(GaniOwner owner, object identity, IReadOnlyDictionary<string, string> attrs) {
        _active.TryGetValue(owner, out Dictionary<string, Spec>? active);
        Dictionary<string, Spec> next = [];
        foreach ((string name, string json) in attrs) {
            if (TryParseSpec(json, out string gan, out string paramsJson)) {
                next[name] = new Spec(gan, paramsJson);
            }
        }
        if (active is not null) {
            // Iterates over a copy because entries are removed from active inside the loop.
            foreach ((string name, Spec spec) in new List<KeyValuePair<string, Spec>>(active)) {
                // Record equality compares both Gan and ParamsJson. An identical spec keeps its
                // running script rather than reloading it.
                if (next.TryGetValue(name, out Spec desired) && desired == spec) {
                    continue;
                }
                active.Remove(name);
                runtime()?.UnloadAttrGaniScript(owner.IsNpc, owner.Id, name);
            }
        }
        foreach ((string name, Spec spec) in next) {
            // Names that survived the removal pass are unchanged and already started, so only new
            // or changed specs reach Start.
            if (active is not null && active.ContainsKey(name)) {
                continue;
            }
            // The owner's map is created and registered only when the first spec actually needs
            // starting.
            active ??= _active[owner] = [];
            active[name] = spec;
            Start(owner, identity, name, spec);
        }
        // An owner left with no scripts is dropped entirely, so Sync and Remove see it as absent.
        if (active is { Count: 0 }) {
            _active.Remove(owner);
        }
    }

    /// <summary>
    ///     Clears an owner only if its authority still names the owner that requested removal.
    /// </summary>
    public void Remove(GaniOwner owner, object identity) {
        object? current = find(owner);
        // A null lookup means the owner is gone and removal proceeds. A different identity means a
        // newer authority now holds the owner, so its scripts are left alone.
        if (current is not null && current != identity) {
            return;
        }
        if (!_active.Remove(owner, out Dictionary<string, Spec>? active)) {
            return;
        }
        foreach (string name in active.Keys) {
            runtime()?.UnloadAttrGaniScript(owner.IsNpc, owner.Id, name);
        }
    }

    private void Start(GaniOwner owner, object identity, string attrName, Spec spec) {
        gans.Request(spec.Gan, gan => {
            // Skips gans without a script, and any owner whose authority has changed since the
            // request was made.
            if (gan is null || gan.Script.Length == 0 || find(owner) != identity) {
                return;
            }
            // Loads only if this exact spec is still the active one for the attribute. A later
            // Sync may have replaced or removed it.
            if (!_active.TryGetValue(owner, out Dictionary<string, Spec>? active)
                || !active.TryGetValue(attrName, out Spec current) || current != spec) {
                return;
            }
            runtime()?.LoadAttrGaniScript(owner.IsNpc, owner.Id, attrName, spec.Gan, gan.Script,
                spec.ParamsJson);
        });
    }

    /// <summary>
    ///     Extracts a <c>*.gan</c> string and its verified call entries. A string durably selects
    ///     the no-argument script form used by existing view effects.
    /// </summary>
    public static bool TryParseSpec(string json, out string gan, out string paramsJson) {
        gan = "";
        paramsJson = "[]";
        try {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            JsonElement path;
            if (root.ValueKind == JsonValueKind.String) {
                path = root;
            }
            else if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0
                && root[0].ValueKind == JsonValueKind.String) {
                path = root[0];
            }
            else {
                return false;
            }
            string value = path.GetString() ?? "";
            // The name needs at least one character before ".gan". For example, "sword.gan" yields
            // gan "sword", while ".gan" alone is rejected.
            if (value.Length <= 4
                || !value.EndsWith(".gan", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            gan = value[..^4];
            // For example, ["sword.gan","a.png","b"] yields params ["a.png","b"]. A bare string
            // keeps the "[]" default.
            if (root.ValueKind == JsonValueKind.Array) {
                using MemoryStream stream = new();
                using (Utf8JsonWriter writer = new(stream)) {
                    writer.WriteStartArray();
                    // The first image is the script path and is never forwarded to JS.
                    int index = 0;
                    foreach (JsonElement param in root.EnumerateArray()) {
                        if (index++ > 0) {
                            param.WriteTo(writer);
                        }
                    }
                    writer.WriteEndArray();
                }
                paramsJson = Encoding.UTF8.GetString(stream.ToArray());
            }
            return true;
        }
        catch (JsonException) {
            return false;
        }
    }

    /// <summary>
    /// Value equality on both fields is what lets Sync and Start detect a changed spec.
    /// </summary>
    private readonly record struct Spec(string Gan, string ParamsJson);
}

/// <summary>
///     Identifies a player or NPC whose useobj animation is scriptable.
/// </summary>
public readonly record struct GaniOwner(bool IsNpc, uint Id);
