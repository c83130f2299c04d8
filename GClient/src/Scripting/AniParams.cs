/*
 * Parses a JSON array of image names into slot-indexed entries and keeps the raw JSON only when
 * parsing yields a non-empty array. From returns the shared None for null or empty input, and
 * Image reads one slot.
 */
using System.Text.Json;

namespace GClient.Scripting;

/// <summary>
///     The ordered image call list sent with <c>setAni</c>.
/// </summary>
public sealed class AniParams {
    public static readonly AniParams None = new("");
    private readonly string[] _images;

    public string Json { get; }

    public AniParams(string json) {
        Json = "";
        _images = [];
        if (string.IsNullOrEmpty(json)) {
            return;
        }
        try {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array
                || document.RootElement.GetArrayLength() == 0) {
                return;
            }
            _images = new string[document.RootElement.GetArrayLength()];
            int count = 0;
            foreach (JsonElement element in document.RootElement.EnumerateArray()) {
                string? image = element.ValueKind == JsonValueKind.String
                    ? element.GetString()
                    : null;
                // A non-string or empty element leaves null in its slot, so slot numbering still
                // matches the array positions.
                _images[count++] = string.IsNullOrEmpty(image) ? null! : image;
            }
            Json = json;
        }
        catch (JsonException) {
            Console.WriteLine("[gani] Ignoring malformed setAni params.");
        }
    }

    public string? Image(int slot) =>
        slot >= 0 && slot < _images.Length
            ? _images[slot]
            : null;

    /// <summary>
    /// Null compares as "". Input that was malformed or not a non-empty array left Json as "", so
    /// it will not match its own text.
    /// </summary>
    public bool SameAs(string? json) => Json == (json ?? "");

    public static AniParams From(string? json) => !string.IsNullOrEmpty(json)
        ? new AniParams(json)
        : None;
}
