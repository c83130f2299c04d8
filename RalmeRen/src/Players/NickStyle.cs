using RalmeRen.Networking;

namespace RalmeRen.Players;

// The room name plate's style: text colour and drop shadow.
// `Default` is white text with a black shadow.
public readonly record struct NickStyle(Rgb Color, bool Shadow, Rgb ShadowColor)
{
  public static readonly NickStyle Default = new(
    new Rgb(255, 255, 255), Shadow: true, new Rgb(0, 0, 0));

  // NPCs default to a cyan plate with a darker teal shadow.
  public static readonly NickStyle NpcDefault = new(
    new Rgb(89, 194, 191), Shadow: true, new Rgb(52, 89, 88));

  /// <summary>
  /// Seven bytes in the order colour RGB, shadow flag, shadow RGB. Read must take them in this same
  /// order.
  /// </summary>
  public void Write(PacketWriter writer)
  {
    writer.WriteByte(Color.R);
    writer.WriteByte(Color.G);
    writer.WriteByte(Color.B);
    writer.WriteBool(Shadow);
    writer.WriteByte(ShadowColor.R);
    writer.WriteByte(ShadowColor.G);
    writer.WriteByte(ShadowColor.B);
  }

  public static NickStyle Read(PacketReader reader) => new(
    new Rgb(reader.ReadByte(), reader.ReadByte(), reader.ReadByte()),
    reader.ReadBool(),
    new Rgb(reader.ReadByte(), reader.ReadByte(), reader.ReadByte()));

  // A saved style: missing or unreadable values fall back to `Default`'s.
  public static NickStyle FromSaved(string color, bool? shadow, string shadowColor)
  {
    // Each colour falls back on its own, so a bad text colour leaves a valid shadow colour intact.
    var color_ = PlayerColors.TryParseColor(color, out var parsed) ? parsed : Default.Color;
    var shadowColor_ = PlayerColors.TryParseColor(shadowColor, out var shadowParsed)
      ? shadowParsed : Default.ShadowColor;
    // A null shadow flag falls back to Default's true.
    return new NickStyle(color_, shadow ?? Default.Shadow, shadowColor_);
  }
}
