using System;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using Perimeter.Client.Game;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The chat's own rules, free of view-tree state.
    /// </summary>
    public static class ChatRules
    {
        /// <summary>How long the rate-limit notice stays up, in milliseconds.</summary>
        public const double RateNoticeMs = 2500d;

        /// <summary>
        /// Control and BiDi-override runs (plus the BOM) collapse to one space, the whitespace
        /// trims, and surviving text caps at 200 characters. Null when nothing renderable survives.
        /// </summary>
        public static string Sanitise(string raw)
        {
            // Null in gives null out; an all-control or all-space message also ends as null.
            if (raw == null)
            {
                return null;
            }

            StringBuilder text = new StringBuilder(raw.Length);
            bool pendingSpace = false;
            for (int i = 0; i < raw.Length; i++)
            {
                int code = raw[i];
                // The pair check needs the low half present. A lone high surrogate at the end
                // falls through to the single-character rules.
                if (char.IsHighSurrogate(raw[i]) && i + 1 < raw.Length && char.IsLowSurrogate(raw[i + 1]))
                {
                    // A surrogate pair passes through together instead of each half being
                    // classified on its own.
                    if (pendingSpace && text.Length > 0) text.Append(' ');
                    pendingSpace = false;
                    text.Append(raw[i]).Append(raw[i + 1]);
                    i++;
                    continue;
                }
                bool control = IsControl(code);
                if (control || char.IsWhiteSpace(raw[i]))
                {
                    // A run of control and whitespace characters, of any length, becomes one
                    // space.
                    pendingSpace = true;
                }
                else
                {
                    if (pendingSpace && text.Length > 0) text.Append(' ');
                    pendingSpace = false;
                    text.Append(raw[i]);
                }
            }

            string trimmed = text.ToString();
            int kept = 0;
            int cut = trimmed.Length;
            // Counts up to 200 characters with a pair as one, so 200 emoji survive as 400 UTF-16
            // units.
            for (int i = 0; i < trimmed.Length; i++)
            {
                if (kept == 200)
                {
                    cut = i;
                    break;
                }
                if (char.IsHighSurrogate(trimmed[i]) && i + 1 < trimmed.Length)
                {
                    // A surrogate pair counts as one character.
                    i++;
                }
                kept++;
            }

            // Trim after the cut, because cutting can leave a space at the new end.
            string result = trimmed.Substring(0, cut).Trim();
            return result.Length == 0 ? null : result;
        }

        /// <summary>
        /// Below 32: C0 controls. 127–159: DEL and C1. U+200B–U+200F: zero-width and direction
        /// marks. U+2028–U+202E: line and paragraph separators and embedding/override.
        /// U+2060–U+206F: joiners and isolates. U+FEFF: BOM.
        /// </summary>
        public static bool IsControl(int code) =>
            code < 32 || (code > 126 && code < 160) ||
            (code >= 8203 && code <= 8207) || (code >= 8232 && code <= 8238) ||
            (code >= 8288 && code <= 8303) || code == 65279;

        /// <summary>
        /// One feed line's opacity: full until 80% of the window, linear fade to gone over the last
        /// 20%.
        /// </summary>
        public static float FeedOpacity(double ageMs, double windowMs = 10000d)
        {
            // With the default 10 s window, an age of 8 s gives 1, 9 s gives 0.5, and 10 s or more
            // gives 0.
            double fade = ageMs / windowMs;
            if (fade <= 0.8)
            {
                return 1f;
            }

            return fade >= 1 ? 0f : (float)((1 - fade) / 0.2);
        }
    }

}
