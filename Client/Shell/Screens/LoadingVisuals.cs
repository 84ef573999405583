using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// The shell pages' shared decoration: the page's accent bands, the sweep over a header and
    /// the glint on a progress fill. Each is a layer that ignores the pointer, styled by the
    /// page's sheet.
    /// </summary>
    public static class LoadingVisuals
    {
        /// <summary>Bands along the top and bottom edges of a page.</summary>
        public static void Page(VisualElement page)
        {
            var top = new ShellBand();
            top.AddToClassList("shell-band-top");
            page.Add(top);
            var bottom = new ShellBand();
            bottom.AddToClassList("shell-band-bottom");
            page.Add(bottom);
        }

        /// <summary>A light sweep across a header strip.</summary>
        public static void Sheen(VisualElement strip) => Layer(strip, "loading-sheen");

        /// <summary>A glint riding the leading edge of a meter's fill.</summary>
        public static void Meter(VisualElement fill) => Layer(fill, "loading-meter-glint");

        private static void Layer(VisualElement parent, string classes)
        {
            var layer = new VisualElement { pickingMode = PickingMode.Ignore };
            layer.AddToClassList(classes);
            parent.Add(layer);
        }
    }
}
