// Stand-in for the engine's text font assets and text settings: named placeholders, no glyphs.
using System.Collections.Generic;

namespace UnityEngine.TextCore.Text
{
	public class FontAsset : ScriptableObject
	{
		/// <summary>A font asset for an installed family; without a font system it only records the request in its name.</summary>
		public static FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
		{
			var f = CreateInstance<FontAsset>();
			f.name = familyName + " " + styleName;
			return f;
		}
	}

	public class TextSettings : ScriptableObject
	{
		public List<FontAsset> fallbackFontAssets { get; set; } = new List<FontAsset>();
	}
}
