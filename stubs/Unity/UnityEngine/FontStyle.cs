// Stand-in for the engine's FontStyle: a text style value held by UI styles.
namespace UnityEngine
{
	public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
}
