/*
 * Runs the client's UpdateService against the update server at WebStandIns.UpdateUrl. Each test
 * publishes a release through Offer, built from a throw-away folder that holds a copy of the
 * client assembly and a launcher script. It then calls CheckAsync, and sometimes DownloadAsync on
 * the manifest that comes back. Dispose clears the published release and deletes Next's staging
 * folder and archive, so each test starts with nothing offered.
 */
using Xunit;
using GClient.Networking;
using GClient.StandIns;

namespace GClient.Tests;

/// <summary>Updates through UpdateService against the update stand-in: none, available, required, a
/// hash mismatch, staging. (The swap script itself replaces the running install: seen by hand only.)</summary>
[Collection(StandInCollection.Name)]
public sealed class UpdateTests : IDisposable
{
    private static readonly string Current = UpdateService.CurrentVersion.ToString();
    /// <summary>
    /// Version.Build is -1 when a version has only two parts, so Math.Max lifts it to 0 first: 1.4
    /// gives 1.4.1, while 1.4.7 gives 1.4.8.
    /// </summary>
    private static readonly string Next = new Version(UpdateService.CurrentVersion.Major,
        UpdateService.CurrentVersion.Minor, Math.Max(0, UpdateService.CurrentVersion.Build) + 1).ToString();
    private readonly WebStandIns _web;
    private readonly UpdateService _updates = new(WebStandIns.UpdateUrl, enabled: true);
    private readonly string _build;

    public UpdateTests(WebStandIns web)
    {
        _web = web;
        // A throw-away copy of the build as the updater expects it: the client assembly and its launcher.
        _build = Path.Join(web.Root, "build-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_build);
        File.Copy(typeof(UpdateService).Assembly.Location, Path.Join(_build, "Mytharyn.dll"));
        File.WriteAllText(Path.Join(_build, "Mytharyn"), "#!/bin/sh\n");
    }

    public void Dispose()
    {
        // The fixture outlives this class, so a release left here would still be seen by the next
        // test's bare CheckAsync.
        _web.Services.Release = null;
        string updates = Path.Join(ClientSettings.DataDir, "updates");
        if (!Directory.Exists(updates)) return;
        if (Directory.Exists(Path.Join(updates, "staging-" + Next))) Directory.Delete(Path.Join(updates, "staging-" + Next), true);
        // File.Delete does nothing for a missing file, so only the folder's absence needs the
        // check above.
        File.Delete(Path.Join(updates, $"Mytharyn-{Next}-{UpdateService.Rid}.zip"));
    }

    private async Task<UpdateCheckResult> Offer(string version, string minVersion = "")
    {
        _web.Services.Release = new UpdateRelease(_build, version, minVersion);
        return await _updates.CheckAsync();
    }

    [Fact]
    public async Task NoUpdateWhenNothingIsSeededOrTheVersionIsNotNewer()
    {
        var none = await _updates.CheckAsync();
        Assert.Equal((false, false, ""), (none.Available, none.Required, none.Error));
        // An offer equal to this build is not available, and a minVersion above this build does
        // not make it required on its own.
        var same = await Offer(Current, minVersion: Next);
        Assert.Equal((false, false, null), (same.Available, same.Required, same.Manifest));
    }

    [Fact]
    public async Task ANewerVersionIsOfferedWhileMinVersionStillAllowsThisOne()
    {
        var optional = await Offer(Next, minVersion: Current);
        Assert.True(optional.Available, optional.Error);
        Assert.False(optional.Required);
        Assert.Equal(Next, optional.Manifest!.Version);
        // The manifest's SHA-256 arrives as a 64-character string.
        Assert.Equal(64, optional.Manifest.Sha256.Length);
    }

    [Fact]
    public async Task MinVersionAboveThisBuildOrAProtocolRefusalMakesTheUpdateRequired()
    {
        Assert.True((await Offer(Next, minVersion: Next)).Required);
        Assert.False((await Offer(Next)).Required);
        // A protocol refusal drops the cached LastResult, and the next check reports the update as
        // required even though minVersion is empty.
        _updates.MarkProtocolRejected();
        Assert.Null(_updates.LastResult);
        Assert.True((await _updates.CheckAsync()).Required);
    }

    [Fact]
    public async Task DownloadRefusesAnArchiveWhoseHashDoesNotMatch()
    {
        var manifest = (await Offer(Next)).Manifest!;
        // A copy of the manifest with a replaced hash, so the check fails and no staging folder is
        // left behind.
        var (dir, error) = await _updates.DownloadAsync(manifest with { Sha256 = new string('0', 64) }, _ => { });
        Assert.Null(dir);
        Assert.Contains("checksum mismatch", error);
        Assert.False(Directory.Exists(Path.Join(ClientSettings.DataDir, "updates", "staging-" + Next)));
    }

    [Fact]
    public async Task DownloadStagesTheServedBuildUnderMytharyn()
    {
        var manifest = (await Offer(Next)).Manifest!;
        double last = 0;
        var (dir, error) = await _updates.DownloadAsync(manifest, p => last = p);
        Assert.True(dir != null, error);
        // The build is unpacked to staging-<version>/Mytharyn under the updates folder, and the
        // archive is deleted once it is staged.
        Assert.Equal(Path.Join(ClientSettings.DataDir, "updates", "staging-" + Next, "Mytharyn"), dir);
        Assert.Equal(File.ReadAllBytes(Path.Join(_build, "Mytharyn.dll")), File.ReadAllBytes(Path.Join(dir, "Mytharyn.dll")));
        Assert.True(File.Exists(Path.Join(dir, "Mytharyn")));
        Assert.False(File.Exists(Path.Join(ClientSettings.DataDir, "updates", $"Mytharyn-{Next}-{UpdateService.Rid}.zip")));
        // The progress callback ends on exactly 1.0.
        Assert.Equal(1.0, last);
    }
}
