using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// Wave readout rules: corridor levels, HQ tones, inbound roles and the status words
    /// the wave panels show.
    public static class WaveView
    {
        public const float HqHurtFraction = 0.6f;
        public const float HqCriticalFraction = 0.25f;

        /// <summary>
        /// Written as !(pressure &gt; 0) so NaN and negatives read Clear. 0.5 itself is Heavy: 0.49
        /// is light and 0.5 is heavy.
        /// </summary>
        public static CorridorLevel Level(float pressure) =>
            !(pressure > 0f) ? CorridorLevel.Clear
            : pressure < 0.5 ? CorridorLevel.Light
            : CorridorLevel.Heavy;

        /// <summary>
        /// Both bounds are inclusive: 0.25 is Critical, 0.6 is Hurt and 0.61 is Healthy.
        /// </summary>
        public static HqTone Tone(float fraction) =>
            fraction <= HqCriticalFraction ? HqTone.Critical
            : fraction <= HqHurtFraction ? HqTone.Hurt
            : HqTone.Healthy;

        /// <summary>
        /// The first index holding the edge decides, and only position 0 is Main. An empty list or
        /// an absent edge gives None.
        /// </summary>
        public static InboundRole Inbound(IReadOnlyList<int> edges, int edge)
        {
            for (int i = 0; i < edges.Count; i++)
            {
                if (edges[i] != edge) continue;
                return i == 0 ? InboundRole.Main : InboundRole.Secondary;
            }
            return InboundRole.None;
        }

        /// The wave number the readouts should show for the phase.
        public static int ShownWave(string phase, int waveNumber) =>
            phase == "betweenWaves" ? waveNumber + 1 : waveNumber;

        /// The wave strip's one status word.
        public static string Caption(string phase, int subWaveIndex, int subWaveCount,
            bool defeated, bool sandbox) =>
            defeated ? "overrun"
            : sandbox ? "sandbox"
            : phase == "betweenWaves" ? "next up"
            : Copy.WaveCaptionSub(
                subWaveIndex + 1 < subWaveCount ? subWaveIndex + 1 : subWaveCount, subWaveCount);

        /// <summary>
        /// Only these two phases count down. ReadoutFor and the countdown label both rely on this.
        /// </summary>
        public static bool Counting(string phase) =>
            phase == "betweenWaves" || phase == "lull";

        /// The bottom-left panel's four readouts.
        public enum Readout { HqLost, Sandbox, Countdown, OnField }

        /// <summary>
        /// Defeat outranks sandbox, and sandbox outranks the phase.
        /// </summary>
        public static Readout ReadoutFor(string phase, bool defeated, bool sandbox) =>
            defeated ? Readout.HqLost
            : sandbox ? Readout.Sandbox
            : Counting(phase) ? Readout.Countdown : Readout.OnField;

        /// <summary>
        /// Both counting phases share one readout, and only the label tells them apart.
        /// </summary>
        public static string ReadoutLabel(Readout readout, string phase) =>
            readout switch
            {
                Readout.HqLost => "HQ lost",
                Readout.Sandbox => "Sandbox",
                Readout.Countdown => phase == "lull" ? "Next wave" : "Inbound",
                _ => "On map",
            };

        /// <summary>
        /// Any level other than Light or Heavy reads "clear".
        /// </summary>
        public static string LevelWord(CorridorLevel level) =>
            level switch { CorridorLevel.Light => "light", CorridorLevel.Heavy => "heavy", _ => "clear" };

        /// <summary>
        /// Calling a wave early is offered only between waves in a live, undecided match outside
        /// final preparation and the sandbox.
        /// </summary>
        public static bool CallWaveVisible(WaveSlice wave, bool sandbox) =>
            !wave.Match.HasResult && !wave.Match.FinalPreparation && !wave.Defeated
            && !sandbox && wave.Phase == "betweenWaves";

        /// The air support warning for the wave; empty in the sandbox.
        public static string AirWarning(WaveSlice wave, bool sandbox) =>
            sandbox ? "" : Copy.AirSupportWarning(wave.AirWaves, wave.WaveNumber);
    }

    /// The HQ's percent bar: the fill follows the fraction, the tone lives as a class, and
    /// the value text only re-renders when the value does.
    internal sealed class HqMeter
    {
        public readonly VisualElement Track;
        readonly HudGradient fill;
        readonly HudLabel value;
        HqTone tone;
        /// <summary>
        /// NaN start: the first real value always differs from the cached one, so the first Bind
        /// writes it.
        /// </summary>
        float lastPercent = float.NaN;
        double lastHp = double.NaN;

        /// `trackClasses` adds to the bar's "wave-hq-meter" class.
        /// `withValue` adds the value text beside the bar.
        public HqMeter(VisualElement parent, string trackClasses, bool withValue)
        {
            Track = WavePanelKit.Box(parent, "wave-hq-meter," + trackClasses, PickingMode.Ignore);
            fill = new HudGradient();
            fill.AddToClassList("wave-hq-fill");
            Track.Add(fill);
            if (withValue) value = WavePanelKit.Text(parent, HudTone.Text, "wave-hq-value");
        }

        public void Bind(HqSlice hq)
        {
            HudMotion.SetWidthPercent(fill, hq.Fraction * 100f, ref lastPercent);
            var nextTone = WaveView.Tone(hq.Fraction);
            if (nextTone != tone)
            {
                // Swap the old tone class for the new one so the fill carries at most one. Healthy
                // adds no class.
                if (tone != HqTone.Healthy) fill.RemoveFromClassList(ToneClasses[(int)tone]);
                tone = nextTone;
                if (tone != HqTone.Healthy) fill.AddToClassList(ToneClasses[(int)tone]);
            }
            if (value != null && !hq.Hp.Equals(lastHp))
            {
                lastHp = hq.Hp;
                value.text = HudFormat.Large(hq.Hp);
            }
        }

        /// <summary>
        /// Indexed by the tone's integer value, so this order must follow HqTone's.
        /// </summary>
        static readonly string[] ToneClasses = { "", "hurt", "critical" };
    }

    /// A corridor's inbound sign — the dot that leads its row. Idle (`InboundRole.None`)
    /// neither class is set, so only the base dot shows.
    internal sealed class InboundMark
    {
        public readonly VisualElement Element;
        InboundRole role;

        public InboundMark(VisualElement parent)
        {
            Element = WavePanelKit.Box(parent, "wave-inbound", PickingMode.Ignore);
        }

        public void Set(InboundRole next)
        {
            // Skip unchanged roles so the classes are toggled only on a change.
            if (next == role) return;
            HudText.SetClass(Element, "main", next == InboundRole.Main);
            HudText.SetClass(Element, "secondary", next == InboundRole.Secondary);
            role = next;
        }
    }

    /// Keeps exactly one corridor level class (clear / light / heavy) on an element.
    internal static class LevelClass
    {
        public static void Set(VisualElement element, CorridorLevel level)
        {
            // Exactly one name is switched on. It is picked by (int)level, so Names must follow
            // CorridorLevel's order.
            for (int i = 0; i < Names.Length; i++)
                HudText.SetClass(element, Names[i], i == (int)level);
        }

        static readonly string[] Names = { "clear", "light", "heavy" };
    }

    /// A narrow pip for the top bar: inbound dot, corridor letter and a track, tinted by
    /// the corridor's level.
    internal sealed class ArcPip
    {
        readonly VisualElement root;
        readonly InboundMark inbound;

        public ArcPip(VisualElement parent, int edge, bool first)
        {
            root = WavePanelKit.Box(parent,
                first ? "topbar-arc,first" : "topbar-arc", PickingMode.Ignore);
            inbound = new InboundMark(root);
            // `edge` must be a valid index into Copy.CorridorLetters.
            WavePanelKit.Text(root, HudTone.Dim, "topbar-arc-letter").Set(Copy.CorridorLetters[edge]);
            WavePanelKit.Box(root, "topbar-arc-track", PickingMode.Ignore);
            // Starts clear so the pip is tinted before its first Bind.
            LevelClass.Set(root, CorridorLevel.Clear);
        }

        public void Bind(float pressure, InboundRole role)
        {
            LevelClass.Set(root, WaveView.Level(pressure));
            inbound.Set(role);
        }
    }

    /// A corridor's meter row: `○ | LETTER | pressure bar | word`. The word is the
    /// `WaveView.Level` of the same pressure as the bar, so bar and word always agree.
    internal sealed class CorridorRow
    {
        readonly VisualElement root;
        readonly InboundMark inbound;
        readonly VisualElement fill;
        readonly HudLabel word;
        float lastPercent = float.NaN;

        public CorridorRow(VisualElement parent, int edge, bool first)
        {
            root = WavePanelKit.Box(parent,
                first ? "wave-corridor,first" : "wave-corridor", PickingMode.Ignore);
            inbound = new InboundMark(root);
            WavePanelKit.Text(root, HudTone.Dim, "wave-corridor-letter").Set(Copy.CorridorLetters[edge]);
            var track = WavePanelKit.Box(root, "wave-corridor-meter", PickingMode.Ignore);
            fill = WavePanelKit.Box(track, "wave-corridor-fill", PickingMode.Ignore);
            word = WavePanelKit.Text(root, HudTone.Muted, "wave-corridor-word");
            LevelClass.Set(root, CorridorLevel.Clear);
            word.Set("clear");
        }

        public void Bind(float pressure, InboundRole role)
        {
            var level = WaveView.Level(pressure);
            LevelClass.Set(root, level);
            // Rounded to a whole percent (0.374 becomes 37), so the cached width moves only in
            // whole steps. The HQ fill is not rounded.
            HudMotion.SetWidthPercent(fill, (float)System.Math.Round(pressure * 100f), ref lastPercent);
            word.Set(WaveView.LevelWord(level));
            inbound.Set(role);
        }
    }
}
