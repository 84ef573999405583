/*
 * Builds a full-screen layer holding a result dialog with six stat cells, a view-map button, a
 * return button and a note. A separate reopen button is added to the parent beside the layer. Bind
 * takes the latest result model and rewrites the text only when a field changed and the result is
 * to be shown. Apply then derives which of the layer and the reopen button to display from the
 * model's Show flag and the closed flag. The view-map button closes the layer and reveals the
 * reopen button; reopening reverses that.
 */
using System;
using System.Globalization;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// End-of-match report, for defeat and victory alike. It can be closed to
    /// view the map and reopened from a tab.
    /// </summary>
    public sealed class DefeatOverlayView
    {
        public const string StyleSheet = "DefeatOverlay";

        public readonly VisualElement Layer;
        public readonly VisualElement Dialog;
        public readonly HudLabel Title;
        public readonly HudLabel Headline;
        public readonly HudButton Inspect;
        public readonly HudButton Return;
        public readonly HudLabel Note;
        public readonly HudButton Reopen;

        /// <summary>
        /// One value label per caption, filled in Bind by index in caption order.
        /// </summary>
        private readonly HudLabel[] values = new HudLabel[6];
        private bool closed;
        private bool shown;
        private MatchResultModel last;

        /// <summary>
        /// When true, the layer appears at once with the 'shown' class instead of fading in.
        /// </summary>
        public bool SkipFade;

        public DefeatOverlayView(VisualElement parent, Action returnToLobby)
        {
            Layer = HudTree.Box(parent, "defeat-overlay", PickingMode.Position);
            Layer.name = "defeat-overlay";
            HudPanelStyles.Apply(Layer, StyleSheet);

            Dialog = HudTree.Box(Layer, "defeat-dialog", PickingMode.Position);
            HudTree.Frame(Dialog, "panel");

            VisualElement head = HudTree.Box(Dialog, "defeat-head", PickingMode.Ignore);
            HudTree.Frame(head, "panel-head");
            HudTree.Box(head, "defeat-mark", PickingMode.Ignore);
            Title = HudTree.Label(head, HudTone.Text, "defeat-title");

            VisualElement body = HudTree.Box(Dialog, "defeat-body", PickingMode.Ignore);

            Headline = HudTree.Label(body, HudTone.Text, "defeat-headline");

            string[] captions = { "Waves cleared", "Wave reached", "Duration", "HQ remaining", "Map seed", "Enemy setting" };
            VisualElement stats = HudTree.Box(body, "defeat-stats", PickingMode.Ignore);
            for (int i = 0; i < captions.Length; i++)
            {
                // Only the first cell gets the extra 'first' class.
                VisualElement cell = HudTree.Box(stats, "defeat-stat" + (i == 0 ? " first" : ""), PickingMode.Ignore);
                HudTree.Label(cell, HudTone.Muted, "defeat-stat-label").SetUpper(captions[i]);
                HudTree.Box(cell, "defeat-stat-rule", PickingMode.Ignore);
                values[i] = HudTree.Label(cell, HudTone.Text, "defeat-stat-value");
            }

            Inspect = GoButton(body, "View map", () => SetClosed(true));
            Return = GoButton(body, "Return to lobby", returnToLobby);
            Note = HudTree.Label(body, HudTone.Muted, "defeat-note");
            Note.Set("Any player in this game can return everyone to the lobby.");

            // Added to the parent rather than the layer, so it can stay visible while the layer is
            // hidden.
            Reopen = new HudButton(() => SetClosed(false)) { name = "match-result-reopen" };
            Reopen.AddToClassList("match-result-reopen");
            HudPanelStyles.Apply(Reopen, StyleSheet);
            Reopen.SetUpper("Match result");
            parent.Add(Reopen);

            HudText.SetDisplay(Layer, false);
            HudText.SetDisplay(Reopen, false);
        }

        private static HudButton GoButton(VisualElement parent, string text, Action onClick)
        {
            HudButton button = new HudButton(onClick);
            button.AddToClassList("defeat-go");
            HudTree.Fill(button, "defeat-go-fill");
            HudTree.Label(button, HudTone.Text, "defeat-go-label").SetUpper(text);
            parent.Add(button);
            return button;
        }

        public void SetClosed(bool value)
        {
            closed = value;
            Apply();
        }

        public bool Closed => closed;

        public void Bind(in MatchResultModel m)
        {
            // A hidden result clears closed, so the next result opens the full dialog rather than
            // only the reopen button.
            if (!m.Show) closed = false;
            // shown is false before the first Bind, so the first call always counts as changed;
            // HqHp and Seed are compared with Equals.
            bool same = shown && m.Show == last.Show && m.Victory == last.Victory && m.Tick == last.Tick
                && m.WavesCleared == last.WavesCleared && m.WaveReached == last.WaveReached
                && m.HqHp.Equals(last.HqHp) && m.Seed.Equals(last.Seed)
                && m.Faction == last.Faction && m.Participant == last.Participant;
            last = m;
            shown = true;

            // Text is written only while Show is true; a hidden result leaves the previous text in
            // place.
            if (!same && m.Show)
            {
                HudText.SetClass(Layer, "victory", m.Victory);
                Title.SetUpper(m.Victory ? "Victory" : "Defeat");
                Headline.SetUpper(m.Victory ? "Final assault defeated" : "HQ destroyed");
                CultureInfo i = CultureInfo.InvariantCulture;
                values[0].Set(m.WavesCleared.ToString(i));
                values[1].Set(m.WaveReached.ToString(i));
                // Divides the tick by 15 and rounds down before formatting: tick 1800 gives 120,
                // tick 1814 also gives 120.
                values[2].Set(Copy.MinutesSeconds((int)Math.Floor(m.Tick / 15.0)));
                values[3].Set(Copy.DefeatHp(m.HqHp));
                // The "0" format prints the seed with no decimal places.
                values[4].Set(m.Seed.ToString("0", i));
                values[5].Set(Copy.EnemySetting(m.Faction));
                // Non-participants get a disabled return button and see the note explaining who
                // can return everyone.
                Return.SetEnabled(m.Participant);
                HudText.SetDisplay(Note, !m.Participant);
            }
            Apply();
        }

        private void Apply()
        {
            bool display = last.Show && !closed;
            // Reads the current display before changing it, so the fade starts only on a
            // hidden-to-shown switch and not on every Apply.
            bool wasShown = Layer.style.display != DisplayStyle.None;
            HudText.SetDisplay(Layer, display);
            HudText.SetDisplay(Reopen, last.Show && closed);

            if (display && !wasShown)
            {
                if (SkipFade)
                {
                    Layer.RemoveFromClassList("fading");
                    HudText.SetClass(Layer, "shown", true);
                }
                else
                {
                    // 'fading' is added and 'shown' removed now, and 'shown' is added back on a
                    // later scheduler tick, so the two class states differ across frames and the
                    // change can animate.
                    Layer.AddToClassList("fading");
                    Layer.RemoveFromClassList("shown");
                    Layer.schedule.Execute(() => Layer.AddToClassList("shown"));
                }
            }
        }
    }
}
