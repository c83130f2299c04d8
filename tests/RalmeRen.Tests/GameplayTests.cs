/*
 * Exercises gameplay helpers through their results: an NPC move queue that advances segments over
 * time and reports events, obstacle and rectangle checks, angle-to-facing and velocity math for
 * projectiles, normalisation of animation parameter strings, reading PNG size from a header, and
 * resolving font requests to stored file names. Each test builds its input inline, so no state is
 * shared between tests.
 */
using RalmeRen.Animations;
using RalmeRen.Assets;
using RalmeRen.Npcs;
using RalmeRen.Players;

namespace RalmeRen.Tests;

public class GameplayTests
{
    [Fact]
    public void Npc_move_queue_runs_segments_in_order_with_events()
    {
        var queue = new NpcMoveQueue();
        float x = 0, y = 0;
        // Offsets are relative. The first move into an empty queue reports replaced as true. The
        // second uses Append, so it is queued after the first, replaced2 is false, and the end
        // target sums both offsets to (2, 3).
        queue.Move(x, y, 2, 0, 1, NpcMoveOptions.ApplyDir, out var replaced);
        queue.Move(x, y, 0, 3, 1, NpcMoveOptions.Append | NpcMoveOptions.Cache | NpcMoveOptions.FinishedEvent, out var replaced2);
        Assert.True(replaced);
        Assert.False(replaced2);
        Assert.Equal((2f, 3f), queue.EndTarget(x, y));

        var events = new List<NpcMoveEvent>();
        // Half of the first one-second segment moves x from 0 to 1. It emits one event whose
        // facing comes from ApplyDir, and 0.5 s stays in the head segment.
        queue.Advance(ref x, ref y, 0.5f, null, events);
        Assert.Equal((1f, 0f), (x, y));
        Assert.True(events.Single().AppliesDir);
        Assert.Equal(Direction.Right, events[0].Facing);
        Assert.Equal(0.5f, queue.Remaining().First().Duration);

        events.Clear();
        // A 5 s step runs past both segments. The events are the rest of the first segment
        // (Moved), the start of the appended one (Started, facing Down), then its movement (Moved,
        // carrying the finished flag). The queue ends empty at (2, 3).
        queue.Advance(ref x, ref y, 5, null, events);
        Assert.Equal((2f, 3f), (x, y));
        Assert.Equal([NpcMoveEventKind.Moved, NpcMoveEventKind.Started, NpcMoveEventKind.Moved], events.Select(e => e.Kind));
        Assert.True(events[^1].FiresFinished);
        Assert.Equal(Direction.Down, events[1].Facing);
        Assert.False(queue.IsMoving);
    }

    [Fact]
    public void Npc_move_stops_at_an_obstacle_and_reports_it()
    {
        var queue = new NpcMoveQueue();
        float x = 0, y = 0;
        queue.Move(x, y, 4, 0, 1, NpcMoveOptions.BlockCheck | NpcMoveOptions.FinishedEvent, out _);
        var events = new List<NpcMoveEvent>();
        // The predicate turns true at x >= 2.5, so the NPC stops just short of it. The last event
        // is Blocked with the finished flag, and the queue is cleared.
        queue.Advance(ref x, ref y, 1, (px, _) => px >= 2.5f, events);
        Assert.InRange(x, 2.49f, 2.5f);
        Assert.Equal(NpcMoveEventKind.Blocked, events[^1].Kind);
        Assert.True(events[^1].FiresFinished);
        Assert.Equal(0, queue.Count);

        Assert.Equal((0f, 1f, 2f, 1f), NpcMoveQueue.BlockFootprint(true, true, 0, 0, 16, 16));
        Assert.False(NpcMoveQueue.TryGetBlockRect(true, false, false, 0, 0, 0, 0, out _));
        // Rectangles that share only the edge x = 1 do not overlap, while a zero-size rectangle
        // strictly inside another one does.
        Assert.False(NpcMoveQueue.RectsOverlap(0, 0, 1, 1, 1, 0, 1, 1));
        Assert.True(NpcMoveQueue.RectsOverlap(0.5f, 0.2f, 0, 0, 0, 0, 1, 1));
    }

    [Fact]
    public void Projectile_angles_face_and_fly_the_right_way()
    {
        // Angles are in radians with positive meaning up: pi/2 faces Up and gives a velocity of
        // (0, -10), so y grows downward.
        Assert.Equal(Direction.Right, ProjectileMath.DirectionFor(0.2f));
        Assert.Equal(Direction.Up, ProjectileMath.DirectionFor(MathF.PI / 2));
        Assert.Equal(Direction.Left, ProjectileMath.DirectionFor(-MathF.PI));
        Assert.Equal(Direction.Down, ProjectileMath.DirectionFor(-MathF.PI / 2));
        var (vx, vy) = ProjectileMath.VelocityFor(MathF.PI / 2, 10);
        Assert.Equal((0, -10), (MathF.Round(vx), MathF.Round(vy)));
    }

    [Fact]
    public void Ani_params_accept_only_small_json_arrays()
    {
        // Null and an empty array both give an empty string, and a valid array keeps its compact
        // form. An object, malformed JSON and an array of 17 items all give null.
        Assert.Equal("", AniParamsRules.Normalize(null));
        Assert.Equal("", AniParamsRules.Normalize("[ ]"));
        Assert.Equal("[1,\"a\"]", AniParamsRules.Normalize("[1,\"a\"]"));
        Assert.Null(AniParamsRules.Normalize("{\"a\":1}"));
        Assert.Null(AniParamsRules.Normalize("[1,"));
        Assert.Null(AniParamsRules.Normalize("[" + string.Join(',', Enumerable.Range(0, 17)) + "]"));
    }

    [Fact]
    public void Png_size_is_read_from_the_header()
    {
        // A temporary file holds a hand-built header. A valid header yields its size. A negative
        // width, a header cut to 20 bytes and, after deletion, a missing file all return false
        // rather than throwing.
        var path = Path.GetTempFileName();
        try
        {
            byte[] header = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 1, 0, 0, 0, 0, 32, 8, 6];
            File.WriteAllBytes(path, header);
            Assert.True(PngInfo.TryReadSize(path, out var w, out var h));
            Assert.Equal((256, 32), (w, h));
            header[16] = 0x80; // negative width
            File.WriteAllBytes(path, header);
            Assert.False(PngInfo.TryReadSize(path, out _, out _));
            File.WriteAllBytes(path, header[..20]);
            Assert.False(PngInfo.TryReadSize(path, out _, out _));
        }
        finally { File.Delete(path); }
        Assert.False(PngInfo.TryReadSize(path, out _, out _));
    }

    [Fact]
    public void Font_requests_resolve_to_a_stored_file()
    {
        string[] files = ["Sans.OTF", "sans.otf", "Mono-Bold.ttf"];
        // A bold Mono request resolves to the stored bold file through the exists predicate.
        // Lookup ignores case, so "SANS" finds the first stored variant. A name with an extension
        // is its own only candidate, and an unknown face gives null.
        Assert.Equal("Mono-Bold.ttf", FontNames.Find(files, files.Contains, FontNames.FaceName("Mono", true, false)));
        Assert.Equal("Sans.OTF", FontNames.Find(files, _ => false, "SANS"));
        Assert.Equal(["x.TTF"], FontNames.Candidates("x.TTF"));
        Assert.Null(FontNames.Find(files, files.Contains, "Serif"));
    }
}
