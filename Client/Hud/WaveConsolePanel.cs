using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>The wave console: the expanded panel opened from the wave group on the top
    /// bar.</summary>
    /// <remarks>
    /// Mounts the element tree once and re-binds the wave, intel and HQ store slices only when
    /// their versions change. The block number, caption, readout and per-corridor threat are all
    /// read from the wave slice; nothing here tracks locally.
    ///
    /// The readout counts <i>down</i> to the next wave, or shows the enemies left alive while a
    /// wave is on the field; changes among those only re-write the owning label.
    /// </remarks>
    public sealed class WaveConsolePanel : IHudPanel
    {
        /// <summary>The wave console's panel order.</summary>
        public const int Order = 112;

        /// <summary>
        /// One row per corridor. BindWave reads CorridorThreat[0] to [3], so the wave slice must
        /// carry at least four entries.
        /// </summary>
        readonly CorridorRow[] rows = new CorridorRow[4];
        HudContext context;
        VisualElement root;
        FactionEmblem emblem;
        HudLabel blockNumber, blockCaption, readoutLabel, readoutValue;
        WaveCountdown readoutCountdown;
        HudLabel air;
        VisualElement intelLines;
        HudLabel quiet;
        VisualElement radarLine;
        HudLabel radarHead;
        WaveCountdown radarCountdown;
        HudLabel radarTail;
        VisualElement genericLine;
        HudLabel genericText;
        HudButton callWave;
        HqMeter hq;
        bool radarShown;

        /// <summary>Store versions already bound, so the answers re-read only on a change.</summary>
        int waveVersion = -1, debugVersion = -1, hqVersion = -1, intelVersion = -1;
        /// <summary>
        /// These two versions decide only whether the console is visible. Binding is gated by the
        /// store versions above.
        /// </summary>
        int uiVersion = -1, tutorialVersion = -1;
        /// <summary>The console's current visibility. Starts true to match <c>ctx.Ui.WaveOpen</c>'s
        /// default, so a console opened before the first poll is not born hidden.</summary>
        bool shown = true;

        /// <summary>What the readout figure is counting, so switching measures does not print the
        /// previous number for a frame.</summary>
        WaveView.Readout readout = (WaveView.Readout)(-1);
        /// <summary>
        /// Both start at int.MinValue, so the first bind writes the block number and the enemy
        /// count.
        /// </summary>
        int lastNumber = int.MinValue, lastEnemies = int.MinValue;

        /// <summary>
        /// Registration runs before any scene loads, so the panel factory is known before panels
        /// mount.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => HudPanels.Register("wave-console", Order, () => new WaveConsolePanel());

        public VisualElement Root => root;

        public void Mount(HudContext ctx)
        {
            context = ctx;
            root = WavePanelKit.Box(ctx.Root, "wave-console");
            root.name = "wave-console";
            WavePanelKit.Style(root, "WavePanels");
            root.Add(HudFrame.Fill());

            // Body: the block number over its caption, and the corridor threat under the
            // readout.
            var body = WavePanelKit.Box(root, "wave-body");

            var bigBlock = WavePanelKit.Box(body, "wave-block");
            WavePanelKit.Fill(bigBlock, "wave-block-fill");
            var waveHeading = WavePanelKit.Box(bigBlock, "wave-block-heading");
            WavePanelKit.Text(waveHeading, HudTone.Warn, "wave-tag").SetUpper("Wave");
            // The emblem sits beside the Wave label.
            emblem = new FactionEmblem();
            waveHeading.Add(emblem);
            blockNumber = WavePanelKit.Text(bigBlock, HudTone.Hi, "wave-block-number");
            blockCaption = WavePanelKit.Text(bigBlock, HudTone.Muted, "wave-block-sub");

            var readoutColumn = WavePanelKit.Box(body, "wave-readout");
            var readoutRow = WavePanelKit.Box(readoutColumn, "wave-readout-head");
            readoutLabel = WavePanelKit.Text(readoutRow, HudTone.Dim, "wave-readout-label");
            readoutValue = WavePanelKit.Text(readoutRow, HudTone.Hi, "wave-readout-value");
            readoutCountdown = new WaveCountdown(readoutValue, WaveCountdown.Variant.Timer);

            var corridorList = WavePanelKit.Box(readoutColumn, "wave-corridors");
            for (int e = 0; e < 4; e++) rows[e] = new CorridorRow(corridorList, e, e == 0);

            // Air warning + intelligence — one strip across the foot, its boxes side by side.
            var intel = WavePanelKit.Box(root, "wave-intel-strip");

            air = WavePanelKit.Text(intel, HudTone.Warn, "air-wave-warning");
            HudText.SetDisplay(air, false);

            intelLines = WavePanelKit.Box(intel, "wave-intel-lines");

            // Both lines are built once, their order fixed: the radar line first, generic after,
            // so a change re-binds a label without reordering the list.
            quiet = WavePanelKit.Text(intelLines, HudTone.Muted, "wave-intel-quiet");
            quiet.SetUpper("No intel");
            // The radar line carries the "first" class permanently. The generic line gets it from
            // BindIntel only when no radar line sits above it.
            radarLine = WavePanelKit.Box(intelLines, "wave-intel-line,first");
            radarHead = WavePanelKit.Text(radarLine, HudTone.Warn, "wave-intel-text");
            // The radar countdown sits between the head and the tail.
            var radarTimer = WavePanelKit.Text(radarLine, HudTone.Warn, "wave-intel-text");
            radarCountdown = new WaveCountdown(radarTimer, WaveCountdown.Variant.Short);
            radarTail = WavePanelKit.Text(radarLine, HudTone.Warn, "wave-intel-text,tail");
            genericLine = WavePanelKit.Box(intelLines, "wave-intel-line,generic");
            genericText = WavePanelKit.Text(genericLine, HudTone.Dim, "wave-intel-text");
            HudText.SetDisplay(radarLine, false);
            HudText.SetDisplay(genericLine, false);

            // The call-wave button starts hidden; BindWave shows it when a wave may be called
            // early.
            callWave = new HudButton(CallWave)
            {
                name = "call-wave-button"
            };
            callWave.AddToClassList("wave-call");
            callWave.SetUpper("Call wave now");
            callWave.SetTooltip("Starts the next wave now.");
            intel.Add(callWave);
            HudText.SetDisplay(callWave, false);

            // Footer: the home base HP bar, and the chevron closing the panel.
            var foot = WavePanelKit.Box(root, "wave-foot");
            var hqGroup = WavePanelKit.Box(foot, "wave-foot-group");
            WavePanelKit.Text(hqGroup, HudTone.Dim, "wave-hq-tag").SetUpper("HQ");
            hq = new HqMeter(hqGroup, "", true);

            // The chevron collapses the console.
            var close = new HudButton(Collapse) { name = "wave-collapse" };
            close.AddToClassList("hud-chevron");
            close.SetTooltip("Collapse wave console");
            WavePanelKit.Box(close, "glyph,glyph-chevron,wave-chevron-up");
            foot.Add(close);

            // The store's open state wins over the field default. uiVersion starts at -1, so the
            // first Frame still re-checks open state against the tutorial.
            shown = ctx.Ui.WaveOpen;
            HudText.SetDisplay(root, shown);
        }

        /// <summary>
        /// With no command sink the button does nothing.
        /// </summary>
        void CallWave() => context.Commands?.CallWaveEarly();

        /// <summary>
        /// This only writes the UI model. The root hides on the next Frame, when Ui.Version
        /// changes.
        /// </summary>
        void Collapse() => context.Ui.WaveOpen = false;

        public void Frame(float deltaSeconds)
        {
            if (root == null) return;

            // The console shows only while it is open and no tutorial is active; while hidden,
            // none of the polling below runs.
            if (context.Ui.Version != uiVersion || context.Store.Tutorial.Version != tutorialVersion)
            {
                uiVersion = context.Ui.Version;
                tutorialVersion = context.Store.Tutorial.Version;
                bool visible = context.Ui.WaveOpen && !context.Store.Tutorial.Value.Active;
                if (shown != visible)
                {
                    shown = visible;
                    HudText.SetDisplay(root, shown);
                }
            }
            // While hidden, the store versions are not recorded. The first frame after reopening
            // therefore re-binds everything that changed in the meantime.
            if (!shown) return;

            var store = context.Store;
            // The debug slice counts as a wave change because its sandbox flag changes the
            // caption, readout, air warning and call button.
            bool waveChanged = store.Wave.Version != waveVersion || store.Debug.Version != debugVersion;
            if (waveChanged)
            {
                waveVersion = store.Wave.Version;
                debugVersion = store.Debug.Version;
                BindWave(store.Wave.Value, store.Debug.Value.Active);
            }
            // The intel lines also depend on the sandbox flag, so any wave or debug change
            // re-binds them too.
            if (waveChanged || store.Intel.Version != intelVersion)
            {
                intelVersion = store.Intel.Version;
                BindIntel(store.Intel.Value, store.Debug.Value.Active);
            }
            if (store.Hq.Version != hqVersion)
            {
                hqVersion = store.Hq.Version;
                hq.Bind(store.Hq.Value);
            }

            // The countdowns: the readout ticks only while it counts down to a wave, the radar
            // line's only while that line shows.
            double now = context.Clock.NowMs;
            var clock = context.Bridge.WaveClock;
            // Only the Countdown measure ticks. The OnField enemy count is written by BindWave,
            // and Idle and Sandbox keep their placeholder.
            if (readout == WaveView.Readout.Countdown) readoutCountdown.Tick(clock, now);
            if (radarShown) radarCountdown.Tick(clock, now);
        }

        /// <summary>Re-bind the wave block, readout, per-corridor threat, air warning and
        /// call-wave button.</summary>
        void BindWave(WaveSlice wave, bool sandbox)
        {
            emblem.Set(wave.Faction);

            // The block's number, rewritten only when it changes.
            int number = WaveView.ShownWave(wave.Phase, wave.WaveNumber);
            if (number != lastNumber)
            {
                lastNumber = number;
                blockNumber.text = Copy.WaveNumberDigits(number);
            }

            blockCaption.Set(WaveView.Caption(wave.Phase, wave.SubWaveIndex, wave.SubWaveCount,
                                              wave.Defeated, sandbox));

            // The readout: the label follows the measure; a change of measure resets the
            // countdown and the enemy count.
            var measure = WaveView.ReadoutFor(wave.Phase, wave.Defeated, sandbox);
            readoutLabel.SetUpper(WaveView.ReadoutLabel(measure, wave.Phase));
            // A change of measure resets the countdown so its next Tick prints even within the
            // same second. Clearing lastEnemies makes a return to OnField reprint the count.
            if (measure != readout)
            {
                readout = measure;
                readoutCountdown.Reset();
                lastEnemies = int.MinValue;
                // HqLost and Sandbox never tick, so the placeholder is written once here.
                if (measure == WaveView.Readout.HqLost || measure == WaveView.Readout.Sandbox)
                    readoutValue.text = "--:--";
            }
            if (readout == WaveView.Readout.OnField && wave.EnemiesAlive != lastEnemies)
            {
                lastEnemies = wave.EnemiesAlive;
                readoutValue.text = HudFormat.Large(wave.EnemiesAlive);
            }

            for (int c = 0; c < 4; c++)
                rows[c].Bind(wave.CorridorThreat[c], WaveView.Inbound(wave.InboundEdges, c));

            // The air warning shows only when there is one.
            string airText = WaveView.AirWarning(wave, sandbox);
            air.Set(airText);
            // AirWarning must not return null, since its Length decides the display.
            HudText.SetDisplay(air, airText.Length > 0);

            HudText.SetDisplay(callWave, WaveView.CallWaveVisible(wave, sandbox));
        }

        /// <summary>Re-bind the intelligence lines: the first radar line (head, countdown and
        /// tail), the first generic line, or the quiet line when neither is present.</summary>
        void BindIntel(IntelSlice intel, bool sandbox)
        {
            bool radar = false, generic = false;

            // The sandbox hides every line.
            if (!sandbox)
                for (int i = 0; i < intel.Lines.Count; i++)
                {
                    var line = intel.Lines[i];
                    // Only the first radar line and the first generic line are shown; later lines
                    // of either kind are skipped.
                    if (line.Radar && !radar)
                    {
                        radar = true;
                        radarHead.Set(Copy.IntelHead(line.WaveNumber, line.Edges, true));
                        radarTail.Set(Copy.IntelTail(line.Composition));
                        // Setting a new Source forces the countdown to reprint on its next Tick.
                        radarCountdown.Source = WaveClock.Slot(true, line.WaveNumber);
                    }
                    else if (!line.Radar && !generic)
                    {
                        generic = true;
                        genericText.Set(Copy.IntelHead(line.WaveNumber, line.Edges, false));
                    }
                }

            // radarShown gates the radar countdown's Tick in Frame.
            radarShown = radar;
            HudText.SetDisplay(radarLine, radar);
            HudText.SetDisplay(genericLine, generic);
            HudText.SetClass(genericLine, "first", !radar);
            HudText.SetDisplay(quiet, !radar && !generic);
        }
    }
}
