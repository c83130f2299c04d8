using RalmeRen.Players;
using Microsoft.Xna.Framework;

namespace GClient.Players;

public sealed partial class PlayerManager
{
    /// <summary>
    /// The facing for a walk along <paramref name="direction"/> (y down): the dominant axis wins.
    /// On a diagonal the current facing stays when it is one of the two pressed directions;
    /// otherwise the horizontal one is taken.
    /// </summary>
    private static Direction FacingFrom(Vector2 direction, Direction current)
    {
        Direction horizontal = direction.X < 0 ? Direction.Left : Direction.Right;
        Direction vertical = direction.Y < 0 ? Direction.Up : Direction.Down;
        float ax = MathF.Abs(direction.X), ay = MathF.Abs(direction.Y);
        if (ax > ay) return horizontal;
        if (ay > ax) return vertical;
        return current == vertical ? vertical : horizontal;
    }
}
