// Stand-in for the engine's KeyControl: the button of one keyboard key.
namespace UnityEngine.InputSystem.Controls
{
	public class KeyControl : ButtonControl
	{
	}
}
