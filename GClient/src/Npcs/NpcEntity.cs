using GClient.Animations;
using GClient.Audio;
using GClient.Networking;
using GClient.Rendering;
using GClient.Scripting;
using RalmeRen.Networking;
using RalmeRen.Npcs;
using RalmeRen.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Npcs;

/// <summary>
/// A live NPC on the client: owned by its level (despawn with the level) and mirroring one
/// server entity. Until the server gives it an animation/image it draws <see cref="Image"/>
/// (when set) or nothing; once an animation is played it becomes a proper two-tile animated
/// character using the same <see cref="AnimationPlayer"/> players do.
/// </summary>
public sealed class NpcEntity : ICharacterOwner
{
    /// <summary>
    /// Pixels per tile. Shapes and textures arrive in pixels, and dividing by this turns them into
    /// tiles, so a 32 px wide image is 2 tiles.
    /// </summary>
    private const int TileSize = 16;
    private const int CharacterSizeTiles = 2;

    public uint Id { get; }
    public string LevelName = "";

    /// <summary>Tile position of the NPC's top-left tile (the server's "NPC X/Y").</summary>
    public Vector2 Position;

    /// <summary>Render-only offset within <see cref="Position"/>'s tile (travel animation); always 0 for bodied NPCs.</summary>
    public Vector2 OriginTiles;

    /// <summary>The NPC's shape within the tile (pixels), as sent with the NPC part; see <see cref="TryGetShape"/>.</summary>
    public bool HasShape;
    public float ShapeX;
    public float ShapeY;
    public float ShapeW;
    public float ShapeH;

    /// <summary>Whether the NPC part marks this NPC as a light source.</summary>
    public bool IsLightSource;

    /// <summary>
    /// Drawing, the chat bubble, the name tag, the light and the collision rect all use this sum
    /// rather than Position alone.
    /// </summary>
    public Vector2 WorldPosition => Position + OriginTiles;
    public Direction Direction = Direction.Down;

    /// <summary>The NPC's follow queue; kept in sync with <see cref="Move"/> packets.</summary>
    public readonly NpcMoveQueue Move = new();

    // NPC appearance. An animation, when played, takes over rendering; otherwise the static
    // NPC image is drawn (see Draw).
    public string Image = "";
    public string Head = "";
    public string Body = "";
    public PlayerColors Colors = PlayerColors.Default;

    /// <summary>Whether a client NPC script has been attached.</summary>
    public bool HasClientScript;

    public bool ShowCharacter { get; private set; }
    public AnimationPlayer Animation { get; } = new();

    /// <summary>Name of the playing animation (replicated into the client scripting <c>Npc.Ani</c>).</summary>
    public string Ani { get; private set; } = "";

    private readonly ChatBubble _chatBubble = new();
    private readonly NameTag _nameTag = new() { Style = NickStyle.NpcDefault };
    public string Chat => _chatBubble.Text;
    public string Nick { get => _nameTag.Text; set => _nameTag.SetText(value); }
    public NickStyle NickStyle { get => _nameTag.Style; set => _nameTag.Style = value; }
    public bool Blocking = true;

    /// <summary>Optional per-NPC point light (enabled by a script), rendered by <see cref="LightingSystem"/>.</summary>
    public LightSettings Light { get; } = new();

    /// <summary>Point-light source in world tiles, at the centre of the NPC's shape
    /// (<see cref="ShapeX"/>/<see cref="ShapeY"/> from the NPC part row, else its image),
    /// else a torso height for bodied NPCs.</summary>
    public Vector2 LightCenterWorldTiles(GanManager gans)
    {
        bool hasShape = TryGetShape(gans, out float sx, out float sy, out float sw, out float sh);
        // A zero or negative size gives no usable centre, so it falls back the same way as having
        // no shape.
        if (hasShape && sw > 0 && sh > 0)
            return WorldPosition + new Vector2(sx + sw / 2f, sy + sh / 2f) / TileSize;
        // (1, 1) is the middle of the 2×2-tile character; an NPC without a body is lit from the
        // middle of its first tile.
        return WorldPosition + new Vector2(ShowCharacter ? 1f : 0.5f);
    }

    /// <summary>Per-NPC attributes, so a client script's <c>GetAttrString</c> works.</summary>
    public AttrSet Attributes { get; } = new();
    /// <summary>The script's current animation parameters; resolved lazily at draw time (<c>AniParams.Image</c>).</summary>
    public AniParams AniParams { get; set; } = AniParams.None;

    string ICharacterOwner.AttrImage(string name) => Attributes.ImageValue(name);
    string ICharacterOwner.AniParam(int slot) => AniParams.Image(slot);

    // ICharacterOwner (so AnimationPlayer can drive NPC animations and resolve layer values).
    Vector2 ICharacterOwner.Position => WorldPosition;
    Direction ICharacterOwner.Direction => Direction;
    string ICharacterOwner.Head => Head;
    string ICharacterOwner.Body => Body;
    PlayerColors ICharacterOwner.Colors => Colors;

    public NpcEntity(uint id)
    {
        Id = id;
        // Ani follows whatever the player actually starts, including the "idle" fallbacks below.
        Animation.AniChanged += (_, next) => Ani = next;
    }

    /// <summary>Enables the animated-character path for this NPC (cast/settings set it).</summary>
    public void EnableCharacter()
    {
        ShowCharacter = true;
        // This keeps an animation already chosen before the character was enabled, instead of
        // resetting it to idle.
        Animation.SetAni(Ani.Length > 0 ? Ani : "idle");
    }

    /// <summary>Applies a server animation change (also from a client script).</summary>
    public void SetAni(string name, string paramsJson)
    {
        // Params are re-parsed only when the JSON differs, so repeating the same params keeps the
        // existing instance.
        if (!AniParams.SameAs(paramsJson))
            AniParams = AniParams.From(paramsJson);
        // This does not set ShowCharacter, and Update and Draw drive the animation only after
        // EnableCharacter.
        Animation.SetAni(name.Length > 0 ? name : "idle");
    }
    /// <summary>
    /// The bubble starts at the current position; Update keeps it following the NPC afterwards.
    /// </summary>
    public void SetChat(string text) => _chatBubble.Show(text, WorldPosition);
    public void DetachChat()
    {
        _chatBubble.Detach();
        _nameTag.Detach();
    }

    /// <summary>Draws the NPC name above the head (drawn in the overlay pass, over other NPCs).</summary>
    public void DrawNameTag(SpriteBatch spriteBatch, GanManager gans)
    {
        if (Nick.Length == 0) return;

        // Bodied NPCs size the tag to the two-tile character; static (non-character) NPCs
        // size it to their image.
        if (!ShowCharacter && Image.Length > 0)
        {
            var tex = gans.GetTexture(Image, AssetCategory.Image);
            if (tex != null)
            {
                _nameTag.Draw(spriteBatch, WorldPosition, tex.Width / (float)TileSize, tex.Height / (float)TileSize);
                return;
            }
        }
        _nameTag.Draw(spriteBatch, WorldPosition, CharacterSizeTiles);
    }

    /// <summary>Places the chat bubble in screen space. Called each frame after the pan/zoom
    /// transform.</summary>
    public void PositionChat(Vector2 cameraOffsetPx, float zoom, GanManager gans) =>
        _chatBubble.UpdateScreenPosition(WorldPosition, WidthTiles(gans), cameraOffsetPx, zoom);

    public void Update(float deltaSeconds, GanManager gans, SoundManager sounds)
    {
        // Drive the sprite and chat timers even while off-camera: animation (and its speech) play
        // wherever the NPC is.
        _chatBubble.Update(deltaSeconds, WorldPosition, WidthTiles(gans));
        // Before EnableCharacter, the animation's timers and sounds do not advance.
        if (ShowCharacter)
            Animation.Update(deltaSeconds, gans, sounds, this);
    }

    public void Draw(SpriteBatch spriteBatch, GanManager gans)
    {
        if (ShowCharacter)
        {
            Animation.Draw(spriteBatch, gans, this);
            return;
        }
        // Until an animation is played, an NPC with an image draws it; otherwise nothing.
        if (Image.Length == 0) return;
        var tex = gans.GetTexture(Image, AssetCategory.Image);
        if (tex == null) return;
        // The image is drawn unscaled at its pixel position, with its top-left on the NPC's
        // top-left tile.
        spriteBatch.Draw(tex, WorldPosition * TileSize, Color.White);
    }

    /// <summary>The NPC's shape within the tile (pixels). The NPC part sends these; until
    /// then the whole image.</summary>
    public bool TryGetShape(GanManager gans, out float x, out float y, out float w, out float h)
    {
        // A shape sent by the server always wins over the image bounds, even when its size is
        // zero.
        if (HasShape) { x = ShapeX; y = ShapeY; w = ShapeW; h = ShapeH; return true; }
        if (Image.Length > 0)
        {
            var tex = gans.GetTexture(Image, AssetCategory.Image);
            // Until the texture is available, the image gives no shape, and callers use their
            // no-shape fallbacks.
            if (tex != null) { x = 0; y = 0; w = tex.Width; h = tex.Height; return true; }
        }
        x = y = w = h = 0;
        return false;
    }

    public (float X, float Y, float W, float H) BlockFootprint(GanManager gans)
    {
        bool hasShape = TryGetShape(gans, out float sx, out float sy, out float sw, out float sh);
        return NpcMoveQueue.BlockFootprint(ShowCharacter, hasShape, sx, sy, sw, sh);
    }

    /// <summary>World-space (tiles) collision rect; same model as players.</summary>
    public bool TryGetWorldBlockRect(GanManager gans, out (float X, float Y, float W, float H) rect)
    {
        bool hasShape = TryGetShape(gans, out float sx, out float sy, out float sw, out float sh);
        // A non-blocking NPC, or one with no footprint under NpcMoveQueue's rules, has no
        // collision rect.
        if (!NpcMoveQueue.TryGetBlockRect(Blocking, ShowCharacter, hasShape, sx, sy, sw, sh, out rect))
            return false;
        // NpcMoveQueue returns the rect relative to the NPC, and only its origin is shifted into
        // the world.
        rect = (WorldPosition.X + rect.X, WorldPosition.Y + rect.Y, rect.W, rect.H);
        return true;
    }

    private float WidthTiles(GanManager gans)
    {
        // The width follows the same sizing rule as DrawNameTag, so the bubble and the tag line
        // up.
        if (ShowCharacter)
            return CharacterSizeTiles;
        if (Image.Length > 0)
        {
            var tex = gans.GetTexture(Image, AssetCategory.Image);
            if (tex != null)
                return tex.Width / (float)TileSize;
        }
        return CharacterSizeTiles;
    }
}
