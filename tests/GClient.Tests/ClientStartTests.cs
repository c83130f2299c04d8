using System.Buffers.Binary;
using System.IO.Compression;
using Xunit;

namespace GClient.Tests;

/// <summary>Start, login form, typing, snapshot, resize and quit, on the built client.</summary>
[Collection("client")]
public class ClientStartTests
{
    [Fact]
    public void StartsIntoTheLoginFormAndSnapshotsIt()
    {
        using var client = new ClientProcess();
        // All five login-form controls must be found before the window is checked.
        foreach (var name in new[] { "email", "password", "remember", "submit", "toggle" })
            client.Control(name);
        // When Window gives null, the default tuple makes the assert fail instead of throwing.
        Assert.Equal(("Lanlabex", 1280, 720), client.Window() is { } w ? (w.Title, w.W, w.H) : default);

        var png = client.Snapshot();
        // The first snapshot of a run is numbered 0.
        Assert.Equal(Path.Join(client.SnapshotDir, "snapshot-0.png"), png);
        Assert.Equal((1280, 720), PngSize(png));
        // A drawn form, not a blank frame: the pixels take many values.
        Assert.True(DistinctBytes(png) > 40);
    }

    [Fact]
    public void TypedEmailAndPasswordReachTheLogin()
    {
        // The test waits only for the log line written when login starts, so nothing has to answer
        // at AuthUrl.
        using var client = new ClientProcess("""{ "AuthUrl": "http://127.0.0.1:9" }""");
        var (ex, ey) = client.Control("email");
        var (px, py) = client.Control("password");
        var submit = client.Control("submit");
        client.Click(ex, ey);
        client.Type("me@lan.lab");
        client.Click(px, py);
        client.Type("secret");
        client.Click(submit.X, submit.Y);
        client.WaitLine(@"\[auth\] Logging in me@lan\.lab");
    }

    [Fact]
    public void ResizedWindowSnapshotsAtItsNewSize()
    {
        using var client = new ClientProcess();
        client.Control("toggle");
        client.Resize(1000, 600);
        var deadline = DateTime.UtcNow + ClientProcess.Timeout;
        while (client.Window() is not { W: 1000, H: 600 } && DateTime.UtcNow < deadline) Thread.Sleep(100);
        // Gives the client time to draw a frame at the new size before the snapshot.
        Thread.Sleep(500);
        Assert.Equal((1000, 600), PngSize(client.Snapshot()));
    }

    [Fact]
    public void EscapeQuits()
    {
        using var client = new ClientProcess();
        client.Control("toggle");
        client.Key(ClientProcess.Keycode.Escape);
        Assert.True(client.WaitExit(), client.Output);
    }

    static (int, int) PngSize(string path)
    {
        // In a PNG, width and height are big-endian 32-bit ints at offsets 16 and 20: an 8-byte
        // signature, then the IHDR chunk's 4-byte length and 4-byte type.
        var head = File.ReadAllBytes(path).AsSpan(16, 8);
        return (BinaryPrimitives.ReadInt32BigEndian(head), BinaryPrimitives.ReadInt32BigEndian(head[4..]));
    }

    /// <summary>Distinct byte values of the PNG's inflated image data.</summary>
    static int DistinctBytes(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var idat = new MemoryStream();
        // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, hence 12 +
        // length. The data of every IDAT chunk is joined because one zlib stream can span several
        // chunks.
        for (int at = 8; at < bytes.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(at));
            if (bytes.AsSpan(at + 4, 4).SequenceEqual("IDAT"u8)) idat.Write(bytes, at + 8, length);
            at += 12 + length;
        }
        idat.Position = 0;
        var seen = new HashSet<int>();
        using var z = new ZLibStream(idat, CompressionMode.Decompress);
        // This counts bytes of the filtered scanlines, row filter bytes included; a blank frame
        // still gives only a few values.
        for (int b; (b = z.ReadByte()) >= 0;) seen.Add(b);
        return seen.Count;
    }
}
