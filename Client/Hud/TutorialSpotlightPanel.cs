/*
 * Frames the HUD elements the current tutorial step points at and, for a short time after each
 * step starts, dims everything outside the first of them. Frame reads TutorialFeed every tick and
 * resets the dim timer when StepVersion changes. It re-resolves the step's targets through
 * TutorialTargets every ResolveEveryFrames frames, then places one pulsing frame per resolved
 * element and four dim slabs around the first. The whole layer ignores picking, so clicks reach
 * the highlighted controls underneath. Frame elements are pooled: the list only grows, and surplus
 * ones are hidden.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Packed;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    internal sealed class TutorialSpotlightPanel : IHudPanel
    {
        public const int Order = 960;

        /// <summary>How long everything outside the first anchor stays dimmed once a step starts.</summary>
        private const double DimMs = 1600;

        /// <summary>
        /// Pixels added on each side of a target's rect, so the frame and the dim hole sit just
        /// outside the element.
        /// </summary>
        private const float FramePad = 4f;

        /// <summary>Period of the frame's breathing pulse.</summary>
        private const double PulseMs = 1400;

        /// <summary>Targets are looked up again every this many frames rather than every frame.</summary>
        private const int ResolveEveryFrames = 10;

        private HudContext ctx;
        private VisualElement layer;
        /// <summary>
        /// Four slabs that together cover the layer except for a rectangular hole; PlaceDim lays
        /// out indices 0 to 3 as top, bottom, left and right.
        /// </summary>
        private readonly VisualElement[] dim = new VisualElement[4];
        private readonly List<VisualElement> frames = new List<VisualElement>();
        /// <summary>
        /// Targets found at the last resolve, in the order TutorialTargets.For lists them; index 0
        /// decides where the dim hole goes.
        /// </summary>
        private readonly List<VisualElement> resolved = new List<VisualElement>();
        private double dimUntilMs;
        private int resolveCountdown;
        private int stepVersion = -1;
        private string stepId = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            HudPanels.Register("tutorial-spotlight", Order, () => new TutorialSpotlightPanel());
        }

        public void Mount(HudContext context)
        {
            ctx = context;
            // Pass-through the whole way down.
            layer = HudTree.Box(context.Root, "tutorial-spotlight", PickingMode.Ignore);
            layer.name = "tutorial-spotlight";
            HudPanelStyles.Apply(layer, "TutorialPanels");
            for (int d = 0; d < dim.Length; d++)
                dim[d] = HudTree.Box(layer, "tutorial-dim", PickingMode.Ignore);
            HudText.SetDisplay(layer, false);
        }

        public void Frame(float deltaSeconds)
        {
            var view = TutorialFeed.View;
            bool lit = TutorialFeed.Active && view != null && !view.Complete;
            if (!lit)
            {
                if (layer.style.display != DisplayStyle.None)
                    HudText.SetDisplay(layer, false);
                // Forgetting the step version makes a return to the lit state count as a new step,
                // which restarts the dim and resolves targets immediately.
                stepVersion = -1;
                return;
            }
            if (layer.style.display == DisplayStyle.None)
                HudText.SetDisplay(layer, true);

            double now = ctx.Clock.NowMs;
            if (TutorialFeed.StepVersion != stepVersion)
            {
                // New step: the dim starts over, even when the anchor is the same as before.
                stepVersion = TutorialFeed.StepVersion;
                stepId = view.StepId;
                dimUntilMs = now + DimMs;
                // Zero makes the decrement below go negative, so the new step's targets resolve on
                // this same frame instead of up to ten frames later.
                resolveCountdown = 0;
            }

            if (--resolveCountdown <= 0)
            {
                resolveCountdown = ResolveEveryFrames;
                resolved.Clear();
                // Membership refreshes only on this cadence, but positions are re-read from
                // worldBound every frame, so moving targets are still tracked.
                var targets = TutorialTargets.For(stepId);
                for (int k = 0; k < targets.Length; k++)
                {
                    var e = TutorialTargets.Resolve(ctx.Root, targets[k]);
                    if (e != null) resolved.Add(e);
                }
            }

            // Frame geometry is absolute panel space; the layer may not start at (0,0).
            Vector2 origin = layer.worldBound.position;
            while (frames.Count < resolved.Count) frames.Add(NewFrame());
            // Raised cosine that goes from 0 to 1 and back every PulseMs: 0 at multiples of 1400
            // ms and 1 at 700 ms past them. This gives a scale between 1 and 1.04 and an opacity
            // between 1 and 0.7.
            float pulse = (float)(0.5 - 0.5 * Math.Cos(now / PulseMs * Math.PI * 2));
            for (int f = 0; f < frames.Count; f++)
            {
                var el = frames[f];
                // An element resolved earlier may have been detached since then; a null panel
                // hides its frame until the next resolve.
                if (f >= resolved.Count || resolved[f].panel == null)
                {
                    HudText.SetDisplay(el, false);
                    continue;
                }
                HudText.SetDisplay(el, true);
                Place(el, Padded(resolved[f].worldBound, origin));
                el.style.scale = new Scale(Vector3.one * (1f + 0.04f * pulse));
                el.style.opacity = 1f - 0.3f * pulse;
            }

            // Dimming needs both the time window and a first target that is still attached; a step
            // with no resolvable target never dims.
            bool dimming = now < dimUntilMs && resolved.Count > 0 && resolved[0].panel != null;
            for (int d = 0; d < dim.Length; d++) HudText.SetDisplay(dim[d], dimming);
            if (!dimming) return;
            // Opacity stays full until the last 500 ms of the window, then falls linearly to 0.
            // With DimMs 1600 the fade starts 1100 ms into the step, and at 1350 ms opacity is
            // 0.5.
            float fade = (float)Math.Min(1, (dimUntilMs - now) / 500);
            PlaceDim(Padded(resolved[0].worldBound, origin), layer.worldBound.size, fade);
        }

        private static Rect Padded(Rect bound, Vector2 origin)
        {
            // Shifts the rect into layer-local space and grows it by FramePad on each side: a
            // bound at (120, 80) sized 40x20 with origin (20, 0) becomes (96, 76) sized 48x28.
            return new Rect(bound.x - origin.x - FramePad, bound.y - origin.y - FramePad,
                bound.width + FramePad * 2, bound.height + FramePad * 2);
        }

        private static void Place(VisualElement e, Rect r)
        {
            e.style.left = r.x;
            e.style.top = r.y;
            e.style.width = r.width;
            e.style.height = r.height;
        }

        /// <summary>
        /// Four slabs around the hole (top, bottom, left, right).
        /// </summary>
        private void PlaceDim(Rect hole, Vector2 size, float opacity)
        {
            // Top and bottom span the full width, while left and right fill only the hole's height
            // band, so no area is covered twice; Max(0, ...) keeps sizes from going negative when
            // the hole runs past an edge. For a 1000x600 layer and a hole spanning x 100-200 and y
            // 50-150, the slabs are top 1000x50, bottom 1000x450 at y 150, left 100x100 and right
            // 800x100 at x 200.
            Place(dim[0], new Rect(0, 0, size.x, Mathf.Max(0, hole.yMin)));
            Place(dim[1], new Rect(0, hole.yMax, size.x, Mathf.Max(0, size.y - hole.yMax)));
            Place(dim[2], new Rect(0, hole.yMin, Mathf.Max(0, hole.xMin), hole.height));
            Place(dim[3], new Rect(hole.xMax, hole.yMin, Mathf.Max(0, size.x - hole.xMax), hole.height));
            for (int d = 0; d < dim.Length; d++) dim[d].style.opacity = opacity;
        }

        private VisualElement NewFrame()
        {
            // Created hidden; Frame shows it only once a resolved target is assigned to it.
            var el = HudTree.Box(layer, "tutorial-frame", PickingMode.Ignore);
            HudTree.Box(el, "tutorial-frame-corner tl", PickingMode.Ignore);
            HudTree.Box(el, "tutorial-frame-corner tr", PickingMode.Ignore);
            HudTree.Box(el, "tutorial-frame-corner bl", PickingMode.Ignore);
            HudTree.Box(el, "tutorial-frame-corner br", PickingMode.Ignore);
            HudText.SetDisplay(el, false);
            return el;
        }
    }
}
