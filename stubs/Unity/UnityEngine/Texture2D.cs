// Stand-in for the engine's Texture2D: keeps its pixels in its format (top mip only); uploads nothing.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
	public class Texture2D : Texture
	{
		internal byte[] data;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }

		public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
		{
			format = textureFormat;
			mips = mipCount;
			Reinitialize(width, height);
		}

		int mips;
		public TextureFormat format { get; private set; }
		public override int mipmapCount => mips > 0 ? mips : 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height))));
		public bool isReadableTexture => true;

		/// <summary>
		/// Each read builds a new 4x4 texture, where Unity hands back one shared built-in texture.
		/// </summary>
		public static Texture2D whiteTexture => Filled(Color.white);
		public static Texture2D blackTexture => Filled(Color.black);
		public static Texture2D grayTexture => Filled(Color.gray);
		public static Texture2D normalTexture => Filled(new Color(0.5f, 0.5f, 1f, 1f));

		static Texture2D Filled(Color c)
		{
			var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
			var px = new Color[16];
			Array.Fill(px, c);
			t.SetPixels(px);
			return t;
		}

		internal static int BytesPerPixel(TextureFormat f) => f switch
		{
			TextureFormat.Alpha8 or TextureFormat.R8 => 1,
			TextureFormat.R16 or TextureFormat.RHalf or TextureFormat.RG16 or TextureFormat.RGB565 or TextureFormat.ARGB4444 or TextureFormat.RGBA4444 => 2,
			TextureFormat.RGB24 => 3,
			TextureFormat.RGHalf or TextureFormat.RFloat => 4,
			TextureFormat.RGBAHalf or TextureFormat.RGFloat => 8,
			TextureFormat.RGBAFloat => 16,
			_ => 4,
		};

		public bool Reinitialize(int w, int h)
		{
			m_Width = w;
			m_Height = h;
			data = new byte[Math.Max(0, w * h) * BytesPerPixel(format)];
			return true;
		}

		public bool Reinitialize(int w, int h, TextureFormat f, bool hasMipMap) { format = f; mips = hasMipMap ? -1 : 1; return Reinitialize(w, h); }

		static float B(byte v) => v / 255f;
		static byte ToB(float v) => (byte)MathF.Round(Mathf.Clamp01(v) * 255f);

		Color Read(int i)
		{
			int o = i * BytesPerPixel(format);
			byte[] d = data;
			switch (format)
			{
				case TextureFormat.Alpha8: return new Color(0f, 0f, 0f, B(d[o]));
				case TextureFormat.R8: return new Color(B(d[o]), 0f, 0f, 1f);
				case TextureFormat.RG16: return new Color(B(d[o]), B(d[o + 1]), 0f, 1f);
				case TextureFormat.R16: return new Color(BitConverter.ToUInt16(d, o) / 65535f, 0f, 0f, 1f);
				case TextureFormat.RGB24: return new Color(B(d[o]), B(d[o + 1]), B(d[o + 2]), 1f);
				case TextureFormat.ARGB32: return new Color(B(d[o + 1]), B(d[o + 2]), B(d[o + 3]), B(d[o]));
				case TextureFormat.BGRA32: return new Color(B(d[o + 2]), B(d[o + 1]), B(d[o]), B(d[o + 3]));
				case TextureFormat.RHalf: return new Color((float)BitConverter.ToHalf(d, o), 0f, 0f, 1f);
				case TextureFormat.RGHalf: return new Color((float)BitConverter.ToHalf(d, o), (float)BitConverter.ToHalf(d, o + 2), 0f, 1f);
				case TextureFormat.RGBAHalf: return new Color((float)BitConverter.ToHalf(d, o), (float)BitConverter.ToHalf(d, o + 2), (float)BitConverter.ToHalf(d, o + 4), (float)BitConverter.ToHalf(d, o + 6));
				case TextureFormat.RFloat: return new Color(BitConverter.ToSingle(d, o), 0f, 0f, 1f);
				case TextureFormat.RGFloat: return new Color(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), 0f, 1f);
				case TextureFormat.RGBAFloat: return new Color(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8), BitConverter.ToSingle(d, o + 12));
				default: return new Color(B(d[o]), B(d[o + 1]), B(d[o + 2]), B(d[o + 3]));
			}
		}

		void Write(int i, Color c)
		{
			int o = i * BytesPerPixel(format);
			byte[] d = data;
			switch (format)
			{
				case TextureFormat.Alpha8: d[o] = ToB(c.a); break;
				case TextureFormat.R8: d[o] = ToB(c.r); break;
				case TextureFormat.RG16: d[o] = ToB(c.r); d[o + 1] = ToB(c.g); break;
				case TextureFormat.R16: BitConverter.TryWriteBytes(d.AsSpan(o), (ushort)MathF.Round(Mathf.Clamp01(c.r) * 65535f)); break;
				case TextureFormat.RGB24: d[o] = ToB(c.r); d[o + 1] = ToB(c.g); d[o + 2] = ToB(c.b); break;
				case TextureFormat.ARGB32: d[o] = ToB(c.a); d[o + 1] = ToB(c.r); d[o + 2] = ToB(c.g); d[o + 3] = ToB(c.b); break;
				case TextureFormat.BGRA32: d[o] = ToB(c.b); d[o + 1] = ToB(c.g); d[o + 2] = ToB(c.r); d[o + 3] = ToB(c.a); break;
				case TextureFormat.RHalf: BitConverter.TryWriteBytes(d.AsSpan(o), (Half)c.r); break;
				case TextureFormat.RGHalf: BitConverter.TryWriteBytes(d.AsSpan(o), (Half)c.r); BitConverter.TryWriteBytes(d.AsSpan(o + 2), (Half)c.g); break;
				case TextureFormat.RGBAHalf: for (int k = 0; k < 4; k++) BitConverter.TryWriteBytes(d.AsSpan(o + 2 * k), (Half)c[k]); break;
				case TextureFormat.RFloat: BitConverter.TryWriteBytes(d.AsSpan(o), c.r); break;
				case TextureFormat.RGFloat: BitConverter.TryWriteBytes(d.AsSpan(o), c.r); BitConverter.TryWriteBytes(d.AsSpan(o + 4), c.g); break;
				case TextureFormat.RGBAFloat: for (int k = 0; k < 4; k++) BitConverter.TryWriteBytes(d.AsSpan(o + 4 * k), c[k]); break;
				default: d[o] = ToB(c.r); d[o + 1] = ToB(c.g); d[o + 2] = ToB(c.b); d[o + 3] = ToB(c.a); break;
			}
		}

		int Wrap(int v, int size) => wrapMode == TextureWrapMode.Repeat ? ((v % size) + size) % size : Math.Clamp(v, 0, size - 1);

		public Color GetPixel(int x, int y) => width == 0 || height == 0 ? Color.clear : Read(Wrap(y, height) * width + Wrap(x, width));
		/// <summary>
		/// The mip level is ignored, so this reads the top level like the two-argument form; Unity
		/// reads the given mip.
		/// </summary>
		public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
		public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) Write(y * width + x, c); }
		public void SetPixel(int x, int y, Color c, int mipLevel) => SetPixel(x, y, c);

		public Color GetPixelBilinear(float u, float v)
		{
			float fx = u * width - 0.5f, fy = v * height - 0.5f;
			int x0 = (int)MathF.Floor(fx), y0 = (int)MathF.Floor(fy);
			float tx = fx - x0, ty = fy - y0;
			Color a = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
			Color b = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
			return Color.LerpUnclamped(a, b, ty);
		}

		public Color[] GetPixels() { var px = new Color[width * height]; for (int i = 0; i < px.Length; i++) px[i] = Read(i); return px; }
		/// <summary>
		/// Any mip level reads the top level here; Unity returns the smaller image of that mip.
		/// </summary>
		public Color[] GetPixels(int mipLevel) => GetPixels();
		public Color32[] GetPixels32() { var px = new Color32[width * height]; for (int i = 0; i < px.Length; i++) px[i] = Read(i); return px; }
		public Color32[] GetPixels32(int mipLevel) => GetPixels32();
		public void SetPixels(Color[] colors) { for (int i = 0; i < colors.Length && i < width * height; i++) Write(i, colors[i]); }
		/// <summary>
		/// Writes to mip levels above 0 are dropped; Unity stores them in that mip.
		/// </summary>
		public void SetPixels(Color[] colors, int mipLevel) { if (mipLevel == 0) SetPixels(colors); }

		public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int mipLevel = 0)
		{
			if (mipLevel != 0) return;
			for (int j = 0; j < blockHeight; j++)
				for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
		}

		public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < width * height; i++) Write(i, colors[i]); }
		public void SetPixels32(Color32[] colors, int mipLevel) { if (mipLevel == 0) SetPixels32(colors); }

		public void SetPixelData<T>(T[] source, int mipLevel, int sourceDataStartIndex = 0) where T : struct
		{
			if (mipLevel != 0) return;
			ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(source.AsSpan(sourceDataStartIndex));
			bytes.Slice(0, Math.Min(bytes.Length, data.Length)).CopyTo(data);
		}

		public void SetPixelData<T>(NativeArray<T> source, int mipLevel, int sourceDataStartIndex = 0) where T : struct =>
			SetPixelData(source.ToArray(), mipLevel, sourceDataStartIndex);

		public void LoadRawTextureData(byte[] bytes) => bytes.AsSpan(0, Math.Min(bytes.Length, data.Length)).CopyTo(data);
		/// <summary>
		/// Holds the top level only, so a 4x4 RGBA32 texture gives 64 bytes even with mips on,
		/// while Unity's raw data holds every mip.
		/// </summary>
		public byte[] GetRawTextureData() => (byte[])data.Clone();

		/// <summary>
		/// Nothing is uploaded: writes already sit in data and makeNoLongerReadable is ignored;
		/// Unity copies the pixels to the GPU here.
		/// </summary>
		public void Apply() { }
		public void Apply(bool updateMipmaps) { }
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
		/// <summary>
		/// Leaves format and data as they are; Unity converts the texture to a compressed format.
		/// </summary>
		public void Compress(bool highQuality) { }

		// Reads from RenderTexture.active; nothing is ever drawn, so the block reads blank.
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
		{
			RenderTexture rt = RenderTexture.active;
			for (int y = 0; y < (int)source.height; y++)
				for (int x = 0; x < (int)source.width; x++)
					SetPixel(destX + x, destY + y, rt != null ? rt.Sample((int)source.x + x, (int)source.y + y) : Color.black);
		}
	}
}
