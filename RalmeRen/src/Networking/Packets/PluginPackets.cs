using System;
using RalmeRen.Networking;

namespace RalmeRen.Networking.Packets;

/// <summary>
/// RC_PLUGIN_LIST — server to rcon client: the plugin tree to show, as a JSON
/// array in <c>PluginsJson</c>.
/// </summary>
public sealed class RcPluginListPacket : IPacket
{
    public PacketId Id => PacketId.RcPluginList;

    /// <summary>
    /// The default is an empty JSON array, so a packet sent unfilled still carries valid JSON.
    /// </summary>
    public string PluginsJson = "[]";

    public void Serialize(PacketWriter writer) => writer.WriteString(PluginsJson);
    public void Deserialize(PacketReader reader) => PluginsJson = reader.ReadString();
}

/// <summary>
/// RC_PLUGIN_OPEN — open a plugin's window (<c>WindowId</c> is the client's
/// token for it).
/// </summary>
public sealed class RcPluginOpenPacket : IPacket
{
    public PacketId Id => PacketId.RcPluginOpen;

    /// <summary>
    /// The client picks this value, and the close, UI, event and asset packets repeat it so each
    /// can be matched to its window.
    /// </summary>
    public int WindowId;
    public string PluginId = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(WindowId);
        writer.WriteString(PluginId);
    }

    public void Deserialize(PacketReader reader)
    {
        WindowId = reader.ReadVarInt();
        PluginId = reader.ReadString();
    }
}

/// <summary>
/// RC_PLUGIN_CLOSE — a plugin window was closed. The <c>Reason</c> string
/// states the cause.
/// </summary>
public sealed class RcPluginClosePacket : IPacket
{
    public PacketId Id => PacketId.RcPluginClose;

    /// <summary>
    /// This is the WindowId that RC_PLUGIN_OPEN gave the window.
    /// </summary>
    public int WindowId;
    public string Reason = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(WindowId);
        writer.WriteString(Reason);
    }

    public void Deserialize(PacketReader reader)
    {
        WindowId = reader.ReadVarInt();
        Reason = reader.ReadString();
    }
}

/// <summary>
/// RC_PLUGIN_UI — server to client: the window's content as a JSON op array.
/// </summary>
public sealed class RcPluginUiPacket : IPacket
{
    public PacketId Id => PacketId.RcPluginUi;

    public int WindowId;
    public string OpsJson = "[]";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(WindowId);
        writer.WriteString(OpsJson);
    }

    public void Deserialize(PacketReader reader)
    {
        WindowId = reader.ReadVarInt();
        OpsJson = reader.ReadString();
    }
}

/// <summary>
/// RC_PLUGIN_EVENT — a widget event (button press, field change, selection,
/// menu entry) on a plugin window. <c>PayloadJson</c> is a JSON literal — a
/// string for text fields, a number for sliders/combos, <c>null</c> for a
/// plain button/entry; <c>ValuesJson</c> is a JSON object of field-widget id
/// to current value.
/// </summary>
public sealed class RcPluginEventPacket : IPacket
{
    public PacketId Id => PacketId.RcPluginEvent;

    public int WindowId;
    public string WidgetId = "";
    public string Event = "";
    /// <summary>
    /// The defaults are valid JSON literals: null for a plain press and an empty object for no
    /// field values.
    /// </summary>
    public string PayloadJson = "null";
    public string ValuesJson = "{}";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(WindowId);
        writer.WriteString(WidgetId);
        writer.WriteString(Event);
        writer.WriteString(PayloadJson);
        writer.WriteString(ValuesJson);
    }

    /// <summary>
    /// Fields are read in write order: window, widget, event, payload, values. Both JSON fields
    /// stay raw text and are not parsed here.
    /// </summary>
    public void Deserialize(PacketReader reader)
    {
        WindowId = reader.ReadVarInt();
        WidgetId = reader.ReadString();
        Event = reader.ReadString();

        PayloadJson = reader.ReadString();
        ValuesJson = reader.ReadString();
    }
}

/// <summary>
/// RC_PLUGIN_ASSET_GET — client to server: request the named asset of a
/// plugin window.
/// </summary>
public sealed class RcPluginAssetGetPacket : IPacket
{
    public PacketId Id => PacketId.RcPluginAssetGet;

    public int WindowId;
    public string Name = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(WindowId);
        writer.WriteString(Name);
    }

    public void Deserialize(PacketReader reader)
    {
        WindowId = reader.ReadVarInt();
        Name = reader.ReadString();
    }
}

/// <summary>
/// RC_PLUGIN_ASSET — server to client: one window's asset, answering an
/// RC_PLUGIN_ASSET_GET — the bytes, or a failure line in <c>Error</c>.
/// </summary>
public sealed class RcPluginAssetPacket : IPacket
{
    public PacketId Id => PacketId.RcPluginAsset;

    public int WindowId;
    public string Name = "";
    public bool Ok;
    public string Error = "";
    public byte[] Data = Array.Empty<byte>();

    /// <summary>
    /// All five fields go out whatever Ok says, so Deserialize reads the same layout for success
    /// and failure.
    /// </summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteVarInt(WindowId);
        writer.WriteString(Name);
        writer.WriteBool(Ok);
        writer.WriteString(Error);
        writer.WriteBytes(Data);
    }

    public void Deserialize(PacketReader reader)
    {
        WindowId = reader.ReadVarInt();
        Name = reader.ReadString();
        Ok = reader.ReadBool();
        Error = reader.ReadString();
        Data = reader.ReadBytes();
    }
}
