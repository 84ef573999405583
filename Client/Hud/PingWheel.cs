/*
 * Draws a four-chip radial ping menu over the HUD while a ping gesture has its wheel open.
 * PingWheelPanel reads the gesture each frame, converts its anchor and cursor to panel
 * coordinates, and measures panel units per screen pixel before passing all of this to
 * PingWheelView.Show. The view keeps that state and repositions the icon elements and the label
 * only when the hub, pick or scale changes. It repaints the spokes, chamfered chips, hub dot and
 * dashed pointer line through a vector painter callback. Hide clears the open flag, which also
 * makes the paint callback draw nothing.
 */
using Perimeter.Client.Game;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// Four ping chips ringed around where the press began; the picked one is lit and a dashed
    /// line runs from the hub toward the pointer.
    public sealed class PingWheelView
    {
        public const string StyleSheet = "PingWheel";
        private static readonly Color Edge = new Color32(0x2C, 0x3A, 0x42, 0xFF);
        private static readonly Color ChipFill = new Color32(0x0C, 0x12, 0x16, 0xE0);
        private static readonly Color GlyphIdle = new Color32(0x8A, 0x99, 0xA1, 0xFF);

        /// <summary>
        /// These sizes are in screen pixels and are multiplied by unitsPerPx to get panel units.
        /// </summary>
        public const float ChipRadius = 96f;
        public const float ChipHalf = 27f;
        public const float ChipChamfer = 7f;
        public const float SpokeFrom = 26f;
        public const float GlyphPx = 30f;
        public const float LabelDrop = 17f;
        public const float HubDotRadius = 3.5f;
        public const int Count = 4;

        public readonly VisualElement Root;
        public readonly HudLabel Label;
        private readonly VisualElement canvas;
        private readonly VisualElement[] glyphs = new VisualElement[Count];
        private readonly Color[] colours = new Color[Count];

        private Vector2 centre, pointer;
        private bool open;
        /// <summary>
        /// -1 means no chip is picked; Layout and Paint treat any value outside 0..Count-1 the same
        /// way.
        /// </summary>
        private int pick = -1;
        private float unitsPerPx = 1f;

        /// <summary>
        /// kindColours and kindShort need at least Count entries. kindGlyphs may be null, which
        /// gives every glyph a null icon. Colours are copied into the view's own array, while
        /// kindShort is kept as the same array.
        /// </summary>
        public PingWheelView(VisualElement parent, Color[] kindColours, Sprite[] kindGlyphs, string[] kindShort)
        {
            Shorts = kindShort;
            Root = HudTree.Box(parent, "ping-wheel", PickingMode.Ignore);
            Root.name = "ping-wheel";
            HudPanelStyles.Apply(Root, StyleSheet);
            HudTree.Stretch(Root);

            canvas = HudTree.Box(Root, "ping-wheel-canvas", PickingMode.Ignore);
            HudTree.Stretch(canvas);
            // Paint runs when the canvas is marked dirty, which Show does on every call that gets
            // past its early return.
            canvas.generateVisualContent += Paint;

            for (int i = 0; i < Count; i++)
            {
                colours[i] = kindColours[i];
                glyphs[i] = HudTree.Box(Root, "ping-wheel-glyph", PickingMode.Ignore);
                Icons.ApplyIcon(glyphs[i], kindGlyphs != null ? kindGlyphs[i] : null);
            }

            Label = HudTree.Label(Root, HudTone.Text, "ping-wheel-label");
            // Starts hidden until the first Show.
            HudText.SetDisplay(Root, false);
        }

        private string[] Shorts { get; }

        /// The shipped wheel: the catalogue's colour, short name and icon per kind.
        public static PingWheelView FromCatalog(VisualElement parent)
        {
            Color[] c = new Color[Count];
            Sprite[] g = new Sprite[Count];
            string[] s = new string[Count];
            for (int i = 0; i < Count; i++)
            {
                // Kinds maps wheel slot i to a catalogue entry, while the icon is looked up by the
                // slot index itself.
                PingType catalog = PingCatalog.Of((int)PingCatalog.Kinds[i]);
                c[i] = catalog.Color;
                g[i] = Icons.Ping(i);
                s[i] = catalog.Short;
            }
            return new PingWheelView(parent, c, g, s);
        }

        public bool Open { get { return open; } }
        public int Pick { get { return pick; } }

        /// <summary>
        /// Returns early when nothing changed. A move of the pointer alone skips Layout, because
        /// the glyphs and label depend only on hub, pick and scale, but it still repaints for the
        /// dashed line. A scale of zero or less is stored as 1.
        /// </summary>
        public void Show(Vector2 centrePanel, Vector2 pointerPanel, int hot, float panelUnitsPerPixel)
        {
            if (open && centrePanel == centre && pointerPanel == pointer && hot == pick
                && Mathf.Approximately(panelUnitsPerPixel, unitsPerPx)) return;

            bool moved = !open || centrePanel != centre || hot != pick
                || !Mathf.Approximately(panelUnitsPerPixel, unitsPerPx);
            open = true;
            centre = centrePanel;
            pointer = pointerPanel;
            pick = hot;
            unitsPerPx = panelUnitsPerPixel > 0f ? panelUnitsPerPixel : 1f;
            HudText.SetDisplay(Root, true);
            if (moved) Layout();
            canvas.MarkDirtyRepaint();
        }

        public void Hide()
        {
            if (!open) return;
            open = false;
            HudText.SetDisplay(Root, false);
        }

        private Vector2 ChipCentre(int i)
        {
            // Chip 0 sits at -π/2, straight up in panel space where y grows downward, and each
            // next chip is 90° further on. For example, at scale 1 with the hub at (500,300), chip
            // 0 is at (500,204) and chip 1 is at (596,300).
            float angle = -Mathf.PI / 2 + i * Mathf.PI * 2f / Count;
            return centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (ChipRadius * unitsPerPx);
        }

        private void Layout()
        {
            float glyph = GlyphPx * unitsPerPx;
            for (int i = 0; i < Count; i++)
            {
                Vector2 at = ChipCentre(i);
                VisualElement icon = glyphs[i];
                // Left and top are offset by half the glyph size so the glyph box centres on the
                // chip. At scale 1, chip (596,300) gives left 581 and top 285.
                icon.style.left = at.x - glyph / 2;
                icon.style.top = at.y - glyph / 2;
                icon.style.width = glyph;
                icon.style.height = glyph;
                // Only the picked chip's icon takes its kind colour; the others use the idle tint.
                icon.style.unityBackgroundImageTintColor = i == pick ? colours[i] : GlyphIdle;
            }

            bool showLabel = pick >= 0 && pick < Count;
            HudText.SetDisplay(Label, showLabel);
            if (showLabel)
            {
                Vector2 at = ChipCentre(pick);
                Label.SetUpper(Shorts[pick]);
                Label.style.color = colours[pick];
                // The label's font size and its offset below the chip centre scale with
                // unitsPerPx, and its left edge is the chip centre x.
                Label.style.fontSize = 13f * unitsPerPx;
                Label.style.left = at.x;
                Label.style.top = at.y + 32f * unitsPerPx;
            }
        }

        private void Paint(MeshGenerationContext mgc)
        {
            // Nothing is drawn while closed, even if the canvas repaints.
            if (!open) return;
            Painter2D pen = mgc.painter2D;
            float g = unitsPerPx;

            for (int i = 0; i < Count; i++)
            {
                bool hot = i == pick;
                float angle = -Mathf.PI / 2 + i * Mathf.PI * 2f / Count;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 chip = ChipCentre(i);

                pen.strokeColor = hot ? colours[i] : Edge;
                // The width is at least one panel unit, so spokes stay visible when the panel is
                // scaled down.
                pen.lineWidth = Mathf.Max(1f, g);
                pen.BeginPath();
                // The spoke runs from 26 px out from the hub to 29 px short of the chip centre. At
                // scale 1 that is 26 to 67 along the 96 px radius.
                pen.MoveTo(centre + dir * (SpokeFrom * g));
                pen.LineTo(chip - dir * (29f * g));
                pen.Stroke();

                float half = ChipHalf * g;
                float cut = ChipChamfer * g;
                pen.BeginPath();
                // These eight points trace a square of half-size 27 px with its corners cut 7 px
                // on each side. The path starts on the top edge and runs clockwise as seen on
                // screen.
                pen.MoveTo(new Vector2(chip.x - half + cut, chip.y - half));
                pen.LineTo(new Vector2(chip.x + half - cut, chip.y - half));
                pen.LineTo(new Vector2(chip.x + half, chip.y - half + cut));
                pen.LineTo(new Vector2(chip.x + half, chip.y + half - cut));
                pen.LineTo(new Vector2(chip.x + half - cut, chip.y + half));
                pen.LineTo(new Vector2(chip.x - half + cut, chip.y + half));
                pen.LineTo(new Vector2(chip.x - half, chip.y + half - cut));
                pen.LineTo(new Vector2(chip.x - half, chip.y - half + cut));
                pen.ClosePath();
                Color fill = colours[i];
                // The picked chip fills with its kind colour at 16% alpha; the others use the dark
                // chip fill.
                fill.a = 0.16f;
                pen.fillColor = hot ? fill : ChipFill;
                pen.Fill();
                pen.strokeColor = hot ? colours[i] : Edge;
                pen.lineWidth = (hot ? 1.6f : 1f) * g;
                pen.Stroke();
            }

            // With no pick, the hub dot and the pointer line fall back to the first kind's colour.
            pen.fillColor = colours[pick >= 0 && pick < Count ? pick : 0];
            pen.BeginPath();
            pen.Arc(centre, HubDotRadius * g, 0f, 360f);
            pen.Fill();

            Vector2 toPointer = pointer - centre;
            float pointerDist = toPointer.magnitude;
            // The dashed line is skipped when the pointer is within half a unit of the hub, which
            // also avoids dividing by a near-zero length.
            if (pointerDist > 0.5f)
            {
                Vector2 towards = toPointer / pointerDist;
                float dash = 3f * g;
                pen.strokeColor = colours[pick >= 0 && pick < Count ? pick : 0];
                pen.lineWidth = Mathf.Max(1f, g);
                pen.BeginPath();
                // Dashes are 3 px long with 3 px gaps, and the last dash is clipped at the
                // pointer. At scale 1 and a distance of 10, this draws 0–3 and 6–9.
                for (float at = 0f; at < pointerDist; at += dash * 2f)
                {
                    pen.MoveTo(centre + towards * at);
                    pen.LineTo(centre + towards * Mathf.Min(pointerDist, at + dash));
                }
                pen.Stroke();
            }
        }
    }

    internal sealed class PingWheelPanel : IHudPanel
    {
        public const int Order = 2000;

        private HudContext ctx;
        private PingWheelView view;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            HudPanels.Register("ping-wheel", Order, () => new PingWheelPanel());
        }

        public void Mount(HudContext context)
        {
            ctx = context;
            view = PingWheelView.FromCatalog(context.Root);
        }

        public void Frame(float deltaSeconds)
        {
            // The wheel hides when there is no game or gesture, the gesture is inactive, its wheel
            // is closed, or the view is not yet attached to a panel.
            PingGesture gesture = ctx.Game?.Ping;
            IPanel panel = view.Root.panel;
            if (gesture == null || !gesture.Active || !gesture.WheelOpen || panel == null)
            {
                view.Hide();
                return;
            }

            // The gesture's y is flipped with Screen.height - y, treating it as bottom-up, because
            // ScreenToPanel takes top-down screen coordinates.
            Vector2 centre = RuntimePanelUtils.ScreenToPanel(panel,
                new Vector2(gesture.AnchorX, Screen.height - gesture.AnchorY));
            Vector2 pointer = RuntimePanelUtils.ScreenToPanel(panel,
                new Vector2(gesture.CurX, Screen.height - gesture.CurY));

            // Panel units per screen pixel come from mapping two points 100 px apart on the x
            // axis. If they land 50 panel units apart, the scale is 0.5 and the wheel's pixel
            // sizes shrink to match.
            Vector2 origin = RuntimePanelUtils.ScreenToPanel(panel, Vector2.zero);
            Vector2 alongX = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(100f, 0f));
            float unitsPerPx = (alongX.x - origin.x) / 100f;

            view.Show(centre, pointer, gesture.Pick, unitsPerPx);
        }
    }
}
