// Stand-in for the update service (GET /api/updates/gclient/{rid} on port 4003): offers the seeded
// release, a zip it builds from a folder it is pointed at, and serves that zip under /files/.
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GClient.StandIns;

/// <summary>A release to offer: the build folder to zip, its version and the oldest version still
/// allowed to play ("" = none).</summary>
public sealed record UpdateRelease(string Folder, string Version, string MinVersion = "");

internal sealed partial class UpdateStandIn(string dataDir)
{
    private sealed record Built(UpdateRelease Release, string Path, string Sha256, long Size);

    private readonly string _dir = Path.Join(dataDir, "updates");
    private readonly Dictionary<string, Built> _built = new();   // zip file name → zip

    private volatile UpdateRelease? _release;

    /// <summary>The seeded release; null answers 404 (no update). A usable release is zipped for this
    /// machine's platform when it is set, so the client's check (5 s) is not kept waiting on the zip.</summary>
    public UpdateRelease? Release
    {
        get => _release;
        set
        {
            if (value != null && Usable(value)) Build(value, LocalRid);
            _release = value;
        }
    }

    private static string LocalRid => (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-" +
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    private static bool Usable(UpdateRelease release) =>
        release.Version.Length > 0 && release.Version.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && Directory.Exists(release.Folder);

    [GeneratedRegex("^(linux|osx|win)-[a-z0-9]+$")]
    private static partial Regex RidPattern();

    public void Map(WebApplication app)
    {
        app.MapGet("/api/updates/gclient/{rid}", (string rid, HttpRequest request) =>
        {
            var release = Release;
            if (release == null || !RidPattern().IsMatch(rid)) return Results.Json(new { error = "No update." }, statusCode: 404);
            if (!Usable(release))
                return Results.Json(new { error = "The seeded release is not usable." }, statusCode: 500);
            var zip = Build(release, rid);
            return Results.Json(new
            {
                version = release.Version,
                minVersion = release.MinVersion,
                url = $"{request.Scheme}://{request.Host}/files/{Path.GetFileName(zip.Path)}",
                sha256 = zip.Sha256,
                size = zip.Size,
            });
        });

        app.MapGet("/files/{name}", (string name) =>
        {
            Built? zip;
            lock (_built) _built.TryGetValue(name, out zip);
            return zip == null ? Results.NotFound() : Results.File(zip.Path, "application/zip");
        });
    }

    /// <summary>Zips the release folder under the top folder the client unpacks for that platform
    /// (Mytharyn/ on Linux, Mytharyn.app/ on macOS, the root on Windows), once per release.</summary>
    private Built Build(UpdateRelease release, string rid)
    {
        string name = $"Mytharyn-{release.Version}-{rid}.zip";
        lock (_built)
        {
            if (_built.TryGetValue(name, out var done) && done.Release == release && File.Exists(done.Path)) return done;
            Directory.CreateDirectory(_dir);
            string path = Path.Join(_dir, name);
            File.Delete(path);
            string top = rid.StartsWith("linux") ? "Mytharyn/" : rid.StartsWith("osx") ? "Mytharyn.app/" : "";
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (string file in Directory.EnumerateFiles(release.Folder, "*", SearchOption.AllDirectories))
                    archive.CreateEntryFromFile(file, top + Path.GetRelativePath(release.Folder, file).Replace('\\', '/'));
            using var stream = File.OpenRead(path);
            var built = new Built(release, path, Convert.ToHexString(SHA256.HashData(stream)), stream.Length);
            return _built[name] = built;
        }
    }
}
