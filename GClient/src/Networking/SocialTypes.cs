namespace GClient.Networking;

/// <summary>
/// A world server a friend is currently playing on, with the host and port it is reached at.
/// </summary>
public sealed record SocialServer(string Name, string Host, int Port);

/// <summary>A friend and where they are.</summary>
public sealed record FriendInfo(string Account, bool Online, SocialServer Server);

/// <summary>The originating surface of an incoming private message.</summary>
public sealed record PmSender(string Account, string Server, bool System);
