using System.Collections.Generic;
using System.Globalization;

namespace Perimeter.Client.Hud
{
    // Wave director, notice builder and intel parsing. Everything in HudWave is static and
    // UnityEngine-free, so every function here is a headless-test target.

    // One line of watchtower advance intel.
    public struct IntelLine
    {
        public bool Radar;
        public int WaveNumber;
        public string Edges;
        public string Composition;

        public bool SameAs(in IntelLine o) =>
            Radar == o.Radar && WaveNumber == o.WaveNumber && Edges == o.Edges && Composition == o.Composition;
    }

    // One wave-banner notice. Kicker is the small pre-line; Title is the hero line.
    public sealed class WaveNotice
    {
        public int Id;
        public WaveNoticeKind Kind;
        public int WaveNumber;
        public string Kicker = "";
        public string Title = "";
        public string Info = "";
        public int Faction = -1;
        public WaveSpecial Special;
        public bool Major;

        public void CopyFrom(WaveNotice o)
        {
            Id = o.Id; Kind = o.Kind; WaveNumber = o.WaveNumber;
            Kicker = o.Kicker; Title = o.Title; Info = o.Info;
            Faction = o.Faction; Special = o.Special; Major = o.Major;
        }
    }

    public static class HudWave
    {
        // The worker's packed HQ-corridor threat: four percentages joined by ",". Each value is
        // clamped to 0..1. An empty message, a wrong slot count, or any unparsable token resets
        // all four slots to no-intel.
        public static void ParseCorridorThreat(string packed, float[] into)
        {
            System.Array.Clear(into, 0, 4);
            if (string.IsNullOrEmpty(packed)) return;
            string[] parts = packed.Split(',');
            if (parts.Length != 4) return;
            for (int i = 0; i < 4; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                    || double.IsNaN(v) || double.IsInfinity(v))
                { System.Array.Clear(into, 0, 4); return; }
                into[i] = (float)System.Math.Max(0.0, System.Math.Min(1.0, v / 100.0));
            }
        }

        // Edges is a comma-joined list of edge indices 0..3. A malformed or out-of-range token
        // clears the whole list rather than leaving a partial one.
        public static void ParseInboundEdges(string packed, List<int> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed)) return;
            foreach (string part in packed.Split(','))
            {
                if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int edge)
                    || edge < 0 || edge > 3)
                { into.Clear(); return; }
                into.Add(edge);
            }
        }

        // Comma-joined integers; unparsable tokens are skipped and every parsed value is kept.
        public static void ParseAirForecast(string packed, List<int> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed)) return;
            foreach (string part in packed.Split(','))
                if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int type)) into.Add(type);
        }

        // Drops intel for waves already reached, or all of it once the run is defeated. Returns
        // true if anything was removed so the caller can bump its version once.
        public static bool PruneIntel(List<IntelLine> lines, int waveNumber, bool defeated)
        {
            if (lines.Count == 0) return false;
            if (defeated) { lines.Clear(); return true; }
            return lines.RemoveAll(l => l.WaveNumber <= waveNumber) > 0;
        }

        // The banner director: decides whether a wave/phase change raises a banner, and of which kind.
        public static bool DetectTransition(int prevWave, string prevPhase, int nextWave, string nextPhase,
            out WaveNoticeKind kind)
        {
            if (nextWave > prevWave) { kind = WaveNoticeKind.Start; return true; }
            if (nextWave == prevWave && nextPhase == "betweenWaves" && prevPhase != "betweenWaves")
            { kind = WaveNoticeKind.Next; return true; }
            kind = WaveNoticeKind.Next;
            return false;
        }

        // The colossus schedule, mirrored from the worker: one every fourth wave from 8, two on
        // wave 16.
        public static int ColossusCountForWave(int waveNumber)
        {
            if (waveNumber < 8) return 0;
            if ((waveNumber - 8) % 4 != 0) return 0;
            return waveNumber == 16 ? 2 : 1;
        }

        // Shared special-wave classification for command-center banners and the headquarters
        // WaveDisplay. Final outranks boss.
        public static WaveSpecial Special(int waveNumber, bool finalPreparation) =>
            finalPreparation || waveNumber == 16 ? WaveSpecial.Final
            : ColossusCountForWave(waveNumber) > 0 ? WaveSpecial.Boss : WaveSpecial.None;

        // The banner model, shared by every HUD that can raise it.
        public static void BuildNotice(WaveNotice into, WaveNoticeKind kind, WaveSlice wave,
            bool hasIntel, NoticeIntel intel, int id)
        {
            int target = kind == WaveNoticeKind.Start ? wave.WaveNumber : wave.WaveNumber + 1;
            // finalPreparation rides the prep notice only.
            bool finalPrep = kind == WaveNoticeKind.Next && wave.Match.FinalPreparation;
            WaveSpecial special = Special(target, finalPrep);
            string faction = Copy.FactionTitle(wave.Faction);
            bool air = wave.AirWaves.Contains(target);

            List<string> parts = new List<string>(4);
            string kicker, title;
            if (kind == WaveNoticeKind.Next)
            {
                kicker = "Next wave";
                title = special == WaveSpecial.Final ? "Final assault" : Copy.WaveNumber(target);
                if (special == WaveSpecial.Final) parts.Add(Copy.WaveNumber(target));
                if (faction != "") parts.Add(faction);
            }
            else
            {
                kicker = Copy.WaveNumber(target);
                title = special == WaveSpecial.Final ? "Final assault"
                    : hasIntel && !string.IsNullOrEmpty(intel.Theme) ? intel.Theme
                    : faction != "" ? faction : "Incoming";
                if (hasIntel && !string.IsNullOrEmpty(intel.Composition)) parts.Add(intel.Composition);
                else if (hasIntel && !string.IsNullOrEmpty(intel.Edges)) parts.Add(Copy.From(intel.Edges));
                else if (wave.InboundEdges.Count > 0) parts.Add(Copy.From(Copy.Edges(wave.InboundEdges)));
                if (faction != "" && title != faction) parts.Add(faction);
            }
            if (special == WaveSpecial.Boss) parts.Add("Boss wave");
            if (air) parts.Add("Air support");

            into.Id = id;
            into.Kind = kind;
            into.WaveNumber = target;
            into.Kicker = kicker;
            into.Title = title;
            into.Info = parts.Count > 0 ? string.Join(" · ", parts) : "No intel";
            into.Faction = wave.Faction;
            into.Special = special;
            into.Major = special != WaveSpecial.None || air;
        }
    }
}
