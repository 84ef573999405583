/*
 * Draws text labels for the current tutorial view's world markers, projecting each marker into the
 * HUD layer every frame. When a point is off screen or behind the camera, its label is pinned to
 * the inset border with an arrow turned toward it. Widgets are pooled: Assign runs only when
 * TutorialFeed hands out a different view object, and it matches widgets to markers by a key built
 * from each marker, so a label that persists keeps its fade-in time. Assign leaves the pool
 * ordered like the view's labelled markers, which lets Frame take pool entries by a running index.
 * Markers whose Copy text is empty get no widget.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// Pooled and repositioned rather than rebuilt.
    /// </summary>
    internal sealed class TutorialWorldLabelsPanel : IHudPanel
    {
        public const int Order = 270; // below the spotlight (960)

        /// <summary>Labels sit this far above the marker's projected point.</summary>
        private const float LiftPx = 18f;

        /// <summary>
        /// Inset from every layer edge: a label closer to the edge than this counts as off screen,
        /// and off-screen labels are pinned this far inside the border.
        /// </summary>
        private const float EdgeMargin = 48f;

        /// <summary>A line that settles reads as deliberate; one that just appears reads as UI.</summary>
        private const double LockOnMs = 420;

        private HudContext ctx;
        private VisualElement layer;
        private readonly List<LiveLabel> pool = new List<LiveLabel>();
        /// <summary>
        /// The view last passed to Assign, compared by reference; null forces a reassignment on the
        /// next lit frame.
        /// </summary>
        private TutorialView drawn;

        private sealed class LiveLabel
        {
            public VisualElement Root;
            public VisualElement Box;
            public VisualElement Arrow;
            public HudLabel Text;
            /// <summary>
            /// Marker key from KeyOf, or "" when the widget is free.
            /// </summary>
            public string Key;
            /// <summary>
            /// Clock time when the widget took its current key; the lock-on fade counts from here.
            /// </summary>
            public double BornMs;
            /// <summary>
            /// Marks widgets claimed during the current Assign pass, so two markers with the same
            /// key never share one.
            /// </summary>
            public bool Used;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            HudPanels.Register("tutorial-world-labels", Order, () => new TutorialWorldLabelsPanel());
        }

        public void Mount(HudContext context)
        {
            ctx = context;
            layer = HudTree.Box(context.Root, "tutorial-world-labels", PickingMode.Ignore);
            layer.name = "tutorial-world-labels";
            HudPanelStyles.Apply(layer, "TutorialPanels");
        }

        public void Frame(float deltaSeconds)
        {
            var view = TutorialFeed.View;
            var camera = CameraRig.Active;
            var panel = layer.panel;
            bool lit = TutorialFeed.Active && view != null && !view.Complete
                && camera != null && panel != null;
            if (!lit)
            {
                // Hides only when there is something to hide; clearing keys means every label
                // fades in afresh when the tutorial lights up again.
                if (drawn != null || pool.Count > 0) HideAll();
                drawn = null;
                return;
            }
            double now = ctx.Clock.NowMs;
            if (!ReferenceEquals(view, drawn))
            {
                drawn = view;
                Assign(view, now);
            }

            // Markers are world coordinates; project them into panel space.
            var size = layer.worldBound.size;
            Vector2 origin = layer.worldBound.position;
            int used = 0;
            for (int m = 0; m < view.Markers.Count; m++)
            {
                var marker = view.Markers[m];
                if (Copy.TutorialMarkerLabel(marker.Label) == "") continue;
                // Applies the same filter as Assign to the same view, so the used-th pool entry is
                // the widget Assign gave this marker.
                var live = pool[used++];
                marker.Rect(out float x, out float z, out float _, out float extent);
                float altitude = GroundSurface.SurfaceHeight(x, z);
                var screen = camera.WorldToScreen(new Vector3(x, altitude, z));
                // The y is flipped against Screen.height before conversion, then made relative to
                // the layer's own origin.
                Vector2 at = RuntimePanelUtils.ScreenToPanel(panel,
                    new Vector2(screen.x, Screen.height - screen.y)) - origin;
                at.y -= LiftPx;

                bool behind = screen.z < 0;
                bool off = behind || at.x < EdgeMargin || at.x > size.x - EdgeMargin
                    || at.y < EdgeMargin || at.y > size.y - EdgeMargin;
                float angle = 0;
                if (off)
                {
                    // Hold on the border, pointing the way. A point behind the camera
                    // projects mirrored, so its direction is flipped.
                    Vector2 center = size * 0.5f;
                    Vector2 toward = behind ? center - at : at - center;
                    angle = Mathf.Atan2(toward.y, toward.x);
                    // These are the distances from the center, along the ray, to the inset
                    // vertical and horizontal edges; the smaller one is where the ray leaves the
                    // inset box. For an 800x600 layer and a target at (1000, 300), the angle is 0,
                    // cx is 352 and cy is very large, so the label lands at (752, 300), 48 px
                    // inside the right edge. The 0.001 floor keeps a zero cosine or sine from
                    // dividing by zero.
                    float cx = (center.x - EdgeMargin) / Mathf.Max(0.001f, Mathf.Abs(Mathf.Cos(angle)));
                    float cy = (center.y - EdgeMargin) / Mathf.Max(0.001f, Mathf.Abs(Mathf.Sin(angle)));
                    at = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Mathf.Min(cx, cy);
                }

                HudText.SetClass(live.Box, "offscreen", off);
                live.Root.style.translate = new Translate(at.x, at.y);
                // Only meaningful while offscreen; onscreen the element is unrotated.
                live.Arrow.style.rotate = new Rotate(new Angle(angle * Mathf.Rad2Deg));

                // Cubic ease-out of elapsed time over LockOnMs. At 210 ms resolve is 0.5, settle
                // 0.875 and opacity 0.925; from 420 ms on the label is fully opaque. Opacity
                // starts at 0.4 rather than 0.
                float resolve = (float)Math.Min(1, (now - live.BornMs) / LockOnMs);
                float settle = 1 - (1 - resolve) * (1 - resolve) * (1 - resolve);
                live.Root.style.opacity = 0.4f + 0.6f * settle;
            }
        }

        /// <summary>
        /// A widget stays with its marker, matched by key, instead of being rebuilt in place,
        /// so a label that persists does not fade in again.
        ///
        /// Deliberately not keyed by slot: markers change all the time, and a slot index
        /// would drag an old label's fade-in onto whatever landed in its slot. Unmatched
        /// markers take a free widget, or a new one.
        /// </summary>
        private void Assign(TutorialView view, double now)
        {
            // Clears every claim so this pass can reclaim widgets that still match.
            for (int j = 0; j < pool.Count; j++) pool[j].Used = false;
            var assigned = new List<LiveLabel>();
            for (int m = 0; m < view.Markers.Count; m++)
            {
                var marker = view.Markers[m];
                string text = Copy.TutorialMarkerLabel(marker.Label);
                if (text == "") continue;
                string key = KeyOf(marker);
                LiveLabel live = null;
                for (int j = 0; j < pool.Count; j++)
                {
                    // The first unclaimed widget with the same key wins; a duplicate key within
                    // one view falls through to a free or new widget.
                    if (pool[j].Used || pool[j].Key != key) continue;
                    live = pool[j];
                    break;
                }
                if (live == null)
                {
                    // A widget taken here restarts its fade, because BornMs is reset along with
                    // the key.
                    live = FreeLabel() ?? NewLabel();
                    live.Key = key;
                    live.BornMs = now;
                }
                live.Used = true;
                live.Text.Set(text);
                HudText.SetClass(live.Box, "warn", marker.Warn);
                HudText.SetDisplay(live.Root, true);
                assigned.Add(live);
            }
            // Unclaimed widgets go after the claimed ones, hidden and keyed "", so the rebuilt
            // pool starts with exactly the labelled markers in marker order.
            for (int j = 0; j < pool.Count; j++)
            {
                if (pool[j].Used) continue;
                pool[j].Key = "";
                HudText.SetDisplay(pool[j].Root, false);
                assigned.Add(pool[j]);
            }
            pool.Clear();
            pool.AddRange(assigned);
        }

        /// <summary>An orphaned widget may change owners immediately: it is invisible with key "".</summary>
        private LiveLabel FreeLabel()
        {
            for (int j = 0; j < pool.Count; j++)
                if (!pool[j].Used && pool[j].Key == "") return pool[j];
            // Falls back to an unclaimed widget that still holds a key from the previous view; the
            // caller then overwrites that key.
            for (int j = 0; j < pool.Count; j++)
                if (!pool[j].Used) return pool[j];
            return null;
        }

        private LiveLabel NewLabel()
        {
            var live = new LiveLabel { Root = HudTree.Box(layer, "tutorial-world-anchor", PickingMode.Ignore) };
            live.Box = HudTree.Box(live.Root, "tutorial-world-label", PickingMode.Ignore);
            live.Arrow = HudTree.Box(live.Box, "tutorial-world-label-arrow", PickingMode.Ignore);
            live.Text = HudTree.Label(live.Box, HudTone.Hi, "tutorial-world-label-text");
            pool.Add(live);
            return live;
        }

        private void HideAll()
        {
            for (int j = 0; j < pool.Count; j++)
            {
                // Keys are cleared too, so hidden widgets are only ever picked up as fresh labels.
                pool[j].Key = "";
                HudText.SetDisplay(pool[j].Root, false);
            }
        }

        private static string KeyOf(TutorialMarker m)
        {
            // Entity markers are keyed by id and others by X and Y rounded to one decimal, so
            // positions that round to the same tenth keep the same widget. A marker of kind 2 at X
            // 12.34, Y 5 with no entity or structure type yields "2:12.3,5.0::" followed by its
            // label.
            string anchor = m.HasEntityId ? "e" + m.EntityId
                : m.X.ToString("0.0") + "," + m.Y.ToString("0.0");
            return ((int)m.Kind) + ":" + anchor + ":"
                + (m.HasStructureType ? m.StructureType.ToString() : "") + ":" + m.Label;
        }
    }
}
