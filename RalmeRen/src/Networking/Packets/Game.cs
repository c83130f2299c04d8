/*
 * Defines the gameplay packets for players appearing, moving, changing looks, entering levels,
 * warping and leaving, and for projectiles being spawned and stopped. Each class pairs a fixed
 * `Id` with a `Serialize` that writes its fields in a set order and a `Deserialize` that reads
 * them back in that same order, so any change to one method must be mirrored in the other. The two
 * property packets begin with a `PlayerPropMask` byte and then carry only the fields whose bits
 * are set, in ascending bit order.
 */
using System;
using RalmeRen.Players;

namespace RalmeRen.Networking.Packets;

/// <summary>
/// Full snapshot of one player: all fourteen fields are always written, unlike the masked property
/// packets. Here `AniParamsJson` travels last, after `AttrsJson`, while the masked packets send it
/// right after `Ani`.
/// </summary>
public sealed class PlayerAddPacket : IPacket
{
    public PacketId Id => PacketId.PlayerAdd;

    public uint PlayerId;
    public string Name = "";
    public float X;
    public float Y;
    public Direction Direction;
    public string Chat = "";
    public string Ani = "";
    public string Head = "";
    public string Body = "";
    public string Nick = "";
    public NickStyle NickStyle = NickStyle.Default;
    public PlayerColors Colors = PlayerColors.Default;
    public string AttrsJson = "";
    public string AniParamsJson = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(PlayerId);
        writer.WriteString(Name);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        // `Direction` is narrowed to one byte, and `Deserialize` casts it back with no range
        // check, so any byte 0–255 becomes a `Direction` value, whether or not the enum names it.
        writer.WriteByte((byte)Direction);
        writer.WriteString(Chat);
        writer.WriteString(Ani);
        writer.WriteString(Head);
        writer.WriteString(Body);
        writer.WriteString(Nick);
        // `NickStyle` and `PlayerColors` write and read their own bytes. Their place between
        // `Nick` and `AttrsJson` must match in both methods, or every later field is misread.
        NickStyle.Write(writer);
        Colors.Write(writer);
        writer.WriteString(AttrsJson);
        writer.WriteString(AniParamsJson);
    }

    public void Deserialize(PacketReader reader)
    {
        PlayerId = reader.ReadUInt32();
        Name = reader.ReadString();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Direction = (Direction)reader.ReadByte();
        Chat = reader.ReadString();
        Ani = reader.ReadString();
        Head = reader.ReadString();
        Body = reader.ReadString();
        Nick = reader.ReadString();
        NickStyle = NickStyle.Read(reader);
        Colors = PlayerColors.Read(reader);
        AttrsJson = reader.ReadString();
        AniParamsJson = reader.ReadString();
    }
}

/// <summary>Flags describing which player properties a packet carries.</summary>
[Flags]
public enum PlayerPropMask : byte
{
    /// <summary>
    /// Each flag is one bit of a byte, so the enum has room for eight flags and bit 7 is unused.
    /// Masks combine: `Head | Nick` is 2 | 8 = 10.
    /// </summary>
    None  = 0,
    Ani   = 1 << 0,
    Head  = 1 << 1,
    Body  = 1 << 2,
    Nick  = 1 << 3,
    Colors = 1 << 4,
        Instanced = 1 << 5,
        NickStyle    = 1 << 6,
}

/// <summary>
/// Client asks the server to re-apply a subset of a player's properties.
/// </summary>
public sealed class PlayerPropsPacket : IPacket
{
    public PacketId Id => PacketId.PlayerProps;

    public PlayerPropMask Mask;
    public string Ani = "";
    public string AniParamsJson = "";
    public string Head = "";
    public string Body = "";
    public string Nick = "";
    public PlayerColors Colors = PlayerColors.Default;

    /// <summary>
    /// The mask byte goes first so the reader knows which fields follow. For example, `Mask = Ani |
    /// Colors` (1 | 16 = 17) writes 17, then `Ani`, `AniParamsJson`, and then the colors.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte((byte)Mask);
        // One `Ani` bit covers two strings, the animation name and its JSON parameters, and both
        // are read back together.
        if (Mask.HasFlag(PlayerPropMask.Ani))
        {
            writer.WriteString(Ani);
            writer.WriteString(AniParamsJson);
        }
        if (Mask.HasFlag(PlayerPropMask.Head))   writer.WriteString(Head);
        if (Mask.HasFlag(PlayerPropMask.Body))   writer.WriteString(Body);
        if (Mask.HasFlag(PlayerPropMask.Nick))   writer.WriteString(Nick);
        if (Mask.HasFlag(PlayerPropMask.Colors)) Colors.Write(writer);
    }

    /// <summary>
    /// Fields whose bit is clear are not touched, so they keep their previous values, or the
    /// initializer defaults on a fresh instance.
    /// </summary>
    public void Deserialize(PacketReader reader)
    {
        Mask = (PlayerPropMask)reader.ReadByte();
        if (Mask.HasFlag(PlayerPropMask.Ani))
        {
            Ani          = reader.ReadString();
            AniParamsJson = reader.ReadString();
        }
        if (Mask.HasFlag(PlayerPropMask.Head))  Head  = reader.ReadString();
        if (Mask.HasFlag(PlayerPropMask.Body))  Body  = reader.ReadString();
        if (Mask.HasFlag(PlayerPropMask.Nick))  Nick  = reader.ReadString();
        if (Mask.HasFlag(PlayerPropMask.Colors)) Colors = PlayerColors.Read(reader);
    }
}

/// <summary>Broadcast: which properties changed and their new values.</summary>
public sealed class PlayerPropsChangedPacket : IPacket
{
    public PacketId Id => PacketId.PlayerPropsChanged;

    public uint PlayerId;
    public PlayerPropMask Mask;
    public string Ani = "";
    public string AniParamsJson = "";
    public string Head = "";
    public string Body = "";
    public string Nick = "";
    public PlayerColors Colors = PlayerColors.Default;
    public bool Instanced;
    public NickStyle NickStyle = NickStyle.Default;

    /// <summary>
    /// The same layout as `PlayerPropsPacket`, with `PlayerId` in front and two more optional
    /// fields for the `Instanced` and `NickStyle` bits at the end.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(PlayerId);
        writer.WriteByte((byte)Mask);
        if (Mask.HasFlag(PlayerPropMask.Ani))
        {
            writer.WriteString(Ani);
            writer.WriteString(AniParamsJson);
        }
        if (Mask.HasFlag(PlayerPropMask.Head))   writer.WriteString(Head);
        if (Mask.HasFlag(PlayerPropMask.Body))   writer.WriteString(Body);
        if (Mask.HasFlag(PlayerPropMask.Nick))   writer.WriteString(Nick);
        if (Mask.HasFlag(PlayerPropMask.Colors)) Colors.Write(writer);
        // `Instanced` goes out as a single byte, 1 or 0. `Deserialize` treats any nonzero byte as
        // true.
        if (Mask.HasFlag(PlayerPropMask.Instanced)) writer.WriteByte((byte)(Instanced ? 1 : 0));
        if (Mask.HasFlag(PlayerPropMask.NickStyle)) NickStyle.Write(writer);
    }

    public void Deserialize(PacketReader reader)
    {
        PlayerId = reader.ReadUInt32();
        Mask     = (PlayerPropMask)reader.ReadByte();
        if (Mask.HasFlag(PlayerPropMask.Ani))
        {
            Ani          = reader.ReadString();
            AniParamsJson = reader.ReadString();
        }
        if (Mask.HasFlag(PlayerPropMask.Head))  Head  = reader.ReadString();
        if (Mask.HasFlag(PlayerPropMask.Body))  Body  = reader.ReadString();
        if (Mask.HasFlag(PlayerPropMask.Nick))  Nick  = reader.ReadString();
        if (Mask.HasFlag(PlayerPropMask.Colors)) Colors = PlayerColors.Read(reader);
        if (Mask.HasFlag(PlayerPropMask.Instanced)) Instanced = reader.ReadByte() != 0;
        if (Mask.HasFlag(PlayerPropMask.NickStyle)) NickStyle = NickStyle.Read(reader);
    }
}

/// <summary>
/// `X` and `Y` are always on the wire, even when `HasSpawn` is false. The flags byte comes before
/// the coordinates here.
/// </summary>
public sealed class PlayerEnterLevelPacket : IPacket
{
    public PacketId Id => PacketId.PlayerEnterLevel;

    /// <summary>Bit 0: the server arranged a spawn for this entry (X/Y valid).</summary>
    private const byte FlagHasSpawn = 1 << 0;

    public string LevelName = "";
    public bool HasSpawn;
    public float X;
    public float Y;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(LevelName);
        writer.WriteByte((byte)(HasSpawn ? FlagHasSpawn : 0));
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
    }

    public void Deserialize(PacketReader reader)
    {
        LevelName = reader.ReadString();
        byte flags = reader.ReadByte();
        // Only bit 0 is tested, so other bits in the flags byte are read and ignored.
        HasSpawn = (flags & FlagHasSpawn) != 0;
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
    }
}

public sealed class PlayerRemovePacket : IPacket
{
    public PacketId Id => PacketId.PlayerRemove;

    public uint PlayerId;

    public void Serialize(PacketWriter writer)
        => writer.WriteUInt32(PlayerId);

    public void Deserialize(PacketReader reader)
        => PlayerId = reader.ReadUInt32();
}

/// <summary>Server-initiated warp. The client reloads the level and re-enters.</summary>
public sealed class PlayerWarpPacket : IPacket
{
    /// <summary>Bit 0 of the flags byte: re-enter the level.</summary>
    public const byte FlagReenter = 1 << 0;

    public PacketId Id => PacketId.PlayerWarp;

    public string Level = "";
    public float X;
    public float Y;
    public bool Reenter;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Level);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        // The flags byte comes after the coordinates here, the reverse of
        // `PlayerEnterLevelPacket`. The two layouts cannot be shared.
        writer.WriteByte((byte)(Reenter ? FlagReenter : 0));
    }

    public void Deserialize(PacketReader reader)
    {
        Level = reader.ReadString();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        // Only the `FlagReenter` bit decides `Reenter`, and the rest of the byte is ignored.
        Reenter = (reader.ReadByte() & FlagReenter) != 0;
    }
}

public sealed class PlayerMovedPacket : IPacket
{
    public PacketId Id => PacketId.PlayerMoved;

    public uint PlayerId;
    public float X;
    public float Y;
    public Direction Direction;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(PlayerId);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteByte((byte)Direction);
    }

    public void Deserialize(PacketReader reader)
    {
        PlayerId = reader.ReadUInt32();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Direction = (Direction)reader.ReadByte();
    }
}

/// <summary>
/// The wire order differs from the field declaration order. The five floats follow `LevelName`, and
/// `Gan` and `DataJson` come last.
/// </summary>
public sealed class ProjectileAddPacket : IPacket
{
    public PacketId Id => PacketId.ProjectileAdd;

    public uint ProjectileId;
    public string LevelName = "";
    public string Gan = "";
    /// <summary>Arbitrary JSON payload.</summary>
    public string DataJson = "null";
    public float X;
    public float Y;
    public float Angle;
    public float Speed;
    public float Lifetime;

    /// <summary>
    /// Both methods follow this sequence: id, level, X, Y, angle, speed, lifetime, then the two
    /// strings.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(ProjectileId);
        writer.WriteString(LevelName);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteSingle(Angle);
        writer.WriteSingle(Speed);
        writer.WriteSingle(Lifetime);
        writer.WriteString(Gan);
        writer.WriteString(DataJson);
    }

    public void Deserialize(PacketReader reader)
    {
        ProjectileId = reader.ReadUInt32();
        LevelName    = reader.ReadString();
        X            = reader.ReadSingle();
        Y            = reader.ReadSingle();
        Angle        = reader.ReadSingle();
        Speed        = reader.ReadSingle();
        Lifetime     = reader.ReadSingle();
        Gan          = reader.ReadString();
        DataJson     = reader.ReadString();
    }
}

/// <summary>
/// Values 0–20 are distinct. The aliases below reuse numbers: `StrikeTile` is 1 like `CollideWall`,
/// `HitPlayer` is 2, and `HitNpc` is 3. A value therefore cannot tell an alias from its twin, and a
/// `switch` cannot have case labels for both.
/// </summary>
public enum ProjectileStopReason : byte
{
    Clean = 0,
    CollideWall = 1,
    CollidePlayer = 2,
    CollideNPC = 3,
    CollideBomb = 4,
    Die = 5,
    DieByBomb = 6,
    DieByExplode = 7,
    DieByCollideWall = 8,
    DieByWeapon = 9,
    DieByToWeapon = 10,
    DieByCharge = 11,
    DieByPlayer = 12,
    DieByMPGani = 13,
    DieByAni = 14,
    DieByWalls = 15,
    DieByNPC = 16,
    DieByDefault = 17,
    ForceDieByCollideWall = 18,
    ForceDie = 19,
    Invalid = 20,
    // Names the client reacts to: a wall or shield strike, or a hit on an NPC or a player.
    StrikeTile = CollideWall,
    HitPlayer = CollidePlayer,
    HitNpc = CollideNPC,
    /// <summary>
    /// `StrikeShield` is the only name past `Invalid` with a number of its own, 21.
    /// </summary>
    StrikeShield = 21
}

public sealed class ProjectileStopPacket : IPacket
{
    public PacketId Id => PacketId.ProjectileStop;
    public uint ProjectileId;
    public float X;
    public float Y;
    public ProjectileStopReason Reason;
    /// <summary>
    /// `HitId` is written for every `Reason`, including those with no hit target.
    /// </summary>
    public uint HitId;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(ProjectileId);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteByte((byte)Reason);
        writer.WriteUInt32(HitId);
    }
    public void Deserialize(PacketReader reader)
    {
        ProjectileId = reader.ReadUInt32();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Reason = (ProjectileStopReason)reader.ReadByte();
        HitId = reader.ReadUInt32();
    }

}
