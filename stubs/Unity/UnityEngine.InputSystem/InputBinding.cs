// Stand-in for the engine's InputBinding: one binding of an action, its path and the override in force.
namespace UnityEngine.InputSystem
{
	public struct InputBinding
	{
		public string name { get; set; }
		public string id { get; set; }
		public string path { get; set; }
		public string overridePath { get; set; }
		public bool isComposite { get; set; }
		public bool isPartOfComposite { get; set; }
		public string effectivePath => overridePath ?? path;
	}
}
