using System.Text;
using System.Text.Json;

namespace GClient.Scripting;

/// <summary>
///     Holds a character or NPC's attribute set as an ordered map of name to the attribute's wire
///     JSON, serialized whole for embedders.
/// </summary>
public sealed class AttrSet {
    private readonly Dictionary<string, string> _values = new();
    /// <summary>
    /// Parsed string values per name. Cleared on every change, so ImageValue never returns a value
    /// from an earlier set.
    /// </summary>
    private readonly Dictionary<string, string?> _images = new();

    /// <summary>
    ///     The complete set as a JSON object, rebuilt on each change.
    /// </summary>
    public string Json { get; private set; } = "{}";

    /// <summary>
    ///     The attribute values by name, in the order the server sent them.
    /// </summary>
    public IReadOnlyDictionary<string, string> Values => _values;

    /// <summary>
    ///     Changes whenever the set or one of its values changes.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    ///     Replaces one attribute. A null value removes it.
    /// </summary>
    public void Set(string name, string? json) {
        if (json is null) {
            _values.Remove(name);
        }
        else {
            _values[name] = json;
        }
        Changed();
    }

    /// <summary>
    ///     Replaces every attribute from an event's <c>attrs</c> JSON object.
    /// </summary>
    public void Load(string? objectJson, string ownerForLog) {
        // Cleared first, so malformed JSON leaves the set empty rather than keeping the old
        // values.
        _values.Clear();
        if (!string.IsNullOrEmpty(objectJson)) {
            try {
                using JsonDocument document = JsonDocument.Parse(objectJson);
                foreach (JsonProperty property in document.RootElement.EnumerateObject()) {
                    // Keeps each value's raw JSON text unparsed, and Changed writes it back
                    // verbatim.
                    _values[property.Name] = property.Value.GetRawText();
                }
            }
            catch (JsonException) {
                Console.WriteLine($"[attrs] Ignoring malformed attributes for {ownerForLog}.");
            }
        }
        Changed();
    }

    /// <summary>
    ///     Reads an attribute whose value is a string, as a gani image reference, cached like the
    ///     set it comes from. Null if the attribute is unset or does not hold a string.
    /// </summary>
    public string? ImageValue(string name) {
        if (_images.TryGetValue(name, out string? cached)) {
            return cached;
        }
        string? image = null;
        if (_values.TryGetValue(name, out string? json)) {
            try {
                using JsonDocument document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind == JsonValueKind.String) {
                    image = document.RootElement.GetString();
                }
            }
            catch (JsonException) {
            }
        }
        // Empty strings and non-string values are cached as null, so repeat lookups skip parsing.
        if (string.IsNullOrEmpty(image)) {
            image = null;
        }
        _images[name] = image;
        return image;
    }

    private void Changed() {
        // Bumped on every Set and Load, even when no value actually changed.
        Version++;
        _images.Clear();
        if (_values.Count == 0) {
            Json = "{}";
            return;
        }
        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream)) {
            writer.WriteStartObject();
            foreach ((string name, string rawJson) in _values) {
                writer.WritePropertyName(name);
                // Validation is skipped, so each value is written exactly as stored.
                writer.WriteRawValue(rawJson, skipInputValidation: true);
            }
            writer.WriteEndObject();
        }
        Json = Encoding.UTF8.GetString(stream.ToArray());
    }
}
