using UnityEngine;

namespace Perimeter.Client.Game
{
    /// <summary>Box-select geometry: the rectangle between the press and the pointer, and when a press
    /// has moved far enough to be a drag rather than a click.</summary>
    public static class MarqueeRules
    {
        /// <summary>A press becomes a drag once the pointer is this far from the anchor on either axis
        /// (times the pixel scale): the click slop of a double click, so a click never turns into a box.</summary>
        public const float DragSlopPx = TypeSelectRules.DoubleClickSlopPx;

        /// <summary>The screen rectangle spanned by two corners, in either order (y up from the bottom).</summary>
        public static Rect RectOf(Vector2 a, Vector2 b) =>
            Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));

        public static bool IsDrag(Vector2 anchor, Vector2 pointer, float pixelScale)
        {
            float slop = DragSlopPx * (pixelScale > 0f ? pixelScale : 1f);
            return Mathf.Abs(pointer.x - anchor.x) > slop || Mathf.Abs(pointer.y - anchor.y) > slop;
        }
    }

    /// <summary>The left-button press in the idle mode: held from the press, a drag once it leaves the
    /// slop, committed by the release. Registered with the controller, so Escape and a right click drop it.</summary>
    public sealed class MarqueeDrag : IGameDrag
    {
        public bool Held { get; private set; }
        public bool Dragging { get; private set; }
        public Vector2 Anchor { get; private set; }
        public Vector2 Pointer { get; private set; }
        public bool Active => Held;

        public void Begin(Vector2 screen)
        {
            Held = true;
            Dragging = false;
            Anchor = Pointer = screen;
        }

        /// <summary>Follows the pointer; once a drag, it stays one until released.</summary>
        public void Update(Vector2 screen, float pixelScale)
        {
            Pointer = screen;
            if (!Dragging && MarqueeRules.IsDrag(Anchor, screen, pixelScale)) Dragging = true;
        }

        public void Abandon()
        {
            Held = false;
            Dragging = false;
        }

        public bool TryRotate() => false;
    }

    /// <summary>The on-screen box of a live marquee drag, synced each frame for whatever draws it.</summary>
    public sealed class MarqueeBox : MonoBehaviour
    {
        MarqueeDrag _drag;

        public bool Visible { get; private set; }
        public Rect ScreenRect { get; private set; }

        public static MarqueeBox Create(MarqueeDrag drag)
        {
            var go = new GameObject("MarqueeBox");
            var box = go.AddComponent<MarqueeBox>();
            box._drag = drag;
            return box;
        }

        public void Sync()
        {
            Visible = _drag != null && _drag.Held && _drag.Dragging;
            ScreenRect = Visible ? MarqueeRules.RectOf(_drag.Anchor, _drag.Pointer) : default;
        }
    }
}
