// Stand-in for the engine's UI styles: inline style values stored and read back, resolved values from them (no style sheet cascade; sizes from Layout.cs).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
	/// <summary>
	/// This covers only some of Unity's style properties: others, such as the border radii and most
	/// border colors, are absent from this interface.
	/// </summary>
	public interface IStyle
	{
		StyleEnum<Align> alignItems { get; set; }
		StyleColor backgroundColor { get; set; }
		StyleBackground backgroundImage { get; set; }
		StyleBackgroundPosition backgroundPositionX { get; set; }
		StyleBackgroundPosition backgroundPositionY { get; set; }
		StyleBackgroundRepeat backgroundRepeat { get; set; }
		StyleBackgroundSize backgroundSize { get; set; }
		StyleFloat borderBottomWidth { get; set; }
		StyleColor borderLeftColor { get; set; }
		StyleFloat borderLeftWidth { get; set; }
		StyleFloat borderRightWidth { get; set; }
		StyleFloat borderTopWidth { get; set; }
		StyleLength bottom { get; set; }
		StyleColor color { get; set; }
		StyleEnum<DisplayStyle> display { get; set; }
		StyleEnum<FlexDirection> flexDirection { get; set; }
		StyleFloat flexGrow { get; set; }
		StyleEnum<Wrap> flexWrap { get; set; }
		StyleLength fontSize { get; set; }
		StyleLength height { get; set; }
		StyleEnum<Justify> justifyContent { get; set; }
		StyleLength left { get; set; }
		StyleLength marginBottom { get; set; }
		StyleLength marginLeft { get; set; }
		StyleLength marginRight { get; set; }
		StyleLength marginTop { get; set; }
		StyleLength maxHeight { get; set; }
		StyleLength maxWidth { get; set; }
		StyleLength minHeight { get; set; }
		StyleLength minWidth { get; set; }
		StyleFloat opacity { get; set; }
		StyleEnum<Overflow> overflow { get; set; }
		StyleLength paddingBottom { get; set; }
		StyleLength paddingLeft { get; set; }
		StyleLength paddingRight { get; set; }
		StyleLength paddingTop { get; set; }
		StyleEnum<Position> position { get; set; }
		StyleLength right { get; set; }
		StyleRotate rotate { get; set; }
		StyleScale scale { get; set; }
		StyleTextShadow textShadow { get; set; }
		StyleLength top { get; set; }
		StyleTranslate translate { get; set; }
		StyleColor unityBackgroundImageTintColor { get; set; }
		StyleEnum<Visibility> visibility { get; set; }
		StyleLength width { get; set; }
	}

	/// <summary>An element's inline style: each value kept by property name; an unset one reads back with the keyword Null.</summary>
	sealed class InlineStyle : IStyle
	{
		static class Unset<T> where T : struct
		{
			internal static readonly T Value = Make();
			static T Make()
			{
				object boxed = default(T);
				typeof(T).GetProperty("keyword").SetValue(boxed, StyleKeyword.Null);
				return (T)boxed;
			}
		}

		static readonly HashSet<string> Geometry = new HashSet<string> { "left", "top", "right", "bottom", "width", "height", "minWidth", "minHeight", "maxWidth", "maxHeight", "position", "display", "translate", "scale",
			"marginLeft", "marginTop", "marginRight", "marginBottom", "paddingLeft", "paddingTop", "paddingRight", "paddingBottom",
			"borderLeftWidth", "borderTopWidth", "borderRightWidth", "borderBottomWidth", "flexDirection", "flexGrow", "alignItems", "justifyContent", "fontSize" };

		readonly VisualElement _owner;
		readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		internal InlineStyle(VisualElement owner) { _owner = owner; }

		T Get<T>([CallerMemberName] string name = null) where T : struct => _values.TryGetValue(name, out object v) ? (T)v : Unset<T>.Value;

		void Put(object value, StyleKeyword keyword, string name)
		{
			if (keyword == StyleKeyword.Null) _values.Remove(name);
			else _values[name] = value;
			if (Geometry.Contains(name)) _owner.GeometryDirty();
		}

		public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Put(value, value.keyword, nameof(alignItems)); }
		public StyleColor backgroundColor { get => Get<StyleColor>(); set => Put(value, value.keyword, nameof(backgroundColor)); }
		public StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Put(value, value.keyword, nameof(backgroundImage)); }
		public StyleBackgroundPosition backgroundPositionX { get => Get<StyleBackgroundPosition>(); set => Put(value, value.keyword, nameof(backgroundPositionX)); }
		public StyleBackgroundPosition backgroundPositionY { get => Get<StyleBackgroundPosition>(); set => Put(value, value.keyword, nameof(backgroundPositionY)); }
		public StyleBackgroundRepeat backgroundRepeat { get => Get<StyleBackgroundRepeat>(); set => Put(value, value.keyword, nameof(backgroundRepeat)); }
		public StyleBackgroundSize backgroundSize { get => Get<StyleBackgroundSize>(); set => Put(value, value.keyword, nameof(backgroundSize)); }
		public StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Put(value, value.keyword, nameof(borderBottomWidth)); }
		public StyleColor borderLeftColor { get => Get<StyleColor>(); set => Put(value, value.keyword, nameof(borderLeftColor)); }
		public StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Put(value, value.keyword, nameof(borderLeftWidth)); }
		public StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Put(value, value.keyword, nameof(borderRightWidth)); }
		public StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Put(value, value.keyword, nameof(borderTopWidth)); }
		public StyleLength bottom { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(bottom)); }
		public StyleColor color { get => Get<StyleColor>(); set => Put(value, value.keyword, nameof(color)); }
		public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Put(value, value.keyword, nameof(display)); }
		public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Put(value, value.keyword, nameof(flexDirection)); }
		public StyleFloat flexGrow { get => Get<StyleFloat>(); set => Put(value, value.keyword, nameof(flexGrow)); }
		public StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>(); set => Put(value, value.keyword, nameof(flexWrap)); }
		public StyleLength fontSize { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(fontSize)); }
		public StyleLength height { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(height)); }
		public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(); set => Put(value, value.keyword, nameof(justifyContent)); }
		public StyleLength left { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(left)); }
		public StyleLength marginBottom { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(marginBottom)); }
		public StyleLength marginLeft { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(marginLeft)); }
		public StyleLength marginRight { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(marginRight)); }
		public StyleLength marginTop { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(marginTop)); }
		public StyleLength maxHeight { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(maxHeight)); }
		public StyleLength maxWidth { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(maxWidth)); }
		public StyleLength minHeight { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(minHeight)); }
		public StyleLength minWidth { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(minWidth)); }
		public StyleFloat opacity { get => Get<StyleFloat>(); set => Put(value, value.keyword, nameof(opacity)); }
		public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(); set => Put(value, value.keyword, nameof(overflow)); }
		public StyleLength paddingBottom { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(paddingBottom)); }
		public StyleLength paddingLeft { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(paddingLeft)); }
		public StyleLength paddingRight { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(paddingRight)); }
		public StyleLength paddingTop { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(paddingTop)); }
		public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Put(value, value.keyword, nameof(position)); }
		public StyleLength right { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(right)); }
		public StyleRotate rotate { get => Get<StyleRotate>(); set => Put(value, value.keyword, nameof(rotate)); }
		public StyleScale scale { get => Get<StyleScale>(); set => Put(value, value.keyword, nameof(scale)); }
		public StyleTextShadow textShadow { get => Get<StyleTextShadow>(); set => Put(value, value.keyword, nameof(textShadow)); }
		public StyleLength top { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(top)); }
		public StyleTranslate translate { get => Get<StyleTranslate>(); set => Put(value, value.keyword, nameof(translate)); }
		public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>(); set => Put(value, value.keyword, nameof(unityBackgroundImageTintColor)); }
		public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Put(value, value.keyword, nameof(visibility)); }
		public StyleLength width { get => Get<StyleLength>(); set => Put(value, value.keyword, nameof(width)); }
	}

	public interface IResolvedStyle
	{
		Color backgroundColor { get; }
		float borderBottomWidth { get; }
		float borderLeftWidth { get; }
		float borderRightWidth { get; }
		float borderTopWidth { get; }
		Color color { get; }
		DisplayStyle display { get; }
		FlexDirection flexDirection { get; }
		float height { get; }
		float left { get; }
		float opacity { get; }
		float paddingBottom { get; }
		float paddingLeft { get; }
		float paddingRight { get; }
		float paddingTop { get; }
		Position position { get; }
		Scale scale { get; }
		float top { get; }
		Vector3 translate { get; }
		Visibility visibility { get; }
		float width { get; }
	}

	/// <summary>Resolved values: the inline value where one is set, else the inherited or initial value; sizes come from the element's layout.</summary>
	sealed class ResolvedStyle : IResolvedStyle
	{
		readonly VisualElement _e;
		internal ResolvedStyle(VisualElement e) { _e = e; }

		IStyle S => _e.style;
		static T E<T>(StyleEnum<T> v, T initial) where T : struct, IConvertible => v.keyword == StyleKeyword.Undefined ? v.value : initial;
		static Color C(StyleColor v, Color initial) => v.keyword == StyleKeyword.Undefined ? v.value : initial;
		static float F(StyleFloat v, float initial) => v.keyword == StyleKeyword.Undefined ? v.value : initial;
		float L(StyleLength v) => v.keyword == StyleKeyword.Undefined ? v.value.Resolve(_e.hierarchy.parent?.layout.width ?? 0f) : 0f;
		IResolvedStyle Up => _e.hierarchy.parent?.resolvedStyle;

		public Color backgroundColor => C(S.backgroundColor, Color.clear);
		public float borderBottomWidth => F(S.borderBottomWidth, 0f);
		public float borderLeftWidth => F(S.borderLeftWidth, 0f);
		public float borderRightWidth => F(S.borderRightWidth, 0f);
		public float borderTopWidth => F(S.borderTopWidth, 0f);
		public Color color => C(S.color, Up?.color ?? Color.black);
		public DisplayStyle display => E(S.display, DisplayStyle.Flex);
		public FlexDirection flexDirection => E(S.flexDirection, FlexDirection.Column);
		public float height => _e.layout.height;
		public float left => _e.layout.x;
		public float opacity => F(S.opacity, 1f);
		public float paddingBottom => L(S.paddingBottom);
		public float paddingLeft => L(S.paddingLeft);
		public float paddingRight => L(S.paddingRight);
		public float paddingTop => L(S.paddingTop);
		public Position position => E(S.position, Position.Relative);
		public Scale scale => S.scale.keyword == StyleKeyword.Undefined ? S.scale.value : Scale.None();
		public float top => _e.layout.y;
		public Vector3 translate
		{
			get
			{
				if (S.translate.keyword != StyleKeyword.Undefined) return Vector3.zero;
				Translate t = S.translate.value;
				return new Vector3(t.x.Resolve(_e.layout.width), t.y.Resolve(_e.layout.height), t.z);
			}
		}
		public Visibility visibility => E(S.visibility, Up?.visibility ?? Visibility.Visible);
		public float width => _e.layout.width;
	}

	public class CustomStyleProperty<T>
	{
		public string name { get; private set; }
		public CustomStyleProperty(string propertyName)
		{
			if (string.IsNullOrEmpty(propertyName) || !propertyName.StartsWith("--")) throw new ArgumentException("Custom style property \"" + propertyName + "\" must start with \"--\" prefix.");
			name = propertyName;
		}
	}

	public interface ICustomStyle
	{
		bool TryGetValue(CustomStyleProperty<float> property, out float value);
		bool TryGetValue(CustomStyleProperty<int> property, out int value);
		bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
	}

	/// <summary>The element's custom properties (--name: value), from the inline style that a UXML file gives it.</summary>
	sealed class CustomStyle : ICustomStyle
	{
		internal readonly Dictionary<string, string> values = new Dictionary<string, string>();

		public bool TryGetValue(CustomStyleProperty<float> property, out float value)
		{
			value = 0f;
			return values.TryGetValue(property.name, out string raw) && UxmlValues.TryFloat(raw, out value);
		}

		public bool TryGetValue(CustomStyleProperty<int> property, out int value)
		{
			value = 0;
			if (!values.TryGetValue(property.name, out string raw) || !UxmlValues.TryFloat(raw, out float f)) return false;
			value = (int)f;
			return true;
		}

		public bool TryGetValue(CustomStyleProperty<Color> property, out Color value)
		{
			value = Color.clear;
			return values.TryGetValue(property.name, out string raw) && UxmlValues.TryColor(raw, out value);
		}
	}
}
