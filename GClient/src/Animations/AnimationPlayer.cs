using RalmeRen.Animations;
using RalmeRen.Networking;
using RalmeRen.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Animations;

/// <summary>
/// One character's playback of its current animation. Setting the same animation again is
/// a no-op, except that a finished non-continuous animation restarts its clock; a different
/// name drops the loaded animation and starts from the first frame.
/// </summary>
public sealed class AnimationPlayer
{
    private const int TileSize = 16;
    private const string DefaultHeadImage = "head0.png";
    private const string DefaultBodyImage = "body.png";

    private GanData? _gan;
    /// <summary>
    /// GanManager.Version seen at the last fetch; when it changes, Update fetches the animation
    /// again.
    /// </summary>
    private int _ganVersion;
    private int _frame;
    private float _clock;
    private bool _finished;
    private bool _startSoundsFired;

    public event Action<string, string>? AniChanged;

    /// <summary>
    /// Resolves the name an animation falls back to when it ends before it is set.
    /// </summary>
    public Func<string, string>? ResolveAni { get; set; }

    public string AniName { get; private set; } = "";

    public AnimationPlayer()
    {
    }

    /// <summary>
    /// Same-named re-requests are dropped, unless the current animation is loaded and not
    /// continuous, in which case its clock restarts without rebuilding.
    /// </summary>
    public void SetAni(string name)
    {
        // Names compare ordinally and case-sensitively.
        if (name == AniName)
        {
            GanData? current = _gan;
            // A loaded non-continuous animation restarts from frame 0 whether or not it had
            // finished, and its start sounds fire again.
            if (current is not null && !current.Continuous) Reset();
            return;
        }

        string previous = AniName;
        AniName = name;
        _gan = null; // resolved lazily against GanManager on first Update
        Reset();
        // Raised after the reset with the previous and new names; previous is "" the first time.
        AniChanged?.Invoke(previous, name);
    }

    private void Reset()
    {
        _frame = 0;
        _clock = 0;
        _finished = false;
        _startSoundsFired = false;
    }

    /// <summary>
    /// Advances the animation clock by <paramref name="deltaSeconds"/>, looping or
    /// ending the current animation per its own loop / set-back-to settings.
    /// </summary>
    public void Update(float deltaSeconds, GanManager gans, Audio.SoundManager? sounds, ICharacterOwner owner)
    {
        // With no name set, nothing plays and no sounds fire.
        if (AniName.Length == 0) return;
        if (_gan is null || gans.Version != _ganVersion)
        {
            _gan = gans.Get(AniName);
            _ganVersion = gans.Version;
        }
        // A missing or frameless animation neither advances nor fires sounds.
        if (_gan is null || _gan.Frames.Count == 0) return;
        // A reload may bring fewer frames; the frame is clamped to the last one.
        if (_frame >= _gan.Frames.Count) _frame = _gan.Frames.Count - 1;

        // The displayed frame's sounds fire once when playback starts.
        if (!_startSoundsFired)
        {
            // Reset clears this flag, so every restart fires the start sounds again.
            _startSoundsFired = true;
            FireSounds(_gan.Frames[_frame], sounds, owner);
        }

        if (_finished) return;

        _clock += deltaSeconds;
        // A large delta can pass several frames in one call, firing each one's sounds. With 100 ms
        // frames, 0.25 s advances two frames and leaves 0.05 s.
        while (!_finished && _clock >= _gan.Frames[_frame].DurationMs / 1000f)
        {
            _clock -= _gan.Frames[_frame].DurationMs / 1000f;

            if (_frame + 1 < _gan.Frames.Count)
            {
                _frame++;
                FireSounds(_gan.Frames[_frame], sounds, owner);
            }
            else if (_gan.Loop)
            {
                _frame = 0;
                FireSounds(_gan.Frames[0], sounds, owner); // each iteration starts with its sounds too
            }
            else if (_gan.SetBackTo.Length > 0)
            {
                // If set-back-to names the current animation, SetAni only restarts it.
                SetAni(ResolveAni?.Invoke(_gan.SetBackTo) ?? _gan.SetBackTo);
                // Fetched now so the next Update need not fetch it again; leftover clock time is
                // discarded.
                _gan = gans.Get(AniName);
                _ganVersion = gans.Version;
                return; // the new animation starts fresh
            }
            else
            {
                _finished = true;
                _clock = 0; // finished animations hold their last pose, clock frozen
            }
        }
    }

    private static void FireSounds(GanFrame frame, Audio.SoundManager? sounds, ICharacterOwner owner)
    {
        if (sounds is null) return;
        foreach (GanSound sound in frame.Sounds)
            sounds.PlayAt(sound.File, owner.Position + new Vector2(sound.Dx, sound.Dy));
    }

    /// <summary>
    /// Draws the current frame's sprites for the owner's direction. Returns false when
    /// nothing was drawn.
    /// </summary>
    public bool Draw(SpriteBatch spriteBatch, GanManager gans, ICharacterOwner owner)
    {
        GanData? gan = _gan;
        if (gan is null || gan.Frames.Count == 0) return false;

        GanFrame frame = gan.Frames[Math.Min(_frame, gan.Frames.Count - 1)];
        // Single-direction animations always use Down; any index outside the frame falls back to
        // 0.
        int direction = gan.SingleDirection ? (int)Direction.Down : (int)owner.Direction;
        if (direction < 0 || direction >= frame.Directions.Length) direction = 0;

        // Placements are relative to the owner's position in pixels.
        Vector2 basePosition = owner.Position * TileSize;
        bool drawnAny = false;

        foreach (GanPlacement placement in frame.Directions[direction])
        {
            GanSprite sprite = gan.Sprites[placement.SpriteIndex];
            Texture2D? texture = ResolveTexture(gans, gan, sprite, owner);
            if (texture is null) continue;

            var source = new Rectangle((int)sprite.X, (int)sprite.Y, (int)sprite.Width, (int)sprite.Height);
            // The source rectangle must lie wholly inside the texture.
            if (!texture.Bounds.Contains(source)) continue; // source outside the texture: skipped

            var origin = new Vector2(sprite.Width / 2f, sprite.Height / 2f);
            var scale = new Vector2(placement.ScaleX, placement.ScaleY);
            // Sprites rotate and scale about their centre, so the scaled origin is added back. A
            // 32×16 sprite at scale 1 centres 16,8 past the placement point.
            Vector2 screen = basePosition + new Vector2(placement.X, placement.Y) + origin * scale;
            // All channels are multiplied by alpha; A = 128 gives about half strength.
            var tint = new Color(placement.R, placement.G, placement.B) * (placement.A / 255f);

            spriteBatch.Draw(texture, screen, source, tint,
                MathHelper.ToRadians(placement.RotationDeg), origin, scale, SpriteEffects.None, 0f);
            drawnAny = true;
        }

        return drawnAny;
    }

    private static Texture2D? ResolveTexture(GanManager gans, GanData gan, GanSprite sprite, ICharacterOwner owner)
    {
        switch (sprite.Kind)
        {
            case GanSpriteKind.Plain:
                return gans.GetTexture(sprite.Source, AssetCategory.Image);
            case GanSpriteKind.Head:
                // Fallback order is the owner's head, then the animation's default, then
                // "head0.png".
                return gans.GetTexture(FirstNonEmpty(owner.Head, gan.DefaultHead, DefaultHeadImage), AssetCategory.Head);
            case GanSpriteKind.Body:
                return gans.GetBodyTexture(FirstNonEmpty(owner.Body, gan.DefaultBody, DefaultBodyImage), owner.Colors);
            case GanSpriteKind.AttrSprite:
                // The sprite is skipped when the owner has no image for that attribute.
                return owner.AttrImage(sprite.AttrName) is { } attr ? gans.GetTexture(attr, AssetCategory.Image) : null;
            case GanSpriteKind.ParamSprite:
                return owner.AniParam(sprite.Param) is { } param ? gans.GetTexture(param, AssetCategory.Image) : null;
            default:
                // The set is static, so each unsupported kind is logged once across all players.
                if (LoggedUnresolvedKinds.Add(sprite.Kind))
                    Console.WriteLine($"[gani] sprite kind {sprite.Kind} not supported yet; skipped.");
                return null;
        }
    }

    /// <summary>
    /// A null or empty preferred value falls through to the fallbacks.
    /// </summary>
    private static string FirstNonEmpty(string? preferred, string fallback1, string fallback2)
        => preferred is { Length: > 0 } ? preferred : (fallback1.Length > 0 ? fallback1 : fallback2);

    private static readonly HashSet<GanSpriteKind> LoggedUnresolvedKinds = new();
}
