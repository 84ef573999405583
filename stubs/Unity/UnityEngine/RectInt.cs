// Stand-in for the engine's RectInt: integer position and size.
using System;

namespace UnityEngine
{
	[Serializable]
	public struct RectInt : IEquatable<RectInt>
	{
		public int x, y, width, height;

		public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
		public RectInt(Vector2Int position, Vector2Int size) : this(position.x, position.y, size.x, size.y) { }

		public int xMin { get => Math.Min(x, x + width); set { int old = xMax; x = value; width = old - x; } }
		public int yMin { get => Math.Min(y, y + height); set { int old = yMax; y = value; height = old - y; } }
		public int xMax { get => Math.Max(x, x + width); set => width = value - x; }
		public int yMax { get => Math.Max(y, y + height); set => height = value - y; }
		public Vector2Int position { get => new Vector2Int(x, y); set { x = value.x; y = value.y; } }
		public Vector2Int size { get => new Vector2Int(width, height); set { width = value.x; height = value.y; } }
		/// <summary>
		/// Unity's RectInt also lets min and max be set; here they are read-only.
		/// </summary>
		public Vector2Int min => new Vector2Int(xMin, yMin);
		public Vector2Int max => new Vector2Int(xMax, yMax);
		public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);

		public bool Contains(Vector2Int p) => p.x >= xMin && p.y >= yMin && p.x < xMax && p.y < yMax;
		public bool Overlaps(RectInt o) => o.xMin < xMax && o.xMax > xMin && o.yMin < yMax && o.yMax > yMin;

		public bool Equals(RectInt o) => x == o.x && y == o.y && width == o.width && height == o.height;
		public override bool Equals(object o) => o is RectInt r && Equals(r);
		public override int GetHashCode() => HashCode.Combine(x, y, width, height);
		public override string ToString() => $"(x:{x}, y:{y}, width:{width}, height:{height})";
	}
}
