namespace RalmeRen.Networking.Packets;

/// <summary>How a server-driven NPC move joins the queue; one byte on the wire.</summary>
public enum NpcMoveMode : byte
{
    /// <summary>Replace the queued route.</summary>
    Start = 0,
    Enqueue = 1,
}

/// <summary>
/// Which properties an NPC_PROPS_CHANGED carries, in serialization order. The bit positions are
/// part of the wire protocol.
/// </summary>
[Flags]
public enum NpcPropMask : ushort
{
    None = 0,
    X = 1 << 0,
    Y = 1 << 1,
    Image = 1 << 2,
    Chat = 1 << 3,
    Head = 1 << 4,
    Body = 1 << 5,
    Ani = 1 << 6,
    ShowCharacter = 1 << 7,
    Shape = 1 << 8,
    Colors = 1 << 9,
    Dir = 1 << 10,
    Blocking = 1 << 11,
    Nick = 1 << 12,
    NickStyle = 1 << 13,
}
