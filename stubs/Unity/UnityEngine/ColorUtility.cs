// Stand-in for the engine's ColorUtility: HTML colour strings.
using System;
using System.Globalization;

namespace UnityEngine
{
	public static class ColorUtility
	{
		public static string ToHtmlStringRGB(Color c) { Color32 k = c; return $"{k.r:X2}{k.g:X2}{k.b:X2}"; }
		public static string ToHtmlStringRGBA(Color c) { Color32 k = c; return $"{k.r:X2}{k.g:X2}{k.b:X2}{k.a:X2}"; }

		public static bool TryParseHtmlString(string s, out Color color)
		{
			color = Color.black;
			// Named colours such as "red" fail here, while Unity's parser also accepts a set of
			// colour names without '#'.
			if (string.IsNullOrEmpty(s) || s[0] != '#') return false;
			string h = s.Substring(1);
			if (h.Length == 3 || h.Length == 4) { string e = ""; foreach (char ch in h) e += new string(ch, 2); h = e; }
			if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
			if (h.Length == 6) v = (v << 8) | 0xFF;
			color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
			return true;
		}
	}
}
