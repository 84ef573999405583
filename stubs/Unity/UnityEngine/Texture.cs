// Stand-in for the engine's Texture: size and sampling settings; the GPU side is absent.
using System;

namespace UnityEngine
{
	public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
	public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

	public class Texture : Object
	{
		internal int m_Width, m_Height;

		public virtual int width { get => m_Width; set => m_Width = value; }
		public virtual int height { get => m_Height; set => m_Height = value; }
		public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; wrapModeW = value; } }
		public TextureWrapMode wrapModeU { get; set; }
		public TextureWrapMode wrapModeV { get; set; }
		public TextureWrapMode wrapModeW { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public int anisoLevel { get; set; } = 1;
		public float mipMapBias { get; set; }
		public virtual int mipmapCount => 1;
		public virtual bool isReadable => true;
		public Vector4 texelSize => new Vector4(1f / Math.Max(1, width), 1f / Math.Max(1, height), width, height);
		/// <summary>
		/// Always IntPtr.Zero, where Unity returns the graphics API's native texture handle.
		/// </summary>
		public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
		public void IncrementUpdateCount() { }
	}
}
