using GClient.Animations;
using GClient.Scripting;
using RalmeRen.Players;

namespace GClient.UI;

/// <summary>
/// A figure drawn on a GUI panel, with its own sprite, direction, attributes and
/// animation.
///
/// Each figure's appearance falls back, field by field, to the character it mirrors:
/// setting only a head keeps the mirrored character's body and colours.
/// </summary>
internal sealed class GuiActor : ICharacterOwner, System.IDisposable
{
    /// <summary>
    /// OffsetPx is divided by this to give tile units: (32, 8) px is (2, 0.5).
    /// </summary>
    private const int TileSize = 16;

    /// <summary>The render target the figure is painted into; null until built, and
    /// released again on dispose.</summary>
    public Microsoft.Xna.Framework.Graphics.RenderTarget2D? Target;

    public void Dispose()
    {
        Target?.Dispose();
        // Nulling makes a second Dispose a no-op and lets the target be built again.
        Target = null;
    }

    public GuiActor() { Animation.SetAni("idle"); }

    /// <summary>Look overrides.  Null defers to the mirrored character.</summary>
    public string? Head;
    public string? Body;
    public PlayerColors? Colors;

    /// <summary>
    /// Fallback order is own value, then mirror, then an empty string or the default colours.
    /// </summary>
    public string EffectiveHead => Head ?? Mirror?.Head ?? "";
    public string EffectiveBody => Body ?? Mirror?.Body ?? "";
    public PlayerColors EffectiveColors => Colors ?? Mirror?.Colors ?? PlayerColors.Default;

    public bool HasMirror;
    /// <summary>True when the mirrored entity is an npc rather than a player.</summary>
    public bool MirrorIsNpc;
    public uint MirrorId;
    public ICharacterOwner? Mirror;

    /// <summary>The figure's own position offset, in pixels.</summary>
    public Microsoft.Xna.Framework.Vector2 OffsetPx = Microsoft.Xna.Framework.Vector2.Zero;

    /// <summary>
    /// A name present here hides the mirror's attribute of that name, whatever its value.
    /// </summary>
    public AttrSet Attributes { get; } = new();
    public Scripting.AniParams AniParams = Scripting.AniParams.None;
    public AnimationPlayer Animation { get; } = new();
    public Direction Direction = Direction.Down;

    Microsoft.Xna.Framework.Vector2 ICharacterOwner.Position => OffsetPx / TileSize;
    Direction ICharacterOwner.Direction => Direction;
    string ICharacterOwner.Head => EffectiveHead;
    string ICharacterOwner.Body => EffectiveBody;
    PlayerColors ICharacterOwner.Colors => EffectiveColors;

    /// <summary>Attributes fall back to the mirrored character's.</summary>
    string? ICharacterOwner.AttrImage(string name) =>
        Attributes.Values.ContainsKey(name) ? Attributes.ImageValue(name) : Mirror?.AttrImage(name);

    /// <summary>
    /// Animation parameters come only from the figure, with no mirror fallback.
    /// </summary>
    string ICharacterOwner.AniParam(int slot) => AniParams.Image(slot);

    /// <summary>Empties the figure back to a bare rig.</summary>
    public void Reset()
    {
        Animation.SetAni("idle");
        Head = null; Body = null; Colors = null;
        Direction = Direction.Down;
        OffsetPx = Microsoft.Xna.Framework.Vector2.Zero;
        Attributes.Load("", "gui actor");
        AniParams = Scripting.AniParams.None;
        HasMirror = false;
        // With Mirror cleared, the look falls back to an empty head and body and the default
        // colours.
        Mirror = null;
    }
}
