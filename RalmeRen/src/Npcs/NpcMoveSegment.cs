namespace RalmeRen.Npcs;

// One leg of an NPC's walk: the target, how long the slide takes, its
// options, and whether it is a local move.
public readonly record struct NpcMoveSegment(
  float ToX,
  float ToY,
  float Duration,
  NpcMoveOptions Options,
  bool Local = false);
