using System.Globalization;
using RalmeRen.Networking;

namespace RalmeRen.Players;

// An RGB triple — one colour, written as "R,G,B" and parsed in
// invariant culture.
public readonly record struct Rgb(byte R, byte G, byte B)
{
  public override string ToString() => $"{R},{G},{B}";
}

// The five body colours, in slot order: skin, coat, sleeves, shoes, belt.
// `ToStrings`/`FromStrings` give their string form, `Write`/`Read` their
// wire form.
public readonly struct PlayerColors : IEquatable<PlayerColors>
{
  // Slot indices: the wire/array order of the five colours.
  public const int SlotCount = 5;
  public const int Skin = 0;
  public const int Coat = 1;
  public const int Sleeves = 2;
  public const int Shoes = 3;
  public const int Belt = 4;
  /// <summary>
  /// SlotNames must stay in the same order as the slot constants, because TryParseSlot returns the
  /// array index.
  /// </summary>
  public static readonly string[] SlotNames = { "skin", "coat", "sleeves", "shoes", "belt" };

  // A palette of key colours, one per slot.
  public static readonly Rgb[] KeyColors =
  { // skin, coat, sleeves, shoes, belt — indexed by the Skin/Coat/... consts
    new(255, 173, 107), new(255, 255, 255), new(255, 0, 0), new(0, 0, 255), new(0, 0, 0) };

  readonly Rgb _skin;
  readonly Rgb _coat;
  readonly Rgb _sleeves;
  readonly Rgb _shoes;
  readonly Rgb _belt;

  public PlayerColors(Rgb skin, Rgb coat, Rgb sleeves, Rgb shoes, Rgb belt)
  {
    _skin = skin;
    _coat = coat;
    _sleeves = sleeves;
    _shoes = shoes;
    _belt = belt;
  }

  public Rgb this[int slot] => slot switch
  {
    Skin => _skin,
    Coat => _coat,
    Sleeves => _sleeves,
    Shoes => _shoes,
    Belt => _belt,
    _ => throw new ArgumentOutOfRangeException(nameof(slot)),
  };

  public static bool IsValidSlot(int slot) => slot is >= 0 and < SlotCount;

  /// <summary>
  /// An invalid slot returns this unchanged, where the indexer would throw.
  /// </summary>
  public PlayerColors With(int slot, Rgb color) => slot switch
  {
    Skin => new PlayerColors(color, _coat, _sleeves, _shoes, _belt),
    Coat => new PlayerColors(_skin, color, _sleeves, _shoes, _belt),
    Sleeves => new PlayerColors(_skin, _coat, color, _shoes, _belt),
    Shoes => new PlayerColors(_skin, _coat, _sleeves, color, _belt),
    Belt => new PlayerColors(_skin, _coat, _sleeves, _shoes, color),
    _ => this,
  };

  // The canonical string format of one colour, "R,G,B"; "" for an
  // invalid slot.
  public string Format(int slot) => IsValidSlot(slot) ? this[slot].ToString() : "";

  // Resolves a slot from its number or one of SlotNames,
  // case-insensitively.
  public static bool TryParseSlot(string text, out int slot)
  {
    // Null becomes "", which fails both the number check and the name lookup.
    text = text?.Trim() ?? "";
    // With NumberStyles.None, a sign such as "-1" is rejected. A number outside 0..4, such as "7",
    // returns false without trying the names.
    if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out slot))
      return IsValidSlot(slot);
    slot = Array.FindIndex(SlotNames, n => n.Equals(text, StringComparison.OrdinalIgnoreCase));
    return slot >= 0;
  }

  public static bool TryParseColor(string text, out Rgb color)
  {
    color = default;
    if (text is null) return false;
    // Exactly three parts are required, so "1,2,3,4" fails. Each part is trimmed and must fit a
    // byte, so " 12" parses but "256" fails.
    var parts = text.Split(',');
    if (parts.Length != 3) return false;
    Span<byte> channels = stackalloc byte[3];
    for (int i = 0; i < 3; i++)
      if (!byte.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out channels[i]))
        return false;
    color = new Rgb(channels[0], channels[1], channels[2]);
    return true;
  }

  // Each slot through `Format` — always a canonical "R,G,B".
  public string[] ToStrings()
  {
    var strings = new string[SlotCount];
    for (int i = 0; i < SlotCount; i++) strings[i] = Format(i);
    return strings;
  }

  // Keeps the default for each slot whose string doesn't parse.
  public static PlayerColors FromStrings(System.Collections.Generic.IReadOnlyList<string> values)
  {
    var colors = Default;
    if (values is null) return colors;
    // If there are fewer than five values, the remaining slots keep their defaults. Extra values
    // are ignored.
    for (int i = 0; i < SlotCount && i < values.Count; i++)
      if (TryParseColor(values[i], out var color)) colors = colors.With(i, color);
    return colors;
  }

  // The wire form: five Rgb triples, three bytes each, in slot order.
  public void Write(PacketWriter writer)
  {
    // Always fifteen bytes, and Read consumes them in the same order.
    for (int i = 0; i < SlotCount; i++)
    {
      var c = this[i];
      writer.WriteByte(c.R);
      writer.WriteByte(c.G);
      writer.WriteByte(c.B);
    }
  }

  public static PlayerColors Read(PacketReader reader)
  {
    // Every slot is overwritten, so Default only seeds the value.
    var colors = Default;
    for (int i = 0; i < SlotCount; i++)
      colors = colors.With(i, new Rgb(reader.ReadByte(), reader.ReadByte(), reader.ReadByte()));
    return colors;
  }

  public bool Equals(PlayerColors other) =>
    _skin == other._skin && _coat == other._coat && _sleeves == other._sleeves &&
    _shoes == other._shoes && _belt == other._belt;

  public override bool Equals(object obj) => obj is PlayerColors other && Equals(other);

  public override int GetHashCode() => HashCode.Combine(_skin, _coat, _sleeves, _shoes, _belt);

  public static bool operator ==(PlayerColors a, PlayerColors b) => a.Equals(b);

  public static bool operator !=(PlayerColors a, PlayerColors b) => !a.Equals(b);

  // The colours a new character starts with.
  public static readonly PlayerColors Default = new(
    new Rgb(238, 198, 160), new Rgb(64, 124, 200), new Rgb(64, 124, 200),
    new Rgb(120, 72, 36), new Rgb(92, 56, 28));

  /// <summary>
  /// Slots are joined with ';'. For Default this gives
  /// "238,198,160;64,124,200;64,124,200;120,72,36;92,56,28".
  /// </summary>
  public override string ToString() => string.Join(";", ToStrings());
}
