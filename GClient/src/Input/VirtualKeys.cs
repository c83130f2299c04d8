using Microsoft.Xna.Framework.Input;

namespace GClient.Input;

/// <summary>
/// Virtual key presses merged ON TOP of the real keyboard state.
/// Held keys stay pressed while any owner holds them; taps are pressed for exactly one frame.
/// </summary>
public static class VirtualKeys
{
    /// <summary>
    /// Key → owners holding it; the key counts as pressed while at least one owner remains.
    /// </summary>
    private static readonly Dictionary<Keys, HashSet<string>> Held = new();
    private static readonly List<Keys> PendingTaps = new();
    private static readonly HashSet<Keys> TapsThisFrame = new();

    /// <summary>
    /// Moves taps queued since the last frame into this one.
    /// </summary>
    public static void BeginFrame()
    {
        // BeginFrame must run once per frame before Apply. A tap queued after it waits for the
        // next frame, and the last frame's taps stay pressed until the next call.
        TapsThisFrame.Clear();
        foreach (Keys key in PendingTaps) TapsThisFrame.Add(key);
        PendingTaps.Clear();
    }

    public static void Hold(Keys key, string owner)
    {
        if (!Held.TryGetValue(key, out HashSet<string>? owners))
        {
            Held[key] = owners = new HashSet<string>();
        }

        owners.Add(owner);
    }

    public static void Release(Keys key)
    {
        // Drops the key for every owner at once, unlike ReleaseOwned.
        Held.Remove(key);
    }

    /// <summary>
    /// Queues a press that lasts exactly one frame.
    /// </summary>
    public static void Tap(Keys key)
    {
        // Repeated taps of one key within a frame collapse into a single press.
        PendingTaps.Add(key);
    }

    /// <summary>
    /// Drops presses held by matching owners, so a menu closed with a key still held
    /// does not leave it pressed forever.
    /// </summary>
    public static void ReleaseOwned(Func<string, bool> isOwner)
    {
        List<Keys>? emptied = null;
        foreach ((Keys key, HashSet<string> owners) in Held)
        {
            owners.RemoveWhere(owner => isOwner(owner));
            // A key left with no owners is released.
            if (owners.Count == 0)
            {
                (emptied ??= new List<Keys>()).Add(key);
            }
        }

        if (emptied is null) return;
        foreach (Keys key in emptied) Held.Remove(key);
    }

    public static bool Any => Held.Count > 0 || TapsThisFrame.Count > 0;

    public static KeyboardState Apply(KeyboardState real)
    {
        // The common case: nothing held, the real state passes through untouched.
        if (!Any) return real;

        // Real keys come first; virtual keys are added only when not already pressed, so none
        // appears twice.
        var keys = new List<Keys>(real.GetPressedKeys());
        foreach (Keys key in Held.Keys)
        {
            if (!keys.Contains(key)) keys.Add(key);
        }

        foreach (Keys key in TapsThisFrame)
        {
            if (!keys.Contains(key)) keys.Add(key);
        }

        // Lock states always come from the real keyboard.
        return new KeyboardState(keys.ToArray(), real.CapsLock, real.NumLock);
    }
}
