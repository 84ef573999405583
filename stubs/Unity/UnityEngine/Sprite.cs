// Stand-in for the engine's Sprite: a rectangle of a texture; art is a blank placeholder.
namespace UnityEngine
{
	public sealed class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Rect textureRect => rect;
		public Vector2 pivot { get; private set; }
		public float pixelsPerUnit { get; private set; } = 100f;
		public Vector4 border { get; private set; }
		public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
			new Sprite { texture = texture, rect = rect, pivot = pivot * new Vector2(rect.width, rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };

		/// <summary>
		/// Drops extrude, meshType and border, so border stays zero, unlike Unity, which keeps the
		/// given border.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
			Create(texture, rect, pivot, pixelsPerUnit);
	}

	public enum SpriteMeshType { FullRect = 0, Tight = 1 }
}
