using System.Security.Cryptography;
using RalmeRen;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;

namespace GClient.Networking;

/// <summary>
/// Client-side download cache for server-provided assets (maps, GAN characters, GANs,
/// sounds, styles, per-map client scripts). Content is validated by the SHA-256 the
/// server announces; the server only resends a file when this cache's version is stale.
///
/// Each upload gets its own transfer id and is written to a temporary file, which replaces
/// the cached copy only once its hash matches. A refresh of an asset already served from
/// disk yields a fresh callback (<see cref="Refreshed"/>) with the new path.
///
/// On every load we optimistically serve the copy already on disk, then send the SHA-256 of
/// those exact bytes; the server answers <see cref="AssetUpToDatePacket"/> or a fresh upload,
/// which - when it replaces an already served copy - fires <see cref="Refreshed"/> so the
/// caller hot-swaps in the new content.
/// </summary>
public sealed class AssetCache
{
    /// <summary>Fires for a previously served asset once the server delivers a replacement.</summary>
    public event Action<string, AssetCategory, string>? Refreshed;
    private string _cacheRoot;

    /// <summary>The current cache root.</summary>
    public string Root => _cacheRoot;

    private readonly Action<IPacket> _send;
    private readonly Dictionary<string, PendingRequest> _pending = [];
    private readonly Dictionary<uint, Transfer> _transfers = [];

    /// <summary>While held, completions queue in <see cref="_held"/> instead of calling back.</summary>
    private bool _holding;
    private readonly List<(string Name, string? Path, bool Refreshed)> _held = [];

    private static readonly char[] PathSeparators = ['/', '\\'];

    /// <summary>Root of the default-asset cache. <see langword="null"/> until the server sends
    /// its default-asset manifest.</summary>
    private string? _defaultsRoot;
    /// <summary>Default-asset names mapped to their path relative to <see cref="_defaultsRoot"/>.</summary>
    private readonly Dictionary<string, string> _defaultsByName = new(StringComparer.Ordinal);
    /// <summary>Default-asset file names (path stripped) mapped to that relative path.</summary>
    private readonly Dictionary<string, string> _defaultsByFileName = new(StringComparer.Ordinal);

    public AssetCache(string cacheRoot, Action<IPacket> send)
    {
        // The root is normalised once, so the ordinal prefix checks compare paths in the same
        // form.
        _cacheRoot = Path.GetFullPath(cacheRoot);
        _send = send;
        Directory.CreateDirectory(_cacheRoot);
    }

    /// <summary>Points the cache at another root directory (e.g. when the connection
    /// switches between a locally hosted dev server and an online one). Drops any state
    /// tied to the old root rather than awaiting server replies that will never come.</summary>
    public void SetRoot(string cacheRoot)
    {
        // Pending callbacks get null, and partial files under the old root are deleted before the
        // switch.
        FailAll();
        _cacheRoot = Path.GetFullPath(cacheRoot);
        Directory.CreateDirectory(_cacheRoot);
    }

    /// <summary>
    /// Resolves <paramref name="assetName"/> to a local file without contacting the server,
    /// or <see langword="null"/> when nothing usable is cached, so a caller can never start
    /// a download or stall on the network.
    ///
    /// A name with a directory part is treated as the relative path it denotes under the root (and
    /// rejected when it escapes); a bare name is searched for across the whole tree, since assets
    /// may be nested in subdirectories. <paramref name="category"/> matters only for the bare
    /// <see cref="AssetCategory.Font"/> case: fonts are matched through <c>FontNames</c>, exactly as
    /// <see cref="Request(string, AssetCategory, Action{string?})"/> resolves them.
    /// </summary>
    public static string? FindCached(string cacheRoot, string assetName, AssetCategory category = AssetCategory.Unknown)
    {
        if (string.IsNullOrWhiteSpace(assetName) || Path.IsPathRooted(assetName))
            return null;

        string root = Path.GetFullPath(cacheRoot);
        if (!Directory.Exists(root))
            return null;

        if (category == AssetCategory.Font && assetName.IndexOfAny(PathSeparators) < 0)
            return FindFontIn(root, assetName);

        if (assetName.IndexOfAny(PathSeparators) < 0)
        {
            // This walks the whole tree on every call, and the first file with that exact,
            // case-sensitive name wins.
            foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                if (string.Equals(Path.GetFileName(file), assetName, StringComparison.Ordinal))
                    return file;
            }
            return null;
        }

        string candidate = Path.GetFullPath(Path.Combine(root, assetName));
        // This applies the same containment rule as TryGetCachePath, so a name that climbs out of
        // the root resolves to nothing.
        return candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(candidate)
            ? candidate
            : null;
    }

    /// <summary>
    /// Requests an asset, invoking <paramref name="onReady"/> with its local path once it
    /// is available (after the server confirms the cached copy or uploads a fresh one), or
    /// with null if the server has no such asset.
    /// </summary>
    public void Request(string assetName, AssetCategory category, Action<string?> onReady)
        => Request(assetName, category, onReady, onCached: null);

    /// <summary>
    /// As <see cref="Request(string, AssetCategory, Action{string?})"/>, but when an on-disk copy
    /// exists it is optimistically served first: <paramref name="onCached"/> fires with its path.
    /// If the server's fresh upload then replaces it, <see cref="Refreshed"/> fires too. Use this for
    /// long-lived, hot-swappable content.
    /// </summary>
    public void Request(string assetName, AssetCategory category, Action<string?> onReady, Action<string>? onCached)
    {
        // A second request for a name already in flight joins it instead of sending again. Its
        // onCached fires right away if a disk copy was found, and it is also marked for Refreshed.
        if (_pending.TryGetValue(assetName, out var existing))
        {
            existing.Callbacks.Add(onReady);
            if (onCached is not null && existing.CachedPath is not null)
            {
                existing.ServedStale = true;
                onCached(existing.CachedPath);
            }
            return;
        }

        if (string.IsNullOrWhiteSpace(assetName) || Path.IsPathRooted(assetName))
        {
            onReady(null);
            return;
        }

        string? cachedPath;
        if (assetName.IndexOfAny(PathSeparators) < 0)
            cachedPath = category == AssetCategory.Font ? FindCachedFont(assetName) : FindCachedByFileName(assetName);
        else if (TryGetCachePath(assetName, out string nestedCachePath))
            cachedPath = File.Exists(nestedCachePath) ? nestedCachePath : null;
        else
        {
            onReady(null);
            return;
        }

        var request = new PendingRequest { CachedPath = cachedPath, Category = category, ServedStale = onCached is not null && cachedPath is not null };
        request.Callbacks.Add(onReady);

        // This must be registered before the packet goes out, because HandlePacket matches the
        // replies to it by asset name.
        _pending[assetName] = request;
        // An empty hash means there is nothing cached to validate.
        byte[] cachedHash = [];
        if (cachedPath is not null)
        {
            using var stream = File.OpenRead(cachedPath);
            cachedHash = SHA256.HashData(stream);
        }
        // CachedHash validates the copy served above (empty when there is none, which makes
        // the server send the asset outright); Category lets the server resolve a nested name
        // within the right category's directory.
        _send(new AssetRequestPacket { Name = assetName, CachedHash = cachedHash, Category = category });

        if (request.ServedStale)
            onCached!(cachedPath!);
    }

    /// <summary>Returns true if the packet was an asset download packet.</summary>
    public bool HandlePacket(IPacket packet)
    {
        string? cachedPath;
        switch (packet)
        {
            case AssetUpToDatePacket upToDate:
                cachedPath = _pending.TryGetValue(upToDate.Name, out var upToDateRequest)
                    ? upToDateRequest.CachedPath
                    : null;
                Complete(upToDate.Name, cachedPath);
                return true;

            case AssetNotFoundPacket notFound:
                // A default with the requested name serves instead of reporting not-found - the
                // fallback that keeps the player out of a broken state when a map (or its client
                // script) is missing or failed to download.
                Complete(notFound.Name, FindDefault(notFound.Name,
                    _pending.TryGetValue(notFound.Name, out var nfRequest) ? nfRequest.Category : AssetCategory.Unknown));
                return true;

            case DefaultAssetManifestPacket manifest:
                SyncDefaults(manifest);
                return true;

            case AssetBeginPacket begin:
                BeginTransfer(begin);
                return true;

            case AssetChunkPacket chunk:
                // Chunks for an unknown id are dropped, for example after FailAll or a rejected
                // BeginTransfer.
                if (_transfers.TryGetValue(chunk.TransferId, out var transfer))
                {
                    transfer.TempFile.Write(chunk.Data);
                    transfer.Hasher.AppendData(chunk.Data);
                }
                return true;

            case AssetCompletePacket complete:
                FinishTransfer(complete.TransferId);
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Records the default assets the server announces and pre-fetches every default whose
    /// name resolves to a path inside the cache root.
    /// </summary>
    private void SyncDefaults(DefaultAssetManifestPacket manifest)
    {
        // The defaults root is the root that was current when the manifest arrived. FindDefault
        // serves from it only after SetRoot has moved the cache elsewhere.
        _defaultsRoot = _cacheRoot;
        _defaultsByName.Clear();
        _defaultsByFileName.Clear();

        foreach (var (name, category) in manifest.Assets)
        {
            if (!TryGetCachePath(name, out string cached))
                continue;
            _defaultsByName[name] = name;
            // When two defaults share a file name, the first one listed keeps it.
            _defaultsByFileName.TryAdd(Path.GetFileName(name), name);

            // The transfer touches the disk, so do it immediately rather than on first use:
            // the first walk/room entrance would otherwise pause for it.
            // Nothing else depends on the answer.
            Request(name, category, _ => { });
        }
    }

    /// <summary>The stock version of <paramref name="assetName"/> on disk, or null when there is none
    /// or the default cache is this cache's own directory. Named defaults are matched by
    /// path, then by file name, and fonts through <c>FontNames</c>.</summary>
    private string? FindDefault(string assetName, AssetCategory category)
    {
        if (_defaultsRoot is null || _defaultsRoot == _cacheRoot)
            return null;

        // On a miss, TryGetValue leaves relative null, so a non-font name that matches neither map
        // ends at the null check below.
        if (!_defaultsByName.TryGetValue(assetName.Replace('\\', '/'), out string? relative)
            && !_defaultsByFileName.TryGetValue(Path.GetFileName(assetName), out relative)
            && category == AssetCategory.Font
            && FontNames.Find(_defaultsByFileName.Keys, _defaultsByFileName.ContainsKey, Path.GetFileName(assetName)) is { } fontFileName)
            relative = _defaultsByFileName[fontFileName];

        if (relative is null)
            return null;
        string path = Path.GetFullPath(Path.Combine(_defaultsRoot, relative));
        return path.StartsWith(_defaultsRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(path)
            ? path
            : null;
    }

    /// <summary>Starts writing an upload to a temporary file next to its cache path.</summary>
    private void BeginTransfer(AssetBeginPacket begin)
    {
        // The file lands at the server's resolved name, but the completion is keyed by the
        // requested Name, because that is what _pending holds. A path outside the root gets no
        // transfer, and its chunks are then ignored.
        if (!TryGetCachePath(begin.ResolvedName, out string cachePath))
            return;

        // The transfer id in the temp name keeps two uploads for the same cache path from writing
        // into one file.
        string tempPath = $"{cachePath}.{begin.TransferId}.part";
        Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);
        _transfers[begin.TransferId] = new Transfer
        {
            Name = begin.Name,
            CachePath = cachePath,
            ExpectedHash = begin.Hash,
            TempFile = File.Create(tempPath),
            Hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256),
        };
    }

    /// <summary>Moves a finished upload into place when its hash matches, else discards it.</summary>
    private void FinishTransfer(uint transferId)
    {
        if (!_transfers.Remove(transferId, out var transfer))
            return;

        string tempPath = transfer.TempFile.Name;
        // The stream is closed before the file is moved or deleted.
        transfer.TempFile.Dispose();
        byte[] hash = transfer.Hasher.GetHashAndReset();
        transfer.Hasher.Dispose();

        if (hash.AsSpan().SequenceEqual(transfer.ExpectedHash))
        {
            File.Move(tempPath, transfer.CachePath, overwrite: true);
            // refreshed makes Complete raise Refreshed only for requests that were served a disk
            // copy first.
            Complete(transfer.Name, transfer.CachePath, refreshed: true);
            return;
        }

        Console.WriteLine($"[assets] Hash mismatch for '{transfer.Name}', discarding.");
        File.Delete(tempPath);
        // A bad upload completes with null, even when a disk copy had already been served.
        Complete(transfer.Name, null);
    }

    /// <summary>Diverts completions into a queue that <see cref="RunHeld"/> replays later,
    /// so a load in progress is not disturbed while the server streams out replacements.</summary>
    public void SetHolding(bool holding) => _holding = holding;

    /// <summary>The path of a completion queued while held.</summary>
    public bool TryGetHeld(string assetName, out string? path)
    {
        foreach (var held in _held)
        {
            if (held.Name == assetName)
            {
                path = held.Path;
                return true;
            }
        }
        path = null;
        return false;
    }

    /// <summary>Replays the completions recorded while held.</summary>
    public void RunHeld()
    {
        if (_held.Count == 0) return;
        // This works from a snapshot so a callback that holds again and queues new completions
        // does not change the list being walked. Call it after SetHolding(false); while held,
        // Complete puts each entry straight back into _held.
        var queued = _held.ToArray();
        _held.Clear();
        foreach (var (name, path, refreshed) in queued)
            Complete(name, path, refreshed);
    }

    /// <summary>
    /// Abandons every request still waiting on the server, handing each a null (not-found)
    /// result. Called when the connection drops so nothing waits forever, and on a
    /// <see cref="SetRoot"/> switch so a stale partial download can't land in the new root.
    /// Drops any held completions and stops holding first.
    /// </summary>
    public void FailAll()
    {
        // Holding is switched off before completing, otherwise every failure below would only be
        // re-queued and no callback would ever run.
        _held.Clear();
        _holding = false;
        foreach (var transfer in _transfers.Values)
        {
            string tempPath = transfer.TempFile.Name;
            transfer.TempFile.Dispose();
            transfer.Hasher.Dispose();
            try { File.Delete(tempPath); }
            catch (IOException) { }
        }
        _transfers.Clear();

        // The keys are copied first because Complete removes entries from _pending, and removing
        // them while enumerating the dictionary itself would throw.
        foreach (string assetName in new List<string>(_pending.Keys))
            Complete(assetName, null);
    }

    private void Complete(string assetName, string? path, bool refreshed = false)
    {
        // While held, the request stays in _pending, so further requests for the same name keep
        // joining it until RunHeld completes it.
        if (_holding)
        {
            _held.Add((assetName, path, refreshed));
            return;
        }
        // A completion with nothing pending is dropped, for example a late reply after FailAll.
        if (!_pending.Remove(assetName, out var request))
            return;
        // Refreshed runs before the request's own callbacks, and only for a real replacement path.
        if (refreshed && request.ServedStale && path is not null)
            Refreshed?.Invoke(assetName, request.Category, path);
        foreach (var callback in request.Callbacks)
            callback(path);
    }

    private string? FindCachedByFileName(string fileName)
    {
        foreach (string file in Directory.EnumerateFiles(_cacheRoot, "*", SearchOption.AllDirectories))
        {
            if (string.Equals(Path.GetFileName(file), fileName, StringComparison.Ordinal))
                return file;
        }

        return null;
    }

    /// <summary>The cached font file that <paramref name="requestName"/> resolves to.</summary>
    private string? FindCachedFont(string requestName) => FindFontIn(_cacheRoot, requestName);

    /// <summary>The font file anywhere under <paramref name="root"/> that <paramref name="requestName"/>
    /// resolves to; the first file found wins when several share a file name.</summary>
    private static string? FindFontIn(string root, string requestName)
    {
        var byFileName = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            byFileName.TryAdd(Path.GetFileName(file), file);

        string? match = FontNames.Find(byFileName.Keys, byFileName.ContainsKey, requestName);
        return match is null ? null : byFileName[match];
    }

    /// <summary>
    /// Resolves a protocol-supplied asset name to the path under the cache root it denotes,
    /// rejecting anything that could escape the root via rooting or traversal.
    /// </summary>
    private bool TryGetCachePath(string assetName, out string cachePath)
    {
        cachePath = "";

        if (string.IsNullOrWhiteSpace(assetName) || Path.IsPathRooted(assetName))
            return false;

        string candidate = Path.GetFullPath(Path.Combine(_cacheRoot, assetName));
        // The trailing separator rejects the root itself and siblings that only share its prefix.
        // For example, with root /c/cache, "../cache2/x" resolves to /c/cache2/x, which fails
        // because the prefix must be /c/cache/.
        if (!candidate.StartsWith(_cacheRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return false;

        cachePath = candidate;
        return true;
    }

    private sealed class Transfer
    {
        public required string Name;
        public required string CachePath;
        public required byte[] ExpectedHash;
        public required FileStream TempFile;
        public required IncrementalHash Hasher;
    }

    private sealed class PendingRequest
    {
        public string? CachedPath;
        public AssetCategory Category;
        public bool ServedStale;
        public readonly List<Action<string?>> Callbacks = [];
    }
}
