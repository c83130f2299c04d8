/*
 * Batches calls made from JavaScript and dispatches them to C# handlers. The constructor installs
 * a prelude that keeps a queue of JSON-encoded [name, args] pairs, then compiles the call that
 * pulls it. Register stores a handler and defines a global JS stub that only enqueues. Flush
 * drains microtasks, pulls the whole batch as one JSON string, and runs the matching handlers in
 * queue order.
 */
using System.Text.Json;
using TaldeZa.Engines;

namespace TaldeZa;

public sealed class CommandDispatcher : IDisposable
{
    private readonly JsEngine _engine;
    private readonly JsCompiledScript _flushScript;
    private bool _flushing;
    private readonly Dictionary<string, Action<JsonElement[]>> _handlers = new();

    public CommandDispatcher(JsEngine engine)
    {
        _engine = engine;
        InstallPrelude();
        // Compiled once so every Flush reuses it; it calls the __flushCommands function the
        // prelude just defined.
        _flushScript = engine.Compile("globalThis.__flushCommands()");
    }

    private void InstallPrelude()
    {
        // Set up the batching machinery once per engine
        _engine.Execute(
            """
                (function () {
                    const queue = [];
                    const flushHooks = [];

                    globalThis.__enqueueCommand = function (name, args) {
                        queue.push('[' + JSON.stringify(name) + ',' + JSON.stringify(args) + ']');
                    };

                    // Lets host-API preludes contribute coalesced commands
                    // right before a batch is pulled (e.g. the client's player
                    // proxy folds any number of property writes into one
                    // command per flush). Hooks run at the start of every
                    // flush, so their commands land at the end of that batch.
                    globalThis.__registerFlushHook = function (hook) {
                        flushHooks.push(hook);
                    };

                    globalThis.__flushCommands = function () {
                        for (const hook of flushHooks) hook();
                        if (queue.length === 0) return '[]';
                        const json = '[' + queue.join(',') + ']';
                        queue.length = 0;
                        return json;
                    };
                })();
            """
        );
    }

    public void Register(string name, Action<JsonElement[]> handler)
    {
        _handlers[name] = handler;
        // Registering the same name again replaces both the handler and the JS stub.
        _engine.Execute($"globalThis.{name} = function (...args) {{ __enqueueCommand('{name}', args); }};");
    }

    public void Flush()
    {
        // A handler that calls Flush again returns here, so the batch being processed is not
        // re-entered.
        if (_flushing)
        {
            return;
        }
        
        _flushing = true;
        try
        {
            // Promise continuations run first, so commands they enqueue join this batch.
            _engine.DrainMicrotasks();
            var json = (string)_engine.Run(_flushScript);
            // An empty batch is "[]", length 2, so there is nothing to parse.
            if (json.Length <= 2)
            {
                return;
            }

            using var doc = JsonDocument.Parse(json);
            foreach (var cmd in doc.RootElement.EnumerateArray())
            {
                string? name = null;
                try
                {
                    name = cmd[0].GetString();
                    // Each entry is [name, args]; args is the rest-parameter array from the stub.
                    var args = cmd[1].EnumerateArray().ToArray();
                    if (name != null && _handlers.TryGetValue(name, out var handler))
                    {
                        handler(args);
                    }
                    else
                    {
                        Console.WriteLine($"Unknown batched command '{name}'");
                    }
                }
                catch (Exception e)
                {
                    // A failing or malformed command is logged and the loop moves on to the next
                    // one.
                    Console.WriteLine($"Command '{name ?? "?"}' handler failed: {e.Message}");
                }
            }
        }
        finally
        {
            // Reset in finally so a parse or engine error doesn't block later flushes.
            _flushing = false;
        }
    }

    public void Dispose()
    {
        // Only the compiled script is released; the engine is passed in and not disposed here.
        _flushScript.Dispose();
    }
}
