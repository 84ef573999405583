using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// A flow page: builds once, repaints from AppState,
    /// and wires its buttons to <see cref="ShellFlow"/>.
    /// </summary>
    public abstract class ShellScreen : IShellScreen
    {
        /// <summary>
        /// Visibility is polled at this interval, so Shown and Hidden can lag by up to 250 ms.
        /// </summary>
        private const long TickMs = 250;

        /// <summary>
        /// One instance per screen, refilled on each Refresh and Rebind.
        /// </summary>
        private readonly ShellData data = new ShellData();

        protected ShellFlow Flow;
        protected VisualElement Root;
        private bool shown;

        /// <summary>Build the screen once; return its root.</summary>
        protected abstract VisualElement Create();

        /// <summary>Repaint from AppState + menu data.</summary>
        public abstract void Bind(AppState state, ShellData data);

        public VisualElement Build(ShellFlow flow)
        {
            Flow = flow;
            Root = Create();
            ShellUi.TooltipLayerOnAttach(Root);

            // Gallery builds pass no flow and get no tick, so Shown and Hidden never run there.
            if (flow != null)
            {
                Root.schedule.Execute(Tick).Every(TickMs);
            }

            return Root;
        }

        /// <summary>Repaints from the given state and flow.</summary>
        public void Refresh(AppState state, ShellFlow flow) => Bind(state, data.Read(flow));

        /// <summary>
        /// Does nothing without a flow, as in gallery builds.
        /// </summary>
        protected void Rebind()
        {
            if (Flow != null)
            {
                Bind(Flow.State, data.Read(Flow));
            }
        }

        protected virtual void Shown(bool appeared, double nowMs)
        {
        }

        protected virtual void Hidden()
        {
        }

        /// <summary>Gallery: same layout, no flow driving it.</summary>
        public VisualElement BuildForGallery() => Build(null);

        private void Tick()
        {
            var parent = Root.parent;
            // A screen counts as shown when it is attached to a panel and its parent is not
            // display None. Root's own display is not checked.
            var isShown = parent != null && Root.panel != null
                && parent.resolvedStyle.display != DisplayStyle.None;
            var appeared = isShown && !shown;
            var vanished = !isShown && shown;
            shown = isShown;

            // Appeared is true only on the first visible tick after being hidden.
            if (isShown)
            {
                Shown(appeared, Time.realtimeSinceStartupAsDouble * 1000.0);
            }

            if (vanished)
            {
                Hidden();
            }
        }
    }
}
