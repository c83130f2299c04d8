/*
 * Feeds WeaponStore the list and script packets a server would send, and records the packets it
 * sends back and the scripts it reports ready. All stores in a test share one temporary root, so a
 * second store acts as a later session that reads the first one's cache; Dispose deletes the root.
 * The tests cover caching, cache copies that must be refused, scripts with a mismatched hash,
 * flags ignored while TrustFlags returns false, and weapons dropped from the list.
 */
using System.Security.Cryptography;
using System.Text;
using GClient.Scripting;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;
using Xunit;

namespace GClient.Tests;

public class WeaponStoreTests : IDisposable
{
    private const string Js = "weapon.onCreated = () => {};";
    private static readonly byte[] Hash = SHA256.HashData(Encoding.UTF8.GetBytes(Js));
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly List<IPacket> _sent = [];
    private readonly List<(string Name, string Js, WeaponFlags Flags)> _ready = [];

    private WeaponStore NewStore(bool trusted = true)
    {
        var store = new WeaponStore(_root, _sent.Add) { TrustFlags = () => trusted };
        store.WeaponReady += (name, js, flags) => _ready.Add((name, js, flags));
        return store;
    }

    private static WeaponListPacket List(byte[] hash) => new() { Weapons = [("sword", hash, WeaponFlags.Persistent)] };

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string CacheFile => Path.Join(_root, "scripts", "weapons", "sword.gw");

    [Fact]
    public void Weapon_is_downloaded_cached_and_reloaded_from_the_cache()
    {
        var store = NewStore();
        store.HandlePacket(List(Hash));
        // Announcing a hash the store doesn't have makes it ask for the script by name.
        Assert.Equal("sword", Assert.IsType<WeaponRequestPacket>(Assert.Single(_sent)).Name);
        Assert.True(store.HandlePacket(new WeaponScriptPacket { Name = "sword", Hash = Hash, Js = Js, Flags = WeaponFlags.Persistent }));
        Assert.Equal(("sword", Js, WeaponFlags.Persistent), Assert.Single(_ready));
        // Weapon names are looked up regardless of case.
        Assert.True(store.IsGranted("SWORD"));
        // The cache file doesn't hold the script as readable text.
        Assert.DoesNotContain("onCreated", Encoding.Latin1.GetString(File.ReadAllBytes(CacheFile)));

        // A later session grants the same hash: the script comes from the cache, nothing is asked for.
        NewStore().HandlePacket(List(Hash));
        // The second store loads from the cache: still only one request has been sent, and there
        // is a second ready event.
        Assert.Single(_sent);
        Assert.Equal(2, _ready.Count);
    }

    [Fact]
    public void Cache_copies_that_do_not_match_are_refused()
    {
        NewStore().HandlePacket(new WeaponScriptPacket { Name = "sword", Hash = Hash, Js = Js });
        byte[] good = File.ReadAllBytes(CacheFile);

        // A tampered byte, a copy sealed under another key, and a copy of another version.
        byte[] tampered = (byte[])good.Clone();
        tampered[^1] ^= 1;
        byte[] foreign = (byte[])good.Clone();
        // Re-encrypts the script under a key hashed from another string. It reuses the 12 nonce
        // bytes at offset 37 of the good file and writes the 16-byte tag at 49 and the ciphertext
        // from 65, so the copy keeps its layout but was sealed under another key.
        using (var aes = new AesGcm(SHA256.HashData("another machine"u8), 16))
            aes.Encrypt(good.AsSpan(37, 12), Encoding.UTF8.GetBytes(Js), foreign.AsSpan(65), foreign.AsSpan(49, 16));
        // A valid copy is still refused when the list announces another hash.
        byte[] otherHash = SHA256.HashData("older"u8);

        foreach (var (file, announced) in new[] { (tampered, Hash), (foreign, Hash), (good, otherHash) })
        {
            File.WriteAllBytes(CacheFile, file);
            _sent.Clear();
            _ready.Clear();
            NewStore().HandlePacket(List(announced));
            Assert.Empty(_ready);
            // Each refused copy leads to a fresh request instead of a ready script.
            Assert.IsType<WeaponRequestPacket>(Assert.Single(_sent));
        }
    }

    [Fact]
    public void Bad_scripts_untrusted_flags_and_dropped_weapons()
    {
        var store = NewStore(trusted: false);
        var removed = new List<(string, WeaponFlags)>();
        IReadOnlyDictionary<string, WeaponFlags>? applied = null;
        store.WeaponRemoved += (name, flags) => removed.Add((name, flags));
        store.WeaponListApplied += granted => applied = granted;

        // A script whose text doesn't hash to its stated value is neither reported nor cached.
        store.HandlePacket(new WeaponScriptPacket { Name = "sword", Hash = Hash, Js = Js + " " });
        Assert.Empty(_ready);
        Assert.False(File.Exists(CacheFile));

        store.HandlePacket(List(Hash));
        store.HandlePacket(new WeaponScriptPacket { Name = "sword", Hash = Hash, Js = Js, Flags = WeaponFlags.Persistent });
        // While TrustFlags returns false, the packet's Persistent flag is reported as None.
        Assert.Equal(WeaponFlags.None, Assert.Single(_ready).Flags);

        // An empty list removes the weapon with the flags it was given, reports an empty grant
        // set, and deletes the weapon's cache file.
        store.HandlePacket(new WeaponListPacket());
        Assert.Equal(("sword", WeaponFlags.None), Assert.Single(removed));
        Assert.Empty(applied!);
        Assert.False(store.IsGranted("sword"));
        Assert.False(File.Exists(CacheFile));
    }
}
