using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>The wave group on the top bar: faction emblem, wave number, countdown with its
    /// progress bar, the four corridor arc pips, the HQ meter, and the chevron that opens the
    /// wave console.</summary>
    /// <remarks>
    /// Mounts <b>into</b> its topbar slot (<c>TopbarSlots</c>), retrying while the slot does not
    /// exist yet, and re-binds the wave, tutorial, HQ and UI state only when their versions
    /// change.
    ///
    /// The progress bar fills against the wave clock's span while a wave phase is counting.
    /// The air-wave badge floats under the bar while the console is closed.
    /// </remarks>
    public sealed class WaveGroupPanel : IHudPanel
    {
        /// <summary>The wave group's panel order.</summary>
        public const int Order = 110;

        /// <summary>Frames between placement retries while the slot is empty.</summary>
        const int SlotSearchInterval = 30;

        /// <summary>
        /// One pip per corridor. BindWave reads CorridorThreat[0] to [3].
        /// </summary>
        readonly ArcPip[] arcs = new ArcPip[4];
        HudContext context;
        HudButton group;
        FactionEmblem emblem;
        HudLabel number;
        WaveCountdown countdown;
        HqMeter hq;
        VisualElement airBox;
        HudLabel air;

        /// <summary>The progress bar's fill; <see cref="lastBar"/> is its last width (percent),
        /// NaN until the first.</summary>
        VisualElement barFill;
        VisualElement chevron;
        string airText = "";
        float lastBar = float.NaN;

        /// <summary>Whether the wave clock is being counted; a change resets the countdown and
        /// the bar's span.</summary>
        bool counting;

        /// <summary>The bar's denominator: the largest remainder seen since counting began, or
        /// the remainder after the clock re-arms.</summary>
        double countdownSpan;

        /// <summary>The previous frame's remainder, so a jump upward re-arms the span.</summary>
        double lastRemaining;

        /// <summary>Whether the tutorial has hidden this group.</summary>
        bool tutorialHidden;

        /// <summary>Frames left until the next placement retry.</summary>
        int slotSearchTtl;

        /// <summary>Whether the console is open; the air badge shows only while it is closed.</summary>
        bool open;

        /// <summary>The last bound wave number, so its digits only rebuild on a change.</summary>
        int lastShown = int.MinValue;

        /// <summary>Store versions already bound, so the answers re-read only on a change.</summary>
        int waveVersion = -1, hqVersion = -1, debugVersion = -1, uiVersion = -1, tutorialVersion = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => HudPanels.Register("wave-group", Order, () => new WaveGroupPanel());

        /// <summary>The group button.</summary>
        public HudButton Group => group;

        public void Mount(HudContext ctx)
        {
            context = ctx;
            // The UI model's stored state, so the chevron and the console agree at mount.
            open = ctx.Ui.WaveOpen;

            group = new HudButton(Toggle) { name = "topbar-wave" };
            group.AddToClassList("topbar-wave");
            HudText.SetClass(group, "open", open);
            WavePanelKit.Style(group, "WavePanels");
            // The tooltip is a delegate so it reads WaveOpen when shown. Frame calls Refresh when
            // the open state flips.
            group.SetTooltip(() => context.Ui.WaveOpen ? "Collapse wave console"
                                                       : "Expand wave console");
            group.Add(HudFrame.Fill());

            emblem = new FactionEmblem();
            emblem.AddToClassList("topbar-wave-emblem");
            group.Add(emblem);

            // Wave tag over the wave number.
            var plateWave = WavePanelKit.Box(group, "wave-plate-col,wg-item");
            WavePanelKit.Text(plateWave, HudTone.Warn, "wave-tag").SetUpper("Wave");
            number = WavePanelKit.Text(plateWave, HudTone.Hi, "topbar-wave-num");

            WavePanelKit.Box(group, "topbar-rule,wg-item");

            var plateTime = WavePanelKit.Box(group, "wave-plate-col,wg-item");
            var timerText = WavePanelKit.Text(plateTime, HudTone.Hi, "topbar-wave-timer");
            countdown = new WaveCountdown(timerText, WaveCountdown.Variant.Timer);
            // Placeholder until a counting phase starts. The countdown itself writes only from
            // Tick.
            timerText.text = "--:--";

            var bar = WavePanelKit.Box(plateTime, "wave-plate-bar");
            barFill = WavePanelKit.Box(bar, "wave-plate-bar-fill");

            WavePanelKit.Box(group, "topbar-rule,wg-item");

            var plateHq = WavePanelKit.Box(group, "wave-plate-col,wg-item");
            var plateHqRow = WavePanelKit.Box(plateHq, "wave-plate-hq");
            WavePanelKit.Text(plateHqRow, HudTone.Dim, "topbar-tag").SetUpper("HQ");
            hq = new HqMeter(plateHqRow, "topbar-hq", false);

            // The four corridor arc pips under the HQ meter.
            var arcGrid = WavePanelKit.Box(plateHq, "topbar-arcs");
            for (int a = 0; a < 4; a++) arcs[a] = new ArcPip(arcGrid, a, a == 0);

            chevron = WavePanelKit.Box(group, "hud-chevron,wg-item");
            WavePanelKit.Box(chevron, "glyph,glyph-chevron,wave-chevron-glyph");

            // The air-wave warning (floats under the whole bar).
            airBox = WavePanelKit.Box(ctx.Root, "air-warning-float");
            airBox.name = "topbar-air-warning";
            WavePanelKit.Style(airBox, "WavePanels");
            air = WavePanelKit.Text(airBox, HudTone.Warn, "air-wave-warning");
            HudText.SetDisplay(airBox, false);
            // The slot may not exist yet. Frame then retries on its first call and every
            // SlotSearchInterval frames after.
            PlaceInSlot();
        }

        void Toggle() => context.Ui.WaveOpen = !context.Ui.WaveOpen;

        /// <summary>Put the group into its topbar slot (<c>TopbarSlot.Wave</c>).
        /// <c>false</c> while the slot does not exist yet.</summary>
        bool PlaceInSlot()
        {
            if (group.parent != null) return true;
            var slot = TopbarSlots.Get(context.Root, TopbarSlot.Wave);
            if (slot == null) return false;
            slot.Add(group);
            return true;
        }

        public void Frame(float deltaSeconds)
        {
            // Frame can run before Mount.
            if (group == null) return;

            // While the slot is missing, retry placement every SlotSearchInterval frames.
            if (group.parent == null)
            {
                // slotSearchTtl starts at 0, so the first frame retries at once (-1 is not > 0).
                // After that it retries every 30 frames. Until placed, no binding runs at all.
                if (--slotSearchTtl > 0) return;
                slotSearchTtl = SlotSearchInterval;
                // Once placed, the versions are still -1, so everything binds in this same frame.
                if (!PlaceInSlot()) return;
            }

            var store = context.Store;
            if (store.Wave.Version != waveVersion || store.Debug.Version != debugVersion)
            {
                waveVersion = store.Wave.Version;
                debugVersion = store.Debug.Version;
                BindWave(store.Wave.Value, store.Debug.Value.Active);
            }
            if (store.Tutorial.Version != tutorialVersion)
            {
                tutorialVersion = store.Tutorial.Version;
                bool hidden = store.Tutorial.Value.Active;
                if (hidden != tutorialHidden)
                {
                    tutorialHidden = hidden;
                    HudText.SetDisplay(group, !hidden);
                    // ShowAir re-reads tutorialHidden, so the badge follows the group.
                    ShowAir(); // the badge hides with the group
                }
            }
            if (store.Hq.Version != hqVersion)
            {
                hqVersion = store.Hq.Version;
                hq.Bind(store.Hq.Value);
            }

            // The console's open state: the badge shows only while it is closed.
            if (context.Ui.Version != uiVersion)
            {
                uiVersion = context.Ui.Version;
                // Only an actual flip of WaveOpen touches the class, tooltip and badge; other UI
                // changes are ignored.
                if (open != context.Ui.WaveOpen)
                {
                    open = context.Ui.WaveOpen;
                    HudText.SetClass(group, "open", open);
                    group.Tooltip?.Refresh();
                    ShowAir();
                }
            }

            // The countdown and the progress bar tick every frame while counting; the bar only
            // repaints when its percentage moves.
            if (counting)
            {
                countdown.Tick(context.Bridge.WaveClock, context.Clock.NowMs);
                TickBar(context.Bridge.WaveClock.RemainingWaveMs(context.Clock.NowMs));
            }
        }

        /// <summary>
        /// Fill the bar to the share of the wave clock's span that has elapsed.
        /// </summary>
        void TickBar(double remaining)
        {
            if (double.IsInfinity(remaining) || double.IsNaN(remaining))
                return; // nothing to bind a ratio to: the shape holds
            // The span grows to the largest remainder seen. A rise of over a second from the
            // previous frame re-arms it. Example: span 30000 and a previous remainder of 2000,
            // then 5000 arrives: the span becomes 5000 and the bar restarts empty.
            if (remaining > countdownSpan || remaining > lastRemaining + 1000.0)
                countdownSpan = remaining; // the clock re-arming, or a fresh wave's countdown
            lastRemaining = remaining;

            // Example: span 30000, remaining 12000 gives p = 0.6, a 60% fill. A zero span gives an
            // empty bar rather than dividing by zero.
            double p = countdownSpan > 0 ? 1.0 - remaining / countdownSpan : 0.0;
            HudMotion.SetWidthPercent(barFill, Mathf.Clamp01((float)p) * 100f, ref lastBar);
        }

        /// <summary>Re-bind the emblem, wave number, countdown state, corridor arcs and air
        /// warning.</summary>
        public void BindWave(WaveSlice wave, bool sandbox)
        {
            emblem.Set(wave.Faction);

            // The wave number, rewritten only when it changes.
            int shown = WaveView.ShownWave(wave.Phase, wave.WaveNumber);
            if (shown != lastShown)
            {
                lastShown = shown;
                number.text = Copy.WaveNumberDigits(shown);
            }

            // The countdown runs only in a counting phase; leaving one blanks the timer and
            // empties the bar.
            bool on = WaveView.Counting(wave.Phase);
            if (on != counting)
            {
                counting = on;
                countdown.Reset();
                // With both at 0, the first positive remainder of the new phase becomes the span,
                // so the bar starts empty.
                countdownSpan = lastRemaining = 0;
                if (!counting)
                {
                    // Tick stops once counting ends, so the placeholder and empty bar are written
                    // directly.
                    countdown.Label.text = "--:--";
                    HudMotion.SetWidthPercent(barFill, 0, ref lastBar);
                }
            }

            // The corridor arcs: threat and inbound state per corridor.
            for (int i = 0; i < 4; i++)
                arcs[i].Bind(wave.CorridorThreat[i], WaveView.Inbound(wave.InboundEdges, i));

            // air: the warning text sits under the group — hidden while the console is open.
            airText = WaveView.AirWarning(wave, sandbox);
            // AirWarning must not return null, since ShowAir reads its Length.
            air.Set(airText);
            ShowAir();
        }

        /// <summary>Display the air-warning badge only when there is one, the console is closed,
        /// the tutorial has not hidden the group, and the group holds its slot.</summary>
        void ShowAir() => HudText.SetDisplay(
            airBox, airText.Length > 0 && !open && !tutorialHidden && group.parent != null);
    }
}
