// Stand-in for the engine's SystemInfo: this machine's processor and memory; a null graphics device.
using UnityEngine.Rendering;

namespace UnityEngine
{
	public static class SystemInfo
	{
		public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
		public static string graphicsDeviceName => "Null Device";
		public static string graphicsDeviceVendor => "stand-in";
		public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
		public static int graphicsMemorySize => 0;
		public static bool supportsComputeShaders => true;
		public static bool supportsInstancing => true;
		public static int maxComputeBufferInputsVertex => 16;
		public static int maxTextureSize => 16384;
		public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
		public static int processorCount => System.Environment.ProcessorCount;
		public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
		public static int systemMemorySize => (int)(System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
		public static string deviceModel => "stand-in";
		public static string deviceUniqueIdentifier => System.Environment.MachineName;
		/// <summary>
		/// Every format counts as supported here; Unity returns false for formats the device lacks.
		/// </summary>
		public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
		public static bool SupportsTextureFormat(TextureFormat format) => true;
	}
}
