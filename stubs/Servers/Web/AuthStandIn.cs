// Stand-in for the auth web service (POST /api/signup, POST /api/login on port 4000): accounts with
// PBKDF2-hashed passwords and session tokens, kept in accounts.json in the data folder.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GClient.StandIns;

/// <summary>The account and session store behind the auth stand-in, shared with the social stand-in
/// and, through <see cref="AuthTokens"/>, the Login Server stand-in.</summary>
internal sealed class AccountStore
{
    private sealed record Account(string Email, string AccountName, string Salt, string Hash);
    private sealed record Session(string Token, string AccountName, long ExpiresAt);
    private sealed class Data
    {
        public List<Account> Accounts { get; set; } = [];
        public List<Session> Sessions { get; set; } = [];
    }

    private const int Iterations = 100_000;
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(1);
    private readonly string _path;
    private readonly Data _data;

    public AccountStore(string dataDir)
    {
        _path = Path.Join(dataDir, "accounts.json");
        _data = File.Exists(_path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(_path)) ?? new() : new();
    }

    /// <summary>Creates the account, or returns the reasons it is refused (a taken name or email).</summary>
    public List<string> Create(string email, string accountName, string password)
    {
        lock (_data)
        {
            List<string> taken = [];
            if (_data.Accounts.Any(a => a.AccountName.Equals(accountName, StringComparison.OrdinalIgnoreCase)))
                taken.Add("That account name is already taken.");
            if (_data.Accounts.Any(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                taken.Add("An account with that email already exists.");
            if (taken.Count > 0) return taken;
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            _data.Accounts.Add(new Account(email, accountName, Convert.ToBase64String(salt),
                Convert.ToBase64String(HashPassword(password, salt))));
            Save();
            return taken;
        }
    }

    /// <summary>Checks the password and opens a session; null when the email or password is wrong.</summary>
    public (string Token, string AccountName, long ExpiresAt)? Login(string email, string password)
    {
        Account? account;
        lock (_data) account = _data.Accounts.FirstOrDefault(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
        if (account == null) return null;
        byte[] hash = HashPassword(password, Convert.FromBase64String(account.Salt));
        if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(account.Hash))) return null;
        var session = new Session(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), account.AccountName,
            DateTimeOffset.UtcNow.Add(TokenLifetime).ToUnixTimeMilliseconds());
        lock (_data)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _data.Sessions.RemoveAll(s => s.ExpiresAt <= now);
            _data.Sessions.Add(session);
            Save();
        }
        return (session.Token, session.AccountName, session.ExpiresAt);
    }

    /// <summary>The account of an unexpired session token.</summary>
    public bool TryGetAccount(string token, out string account)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (_data) account = _data.Sessions.FirstOrDefault(s => s.Token == token && s.ExpiresAt > now)?.AccountName ?? "";
        return account.Length > 0;
    }

    /// <summary>The stored spelling of an account name, matched without regard to case.</summary>
    public string? FindAccount(string name)
    {
        lock (_data) return _data.Accounts.FirstOrDefault(a => a.AccountName.Equals(name, StringComparison.OrdinalIgnoreCase))?.AccountName;
    }

    private static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);

    private void Save()
    {
        File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(_data));
        File.Move(_path + ".tmp", _path, true);
    }
}

internal static partial class AuthStandIn
{
    [GeneratedRegex("^[A-Za-z0-9_]{3,20}$")]
    private static partial Regex AccountNamePattern();

    public static void Map(WebApplication app, AccountStore store)
    {
        app.MapPost("/api/signup", async (HttpRequest request) =>
        {
            using var body = await ReadBodyAsync(request);
            if (body == null) return Results.Json(new { error = "The request body must be a JSON object." }, statusCode: 400);
            string email = Str(body, "email"), accountName = Str(body, "accountName"), password = Str(body, "password");
            List<string> details = [];
            if (!email.Contains('@')) details.Add("Enter a valid email address.");
            if (!AccountNamePattern().IsMatch(accountName)) details.Add("Account names are 3-20 letters, digits or underscores.");
            if (password.Length is < 8 or > 128) details.Add("Passwords are 8-128 characters long.");
            if (details.Count > 0) return Results.Json(new { details }, statusCode: 400);
            details = store.Create(email, accountName, password);
            return details.Count > 0 ? Results.Json(new { details }, statusCode: 409) : Results.Json(new { accountName });
        });

        app.MapPost("/api/login", async (HttpRequest request) =>
        {
            using var body = await ReadBodyAsync(request);
            if (body == null) return Results.Json(new { error = "The request body must be a JSON object." }, statusCode: 400);
            var session = store.Login(Str(body, "email"), Str(body, "password"));
            return session is { } s
                ? Results.Json(new { token = s.Token, accountName = s.AccountName, expiresAt = s.ExpiresAt })
                : Results.Json(new { error = "Wrong email or password." }, statusCode: 401);
        });
    }

    private static async Task<JsonDocument?> ReadBodyAsync(HttpRequest request)
    {
        try
        {
            var doc = await JsonDocument.ParseAsync(request.Body, cancellationToken: request.HttpContext.RequestAborted);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
            doc.Dispose();
        }
        catch (JsonException) { }
        return null;
    }

    private static string Str(JsonDocument doc, string name) =>
        doc.RootElement.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";
}
