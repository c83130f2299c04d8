/*
 * Picks the JavaScript engine and logs its name. JscEngine is used only when GCLIENT_JSENGINE
 * equals "jsc" in any case and the process runs on macOS; otherwise V8 is used.
 */
using TaldeZa.Engines;
using TaldeZa.JavaScriptCore;
using TaldeZa.V8;


namespace GClient.Scripting;

public static class ClientJsEngine
{
    public static JsEngine Create()
    {
        var engine = CreateCore();
        System.Console.WriteLine($"[script] JS engine: {engine.Name}");
        return engine;
    }

    private static JsEngine CreateCore()
    {
        if (string.Equals(System.Environment.GetEnvironmentVariable("GCLIENT_JSENGINE"),
            "jsc", System.StringComparison.OrdinalIgnoreCase))
        {
            if (System.OperatingSystem.IsMacOS())
                return new JscEngine();
            System.Console.WriteLine("[script] GCLIENT_JSENGINE=jsc needs macOS; using V8.");
        }
        return new V8JsEngine();
    }

}
