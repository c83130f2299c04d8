using Microsoft.Xna.Framework;
using RalmeRen.Players;

namespace GClient.Animations;

/// <summary>
/// A character as the animation player sees it: where it stands, which way it faces, and what to
/// paint for the head, body, colour, attribute and parameter sprites.
/// </summary>
public interface ICharacterOwner
{
    /// <summary>World position in tiles, the top-left of the character.</summary>
    Vector2 Position { get; }
    Direction Direction { get; }
    string Head { get; }
    string Body { get; }
    PlayerColors Colors => PlayerColors.Default;
    /// <summary>The image of the named attribute, or null when the owner has none.</summary>
    string? AttrImage(string name) => null;
    /// <summary>The image in ani parameter <paramref name="slot"/> (0-based), or null.</summary>
    string? AniParam(int slot) => null;
}
