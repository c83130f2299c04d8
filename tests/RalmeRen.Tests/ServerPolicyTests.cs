/*
 * Covers server-side policies that work on a data folder or on text. They include a scanner that
 * searches scripts in a chosen part of the tree and a resolver that decides whether a script may
 * read or write a relative path under the data root. Folder-config and staff-rights parsing are
 * covered, along with a registry of remote-control plugin windows. Each test instance gets its own
 * temp root, which Dispose removes, and Write creates any missing folders before writing.
 */
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;

namespace RalmeRen.Tests;

public sealed class ServerPolicyTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("rr-data").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private void Write(string rel, string text)
    {
        var path = Path.Combine(_root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void Script_scan_searches_the_chosen_part_of_the_tree()
    {
        // Files go directly under the root, yet matches are reported with a scripts/ prefix.
        // Search ignores case, so FIRE matches fire, and gun.d.ts yields no match.
        Write("weapons/gun.ts", "let a;\nFIRE();\nend");
        Write("weapons/gun.d.ts", "fire");
        Write("lib/util.ts", "fire\nfire");
        Write("main.ts", "nothing");
        // Type names are trimmed and matched ignoring case.
        Assert.True(ScriptScanner.TryParseType(" Lib ", out var lib));

        var weapons = ScriptScanner.Scan(_root, ScriptScanType.Weapons, "fire");
        // A match carries its 1-based line number and the lines on either side.
        var m = Assert.Single(weapons.Matches);
        Assert.Equal(("scripts/weapons/gun.ts", 2, "let a;", "end"), (m.RelPath, m.LineNumber, m.Previous, m.Next));

        // The filter skips lib/util.ts, leaving gun.ts and main.ts searched, and the .d.ts file is
        // not counted at all. With maxMatches 0 the single match is still counted, but the result
        // is flagged truncated.
        var all = ScriptScanner.Scan(_root, ScriptScanType.All, "fire", rel => !rel.Contains("lib"), maxMatches: 0);
        Assert.Equal((2, 1, 1, true), (all.FilesSearched, all.FilesSkipped, all.TotalMatches, all.Truncated));
        Assert.Equal(2, ScriptScanner.Scan(_root, lib, "FIR").TotalMatches);
        Assert.Equal(1, ScriptScanner.Scan(_root, ScriptScanType.Scripts, "thing").TotalMatches);
        // A two-character query throws ArgumentException.
        Assert.Throws<ArgumentException>(() => ScriptScanner.Scan(_root, ScriptScanType.All, "fi"));
        // Occurrences are found ignoring case and without overlap, and the original text is kept:
        // seven a's give two wrapped runs of three and one a left over.
        Assert.Equal("<aaa><aaa>a", ScriptScanner.WrapOccurrences("aaaaaaa", "AAA", "<", ">"));
    }

    [Fact]
    public void Script_file_policy_keeps_scripts_in_the_sandbox()
    {
        // Leading slashes and backslashes are stripped. full is the OS path under the root, and
        // canon is the same path with forward slashes.
        Assert.True(ScriptFilePolicy.TryResolve(_root, "/levels\\a.txt", ScriptFileAccess.Write, out var full, out var canon, out _, out _));
        Assert.Equal((Path.Combine(_root, "levels", "a.txt"), "levels/a.txt"), (full, canon));
        Assert.True(ScriptFilePolicy.TryResolve(_root, "scripts/x.ts", ScriptFileAccess.Read, out _, out _, out _, out _));

        // A refusal returns an error code and leaves full empty. Escaping and drive-relative paths
        // give EINVAL. Reaching Accounts, writing under scripts, writing flags.json at the root
        // and an empty path give EACCES.
        void Refused(string rel, ScriptFileAccess access, string code)
        {
            Assert.False(ScriptFilePolicy.TryResolve(_root, rel, access, out var f, out _, out var c, out _));
            Assert.Equal((code, ""), (c, f));
        }
        Refused("../outside", ScriptFileAccess.Read, "EINVAL");
        Refused("c:x", ScriptFileAccess.Read, "EINVAL");
        Refused("scripts/../Accounts/x", ScriptFileAccess.Read, "EACCES");
        Refused("scripts/x.ts", ScriptFileAccess.Write, "EACCES");
        Refused("flags.json", ScriptFileAccess.Write, "EACCES");
        Refused("", ScriptFileAccess.Write, "EACCES");
        Assert.False(ScriptFilePolicy.IsReadOnly("sub/flags.json"));

        Directory.CreateDirectory(Path.Combine(_root, "real"));
        // A path that runs through a symbolic link is refused, even though the link points inside
        // the root.
        Directory.CreateSymbolicLink(Path.Combine(_root, "link"), Path.Combine(_root, "real"));
        Refused("link/x", ScriptFileAccess.Read, "EACCES");
    }

    [Fact]
    public void Staff_folder_rights_follow_the_folder_config_syntax()
    {
        // The default config lists assets/images before assets for heads, matches file names
        // ignoring case, and has levels as its only level folder. Parse throws on both malformed
        // lines below.
        var config = FolderConfig.Parse(FolderConfig.DefaultText);
        Assert.Equal(["assets/images", "assets"], config.RulesFor(AssetCategory.Head).Select(r => r.Folder));
        Assert.True(config.RulesFor(AssetCategory.Image)[0].MatchesFileName("A.PNG"));
        Assert.Equal(["levels"], config.LevelFolders);
        Assert.Throws<InvalidDataException>(() => FolderConfig.Parse("file assets/*"));
        Assert.Throws<InvalidDataException>(() => FolderConfig.Parse("level ../levels/*"));

        var bad = new List<string>();
        // Rights are trimmed and compared ignoring case, and empty ones are dropped. Comment lines
        // are ignored, and a bad folder line is reported through the callback with its line number
        // and skipped.
        var rights = StaffRights.Parse([" Kick ", ""], [.. StaffRights.DefaultFolderLines(["levels"]), "# c", "w scripts/weapons/*.ts", "x bad/*", "r a/*/b"], bad.Add);
        Assert.True(rights.Has("KICK"));
        Assert.Equal(["line 6: unknown mode \"x\" (expected r, w or rw).", "line 7: wildcards are only allowed in the filename part of \"a/*/b\"."], bad);
        Assert.Equal(FolderAccess.Read, rights.AccessForFile("accounts/ann.txt"));
        Assert.True(rights.HasFolderAccess("rw", "scripts/weapons/gun.ts"));
        Assert.False(rights.HasFolderAccess("rw", "accounts/ann.txt"));
        Assert.False(rights.HasFolderAccess("R", "accounts/ann.txt"));
        // A folder whose name only starts with scripts gets no access.
        Assert.Equal(FolderAccess.None, rights.AccessForFile("scriptsold/x.ts"));
        // Listing is allowed for a folder that a rule covers, and All grants everything.
        Assert.True(rights.CanListDirectory("scripts/weapons"));
        Assert.False(rights.CanListDirectory("other"));
        Assert.True(StaffRights.All.HasFolderAccess("rw", "other/x"));
        // ToLine turns a parsed rule back into its text form.
        Assert.Equal("w scripts/weapons/*.ts", rights.FolderRules[^1].ToLine());
    }

    /// <summary>
    /// Minimal client type; the registry's right check reads its Rights set, which the test edits
    /// to grant or revoke.
    /// </summary>
    private sealed class Client { public HashSet<string> Rights = []; }

    [Fact]
    public void Rc_plugins_open_windows_flush_ops_and_survive_a_reload_grace()
    {
        var sent = new List<(Client, IPacket)>();
        long now = 0;
        // The registry gets a right check, a send callback that records packets, and a clock that
        // reads now, so the test controls time.
        var registry = new RcPluginRegistry<Client>((c, r) => c.Rights.Contains(r), (c, p) => sent.Add((c, p)), () => now);
        var staff = new Client { Rights = { "admin" } };
        var guest = new Client();
        // Width 100 and height 0 come back as 300 and 600, and the right "Admin" is stored as
        // "admin". Registering the same id again throws.
        registry.Register("editor", " Editor ", "Admin", 100, 0, "script:a", "A");
        Assert.Equal((300, 600, "admin"), (registry.Plugins.Single().Width, registry.Plugins.Single().Height, registry.DeclaredRights.Single()));
        Assert.Throws<InvalidOperationException>(() => registry.Register("editor", "E", null, 0, 0, "script:b", "B"));

        // A client without the right gets null and a close packet naming the right. Opening the
        // same window id twice gives null.
        Assert.Null(registry.Open(guest, 1, "editor"));
        Assert.Contains("admin right", ((RcPluginClosePacket)sent[^1].Item2).Reason);
        var session = registry.Open(staff, 1, "editor")!;
        Assert.Null(registry.Open(staff, 1, "editor"));
        // Queued ops are sent together as one JSON array on Flush, and a client that can't see the
        // plugin gets an empty list.
        Assert.True(registry.Enqueue(session.Id, "{\"a\":1}"));
        Assert.True(registry.Enqueue(session.Id, "{\"b\":2}"));
        sent.Clear();
        registry.Flush([staff, guest]);
        Assert.Equal("[{\"a\":1},{\"b\":2}]", ((RcPluginUiPacket)sent[0].Item2).OpsJson);
        Assert.Equal("[]", ((RcPluginListPacket)sent.Single(s => s.Item1 == guest).Item2).PluginsJson);

        // A reload orphans the window; re-registering within the grace hands it back.
        Assert.Single(registry.UnregisterOwnedBy("script:a"));
        // While a session is orphaned, ops are refused and events ignored, but assets can still be
        // fetched. Registering again with the same owner returns the existing session.
        Assert.False(registry.Enqueue(session.Id, "{}"));
        Assert.Equal(RcPluginEventResolution.Ignore, registry.ResolveEvent(staff, 1, out _));
        Assert.True(registry.CanFetchAssets(staff, 1));
        Assert.Same(session, registry.Register("editor", "Editor", "admin", 0, 0, "script:a", "A").Single());
        Assert.Equal(RcPluginEventResolution.Deliver, registry.ResolveEvent(staff, 1, out _));

        // Losing the right closes the window; an orphan past its grace closes on flush.
        staff.Rights.Clear();
        // Once the right is gone, ResolveEvent reports Revoked.
        Assert.Equal(RcPluginEventResolution.Revoked, registry.ResolveEvent(staff, 1, out _));
        staff.Rights.Add("admin");
        var second = registry.Open(staff, 2, "editor")!;
        registry.UnregisterOwnedBy("script:a");
        // Setting the clock to exactly the grace period lets the orphaned second window expire on
        // Flush, which sends its close packet and forgets the session.
        now = RcPluginRegistry<Client>.OrphanGraceMs;
        sent.Clear();
        registry.Flush([]);
        Assert.Equal(2, ((RcPluginClosePacket)sent.Single().Item2).WindowId);
        Assert.Null(registry.GetSession(second.Id));
    }
}
