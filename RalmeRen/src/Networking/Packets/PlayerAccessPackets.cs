using System.Collections.Generic;

namespace RalmeRen.Networking.Packets;

/// <summary>
/// RC_PLAYER_ATTRS_GET — ask for one account's attribute panel.
/// </summary>
public sealed class RcPlayerAttrsGetPacket : IPacket
{
    public PacketId Id => PacketId.RcPlayerAttrsGet;

    public string Account = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Account);
    public void Deserialize(PacketReader reader) => Account = reader.ReadString();
}

/// <summary>
/// RC_PLAYER_ATTRS_DATA — the attribute panel: the account's attributes as
/// JSON, and whether the account is currently online.
/// </summary>
public sealed class RcPlayerAttrsDataPacket : IPacket
{
    public PacketId Id => PacketId.RcPlayerAttrsData;

    public string Account = "";
    public bool Online;
    public string Json = "";

    /// <summary>
    /// Wire order is account, online flag, JSON. The bool sits between the two strings, so moving
    /// it on one side breaks the other.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Account);
        writer.WriteBool(Online);
        writer.WriteString(Json);
    }

    public void Deserialize(PacketReader reader)
    {
        Account = reader.ReadString();
        Online = reader.ReadBool();
        Json = reader.ReadString();
    }
}

/// <summary>
/// RC_PLAYER_ATTRS_SET — one attribute edit for an account, as JSON.
/// </summary>
public sealed class RcPlayerAttrsSetPacket : IPacket
{
    public PacketId Id => PacketId.RcPlayerAttrsSet;

    public string Account = "";
    public string Json = "";

    /// <summary>
    /// This carries a single edit, not the whole panel. Account comes first so the JSON is applied
    /// to the named account.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Account);
        writer.WriteString(Json);
    }

    public void Deserialize(PacketReader reader)
    {
        Account = reader.ReadString();
        Json = reader.ReadString();
    }
}

/// <summary>
/// RC_ACCOUNT_RIGHTS_GET — ask for one account's rights and folder grants.
/// </summary>
public sealed class RcAccountRightsGetPacket : IPacket
{
    public PacketId Id => PacketId.RcAccountRightsGet;

    public string Account = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Account);
    public void Deserialize(PacketReader reader) => Account = reader.ReadString();
}

/// <summary>
/// RC_ACCOUNT_RIGHTS_DATA — the account's right names with their granted
/// state and its raw folder record lines.
/// </summary>
public sealed class RcAccountRightsDataPacket : IPacket
{
    public PacketId Id => PacketId.RcAccountRightsData;

    public string Account = "";
    public bool HasRecord; // false: no account record at all
    public List<(string Name, bool Granted)> Rights = new(); // account right rows, effective values
    public List<string> FolderLines = new(); // raw folder record lines, as written

    /// <summary>
    /// Layout is account, record flag, a varint count of name/granted pairs, then a varint count of
    /// folder lines. Both lists are written even when HasRecord is false, each costing at least a
    /// zero count.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Account);
        writer.WriteBool(HasRecord);

        writer.WriteVarInt(Rights.Count);

        foreach ((string name, bool granted) in Rights)
        {
            writer.WriteString(name);
            writer.WriteBool(granted);
        }

        writer.WriteVarInt(FolderLines.Count);

        foreach (string line in FolderLines)
            writer.WriteString(line);
    }

    public void Deserialize(PacketReader reader)
    {
        Account = reader.ReadString();
        HasRecord = reader.ReadBool();

        int rightsCount = reader.ReadVarInt();
        Rights = new List<(string, bool)>(rightsCount);

        // The name is read before the flag. Tuple elements evaluate left to right, which matches
        // the write order.
        for (int i = 0; i < rightsCount; i++)
            Rights.Add((reader.ReadString(), reader.ReadBool()));

        int folderCount = reader.ReadVarInt();
        FolderLines = new List<string>(folderCount);

        for (int i = 0; i < folderCount; i++)
            FolderLines.Add(reader.ReadString());
    }
}

/// <summary>
/// RC_ACCOUNT_RIGHTS_SET — overwrite one account's grants: the names in
/// <c>Granted</c> and the folder record lines in <c>FolderLines</c>.
/// </summary>
public sealed class RcAccountRightsSetPacket : IPacket
{
    public PacketId Id => PacketId.RcAccountRightsSet;

    public string Account = "";
    public List<string> Granted = new();     // right names granted to the account
    public List<string> FolderLines = new(); // raw folder record replacement lines

    /// <summary>
    /// This is the same layout as RC_ACCOUNT_RIGHTS_DATA without the record flag and the per-right
    /// bool. Only granted names travel, so a right missing from Granted is one the sender wants
    /// ungranted.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(Account);

        writer.WriteVarInt(Granted.Count);

        foreach (string name in Granted)
            writer.WriteString(name);

        writer.WriteVarInt(FolderLines.Count);

        foreach (string line in FolderLines)
            writer.WriteString(line);
    }

    public void Deserialize(PacketReader reader)
    {
        Account = reader.ReadString();

        // The two counts are independent. An empty Granted list still writes a zero, and the
        // folder count follows it.
        int rightsCount = reader.ReadVarInt();
        Granted = new List<string>(rightsCount);

        for (int i = 0; i < rightsCount; i++)
            Granted.Add(reader.ReadString());

        int folderCount = reader.ReadVarInt();
        FolderLines = new List<string>(folderCount);

        for (int i = 0; i < folderCount; i++)
            FolderLines.Add(reader.ReadString());
    }
}
