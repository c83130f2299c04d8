/*
 * Runs each test on both JavaScript engines. It checks that a CommandDispatcher queues script
 * calls to registered commands and passes them to the host, in order, as parsed JSON arguments
 * only on Flush. A failing handler or unknown command does not stop the rest of the batch, and a
 * later registration replaces an earlier one. Flush hooks and promise callbacks add their commands
 * to the same batch.
 */
using System.Text.Json;
using Xunit;

namespace TaldeZa.Tests;

public class DispatcherTests
{
    [Theory, V8, Jsc]
    public void Script_commands_reach_the_host_as_one_batch(string engine)
    {
        using var js = Engines.Create(engine);
        var d = new CommandDispatcher(js);
        var got = new List<string>();
        d.Register("say", a => got.Add(string.Join("|", a.Select(e => e.ToString()))));
        js.Execute("say('hi', 2); say({ a: [1] });");
        Assert.Empty(got);
        d.Flush();
        Assert.Equal(["hi|2", "{\"a\":[1]}"], got);
        // A second Flush finds nothing queued.
        d.Flush();
        Assert.Equal(2, got.Count);
    }

    [Theory, V8, Jsc]
    public void A_failing_or_unknown_command_keeps_the_rest(string engine)
    {
        using var js = Engines.Create(engine);
        var d = new CommandDispatcher(js);
        var got = new List<string>();
        d.Register("bad", _ => throw new InvalidOperationException());
        d.Register("ok", a => got.Add(a[0].GetString()!));
        d.Register("ok", a => got.Add("new:" + a[0].GetString()));
        // The failing and unknown commands are skipped, and ok runs only with its newer handler.
        js.Execute("bad(); __enqueueCommand('nope', []); ok('x');");
        d.Flush();
        Assert.Equal(["new:x"], got);
        // Unserializable arguments throw in the calling script.
        Assert.Throws<TaldeZa.Engines.JsScriptException>(() => js.Execute("ok(1n)"));
    }

    [Theory, V8, Jsc]
    public void Hook_and_promise_commands_join_the_batch_and_reentry_waits(string engine)
    {
        using var js = Engines.Create(engine);
        var d = new CommandDispatcher(js);
        var got = new List<string>();
        d.Register("c", a =>
        {
            got.Add(a[0].ToString());
            // A numeric argument makes the handler run more script and flush again while a flush
            // is already running. The nested flush delivers nothing, so 'late' arrives on the next
            // Flush.
            if (a[0].ValueKind == JsonValueKind.Number) { js.Execute("c('late')"); d.Flush(); }
        });
        js.Execute("__registerFlushHook(() => c('hook')); Promise.resolve().then(() => c('promise')); c('first');");
        d.Flush();
        // Within one batch, direct calls come first, then promise reactions, then flush hooks.
        Assert.Equal(["first", "promise", "hook"], got);
        js.Execute("c(1)");
        d.Flush();
        Assert.Equal(["first", "promise", "hook", "1", "hook"], got);
        d.Flush();
        Assert.Equal("late", got[^2]);
    }
}
