// Stand-in for the engine's style sheet assets: the USS text is held; no rules are applied (no cascade).
namespace UnityEngine.UIElements
{
	public class StyleSheet : ScriptableObject
	{
		internal string text = "";

		/// <summary>Resources.Load: the .uss file of that name (a same-named .uxml beside it is not the sheet).</summary>
		internal static StyleSheet FromResourceFile(string filePath)
		{
			string uss = System.IO.Path.ChangeExtension(filePath, ".uss");
			return System.IO.File.Exists(uss) ? FromUss(System.IO.File.ReadAllText(uss)) : null;
		}

		/// <summary>A sheet made from the text of a .uss file.</summary>
		internal static StyleSheet FromUss(string text, string name = null)
		{
			var s = CreateInstance<StyleSheet>();
			s.text = text ?? "";
			if (name != null) s.name = name;
			return s;
		}
	}

	public class ThemeStyleSheet : StyleSheet { }
}
