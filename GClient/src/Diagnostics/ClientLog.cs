using System.Collections.Concurrent;
using System.Text;

namespace GClient.Diagnostics;

/// <summary>
/// Console output captured while the client runs, buffered so it can be delivered
/// as log messages. Lines wait in a bounded queue until drained.
/// </summary>
public static class ClientLog
{
    public const string Engine = "engine";
    public const string Script = "script";

    /// <summary>
    /// Past this many undrained lines the oldest is dropped.
    /// </summary>
    private const int MaxPending = 1000;
    private const int MaxHistory = 500;

    private static int _count;

    /// <summary>
    /// Wraps stdout and stderr so every line written is also queued. The output is only
    /// copied; the console still sees everything.
    /// </summary>
    public static void Install()
    {
        _stdout = Console.Out;
        // The original stdout is kept so WriteScript can bypass capture; otherwise script text
        // would also be queued as an engine line.
        Console.SetOut(new CaptureWriter(_stdout));
        // Lines written to stderr are queued under Engine too.
        Console.SetError(new CaptureWriter(Console.Error));
    }

    /// <summary>
    /// Writes script text to the original stdout and queues it as one script line.
    /// </summary>
    public static void WriteScript(string message)
    {
        _stdout.WriteLine(message);
        Enqueue(Script, message);
    }

    public static bool HasPending => !Pending.IsEmpty;

    /// <summary>
    /// Hands every buffered line to <paramref name="deliver"/> and keeps it in the history.
    /// Output written by this thread while delivering is not captured.
    /// </summary>
    public static void Drain(Action<string, string> deliver)
    {
        // _muted is per thread, so only this thread's output is ignored; without it, a deliver
        // that writes to the console would queue new lines while draining.
        _muted = true;
        try
        {
            while (Pending.TryDequeue(out (string, string) line))
            {
                // _count tracks Pending so the cap in Enqueue can be checked.
                Interlocked.Decrement(ref _count);
                History.Enqueue(line);
                if (History.Count > MaxHistory) History.Dequeue();
                deliver(line.Item1, line.Item2);
            }
        }
        finally
        {
            _muted = false;
        }
    }

    /// <summary>
    /// Re-sends every line already drained, oldest first.
    /// </summary>
    public static void Replay(Action<string, string> deliver)
    {
        if (History.Count == 0) return;
        _muted = true;
        try
        {
            // Iterates a copy, so History may change during delivery.
            foreach ((string source, string message) in History.ToArray())
                deliver(source, message);
        }
        finally
        {
            _muted = false;
        }
    }

    private static void Enqueue(string source, string message)
    {
        if (_muted) return;
        Pending.Enqueue((source, message));
        // At the 1001st pending line the count reaches 1001, the oldest line is dequeued, and the
        // count returns to 1000.
        if (Interlocked.Increment(ref _count) > MaxPending && Pending.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _count);
        }
    }

    private static readonly ConcurrentQueue<(string, string)> Pending = new();

    /// <summary>
    /// Every line that has gone through <see cref="Drain"/>, oldest first, bounded by
    /// <see cref="MaxHistory"/>.
    /// </summary>
    private static readonly Queue<(string, string)> History = new();
    private static TextWriter _stdout = Console.Out;

    private sealed class CaptureWriter : TextWriter
    {
        private readonly TextWriter _inner;
        private readonly StringBuilder _line = new();
        private readonly object _lock = new();

        public CaptureWriter(TextWriter inner) => _inner = inner;

        public override Encoding Encoding => _inner.Encoding;

        /// <summary>
        /// Most other TextWriter overloads end in Write(char) or Write(string), so their text
        /// reaches Append as well.
        /// </summary>
        public override void Write(char value)
        {
            lock (_lock)
            {
                _inner.Write(value);
                Append(value);
            }
        }

        public override void Write(string? value)
        {
            if (value is null) return;
            lock (_lock)
            {
                _inner.Write(value);
                foreach (char c in value) Append(c);
            }
        }

        public override void WriteLine(string? value)
        {
            lock (_lock)
            {
                // The captured line always ends at '\n', whatever newline the inner writer uses.
                _inner.WriteLine(value);
                if (value is not null) foreach (char c in value) Append(c);
                Append('\n');
            }
        }

        public override void Flush()
        {
            lock (_lock) _inner.Flush();
        }

        private void Append(char c)
        {
            // '\r' is dropped so "\r\n" yields one line with no trailing CR.
            if (c == '\r') return;
            if (c == '\n')
            {
                // Text without a final newline stays buffered and is not queued.
                Enqueue(Engine, _line.ToString());
                _line.Clear();
            }
            else
            {
                _line.Append(c);
            }
        }
    }

    [ThreadStatic] private static bool _muted;
}
