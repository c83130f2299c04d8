// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): elements that take mouse
// events, and the font lookup text renderables use.
using System;
using RenderingLibrary.Content;
using RenderingLibrary.Graphics;
using RenderingLibrary.Graphics.Fonts;

namespace Gum.Wireframe
{
    public class InteractiveGue : GraphicalUiElement
    {
        /// <summary>The text input holding the keyboard; null while none has focus.</summary>
        public static object CurrentInputReceiver { get; internal set; }

        /// <summary>False makes the element transparent to the cursor (its children still take hits).</summary>
        public bool HasEvents { get; set; } = true;

        public string XamlName { get; set; }

        /// <summary>A primary press over this element or one of its children.</summary>
        public event EventHandler Push;

        /// <summary>The cursor moved onto this element or one of its children.</summary>
        public event EventHandler RollOn;

        internal void RaisePush() => Push?.Invoke(this, EventArgs.Empty);

        internal void RaiseRollOn() => RollOn?.Invoke(this, EventArgs.Empty);
    }

    public static class CustomSetPropertyOnRenderable
    {
        /// <summary>Bakes the fonts texts ask for; each (name, size, bold, italic) is asked once it succeeds.</summary>
        public static IInMemoryFontCreator InMemoryFontCreator { get; set; }

        internal static BitmapFont ResolveFont(string name, int size, bool bold, bool italic)
        {
            string key = $"font:{name}|{size}|{bold}|{italic}";
            var cache = LoaderManager.Self.CachedDisposables;
            if (cache.TryGetValue(key, out var cached) && cached is BitmapFont known) return known;
            var font = InMemoryFontCreator?.TryCreateFont(new BmfcSave { FontName = name, FontSize = size, IsBold = bold, IsItalic = italic });
            if (font == null) return Text.DefaultBitmapFont;
            cache[key] = font;
            return font;
        }
    }
}
