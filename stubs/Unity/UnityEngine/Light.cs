// Stand-in for the engine's Light: plain values, lights nothing.
namespace UnityEngine
{
	/// <summary>
	/// Light settings kept as plain auto-properties with starting values; unlike Unity's Light,
	/// nothing here renders, casts shadows or reacts when a value changes.
	/// </summary>
	public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }
	public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
	public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
	public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1, High = 2, VeryHigh = 3 }

	public class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public float range { get; set; } = 10f;
		public float spotAngle { get; set; } = 30f;
		public float innerSpotAngle { get; set; } = 21.8f;
		public float bounceIntensity { get; set; } = 1f;
		public bool useColorTemperature { get; set; }
		public float colorTemperature { get; set; } = 6570f;
		public LightShadows shadows { get; set; }
		public float shadowStrength { get; set; } = 1f;
		public float shadowBias { get; set; } = 0.05f;
		public float shadowNormalBias { get; set; } = 0.4f;
		public float shadowNearPlane { get; set; } = 0.2f;
		public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
		public LightRenderMode renderMode { get; set; }
		public int cullingMask { get; set; } = -1;
		public uint renderingLayerMask { get; set; } = 1;
	}
}
