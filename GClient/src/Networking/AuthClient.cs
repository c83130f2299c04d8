namespace GClient.Networking;

/// <summary>Success or a user-facing error message from registering an account.</summary>
public sealed record AuthSignupResult(bool Success, string? Error, string? AccountName);

/// <summary>
/// Success or a user-facing error message from logging in, with the session token and
/// its expiry on success.
/// </summary>
public sealed record AuthLoginResult(bool Success, string? Error, string? Token, string? AccountName, long ExpiresAt);
