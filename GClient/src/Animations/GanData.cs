namespace GClient.Animations;

/// <summary>A parsed .gan animation (see <see cref="GanParser"/> for the file format).</summary>
public sealed class GanData
{
    /// <summary>Setting the same continuous animation again does not restart it.</summary>
    public bool Continuous;
    /// <summary>After the last frame, play from frame 0 again.</summary>
    public bool Loop;
    /// <summary>After the last frame of a non-looping animation, switch to this one ("" = hold).</summary>
    public string SetBackTo = "";
    /// <summary>Always drawn with the Down row, whatever the owner's direction.</summary>
    public bool SingleDirection;
    public string DefaultHead = "";
    public string DefaultBody = "";
    /// <summary>The script section as delivered; "" when the file has none.</summary>
    public string Script = "";
    public IReadOnlyList<GanFrame> Frames = [];
    /// <summary>Sprites by index; every placement refers to one of them.</summary>
    public IReadOnlyDictionary<int, GanSprite> Sprites = new Dictionary<int, GanSprite>();
}

public sealed class GanFrame
{
    /// <summary>Always positive.</summary>
    public int DurationMs;
    public IReadOnlyList<GanSound> Sounds = [];
    /// <summary>One row of placements per <see cref="RalmeRen.Players.Direction"/> value, in its numeric order.</summary>
    public IReadOnlyList<GanPlacement>[] Directions = [];
}

/// <summary>A sound played when its frame starts; the offset is in tiles from the owner.</summary>
public readonly record struct GanSound(string File, float Dx, float Dy);

/// <summary>
/// One sprite drawn in a frame: X/Y in pixels from the owner's position, scaled and rotated
/// (degrees) about the sprite centre, tinted by R/G/B and faded by A.
/// </summary>
public readonly record struct GanPlacement(int SpriteIndex, float X, float Y,
    float ScaleX, float ScaleY, byte R, byte G, byte B, byte A, float RotationDeg);

/// <summary>A rectangle of an image; which image depends on <see cref="Kind"/>.</summary>
public sealed class GanSprite
{
    public GanSpriteKind Kind;
    /// <summary>The image of a <see cref="GanSpriteKind.Plain"/> sprite.</summary>
    public string Source = "";
    /// <summary>The source rectangle in pixels.</summary>
    public float X, Y, Width, Height;
    /// <summary>The attribute whose image an <see cref="GanSpriteKind.AttrSprite"/> shows.</summary>
    public string AttrName = "";
    /// <summary>The 0-based ani parameter slot whose image a <see cref="GanSpriteKind.ParamSprite"/> shows.</summary>
    public int Param;
}

/// <summary>Where a sprite's image comes from.</summary>
public enum GanSpriteKind
{
    /// <summary>A fixed image, <see cref="GanSprite.Source"/>.</summary>
    Plain,
    /// <summary>The owner's head image.</summary>
    Head,
    /// <summary>The owner's body image, recoloured with the owner's colours.</summary>
    Body,
    /// <summary>The image of one of the owner's attributes.</summary>
    AttrSprite,
    /// <summary>The image in one of the owner's ani parameters.</summary>
    ParamSprite,
}
