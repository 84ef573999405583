// Stand-in for the engine's Font: a named placeholder; nothing is rasterised.
namespace UnityEngine
{
	public sealed class Font : Object
	{
		public Font() { }
		public Font(string name) { this.name = name; }
		public string[] fontNames { get; set; } = new string[0];
		public int fontSize => 16;
		public bool dynamic => true;
		public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);
		public static string[] GetOSInstalledFontNames() => new string[0];
	}
}
