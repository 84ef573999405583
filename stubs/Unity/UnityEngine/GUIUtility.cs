// Stand-in for the engine's GUIUtility: the system clipboard is a plain value kept by the program.
namespace UnityEngine
{
	public static class GUIUtility
	{
		public static string systemCopyBuffer { get; set; } = "";
	}
}
