namespace Perimeter.Client.Hud {

    /// <summary>Role labels and status copy shared by the HUD scripts, so each
    /// of them quotes the same literal.</summary>
    public static partial class Copy {

        /// <summary>Tech-effect labels, one string each.</summary>
        public const string TechTreePowerOutput = "Power output";
        public const string TechTreePowerDraw = "Power draw";
        public const string TechTreePowerNone = "none";

        /// <summary>The power magnitude string: "25" / "15.5", at most two
        /// decimal places; zero reads as "none".</summary>
        public static string TechTreePowerValue(double power) {
            // Only exact zero reads "none". A value like 0.001 formats as "0".
            if (power == 0d)
                return TechTreePowerNone;
            // Abs drops the sign because TechTreePowerLabel already says output or draw. "0.##"
            // rounds to two places, so -15.456 reads "15.46" and 25.0 reads "25". The invariant
            // culture keeps the decimal point a '.'.
            return System.Math.Abs(power).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The placement-card label: "Power output" / "Power draw"
        /// / "Power" (a non-power building).</summary>
        public static string TechTreePowerLabel(double power) {
            if (power == 0d)
                return "Power";
            return power > 0 ? TechTreePowerOutput : TechTreePowerDraw;
        }

        /// <summary>The lane chip label for a tech lane.</summary>
        public static string TechTreeLane(TechLane lane) {
            switch (lane) {
                case TechLane.Builder: return RoleBuilder;
                case TechLane.Shared: return "Universal";
                case TechLane.Commander: return RoleCommander;
                default: return "Unassigned";
            }
        }

        public static string TechTreeLaneNote(TechLane lane) {
            switch (lane) {
                case TechLane.Builder: return "Extraction, processing, logistics";
                case TechLane.Shared: return "Either role may place";
                case TechLane.Commander: return "Mass economy, power, towers, units";
                default: return "No role can place it yet";
            }
        }

        public static string TechTreeTierCaption(int tier) {
            switch (tier) {
                case 1: return "Available from the start.";
                case 2: return "Unlocked by team research or an Engineer T2.";
                // Tier 0, negative tiers and tiers above 2 all fall through to this caption.
                default: return "Unlocked by team research.";
            }
        }

        /// <summary>The wave chip's sub-line: fielded / count.</summary>
        public static string WaveCaptionSub(int fielded, int count)
            => "sub " + fielded.ToString(Inv) + "/" + count.ToString(Inv);

        /// <summary>The wave chip's number, at least two digits.</summary>
        public static string WaveNumberDigits(int waveNumber) => waveNumber.ToString("00", Inv);

        /// <summary>Warns of each upcoming air-support wave relative to the
        /// current one ("Air support next wave (W4) · in 3 waves (W6)"). Waves
        /// already reached are skipped; empty when none remain.</summary>
        public static string AirSupportWarning(
            System.Collections.Generic.IReadOnlyList<int> airWaves, int currentWave) {
            // The builder is created on the first wave still ahead. That first wave writes the
            // prefix and later ones write the separator, so a list with no future waves returns
            // "".
            System.Text.StringBuilder sb = null;
            // Entries are reported in list order, unsorted, and duplicates repeat. For example,
            // current 3 with [2, 4, 6] gives "next wave (W4) · in 3 waves (W6)".
            for (int i = 0; i < airWaves.Count; i++) {
                int w = airWaves[i];
                // The current wave itself counts as reached.
                if (w <= currentWave)
                    continue;
                if (sb == null)
                    sb = new System.Text.StringBuilder("Air support ");
                else
                    sb.Append(" · ");
                int waves = w - currentWave;
                sb.Append(waves == 1 ? "next wave" : "in " + waves.ToString(Inv) + " waves");
                sb.Append(" (W").Append(w.ToString(Inv)).Append(')');
            }
            return sb != null ? sb.ToString() : "";
        }

        /// <summary>The wave intel head: "W3 south, west", with a " · "
        /// separator appended when radar is lit.</summary>
        public static string IntelHead(int waveNumber, string edges, bool radar) {
            string head = "W" + waveNumber.ToString(Inv) + " " + edges;
            return radar ? head + " · " : head;
        }

        /// <summary>
        /// A null or empty composition adds nothing.
        /// </summary>
        public static string IntelTail(string composition) => !string.IsNullOrEmpty(composition) ? " · " + composition : "";
    }
}
