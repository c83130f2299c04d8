// The .gan text format. One statement per line; blank lines and lines starting with '#' are
// skipped; keywords and keys are case-insensitive; numbers use '.' as the decimal point. Values
// are written key=value (no spaces inside a value), each key named after the model field it sets.
//
//   continuous                          GanData.Continuous
//   loop                                GanData.Loop
//   singledirection                     GanData.SingleDirection
//   setbackto <name>                    GanData.SetBackTo      (the rest of the line)
//   defaulthead <image>                 GanData.DefaultHead    (the rest of the line)
//   defaultbody <image>                 GanData.DefaultBody    (the rest of the line)
//   sprite <index> kind=<plain|head|body|attrsprite|paramsprite> [source=<image>]
//          [attrname=<name>] [param=<slot>] x=<px> y=<px> width=<px> height=<px>
//                                       GanData.Sprites[index]
//   frame [durationms=<ms>]             starts a new frame (default 50 ms; at least 1 ms)
//   placement spriteindex=<index> [direction=<up|left|down|right>] [x=0] [y=0] [scalex=1]
//          [scaley=1] [r=255] [g=255] [b=255] [a=255] [rotationdeg=0]
//                                       a placement of the current frame, in its direction's
//                                       row; without direction= it goes into every row
//   sound file=<name> [dx=0] [dy=0]     a sound of the current frame (offsets in tiles)
//   script                              everything after this line, verbatim, is GanData.Script
//
// Example:
//   loop
//   sprite 0 kind=body x=0 y=0 width=32 height=32
//   sprite 1 kind=head x=0 y=0 width=32 height=32
//   frame durationms=100
//   placement spriteindex=0 y=16
//   placement spriteindex=1
//   sound file=step.wav dy=1
using System.Globalization;
using RalmeRen.Players;

namespace GClient.Animations;

/// <summary>Parses the .gan text format described at the top of this file.</summary>
public static class GanParser
{
    private const int DefaultDurationMs = 50;
    /// <summary>
    /// A zero-length frame uses no time, so a looping animation made only of such frames would
    /// never leave AnimationPlayer.Update's frame loop.
    /// </summary>
    private const int MinDurationMs = 1;
    private static readonly Direction[] DirectionValues = Enum.GetValues<Direction>();

    /// <summary>
    /// Throws <see cref="InvalidDataException"/> naming the line for a malformed statement.
    /// Placements whose sprite index names no sprite are dropped.
    /// </summary>
    public static GanData Parse(string text)
    {
        var gan = new GanData();
        var sprites = new Dictionary<int, GanSprite>();
        var frames = new List<(int DurationMs, List<GanSound> Sounds, List<GanPlacement>[] Rows)>();
        string[] lines = text.Replace("\r\n", "\n").Split('\n');

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            int space = line.IndexOfAny([' ', '\t']);
            string keyword = (space < 0 ? line : line[..space]).ToLowerInvariant();
            string rest = space < 0 ? "" : line[(space + 1)..].Trim();
            try
            {
                switch (keyword)
                {
                    case "continuous": gan.Continuous = true; break;
                    case "loop": gan.Loop = true; break;
                    case "singledirection": gan.SingleDirection = true; break;
                    case "setbackto": gan.SetBackTo = rest; break;
                    case "defaulthead": gan.DefaultHead = rest; break;
                    case "defaultbody": gan.DefaultBody = rest; break;
                    case "sprite":
                    {
                        int split = rest.IndexOfAny([' ', '\t']);
                        int index = ParseInt(split < 0 ? rest : rest[..split]);
                        var values = Values(split < 0 ? "" : rest[split..]);
                        if (!sprites.TryAdd(index, ParseSprite(values)))
                            throw new FormatException($"sprite {index} is defined twice");
                        break;
                    }
                    case "frame":
                    {
                        var values = Values(rest);
                        int duration = Take(values, "durationms", DefaultDurationMs, ParseInt);
                        NoneLeft(values);
                        var rows = new List<GanPlacement>[DirectionValues.Length];
                        for (int r = 0; r < rows.Length; r++) rows[r] = [];
                        frames.Add((Math.Max(MinDurationMs, duration), [], rows));
                        break;
                    }
                    case "placement":
                    {
                        var frame = CurrentFrame(frames);
                        var values = Values(rest);
                        Direction? direction = values.ContainsKey("direction")
                            ? Take(values, "direction", Direction.Down, ParseDirection)
                            : null;
                        var placement = new GanPlacement(
                            Take(values, "spriteindex", -1, ParseInt),
                            Take(values, "x", 0f, ParseFloat), Take(values, "y", 0f, ParseFloat),
                            Take(values, "scalex", 1f, ParseFloat), Take(values, "scaley", 1f, ParseFloat),
                            Take(values, "r", (byte)255, ParseByte), Take(values, "g", (byte)255, ParseByte),
                            Take(values, "b", (byte)255, ParseByte), Take(values, "a", (byte)255, ParseByte),
                            Take(values, "rotationdeg", 0f, ParseFloat));
                        NoneLeft(values);
                        if (placement.SpriteIndex < 0) throw new FormatException("spriteindex= is required");
                        if (direction is { } d) frame.Rows[(int)d].Add(placement);
                        else foreach (var row in frame.Rows) row.Add(placement);
                        break;
                    }
                    case "sound":
                    {
                        var frame = CurrentFrame(frames);
                        var values = Values(rest);
                        var sound = new GanSound(Take(values, "file", "", s => s),
                            Take(values, "dx", 0f, ParseFloat), Take(values, "dy", 0f, ParseFloat));
                        NoneLeft(values);
                        if (sound.File.Length == 0) throw new FormatException("file= is required");
                        frame.Sounds.Add(sound);
                        break;
                    }
                    case "script":
                        gan.Script = string.Join("\n", lines, i + 1, lines.Length - i - 1);
                        i = lines.Length;
                        break;
                    default:
                        throw new FormatException($"unknown statement '{keyword}'");
                }
            }
            catch (Exception e) when (e is FormatException or OverflowException)
            {
                throw new InvalidDataException($"line {i + 1}: {e.Message}");
            }
        }

        gan.Sprites = sprites;
        gan.Frames = frames.Select(f => new GanFrame
        {
            DurationMs = f.DurationMs,
            Sounds = f.Sounds,
            // AnimationPlayer.Draw indexes Sprites without a check, so unknown indices go here.
            Directions = f.Rows.Select(row => (IReadOnlyList<GanPlacement>)
                row.Where(p => sprites.ContainsKey(p.SpriteIndex)).ToList()).ToArray(),
        }).ToList();
        return gan;
    }

    private static GanSprite ParseSprite(Dictionary<string, string> values)
    {
        string kindText = Take(values, "kind", "", s => s);
        if (!Enum.TryParse(kindText, ignoreCase: true, out GanSpriteKind kind) || !Enum.IsDefined(kind))
            throw new FormatException($"unknown sprite kind '{kindText}'");
        var sprite = new GanSprite
        {
            Kind = kind,
            Source = Take(values, "source", "", s => s),
            AttrName = Take(values, "attrname", "", s => s),
            Param = Take(values, "param", 0, ParseInt),
            X = Take(values, "x", 0f, ParseFloat),
            Y = Take(values, "y", 0f, ParseFloat),
            Width = Take(values, "width", 0f, ParseFloat),
            Height = Take(values, "height", 0f, ParseFloat),
        };
        NoneLeft(values);
        return sprite;
    }

    private static (int DurationMs, List<GanSound> Sounds, List<GanPlacement>[] Rows) CurrentFrame(
        List<(int, List<GanSound>, List<GanPlacement>[])> frames)
        => frames.Count > 0 ? frames[^1] : throw new FormatException("no frame started yet");

    /// <summary>The key=value pairs of a statement, keys lower-cased.</summary>
    private static Dictionary<string, string> Values(string text)
    {
        var values = new Dictionary<string, string>();
        foreach (string pair in text.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            if (eq <= 0) throw new FormatException($"'{pair}' is not key=value");
            if (!values.TryAdd(pair[..eq].ToLowerInvariant(), pair[(eq + 1)..]))
                throw new FormatException($"'{pair[..eq]}' is given twice");
        }
        return values;
    }

    private static T Take<T>(Dictionary<string, string> values, string key, T fallback, Func<string, T> parse)
        => values.Remove(key, out string? text) ? parse(text) : fallback;

    private static void NoneLeft(Dictionary<string, string> values)
    {
        if (values.Count > 0) throw new FormatException($"unknown key '{values.Keys.First()}'");
    }

    private static int ParseInt(string s) => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
    private static byte ParseByte(string s) => byte.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);

    private static float ParseFloat(string s)
    {
        float value = float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        return float.IsFinite(value) ? value : throw new FormatException($"'{s}' is not a finite number");
    }

    private static Direction ParseDirection(string s)
        => Enum.TryParse(s, ignoreCase: true, out Direction d) && Enum.IsDefined(d) && !int.TryParse(s, out _)
            ? d : throw new FormatException($"unknown direction '{s}'");
}
