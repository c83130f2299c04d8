using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace GClient.Audio;

/// <summary>
/// Positional sound playback. A sound that is not loaded yet starts loading through the
/// asset resolver and that trigger is dropped; later triggers play it once loaded.
/// </summary>
public sealed class SoundManager
{
    /// <summary>
    /// Pan reaches full left or right at 15 tiles of horizontal offset. Volume falls linearly to
    /// zero at 40 tiles: 20 tiles away plays at 0.5, and an X offset of 7.5 pans 0.5.
    /// </summary>
    private const float PanRangeTiles = 15f;
    private const float CutoffTiles = 40f;

    private readonly Dictionary<string, SoundEffect?> _sounds = new();
    private readonly HashSet<string> _loading = new();
    private readonly Action<string, Action<string?>> _resolveAsset;

    /// <summary>Pan/attenuation origin.</summary>
    public Vector2 ListenerPosition { get; set; }

    public SoundManager(Action<string, Action<string?>> resolveAsset) => _resolveAsset = resolveAsset;

    public void PlayAt(string name, Vector2 worldTiles)
    {
        if (name.Length == 0) return;

        // The first trigger of an unloaded sound never plays.
        if (!_sounds.TryGetValue(name, out SoundEffect? effect))
        {
            BeginLoad(name);
            return;
        }
        // A null entry marks a failed load; this manager never retries it.
        if (effect is null) return; // load failed earlier; do not retry every trigger

        Vector2 offset = worldTiles - ListenerPosition;
        float distance = offset.Length();
        float volume = MathHelper.Clamp(1f - distance / CutoffTiles, 0f, 1f);
        if (volume <= 0f) return;

        float pan = MathHelper.Clamp(offset.X / PanRangeTiles, -1f, 1f);
        try { effect.Play(volume, 0f, pan); }
        catch (Exception ex) { Console.WriteLine($"[sound] '{name}' failed to play: {ex.Message}"); }
    }

    private void BeginLoad(string name)
    {
        // Triggers arriving while the load is in flight are dropped as well.
        if (!_loading.Add(name)) return; // load in flight; this trigger is dropped

        _resolveAsset(name, path =>
        {
            if (path is null)
            {
                Console.WriteLine($"[sound] '{name}' not found on server.");
                // Not found is cached as null, the same as a decode failure, so it never plays.
                _sounds[name] = null;
                return;
            }
            try
            {
                using FileStream stream = File.OpenRead(path);
                _sounds[name] = SoundEffect.FromStream(stream);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[sound] '{name}' failed to load (WAV only): {ex.Message}");
                _sounds[name] = null;
            }
        });
    }
}
