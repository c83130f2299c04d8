/*
 * These tests drive ScriptHost through TestHost. Each bundle is loaded under a key, its handlers
 * are triggered for all scripts, for a group or for one key, and every step is checked through the
 * order of strings the script's log global adds to Log. Action triggers take their arguments as a
 * JSON array string. The tests also cover failed loads, dispatch that goes on after a handler
 * throws or unloads another script, joining, leaving and rebinding classes, and when a host self
 * object is disposed.
 */
using TaldeZa.Engines;
using Xunit;

namespace TaldeZa.Tests;

public class HostTests
{
    public sealed class Me : IDisposable
    {
        /// <summary>
        /// Counts Dispose calls, so a test can see that the object was disposed once, and only
        /// after unload.
        /// </summary>
        public int Disposed;
        [JsMember("name")] public string Name => "me";
        public void Dispose() => Disposed++;
    }

    [Theory, V8, Jsc]
    public void A_bundle_loads_and_runs_its_handlers(string engine)
    {
        using var h = new TestHost(engine);
        h.Load("a", """
            onCreated() { log('c'); this.n = 0; }, onInitialized() { log('i'); },
            onHit(x, y) { this.n += x; log('hit' + this.n + y); },
            helper() { return 'own'; }, onAsk() { log(this.helper()); }
            """);
        h.Load("g", "onHit() { log('group'); }", group: "npc");
        h.TriggerEvent("onHit", 2, "!");
        h.TriggerGroupEvent("npc", "onHit");
        // The log expects "hit3?", so with n at 2 the handler received x as 1 and y as "?".
        h.TriggerScriptAction("a", "onHit", "[\"?\"]", 1);
        h.TriggerGroupAction("npc", "onHit", "[]");
        Assert.True(h.TriggerScriptEvent("a", "onAsk"));
        // onCreated and onInitialized run at load. "group" appears only after the group triggers,
        // so the global trigger logged nothing from g.
        Assert.Equal(["c", "i", "hit2!", "group", "hit3?", "group", "own"], h.Log);
        // An exported object that is not a function is no handler.
        Assert.False(h.Load("o", "onHit: {}").HasHandler("onHit"));
    }

    [Theory, V8, Jsc]
    public void Load_errors_and_bundle_shapes(string engine)
    {
        using var h = new TestHost(engine);
        // Factory params given without matching args throw ArgumentException before anything is
        // registered, so the count stays 0.
        Assert.Throws<ArgumentException>(() => h.Load("x", "onCreated() {}", ps: ["p"], args: []));
        Assert.Equal(0, h.LoadedScriptCount);
        Assert.Throws<JsScriptException>(() => h.Load("t", "onCreated() { throw new Error('c'); }"));
        // A script whose onCreated throws still counts as loaded.
        Assert.Equal(1, h.LoadedScriptCount);
        Assert.Contains("ReferenceError", Assert.Throws<JsScriptException>(() =>
            h.LoadJs("n", "var x = 1;")).Message);
        // A bundle without the ES module marker exposes only `default`; factory params reach it.
        h.LoadJs("cjs", "log(player); var __bundle = { onCreated() { log('no'); } };", ["player"], ["p1"]);
        Assert.Equal(["p1"], h.Log);
        // An unknown key gives false and does not throw.
        Assert.False(h.TriggerScriptEvent("missing", "onCreated"));
    }

    [Theory, V8, Jsc]
    public void Dispatch_survives_throws_unloads_and_bad_json(string engine)
    {
        using var h = new TestHost(engine);
        h.Load("a", "onHit() { log('a'); throw new Error('x'); }, onGo() { log('go'); }");
        h.Load("b", "onHit() { log('b'); unloadC(); }, onPing(...a) { log('ping' + a.join()); }");
        h.Load("c", "onHit() { log('c'); }");
        h.Engine.SetGlobal("unloadC", new Action(() => h.UnloadScript("c")));
        // a throws after logging and b unloads c, yet dispatch goes on: the log holds "a" then
        // "b", and nothing from c.
        h.TriggerEvent("onHit");
        // Malformed JSON arguments still let onGo run and log "go".
        h.TriggerScriptAction("a", "onGo", "{bad", 0);
        // The __scriptTrigger global shows that c is gone, and it can trigger a handler with an
        // array of arguments.
        h.Engine.Execute("log(__scriptTrigger.has('b') + ',' + __scriptTrigger.has('c')); __scriptTrigger.trigger('b', 'onPing', [1, 2]);");
        Assert.Equal(["a", "b", "go", "true,false", "ping1,2"], h.Log);
        // Reloading a key gives fresh state.
        h.Load("a", "onCreated() { log(typeof this.n); this.n = 1; }");
        Assert.Equal("undefined", h.Log[^1]);
    }

    [Theory, V8, Jsc]
    public void Classes_join_and_leave(string engine)
    {
        using var h = new TestHost(engine);
        h.Classes["cls"] = "onCreated() { log('created:' + this.name); }, greet() { return 'hi ' + this.name; }, onHit() { log('cls-hit'); }";
        // A deferred name makes JoinClass give true (see below) while joinedclasses stays empty.
        h.Deferred.Add("later");
        h.Load("s", """
            onCreated() { log(String(this.join('cls'))); log(this.greet()); log(JSON.stringify(this.joinedclasses)); },
            onHit() { log('own-hit'); }
            """);
        h.TriggerEvent("onHit");
        // On join the class's onCreated runs first with this.name as the joiner's key, and the
        // class's greet is reachable on this. On onHit the script's own handler runs before the
        // class's.
        Assert.Equal(["created:s", "true", "hi s", "[\"cls\"]", "own-hit", "cls-hit"], h.Log);
        Assert.True(h.LeaveClass("s", "cls"));
        // Leaving a class that was already left gives false.
        Assert.False(h.LeaveClass("s", "cls"));
        h.TriggerEvent("onHit");
        Assert.Equal("own-hit", h.Log[^1]);
        Assert.True(h.JoinClass("s", "later"));
        // JoinClass gives false for a name not in the table, for "a.b" and for an unknown script
        // key.
        Assert.False(h.JoinClass("s", "unknown"));
        Assert.False(h.JoinClass("s", "a.b"));
        Assert.False(h.JoinClass("nobody", "cls"));
        Assert.Empty(h.JoinedClassesOf("s"));
    }

    [Theory, V8, Jsc]
    public void A_join_keeps_the_script_context_for_the_rest_of_the_handler(string engine)
    {
        using var h = new TestHost(engine);
        h.Classes["cls"] = "onCreated() {}";
        h.Load("s", "onCreated() { this.join('cls'); log(__currentScriptKey); setTimeout(function () { log('t:' + this.name); }, 0); }");
        h.Tick(0);
        // __currentScriptKey still reads "s" after the join, and the timer callback's this.name is
        // "s".
        Assert.Equal(["s", "t:s"], h.Log);
    }

    [Theory, V8, Jsc]
    public void Rebind_rejoin_and_recursive_join(string engine)
    {
        using var h = new TestHost(engine);
        h.Classes["cls"] = "onCreated() { log('v1 ' + this.join('cls')); }, onHit() { log('v1-hit'); }";
        h.Load("s", "onHit() { log('own'); }");
        Assert.True(h.JoinClass("s", "cls"));
        // Joining again gives true and reruns the class onCreated. The this.join('cls') inside it
        // gives false both times.
        Assert.True(h.JoinClass("s", "cls"));
        Assert.Equal(["v1 false", "v1 false"], h.Log);
        var v2 = (JsObject)h.Engine.Evaluate("({ onCreated() { log('v2'); }, onHit() { log('v2-hit'); } })")!;
        // RebindJoinedClass returns the keys of the scripts it rebound, and v2's onCreated runs
        // for s.
        Assert.Equal(["s"], h.RebindJoinedClass("cls", "h2", v2));
        h.TriggerEvent("onHit");
        Assert.Equal(["v2", "own", "v2-hit"], h.Log[2..]);
    }

    [Theory, V8, Jsc]
    public void A_join_leaves_a_host_self_undisposed_until_unload(string engine)
    {
        using var h = new TestHost(engine);
        h.Classes["cls"] = "onCreated() { log('joined ' + this.name); }";
        var me = new Me();
        h.Load("s", "onCreated() {}", self: me);
        Assert.True(h.JoinClass("s", "cls"));
        // The join neither disposes the self object nor hides its name "me" from the class
        // handler.
        Assert.Equal((0, "joined me"), (me.Disposed, h.Log[0]));
        h.UnloadScript("s");
        // Disposal is seen only after a tick that follows the unload.
        h.Tick(0);
        Assert.Equal(1, me.Disposed);
    }
}
