using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The wave takeover card: a kicker, title and info line beside the faction emblem, shown
    /// when the store carries a wave notice, or once per tab for the opening wave's entry.
    /// The card enters, holds for <see cref="HoldMs"/>, then leaves over <see cref="ExitMs"/>.
    /// A sandbox or an active tutorial hides it.
    /// </summary>
    public sealed class WaveNoticePanel : IHudPanel
    {
        /// <summary>The wave notice's panel order.</summary>
        public const int Order = 114;

        /// <summary>How long the card holds after it appears (ms).</summary>
        public const double HoldMs = 5000;

        /// <summary>The leave's span after the hold (ms); past this the panel is gone.</summary>
        public const double ExitMs = 320;

        /// <summary>
        /// One reused instance for the opening-wave entry. Resolve tells it apart from store
        /// notices by reference.
        /// </summary>
        readonly WaveNotice entry = new WaveNotice();
        HudContext context;
        VisualElement root;
        VisualElement card;
        FactionEmblem emblem;
        HudLabel kicker, title, info;
        int waveVersion = -1, noticeVersion = -1, debugVersion = -1, tutorialVersion = -1;

        /// <summary>The identity of the notice last shown, empty when none.</summary>
        string identity = "";

        /// <summary>Whether the opening-wave entry has run in this tab, or been superseded by a
        /// notice; it never replays.</summary>
        bool entryDone;

        /// <summary>Whether the entry notice has been shown.</summary>
        bool entryShown;

        /// <summary>Whether the card currently shows the entry notice.</summary>
        bool showingEntry;

        enum Phase { Hidden, Entering, Holding, Leaving }

        /// <summary>Show the card at rest, without the entrance or the leave.</summary>
        public bool Instant;

        /// <summary>The card's phase and when it began (ms).</summary>
        Phase phase = Phase.Hidden;
        double phaseStartMs;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => HudPanels.Register("wave-notice", Order, () => new WaveNoticePanel());

        public VisualElement Root => root;

        public VisualElement Card => card;

        public bool Visible => phase != Phase.Hidden;

        public void Mount(HudContext ctx)
        {
            context = ctx;
            root = WavePanelKit.Box(ctx.Root, "wave-notice");
            root.name = "wave-notice";
            WavePanelKit.Style(root, "WavePanels");

            card = WavePanelKit.Box(root, "wave-notice-card");
            card.Add(HudFrame.Fill());

            emblem = new FactionEmblem();
            card.Add(emblem);

            var text = WavePanelKit.Box(card, "wave-notice-text");

            // Kicker flanked by two rules.
            var kickerRow = WavePanelKit.Box(text, "wave-notice-kicker");
            WavePanelKit.Box(kickerRow, "wave-notice-rule");
            kicker = WavePanelKit.Text(kickerRow, HudTone.Warn, "wave-notice-kicker-text");
            WavePanelKit.Box(kickerRow, "wave-notice-rule");

            title = WavePanelKit.Text(text, HudTone.Hi, "wave-notice-title");
            info = WavePanelKit.Text(text, HudTone.Muted, "wave-notice-info");

            HudText.SetDisplay(root, false);
        }

        public void Frame(float deltaSeconds)
        {
            if (root == null) return;

            var store = context.Store;
            double now = context.Clock.NowMs;

            if (store.Wave.Version != waveVersion
                || store.Notice.Version != noticeVersion
                || store.Debug.Version != debugVersion
                || store.Tutorial.Version != tutorialVersion)
            {
                waveVersion = store.Wave.Version;
                noticeVersion = store.Notice.Version;
                debugVersion = store.Debug.Version;
                tutorialVersion = store.Tutorial.Version;
                // A tutorial counts as a sandbox here, so either one hides the card.
                Resolve(store.Wave.Value, store.Notice.Value,
                        store.Debug.Value.Active || store.Tutorial.Value.Active, now);
            }

            // The phases advance every frame, whether or not any version changed.
            Advance(now);
        }

        /// <summary>Pick the notice to show: the store's current notice, else the opening-wave
        /// entry when allowed, else none. A new identity binds and shows the card; the same one
        /// re-binds while the card is still up.</summary>
        void Resolve(WaveSlice wave, NoticeSlice notice, bool sandbox, double now)
        {
            // Any store notice retires the entry for good, even after that notice clears.
            if (notice.HasCurrent) entryDone = true;
            WaveNotice pick = null;
            if (notice.HasCurrent) pick = notice.Current;
            else if (!entryDone && EntryAllowed(wave, sandbox))
            {
                // The opening wave's entry, built from the wave slice.
                HudWave.BuildNotice(entry, WaveNoticeKind.Next, wave, false, default, 0);
                pick = entry;
            }

            // The identity is kind, id and wave number joined by colons. The same notice id for
            // another wave counts as new and re-enters.
            string id = pick == null ? "" : (int)pick.Kind + ":" + pick.Id + ":" + pick.WaveNumber;
            // The sandbox test matters for store notices; the entry is already excluded by
            // EntryAllowed.
            if (id == "" || sandbox)
            {
                identity = "";
                Hide();
                // Once shown, the entry never replays after the sandbox clears.
                if (entryShown) entryDone = true;
                return;
            }

            showingEntry = ReferenceEquals(pick, entry);
            // The same identity re-binds the text only while the card is up. It never restarts the
            // timing, and a card that already left does not return.
            if (id == identity)
            {
                if (phase != Phase.Hidden) Bind(pick);
                return;
            }

            identity = id;
            if (showingEntry) entryShown = true;
            Bind(pick);
            Show(now);
        }

        /// <summary>Whether the opening-wave entry may show: not in a sandbox, not defeated, no
        /// match result yet, and between waves.</summary>
        public static bool EntryAllowed(WaveSlice wave, bool sandbox) =>
            !sandbox && !wave.Defeated && !wave.Match.HasResult
            && wave.Phase == "betweenWaves";

        void Bind(WaveNotice n)
        {
            emblem.Set(n.Faction);
            kicker.SetUpper(n.Kicker);
            title.SetUpper(n.Title);
            info.Set(n.Info);

            // The card's size and final-wave classes follow the notice.
            HudText.SetClass(card, "large", n.Major);
            HudText.SetClass(card, "final", n.Special == WaveSpecial.Final);
        }

        /// <summary>Start the entrance: visible, leaving-class off, and the enter animation on
        /// (or straight to rest under Instant).</summary>
        void Show(double now)
        {
            HudText.SetDisplay(root, true);
            HudText.SetClass(card, "leaving", false);
            HudText.SetClass(card, "instant", Instant);
            HudText.SetClass(card, "entering", !Instant);
            // Under Instant the card never leaves on its own; it holds until Resolve hides it.
            phase = Instant ? Phase.Holding : Phase.Entering; // Instant: no entrance to wait on
            phaseStartMs = now;
        }

        void Hide()
        {
            phase = Phase.Hidden;
            HudText.SetDisplay(root, false);
            HudText.SetClass(card, "entering", false);
            HudText.SetClass(card, "leaving", false);
        }

        /// <summary>Advance the phases: the entrance ends on a later frame, the hold ends after
        /// <see cref="HoldMs"/>, and the leave hides the card after <see cref="ExitMs"/>.</summary>
        void Advance(double now)
        {
            // The entering class is removed only once the clock has moved past the show time, so
            // it is present for at least one frame.
            if (phase == Phase.Entering && now > phaseStartMs)
            {
                HudText.SetClass(card, "entering", false);
                phase = Phase.Holding;
            }

            // phaseStartMs is not reset on entering Holding, so the hold counts from Show.
            // Example: shown at 1000 ms, it starts leaving at 6000.
            if (phase == Phase.Holding && now - phaseStartMs >= HoldMs && !Instant)
            {
                HudText.SetClass(card, "leaving", true);
                phase = Phase.Leaving;
            }

            // The leave is measured from Show as well, so the card shown at 1000 ms hides at 6320.
            if (phase == Phase.Leaving && now - phaseStartMs >= HoldMs + ExitMs)
            {
                Hide();

                // A finished card ends the entry for good.
                entryDone = true;
            }
        }
    }
}
