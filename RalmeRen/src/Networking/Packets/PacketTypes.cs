namespace RalmeRen.Networking.Packets;

/// <summary>
/// Weapon flags, one byte on the wire. <see cref="Default"/> (no flag) marks an ordinary game
/// weapon; any other flag hands the weapon to the system scripts.
/// </summary>
[Flags]
public enum WeaponFlags : byte
{
    None = 0,
    Default = None,
    /// <summary>A system script, unloaded when the client leaves the login server.</summary>
    System = 1,
    /// <summary>A system script that stays loaded after the client leaves the login server.</summary>
    Persistent = 2,
}

/// <summary>What an RC_SCRIPT_RELOAD reloads; one byte on the wire.</summary>
public enum RcScriptReloadKind : byte
{
    All = 0,
    Weapons = 1,
    Classes = 2,
    Lib = 3,
    Scripts = 4,
}

/// <summary>The kind of program that logs in; only game clients keep collections.</summary>
public enum ClientType : byte
{
    Game = 0,
    /// <summary>A remote-control (staff) client.</summary>
    Rc = 1,
}

/// <summary>Whether a CLASS_JOIN / CLASS_LEAVE concerns an NPC or a weapon.</summary>
public enum ClassTargetKind : byte
{
    Npc = 0,
    Weapon = 1,
}

/// <summary>One per-key operation of a COLLECTION_DELTA; <see cref="Kind"/> is a <see cref="CollectionOpKind"/>.</summary>
public sealed class CollectionOp
{
    public byte Kind;
    public string Key = "";
    /// <summary>The record (put) or the top-level fields to merge (patch); empty for a delete.</summary>
    public string Json = "";
}

/// <summary>
/// Values of <see cref="CollectionOp.Kind"/>, shared with the client script prelude
/// (1 = patch, 2 = delete, anything else = put). Constants, because Kind is a byte.
/// </summary>
public static class CollectionOpKind
{
    public const byte Put = 0;
    public const byte Upsert = Put;
    public const byte Patch = 1;
    public const byte Delete = 2;
    public const byte Remove = Delete;
}

/// <summary>Scopes of a <see cref="PlayerFlagPacket"/>: the client and client.r namespaces.</summary>
public static class FlagMessageClient
{
    public const byte Client = PlayerFlagPacket.ScopeClient;
    public const byte ClientR = PlayerFlagPacket.ScopeClientR;
}

/// <summary>Sanitising of chat lines, the same on client and server.</summary>
public static class ChatText
{
    /// <summary>Null becomes empty; control characters (line breaks, tabs...) become spaces; the ends are trimmed.</summary>
    public static string Sanitize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (char.IsControl(chars[i])) chars[i] = ' ';
        return new string(chars).Trim();
    }
}
