/*
 * Checks an update endpoint for a newer build of this client, downloads and verifies it, and
 * installs it by handing off to an external script. CheckAsync compares the served version with
 * CurrentVersion and stores the outcome in LastResult. A caller then passes the manifest to
 * DownloadAsync, which streams the archive to a zip, checks its SHA-256, extracts it to a
 * per-version staging folder and returns the new root. StartSwap takes that root and launches a
 * detached shell or PowerShell script that waits for this process to exit, swaps the folders and
 * relaunches. MarkProtocolRejected raises the Required bar for the next check.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace GClient.Networking;

/// <summary>Result of comparing this build against the update site.</summary>
public sealed record UpdateCheckResult(bool Available, bool Required, UpdateManifest? Manifest, string Error);

/// <summary>
/// Self-update against the `updates` container: GET /api/updates/gclient/&lt;rid&gt;,
/// download the archive, verify sha256, unpack, and hand off to a per-platform swap script
/// that waits for this process to exit and relaunches the new install.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// One client serves every request. Its infinite timeout means each call is bounded only by a
    /// token: CheckAsync adds its own five-second limit, while DownloadAsync uses only the caller's
    /// token.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public UpdateService(string updateUrl, bool enabled)
    {
        // Trailing slashes are trimmed so the "/api/updates/..." suffix joins with a single slash,
        // even when the configured base ends in '/'.
        _baseUrl = updateUrl.TrimEnd('/');
        // Downloads run for a while; no client-wide timeout, the per-request
        // CancellationToken does the cancelling.
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        Enabled = enabled;
    }

    public bool Enabled { get; }
    /// <summary>
    /// Null until the first check finishes, and null again after MarkProtocolRejected. Every
    /// CheckAsync run sets it at the end, including failed and timed-out checks.
    /// </summary>
    public UpdateCheckResult? LastResult { get; private set; }
    /// <summary>Set when the server refused this client for speaking an old protocol — any
    /// newer build then counts as required.</summary>
    public bool ProtocolRejected { get; private set; }

    /// <summary>
    /// Only the flag changes here. The server is not queried again until a caller runs CheckAsync,
    /// which sees LastResult as null.
    /// </summary>
    public void MarkProtocolRejected()
    {
        ProtocolRejected = true;
        // Re-evaluate: the version is unchanged, but "Required" now depends on this flag.
        LastResult = null;
    }

    /// <summary>The update site's platform id for this machine.</summary>
    public static string Rid
    {
        get
        {
            // Any OS other than Windows or macOS counts as "linux", and any architecture other
            // than x86 or Arm64 counts as "x64". For example, a 64-bit Arm Mac yields "osx-arm64".
            string os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
            string arch = RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X86 => "x86",
                Architecture.Arm64 => "arm64",
                _ => "x64",
            };
            return $"{os}-{arch}";
        }
    }

    /// <summary>Ask /api/updates/gclient/&lt;rid&gt; whether a newer build exists. A 404
    /// (nothing seeded) or an unreachable server is "no update", not an error worth blocking
    /// the login screen over.</summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        UpdateCheckResult result;
        try
        {
            // The linked source ends the request on either the caller's cancellation or the
            // five-second limit. Both surface as OperationCanceledException in the catch below and
            // are reported as "timed out".
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            using var response = await _http.GetAsync($"{_baseUrl}/api/updates/gclient/{Rid}",
                timeout.Token);
            // A 404 means no update and carries an empty Error, so the log line reads plainly "Up
            // to date".
            if (response.StatusCode == HttpStatusCode.NotFound)
                result = new UpdateCheckResult(false, false, null, "");
            else if (!response.IsSuccessStatusCode)
                result = new UpdateCheckResult(false, false, null,
                    $"Update check failed ({(int)response.StatusCode}).");
            else
            {
                var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: timeout.Token);
                var root = doc.RootElement;
                // "version", "url" and "sha256" are read with GetProperty, so a missing key throws
                // and the catch turns it into an "unreachable" result. "minVersion", "notes" and
                // "size" are optional and default to "" or 0.
                string version = root.GetProperty("version").GetString() ?? "0.0.0";
                string minVersion = root.TryGetProperty("minVersion", out var mv) ? mv.GetString() ?? "" : "";
                var manifest = new UpdateManifest(
                    version,
                    minVersion,
                    root.GetProperty("url").GetString() ?? "",
                    root.GetProperty("sha256").GetString() ?? "",
                    root.TryGetProperty("size", out var size) ? size.GetInt64() : 0,
                    root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : "");

                // Both sides pass through ParseVersion, so suffixes never affect the order.
                // Version compares missing parts as lower: "4.1" ranks below a running 4.1.0.
                bool newer = ParseVersion(manifest.Version) > CurrentVersion;
                // Required needs a newer build plus either an earlier protocol rejection or a
                // minVersion above this build. With 4.0.0 running and 4.2.0 offered, a minVersion
                // of 4.1.0 makes it required, while 3.9.0 leaves it optional.
                bool required = newer && (ProtocolRejected ||
                    (manifest.MinVersion.Length > 0 && ParseVersion(manifest.MinVersion) > CurrentVersion));
                // Manifest is non-null only when Available is true, and the log below dereferences
                // it only in that case.
                result = new UpdateCheckResult(newer, required, newer ? manifest : null, "");
            }
        }
        catch (Exception ex)
        {
            string why = ex is OperationCanceledException ? "timed out" : ex.Message;
            result = new UpdateCheckResult(false, false, null, $"Update server unreachable ({why}).");
        }

        // Written after both the success and failure paths, so every check leaves one log line.
        Console.WriteLine(result.Available
            ? $"[update] {CurrentVersion} → {result.Manifest!.Version} available" +
              (result.Required ? " (required)" : "") + "."
            : $"[update] Up to date ({CurrentVersion})" +
              (result.Error.Length > 0 ? ": " + result.Error : "") + ".");
        LastResult = result;
        return result;
    }

    /// <summary>Download and verify the archive, then unpack it under the data directory.
    /// Returns the unpacked install root (the new Mytharyn.app bundle on macOS).</summary>
    public async Task<(string? Dir, string Error)> DownloadAsync(
        UpdateManifest manifest, Action<double> progress, CancellationToken ct = default)
    {
        // The version becomes part of file and folder names below. Rejecting empty text,
        // separators and invalid file-name characters keeps those paths inside the updates folder.
        if (manifest.Version.Length == 0 ||
            manifest.Version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            manifest.Version.IndexOfAny(['/', '\\']) >= 0)
            return (null, "The update server sent an invalid version.");

        string updatesDir = Path.Join(ClientSettings.DataDir, "updates");
        string zipPath = Path.Join(updatesDir, $"Mytharyn-{manifest.Version}-{Rid}.zip");
        // Staging is keyed by version, so retrying the same version reuses, and first clears, the
        // same folder.
        string stagingDir = Path.Join(updatesDir, "staging-" + manifest.Version);

        try
        {
            Directory.CreateDirectory(updatesDir);

            // Download to a temp file while hashing in the same pass.
            using (var response = await _http.GetAsync(manifest.Url,
                HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!response.IsSuccessStatusCode)
                    return (null, $"Download failed ({(int)response.StatusCode}).");

                // The Content-Length header wins, with the manifest size as a fallback. If both
                // are zero, progress is never reported.
                long total = response.Content.Headers.ContentLength ?? manifest.Size;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                long received = 0;
                await using (var file = File.Create(zipPath))
                using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), ct);
                        sha.AppendData(buffer, 0, read);
                        received += read;
                        // Progress is a fraction of the total, reported once per chunk. For
                        // example, 40960 of 81920 bytes reports 0.5.
                        if (total > 0) progress((double)received / total);
                    }

                    // ToHexString yields uppercase hex, and the case-insensitive compare accepts a
                    // lowercase manifest hash. The early return disposes the file first, and
                    // File.Create truncates it on the next attempt.
                    string hash = Convert.ToHexString(sha.GetHashAndReset());
                    if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                        return (null, "Download was corrupted (checksum mismatch). Try again.");
                }
            }

            // Unpack into a fresh staging directory.
            if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true);
            // Clearing an existing staging folder first keeps files from an earlier attempt at the
            // same version from mixing with this one.
            Directory.CreateDirectory(stagingDir);
            if (OperatingSystem.IsMacOS())
            {
                // ditto preserves the exec bits inside the bundle.
                using var ditto = Process.Start(new ProcessStartInfo(
                    "/usr/bin/ditto", ["-x", "-k", zipPath, stagingDir]))!;
                // The wait honours the caller's token, and any nonzero exit code from ditto fails
                // the download.
                await ditto.WaitForExitAsync(ct);
                if (ditto.ExitCode != 0)
                    return (null, $"Could not unpack the update (ditto exit {ditto.ExitCode}).");
            }
            else
            {
                ZipFile.ExtractToDirectory(zipPath, stagingDir);
            }
            // The zip is deleted only after a successful extraction. Failed paths return before
            // this line.
            File.Delete(zipPath);

            // This is the archive layout the code expects: on macOS a .app bundle, on Linux a
            // single named subfolder, and on Windows the files directly in staging.
            string newRoot = OperatingSystem.IsMacOS()
                ? Path.Join(stagingDir, "Mytharyn.app")
                : OperatingSystem.IsLinux()
                    ? Path.Join(stagingDir, "Mytharyn")
                    : stagingDir;
            if (!Directory.Exists(newRoot))
                return (null, $"The downloaded update is missing {Path.GetFileName(newRoot)}.");

            return (newRoot, "");
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes an error string, so callers never
            // see this method throw.
            return (null, "Update failed: " + ex.Message);
        }
    }

    /// <summary>The directory that gets swapped: the .app bundle on macOS, the publish
    /// folder elsewhere. Null on macOS when not running from a .app bundle — nothing to
    /// swap.</summary>
    public static string? InstallRoot()
    {
        // BaseDirectory normally ends with a separator. Trimming it keeps the scripts'
        // "$TARGET.old" a sibling name rather than a path inside the folder.
        string root = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        if (OperatingSystem.IsMacOS())
        {
            // The loop walks up from the executable's folder to the nearest ancestor ending in
            // ".app". For example, Foo.app/Contents/MacOS resolves to Foo.app.
            for (var dir = new DirectoryInfo(root); dir != null; dir = dir.Parent)
                if (dir.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                    return dir.FullName;
            return null;
        }
        // Outside macOS the folder holding the executable is the one swapped.
        return root;
    }

    /// <summary>Hand the swap off to a detached script: it waits for this process to exit,
    /// moves the current install out of the way, moves the staged one in, and relaunches.
    /// Returns false (with a reason) when there's nothing safe to swap.</summary>
    public bool StartSwap(string staged, out string error)
    {
        error = "";
        string? target = InstallRoot();
        if (target == null)
        {
            error = "This build isn't running from Mytharyn.app, so it can't update itself.";
            return false;
        }

        try
        {
            // The PID lets the script poll until this process exits. After a true return the
            // caller has to quit for the swap to proceed.
            string pid = Environment.ProcessId.ToString();
            string log = Path.Join(ClientSettings.DataDir, "updates", "update.log");

            if (OperatingSystem.IsWindows())
            {
                // The fixed file name in the temp folder means each run overwrites the previous
                // script.
                string script = Path.Join(Path.GetTempPath(), "mytharyn-update.ps1");
                File.WriteAllText(script, WindowsScript);
                // Bypass lets the freshly written script run under the local policy. The arguments
                // after the script path bind in order to ProcessId, Target, Staged, Exe and Log.
                Process.Start(new ProcessStartInfo("powershell.exe", [
                    "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
                    "-File", script, pid, target, staged, Path.Join(target, "Mytharyn.exe"), log])
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    WorkingDirectory = Path.GetTempPath(),
                });
            }
            else
            {
                // A fresh temp subfolder per run holds the script. The arguments that follow
                // become $1 to $4: PID, target, staged and log.
                string script = Path.Join(Directory.CreateTempSubdirectory("mytharyn-update-").FullName,
                    "mytharyn-update.sh");
                File.WriteAllText(script,
                    OperatingSystem.IsMacOS() ? MacScript : LinuxScript);
                Process.Start(new ProcessStartInfo("/bin/sh", [script, pid, target, staged, log])
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath(),
                });
            }

            // True only means the script was launched. The script reports the swap's outcome to
            // update.log.
            Console.WriteLine($"[update] Swap script started: {staged} → {target}");
            return true;
        }
        catch (Exception ex)
        {
            error = "Could not start the updater: " + ex.Message;
            return false;
        }
    }

    // On macOS the quarantine xattr is stripped from the new bundle.
    private static readonly string MacScript = """
        #!/bin/sh
        PID="$1"; TARGET="$2"; STAGED="$3"; LOG="$4"
        exec >>"$LOG" 2>&1
        echo "[$(date)] updating $TARGET from $STAGED"
        while kill -0 "$PID" 2>/dev/null; do sleep 0.2; done
        BACKUP="$TARGET.old"
        rm -rf "$BACKUP"
        if mv "$TARGET" "$BACKUP"; then
          if mv "$STAGED" "$TARGET"; then
            xattr -dr com.apple.quarantine "$TARGET" 2>/dev/null
            rm -rf "$BACKUP"
            echo "updated"
          else
            echo "install failed, rolling back"
            rm -rf "$TARGET"
            mv "$BACKUP" "$TARGET"
          fi
        else
          echo "could not move the old install aside"
        fi
        open "$TARGET"
        """.ReplaceLineEndings("\n");

    /// <summary>
    /// This script follows the same steps as the macOS one, waiting for the PID to vanish, moving
    /// the target to ".old" and moving staging in. It then restores the executable bit on the main
    /// binary instead of stripping quarantine. If the second move fails, the partial target is
    /// removed and the backup restored. The relaunch runs in every branch, so either the old or the
    /// new install starts.
    /// </summary>
    private static readonly string LinuxScript = """
        #!/bin/sh
        PID="$1"; TARGET="$2"; STAGED="$3"; LOG="$4"
        exec >>"$LOG" 2>&1
        echo "[$(date)] updating $TARGET from $STAGED"
        while kill -0 "$PID" 2>/dev/null; do sleep 0.2; done
        BACKUP="$TARGET.old"
        rm -rf "$BACKUP"
        if mv "$TARGET" "$BACKUP"; then
          if mv "$STAGED" "$TARGET"; then
            chmod +x "$TARGET/Mytharyn"
            rm -rf "$BACKUP"
            echo "updated"
          else
            echo "install failed, rolling back"
            rm -rf "$TARGET"
            mv "$BACKUP" "$TARGET"
          fi
        else
          echo "could not move the old install aside"
        fi
        cd "$TARGET" && nohup ./Mytharyn >/dev/null 2>&1 &
        """.ReplaceLineEndings("\n");

    /// <summary>
    /// Files may stay locked briefly after exit, so moving the install aside is retried up to 30
    /// times, 500 ms apart, about 15 seconds. Staging is copied rather than moved. A failed copy
    /// rolls back to the backup, and the executable is relaunched in every case.
    /// </summary>
    private const string WindowsScript = """
        param([int]$ProcessId, [string]$Target, [string]$Staged, [string]$Exe, [string]$Log)
        function Log($m) { Add-Content -Path $Log -Value "[$(Get-Date -Format o)] $m" }
        Log "updating $Target from $Staged"
        Wait-Process -Id $ProcessId -ErrorAction SilentlyContinue
        $backup = "$Target.old"
        if (Test-Path $backup) { Remove-Item $backup -Recurse -Force -ErrorAction SilentlyContinue }
        $moved = $false
        for ($i = 0; $i -lt 30 -and -not $moved; $i++) {
          try { Move-Item -LiteralPath $Target -Destination $backup -ErrorAction Stop; $moved = $true }
          catch { Start-Sleep -Milliseconds 500 }
        }
        if (-not $moved) { Log "could not move the old install aside"; Start-Process -FilePath $Exe; exit 1 }
        try {
          Copy-Item -LiteralPath $Staged -Destination $Target -Recurse -ErrorAction Stop
          Remove-Item $Staged -Recurse -Force -ErrorAction SilentlyContinue
          Remove-Item $backup -Recurse -Force -ErrorAction SilentlyContinue
          Log "updated"
        } catch {
          Log "install failed, rolling back: $_"
          if (Test-Path $Target) { Remove-Item $Target -Recurse -Force -ErrorAction SilentlyContinue }
          Move-Item -LiteralPath $backup -Destination $Target
        }
        Start-Process -FilePath $Exe
        """;

    /// <summary>This build's version, from its assembly's informational version. Prerelease
    /// and build suffixes (4.0.0-pre.1+abc123) are stripped for the comparison.</summary>
    public static Version CurrentVersion { get; } =
        ParseVersion(typeof(UpdateService).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "0.0.0");

    /// <summary>
    /// Text is cut at the first '-' or '+', so "4.0.0-pre.1+abc123" parses as 4.0.0. Unparsable
    /// text becomes 0.0, which never ranks above the running build.
    /// </summary>
    private static Version ParseVersion(string text)
    {
        int cut = text.IndexOfAny(['-', '+']);
        return Version.TryParse(cut >= 0 ? text[..cut] : text, out var v) ? v : new Version(0, 0);
    }
}
