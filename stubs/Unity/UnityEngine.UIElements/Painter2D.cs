// Stand-in for the engine's vector painter: keeps its pen settings; paths are accepted and drawn nowhere.
namespace UnityEngine.UIElements
{
	public enum LineJoin { Miter = 0, Bevel = 1, Round = 2 }
	public enum LineCap { Butt = 0, Round = 1 }
	public enum ArcDirection { Clockwise = 0, CounterClockwise = 1 }
	public enum AddressMode { Wrap = 0, Clamp = 1, Mirror = 2 }
	public enum FillRule { NonZero = 0, OddEven = 1 }

	/// <summary>A linear fill gradient: the gradient and where it runs, kept as given.</summary>
	public struct FillGradient
	{
		public Gradient gradient { get; set; }
		public Vector2 start { get; set; }
		public Vector2 end { get; set; }
		public AddressMode addressMode { get; set; }

		public static FillGradient MakeLinearGradient(Gradient gradient, Vector2 start, Vector2 end, AddressMode addressMode = AddressMode.Wrap)
			=> new FillGradient { gradient = gradient, start = start, end = end, addressMode = addressMode };
	}

	public class Painter2D
	{
		public float lineWidth { get; set; } = 1f;
		public Color strokeColor { get; set; } = Color.black;
		public Color fillColor { get; set; } = Color.black;
		public FillGradient fillGradient { get; set; }
		public LineJoin lineJoin { get; set; }
		public LineCap lineCap { get; set; }

		public void BeginPath() { }
		public void ClosePath() { }
		public void MoveTo(Vector2 pos) { }
		public void LineTo(Vector2 pos) { }
		public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
		public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
		/// <summary>
		/// Unity tessellates the current path into the element's mesh here; in this stub nothing is
		/// added and no path is kept.
		/// </summary>
		public void Stroke() { }
		public void Fill(FillRule fillRule = FillRule.NonZero) { }
	}
}
