using GClient.Npcs;
using GClient.Players;

namespace GClient.Rendering;

/// <summary>
/// One character's stop on the walk map's depth line: a world Y plus a
/// creation counter, so stops that share a Y keep age order.
/// </summary>
public readonly record struct CharacterDepth(
    float Y,
    int Seq,
    Player? Player = null,
    NpcEntity? Npc = null)
{
    /// <summary>
    /// Orders by Y, then by <see cref="Seq"/>.
    /// </summary>
    public static readonly IComparer<CharacterDepth> Comparer = Comparer<CharacterDepth>.Create((a, b) =>
    {
        // Lower Y sorts first. Equal Y falls back to Seq, so characters at the same Y keep a fixed
        // order from frame to frame.
        var byY = a.Y.CompareTo(b.Y);
        return byY != 0 ? byY : a.Seq.CompareTo(b.Seq);
    });
}
