// Stand-in for the engine's KeyControl: a keyboard button that knows its key.
namespace UnityEngine.InputSystem.Controls
{
	public class KeyControl : ButtonControl
	{
		public Key keyCode { get; internal set; }
	}
}
