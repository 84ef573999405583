// Stand-in for the engine's panel settings asset: scale values, target texture and text settings; documents that share one share its panel.
namespace UnityEngine.UIElements
{
	public enum PanelScaleMode { ConstantPixelSize = 0, ConstantPhysicalSize = 1, ScaleWithScreenSize = 2 }

	public class PanelSettings : ScriptableObject
	{
		Panel _panel;

		public PanelTextSettings textSettings { get; set; } = new PanelTextSettings();
		public RenderTexture targetTexture { get; set; }
		public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPhysicalSize;
		public float scale { get; set; } = 1f;
		public float referenceDpi { get; set; } = 96f;
		public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
		/// <summary>With ScaleWithScreenSize: 0 matches the width, 1 the height, between them a blend.</summary>
		public float match { get; set; }
		public float sortingOrder { get; set; }
		public bool clearColor { get; set; }
		public Color colorClearValue { get; set; } = Color.clear;

		/// <summary>The panel of this asset; a copy made by Instantiate gets its own.</summary>
		internal Panel panel => _panel != null && _panel.settings == this ? _panel : _panel = new Panel(this);

		internal Vector2 targetSize => targetTexture != null ? new Vector2(targetTexture.width, targetTexture.height) : new Vector2(Screen.width, Screen.height);

		/// <summary>Screen pixels per panel point, by the scale mode, times <see cref="scale"/>.</summary>
		internal float ResolveScale()
		{
			float s = 1f;
			Vector2 size = targetSize;
			if (scaleMode == PanelScaleMode.ConstantPhysicalSize) s = Screen.dpi / (referenceDpi > 0f ? referenceDpi : 96f);
			else if (scaleMode == PanelScaleMode.ScaleWithScreenSize && referenceResolution.x > 0 && referenceResolution.y > 0)
				s = Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(size.x / referenceResolution.x, 2f), Mathf.Log(size.y / referenceResolution.y, 2f), match));
			s *= scale;
			return s > 0f ? s : 1f;
		}
	}

	public class PanelTextSettings : TextCore.Text.TextSettings { }
}
