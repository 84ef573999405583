// Stand-in for the engine's InputSettings: the two settings the game sets or reads.
namespace UnityEngine.InputSystem
{
	public class InputSettings
	{
		public BackgroundBehavior backgroundBehavior { get; set; } = BackgroundBehavior.ResetAndDisableNonBackgroundDevices;
		public ScrollDeltaBehavior scrollDeltaBehavior { get; set; } = ScrollDeltaBehavior.UniformAcrossAllPlatforms;

		public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, ResetAndDisableAllDevices, IgnoreFocus }
		public enum ScrollDeltaBehavior { UniformAcrossAllPlatforms, KeepPlatformSpecificInputRange }
	}
}
