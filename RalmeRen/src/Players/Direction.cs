namespace RalmeRen.Players;

/// <summary>
/// Facing of a player, NPC or projectile. Travels as one byte and indexes the gani directions and
/// the scripts' <c>['up', 'left', 'down', 'right']</c>, so the values are fixed.
/// </summary>
public enum Direction : byte
{
    Up = 0,
    Left = 1,
    Down = 2,
    Right = 3,
}
