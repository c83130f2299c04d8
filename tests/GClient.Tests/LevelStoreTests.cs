/*
 * Tests a LevelStore whose outgoing packets are captured in a list and whose reply packets are fed
 * back by hand through HandlePacket. Each test makes requests by name, checks the packets the
 * store sent, then hands over the server's answer and checks what the completion callbacks
 * received. Together the tests cover level and gmap downloads, the hash-carrying re-request that
 * is answered by an up-to-date reply, and the ways a request can end with null.
 */
using System.Security.Cryptography;
using GClient.Networking;
using RalmeRen.Levels;
using RalmeRen.Networking;
using RalmeRen.Networking.Packets;
using Xunit;

namespace GClient.Tests;

public class LevelStoreTests
{
    private readonly List<IPacket> _sent = [];
    private readonly LevelStore _store;

    /// <summary>
    /// The store's send delegate is the list's Add, so every packet it sends is appended to _sent
    /// in send order for the assertions.
    /// </summary>
    public LevelStoreTests() => _store = new LevelStore(_sent.Add);

    private static byte[] EncodedLevel()
    {
        // A 2×2 level with one layer of four tiles, the last of which is the empty tile, encoded
        // to the raw bytes a server would hold.
        var level = new LevelData { Width = 2, Height = 2, TilesetWidthTiles = 4, TilesetHeightTiles = 4 };
        level.Layers.Add([0, 1, 2, LevelData.EmptyTile]);
        return LevelCodec.Encode(level);
    }

    /// <summary>
    /// The body is compressed the way the server sends it, and RawSize records the uncompressed
    /// length the store is told to expect.
    /// </summary>
    private static LevelDataPacket DataPacket(string name, byte[] raw) => new()
    {
        Name = name, TilesetName = "tiles.png", DeflatedData = LevelCodec.Compress(raw), RawSize = (uint)raw.Length,
    };

    [Fact]
    public void Level_is_requested_received_and_decoded()
    {
        (LevelData? Data, string? Tileset) got = default;
        _store.Request("start.glvl", (data, tileset) => got = (data, tileset));

        var request = Assert.IsType<LevelRequestPacket>(Assert.Single(_sent));
        Assert.Equal("start.glvl", request.Name);
        // Nothing is kept for this name yet, so the request carries an empty hash.
        Assert.Empty(request.CachedHash);
        Assert.True(_store.HandlePacket(DataPacket("start.glvl", EncodedLevel())));
        Assert.Equal("tiles.png", got.Tileset);
        Assert.Equal(2, got.Data!.GetTile(0, 0, 1));
    }

    [Fact]
    public void Kept_copy_answers_up_to_date_with_a_fresh_instance()
    {
        byte[] raw = EncodedLevel();
        var got = new List<(LevelData? Data, string? Tileset)>();
        _store.Request("a.glvl", (d, t) => got.Add((d, t)));
        _store.HandlePacket(DataPacket("a.glvl", raw));
        // This changes the first delivered instance, so the later read of 0 at the same spot
        // proves the up-to-date answer is decoded again rather than sharing this object.
        got[0].Data!.SetTile(0, 0, 0, 3);

        // Two requests for one name (any case) send one packet, carrying the kept copy's hash.
        _store.Request("A.glvl", (d, t) => got.Add((d, t)));
        _store.Request("a.glvl", (d, t) => got.Add((d, t)));
        Assert.Equal(2, _sent.Count);
        // The hash is SHA-256 of the raw encoded bytes, not of the compressed packet body.
        Assert.Equal(SHA256.HashData(raw), ((LevelRequestPacket)_sent[1]).CachedHash);
        // The reply's tileset name is empty, yet the callbacks below get "tiles.png", which is the
        // tileset kept from the first download.
        _store.HandlePacket(new LevelUpToDatePacket { Name = "a.glvl", TilesetName = "" });

        // That is three results: the first download plus one for each of the two waiters that
        // shared the single re-request.
        Assert.Equal(3, got.Count);
        Assert.Equal("tiles.png", got[1].Tileset);
        // Each waiter gets its own decoded instance.
        Assert.NotSame(got[1].Data, got[2].Data);
        Assert.Equal(0, got[1].Data!.GetTile(0, 0, 0));
    }

    [Fact]
    public void Gmap_is_requested_received_and_decoded()
    {
        GmapInfo? info = null;
        _store.RequestGmap("world.gmap", i => info = i);
        Assert.Equal("world.gmap", Assert.IsType<GmapRequestPacket>(Assert.Single(_sent)).Name);

        // A 2×1 map whose second cell has no level name.
        byte[] raw = GmapCodec.Encode(new GmapData { Width = 2, Height = 1, LevelNames = ["w0.glvl", ""] });
        Assert.True(_store.HandlePacket(new GmapDataPacket
        {
            Name = "world.gmap", TilesetName = "tiles.png", WindowRadius = 1, SegWidth = 64, SegHeight = 32,
            DeflatedData = LevelCodec.Compress(raw), RawSize = (uint)raw.Length,
        }));

        Assert.Equal(("tiles.png", 1, 64, 32), (info!.TilesetName, info.WindowRadius, info.SegWidth, info.SegHeight));
        Assert.Equal("w0.glvl", info.Map.NameAt(0, 0));
    }

    [Fact]
    public void Failures_complete_with_null_and_reloads_pass_through()
    {
        var results = new List<object?>();
        // Each callback adds the level, or the tileset when the level is null, so a null entry
        // means both arguments were null.
        _store.Request("gone.glvl", (d, t) => results.Add(d ?? (object?)t));
        _store.RequestGmap("gone.gmap", i => results.Add(i));
        _store.Request("bad.glvl", (d, t) => results.Add(d ?? (object?)t));
        _store.Request("later.glvl", (d, t) => results.Add(d ?? (object?)t));

        Assert.True(_store.HandlePacket(new LevelNotFoundPacket { Name = "gone.glvl" }));
        Assert.True(_store.HandlePacket(new LevelNotFoundPacket { Name = "gone.gmap" }));
        // A body of three bytes that cannot decompress to the stated 9 bytes is still consumed,
        // and it completes its request with null.
        Assert.True(_store.HandlePacket(new LevelDataPacket { Name = "bad.glvl", DeflatedData = [1, 2, 3], RawSize = 9 }));
        // A reload is not an answer. It returns false and leaves later.glvl pending.
        Assert.False(_store.HandlePacket(new LevelReloadPacket { Name = "later.glvl" }));
        Assert.Equal([null, null, null], results);

        // FailAll completes the one request still pending with null, giving the fourth result.
        _store.FailAll();
        Assert.Equal(4, results.Count);
        Assert.Null(results[3]);
    }
}
