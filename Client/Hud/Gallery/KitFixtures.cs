/*
 * Draws the HUD kit's widgets on a gallery stage at fixed pixel positions, one fixture per family,
 * so each family can be seen in every tone and state without playing. Four fixtures are registered
 * at subsystem registration. Each Build receives the stage root and a state name and uses the
 * static helpers here to create frames, rows, spacing and body lines. Button-like pieces take
 * their state from ApplyState, while the readouts fixture has no per-widget state and only
 * disables its whole panel.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    // The kit's pieces rendered in isolation: every family, tone and state, with the states
    // forced rather than reached through play.
    public static class KitFixtures
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            GalleryFixtures.Register("kit-frames", () => new KitFramesFixture());
            GalleryFixtures.Register("kit-buttons", () => new KitButtonsFixture());
            GalleryFixtures.Register("kit-readouts", () => new KitReadoutsFixture());
            GalleryFixtures.Register("kit-cells", () => new KitCellsFixture());
        }

        // A positioned child of the stage: the fixtures place kit pieces absolutely by hand.
        internal static T Place<T>(VisualElement parent, T element, float left, float top,
            float width = -1) where T : VisualElement
        {
            // Absolute placement takes the element out of its parent's flex flow, so left and top
            // alone position it; a width of zero or less, like the -1 default, leaves the width to
            // layout.
            element.style.position = Position.Absolute;
            element.style.left = left;
            element.style.top = top;
            if (width > 0) element.style.width = width;
            parent.Add(element);
            return element;
        }

        internal static HudFrame Frame(VisualElement parent, float left, float top,
            float width, float height, string extraClass = null)
        {
            // With no extra class the frame is named "frame" and gets no added class; given one,
            // such as "alt" or "glow", the class doubles as its name.
            HudFrame f = new HudFrame { name = extraClass ?? "frame" };
            if (extraClass != null) f.AddToClassList(extraClass);
            f.style.height = height;
            // The padding is uneven, 14 left and 24 right, and callers that need edge-to-edge
            // content zero it again after the call.
            f.style.paddingLeft = 14;
            f.style.paddingRight = 24;
            f.style.paddingTop = 12;
            f.style.paddingBottom = 12;
            return Place(parent, f, left, top, width);
        }

        internal static VisualElement Row(VisualElement parent, float left, float top)
        {
            VisualElement row = new VisualElement { name = "row" };
            // A row lays its children side by side, centred on the cross axis, and has no width of
            // its own.
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            return Place(parent, row, left, top);
        }

        internal static void Gap(VisualElement element, float left = 10)
        {
            // Spacing is a left margin only, so callers skip it for the first item in a row.
            element.style.marginLeft = left;
        }

        // Forces a button's hover, focus, selected or disabled state.
        internal static void ApplyState(HudButton button, string state)
        {
            // Each state sets exactly one flag or disables the button; "normal" or any other name
            // matches no branch and leaves it as built. Because this takes a HudButton, the
            // plates, tiles, command cells and list rows passed to it in this file are HudButtons
            // too.
            if (state == "hover") button.ForceHover = true;
            else if (state == "focus") button.ForceFocus = true;
            else if (state == "selected") button.Selected = true;
            else if (state == "disabled") button.SetEnabled(false);
        }

        internal static HudLabel Line(VisualElement parent, HudTone tone, string text)
        {
            HudLabel label = new HudLabel(tone);
            // Body font at a fixed 14 px, whatever the tone.
            label.AddToClassList("font-body");
            label.style.fontSize = 14;
            label.Set(text);
            parent.Add(label);
            return label;
        }

        /// <summary>
        /// Six tones in a fixed order; toasts, chips and meters derive their names and values from
        /// each tone's position in this array.
        /// </summary>
        internal static readonly HudKitTone[] Tones =
        {
            HudKitTone.Neutral, HudKitTone.Accent, HudKitTone.Good,
            HudKitTone.Caution, HudKitTone.Warn, HudKitTone.Bad
        };
    }

    // Frames: every variant, a frame with a header rail and title, a toast per tone, and a modal.
    internal sealed class KitFramesFixture : GalleryFixture
    {
        public override string Name { get { return "kit-frames"; } }
        public override string[] States { get { return new[] { "frames", "toasts", "modal" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            if (state == "frames")
            {
                string[] variants = { null, "alt", "floating", "glow" };
                for (int i = 0; i < variants.Length; i++)
                {
                    // Left edges step by 340 for 300-wide frames, at 60, 400, 740 and 1080,
                    // leaving 40 px between them; the null variant is the plain frame.
                    HudFrame f = KitFixtures.Frame(stage.Root, 60 + i * 340, 60, 300, 160, variants[i]);
                    KitFixtures.Line(f, HudTone.Accent, "Mass 1 240");
                    KitFixtures.Line(f, HudTone.Body, "Smelts Iron Ore into Iron Bars.");
                    KitFixtures.Line(f, HudTone.Caution, "Needs power");
                }
                // The header rail and title.
                VisualElement headed = KitFixtures.Frame(stage.Root, 60, 280, 300, 200, "floating");
                headed.name = "headed";
                // Padding is cleared on three sides so the header rail meets the frame's edges.
                // The bottom keeps the 12 set by Frame, and the body text gets its own padding
                // through the wrapper.
                headed.style.paddingLeft = 0;
                headed.style.paddingRight = 0;
                headed.style.paddingTop = 0;
                HudFrame header = new HudFrame { name = "header" };
                header.AddToClassList("hud-frame-header");
                Label name = new Label();
                name.text = "Selected".ToUpperInvariant();
                header.Add(name);
                headed.Add(header);
                VisualElement wrap = new VisualElement { name = "body" };
                wrap.style.paddingLeft = 14;
                wrap.style.paddingTop = 10;
                KitFixtures.Line(wrap, HudTone.Body, "Smelts Iron Ore into Iron Bars.");
                headed.Add(wrap);
            }
            else if (state == "toasts")
            {
                // One per tone.
                for (int i = 0; i < KitFixtures.Tones.Length; i++)
                {
                    HudToast toast = new HudToast { name = "toast-" + i, Tone = KitFixtures.Tones[i] };
                    toast.SetTitle("Call wave early");
                    // Odd indexes 1, 3 and 5 get an empty body, so toasts both with and without
                    // body text appear across the tones.
                    toast.SetBody(i % 2 == 0 ? "Calls the next wave now." : "");
                    // Toasts stack 84 px apart from y 60, the sixth at 480.
                    KitFixtures.Place(stage.Root, toast, 60, 60 + i * 84, 360);
                }
            }
            else
            {
                HudModal modal = new HudModal { name = "modal" };
                modal.SetTitle("Call wave early");
                KitFixtures.Line(modal.Body, HudTone.Body, "Calls the next wave now.");
                // Both buttons get null callbacks; the modal is shown by setting Open and is added
                // straight to the root without Place.
                modal.AddButton("Low", null, "ghost");
                modal.AddButton("Button", null, "primary");
                modal.Open = true;
                stage.Root.Add(modal);
            }
        }
    }

    // Buttons: every variant and the plate buttons, one with a keycap and two small, all in the
    // forced state.
    internal sealed class KitButtonsFixture : GalleryFixture
    {
        public override string Name { get { return "kit-buttons"; } }
        public override string[] States { get
        {
            return new[] { "normal", "hover", "focus", "selected", "disabled" };
        } }

        public override void Build(GalleryStage stage, string state)
        {
            string[] variants = { "primary", "secondary", "ghost", "danger" };
            // One 760-wide frame holds the four variants in a flex row; only the plates below are
            // placed absolutely.
            HudFrame panel = KitFixtures.Frame(stage.Root, 60, 60, 760, 80);
            VisualElement row = new VisualElement { name = "variants" };
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            panel.Add(row);
            for (int i = 0; i < variants.Length; i++)
            {
                HudButton b = new HudButton { name = variants[i] };
                b.AddToClassList(variants[i]);
                b.SetUpper("Call wave early");
                if (i > 0) KitFixtures.Gap(b);
                KitFixtures.ApplyState(b, state);
                row.Add(b);
            }
            // The plates, the last two small, in the same state.
            HudKitTone[] plates = { HudKitTone.Accent, HudKitTone.Warn, HudKitTone.Good,
                HudKitTone.Neutral };
            for (int i = 0; i < plates.Length; i++)
            {
                HudPlate p = new HudPlate { name = "plate-" + i, Tone = plates[i] };
                p.SetTitle("Call wave early");
                p.SetNote("Calls the next wave now.");
                if (i == 0) p.Keycap.SetLiteral("ENTER");
                if (i >= 2) p.AddToClassList("small");
                // The two small plates first get a note like the others, then have it replaced
                // with an empty one.
                if (i >= 2) p.SetNote("");
                KitFixtures.ApplyState(p, state);
                // Plates stack 100 px apart from y 180, at 180, 280, 380 and 480.
                KitFixtures.Place(stage.Root, p, 60, 180 + i * 100, 420);
            }
        }
    }

    // Readouts: keycaps, chips and tier pills, normal and thin meters, segmented readouts, arc
    // indicators, a stat row and a slot pair, optionally with the whole panel disabled.
    internal sealed class KitReadoutsFixture : GalleryFixture
    {
        public override string Name { get { return "kit-readouts"; } }
        public override string[] States { get { return new[] { "default", "disabled" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            HudFrame panel = KitFixtures.Frame(stage.Root, 60, 60, 900, 520);
            // All padding is zeroed so the hand-picked offsets below are the only spacing inside
            // the frame.
            panel.style.paddingLeft = 0;
            panel.style.paddingRight = 0;
            panel.style.paddingTop = 0;
            panel.style.paddingBottom = 0;

            VisualElement keycaps = KitFixtures.Row(panel, 20, 20);
            string[] labels = { "Q", "F10", "ENTER", "SHIFT" };
            for (int i = 0; i < labels.Length; i++)
            {
                HudKeycap k = new HudKeycap { name = "key-" + i };
                k.SetLiteral(labels[i]);
                if (i > 0) KitFixtures.Gap(k, 6);
                keycaps.Add(k);
            }

            VisualElement chips = KitFixtures.Row(panel, 20, 56);
            for (int i = 0; i < KitFixtures.Tones.Length; i++)
            {
                HudChip c = new HudChip { name = "chip-" + i, Tone = KitFixtures.Tones[i] };
                c.SetUpper("Output full");
                if (i > 0) KitFixtures.Gap(c, 6);
                chips.Add(c);
            }
            // Three tier pills, tiers 1 to 3, follow the six chips in the same row, each with a 6
            // px gap.
            for (int t = 1; t <= 3; t++)
            {
                HudTierPill pill = new HudTierPill { name = "tier-" + t, Tier = t };
                KitFixtures.Gap(pill, 6);
                chips.Add(pill);
            }

            for (int i = 0; i < KitFixtures.Tones.Length; i++)
            {
                HudMeter m = new HudMeter { name = "meter-" + i, Tone = KitFixtures.Tones[i] };
                // Normal meters rise from 0.2 by 0.15 per tone, reaching 0.95 at the sixth, while
                // thin meters fall from 0.9 to 0.15. Each tone is therefore shown near both ends,
                // with the thin ones 2 px lower in a second column at x 300.
                m.SetValue(0.2f + i * 0.15f);
                KitFixtures.Place(panel, m, 20, 96 + i * 16, 260);
                HudMeter thin = new HudMeter { name = "thin-" + i, Tone = KitFixtures.Tones[i], Thin = true };
                thin.SetValue(0.9f - i * 0.15f);
                KitFixtures.Place(panel, thin, 300, 98 + i * 16, 260);
            }

            HudSegments seg = new HudSegments { name = "segments", Count = 12 };
            seg.SetValue(0.6f);
            KitFixtures.Place(panel, seg, 20, 204, 260);
            HudSegments segBad = new HudSegments { name = "segments-bad", Count = 12 };
            // This bar gets no Tone property; its Bad look comes from adding the tone's class name
            // to its class list.
            segBad.AddToClassList(HudKit.ToneClass(HudKitTone.Bad));
            segBad.SetValue(0.2f);
            KitFixtures.Place(panel, segBad, 300, 204, 260);

            VisualElement radials = KitFixtures.Row(panel, 20, 232);
            for (int i = 0; i < 4; i++)
            {
                // Values 0, 1/3, 2/3 and 1 cover both the empty and the full ends of the arc.
                HudRadial r = new HudRadial { name = "radial-" + i, Value = i / 3f };
                if (i > 0) KitFixtures.Gap(r);
                radials.Add(r);
            }

            VisualElement productionRow = KitFixtures.Row(panel, 8, 290);
            productionRow.style.height = 56;
            for (int i = 0; i < 2; i++)
            {
                HudStatCell cell = new HudStatCell { name = "stat-" + i };
                cell.Value.Set(i == 0 ? "644" : "827");
                cell.Cap.Set(i == 0 ? "/ 1 500" : "/ 2 000");
                cell.Income.Set(i == 0 ? "+24.0" : "+61.5");
                cell.Spend.Set(i == 0 ? "-18.5" : "-40.0");
                cell.Meter.Tone = i == 0 ? HudKitTone.Good : HudKitTone.Caution;
                // Meter values follow value over cap: 644 / 1 500 is about 0.43 and 827 / 2 000
                // about 0.41.
                cell.Meter.SetValue(i == 0 ? 0.43f : 0.41f);
                productionRow.Add(cell);
            }

            VisualElement slots = KitFixtures.Row(panel, 20, 370);
            HudSlot empty = new HudSlot { name = "slot-empty" };
            slots.Add(empty);
            // Item 2 with a count of "12" sits beside an empty slot, 5 px apart.
            HudSlot filled = new HudSlot { name = "slot-filled", Item = 2 };
            filled.Count.Set("12");
            KitFixtures.Gap(filled, 5);
            slots.Add(filled);

            // Disabling comes last and is done on the frame, so in UI Toolkit every child built
            // above is disabled through the hierarchy.
            if (state == "disabled")
                panel.SetEnabled(false);
        }
    }

    // Cells: tiles (plain, armed, locked), command cells with and without a cooldown, and list
    // rows, all in the forced state.
    internal sealed class KitCellsFixture : GalleryFixture
    {
        public override string Name { get { return "kit-cells"; } }
        public override string[] States { get
        {
            return new[] { "normal", "hover", "focus", "selected", "disabled" };
        } }

        public override void Build(GalleryStage stage, string state)
        {
            VisualElement tiles = KitFixtures.Row(stage.Root, 60, 60);
            for (int i = 0; i < 3; i++)
            {
                // Tile 0 is plain with a Q keycap, tile 1 is armed and tile 2 is locked; the
                // forced state is then applied on top of each.
                HudTile t = new HudTile { name = "tile-" + i, Armed = i == 1, Locked = i == 2 };
                t.SetTitle("Extractor");
                t.SetCost("120", "40");
                if (i == 0) t.Keycap.SetLiteral("Q");
                if (i > 0) KitFixtures.Gap(t);
                KitFixtures.ApplyState(t, state);
                tiles.Add(t);
            }
            VisualElement cells = KitFixtures.Row(stage.Root, 60, 260);
            for (int i = 0; i < 3; i++)
            {
                HudCommandCell c = new HudCommandCell { name = "command-" + i };
                c.SetGlyph("glyph-build");
                c.SetTitle("Call wave early");
                // Only the first cell has a keycap; the others get an empty literal.
                c.Keycap.SetLiteral(i == 0 ? "F" : "");
                // The middle cell wears a cooldown sweep at 40%.
                c.SetCooldown(i == 1 ? 0.4f : 0f);
                if (i > 0) KitFixtures.Gap(c);
                KitFixtures.ApplyState(c, state);
                cells.Add(c);
            }
            for (int i = 0; i < 2; i++)
            {
                HudListRow row = new HudListRow { name = "row-" + i };
                row.SetTitle("Call wave early");
                // The second row has an empty note, and the rows stack 64 px apart from y 400.
                row.SetNote(i == 0 ? "Calls the next wave now." : "");
                KitFixtures.ApplyState(row, state);
                KitFixtures.Place(stage.Root, row, 60, 400 + i * 64, 420);
            }
        }
    }
}
