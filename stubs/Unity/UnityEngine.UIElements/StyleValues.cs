// Stand-in for the engine's UI style value types: plain values with a keyword, stored and read back.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
	public enum StyleKeyword { Undefined = 0, Null = 1, Auto = 2, None = 3, Initial = 4 }
	public enum LengthUnit { Pixel = 0, Percent = 1 }
	public enum AngleUnit { Degree = 0, Gradian = 1, Radian = 2, Turn = 3 }
	public enum DisplayStyle { Flex = 0, None = 1 }
	public enum Position { Relative = 0, Absolute = 1 }
	public enum Visibility { Visible = 0, Hidden = 1 }
	public enum Overflow { Visible = 0, Hidden = 1 }
	public enum FlexDirection { Column = 0, ColumnReverse = 1, Row = 2, RowReverse = 3 }
	public enum Wrap { NoWrap = 0, Wrap = 1, WrapReverse = 2 }
	public enum Align { Auto = 0, FlexStart = 1, Center = 2, FlexEnd = 3, Stretch = 4 }
	public enum Justify { FlexStart = 0, Center = 1, FlexEnd = 2, SpaceBetween = 3, SpaceAround = 4, SpaceEvenly = 5 }
	public enum WhiteSpace { Normal = 0, NoWrap = 1, Pre = 2, PreWrap = 3 }
	public enum Repeat { NoRepeat = 0, Space = 1, Round = 2, RepeatX = 3, RepeatY = 4, Repeat = 5 }
	public enum BackgroundSizeType { Length = 0, Cover = 1, Contain = 2 }
	public enum BackgroundPositionKeyword { Center = 0, Top = 1, Bottom = 2, Left = 3, Right = 4 }

	public struct Length : IEquatable<Length>
	{
		public float value { get; set; }
		public LengthUnit unit { get; set; }
		internal StyleKeyword keyword;

		public Length(float value) : this(value, LengthUnit.Pixel) { }
		public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; keyword = StyleKeyword.Undefined; }

		public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
		public static Length Auto() => new Length { keyword = StyleKeyword.Auto };
		public static Length None() => new Length { keyword = StyleKeyword.None };
		public bool IsAuto() => keyword == StyleKeyword.Auto;
		public bool IsNone() => keyword == StyleKeyword.None;

		/// <summary>The length in pixels against a containing size (percentages).</summary>
		internal float Resolve(float containing) => keyword != StyleKeyword.Undefined ? 0f : unit == LengthUnit.Percent ? containing * value / 100f : value;

		public static implicit operator Length(float value) => new Length(value);
		public static bool operator ==(Length a, Length b) => a.Equals(b);
		public static bool operator !=(Length a, Length b) => !a.Equals(b);
		public bool Equals(Length other) => value == other.value && unit == other.unit && keyword == other.keyword;
		public override bool Equals(object obj) => obj is Length l && Equals(l);
		public override int GetHashCode() => HashCode.Combine(value, unit, keyword);
		public override string ToString() => IsAuto() ? "auto" : IsNone() ? "none" : value.ToString(CultureInfo.InvariantCulture) + (unit == LengthUnit.Percent ? "%" : "px");
	}

	public struct Angle
	{
		public float value { get; set; }
		public AngleUnit unit { get; set; }
		public Angle(float value) : this(value, AngleUnit.Degree) { }
		public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
		public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
		public static Angle Radians(float value) => new Angle(value, AngleUnit.Radian);
		public float ToDegrees() => unit switch { AngleUnit.Radian => value * Mathf.Rad2Deg, AngleUnit.Turn => value * 360f, AngleUnit.Gradian => value * 0.9f, _ => value };
		public static implicit operator Angle(float value) => new Angle(value);
	}

	public struct Translate
	{
		public Length x { get; set; }
		public Length y { get; set; }
		public float z { get; set; }
		public Translate(Length x, Length y) : this(x, y, 0f) { }
		public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
	}

	public struct Rotate
	{
		public Angle angle { get; set; }
		public Rotate(Angle angle) { this.angle = angle; }
	}

	public struct Scale
	{
		public Vector3 value { get; set; }
		public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
		public Scale(Vector3 scale) { value = scale; }
		public static Scale None() => new Scale(Vector3.one);
	}

	public struct TextShadow
	{
		public Vector2 offset;
		public float blurRadius;
		public Color color;
	}

	public struct Background : IEquatable<Background>
	{
		public Texture2D texture { get; set; }
		public Sprite sprite { get; set; }
		public RenderTexture renderTexture { get; set; }
		public VectorImage vectorImage { get; set; }

		public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
		public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
		public static Background FromSprite(Sprite s) => new Background { sprite = s };
		public static Background FromVectorImage(VectorImage vi) => new Background { vectorImage = vi };

		public static bool operator ==(Background a, Background b) => a.Equals(b);
		public static bool operator !=(Background a, Background b) => !a.Equals(b);
		public bool Equals(Background other) => texture == other.texture && sprite == other.sprite && renderTexture == other.renderTexture && vectorImage == other.vectorImage;
		public override bool Equals(object obj) => obj is Background b && Equals(b);
		public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture, vectorImage);
	}

	public struct BackgroundPosition
	{
		public BackgroundPositionKeyword keyword;
		public Length offset;
		public BackgroundPosition(BackgroundPositionKeyword keyword) { this.keyword = keyword; offset = default; }
		public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset) { this.keyword = keyword; this.offset = offset; }
	}

	public struct BackgroundRepeat
	{
		public Repeat x;
		public Repeat y;
		public BackgroundRepeat(Repeat repeatX, Repeat repeatY) { x = repeatX; y = repeatY; }
	}

	public struct BackgroundSize
	{
		public BackgroundSizeType sizeType { get; set; }
		public Length x { get; set; }
		public Length y { get; set; }
		public BackgroundSize(Length sizeX, Length sizeY) { sizeType = BackgroundSizeType.Length; x = sizeX; y = sizeY; }
		public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; x = Length.Auto(); y = Length.Auto(); }
	}

	public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
	{
		public T value { get; set; }
		public StyleKeyword keyword { get; set; }
		public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
		public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
		public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
		public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
		public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
		public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
		public bool Equals(StyleEnum<T> other) => keyword == other.keyword && EqualityComparer<T>.Default.Equals(value, other.value);
		public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
		public override int GetHashCode() => HashCode.Combine(value, keyword);
		public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
	}

	public struct StyleLength : IEquatable<StyleLength>
	{
		Length _value;
		public StyleKeyword keyword { get; set; }
		public Length value
		{
			get => keyword == StyleKeyword.Auto ? Length.Auto() : keyword == StyleKeyword.None ? Length.None() : _value;
			set { keyword = value.IsAuto() ? StyleKeyword.Auto : value.IsNone() ? StyleKeyword.None : StyleKeyword.Undefined; _value = keyword == StyleKeyword.Undefined ? value : default; }
		}
		public StyleLength(float v) : this(new Length(v)) { }
		public StyleLength(Length v) { _value = default; keyword = StyleKeyword.Undefined; value = v; }
		public StyleLength(StyleKeyword keyword) { _value = default; this.keyword = keyword; }
		public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
		public static implicit operator StyleLength(float v) => new StyleLength(v);
		public static implicit operator StyleLength(Length v) => new StyleLength(v);
		public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
		public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
		public bool Equals(StyleLength other) => keyword == other.keyword && _value == other._value;
		public override bool Equals(object obj) => obj is StyleLength s && Equals(s);
		public override int GetHashCode() => HashCode.Combine(_value, keyword);
		public override string ToString() => keyword == StyleKeyword.Undefined ? _value.ToString() : keyword.ToString();
	}

	public struct StyleFloat : IEquatable<StyleFloat>
	{
		public float value { get; set; }
		public StyleKeyword keyword { get; set; }
		public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
		public StyleFloat(StyleKeyword keyword) { value = 0f; this.keyword = keyword; }
		public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
		public static implicit operator StyleFloat(float v) => new StyleFloat(v);
		public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
		public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
		public bool Equals(StyleFloat other) => keyword == other.keyword && value == other.value;
		public override bool Equals(object obj) => obj is StyleFloat s && Equals(s);
		public override int GetHashCode() => HashCode.Combine(value, keyword);
		public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString(CultureInfo.InvariantCulture) : keyword.ToString();
	}

	public struct StyleColor : IEquatable<StyleColor>
	{
		public Color value { get; set; }
		public StyleKeyword keyword { get; set; }
		public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
		public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; }
		public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
		public static implicit operator StyleColor(Color v) => new StyleColor(v);
		public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
		public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
		public bool Equals(StyleColor other) => keyword == other.keyword && value == other.value;
		public override bool Equals(object obj) => obj is StyleColor s && Equals(s);
		public override int GetHashCode() => HashCode.Combine(value, keyword);
	}

	public struct StyleBackground : IEquatable<StyleBackground>
	{
		public Background value { get; set; }
		public StyleKeyword keyword { get; set; }
		public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
		public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
		public StyleBackground(Sprite v) : this(Background.FromSprite(v)) { }
		public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
		public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
		public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
		public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
		public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
		public static bool operator ==(StyleBackground a, StyleBackground b) => a.Equals(b);
		public static bool operator !=(StyleBackground a, StyleBackground b) => !a.Equals(b);
		public bool Equals(StyleBackground other) => keyword == other.keyword && value == other.value;
		public override bool Equals(object obj) => obj is StyleBackground s && Equals(s);
		public override int GetHashCode() => HashCode.Combine(value, keyword);
	}

	// The remaining wrappers share one shape: a value of their type, or a keyword in its place.
	public struct StyleTranslate
	{
		/// <summary>
		/// Unlike Unity's, these wrappers declare no IEquatable and no == or != operators. So ==
		/// between two of them does not compile, and Equals uses a struct's default field-by-field
		/// comparison.
		/// </summary>
		public Translate value { get; set; }
		public StyleKeyword keyword { get; set; }
		public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
		public StyleTranslate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
		public static implicit operator StyleTranslate(StyleKeyword keyword) => new StyleTranslate(keyword);
		public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
	}

	public struct StyleRotate
	{
		public Rotate value { get; set; }
		public StyleKeyword keyword { get; set; }
		public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
		public StyleRotate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
		public static implicit operator StyleRotate(StyleKeyword keyword) => new StyleRotate(keyword);
		public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
	}

	public struct StyleScale
	{
		public Scale value { get; set; }
		public StyleKeyword keyword { get; set; }
		public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
		public StyleScale(Vector2 v) : this(new Scale(v)) { }
		public StyleScale(StyleKeyword keyword) { value = default; this.keyword = keyword; }
		public static implicit operator StyleScale(StyleKeyword keyword) => new StyleScale(keyword);
		public static implicit operator StyleScale(Scale v) => new StyleScale(v);
		public static implicit operator StyleScale(Vector2 v) => new StyleScale(v);
	}

	public struct StyleTextShadow
	{
		public TextShadow value { get; set; }
		public StyleKeyword keyword { get; set; }
		public StyleTextShadow(TextShadow v) { value = v; keyword = StyleKeyword.Undefined; }
		public StyleTextShadow(StyleKeyword keyword) { value = default; this.keyword = keyword; }
		public static implicit operator StyleTextShadow(StyleKeyword keyword) => new StyleTextShadow(keyword);
		public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
	}

	public struct StyleBackgroundPosition
	{
		public BackgroundPosition value { get; set; }
		public StyleKeyword keyword { get; set; }
		public StyleBackgroundPosition(BackgroundPosition v) { value = v; keyword = StyleKeyword.Undefined; }
		public StyleBackgroundPosition(StyleKeyword keyword) { value = default; this.keyword = keyword; }
		public static implicit operator StyleBackgroundPosition(StyleKeyword keyword) => new StyleBackgroundPosition(keyword);
		public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
	}

	public struct StyleBackgroundRepeat
	{
		public BackgroundRepeat value { get; set; }
		public StyleKeyword keyword { get; set; }
		public StyleBackgroundRepeat(BackgroundRepeat v) { value = v; keyword = StyleKeyword.Undefined; }
		public StyleBackgroundRepeat(StyleKeyword keyword) { value = default; this.keyword = keyword; }
		public static implicit operator StyleBackgroundRepeat(StyleKeyword keyword) => new StyleBackgroundRepeat(keyword);
		public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
	}

	public struct StyleBackgroundSize
	{
		public BackgroundSize value { get; set; }
		public StyleKeyword keyword { get; set; }
		public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
		public StyleBackgroundSize(StyleKeyword keyword) { value = default; this.keyword = keyword; }
		public static implicit operator StyleBackgroundSize(StyleKeyword keyword) => new StyleBackgroundSize(keyword);
		public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
	}
}
