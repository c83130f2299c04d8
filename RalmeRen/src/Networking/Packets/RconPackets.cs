using System.Collections.Generic;
using System.IO;

namespace RalmeRen.Networking.Packets;

/// <summary>RC_FILE_DELETE — delete a file or folder (recursively), by path.</summary>
public sealed class RcFileDeletePacket : IPacket
{
    public PacketId Id => PacketId.RcFileDelete;

    public string Path = ""; // asset or client path, as the tree shows it

    public void Serialize(PacketWriter writer) => writer.WriteString(Path);

    public void Deserialize(PacketReader reader) => Path = reader.ReadString();
}

/// <summary>RC_FILE_RENAME — rename (or move) a file or folder.</summary>
public sealed class RcFileRenamePacket : IPacket
{
    public PacketId Id => PacketId.RcFileRename;

    public string FromPath = "";
    public string ToPath = "";

    /// <summary>
    /// Both strings go out in this order and Deserialize reads them back in the same order, so
    /// swapping either side swaps source and target.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(FromPath);
        writer.WriteString(ToPath);
    }

    public void Deserialize(PacketReader reader)
    {
        FromPath = reader.ReadString();
        ToPath = reader.ReadString();
    }
}

/// <summary>
/// RC_SERVER_OPTIONS_GET — ask for the server's option state (Server Options tab).
/// </summary>
public sealed class RcServerOptionsGetPacket : IPacket
{
    public PacketId Id => PacketId.RcServerOptionsGet;

    /// <summary>
    /// There is no body. The packet id alone is the request, so both methods write and read
    /// nothing.
    /// </summary>
    public void Serialize(PacketWriter writer) { }
    public void Deserialize(PacketReader reader) { }
}

/// <summary>RC_SERVER_OPTIONS_DATA — the server's option state, one JSON object.</summary>
public sealed class RcServerOptionsDataPacket : IPacket
{
    public PacketId Id => PacketId.RcServerOptionsData;

    /// <summary>
    /// The whole option state travels as one string. This packet does not check that it parses as
    /// JSON.
    /// </summary>
    public string Json = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Json);
    public void Deserialize(PacketReader reader) => Json = reader.ReadString();
}

/// <summary>RC_SERVER_OPTIONS_SET — write the server's option state as one full
/// JSON object.</summary>
public sealed class RcServerOptionsSetPacket : IPacket
{
    public PacketId Id => PacketId.RcServerOptionsSet;

    public string Json = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Json);
    public void Deserialize(PacketReader reader) => Json = reader.ReadString();
}

/// <summary>
/// RC_FOLDER_CONFIG_GET — ask for the folder configuration documents
/// (Folder Management tab).
/// </summary>
public sealed class RcFolderConfigGetPacket : IPacket
{
    public PacketId Id => PacketId.RcFolderConfigGet;

    public void Serialize(PacketWriter writer) { }
    public void Deserialize(PacketReader reader) { }
}

/// <summary>
/// RC_FOLDER_CONFIG_DATA — one config document's text.
/// </summary>
public sealed class RcFolderConfigDataPacket : IPacket
{
    public PacketId Id => PacketId.RcFolderConfigData;

    public string Text = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Text);
    public void Deserialize(PacketReader reader) => Text = reader.ReadString();
}

/// <summary>
/// RC_FOLDER_CONFIG_SET — overwrite one config document.
/// </summary>
public sealed class RcFolderConfigSetPacket : IPacket
{
    public PacketId Id => PacketId.RcFolderConfigSet;

    public string Text = "";

    public void Serialize(PacketWriter writer) => writer.WriteString(Text);
    public void Deserialize(PacketReader reader) => Text = reader.ReadString();
}

/// <summary>
/// RC_FOLDER_ROOTS — the real asset folder behind each asset root category.
/// </summary>
public sealed class RcFolderRootsPacket : IPacket
{
    public PacketId Id => PacketId.RcFolderRoots;

    public List<(AssetCategory Category, string Folder)> Roots = new();

    /// <summary>
    /// Wire layout is a varint count, then for each root one category byte followed by the folder
    /// string. Category values above 255 do not survive the byte cast.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(Roots.Count);

        foreach ((AssetCategory category, string folder) in Roots)
        {
            writer.WriteByte((byte)category);
            writer.WriteString(folder);
        }
    }

    public void Deserialize(PacketReader reader)
    {
        int count = reader.ReadVarInt();
        Roots = new List<(AssetCategory, string)>(count);

        for (int i = 0; i < count; i++)
        {
            Roots.Add(((AssetCategory)reader.ReadByte(), reader.ReadString()));
        }
    }
}

/// <summary>
/// RC_SCRIPT_RELOAD — reload every loaded script (empty path) or the script
/// at the given path.
/// </summary>
public sealed class RcScriptReloadPacket : IPacket
{
    public PacketId Id => PacketId.RcScriptReload;

    public RcScriptReloadKind Kind;

    public string Path = ""; // asset path of one script; empty = everything

    /// <summary>
    /// Kind goes first as one byte and Path goes last. The path must stay the final field because
    /// Deserialize treats it as optional.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte((byte)Kind);
        writer.WriteString(Path);
    }

    public void Deserialize(PacketReader reader)
    {
        Kind = (RcScriptReloadKind)reader.ReadByte();

        // an absent path field reads as the empty string (reload everything)
        Path = reader.Remaining > 0 ? reader.ReadString() : "";
    }
}

/// <summary>
/// RC_SCRIPT_RELOAD_RESULT — the compile results: the diagnostics block and
/// the names of the scripts that reloaded cleanly.
/// </summary>
public sealed class RcScriptReloadResultPacket : IPacket
{
    public PacketId Id => PacketId.RcScriptReloadResult;

    public string Diagnostics = "";
    public bool Ok;
    public List<string> Reloaded = new();

    /// <summary>
    /// Wire order is Ok, Diagnostics, then the count and the names, which differs from the field
    /// declaration order. Deserialize must follow the write order, not the declarations.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteBool(Ok);
        writer.WriteString(Diagnostics);
        writer.WriteVarInt(Reloaded.Count);

        foreach (string name in Reloaded)
            writer.WriteString(name);
    }

    public void Deserialize(PacketReader reader)
    {
        Ok = reader.ReadBool();
        Diagnostics = reader.ReadString();

        int count = reader.ReadVarInt();
        Reloaded = new List<string>(count);

        // A zero count yields an empty list, not null.
        for (int i = 0; i < count; i++)
            Reloaded.Add(reader.ReadString());
    }
}
