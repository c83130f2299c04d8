/*
 * Replicates NPC state to clients and carries NPC actions in both directions. It covers a full
 * add, single-attribute changes, masked partial property updates, triggers, removal, and the start
 * and stop of NPC movement. NpcAddPacket carries every field, while NpcPropsChangedPacket carries
 * only those its mask names. Most of these packets identify the NPC by a uint NpcId, but
 * NpcTriggerActionPacket identifies it by position. Two parts of the layout are optional, the
 * shape rectangle and the masked fields, and each appears on the wire only when its flag is set,
 * so reader and writer must test the same flags in the same order.
 */
using System;
using System.Collections.Generic;
using RalmeRen.Players;

namespace RalmeRen.Networking.Packets;

/// <summary>Server → client. Replicates an NPC's full state to a newly-arrived or
/// interested player. <see cref="Blocking"/> tells the client whether other
/// entities collide with this NPC.</summary>
public sealed class NpcAddPacket : IPacket
{
    /// <summary>
    /// This is the same uint key carried by the Attr, PropsChanged, Remove, TriggerClient, Move and
    /// MoveStop packets.
    /// </summary>
    public uint NpcId;
    public string LevelName = "";
    public float X, Y;
    public string Image = "";
    public string Chat = "";
    public string Head = "", Body = "";
    /// <summary>
    /// Ani and AniParamsJson are always written together as a consecutive pair.
    /// </summary>
    public string Ani = "", AniParamsJson = "";
    public string Nick = "";
    /// <summary>
    /// NickStyle and Colors serialize themselves through their own Write and Read methods, in the
    /// position fixed here.
    /// </summary>
    public NickStyle NickStyle = NickStyle.NpcDefault;
    public PlayerColors Colors = PlayerColors.Default;
    public bool ShowCharacter;
    public bool Blocking = true;
    public bool HasShape;
    public float ShapeX, ShapeY, ShapeW, ShapeH;
    public string ClientJs = "";
    public List<string> JoinedClasses = new();
    /// <summary>Snapshot of every attribute currently set on the NPC. Empty
    /// string == no attrs (the typical case). Encoded as a JSON object.</summary>
    public string AttrsJson = "";

    public PacketId Id => PacketId.NpcAdd;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(NpcId);
        writer.WriteString(LevelName);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteString(Image);
        writer.WriteString(Chat);
        writer.WriteString(Head);
        writer.WriteString(Body);
        writer.WriteString(Ani);
        writer.WriteString(AniParamsJson);
        writer.WriteString(Nick);
        NickStyle.Write(writer);
        Colors.Write(writer);
        writer.WriteBool(ShowCharacter);
        writer.WriteBool(Blocking);
        writer.WriteBool(HasShape);
        // When HasShape is false the four shape floats are left out entirely. The reader skips
        // them too, so the Shape fields keep their current values, which are zero on a fresh
        // instance.
        if (HasShape)
        {
            writer.WriteSingle(ShapeX);
            writer.WriteSingle(ShapeY);
            writer.WriteSingle(ShapeW);
            writer.WriteSingle(ShapeH);
        }
        writer.WriteString(ClientJs);
        // The class count is a UInt16, unlike the varint counts used elsewhere, so the reader
        // below must read a UInt16 as well.
        writer.WriteUInt16((ushort)JoinedClasses.Count);
        foreach (var c in JoinedClasses) writer.WriteString(c);
        writer.WriteString(AttrsJson);
    }

    public void Deserialize(PacketReader reader)
    {
        NpcId = reader.ReadUInt32();
        LevelName = reader.ReadString();
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Image = reader.ReadString();
        Chat = reader.ReadString();
        Head = reader.ReadString();
        Body = reader.ReadString();
        Ani = reader.ReadString();
        AniParamsJson = reader.ReadString();
        Nick = reader.ReadString();
        NickStyle = NickStyle.Read(reader);
        Colors = PlayerColors.Read(reader);
        ShowCharacter = reader.ReadBool();
        Blocking = reader.ReadBool();
        HasShape = reader.ReadBool();
        if (HasShape)
        {
            ShapeX = reader.ReadSingle();
            ShapeY = reader.ReadSingle();
            ShapeW = reader.ReadSingle();
            ShapeH = reader.ReadSingle();
        }
        ClientJs = reader.ReadString();
        var count = reader.ReadUInt16();
        // The list is pre-sized to the count that was read; a count of 0 gives an empty list.
        JoinedClasses = new List<string>(count);
        for (var i = 0; i < count; i++) JoinedClasses.Add(reader.ReadString());
        AttrsJson = reader.ReadString();
    }
}

/// <summary>Bidirectional. Carries a single attribute change of an NPC.</summary>
public sealed class NpcAttrPacket : IPacket
{
    public uint NpcId;
    public string Name = "";
    public string ValueJson = "";

    public PacketId Id => PacketId.NpcAttr;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(NpcId);
        writer.WriteString(Name);
        writer.WriteString(ValueJson);
    }

    public void Deserialize(PacketReader reader)
    {
        NpcId = reader.ReadUInt32();
        Name = reader.ReadString();
        ValueJson = reader.ReadString();
    }
}

/// <summary>Partial update of an NpcRec. <see cref="Mask"/> tells which
/// fields follow; unset fields keep their previous value.</summary>
public sealed class NpcPropsChangedPacket : IPacket
{
    public uint NpcId;
    /// <summary>
    /// Mask is sent as a UInt16, and each flag that is set adds its field or fields to the wire.
    /// </summary>
    public NpcPropMask Mask;
    public float X, Y;
    public string Image = "";
    public string Chat = "";
    public string Head = "", Body = "";
    public string Ani = "", AniParamsJson = "";
    public PlayerColors Colors = PlayerColors.Default;
    public Direction Dir = Direction.Down;
    public bool ShowCharacter;
    public bool Blocking = true;
    public float ShapeX, ShapeY, ShapeW, ShapeH;
    public string Nick = "";
    public NickStyle NickStyle = NickStyle.NpcDefault;

    public PacketId Id => PacketId.NpcPropsChanged;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(NpcId);
        writer.WriteUInt16((ushort)Mask);
        // The order of these checks sets the layout, not the bit values of the flags. For example,
        // with Mask = X | Chat the packet is the id, the mask, one float, then one string.
        if (Mask.HasFlag(NpcPropMask.X)) writer.WriteSingle(X);
        if (Mask.HasFlag(NpcPropMask.Y)) writer.WriteSingle(Y);
        if (Mask.HasFlag(NpcPropMask.Image)) writer.WriteString(Image);
        if (Mask.HasFlag(NpcPropMask.Chat)) writer.WriteString(Chat);
        if (Mask.HasFlag(NpcPropMask.Head)) writer.WriteString(Head);
        if (Mask.HasFlag(NpcPropMask.Body)) writer.WriteString(Body);
        // A single Ani flag covers two strings, the animation and its parameters.
        if (Mask.HasFlag(NpcPropMask.Ani))
        {
            writer.WriteString(Ani);
            writer.WriteString(AniParamsJson);
        }
        if (Mask.HasFlag(NpcPropMask.ShowCharacter)) writer.WriteBool(ShowCharacter);
        // A single Shape flag covers all four rectangle floats.
        if (Mask.HasFlag(NpcPropMask.Shape))
        {
            writer.WriteSingle(ShapeX);
            writer.WriteSingle(ShapeY);
            writer.WriteSingle(ShapeW);
            writer.WriteSingle(ShapeH);
        }
        if (Mask.HasFlag(NpcPropMask.Colors)) Colors.Write(writer);
        if (Mask.HasFlag(NpcPropMask.Dir)) writer.WriteByte((byte)Dir);
        if (Mask.HasFlag(NpcPropMask.Blocking)) writer.WriteBool(Blocking);
        if (Mask.HasFlag(NpcPropMask.Nick)) writer.WriteString(Nick);
        if (Mask.HasFlag(NpcPropMask.NickStyle)) NickStyle.Write(writer);
    }

    public void Deserialize(PacketReader reader)
    {
        NpcId = reader.ReadUInt32();
        // Fields whose flag is clear are never touched. On a fresh instance they keep their
        // initializers (Blocking true, Dir Down, Colors Default), so consumers must check Mask
        // before using a field.
        Mask = (NpcPropMask)reader.ReadUInt16();
        if (Mask.HasFlag(NpcPropMask.X)) X = reader.ReadSingle();
        if (Mask.HasFlag(NpcPropMask.Y)) Y = reader.ReadSingle();
        if (Mask.HasFlag(NpcPropMask.Image)) Image = reader.ReadString();
        if (Mask.HasFlag(NpcPropMask.Chat)) Chat = reader.ReadString();
        if (Mask.HasFlag(NpcPropMask.Head)) Head = reader.ReadString();
        if (Mask.HasFlag(NpcPropMask.Body)) Body = reader.ReadString();
        if (Mask.HasFlag(NpcPropMask.Ani))
        {
            Ani = reader.ReadString();
            AniParamsJson = reader.ReadString();
        }
        if (Mask.HasFlag(NpcPropMask.ShowCharacter)) ShowCharacter = reader.ReadBool();
        if (Mask.HasFlag(NpcPropMask.Shape))
        {
            ShapeX = reader.ReadSingle();
            ShapeY = reader.ReadSingle();
            ShapeW = reader.ReadSingle();
            ShapeH = reader.ReadSingle();
        }
        if (Mask.HasFlag(NpcPropMask.Colors)) Colors = PlayerColors.Read(reader);
        // The mask keeps only the low two bits, so any byte decodes to a value from 0 to 3. For
        // example, 6 (0b110) becomes 2.
        if (Mask.HasFlag(NpcPropMask.Dir)) Dir = (Direction)(reader.ReadByte() & 0b11);
        if (Mask.HasFlag(NpcPropMask.Blocking)) Blocking = reader.ReadBool();
        if (Mask.HasFlag(NpcPropMask.Nick)) Nick = reader.ReadString();
        if (Mask.HasFlag(NpcPropMask.NickStyle)) NickStyle = Players.NickStyle.Read(reader);
    }
}

/// <summary>Client → server: "the local player just stepped on this NPC instance." The
/// position identifies which instance.</summary>
public sealed class NpcTriggerActionPacket : IPacket
{
    public float X, Y;
    public string Action = "";
    public string ParamsJson = "";

    public PacketId Id => PacketId.NpcTriggerAction;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
        writer.WriteString(Action);
        writer.WriteString(ParamsJson);
    }

    public void Deserialize(PacketReader reader)
    {
        X = reader.ReadSingle();
        Y = reader.ReadSingle();
        Action = reader.ReadString();
        ParamsJson = reader.ReadString();
    }
}

/// <summary>Server → client. The NPC is gone from the level — destroyed or the player
/// moved off. The client removes it from its local list and draws it no longer.</summary>
public sealed class NpcRemovePacket : IPacket
{
    public uint NpcId;

    public PacketId Id => PacketId.NpcRemove;

    public void Serialize(PacketWriter writer) => writer.WriteUInt32(NpcId);

    public void Deserialize(PacketReader reader) => NpcId = reader.ReadUInt32();
}

/// <summary>Server → client. Asks the player to fire a client-namespace trigger on
/// the named NPC (<c>this</c> = that NPC). The client must already have the
/// NPC in scope — i.e. it's on the same level.</summary>
public sealed class NpcTriggerClientPacket : IPacket
{
    /// <summary>
    /// NpcId picks which NPC the client-namespace trigger runs on. Action and ParamsJson follow it
    /// in the same order on both sides.
    /// </summary>
    public uint NpcId;
    public string Action = "";
    public string ParamsJson = "";

    public PacketId Id => PacketId.NpcTriggerClient;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(NpcId);
        writer.WriteString(Action);
        writer.WriteString(ParamsJson);
    }

    public void Deserialize(PacketReader reader)
    {
        NpcId = reader.ReadUInt32();
        Action = reader.ReadString();
        ParamsJson = reader.ReadString();
    }
}

/// <summary>
/// Layout: NpcId, a Mode byte, the target ToX and ToY, Duration, and an Options byte.
/// </summary>
public sealed class NpcMovePacket : IPacket
{
    public uint NpcId;
    public NpcMoveMode Mode;
    public float ToX, ToY;
    public float Duration;
    public RalmeRen.Npcs.NpcMoveOptions Options;

    public PacketId Id => PacketId.NpcMove;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(NpcId);
        // Mode is narrowed to one byte on write and cast straight back on read.
        writer.WriteByte((byte)Mode);
        writer.WriteSingle(ToX);
        writer.WriteSingle(ToY);
        writer.WriteSingle(Duration);
        // Only the low eight bits of Options go on the wire, because it is cast to a byte.
        writer.WriteByte((byte)Options);
    }
    public void Deserialize(PacketReader reader)
    {
        NpcId    = reader.ReadUInt32();
        Mode     = (NpcMoveMode)reader.ReadByte();
        ToX      = reader.ReadSingle();
        ToY      = reader.ReadSingle();
        Duration = reader.ReadSingle();
        Options  = (RalmeRen.Npcs.NpcMoveOptions)reader.ReadByte();
    }
}

/// <summary>
/// Uses the same NpcId key as NpcMovePacket and carries the position the NPC ends at.
/// </summary>
public sealed class NpcMoveStopPacket : IPacket
{
    public uint NpcId;
    public float X, Y;   // snapped on arrival

    public PacketId Id => PacketId.NpcMoveStop;

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(NpcId);
        writer.WriteSingle(X);
        writer.WriteSingle(Y);
    }
    public void Deserialize(PacketReader reader)
    {
        NpcId = reader.ReadUInt32();
        X     = reader.ReadSingle();
        Y     = reader.ReadSingle();
    }
}
