// Stand-in for the engine's ImageConversion: EncodeToPNG writes a real 8-bit RGBA PNG of the texture's pixels.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public static class ImageConversion
	{
		/// <summary>
		/// Alpha is always written here, while Unity writes no alpha channel for RGB24 textures and
		/// grayscale for single-channel red ones.
		/// </summary>
		public static byte[] EncodeToPNG(this Texture2D tex) => EncodePng(tex.width, tex.height, tex.GetPixels32());

		// pixels are bottom row first, as textures keep them; a PNG is written top row first.
		internal static byte[] EncodePng(int width, int height, Color32[] pixels)
		{
			var raw = new byte[(width * 4 + 1) * height];
			int o = 0;
			for (int y = height - 1; y >= 0; y--)
			{
				raw[o++] = 0;
				for (int x = 0; x < width; x++)
				{
					Color32 c = pixels[y * width + x];
					raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
				}
			}

			var png = new MemoryStream();
			png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
			var ihdr = new byte[13];
			BE(ihdr, 0, (uint)width); BE(ihdr, 4, (uint)height);
			ihdr[8] = 8; ihdr[9] = 6;
			Chunk(png, "IHDR", ihdr);
			var z = new MemoryStream();
			using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
			Chunk(png, "IDAT", z.ToArray());
			Chunk(png, "IEND", Array.Empty<byte>());
			return png.ToArray();
		}

		static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

		static void Chunk(Stream s, string type, byte[] data)
		{
			var head = new byte[8];
			BE(head, 0, (uint)data.Length);
			for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
			s.Write(head);
			s.Write(data);
			uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFFu;
			var tail = new byte[4];
			BE(tail, 0, crc);
			s.Write(tail);
		}

		static uint[] table;

		static uint Crc(uint crc, byte[] b, int start, int count)
		{
			if (table == null)
			{
				var t = new uint[256];
				for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
				table = t;
			}
			for (int i = start; i < start + count; i++) crc = table[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
			return crc;
		}
	}
}
