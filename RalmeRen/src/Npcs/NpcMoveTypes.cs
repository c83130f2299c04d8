namespace RalmeRen.Npcs;

/// <summary>Options of one NPC move; the five bits scripts pass as <c>options</c> and the server sends as a byte.</summary>
[Flags]
public enum NpcMoveOptions : byte
{
    None = 0,
    /// <summary>A relative move starts where the queued route ends.</summary>
    Append = 1,
    /// <summary>The segment is queued behind the route instead of replacing it.</summary>
    Cache = 2,
    /// <summary>Obstacles stop the move and report <see cref="NpcMoveEventKind.Blocked"/>.</summary>
    BlockCheck = 4,
    /// <summary>The finished event fires when the segment ends or is blocked.</summary>
    FinishedEvent = 8,
    /// <summary>The NPC faces the travel direction when the segment starts.</summary>
    ApplyDir = 16,
}

/// <summary>What happened to a move segment during one advance.</summary>
public enum NpcMoveEventKind
{
    Started,
    Moved,
    Blocked,
}
