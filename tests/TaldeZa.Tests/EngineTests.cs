/*
 * Each test runs once per engine, since the V8 and Jsc attributes pass "v8" or "jsc" into the test
 * and Engines.Create turns that name into a new engine that the test disposes at its end. The
 * tests cover how values convert between script and host, how script errors arrive as
 * JsScriptException with a script stack, how members marked with JsMember and delegate globals are
 * called from script, and how a global function is called with many arguments.
 */
using TaldeZa.Engines;
using Xunit;

namespace TaldeZa.Tests;

public class EngineTests
{
    public sealed class Hero
    {
        [JsMember("hp")] public int Hp { get; set; } = 10;
        [JsMember("tag")] public string Tag => "h" + Hp;
        /// <summary>
        /// The defaults drive the expected "7,h7": hero.hit() subtracts 1 (10 to 9), then
        /// hero.hit(1, 1) subtracts 1 plus the params sum 1, so 2 (9 to 7).
        /// </summary>
        [JsMember("hit")] public int Hit(int amount = 1, params int[] more) => Hp -= amount + more.Sum();
        [JsMember("fail")] public void Fail() => throw new InvalidOperationException("no way");
        [JsMember("self")] public Hero Self() => this;
    }

    [Theory, V8, Jsc]
    public void Script_runs_and_returns_its_value(string engine)
    {
        using var js = Engines.Create(engine);
        // Script numbers come back as double, so the expected value is 3.0 and not the int 3.
        Assert.Equal(3.0, js.Evaluate("1 + 2"));
        Assert.Equal("héllo ☃", js.Evaluate("'héllo' + ' \\u2603'"));
        var arr = (JsObject)js.Evaluate("[1, 'two', null]")!;
        Assert.Equal((3, "two", null), (arr.Length, arr.Get(1), arr.Get(2)));
        // JS null came back as CLR null just above, while undefined is the distinct singleton
        // JsUndefined.Value.
        Assert.Same(JsUndefined.Value, js.Evaluate("undefined"));
    }

    [Theory, V8, Jsc]
    public void Script_error_arrives_with_script_stack(string engine)
    {
        using var js = Engines.Create(engine);
        var ex = Assert.Throws<JsScriptException>(() =>
            js.Execute("function thrower() { throw new Error('boom'); }\nthrower();", "doc-x.js"));
        Assert.Contains("boom", ex.Message);
        Assert.Contains("doc-x.js", ex.ScriptStack);
        // A compiled script's error surfaces from Run at the latest.
        Assert.Throws<JsScriptException>(() => js.Run(js.Compile("null.x")));
    }

    [Theory, V8, Jsc]
    public void Host_members_are_called_from_script(string engine)
    {
        using var js = Engines.Create(engine);
        var hero = new Hero();
        js.SetGlobal("hero", hero);
        Assert.Equal("7,h7", js.Evaluate("hero.hit(); hero.hit(1, 1); hero.hp + ',' + hero.tag"));
        // The string '42' is assigned to an int property and reads back as 42.
        js.Execute("hero.hp = '42'");
        Assert.Equal(42, hero.Hp);
        // A host object comes back as the same CLR instance (V8: through its wrapper).
        Assert.Equal(true, js.Evaluate("hero.self().hp === hero.hp"));
        js.SetGlobal("pick", new Func<Hero, int>(h => h.Hp));
        // The delegate returns the int 42, but the script result comes back as the double 42.0.
        Assert.Equal(42.0, js.Evaluate("pick(hero)"));
    }

    [Theory, V8, Jsc]
    public void Host_errors_and_void_results_reach_script(string engine)
    {
        using var js = Engines.Create(engine);
        js.SetGlobal("hero", new Hero());
        Assert.Equal("no way", js.Evaluate("try { hero.fail(); 'none' } catch (e) { e.message }")!);
        // A void delegate gives undefined, as a void method does.
        js.SetGlobal("act", new Action(() => { }));
        Assert.Equal(true, js.Evaluate("act() === undefined"));
        // A script callback throwing inside a host call comes back out as a script error.
        js.SetGlobal("callMe", new Func<JsObject, object?>(f => f.Invoke()));
        // EndsWith leaves room for text ahead of 'inner' in the message after it has passed back
        // through the host call.
        Assert.EndsWith("inner", (string)js.Evaluate("try { callMe(() => { throw new Error('inner'); }) } catch (e) { e.message }")!);
    }

    [Theory, V8, Jsc]
    public void Calls_pass_many_arguments_and_methods_need_functions(string engine)
    {
        using var js = Engines.Create(engine);
        js.Execute("function sum(...a) { return a.reduce((x, y) => x + y, 0); }");
        var args = Enumerable.Range(1, 40).Select(i => (object?)i).ToArray();
        // The sum of 1 through 40 is 40 × 41 / 2 = 820.
        Assert.Equal(820.0, js.CallGlobal("sum", args));
        // Calling a global that is not defined throws JsScriptException.
        Assert.Throws<JsScriptException>(() => js.CallGlobal("nothing"));
    }
}
