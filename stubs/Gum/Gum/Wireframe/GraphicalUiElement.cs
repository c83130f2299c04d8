// Stand-in for the Gum UI library (Gum / MonoGameGum / RenderingLibrary namespaces): the element tree with its
// unit/origin layout, drawing and hit-testing. Layout is computed when read, so values written are seen at once.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Gum.Converters;
using Gum.DataTypes;
using Gum.Managers;
using RenderingLibrary;
using RenderingLibrary.Graphics;
using RectF = System.Drawing.RectangleF;

namespace Gum.Wireframe
{
    public class GraphicalUiElement
    {
        /// <summary>Every write of a renderable's property the runtimes route through here ("Text" for texts).</summary>
        public static Action<object, GraphicalUiElement, string, object> SetPropertyOnRenderable { get; set; } = SetOnRenderable;

        static void SetOnRenderable(object renderable, GraphicalUiElement element, string name, object value)
        {
            if (renderable is Text text && name is "Text" or "TextNoTranslate")
                text.RawText = value as string ?? value?.ToString();
        }

        GraphicalUiElement _parent;
        readonly ChildList _children;
        internal Layer Layer;

        public GraphicalUiElement() => _children = new ChildList(this);

        public string Name { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public GeneralUnitType XUnits { get; set; }
        public GeneralUnitType YUnits { get; set; }
        public HorizontalAlignment XOrigin { get; set; }
        public VerticalAlignment YOrigin { get; set; }
        public DimensionUnitType WidthUnits { get; set; }
        public DimensionUnitType HeightUnits { get; set; }
        public bool Visible { get; set; } = true;
        public bool ClipsChildren { get; set; }
        public ChildrenLayout ChildrenLayout { get; set; }
        public float StackSpacing { get; set; }

        /// <summary>Text for a TextRuntime, InvisibleRenderable for containers and composed visuals.</summary>
        public object RenderableComponent { get; protected set; }

        /// <summary>The forms control this element is the visual of, if any.</summary>
        public object FormsControlAsObject { get; set; }

        public bool IsContainer => true;

        /// <summary>Children in draw order; adding sets the child's Parent, moving it from any earlier parent.</summary>
        public Collection<GraphicalUiElement> Children => _children;

        /// <summary>Setting detaches from the old parent and appends to the new one's children.</summary>
        public GraphicalUiElement Parent
        {
            get => _parent;
            set
            {
                if (_parent == value) return;
                _parent?._children.Remove(this);
                value?._children.Add(this);
            }
        }

        public IList<GraphicalUiElement> GetInternalList() => _children;

        public void AddChild(GraphicalUiElement child) => child.Parent = this;

        public void RemoveChild(GraphicalUiElement child)
        {
            if (child?._parent == this) child.Parent = null;
        }

        /// <summary>Fill: the parent's whole area.</summary>
        public void Dock(Dock dock)
        {
            (X, Y, XUnits, YUnits, XOrigin, YOrigin) = (0, 0, GeneralUnitType.PixelsFromSmall, GeneralUnitType.PixelsFromSmall, HorizontalAlignment.Left, VerticalAlignment.Top);
            (Width, Height, WidthUnits, HeightUnits) = (0, 0, DimensionUnitType.RelativeToParent, DimensionUnitType.RelativeToParent);
        }

        /// <summary>Centred horizontally, pinned to the top or bottom edge; Y then counts from that edge.</summary>
        internal void Anchor(Anchor anchor)
        {
            (X, XUnits, XOrigin) = (0, GeneralUnitType.PixelsFromMiddle, HorizontalAlignment.Center);
            Y = 0;
            (YUnits, YOrigin) = anchor == Wireframe.Anchor.Bottom
                ? (GeneralUnitType.PixelsFromLarge, VerticalAlignment.Bottom)
                : (GeneralUnitType.PixelsFromSmall, VerticalAlignment.Top);
        }

        /// <summary>Puts a parentless element on a layer (the main layer when null); it then draws with that layer.</summary>
        public void AddToManagers(SystemManagers managers, Layer layer)
        {
            RemoveFromManagers();
            Layer = layer ?? (managers ?? SystemManagers.Default).Renderer.MainLayer;
            Layer.Elements.Add(this);
        }

        public void RemoveFromManagers()
        {
            Layer?.Elements.Remove(this);
            Layer = null;
        }

        // Layout is computed whenever it is read, so there is nothing to hold back or release.
        public void SuspendLayout() { }

        public void ResumeLayout() { }

        /// <summary>Drops cached text layout so it is redone on the next read.</summary>
        public virtual void UpdateLayout() { }

        public float GetAbsoluteWidth() => GetAbsoluteRect().Width;

        public float GetAbsoluteHeight() => GetAbsoluteRect().Height;

        /// <summary>Screen-pixel rectangle, computed through the parents (the back buffer above the top one).</summary>
        internal RectF GetAbsoluteRect() => LayoutIn(_parent?.GetAbsoluteRect() ?? SystemManagers.ScreenBounds);

        /// <summary>True when this element and all its parents are visible and the top one is drawn by a layer.</summary>
        internal bool IsShown()
        {
            var e = this;
            for (; e._parent != null; e = e._parent)
                if (!e.Visible) return false;
            return e.Visible && e.Layer != null;
        }

        internal RectF LayoutIn(RectF p)
        {
            float w = WidthIn(p.Width), h = HeightIn(p.Height, w);
            float sx = 0, sy = 0;
            if (_parent != null && _parent.ChildrenLayout != ChildrenLayout.Regular) _parent.StackOffset(this, p, out sx, out sy);
            float rx = XUnits switch
            {
                GeneralUnitType.PixelsFromLarge => p.Right,
                GeneralUnitType.PixelsFromMiddle => p.X + p.Width / 2,
                _ => p.X + sx,
            } + X;
            float ry = YUnits switch
            {
                GeneralUnitType.PixelsFromLarge => p.Bottom,
                GeneralUnitType.PixelsFromMiddle => p.Y + p.Height / 2,
                _ => p.Y + sy,
            } + Y;
            return new RectF(rx - w * OriginFactor(XOrigin), ry - h * OriginFactor(YOrigin), w, h);
        }

        static float OriginFactor(HorizontalAlignment a) => a == HorizontalAlignment.Center ? .5f : a == HorizontalAlignment.Right ? 1 : 0;
        static float OriginFactor(VerticalAlignment a) => a == VerticalAlignment.Center ? .5f : a == VerticalAlignment.Bottom ? 1 : 0;

        internal float WidthIn(float parentWidth) => WidthUnits switch
        {
            DimensionUnitType.PercentageOfParent => parentWidth * Width / 100,
            DimensionUnitType.RelativeToParent => parentWidth + Width,
            DimensionUnitType.RelativeToChildren => ContentWidth() + Width,
            _ => Width,
        };

        internal float HeightIn(float parentHeight, float ownWidth) => HeightUnits switch
        {
            DimensionUnitType.PercentageOfParent => parentHeight * Height / 100,
            DimensionUnitType.RelativeToParent => parentHeight + Height,
            DimensionUnitType.RelativeToChildren => ContentHeight(ownWidth) + Height,
            _ => Height,
        };

        static bool FollowsParent(DimensionUnitType units) =>
            units is DimensionUnitType.PercentageOfParent or DimensionUnitType.RelativeToParent;

        void StackOffset(GraphicalUiElement child, RectF p, out float sx, out float sy)
        {
            float offset = 0;
            foreach (var c in _children)
            {
                if (c == child) break;
                if (!c.Visible) continue;
                float cw = c.WidthIn(p.Width);
                offset += (ChildrenLayout == ChildrenLayout.LeftToRightStack ? cw : c.HeightIn(p.Height, cw)) + StackSpacing;
            }
            (sx, sy) = ChildrenLayout == ChildrenLayout.LeftToRightStack ? (offset, 0f) : (0f, offset);
        }

        /// <summary>Extent of the children whose width does not follow this element's own.</summary>
        internal virtual float ContentWidth()
        {
            float max = 0, stack = 0;
            foreach (var c in _children)
            {
                if (!c.Visible || FollowsParent(c.WidthUnits)) continue;
                float cw = c.WidthIn(0);
                if (ChildrenLayout == ChildrenLayout.LeftToRightStack) stack += cw + StackSpacing;
                else max = Math.Max(max, c.XUnits == GeneralUnitType.PixelsFromSmall ? c.X + cw * (1 - OriginFactor(c.XOrigin)) : cw + Math.Abs(c.X));
            }
            return Math.Max(max, stack > 0 ? stack - StackSpacing : 0);
        }

        internal virtual float ContentHeight(float ownWidth)
        {
            float max = 0, stack = 0;
            foreach (var c in _children)
            {
                if (!c.Visible || FollowsParent(c.HeightUnits)) continue;
                float ch = c.HeightIn(0, c.WidthIn(ownWidth));
                if (ChildrenLayout == ChildrenLayout.TopToBottomStack) stack += ch + StackSpacing;
                else max = Math.Max(max, c.YUnits == GeneralUnitType.PixelsFromSmall ? c.Y + ch * (1 - OriginFactor(c.YOrigin)) : ch + Math.Abs(c.Y));
            }
            return Math.Max(max, stack > 0 ? stack - StackSpacing : 0);
        }

        /// <summary>The width a text wraps at; texts override it.</summary>
        internal virtual float TextWrapWidth() => float.PositiveInfinity;

        internal void DrawTree(RenderPass pass, RectF parentRect, float alpha)
        {
            if (!Visible) return;
            var r = LayoutIn(parentRect);
            if (RenderableComponent is InvisibleRenderable group) alpha *= Math.Clamp(group.Alpha, 0, 255) / 255f;
            if (alpha <= 0) return;
            DrawSelf(pass, r, alpha);
            if (_children.Count == 0) return;
            if (ClipsChildren) pass.PushClip(r);
            for (int i = 0; i < _children.Count; i++) _children[i].DrawTree(pass, r, alpha);
            if (ClipsChildren) pass.PopClip();
        }

        internal virtual void DrawSelf(RenderPass pass, RectF r, float alpha) { }

        /// <summary>The top-most element under the point that takes events, respecting clipping.</summary>
        internal GraphicalUiElement HitTest(float x, float y, RectF parentRect)
        {
            if (!Visible) return null;
            var r = LayoutIn(parentRect);
            bool inside = r.Contains(x, y);
            if (inside || !ClipsChildren)
                for (int i = _children.Count - 1; i >= 0; i--)
                    if (_children[i].HitTest(x, y, r) is { } hit) return hit;
            return inside && this is InteractiveGue { HasEvents: true } ? this : null;
        }

        sealed class ChildList : Collection<GraphicalUiElement>
        {
            readonly GraphicalUiElement _owner;

            public ChildList(GraphicalUiElement owner) => _owner = owner;

            protected override void InsertItem(int index, GraphicalUiElement item)
            {
                item._parent?._children.Remove(item);
                item._parent = _owner;
                base.InsertItem(Math.Min(index, Count), item);
            }

            protected override void RemoveItem(int index)
            {
                this[index]._parent = null;
                base.RemoveItem(index);
            }

            protected override void ClearItems()
            {
                foreach (var c in this) c._parent = null;
                base.ClearItems();
            }
        }
    }
}
