using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GClient.Input;

/// <summary>
/// One translation seam between raw input and the game's input,
/// so desktop keyboard/mouse and touch devices stay as close as possible in game code.
/// </summary>
public static class PlatformInput
{
    public static MouseState GetMouseState() => Mouse.GetState();

    /// <summary>
    /// Virtual holds and taps show up as ordinary pressed keys, so game code reads both the same
    /// way.
    /// </summary>
    public static KeyboardState GetKeyboardState() => VirtualKeys.Apply(Keyboard.GetState());

    /// <summary>
    /// True on iOS, or when the GCLIENT_TOUCH environment variable is "1".
    /// </summary>
    public static readonly bool IsTouchDevice =
        OperatingSystem.IsIOS()
        || Environment.GetEnvironmentVariable("GCLIENT_TOUCH") == "1";

    /// <summary>
    /// Touches in the same screen coordinate space Mouse.GetState uses.
    /// </summary>
    public static List<(int Id, Vector2 ScreenPosition)> GetTouches()
    {
        var touches = new List<(int, Vector2)>();
        // Off touch devices the list is always empty.
        if (IsTouchDevice)
        {
            // MonoGame folds the primary touch into the mouse's left button, reported as id 1.
            MouseState mouse = Mouse.GetState();
            // At most one touch is reported, always with id 1.
            if (mouse.LeftButton == ButtonState.Pressed)
                touches.Add((1, new Vector2(mouse.X, mouse.Y)));
        }
        return touches;
    }
}
