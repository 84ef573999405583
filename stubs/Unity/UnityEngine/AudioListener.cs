// Stand-in for the engine's AudioListener: marks where the scene is heard from; hears nothing.
namespace UnityEngine
{
	public class AudioListener : Behaviour
	{
	}
}
