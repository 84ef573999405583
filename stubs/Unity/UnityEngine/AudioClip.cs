// Stand-in for the engine's AudioClip: a blank placeholder with no samples.
namespace UnityEngine
{
	public class AudioClip : Object
	{
		public float length => 0f;
	}
}
