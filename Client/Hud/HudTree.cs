using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// Shared element construction for the HUD's containers, labels, frames and fills.
    public static class HudTree
    {
        /// A positioning-only container that paints nothing of its own.
        public static VisualElement Box(VisualElement parent, string classes, PickingMode picking = PickingMode.Ignore)
        {
            // Defaults to Ignore so an invisible container never takes clicks meant for what lies
            // beneath it.
            var e = new VisualElement { pickingMode = picking };
            AddClasses(e, classes);
            // With a null parent the element is returned detached.
            parent?.Add(e);
            return e;
        }

        public static HudLabel Label(VisualElement parent, HudTone tone, string classes)
        {
            var l = new HudLabel(tone);
            AddClasses(l, classes);
            parent?.Add(l);
            return l;
        }

        /// A bordered panel frame, inserted as the parent's first child.
        public static HudFrame Frame(VisualElement parent, string classes)
        {
            var f = HudFrame.Fill();
            AddClasses(f, classes);
            // Behind the content, whatever the class adds.
            parent.Insert(0, f);
            return f;
        }

        /// Fills an element's own box with a gradient, behind its content.
        public static HudGradient Fill(VisualElement parent, string fillClass)
        {
            var f = new HudGradient { pickingMode = PickingMode.Ignore };
            f.AddToClassList(fillClass);
            // Index 0 draws first, so the fill sits behind every later child; a second Fill or
            // Frame lands behind this one.
            parent.Insert(0, f);
            return f;
        }

        /// Fills its containing block and claims none of it.
        public static void Stretch(VisualElement e)
        {
            e.style.position = Position.Absolute;
            e.style.left = 0;
            e.style.top = 0;
            e.style.right = 0;
            e.style.bottom = 0;
        }

        public static void AddClasses(VisualElement e, string classes)
        {
            if (string.IsNullOrEmpty(classes)) return;
            // Splits on single spaces; doubled spaces yield empty entries, which are skipped.
            foreach (var c in classes.Split(' '))
                if (c.Length > 0) e.AddToClassList(c);
        }
    }
}
