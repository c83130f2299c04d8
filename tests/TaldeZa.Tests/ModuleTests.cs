/*
 * These tests load ES modules on V8 through AddModule and ImportModule and read exports from the
 * returned namespace object. They also have a module script join a class that is itself a module,
 * and they check that JavaScriptCore refuses module loading.
 */
using TaldeZa.Engines;
using TaldeZa.V8;
using Xunit;

namespace TaldeZa.Tests;

public class ModuleTests
{
    [V8Fact]
    public void V8_imports_modules_that_import_modules()
    {
        using var js = new V8JsEngine();
        js.AddModule("lib.js", "export const k = 2; export default function f(x) { return x * k; }");
        js.AddModule("main.js", "import f, { k } from 'lib.js'; export const v = f(3) + k; export const t = await Promise.resolve('tla');");
        var mod = js.ImportModule("main.js", "loader1");
        // f(3) is 3 × 2 = 6, plus k = 2, which gives 8. The top-level await has settled by the
        // time ImportModule returns.
        Assert.Equal((8.0, "tla"), (mod.Get("v"), mod.Get("t")));
        // No __loadedModule global is left set after the import.
        Assert.Same(JsUndefined.Value, js.GetGlobal("__loadedModule"));
        js.AddModule("bad.js", "throw new Error('top');");
        Assert.Contains("top", Assert.Throws<JsScriptException>(() => js.ImportModule("bad.js", "loader2")).Message);
    }

    [V8Fact]
    public void A_module_script_joins_a_class_module()
    {
        using var h = new TestHost("v8");
        var m = (IJsModuleEngine)h.Engine;
        m.AddModule("cls.js", "export function onCreated() { log('cls ' + this.name); }");
        m.AddModule("m.js", "export function onCreated() { log(String(this.join('cls'))); log(__currentScriptKey); }");
        // With this flag ResolveClassModule treats the table value "cls.js" as a module specifier
        // and not as bundle members.
        h.ClassesAreModules = true;
        h.Classes["cls"] = "cls.js";
        h.LoadMod("m", "m.js");
        Assert.Equal(["cls m", "true", "m"], h.Log);
    }

    [Fact]
    public void JavaScriptCore_has_no_module_loading()
    {
        using var h = new TestHost("jsc");
        // A plain Fact, so unlike the V8 tests this one runs on every architecture.
        Assert.Throws<NotSupportedException>(() => h.LoadMod("m", "m.js"));
    }
}
