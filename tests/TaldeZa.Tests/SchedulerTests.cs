/*
 * setTimeout, setInterval and sleep run against time that moves only through Tick(seconds), and
 * never against real time. The tests check firing order, zero delays, clearing, throwing callbacks
 * and catch-up. Timers and posts belong to a script key: they run with that key current and die
 * with that script. A ScriptScheduler can also work on a bare engine.
 */
using Xunit;

namespace TaldeZa.Tests;

public class SchedulerTests
{
    [Theory, V8, Jsc]
    public void Timeout_interval_and_sleep_fire_on_their_ticks(string engine)
    {
        using var h = new TestHost(engine);
        h.Load("s", """
            onCreated() {
                setTimeout(x => log('t' + x), 500, 'a');
                setInterval(() => log('i'), 1000);
                (async () => { await sleep(1.5); log('slept'); })();
            }
            """);
        // Elapsed time reaches 0.4, 0.6 (the 500 ms timeout logs "ta"), 1.0 (the interval logs
        // "i"), 1.5 (the sleep ends, "slept") and 2.0 (a second "i").
        foreach (var dt in new[] { 0.4, 0.2, 0.4, 0.5, 0.5 }) h.Tick(dt);
        Assert.Equal(["ta", "i", "slept", "i"], h.Log);
    }

    [Theory, V8, Jsc]
    public void Zero_delay_waits_a_tick_clear_stops_and_a_throw_spares_the_rest(string engine)
    {
        using var h = new TestHost(engine);
        h.Load("s", """
            onCreated() {
                clearTimeout(undefined); clearTimeout('x');
                setTimeout(() => { throw new Error('bad'); }, 0);
                setTimeout(() => log('zero'), 0);
                const id = setInterval(() => { log('iv'); clearInterval(id); }, 100);
                log('sync');
            }
            """);
        // The zero-delay timeouts do not run during onCreated, so "sync" comes first. On this tick
        // the first one throws, yet the second still logs "zero".
        h.Tick(0);
        h.Tick(0.1);
        // The interval fired at 0.1 and cleared itself, so this tick adds nothing.
        h.Tick(0.1);
        Assert.Equal(["sync", "zero", "iv"], h.Log);
    }

    [Theory, V8, Jsc]
    public void Owned_timers_see_their_script_and_die_with_it(string engine)
    {
        using var h = new TestHost(engine);
        h.Load("s", "onCreated() { setTimeout(function () { log(this.name + ':' + __currentScriptKey); }, 0); setInterval(() => log('iv'), 100); }");
        h.Tick(0);
        Assert.Equal(["s:s"], h.Log);
        // Outside a callback __currentScriptKey reads null.
        Assert.Null(h.Engine.GetGlobal("__currentScriptKey"));
        h.UnloadScript("s");
        // Without the unload the 100 ms interval would have fired here.
        h.Tick(1);
        Assert.Equal(["s:s"], h.Log);
    }

    [Theory, V8, Jsc]
    public void A_late_interval_catches_up_one_fire_per_tick(string engine)
    {
        using var h = new TestHost(engine);
        h.Load("s", "onCreated() { setInterval(() => log('iv'), 500); }");
        h.Tick(2.2);
        // 2.2 s covers four 500 ms periods, but a tick fires the interval only once.
        Assert.Single(h.Log);
        for (var i = 0; i < 4; i++) h.Tick(0);
        // Three of the four zero ticks fire the remaining periods, and the fourth adds nothing, so
        // the total is 4.
        Assert.Equal(4, h.Log.Count);
    }

    [Theory, V8, Jsc]
    public void Posts_run_on_tick_under_their_owner_unless_cancelled(string engine)
    {
        using var h = new TestHost(engine);
        // Posts come from another thread and run only on the next Tick, with their owner key
        // current.
        var t = new Thread(() =>
        {
            h.Timers.Post("a", "A", () => h.Log.Add("post:" + h.Engine.GetGlobal("__currentScriptKey")));
            h.Timers.Post("b", "B", () => h.Log.Add("never"));
        });
        t.Start();
        t.Join();
        // Cancelling by owner drops b's post before it runs.
        h.Timers.CancelOwnedBy("b");
        h.Tick(0);
        Assert.Equal(["post:a"], h.Log);
        Assert.Null(h.Engine.GetGlobal("__currentScriptKey"));
    }

    [Theory, V8, Jsc]
    public void A_scheduler_works_without_a_host_and_a_second_one_takes_over(string engine)
    {
        using var js = Engines.Create(engine);
        var log = new List<string>();
        js.SetGlobal("log", new Action<string>(log.Add));
        // Two schedulers share one engine, and the timeout still fires only once.
        var first = new ScriptScheduler(js);
        var second = new ScriptScheduler(js);
        js.Execute("setTimeout(() => log('fired'), 0)");
        first.Tick(0);
        Assert.True(second.Tick(0));
        Assert.Equal(["fired"], log);
    }
}
