/*
 * Registers six gallery fixtures that lay out basic HUD pieces at fixed absolute positions for
 * capture: buttons on three surfaces, label tones, form controls, a tooltip, the top strip and a
 * translucent panel. Panel and Row are the shared builders: Panel places a padded, absolutely
 * positioned host with a surface class, and Row adds a centred horizontal line inside it. Every
 * fixture builds in Build. ControlsFixture and TooltipFixture also act in AfterLayout, once layout
 * has run, and TooltipFixture alone checks the result. Those two set stage.Cleanup to undo what
 * they changed on the stage.
 */
using System.Collections.Generic;
using Perimeter.Client.Hud.Panels;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    // The primitives on the desk: each panel surface, the button states, the text tones, the
    // form controls and a scrolling well, the strip, the tooltip. Everything is absolutely
    // positioned.
    public static class CoreFixtures
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            GalleryFixtures.Register("core-buttons", () => new ButtonsFixture());
            GalleryFixtures.Register("core-text", () => new TextFixture());
            GalleryFixtures.Register("core-controls", () => new ControlsFixture());
            GalleryFixtures.Register("core-tooltip", () => new TooltipFixture());
            GalleryFixtures.Register("core-strip", () => new StripFixture());
            GalleryFixtures.Register("core-translucent", () => new TranslucentFixture());
        }

        // A host panel at a fixed position with the given surface class.
        internal static VisualElement Panel(VisualElement parent, float left, float top, float width,
            string surface = "hud-panel")
        {
            // Places the panel at left and top with the given width and fixed padding of 12 px on
            // the sides and 10 px top and bottom. It is added to parent before it is returned, so
            // callers can fill it in place.
            VisualElement panel = new VisualElement { name = "panel" };
            panel.AddToClassList(surface);
            panel.style.position = Position.Absolute;
            panel.style.left = left;
            panel.style.top = top;
            panel.style.width = width;
            panel.style.paddingLeft = 12f;
            panel.style.paddingRight = 12f;
            panel.style.paddingTop = 10f;
            panel.style.paddingBottom = 10f;
            // Only the two gradient surfaces get a HudGradient fill child. "hud-well",
            // "hud-panel-translucent" and any other class are styled by the class alone.
            if (surface == "hud-panel" || surface == "hud-panel-alt")
            {
                // The gradient rides a fill child.
                HudGradient fill = new HudGradient();
                fill.AddToClassList(surface == "hud-panel" ? "hud-surface" : "hud-surface-alt");
                panel.Add(fill);
            }
            parent.Add(panel);
            return panel;
        }

        /// <summary>
        /// A horizontal row with centred items and 6 px of space above, already added to parent.
        /// </summary>
        internal static VisualElement Row(VisualElement parent)
        {
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginTop = 6f;
            parent.Add(row);
            return row;
        }
    }

    internal sealed class ButtonsFixture : GalleryFixture
    {
        public override string Name { get { return "core-buttons"; } }
        public override string[] States { get { return new[] { "normal", "hover", "focus", "selected", "warning", "disabled" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            // The three surfaces stack 110 px apart, with tops at 40, 150 and 260.
            string[] surfaces = { "hud-panel", "hud-panel-alt", "hud-well" };
            for (int i = 0; i < surfaces.Length; ++i)
            {
                VisualElement panel = CoreFixtures.Panel(stage.Root, 40f, 40 + i * 110, 520f, surfaces[i]);
                panel.name = surfaces[i];
                VisualElement row = CoreFixtures.Row(panel);
                // Two buttons per row: a short label, then a longer one offset 8 px, so both
                // widths show the state.
                for (int b = 0; b < 2; ++b)
                {
                    HudButton button = new HudButton { name = "button-" + b };
                    if (b > 0)
                    {
                        button.style.marginLeft = 8f;
                    }
                    button.SetUpper(b == 0 ? "Button" : "Call wave early");
                    Apply(button, state);
                    row.Add(button);
                }
            }
        }

        /// <summary>
        /// "normal" and any unknown state match no case and leave the button at its defaults.
        /// </summary>
        private static void Apply(HudButton b, string state)
        {
            switch (state)
            {
                case "hover":
                    b.ForceHover = true;
                    break;
                case "focus":
                    b.ForceFocus = true;
                    break;
                case "selected":
                    b.Selected = true;
                    break;
                case "warning":
                    b.Warning = true;
                    break;
                case "disabled":
                    b.SetEnabled(false);
                    break;
            }
        }
    }

    internal sealed class TextFixture : GalleryFixture
    {
        public override string Name { get { return "core-text"; } }
        public override string[] States { get { return new[] { "panel", "panel-alt", "header", "well", "disabled" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            // "panel-alt" and "well" pick their own surface classes; "panel", "header" and
            // "disabled" use "hud-panel".
            string surface = state == "panel-alt" ? "hud-panel-alt" : state == "well" ? "hud-well" : "hud-panel";
            VisualElement panel = CoreFixtures.Panel(stage.Root, 40f, 40f, 560f, surface);
            VisualElement body = panel;
            // In the header state the labels go into the header band rather than straight into the
            // panel.
            if (state == "header")
            {
                // The header band with its own fill child.
                VisualElement header = new VisualElement { name = "header" };
                header.AddToClassList("hud-header");
                header.style.paddingLeft = 8f;
                header.style.paddingRight = 8f;
                header.style.paddingTop = 6f;
                header.style.paddingBottom = 6f;
                HudGradient fill = new HudGradient();
                fill.AddToClassList("hud-header-fill");
                header.Add(fill);
                panel.Add(header);
                body = header;
            }
            Add(body, HudTone.Hi, "Mass 1 240", "font-mono-700");
            Add(body, HudTone.Body, "Smelts Iron Ore into Iron Bars.", "font-body");
            Add(body, HudTone.Text, "Smelts Iron Ore into Iron Bars.", "font-body");
            Add(body, HudTone.Caution, "Needs power", "font-body");
            Add(body, HudTone.Accent, "Selected", "font-display");
            Add(body, HudTone.Good, "Output full", "font-mono");
            Add(body, HudTone.Warn, "Output full", "font-mono");
            Add(body, HudTone.Dim, "Selected", "font-mono");
            HudLabel empty = Add(body, HudTone.Caution, "Nothing selected.", "font-body");
            // The second Caution label would otherwise share the name "tone-caution" with the
            // first. Renaming it keeps every name unique so each can be looked up.
            empty.name = "empty-state";
            // The Muted line is left out in the header state only.
            if (state != "header")
            {
                Add(body, HudTone.Muted, "Idle", "font-mono");
            }
            if (state == "disabled")
            {
                // Disabling the body rather than each label carries the disabled state to every
                // label inside it.
                body.SetEnabled(false);
            }
        }

        /// <summary>
        /// Each label is 14 px with 4 px above it and is appended to host in call order, which sets
        /// the order of the lines on screen.
        /// </summary>
        private static HudLabel Add(VisualElement host, HudTone tone, string text, string font)
        {
            HudLabel label = new HudLabel(tone);
            // The name comes from the tone, lower-cased without culture rules: HudTone.Dim
            // becomes "tone-dim".
            string name = "tone-" + tone.ToString().ToLowerInvariant();
            label.name = name;
            label.AddToClassList(font);
            label.style.fontSize = 14f;
            label.style.marginTop = 4f;
            label.Set(text);
            host.Add(label);
            return label;
        }
    }

    internal sealed class ControlsFixture : GalleryFixture
    {
        private DropdownField dropdown;
        public override string Name { get { return "core-controls"; } }
        public override string[] States { get { return new[] { "normal", "disabled", "dropdown-open" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            VisualElement panel = CoreFixtures.Panel(stage.Root, 40f, 40f, 520f);
            // Both the panel and the root take pointer picking so the controls get events; Cleanup
            // resets only the root to Ignore.
            panel.pickingMode = PickingMode.Position;
            stage.Root.pickingMode = PickingMode.Position;

            Toggle toggleOn = new Toggle("Confirm on leave") { name = "toggle" };
            toggleOn.value = true;
            panel.Add(toggleOn);

            Toggle toggleOff = new Toggle("Confirm on leave") { name = "toggle-off" };
            toggleOff.value = false;
            panel.Add(toggleOff);

            TextField field = new TextField("Room code") { name = "text-field", value = "K7XQ" };
            field.style.marginTop = 6f;
            panel.Add(field);

            // Starts at index 0, so "Low" is shown.
            dropdown = new DropdownField("Confirm on leave", new List<string> { "Low", "High" }, 0) { name = "dropdown" };
            dropdown.style.marginTop = 6f;
            panel.Add(dropdown);

            // Range 0.75 to 1.5 with the value at 1, so the thumb sits away from both ends.
            Slider slider = new Slider("Confirm on leave", 0.75f, 1.5f) { name = "slider", value = 1f };
            slider.style.marginTop = 10f;
            panel.Add(slider);

            // ProgressBar's default range is 0 to 100, so 60 fills the bar a little past half.
            ProgressBar bar = new ProgressBar { name = "progress", title = "Iron Bars 12 345", value = 60f };
            bar.style.marginTop = 10f;
            panel.Add(bar);

            // Twelve lines in a 90 px tall vertical view overflow it, so the scroller appears.
            ScrollView well = new ScrollView(ScrollViewMode.Vertical) { name = "scroll" };
            well.style.height = 90f;
            well.style.marginTop = 10f;
            for (int i = 0; i < 12; ++i)
            {
                HudLabel line = new HudLabel(HudTone.Text) { name = "scroll-line-" + i };
                line.Set("Smelts Iron Ore into Iron Bars.");
                well.Add(line);
            }
            panel.Add(well);

            if (state == "disabled")
            {
                panel.SetEnabled(false);
            }
            // Runs when the stage is torn down, so the root's picking change does not carry over
            // into later cases.
            stage.Cleanup = () => stage.Root.pickingMode = PickingMode.Ignore;
        }

        public override void AfterLayout(GalleryStage stage, string state)
        {
            // A pooled submit event sent to the dropdown opens its menu once the field has its
            // laid-out bounds. The using block disposes the event and returns it to the pool.
            if (state == "dropdown-open" && dropdown != null)
            {
                using (NavigationSubmitEvent submit = NavigationSubmitEvent.GetPooled())
                {
                    submit.target = dropdown;
                    dropdown.SendEvent(submit);
                }
            }
        }
    }

    internal sealed class TooltipFixture : GalleryFixture
    {
        public override string Name { get { return "core-tooltip"; } }
        // "element" and "edge" open the anchor's own tooltip; "world" drives ShowAt.
        public override string[] States { get { return new[] { "element", "edge", "world" }; } }
        private TooltipTarget tip;

        public override void Build(GalleryStage stage, string state)
        {
            // The "edge" state puts the anchor far to the lower right, so Check tests that the
            // tooltip is kept on screen.
            float left = state == "edge" ? 1700f : 300f;
            float top = state == "edge" ? 1030f : 200f;
            VisualElement panel = CoreFixtures.Panel(stage.Root, left, top, 200f);
            HudButton b = new HudButton { name = "anchor" };
            b.SetUpper("Call wave early");
            panel.Add(b);
            tip = TooltipTarget.On(b, "Calls the next wave now.");
            // Hides the world tooltip when the stage is torn down.
            stage.Cleanup = () => stage.Context.Tooltip.HideWorld();
        }

        public override void AfterLayout(GalleryStage stage, string state)
        {
            // "world" calls ShowAt at a fixed point with no anchor; the other two states show the
            // anchor's tooltip.
            if (state == "world")
            {
                stage.Context.Tooltip.ShowAt("Calls the next wave now.", new UnityEngine.Vector2(900f, 500f), 24f);
            }
            else
            {
                tip.ShowNow();
            }
        }

        /// <summary>
        /// A closed tooltip fails at once, and the bounds and opacity tests are skipped. An open
        /// one must fit inside the root to within 0.5 px and have a background alpha of at least
        /// 0.999.
        /// </summary>
        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            HudTooltip tooltip = stage.Context.Tooltip;
            if (!tooltip.Visible)
            {
                report.Fail("tooltip did not open");
                return;
            }
            UnityEngine.Rect r = tooltip.Label.worldBound;
            UnityEngine.Rect root = stage.Root.worldBound;
            if (r.xMin < root.xMin - 0.5f || r.xMax > root.xMax + 0.5f
                || r.yMin < root.yMin - 0.5f || r.yMax > root.yMax + 0.5f)
            {
                report.Fail("tooltip leaves the screen: " + r);
            }
            if (tooltip.Label.resolvedStyle.backgroundColor.a < 0.999f)
            {
                report.Fail("tooltip is not opaque");
            }
        }
    }

    internal sealed class StripFixture : GalleryFixture
    {
        public override string Name { get { return "core-strip"; } }
        // The row's projected height at the three scale presets.
        public override string[] States { get { return new[] { "scale-75", "scale-100", "scale-150" }; } }
        /// <summary>
        /// 0.75 and 1.5 for their presets; "scale-100" and anything else fall to 1.
        /// </summary>
        public override float UiScale(string state)
        {
            return state == "scale-75" ? 0.75f : state == "scale-150" ? 1.5f : 1f;
        }

        public override void Build(GalleryStage stage, string state)
        {
            // The live classes, and every cell its own element.
            VisualElement strip = new VisualElement { name = "strip" };
            strip.AddToClassList("hud-strip");
            strip.AddToClassList("hud-panel");
            strip.style.position = Position.Absolute;
            strip.style.left = 0f;
            strip.style.right = 0f;
            strip.style.top = 0f;
            strip.style.height = 47f;
            // Fourteen cells; only the first gets the "first" class.
            for (int i = 0; i < 14; ++i)
            {
                VisualElement cell = new VisualElement { name = "cell-" + i };
                cell.AddToClassList("hud-strip-cell");
                if (i == 0)
                {
                    cell.AddToClassList("first");
                }
                // Every third cell (0, 3, 6, 9, 12) uses Hi; the rest use Text.
                HudLabel label = new HudLabel(i % 3 == 0 ? HudTone.Hi : HudTone.Text);
                label.AddToClassList("font-mono");
                label.style.fontSize = 15f;
                label.Set("Iron Bars 12 345");
                cell.Add(label);
                strip.Add(cell);
                // Inserted after cell 7, so cells 0 to 7 sit on the left and cells 8 to 13 on the
                // right.
                if (i == 7)
                {
                    // The spacer pushes the later cells to the strip's right edge.
                    VisualElement spacer = new VisualElement { name = "spacer" };
                    spacer.AddToClassList("hud-strip-spacer");
                    strip.Add(spacer);
                }
            }
            stage.Root.Add(strip);
        }
    }

    internal sealed class TranslucentFixture : GalleryFixture
    {
        public override string Name { get { return "core-translucent"; } }
        public override string[] States { get { return new[] { "feed" }; } }
        public override bool Translucent { get { return true; } }

        public override void Build(GalleryStage stage, string state)
        {
            // Like .hud-feed-panel: the translucent fill under plain alert lines.
            VisualElement panel = CoreFixtures.Panel(stage.Root, 40f, 600f, 520f, "hud-panel-translucent");
            // Four lines, with only the first in Hi, in a panel with the translucent surface
            // class.
            for (int i = 0; i < 4; ++i)
            {
                HudLabel label = new HudLabel(i == 0 ? HudTone.Hi : HudTone.Body);
                label.name = "line-" + i;
                label.AddToClassList("font-body");
                label.style.fontSize = 15f;
                label.Set("Smelts Iron Ore into Iron Bars.");
                panel.Add(label);
            }
        }
    }
}
