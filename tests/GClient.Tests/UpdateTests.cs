using Xunit;
using GClient.Networking;
using GClient.StandIns;

namespace GClient.Tests;

[Collection(StandInCollection.Name)]
public sealed class UpdateTests : IDisposable
{
    private static readonly string Next = new Version(UpdateService.CurrentVersion.Major,
        UpdateService.CurrentVersion.Minor, Math.Max(0, UpdateService.CurrentVersion.Build) + 1).ToString();
    private readonly WebStandIns _web;
    private readonly UpdateService _updates = new(WebStandIns.UpdateUrl, enabled: true);
    private readonly string _build;

    public UpdateTests(WebStandIns web)
    {
        _web = web;
        // A throw-away copy of the build: the client assembly and a launcher.
        _build = Path.Join(web.Root, "build-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_build);
        File.Copy(typeof(UpdateService).Assembly.Location, Path.Join(_build, "GClient.dll"));
        File.WriteAllText(Path.Join(_build, "Mytharyn"), "#!/bin/sh\n");
    }

    public void Dispose()
    {
        _web.Services.Release = null;
        string updates = Path.Join(ClientSettings.DataDir, "updates");
        if (!Directory.Exists(updates)) return;
        if (Directory.Exists(Path.Join(updates, "staging-" + Next))) Directory.Delete(Path.Join(updates, "staging-" + Next), true);
        File.Delete(Path.Join(updates, $"Mytharyn-{Next}-{UpdateService.Rid}.zip"));
    }

    [Fact]
    public async Task NoUpdateWhenNothingIsSeededOrTheVersionIsNotNewer()
    {
        _web.Services.Release = null;
        var none = await _updates.CheckAsync();
        Assert.False(none.Available);
        Assert.Equal("", none.Error);

        _web.Services.Release = new UpdateRelease(_build, UpdateService.CurrentVersion.ToString());
        var same = await _updates.CheckAsync();
        Assert.False(same.Available);
        Assert.Null(same.Manifest);
    }

    [Fact]
    public async Task ANewerVersionIsOfferedAndMinVersionOrAProtocolRefusalMakesItRequired()
    {
        _web.Services.Release = new UpdateRelease(_build, Next);
        var optional = await _updates.CheckAsync();
        Assert.True(optional.Available, optional.Error);
        Assert.False(optional.Required);
        Assert.Equal(Next, optional.Manifest!.Version);
        Assert.Equal(64, optional.Manifest.Sha256.Length);

        _web.Services.Release = new UpdateRelease(_build, Next, MinVersion: Next);
        Assert.True((await _updates.CheckAsync()).Required);

        _web.Services.Release = new UpdateRelease(_build, Next);
        _updates.MarkProtocolRejected();
        Assert.True((await _updates.CheckAsync()).Required);
    }

    [Fact]
    public async Task DownloadRefusesAnArchiveWhoseHashDoesNotMatch()
    {
        _web.Services.Release = new UpdateRelease(_build, Next);
        var manifest = (await _updates.CheckAsync()).Manifest!;
        var (dir, error) = await _updates.DownloadAsync(manifest with { Sha256 = new string('0', 64) }, _ => { });
        Assert.Null(dir);
        Assert.Contains("checksum mismatch", error);
    }

    [Fact]
    public async Task DownloadStagesTheServedBuild()
    {
        _web.Services.Release = new UpdateRelease(_build, Next);
        var manifest = (await _updates.CheckAsync()).Manifest!;
        double last = 0;
        var (dir, error) = await _updates.DownloadAsync(manifest, p => last = p);
        Assert.True(dir != null, error);
        Assert.Equal("Mytharyn", Path.GetFileName(dir));
        Assert.Equal(File.ReadAllBytes(Path.Join(_build, "GClient.dll")), File.ReadAllBytes(Path.Join(dir, "GClient.dll")));
        Assert.True(File.Exists(Path.Join(dir, "Mytharyn")));
        Assert.Equal(1.0, last);
    }
}
