using System;
using System.Globalization;
using Perimeter.Protocol;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// A single tutorial-ladder step as the HUD shows it: a
    /// restatement of the authored lesson (the task strip) and the
    /// tutorial-owner annotation of the state the player is in (the
    /// step card). Never a new tutorial step kind: the copy lives in
    /// the tutorial's annotations, this is only its rendering.
    /// </summary>
    public readonly struct TutorialStepCopy
    {
        /// <summary>Step card title — the annotation's title (the
        /// tutorial owner's short noun "step NN", the objective label
        /// at graduation), or the step's summary where the annotation
        /// carries none.</summary>
        public readonly string Title;

        /// <summary>Step card body — why it matters, what to do, what
        /// normally comes next and where to go for depth (the
        /// annotation's hint and content reference joined).</summary>
        public readonly string Body;

        /// <summary>The annotation's observed-state readout ("territory
        /// 0/3"), or "" where the state has no natural reading —
        /// countdown done, rig destroyed, eliminated.</summary>
        public readonly string Keys;

        public TutorialStepCopy(string title, string body, string keys = "")
        {
            Title = title;
            Body = body;
            // A null readout becomes "", so readers can test Keys by its length and never see
            // null.
            Keys = keys ?? "";
        }
    }

    /// <summary>One row of the tutorial debrief's item review: an item
    /// that was bought, with how it came out.</summary>
    public readonly struct TutorialDebriefRow
    {
        public readonly string Item;
        public readonly string Use;

        public TutorialDebriefRow(string item, string use)
        {
            Item = item;
            Use = use;
        }
    }

    /// <summary>
    /// Small display formatters for the redesigned HUD.
    /// </summary>
    public static class HudFormat
    {
        /// <summary>
        /// The canon "neutral minus" (U+2212): the presentation-only
        /// negation mark — a signed quantity never shows bare
        /// hyphen-minus.
        /// </summary>
        public const string Minus = "−";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Press-kit micro-rule: integers at or above one thousand
        /// shown exactly, with a single space as the digit-group mark
        /// — never comma, period, or apostrophe. Negatives keep their
        /// sign outside the groups.
        /// </summary>
        public static string Large(double value)
        {
            // Halves round away from zero, so 1234.5 becomes 1235 and −1234.5 becomes −1235.
            long rounded = (long)Math.Round(value,
                MidpointRounding.AwayFromZero);
            string digits = Math.Abs(rounded).ToString(Inv);
            if (digits.Length <= 3)
                return rounded < 0 ? "-" + digits : digits;

            // The buffer holds the digits, one space per full group of three after the first, and
            // the sign. For example, 1234567 has 7 digits and 2 spaces, giving "1 234 567".
            char[] buffer = new char[digits.Length
                + (digits.Length - 1) / 3 + (rounded < 0 ? 1 : 0)];
            int at = buffer.Length - 1;
            int group = 0;
            for (int i = digits.Length - 1; i >= 0; i--)
            {
                buffer[at--] = digits[i];
                // A space goes after every third digit counting from the right, but never in front
                // of the leading digit.
                if (++group % 3 == 0 && i > 0)
                    buffer[at--] = ' ';
            }
            if (rounded < 0)
                buffer[0] = '-';
            return new string(buffer);
        }

        /// <summary>Signed delta, rounded like Large, with a canon
        /// minus U+2212 for the negative sign.</summary>
        public static string Delta(double value)
        {
            long rounded = (long)Math.Round(value,
                MidpointRounding.AwayFromZero);
            // Zero takes the plus sign, so Delta(0) is "+0".
            return (rounded < 0 ? Minus : "+")
                + Math.Abs(rounded).ToString(Inv);
        }

        /// <summary>Signed per-tick rate. Values below ten keep one
        /// decimal; larger rates use whole increments.</summary>
        public static string Rate(double value)
        {
            // The threshold tests the unrounded value, so Rate(9.96) gives "+10.0" while Rate(10)
            // gives "+10".
            if (Math.Abs(value) >= 10d)
                return Delta(value);

            double rounded = Math.Round(value * 10d,
                MidpointRounding.AwayFromZero) / 10d;
            // A negative zero left by rounding still shows the minus mark.
            return (rounded < 0d || rounded == 0d && double.IsNegative(rounded)
                    ? Minus : "+")
                + Math.Abs(rounded).ToString("0.0", Inv);
        }

        public static string Trim(double value)
        {
            // Values within 1e-9 of a whole number print bare, so 2.0000000001 gives "2".
            // Otherwise halves round away from zero to one decimal, so 2.25 gives "2.3".
            if (Math.Abs(value - Math.Round(value)) < 1e-9)
                return Math.Round(value).ToString(Inv);
            return (Math.Round(value * 10d,
                MidpointRounding.AwayFromZero) / 10d).ToString("0.0", Inv);
        }

        /// <summary>
        /// The sign comes from `earns`, not from the value; only the magnitude of `value` is shown.
        /// </summary>
        public static string Flow(double value, bool earns)
            => (earns ? "+" : "-") + Trim(Math.Abs(value));

        /// <summary>
        /// A whole quantity in the tightest font/column size anywhere:
        /// values of at most four digits are exact, and larger ones
        /// use at most one decimal place plus a lowercase thousand
        /// suffix — the domain ceiling shows as 4050k, never
        /// 4,050,000. Whole thousands render bare ("750k").
        /// Negatives keep their own sign mark; half-way cases round
        /// up.
        /// </summary>
        public static string Compact(double value)
        {
            // Floor(v + 0.5) rounds halves toward positive infinity. So 9999.5 becomes 10000 and
            // shows "10k", and −2.5 becomes −2.
            long r = (long)Math.Floor(value + 0.5);
            string sign = r < 0 ? "-" : "";
            long abs = Math.Abs(r);
            if (abs <= 9999)
                return sign + abs.ToString(Inv);

            // For example, 12345 gives "12.3k" and 750000 gives "750.0k", which is trimmed to
            // "750k".
            string digits = (abs / 1000d).ToString("0.0", Inv);
            if (digits.EndsWith(".0", StringComparison.Ordinal))
                digits = digits.Substring(0, digits.Length - 2);
            return sign + digits + "k";
        }

        public static string Timer(double totalSeconds)
        {
            // Negative input clamps to "00:00". Minutes are never folded into hours, so 125.4
            // gives "02:05" and 3600 gives "60:00".
            long seconds = Math.Max(0L,
                (long)Math.Floor(totalSeconds + 0.5));
            return (seconds / 60).ToString("00", Inv)
                + ":" + (seconds % 60).ToString("00", Inv);
        }

        /// <summary>
        /// A distance in tiles: whole when whole, one decimal place
        /// otherwise — so a half-step (0.5) shows as itself and a
        /// quantity that is half a tile reads "0.5 tiles", not a flat
        /// "1 tiles". Half-way cases round up.
        /// </summary>
        public static string Tiles(double value)
        {
            // The value is rounded to tenths with halves going up, so 1.25 becomes 1.3 and 2.96
            // becomes 3.0, which prints as "3 tiles".
            double hundredths = Math.Floor(value * 10 + 0.5) / 10;
            string number = Math.Abs(hundredths - Math.Round(hundredths))
                < 1e-9
                ? Math.Round(hundredths).ToString(Inv)
                : hundredths.ToString("0.0", Inv);
            return number + " tiles";
        }

        public static string Clock(double seconds)
        {
            // Unlike Timer, a partial second rounds up and minutes are unpadded, so 0.2 gives
            // "0:01" and 65 gives "1:05".
            int whole = Math.Max(0, (int)Math.Ceiling(seconds));
            return (whole / 60).ToString(Inv)
                + ":" + (whole % 60).ToString("00", Inv);
        }

        /// <summary>
        /// The delegates are built once, so passing them does not allocate a new delegate per use.
        /// </summary>
        public static readonly Func<double, string> LargeFn = Large;
        public static readonly Func<double, string> RateFn = Rate;
        /// <summary>
        /// Math.Round here uses the default to-even rule, so 2.5 gives "2" and 3.5 gives "4".
        /// </summary>
        public static readonly Func<double, string> IntFn = v
            => ((int)Math.Round(v)).ToString(Inv);
    }
}
