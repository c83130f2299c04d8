namespace RalmeRen.Networking.Packets;

/// <summary>
/// LOGIN_REQUEST — client to server, the last message of the connect sequence. Login goes by
/// token; the client sends the password empty.
/// </summary>
public sealed class LoginRequestPacket : IPacket
{
    public PacketId Id => PacketId.LoginRequest;

    public ClientType ClientType;
    public string Account = "";
    public string Password = "";
    public string Token = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte((byte)ClientType);
        writer.WriteString(Account);
        writer.WriteString(Password);
        writer.WriteString(Token);
    }

    public void Deserialize(PacketReader reader)
    {
        ClientType = (ClientType)reader.ReadByte();
        Account = reader.ReadString();
        Password = reader.ReadString();
        Token = reader.ReadString();
    }
}

/// <summary>
/// LOGIN_RESPONSE — server to client: accepted with the player id and start position, or refused
/// with a message. <see cref="SessionRejected"/> tells a refused token from a failed login.
/// </summary>
public sealed class LoginResponsePacket : IPacket
{
    public PacketId Id => PacketId.LoginResponse;

    public bool Success;
    public bool SessionRejected;
    public string Message = "";
    public uint PlayerId;
    public string StartLevel = "";
    public float StartX;
    public float StartY;

    /// <summary>Every field is always written, whatever the outcome.</summary>
    public void Serialize(PacketWriter writer)
    {
        writer.WriteBool(Success);
        writer.WriteBool(SessionRejected);
        writer.WriteString(Message);
        writer.WriteUInt32(PlayerId);
        writer.WriteString(StartLevel);
        writer.WriteSingle(StartX);
        writer.WriteSingle(StartY);
    }

    public void Deserialize(PacketReader reader)
    {
        Success = reader.ReadBool();
        SessionRejected = reader.ReadBool();
        Message = reader.ReadString();
        PlayerId = reader.ReadUInt32();
        StartLevel = reader.ReadString();
        StartX = reader.ReadSingle();
        StartY = reader.ReadSingle();
    }
}

/// <summary>
/// CHAT_MESSAGE — a chat line. The client sends only <see cref="Text"/>; the server relays it
/// with the sender's <see cref="PlayerName"/>.
/// </summary>
public sealed class ChatMessagePacket : IPacket
{
    public PacketId Id => PacketId.ChatMessage;

    public string PlayerName = "";
    public string Text = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteString(PlayerName);
        writer.WriteString(Text);
    }

    public void Deserialize(PacketReader reader)
    {
        PlayerName = reader.ReadString();
        Text = reader.ReadString();
    }
}

/// <summary>
/// PLAYER_CHAT — the chat bubble over a player. The client sends its own line; the server fans it
/// out with the speaker's <see cref="PlayerId"/>.
/// </summary>
public sealed class PlayerChatPacket : IPacket
{
    public PacketId Id => PacketId.PlayerChat;

    public uint PlayerId;
    public string Text = "";

    public void Serialize(PacketWriter writer)
    {
        writer.WriteUInt32(PlayerId);
        writer.WriteString(Text);
    }

    public void Deserialize(PacketReader reader)
    {
        PlayerId = reader.ReadUInt32();
        Text = reader.ReadString();
    }
}
