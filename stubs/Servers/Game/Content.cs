// Stand-in for the Login Server's and game servers' content folders: scripts (system scripts,
// weapons, classes, NPC client scripts) and assets, read from the data folder first and then from
// the GameData folder shipped beside the program, plus the placeholder art of Art.
using System.Security.Cryptography;
using System.Text;

namespace GClient.StandIns;

public sealed class Content
{
    /// <summary>A script as served: its source and the SHA-256 of its UTF-8 text.</summary>
    public sealed record ScriptFile(string Name, string Js, byte[] Hash);

    private readonly string[] _roots;
    /// <summary>Relative asset path ('/' separated) → bytes.</summary>
    private readonly Dictionary<string, byte[]> _assets = new(StringComparer.Ordinal);

    public Content(string dataDir)
    {
        _roots = [Path.GetFullPath(dataDir), Path.Combine(AppContext.BaseDirectory, "GameData")];
        foreach (var (path, png) in Art.Generate())
            _assets[path] = png;
        // Files override the generated art of the same path; the data folder overrides GameData.
        foreach (string root in _roots.Reverse())
        {
            string dir = Path.Combine(root, "assets");
            if (!Directory.Exists(dir)) continue;
            foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                _assets[Path.GetRelativePath(dir, file).Replace('\\', '/')] = File.ReadAllBytes(file);
        }
    }

    /// <summary>The scripts of scripts/<paramref name="folder"/> (*.js), keyed by file name without extension.</summary>
    public Dictionary<string, ScriptFile> Scripts(string folder)
    {
        var scripts = new Dictionary<string, ScriptFile>(StringComparer.OrdinalIgnoreCase);
        foreach (string root in _roots.Reverse())
        {
            string dir = Path.Combine(root, "scripts", folder);
            if (!Directory.Exists(dir)) continue;
            foreach (string file in Directory.EnumerateFiles(dir, "*.js"))
            {
                string name = Path.GetFileNameWithoutExtension(file), js = File.ReadAllText(file);
                scripts[name] = new ScriptFile(name, js, Hash(js));
            }
        }
        return scripts;
    }

    /// <summary>One script of scripts/<paramref name="folder"/>, or "" when there is none.</summary>
    public string Script(string folder, string name) => Scripts(folder).TryGetValue(name, out var s) ? s.Js : "";

    public static byte[] Hash(string js) => SHA256.HashData(Encoding.UTF8.GetBytes(js));

    /// <summary>
    /// Resolves a requested asset name: a name with '/' is a path under assets, a bare name is
    /// matched by file name anywhere (the first in ordinal path order wins). Names that climb out
    /// ("..") or are rooted resolve to nothing.
    /// </summary>
    public bool TryGetAsset(string name, out string resolvedName, out byte[] data)
    {
        resolvedName = name.Replace('\\', '/');
        data = [];
        if (resolvedName.Length == 0 || resolvedName.StartsWith('/') || resolvedName.Split('/').Contains(".."))
            return false;
        if (resolvedName.Contains('/'))
            return _assets.TryGetValue(resolvedName, out data!);
        string file = resolvedName;
        string? match = _assets.Keys.Where(k => Path.GetFileName(k) == file).Order(StringComparer.Ordinal).FirstOrDefault();
        if (match is null) return false;
        resolvedName = match;
        data = _assets[match];
        return true;
    }
}
