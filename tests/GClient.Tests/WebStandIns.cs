using Xunit;
using GClient.Networking;
using GClient.StandIns;

namespace GClient.Tests;

/// <summary>Tests that start the stand-in servers on their fixed ports share this collection, so they never run at once.</summary>
[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<WebStandIns>
{
    public const string Name = "Stand-in servers";
}

/// <summary>The web stand-ins, started in-process once for the collection, with a throw-away data folder.</summary>
public sealed class WebStandIns : IAsyncLifetime
{
    public const string AuthUrl = "http://127.0.0.1:4000", ListerUrl = "http://127.0.0.1:4001",
        SocialUrl = "ws://127.0.0.1:4002/ws", UpdateUrl = "http://127.0.0.1:4003";

    public readonly string Root = Path.Join(Path.GetTempPath(), "gclient-web-" + Guid.NewGuid().ToString("N"));
    public WebServices Services { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The client resolves its data folder (update staging) once per process: let ClientSettingsTests
        // choose it first, as it expects, else keep it out of the real profile.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ClientSettingsTests).TypeHandle);
        if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") == null)
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Join(Root, "config"));
        try { Services = await WebServices.StartAsync(Path.Join(Root, "data")); }
        catch { Directory.Delete(Root, true); throw; }   // e.g. the ports are taken by a running Servers program
    }

    public async Task DisposeAsync()
    {
        await Services.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>Signs a fresh account up and logs it in through the client's AuthService.</summary>
    public async Task<AuthLoginResult> NewAccountAsync(string name)
    {
        var auth = new AuthService(AuthUrl);
        var signup = await auth.SignupAsync(name + "@test.invalid", name, "password1");
        Assert.True(signup.Success, signup.Error);
        return await auth.LoginAsync(name + "@test.invalid", "password1");
    }
}
