using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// Uniform UI scale for full-bleed HUD panels. Panels span the viewport, so measuring
    /// the panel — or anything derived from it, like container queries — measures the
    /// screen: widen the window and every control in the cluster grows.
    /// </summary>
    public static class HudScale
    {
        /// <summary>Reference canvas the display spec is composed against.</summary>
        public const float ReferenceWidth = 1920f;
        public const float ReferenceHeight = 1080f;

        /// <summary>Clamp range for the screen-derived factor, so small screens shrink
        /// the HUD only so far and large ones don't inflate it.</summary>
        public const float MinAuto = 0.65f;
        public const float MaxAuto = 1.4f;

        /// <summary>Lower clamp for the scale, after the user's ui scale multiplies in.</summary>
        public const float Floor = 0.55f;

        public static float For(float screenWidth, float screenHeight, float uiScale)
        {
            // Whichever axis is tighter decides. 2560x1080 gives min(1.333, 1.0) = 1.0, so a wide
            // screen does not outgrow its height.
            float auto = UnityEngine.Mathf.Min(screenWidth / ReferenceWidth,
                                               screenHeight / ReferenceHeight);
            auto = UnityEngine.Mathf.Clamp(auto, MinAuto, MaxAuto);
            // uiScale multiplies after the clamp, so it can go past MaxAuto. For example,
            // 3840x2160 gives 2.0, clamped to 1.4. 1280x720 gives 0.667; with uiScale 0.8 that is
            // 0.533, raised to the 0.55 Floor.
            return UnityEngine.Mathf.Max(Floor, uiScale * auto);
        }

        /// <summary>
        /// Writes <paramref name="settings"/>.scale for the current screen and ui scale,
        /// in constant-pixel-size mode. No-op writes are skipped.
        /// </summary>
        public static void Apply(PanelSettings settings, float uiScale)
        {
            // The computed factor is the panel's whole scale only in constant pixel size mode, so
            // the mode is set first. It is written only when it differs.
            if (settings.scaleMode != PanelScaleMode.ConstantPixelSize)
                settings.scaleMode = PanelScaleMode.ConstantPixelSize;

            float scale = For(Screen.width, Screen.height, uiScale);
            // Approximately keeps float jitter from rewriting the same scale on every call.
            if (!UnityEngine.Mathf.Approximately(settings.scale, scale))
                settings.scale = scale;
        }
    }

    /// <summary>
    /// Anti-flicker writes, as one policy: each skips a write that would change nothing.
    /// </summary>
    public static class HudText
    {
        /// <summary>When set, every write goes through without comparing.</summary>
        public static bool Naive;

        public static void Set(TextElement element, string value)
        {
            // The compare is ordinal, so strings that differ only under culture rules still count
            // as changed.
            if (!Naive && string.Equals(element.text, value, StringComparison.Ordinal)) return;
            element.text = value;
        }

        /// <summary>Uppercases once; the compare runs against the cached source string.</summary>
        public static void SetUpper(TextElement element, string value, ref string lastSource)
        {
            // The compare runs against the last source, not element.text, so ToUpperInvariant runs
            // only when the source changes. Text put on the element some other way is not noticed.
            if (!Naive && string.Equals(lastSource, value, StringComparison.Ordinal)) return;
            lastSource = value;
            element.text = value.ToUpperInvariant();
        }

        public static void SetClass(this VisualElement element, string className, bool on)
        {
            // Toggling only on a mismatch leaves an unchanged class list untouched.
            if (element.ClassListContains(className) != on)
                element.EnableInClassList(className, on);
        }

        public static void SetDisplay(this VisualElement element, bool visible)
        {
            var value = visible ? DisplayStyle.Flex : DisplayStyle.None;
            var style = element.style.display;
            // Only an inline display already set to the same value is skipped. A display that
            // comes from the stylesheet alone still gets written inline.
            if (style.keyword == StyleKeyword.Undefined && style.value == value) return;
            element.style.display = value;
        }
    }

    /// <summary>
    /// A label bound to a numeric value with its own formatter and last-value cache.
    /// </summary>
    public sealed class NumberText
    {
        readonly TextElement element;
        readonly Func<double, string> format;
        /// <summary>
        /// NaN, so the first Set of any other value writes. double.Equals treats NaN as equal to
        /// NaN and 0 as equal to -0. So a NaN right after construction or Reset writes nothing, and
        /// neither does a sign flip on zero.
        /// </summary>
        double last = double.NaN;

        public NumberText(TextElement element, Func<double, string> format)
        {
            this.element = element;
            this.format = format;
        }

        public TextElement Element => element;

        public void Set(double value)
        {
            if (!HudText.Naive && value.Equals(last)) return;
            last = value;
            element.text = format(value);
        }

        public void Reset() => last = double.NaN;
    }

    /// <summary>
    /// The single custom-tooltip layer: one label per panel, installed onto the panel
    /// root, showing one string at a time.
    ///
    /// Controls reach their instance through <see cref="For(IPanel)"/>, a panel lookup
    /// rather than a reference to whatever serves the root.
    /// </summary>
    public sealed class HudTooltip
    {
        const float AnchorGap = 8f;
        const float EdgeMargin = 6f;

        readonly VisualElement root;
        readonly Label label;
        VisualElement anchor;
        VisualElement placeBy;
        bool worldAnchored;
        Rect worldRect;

        HudTooltip(VisualElement root)
        {
            this.root = root;
            label = new Label { name = "hud-tooltip", pickingMode = PickingMode.Ignore };
            label.AddToClassList("hud-tooltip");
            label.AddToClassList("hidden");
            // A change in the label's own size re-runs placement, since its width is unknown until
            // the text is laid out.
            label.RegisterCallback<GeometryChangedEvent>(_ => Place());
            root.Add(label);
        }

        /// <summary>The target currently being described, null when hidden.</summary>
        public VisualElement Anchor => anchor;
        public string Text => label.text;

        static readonly Dictionary<IPanel, HudTooltip> Layers = new Dictionary<IPanel, HudTooltip>();

        /// <summary>Installs one layer onto a panel's root, replacing any instance already there.</summary>
        public static HudTooltip Install(VisualElement root)
        {
            var layer = new HudTooltip(root);
            // A root already on a panel registers now; the callbacks keep the map in step as it
            // moves between panels. A later Install for the same panel overwrites the entry.
            if (root.panel != null) Layers[root.panel] = layer;
            root.RegisterCallback<AttachToPanelEvent>(
                e => Layers[e.destinationPanel] = layer);
            root.RegisterCallback<DetachFromPanelEvent>(e => Layers.Remove(e.originPanel));
            return layer;
        }

        /// <summary>The layer serving this panel, null when none is installed on it.</summary>
        public static HudTooltip For(IPanel panel)
            => panel != null && Layers.TryGetValue(panel, out var layer) ? layer : null;

        /// <summary>Keeps the label above every sheet.</summary>
        public void BringToFront() => label.BringToFront();

        public void Show(VisualElement target, string text)
            => Show(target, text, placeAt: null);

        /// <summary>
        /// Anchors to <paramref name="target"/> but places by <paramref name="placeAt"/>
        /// when that is given and attached to a panel.
        /// </summary>
        public void Show(VisualElement target, string text, VisualElement placeAt)
        {
            // Showing for a control ends any world placement, so Place follows the control.
            anchor = target;
            placeBy = placeAt;
            worldAnchored = false;
            if (label.text != text) label.text = text;
            label.RemoveFromClassList("hidden");
            Place();
        }

        public void Hide(VisualElement target)
        {
            // Only the current anchor can hide the label. A late leave from a target that already
            // lost the popover leaves the new one showing. A null target never hides.
            if (anchor != target || target == null) return;
            anchor = null;
            label.AddToClassList("hidden");
        }

        /// <summary>
        /// Shows the popover under a square rect around <paramref name="centre"/> — for
        /// placements with no control to hang off.
        /// </summary>
        public void ShowAt(string text, Vector2 centre, float size)
        {
            var rect = new Rect(centre.x - size / 2f, centre.y - size / 2f, size, size);

            // Re-applying an unchanged popover would re-dirty the layout for nothing.
            if (worldAnchored && anchor == null && worldRect == rect
                && label.text == text && !label.ClassListContains("hidden")) return;

            // A control's popover is showing; release its target first.
            if (anchor != null)
            {
                // HideNow clears that target's hovered flag, so its Refresh stops re-showing over
                // this popover.
                TooltipTarget.Current?.HideNow();
                // This is cleared here as well, for when the anchor is not Current's target.
                anchor = null;
            }

            worldAnchored = true;
            worldRect = rect;
            if (label.text != text) label.text = text;
            label.RemoveFromClassList("hidden");
            Place();
        }

        public void HideWorld()
        {
            // Only a world popover is hidden here; a control's popover stays.
            if (!worldAnchored) return;
            worldAnchored = false;
            label.AddToClassList("hidden");
        }

        public bool Visible => !label.ClassListContains("hidden");

        public Label Label => label;

        void Place()
        {
            Rect anchorBounds;
            if (worldAnchored)
            {
                anchorBounds = worldRect;
            }
            else if (anchor != null && anchor.panel != null)
            {
                // placeBy is used only while it is attached; otherwise the anchor's own bounds are
                // used.
                var by = placeBy != null && placeBy.panel != null ? placeBy : anchor;
                // worldBound is in panel space. Converting it to root-local matches the left and
                // top written below.
                anchorBounds = root.WorldToLocal(by.worldBound);
            }
            else return;

            float width = root.layout.width;
            float height = root.layout.height;
            float tipWidth = label.layout.width;
            float tipHeight = label.layout.height;
            if (float.IsNaN(tipWidth))
            {
                // Not laid out yet; GeometryChanged re-places once it is.
                tipWidth = 0f;
                tipHeight = 0f;
            }

            // Centre on the anchor, held inside the panel with a margin. On screens narrower
            // than the popover that range inverts, so centre on the panel instead.
            float half = tipWidth / 2f;
            float centre = anchorBounds.x + anchorBounds.width / 2f;
            float lo = EdgeMargin + half, hi = width - EdgeMargin - half;
            // Example: in a panel 1000 wide with a popover 200 wide, half is 100, lo 106 and hi
            // 794. An anchor centred at 50 clamps to 106, giving left 6. In a panel 150 wide, lo
            // 106 is above hi 44, so the centre is 75 and left is -25.
            float clampedCentre = hi < lo ? width / 2f : Math.Min(hi, Math.Max(lo, centre));
            float top = anchorBounds.yMax + AnchorGap;
            // Below the anchor is the default. If that would cross the bottom margin it flips
            // above, but never closer than EdgeMargin to the top.
            if (top + tipHeight > height - EdgeMargin)
                top = Math.Max(EdgeMargin, anchorBounds.y - AnchorGap - tipHeight);

            float left = clampedCentre - half;
            // Each side is written only when its inline value changes, so re-placing at the same
            // spot leaves layout alone.
            if (label.style.left.value.value != left) label.style.left = left;
            if (label.style.top.value.value != top) label.style.top = top;
        }

    }

    /// <summary>
    /// A crafting recipe: up to two inputs with counts, one output with its count, and
    /// the craft time in seconds.
    /// </summary>
    public readonly struct CatalogRecipe
    {
        public readonly int Input, InputCount, Input2, Input2Count, Output, OutputCount;
        public readonly double CraftTimeS;

        public CatalogRecipe(int input, int inputCount, int input2, int input2Count,
                             int output, int outputCount, double craftTimeS)
        {
            Input = input;
            InputCount = inputCount;
            Input2 = input2;
            Input2Count = input2Count;
            Output = output;
            OutputCount = outputCount;
            CraftTimeS = craftTimeS;
        }
    }

    /// <summary>
    /// Re-applies a tooltip's content while its target is hovered. Needed where the content
    /// moves independently of the pointer — cooldowns ticking, a section expanding on
    /// selection — with no fresh PointerEnter to pull the new value.
    /// </summary>
    public sealed class TooltipTarget : Manipulator
    {
        string text;
        bool hovered;
        Func<string> provider;

        /// <summary>Element the popover is placed by, when it isn't the target itself.</summary>
        public VisualElement PlaceBy;

        public TooltipTarget(string text = "")
        {
            this.text = text;
        }

        /// <summary>
        /// Computes the popover's content on every show, for values that shift while
        /// the player reads them.
        /// </summary>
        public static TooltipTarget On(VisualElement element, Func<string> provider)
        {
            // The text is empty here, so it is the provider set next that lets OnEnter show
            // anything.
            var tip = On(element, "");
            tip.provider = provider;
            return tip;
        }

        /// <summary>
        /// Recomputes the provider's text and re-shows the popover while hovered. A
        /// PointerEnter fires just once, so a live provider needs this each frame.
        /// </summary>
        public void Refresh()
        {
            // Does nothing unless hovered with a provider. Plain text targets update through Text.
            if (hovered && provider != null)
            {
                text = provider();
                HudTooltip.For(target.panel)?.Show(target, text, PlaceBy);
            }
        }

        public bool Hovered => hovered;

        public static TooltipTarget Current { get; private set; }

        public string Text
        {
            get => text;
            set
            {
                if (text == value) return;
                text = value;
                // A change while hovered shows at once; otherwise it waits for the next enter.
                if (hovered)
                    HudTooltip.For(target.panel)?.Show(target, text, PlaceBy);
            }
        }

        /// <summary>
        /// Attaches a tooltip to an element and returns it for later text updates.
        /// Also sets the element's picking mode to Position so it receives pointer
        /// enter and leave events.
        /// </summary>
        public static TooltipTarget On(VisualElement element, string text = "")
        {
            var tip = new TooltipTarget(text);
            element.AddManipulator(tip);
            // An element with Ignore picking gets no PointerEnter or PointerLeave, so the
            // manipulator would never fire.
            element.pickingMode = PickingMode.Position;
            return tip;
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerEnterEvent>(OnEnter);
            target.RegisterCallback<PointerLeaveEvent>(OnLeave);
            target.RegisterCallback<DetachFromPanelEvent>(OnDetach);
            // Tags the target for the stylesheet.
            target.AddToClassList("hud-tip-target");
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerEnterEvent>(OnEnter);
            target.UnregisterCallback<PointerLeaveEvent>(OnLeave);
            target.UnregisterCallback<DetachFromPanelEvent>(OnDetach);
            target.RemoveFromClassList("hud-tip-target");
        }

        /// <summary>Shows this target's popover, hiding whichever target showed before.</summary>
        public void ShowNow()
        {
            // Only one target shows at a time.
            if (Current != null && Current != this) Current.HideNow();
            // Current is static, shared by every target on every panel.
            Current = this;

            hovered = true;
            // A provider overrides the stored text on every show.
            if (provider != null) text = provider();
            HudTooltip.For(target.panel)?.Show(target, text, PlaceBy);
        }

        /// <summary>Hides this target's popover.</summary>
        public void HideNow()
        {
            // Current is cleared only when it is this target, so another target's popover keeps
            // its slot.
            if (Current == this) Current = null;
            hovered = false;
            HudTooltip.For(target.panel)?.Hide(target);
        }

        void OnEnter(PointerEnterEvent e)
        {
            // With no provider and no text there is nothing to show, so the popover is left as it
            // is.
            if (provider == null && string.IsNullOrEmpty(text)) return;
            ShowNow();
        }

        void OnLeave(PointerLeaveEvent e)
        {
            HideNow();
        }

        void OnDetach(DetachFromPanelEvent e)
        {
            if (hovered)
            {
                hovered = false;
                // The layer is looked up on originPanel, the panel the target is leaving.
                Layers(e.originPanel)?.Hide(target);
            }
        }

        static HudTooltip Layers(IPanel panel) => HudTooltip.For(panel);
    }
}
