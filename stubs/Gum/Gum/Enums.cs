// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): the unit, layout and option enums.
namespace Gum.Converters
{
    /// <summary>Which edge of the parent an X or Y is measured from.</summary>
    public enum GeneralUnitType { PixelsFromSmall, PixelsFromLarge, PixelsFromMiddle }
}

namespace Gum.DataTypes
{
    /// <summary>How a Width or Height value is read.</summary>
    public enum DimensionUnitType { Absolute, PercentageOfParent, RelativeToParent, RelativeToChildren }
}

namespace Gum.Managers
{
    public enum ChildrenLayout { Regular, TopToBottomStack, LeftToRightStack }

    public enum TextureAddress { EntireTexture, Custom }
}

namespace Gum.Wireframe
{
    public enum Dock { Fill }

    /// <summary>Centred horizontally and pinned to the top or bottom edge of the parent.</summary>
    public enum Anchor { Top, Bottom }
}

namespace RenderingLibrary.Graphics
{
    public enum HorizontalAlignment { Left, Center, Right }

    public enum VerticalAlignment { Top, Center, Bottom }
}

namespace Gum.Forms
{
    public enum DefaultVisualsVersion { V3 }

    public enum ResizeMode { NoResize, CanResize }
}

namespace Gum.Forms.Forms
{
    /// <summary>Marks the namespace; it holds no public types.</summary>
    internal static class NamespaceMarker { }
}

namespace Gum.Forms.Controls
{
    public enum Orientation { Horizontal, Vertical }

    public enum ScrollBarVisibility { Auto }

    public enum SizeMode { Stretch }

    public enum TextWrapping { NoWrap, Wrap }
}

namespace Gum.Forms.Input
{
    /// <summary>The keys a text box reacts to; the values match the MonoGame key codes.</summary>
    public enum Keys { Back = 8, Tab = 9, Enter = 13, End = 35, Home = 36, Left = 37, Up = 38, Right = 39, Down = 40, Delete = 46 }

    public class KeyEventArgs : System.EventArgs
    {
        public Keys Key { get; set; }
    }
}

namespace MonoGameGum
{
    /// <summary>Marks the namespace; it holds no public types.</summary>
    internal static class NamespaceMarker { }
}

namespace MonoGameGum.GueDeriving
{
    /// <summary>Marks the namespace; it holds no public types.</summary>
    internal static class NamespaceMarker { }
}
