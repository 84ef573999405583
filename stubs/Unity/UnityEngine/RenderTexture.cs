// Stand-in for the engine's RenderTexture: size and format; nothing renders into it, so it reads blank.
namespace UnityEngine
{
	public class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

		/// <summary>
		/// readWrite is ignored, so sRGB stays false, unlike Unity, where an sRGB read-write mode
		/// turns on sRGB conversion.
		/// </summary>
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
		{
			m_Width = width;
			m_Height = height;
			this.depth = depth;
			this.format = format;
		}

		public static RenderTexture active { get; set; }

		public RenderTextureFormat format { get; set; }
		public int depth { get; set; }
		public int antiAliasing { get; set; } = 1;
		public bool useMipMap { get; set; }
		public bool autoGenerateMips { get; set; } = true;
		public bool enableRandomWrite { get; set; }
		public bool sRGB => false;
		bool created;

		public bool Create() { created = true; return true; }
		public bool IsCreated() => created;
		public void Release() => created = false;
		public void DiscardContents() { }

		/// <summary>
		/// Always a new texture, not a pooled one as in Unity.
		/// </summary>
		public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depth, format);
		public static void ReleaseTemporary(RenderTexture temp) { }

		internal Color Sample(int x, int y) => Color.clear;
	}
}
