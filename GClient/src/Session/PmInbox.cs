using System.Text.Json;

namespace GClient.Session;

/// <summary>
///     PMs that arrived while no class was open for the sender, held until the first open claims them.
/// </summary>
public sealed class PmInbox {
    /// <summary>
    ///     Per-sender cap, so unopened PMs cannot grow without bound.
    /// </summary>
    public const int MaxPerSender = 200;

    /// <summary>
    /// Keyed case-insensitively, so senders whose accounts differ only in letter case share one
    /// thread.
    /// </summary>
    private readonly Dictionary<string, Thread> _threads =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds senders in first-arrival order for PendingJson. Add, OpenJson and Clear keep it in
    /// step with _threads.
    /// </summary>
    private readonly List<string> _order = [];

    /// <summary>
    ///     Queues a PM for a sender with no open class.
    /// </summary>
    public void Add(Networking.PmSender sender, string text) {
        if (!_threads.TryGetValue(sender.Account, out Thread? thread)) {
            thread = new Thread { Sender = sender };
            _threads[sender.Account] = thread;
            _order.Add(sender.Account);
        }
        // An existing thread takes the latest sender details, so the dock shows the newest server
        // and system flag.
        thread.Sender = sender;
        thread.Unread.Enqueue(new Message(text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            sender.System));
        // Drops the oldest first, so the 201st PM from a sender evicts that sender's earliest one.
        while (thread.Unread.Count > MaxPerSender) {
            thread.Unread.Dequeue();
        }
    }

    /// <summary>
    ///     Hands a sender's unread PMs to the class that just opened and drops the thread.
    /// </summary>
    public string OpenJson(string account) {
        if (!_threads.Remove(account, out Thread? thread)) {
            return "[]";
        }
        // Uses the dictionary's ignore-case rule, because _order keeps whichever spelling arrived
        // first.
        _order.RemoveAll(a => string.Equals(a, account, StringComparison.OrdinalIgnoreCase));
        List<object> messages = new(thread.Unread.Count);
        foreach (Message message in thread.Unread) {
            messages.Add(new { message.Text, message.At, message.System });
        }
        return JsonSerializer.Serialize(messages, JsonSerializerOptions.Web);
    }

    /// <summary>
    ///     The threads awaiting their first open, oldest first, for rebuilding the dock.
    /// </summary>
    public string PendingJson() {
        List<object> pending = new(_order.Count);
        foreach (string account in _order) {
            Thread thread = _threads[account];
            pending.Add(new {
                thread.Sender.Account, thread.Sender.Server, thread.Sender.System,
                Count = thread.Unread.Count
            });
        }
        return JsonSerializer.Serialize(pending, JsonSerializerOptions.Web);
    }

    public void Clear() {
        _threads.Clear();
        _order.Clear();
    }

    /// <summary>
    ///     The serialized form the client uses to open a thread.
    /// </summary>
    public static object SenderJson(Networking.PmSender sender) =>
        new { sender.Account, sender.Server, sender.System };

    private sealed record Message(string Text, long At, bool System);

    private sealed class Thread {
        public required Networking.PmSender Sender;
        public readonly Queue<Message> Unread = new();
    }
}
