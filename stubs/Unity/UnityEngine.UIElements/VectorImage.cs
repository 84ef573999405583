// Stand-in for the engine's vector image asset: a blank placeholder.
namespace UnityEngine.UIElements
{
	public sealed class VectorImage : ScriptableObject { }
}
