namespace RalmeRen.Networking;

/// <summary>The peer speaks another protocol version; <see cref="RemoteVersion"/> is the peer's.</summary>
public sealed class ProtocolVersionMismatchException : Exception
{
    public int RemoteVersion { get; }
    public int LocalVersion { get; }

    public ProtocolVersionMismatchException(int localVersion, int remoteVersion)
        : base($"Protocol version mismatch: this side speaks {localVersion}, the peer speaks {remoteVersion}.")
    {
        LocalVersion = localVersion;
        RemoteVersion = remoteVersion;
    }
}

/// <summary>The server's identity key matches none of the pinned fingerprints.</summary>
public sealed class ServerIdentityMismatchException : Exception
{
    public string Fingerprint { get; }

    public ServerIdentityMismatchException(string fingerprint)
        : base($"Server identity {fingerprint} matches none of the pinned fingerprints.")
        => Fingerprint = fingerprint;
}
