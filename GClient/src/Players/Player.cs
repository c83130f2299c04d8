using GClient.Animations;
using GClient.Audio;
using GClient.Rendering;
using GClient.Scripting;
using RalmeRen.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Players;

/// <summary>One player — the local user's, or a remote one mirrored from
/// the server.
/// <para>Animation state lives in <see cref="Animation"/>: the local player
/// sets `walk`/`idle` from its own movement and sends the ani name; remotes
/// receive it and play it locally.</para>
/// <para>Chat shows a speech bubble above the player.</para></summary>
public class Player
    : ICharacterOwner
{
    /// <summary>Walk speed in tiles per second.</summary>
    public const float Speed = 6f;

    /// <summary>Player footprint in tiles (2×2): clamping and the blocking
    /// test use the foot area.</summary>
    public const int SizeTiles = 2;

    /// <summary>Pixels per tile.</summary>
    private const int TileSize = 16;

    /// <summary>World position, in tiles.</summary>
    public Vector2 Position;

    public uint PlayerId { get; set; }
    public string Name { get; set; } = "";
    public string Nick { get; set; } = "";

    /// <summary>The nick tag's styling.</summary>
    public NickStyle NickStyle
    {
        get => _nameTag.Style;
        set => _nameTag.Style = value;
    }

    public Direction Direction = Direction.Down;
    public string Ani { get; private set; } = "";
    public string Head = "";
    public string Body = "";
    public PlayerColors Colors = PlayerColors.Default;

    // ---------------------------------------------------------- characters

    /// <summary>True for the local player.</summary>
    public bool IsLocal { get; }

    /// <summary>This player's attributes.</summary>
    public AttrSet Attributes { get; } = new();

    /// <summary>Script parameters of the current `ani`.</summary>
    public AniParams AniParams { get; set; } = AniParams.None;

    /// <summary>The animation state of this player.</summary>
    public AnimationPlayer Animation { get; } = new();

    /// <summary>The attribute map, name → JSON.</summary>
    public IReadOnlyDictionary<string, string> Attrs => Attributes.Values;

    /// <summary>Bumps on every change, so players can skip no-op hook
    /// calls.</summary>
    public int AttrsVersion => Attributes.Version;

    /// <summary>All attributes as one JSON object.</summary>
    public string AttrsJson => Attributes.Json;

    /// <summary>Sets (JSON) or clears (null) one attribute locally.</summary>
    public void SetAttr(string name, string json) => Attributes.Set(name, json);

    /// <summary>Replaces the whole set from an `attrs` sync payload.</summary>
    public void LoadAttrs(string objectJson) => Attributes.Load(objectJson, Name);

    public string Chat => _chatBubble.Text;

    /// <summary>Seconds the local player shows their own nick after
    /// <see cref="ShowNameTag"/>; afterwards it is hidden. Other players'
    /// tags are unaffected.</summary>
    public const float OwnNameTagSeconds = 5f;
    /// <summary>
    /// Starts at 0, so the local player's own nick stays hidden until ShowNameTag is first called;
    /// it counts down by frame time and may go below zero.
    /// </summary>
    private float _ownNameTagLeft;

    private readonly ChatBubble _chatBubble = new();
    private readonly NameTag _nameTag = new();

    /// <summary>
    /// Ani is never assigned directly; the AniChanged handler below is its only writer.
    /// </summary>
    public Player(bool isLocal, Vector2 position)
    {
        IsLocal = isLocal;
        Position = position;

        // Keep the shared Ani field in step with this player's animation.
        // AniParams are carried by the sync packets themselves, so they're
        // left alone here.
        Animation.AniChanged += (_, next) => Ani = next;
    }

    public void SetChat(string text)
    {
        // The bubble starts at the current position; Update keeps it following the player each
        // frame.
        _chatBubble.Show(text, Position);
    }

    /// <summary>Shows the local player's own nick for
    /// <see cref="OwnNameTagSeconds"/>.</summary>
    public void ShowNameTag() => _ownNameTagLeft = OwnNameTagSeconds;

    /// <summary>Detaches the overlays (on logout / removal).</summary>
    public void DetachOverlays()
    {
        _chatBubble.Detach();
        _nameTag.Detach();
    }

    /// <summary>Pins this player's overlay widgets to their screen positions
    /// for the current camera. Called once per frame after <c>Gum.Update</c>,
    /// which resets a widget's X/Y, so a position set any earlier in the same
    /// frame won't stick.</summary>
    public void PositionOverlays(Vector2 cameraOffsetPx, float zoom)
    {
        // Only the chat bubble is a positioned widget; the nick tag is drawn with the SpriteBatch
        // in DrawNameTag and needs no pinning.
        _chatBubble.UpdateScreenPosition(Position, 2f, cameraOffsetPx, zoom);
    }

    /// <summary>Draws this player's nick tag. Separate from
    /// <see cref="Draw"/> so nicknames render on a layer above the
    /// players.</summary>
    public void DrawNameTag(SpriteBatch spriteBatch) => _nameTag.Draw(spriteBatch, Position, 2f);

    public void Update(float deltaSeconds, GanManager gans, SoundManager sounds)
    {
        _chatBubble.Update(deltaSeconds, Position, 2f);
        // The countdown runs only for the local player, so remote tags never hide.
        if (IsLocal && _ownNameTagLeft > 0f)
            _ownNameTagLeft -= deltaSeconds;
        // Local: empty once the timer is used up. Otherwise the nick, falling back to the login
        // name when the nick is empty.
        _nameTag.SetText(IsLocal && _ownNameTagLeft <= 0f ? "" : Nick.Length > 0 ? Nick : Name);

        // Passing this lets the animation read head, body, colors, attributes and ani params
        // through the ICharacterOwner members below.
        Animation.Update(deltaSeconds, gans, sounds, this);
    }

    public void Draw(SpriteBatch spriteBatch, GanManager gans)
    {
        Animation.Draw(spriteBatch, gans, this);
    }

    // ----------------------------------------------------------- ICharacterOwner

    Vector2 ICharacterOwner.Position => Position;

    Direction ICharacterOwner.Direction => Direction;

    string ICharacterOwner.Head => Head;

    string ICharacterOwner.Body => Body;

    PlayerColors ICharacterOwner.Colors => Colors;

    /// <summary>
    /// Attribute images and ani params are looked up per name or slot on demand, so a sync that
    /// replaces them takes effect on the next draw.
    /// </summary>
    string ICharacterOwner.AttrImage(string name) => Attributes.ImageValue(name);

    string ICharacterOwner.AniParam(int slot) => AniParams.Image(slot);
}
