using TaldeZa.Engines;

namespace TaldeZa;

// setTimeout/setInterval/sleep plus a post-completion queue. Due timers fire in the
// order they were registered.
//
// Paced to real time: the host calls Tick with the frame delta, so a timer's fire time
// is measured against the scheduler's own clock. Callbacks' exceptions belong to the
// script — Tick catches, logs and keeps the scheduler alive.
public class ScriptScheduler : IDisposable {
    private readonly JsEngine _engine;
    private readonly JsObject _fireTimer, _clearContext;

    // The simulated clock, advanced by Tick.
    private double _now;

    private readonly List<TimerEntry> _timers = [];
    private long _nextTimerId = 1;

    // Async OS work finishes on a background thread, but every script callback
    // must still run on the main thread that owns the JS engine. Completions are posted
    // here and drained at the top of Tick.
    private readonly List<Completion> _completions = [];
    private readonly object _completionsLock = new();

    public ScriptScheduler(JsEngine engine) {
        _engine = engine;
        RegisterHostApi();
        InstallPrelude();
        // Must follow InstallPrelude, because these two globals only exist once the prelude has
        // run.
        _fireTimer = (JsObject)engine.GetGlobal("__fireScriptTimer");
        _clearContext = (JsObject)engine.GetGlobal("__clearScriptContext");
    }

    // Raw timer plumbing. __setTimer takes the callback first so the prelude wrappers
    // can stay spec-shaped (setTimeout(fn, ms)); the owner key is captured here from
    // whatever script module was executing when the timer was set.
    private void RegisterHostApi() {
        // Delays arrive in seconds. Owner values are typed object because scripts may pass null or
        // undefined; anything that isn't a string becomes null, leaving the timer unowned.
        _engine.SetGlobal("__setTimer", new Func<JsObject, double, bool, object?, object?, double>(
            (callback, delaySeconds, repeating, ownerKey, ownerName) =>
                SetTimer(callback, delaySeconds, repeating, ownerKey as string, ownerName as string)));
        // Script ids arrive as doubles; the cast truncates any fraction.
        _engine.SetGlobal("__clearTimer", new Action<double>(id => ClearTimer((long)id)));
    }

    private void InstallPrelude() {
        _engine.Execute(/* lang=js */ """
            globalThis.sleep = function (seconds) {
                return new Promise(resolve => __setTimer(resolve, seconds, false,
                    globalThis.__currentScriptKey, globalThis.__currentScript));
            };

            // Callbacks fire with `this` bound to the owning script's self
            // object (the one handlers get), so scripts can pass exported
            // handlers that keep state on `this` straight to setTimeout /
            // setInterval. Looked up at fire time, not registration —
            // module top-level code runs before the self is registered.
            globalThis.setTimeout = function (callback, ms, ...args) {
                const key = globalThis.__currentScriptKey;
                return __setTimer(() => callback.apply(globalThis.__scriptSelves?.get(key), args),
                    (ms || 0) / 1000, false, key, globalThis.__currentScript);
            };

            globalThis.setInterval = function (callback, ms, ...args) {
                const key = globalThis.__currentScriptKey;
                return __setTimer(() => callback.apply(globalThis.__scriptSelves?.get(key), args),
                    (ms || 0) / 1000, true, key, globalThis.__currentScript);
            };

            // Like browsers/Node, a missing or non-numeric id is a no-op
            // (clearTimeout(this.timer) before any timer was set). The block keeps
            // the helper's name out of the global scope.
            {
            const clearTimer = function (id) {
                const n = Number(id);
                if (id != null && Number.isFinite(n)) __clearTimer(n);
            };
            globalThis.clearTimeout = clearTimer;
            globalThis.clearInterval = clearTimer;
            }

            // Fires an owned timer's callback with the owner's script
            // context asserted. Deliberately no restore: Tick drains the
            // microtask queue right after this returns, so continuations
            // the callback resumed still see the context, then calls
            // __clearScriptContext.
            globalThis.__fireScriptTimer = function (callback, key, name) {
                globalThis.__currentScriptKey = key;
                globalThis.__currentScript = name;
                callback();
            };

            globalThis.__clearScriptContext = function () {
                globalThis.__currentScriptKey = null;
                globalThis.__currentScript = null;
            };
            """);
    }

    private long SetTimer(JsObject callback, double delaySeconds, bool repeating, string? ownerKey, string? ownerName) {
        // Ids start at 1 and are never reused, so a stale id cannot clear a newer timer.
        var id = _nextTimerId++;
        // Due time is set from the simulated clock. A zero or negative delay fires on the next
        // Tick, not synchronously.
        _timers.Add(new TimerEntry {
            Id = id,
            NextRun = _now + delaySeconds,
            Interval = delaySeconds,
            Repeating = repeating,
            Callback = callback,
            OwnerKey = ownerKey,
            OwnerName = ownerName,
        });
        return id;
    }

    private void ClearTimer(long id) {
        // Only marks the timer; Tick removes and disposes it. This is what lets a callback clear
        // timers mid-Tick. An unknown id does nothing.
        foreach (var t in _timers)
            if (t.Id == id) { t.Cancelled = true; break; }
    }

    // Hot reload / hot disable: a dead script's pending sleeps and timers must not fire.
    public void CancelOwnedBy(string ownerKey) {
        // Owned timers are marked the same way and cleaned up by the next Tick. Pending
        // completions are dropped without running.
        foreach (var t in _timers)
            if (t.OwnerKey == ownerKey) t.Cancelled = true;
        lock (_completionsLock)
            _completions.RemoveAll(c => c.OwnerKey == ownerKey);
    }

    // Called from any thread to hop work back onto the main (JS-owning) thread.
    public void Post(string? ownerKey, string? ownerName, Action action) {
        lock (_completionsLock)
            _completions.Add(new Completion { OwnerKey = ownerKey, OwnerName = ownerName, Action = action });
    }

    // Applies posted completions in FIFO order under the owning script's context.
    private bool RunCompletions() {
        // Swap the list out under the lock and run the actions outside it. An action can then Post
        // again without deadlocking, and anything posted now waits for the next Tick.
        List<Completion>? pending = null;
        lock (_completionsLock) {
            if (_completions.Count > 0) {
                pending = new List<Completion>(_completions);
                _completions.Clear();
            }
        }
        if (pending == null) return false;

        foreach (var completion in pending) {
            try {
                if (completion.OwnerKey != null) {
                    try {
                        _engine.SetGlobal("__currentScriptKey", completion.OwnerKey);
                        _engine.SetGlobal("__currentScript", completion.OwnerName);
                        completion.Action();
                        _engine.DrainMicrotasks();
                    } finally {
                        // Runs even if the action throws, so no later callback inherits this
                        // owner's context.
                        _clearContext.Invoke();
                    }
                } else {
                    // Unowned completions run with no script context and no microtask drain.
                    completion.Action();
                }
            } catch (Exception ex) {
                // One failing completion is logged and the rest still run.
                Console.WriteLine($"Script '{completion.OwnerKey ?? "?"}' async completion failed: {ex.Message}");
            }
        }
        return true;
    }

    // Advances the clock and fires every timer that came due, in registration order,
    // draining the microtask queue after each owned one, so awaiting continuations
    // get their turn between timers.
    // Returns true when a timer or completion fired this tick, so the host knows
    // the simulation has work to finish.
    public bool Tick(double deltaSeconds) {
        _now += deltaSeconds;

        // Completions run before timers, after the clock has advanced.
        var fired = RunCompletions();

        // Snapshot of due timers. A timer set by a callback in this Tick is appended to _timers
        // only, so it never fires in the same Tick.
        var due = new List<TimerEntry>();
        foreach (var t in _timers)
            if (!t.Cancelled && t.NextRun <= _now) due.Add(t);

        foreach (var t in due) {
            // An earlier callback in this same Tick may have cleared this timer.
            if (t.Cancelled) continue;
            try {
                if (t.OwnerKey != null) {
                    try {
                        _fireTimer.Invoke(t.Callback, t.OwnerKey, t.OwnerName);
                        _engine.DrainMicrotasks();
                    } finally {
                        _clearContext.Invoke();
                    }
                } else {
                    // Unowned timers are invoked directly, without asserting a context or draining
                    // microtasks.
                    t.Callback.Invoke();
                }
            } catch (Exception ex) {
                Console.WriteLine($"Script '{t.OwnerKey ?? "?"}' timer callback failed: {ex.Message}");
            }

            // Reschedules from the previous due time, not from _now, to keep cadence. A timer that
            // fell behind fires at most once per Tick and catches up over later ticks. Example:
            // interval 0.5, NextRun 1.0, _now 2.2 gives NextRun 1.5, which is still due next Tick.
            // A zero interval falls back to this tick's delta, so setInterval(fn, 0) fires once
            // per Tick.
            if (t.Repeating && !t.Cancelled)
                t.NextRun += t.Interval > 0 ? t.Interval : deltaSeconds;
            else
                t.Cancelled = true;
        }

        // Callback handles are released only here, after the loop, so cancelled and finished
        // one-shot timers are disposed exactly once.
        _timers.RemoveAll(t => {
            if (t.Cancelled) t.Callback.Dispose();
            return t.Cancelled;
        });
        // Counts every snapshotted timer, including ones skipped because they were cancelled
        // mid-Tick.
        return due.Count > 0 || fired;
    }

    public void Dispose() {
        foreach (var t in _timers)
            t.Callback.Dispose();
        _timers.Clear();
        _fireTimer.Dispose();
        _clearContext.Dispose();
    }

    /// <summary>
    /// Interval keeps the original delay; NextRun is the only field that moves.
    /// </summary>
    private sealed class TimerEntry {
        public long Id;
        public double NextRun;
        public double Interval;
        public bool Repeating;
        public JsObject Callback = null!;
        public bool Cancelled;
        public string? OwnerKey;
        public string? OwnerName;
    }

    private sealed class Completion {
        public string? OwnerKey;
        public string? OwnerName;
        public Action Action = null!;
    }
}
