// Stand-in for the universal pipeline's post-processing overrides used by the client: parameters held, nothing applied.
namespace UnityEngine.Rendering.Universal
{
	public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }

	public sealed class Tonemapping : VolumeComponent
	{
		public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>(TonemappingMode.None);
	}

	/// <summary>
	/// Holds only exposure, contrast and saturation, whereas the universal pipeline's
	/// ColorAdjustments also has colorFilter and hueShift.
	/// </summary>
	public sealed class ColorAdjustments : VolumeComponent
	{
		public FloatParameter postExposure = new FloatParameter(0f);
		public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
		public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
	}

	public sealed class ColorLookup : VolumeComponent
	{
		public TextureParameter texture = new TextureParameter(null);
		public ClampedFloatParameter contribution = new ClampedFloatParameter(0f, 0f, 1f);
	}
}
