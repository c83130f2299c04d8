using System.Text.Json.Nodes;
using Xunit;

namespace GClient.Tests;

/// <summary>The settings file and release.json, through ClientSettings in this process.</summary>
[Collection("client")]
public class ClientSettingsTests
{
    static ClientSettingsTests() =>
        // Read once, when ClientSettings first resolves its data folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("gclient-settings-").FullName);

    static string SettingsFile => Path.Join(ClientSettings.DataDir, "settings.dev.json");
    static string Release => Path.Join(AppContext.BaseDirectory, "release.json");

    [Fact]
    public void LoadsTheFileSavesItAndReleaseJsonOverridesTheKeysItNames()
    {
        // Checks that the data folder sits in the temporary folder set above, so the test never
        // touches a real settings file.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, SettingsFile);
        try
        {
            Directory.CreateDirectory(ClientSettings.DataDir);
            File.WriteAllText(SettingsFile, """{ "Email": "a@b.c", "AuthUrl": "http://127.0.0.1:5000", "LoginServerPort": 15000 }""");
            var dev = ClientSettings.Load();
            Assert.Equal(("a@b.c", "http://127.0.0.1:5000", 15000, false), (dev.Email, dev.AuthUrl, dev.LoginServerPort, dev.IsRelease));

            // release.json sits beside the test binaries and names only Email and AuthUrl, so
            // LoginServerPort keeps the settings file's 15000.
            File.WriteAllText(Release, """{ "AuthUrl": "http://127.0.0.1:6000", "Email": "r@b.c" }""");
            var release = ClientSettings.Load();
            Assert.Equal(("r@b.c", "http://127.0.0.1:6000", 15000, true), (release.Email, release.AuthUrl, release.LoginServerPort, release.IsRelease));

            release.Nickname = "nick";
            release.Save();
            // Save writes the settings file, never release.json, and leaves IsRelease out, since
            // that comes from release.json being present.
            var saved = JsonNode.Parse(File.ReadAllText(SettingsFile))!.AsObject();
            Assert.Equal("nick", (string?)saved["Nickname"]);
            Assert.False(saved.ContainsKey("IsRelease"));

            // A broken file keeps the defaults; a broken release.json still marks a release build.
            File.WriteAllText(SettingsFile, "{ not json");
            File.WriteAllText(Release, "{ not json");
            var broken = ClientSettings.Load();
            Assert.Equal(("", "http://127.0.0.1:4000", 14901, true), (broken.Email, broken.AuthUrl, broken.LoginServerPort, broken.IsRelease));
        }
        finally
        {
            // Deleted even when an assert fails, because a leftover release.json would make every
            // later Load in this process a release build.
            File.Delete(Release);
        }
    }
}
