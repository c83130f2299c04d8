using Gum.Forms;
using Gum.Forms.Controls;
using Gum.Wireframe;
using RalmeRen.Networking.Packets;

namespace GClient.UI;

/// <summary>
/// The Return-to-open chat line, anchored at the bottom center of the screen.
/// </summary>
public sealed class ChatBar
{
    const int BarWidth = 600;
    const int BarHeight = 34;
    const int Margin = 8;

    readonly TextBox _box;
    bool _attached;

    /// Fires once per submit, with the text already run through ChatText.Sanitize.
    public event Action<string>? Submitted;

    /// <summary>
    /// This tracks attachment to the root, not keyboard focus.
    /// </summary>
    public bool IsOpen => _attached;

    public ChatBar()
    {
        _box = new TextBox
        {
            Name = "chatBar",
            Width = BarWidth, Height = BarHeight,
            Placeholder = "Press Enter to chat",
        };
        _box.Anchor(Anchor.Bottom);
        // A negative Y lifts the bar Margin pixels above the bottom edge.
        _box.Y = -Margin;
    }

    public void Open()
    {
        // Opening an already open bar only clears and refocuses it and never adds a second copy.
        if (!_attached)
        {
            _box.AddToRoot();
            _attached = true;
        }

        _box.Text = "";
        _box.IsFocused = true;
    }

    public void Close()
    {
        _box.IsFocused = false;
        if (_attached)
        {
            _box.RemoveFromRoot();
            _attached = false;
        }
    }

    public void Submit()
    {
        var text = ChatText.Sanitize(_box.Text);

        // The bar closes before handlers run, so a handler that reopens it isn't undone.
        Close();
        Submitted?.Invoke(text);
    }
}
