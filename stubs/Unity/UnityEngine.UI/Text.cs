// Stand-in for the engine's legacy UI Text: keeps its text and style; draws nothing.
namespace UnityEngine.UI
{
	public class Text : Behaviour
	{
		public string text { get; set; } = "";
		public Font font { get; set; }
		public int fontSize { get; set; } = 14;
		public TextAnchor alignment { get; set; }
		public Color color { get; set; } = Color.white;
		public bool raycastTarget { get; set; } = true;
	}
}
