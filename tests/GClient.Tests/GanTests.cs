using GClient.Animations;
using Microsoft.Xna.Framework;
using RalmeRen.Networking;
using RalmeRen.Players;
using Xunit;

namespace GClient.Tests;

public class GanTests
{
    /// <summary>
    /// Uses every line kind the parser knows: header flags, three sprite kinds, frames with and
    /// without direction= and durationms=, a sound and a script block.
    /// </summary>
    private const string Walk = """
        # a walk cycle
        loop
        setbackto idle
        defaulthead head3.png
        sprite 0 kind=body x=0 y=0 width=32 height=32
        sprite 1 kind=plain source=shadow.png x=0 y=32 width=24 height=12
        sprite 2 kind=attrsprite attrname=hat x=0 y=0 width=48 height=48
        frame durationms=120
        placement spriteindex=0 y=16
        placement spriteindex=1 direction=right x=4 scalex=2 a=128 rotationdeg=90
        sound file=step.wav dy=1.5
        frame
        placement spriteindex=2 direction=up
        script
        /*gani-bundle*/
          var x = 1;
        """;

    [Fact]
    public void Parser_reads_every_field()
    {
        GanData gan = GanParser.Parse(Walk);

        Assert.True(gan.Loop);
        Assert.False(gan.Continuous);
        Assert.Equal("idle", gan.SetBackTo);
        Assert.Equal("head3.png", gan.DefaultHead);
        // Everything after the script line is kept, its inner indentation included.
        Assert.Equal("/*gani-bundle*/\n  var x = 1;", gan.Script);
        Assert.Equal(GanSpriteKind.AttrSprite, gan.Sprites[2].Kind);
        Assert.Equal("hat", gan.Sprites[2].AttrName);
        Assert.Equal(("shadow.png", 32f, 24f), (gan.Sprites[1].Source, gan.Sprites[1].Y, gan.Sprites[1].Width));

        Assert.Equal(2, gan.Frames.Count);
        GanFrame first = gan.Frames[0];
        Assert.Equal(120, first.DurationMs);
        // The sound has no dx, so dx reads as 0.
        Assert.Equal(new GanSound("step.wav", 0, 1.5f), Assert.Single(first.Sounds));
        // One row per Direction, in the enum's numeric order; no direction= means every row.
        Assert.Equal(4, first.Directions.Length);
        // A placement without direction= goes into every row, so Up holds only sprite 0, while
        // Right holds sprite 0 and then sprite 1.
        Assert.Single(first.Directions[(int)Direction.Up]);
        // Worked example: spriteindex 1, x=4, y absent so 0, scalex=2, scaley absent so 1, r, g
        // and b absent so 255, a=128, rotationdeg=90.
        Assert.Equal(new GanPlacement(1, 4, 0, 2, 1, 255, 255, 255, 128, 90), first.Directions[(int)Direction.Right][1]);
        // The second frame has no durationms, so it gets 50.
        Assert.Equal(50, gan.Frames[1].DurationMs);
        Assert.Single(gan.Frames[1].Directions[(int)Direction.Up]);
        // direction=up puts sprite 2 in the Up row only, so Down stays empty.
        Assert.Empty(gan.Frames[1].Directions[(int)Direction.Down]);
    }

    [Fact]
    public void Parser_keeps_the_player_safe_from_bad_data()
    {
        GanData gan = GanParser.Parse("singledirection\nsprite 0 kind=head\nframe durationms=0\nplacement spriteindex=7\nplacement spriteindex=0");
        // A 0 ms frame would spin the player's frame loop forever; a placement of a missing sprite would throw in Draw.
        Assert.True(gan.Frames[0].DurationMs > 0);
        // The placement of sprite 7 is dropped because no sprite 7 exists. With singledirection,
        // every row holds just the sprite 0 placement.
        Assert.All(gan.Frames[0].Directions, row => Assert.Equal(0, Assert.Single(row).SpriteIndex));

        // Errors name the 1-based line: a sound before any frame, an unknown sprite kind, an
        // unknown direction.
        Assert.Contains("line 2", Assert.Throws<InvalidDataException>(() => GanParser.Parse("loop\nsound file=a.wav")).Message);
        Assert.Contains("line 1", Assert.Throws<InvalidDataException>(() => GanParser.Parse("sprite 0 kind=sword")).Message);
        Assert.Contains("line 2", Assert.Throws<InvalidDataException>(() => GanParser.Parse("frame\nplacement spriteindex=0 direction=north")).Message);
        // A colour channel above 255 and an unknown key are both refused.
        Assert.Throws<InvalidDataException>(() => GanParser.Parse("frame\nplacement spriteindex=0 r=300"));
        Assert.Throws<InvalidDataException>(() => GanParser.Parse("frame durationms=10 speed=2"));
    }

    [Fact]
    public void Manager_loads_caches_and_hot_swaps_animations()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Join(dir, "idle.gan"), "frame durationms=100");
        var requests = new List<(string Name, AssetCategory Category, Action<string?> OnReady)>();
        // The fetch stub records each request and, when the file is already in dir, reports it as
        // cached at once, as a disk cache would.
        var gans = new GanManager((name, category, onReady, onCached) =>
        {
            requests.Add((name, category, onReady));
            if (File.Exists(Path.Join(dir, name))) onCached?.Invoke(Path.Join(dir, name));
        });

        // The disk copy serves at once; the fresh answer later delivers the same file again.
        GanData? served = null;
        gans.Request("idle", gan => served = gan);
        Assert.Equal(100, served!.Frames[0].DurationMs);
        // A name without an extension is requested as name.gan in the Gan category.
        Assert.Equal(("idle.gan", AssetCategory.Gan), (requests[0].Name, requests[0].Category));
        requests[0].OnReady(Path.Join(dir, "idle.gan"));
        Assert.NotNull(gans.Get("idle.gan"));
        int version = gans.Version;

        // A missing animation is asked for once, then remembered as failed.
        Assert.Null(gans.Get("run"));
        Assert.Null(gans.Get("run"));
        Assert.Equal(2, requests.Count);
        // A null path marks the load failed; Request then calls back with null at once and sends
        // nothing new.
        requests[1].OnReady(null);
        GanData? late = new();
        gans.Request("run", gan => late = gan);
        Assert.Null(late);
        Assert.Equal(2, requests.Count);

        // A refresh replaces the loaded animation, and a bad file keeps the old one.
        File.WriteAllText(Path.Join(dir, "new.gan"), "frame durationms=300");
        gans.OnAssetRefreshed("idle.gan", AssetCategory.Gan, Path.Join(dir, "new.gan"));
        Assert.Equal(300, gans.Get("idle")!.Frames[0].DurationMs);
        // Version rises on every swap, so users of the old animation can tell it changed.
        Assert.True(gans.Version > version);
        File.WriteAllText(Path.Join(dir, "bad.gan"), "frame durationms=x");
        gans.OnAssetRefreshed("idle.gan", AssetCategory.Gan, Path.Join(dir, "bad.gan"));
        Assert.Equal(300, gans.Get("idle")!.Frames[0].DurationMs);
        // Names it never loaded are ignored.
        version = gans.Version;
        gans.OnAssetRefreshed("other.gan", AssetCategory.Gan, Path.Join(dir, "new.gan"));
        Assert.Equal(version, gans.Version);
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public void Body_recolouring_replaces_only_key_colours()
    {
        // Recolouring keeps each pixel's alpha, so 200 stays 200; the fully transparent coat pixel
        // and the non-key colour keep their values.
        var colors = PlayerColors.Default;
        Rgb coat = PlayerColors.KeyColors[PlayerColors.Coat], belt = PlayerColors.KeyColors[PlayerColors.Belt];
        Color[] pixels =
        [
            new Color(coat.R, coat.G, coat.B, (byte)200),
            new Color(belt.R, belt.G, belt.B, (byte)255),
            new Color(10, 20, 30, 255),
            new Color(coat.R, coat.G, coat.B, (byte)0),
        ];

        GanManager.Recolor(pixels, colors);

        Assert.Equal(new Color(colors[PlayerColors.Coat].R, colors[PlayerColors.Coat].G, colors[PlayerColors.Coat].B, (byte)200), pixels[0]);
        Assert.Equal(new Color(colors[PlayerColors.Belt].R, colors[PlayerColors.Belt].G, colors[PlayerColors.Belt].B, (byte)255), pixels[1]);
        Assert.Equal(new Color(10, 20, 30, 255), pixels[2]);
        Assert.Equal(new Color(coat.R, coat.G, coat.B, (byte)0), pixels[3]);
    }
}
