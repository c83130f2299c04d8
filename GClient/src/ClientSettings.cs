using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GClient;

public sealed class ClientSettings
{
    /// Where AppData lives on the current OS. `ApplicationData` is already
    /// `~/.config` on Linux and `%APPDATA%` on Windows; on iOS the sandbox home
    /// is the only writable place.
    private static string ResolveDataDir()
    {
        if (OperatingSystem.IsIOS())
            return Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "Lanlabex");
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        var dir = Path.Join(appData, "Lanlabex");
        var legacy = Path.Join(appData, "GClient");
        // One-time move of an existing install; a failure just keeps the old
        // directory, which the next run retries.
        if (!Directory.Exists(dir) && Directory.Exists(legacy))
        {
            // A move can fail when the directory is locked or on another volume. This run then
            // uses the legacy path.
            try { Directory.Move(legacy, dir); return dir; }
            catch (Exception ex) { Console.WriteLine($"[settings] Could not move {legacy} to {dir}: {ex.Message}"); return legacy; }
        }
        return dir;
    }

    public static readonly string DataDir = ResolveDataDir();

    // Release and dev sessions / caches stay out of each other's way — one
    // logged-in copy of the account shouldn't kick the other off.
    private static readonly string ReleasePath = Path.Join(AppContext.BaseDirectory, "release.json");
    /// <summary>
    /// Static initializers run in text order, so ReleasePath must stay above this line and DataDir
    /// above FilePath. Whether release.json exists is checked once per process and picks both the
    /// settings file and the cache folder.
    /// </summary>
    private static readonly bool IsReleaseBuild = File.Exists(ReleasePath);
    private static readonly string FilePath = Path.Join(DataDir, IsReleaseBuild ? "settings.json" : "settings.dev.json");
    // On iOS the cache goes to Library/Caches. The cache only refetches what's
    // missing, so relocating it costs re-downloads, not data.
    public static readonly string CacheDir = Path.Join(
        OperatingSystem.IsIOS()
            ? Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Caches", "Lanlabex")
            : DataDir,
        IsReleaseBuild ? "cache" : "cache-dev");

    // Not persisted — only a build-baked release.json sets it.
    [System.Text.Json.Serialization.JsonIgnore] public bool IsRelease { get; private set; }

    public bool RememberMe { get; set; } = false;
    public string Email { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string Token { get; set; } = "";
    public string Nickname { get; set; } = "";
    /// <summary>
    /// Unix time in milliseconds, and 0 means no token. A session counts as usable only while
    /// expiry is more than 60,000 ms ahead of now. A token that expires in 30 seconds already sends
    /// the user to login.
    /// </summary>
    public long TokenExpiresAt { get; set; } = 0;
    public string AuthUrl { get; set; } = "http://127.0.0.1:4000";
    public string ListerUrl { get; set; } = "http://127.0.0.1:4001";
    public string SocialUrl { get; set; } = "ws://127.0.0.1:4002/ws";
    public string UpdateUrl { get; set; } = "http://127.0.0.1:4003";

    // Login-server connect target — settings-only, changeable from a fresh install
    // or to move a character to another server.
    public string LoginServerHost { get; set; } = "127.0.0.1";
    public int LoginServerPort { get; set; } = 14901;
    public List<string> LoginServerKeys { get; set; } = new();

    /// A stored session that should restore without showing the login screen.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasUsableSession => RememberMe && Token.Length > 0 &&
        TokenExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000;

    /// Drops the saved token; the next launch lands on the login screen.
    public void ClearSession()
    {
        // RememberMe, Email and the server addresses are kept. Only the token and its expiry are
        // reset.
        Token = "";
        TokenExpiresAt = 0;
    }

    public static ClientSettings Load()
    {
        // The defaults stay in force when the file is missing, unreadable or deserializes to null.
        var settings = new ClientSettings();

        try
        {
            if (File.Exists(FilePath))
                settings = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath)) ?? settings;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[settings] Could not read {FilePath}: {ex.Message}");
        }

        // release.json overrides only the keys it names. The typed parse supplies the values, and
        // the node parse shows which keys are present. Unnamed properties therefore keep the
        // user's values instead of defaults. Key names must match the property names exactly,
        // including case.
        if (File.Exists(ReleasePath))
        {
            // This is set before the overlay, so a malformed release.json still marks the build as
            // release.
            settings.IsRelease = true;
            try
            {
                var release = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(ReleasePath));
                var spec = JsonNode.Parse(File.ReadAllText(ReleasePath))?.AsObject();

                if (release != null && spec != null)
                    foreach (var prop in typeof(ClientSettings).GetProperties())
                        if (prop.CanWrite && spec.ContainsKey(prop.Name))
                            prop.SetValue(settings, prop.GetValue(release));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[settings] Could not read {ReleasePath}: {ex.Message}");
            }
        }

        return settings;
    }

    public void Save()
    {
        try
        {
            // The first save creates DataDir. Write errors are logged and never thrown, so a
            // change can fail to persist without notice.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[settings] Could not write {FilePath}: {ex.Message}");
        }
    }
}
