namespace GClient.Session;

/// <summary>Where the session stands between sign-in and a game server.</summary>
public enum SessionState
{
    /// <summary>Not connected; the login form is shown.</summary>
    SignedOut,
    /// <summary>Connecting or logging in to the Login Server.</summary>
    ConnectingLogin,
    /// <summary>The Login Server is unreachable or was lost; retry is offered.</summary>
    LoginUnavailable,
    /// <summary>Logged in to the Login Server.</summary>
    OnLogin,
    /// <summary>Connecting to a game server.</summary>
    Switching,
    /// <summary>On a game server.</summary>
    OnGame,
}
