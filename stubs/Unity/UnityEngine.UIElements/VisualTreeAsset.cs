// Stand-in for the engine's UXML asset: a plain XML reader that builds elements by tag name and sets their attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
	public class VisualTreeAsset : ScriptableObject
	{
		XElement _root;
		string _folder = "";

		/// <summary>An asset made from the text of a .uxml file (Resources.Load); resourcePath places relative Style and Template paths.</summary>
		internal static VisualTreeAsset FromUxml(string text, string resourcePath = null)
		{
			var a = CreateInstance<VisualTreeAsset>();
			a._root = XDocument.Parse(text).Root;
			if (resourcePath != null)
			{
				int slash = resourcePath.LastIndexOf('/');
				a._folder = slash < 0 ? "" : resourcePath.Substring(0, slash + 1);
				a.name = resourcePath.Substring(slash + 1);
			}
			return a;
		}

		/// <summary>Resources.Load: the .uxml file of that name (a same-named .uss beside it is not the view).</summary>
		internal static VisualTreeAsset FromResourceFile(string filePath)
		{
			string uxml = System.IO.Path.ChangeExtension(filePath, ".uxml");
			if (!System.IO.File.Exists(uxml)) return null;
			string rel = System.IO.Path.GetRelativePath(Resources.Root, uxml).Replace('\\', '/');
			return FromUxml(System.IO.File.ReadAllText(uxml), rel.Substring(0, rel.Length - ".uxml".Length));
		}

		public TemplateContainer Instantiate() => CloneTree();

		public TemplateContainer CloneTree()
		{
			var target = new TemplateContainer(name);
			CloneTree(target);
			return target;
		}

		public void CloneTree(VisualElement target)
		{
			if (target == null) throw new ArgumentNullException(nameof(target));
			if (_root != null) Build(_root, target, new Dictionary<string, string>());
		}

		void Build(XElement node, VisualElement target, Dictionary<string, string> templates)
		{
			foreach (XElement x in node.Elements())
			{
				string tag = x.Name.LocalName;
				switch (tag)
				{
					case "Style":
						StyleSheet sheet = Resources.Load<StyleSheet>(ResourcePath((string)x.Attribute("src") ?? (string)x.Attribute("path")));
						if (sheet != null) target.styleSheets.Add(sheet);
						continue;
					case "Template":
						templates[(string)x.Attribute("name") ?? ""] = (string)x.Attribute("src") ?? (string)x.Attribute("path");
						continue;
					// This stub skips attribute overrides, so an instanced template's elements
					// keep the template's own values, whereas the engine applies the overrides to
					// them.
					case "AttributeOverrides":
						continue;
				}
				VisualElement e;
				if (tag == "Instance" || tag == "TemplateContainer")
				{
					string key = (string)x.Attribute("template");
					VisualTreeAsset t = key != null && templates.TryGetValue(key, out string src) ? Resources.Load<VisualTreeAsset>(ResourcePath(src)) : null;
					e = t != null ? t.CloneTree() : new TemplateContainer(key);
				}
				else
				{
					Type type = Uxml.Find(x.Name.NamespaceName, tag);
					if (type == null) { Debug.LogWarning("UXML: unknown element <" + tag + "> in " + name); continue; }
					e = (VisualElement)Activator.CreateInstance(type);
				}
				Uxml.Apply(x, e);
				target.Add(e);
				Build(x, e, templates);
			}
		}

		/// <summary>A Style or Template src: the part after the last Resources/ folder, or a path relative to this file, without its extension.</summary>
		string ResourcePath(string src)
		{
			if (string.IsNullOrEmpty(src)) return "";
			string p = Uri.UnescapeDataString(src.Split('?')[0]).Replace('\\', '/');
			int at = p.LastIndexOf("/Resources/", StringComparison.Ordinal);
			if (at >= 0) p = p.Substring(at + "/Resources/".Length);
			else if (p.StartsWith("/", StringComparison.Ordinal) || p.StartsWith("project:", StringComparison.Ordinal)) p = p.Substring(p.LastIndexOf('/') + 1);
			else p = _folder + p;
			int dot = p.LastIndexOf('.');
			return dot > p.LastIndexOf('/') ? p.Substring(0, dot) : p;
		}
	}

	/// <summary>Element types by UXML tag, and attribute values set on the element's properties.</summary>
	static class Uxml
	{
		static Dictionary<string, Type> s_Types;

		/// <summary>
		/// This stub accepts any concrete VisualElement with a parameterless constructor, found by
		/// its full name, bare class name or UxmlElement name. It falls back to the bare tag when
		/// the namespaced lookup fails. The engine accepts only types declared for UXML and
		/// resolves the namespace strictly.
		/// </summary>
		internal static Type Find(string ns, string tag)
		{
			if (s_Types == null)
			{
				s_Types = new Dictionary<string, Type>();
				IEnumerable<Type> all = AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a == typeof(VisualElement).Assembly ? 0 : 1).SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); } });
				foreach (Type t in all)
				{
					if (!typeof(VisualElement).IsAssignableFrom(t) || t.IsAbstract || t.IsGenericTypeDefinition || t.GetConstructor(Type.EmptyTypes) == null) continue;
					s_Types.TryAdd(t.FullName, t);
					s_Types.TryAdd(t.Name, t);
					string custom = t.GetCustomAttribute<UxmlElementAttribute>()?.name;
					if (!string.IsNullOrEmpty(custom)) s_Types.TryAdd(custom, t);
				}
			}
			if (!string.IsNullOrEmpty(ns) && s_Types.TryGetValue(ns + "." + tag, out Type found)) return found;
			if (s_Types.TryGetValue(tag, out found)) return found;
			return s_Types.TryGetValue(tag.Substring(tag.LastIndexOf('.') + 1), out found) ? found : null;
		}

		internal static void Apply(XElement x, VisualElement e)
		{
			foreach (XAttribute a in x.Attributes())
			{
				if (a.IsNamespaceDeclaration) continue;
				string key = a.Name.LocalName, v = a.Value;
				switch (key)
				{
					case "name": e.name = v; break;
					case "class": foreach (string c in v.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c); break;
					case "style": UxmlValues.ApplyInline(e, v); break;
					case "enabled": e.SetEnabled(!bool.TryParse(v, out bool on) || on); break;
					// In this stub, content-container is read and dropped, so an instanced
					// template's content container stays the container itself. In the engine, the
					// marked element becomes the container that added children go into.
					case "template": case "content-container": break;
					default: SetMember(e, key, v); break;
				}
			}
		}

		static void SetMember(object target, string key, string raw)
		{
			string wanted = key.Replace("-", "");
			for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
			{
				foreach (MemberInfo m in t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					var attr = m.GetCustomAttribute<UxmlAttributeAttribute>();
					bool named = attr?.name != null ? attr.name == key : string.Equals(m.Name, wanted, StringComparison.OrdinalIgnoreCase);
					if (!named) continue;
					if (m is PropertyInfo p && p.GetIndexParameters().Length == 0 && p.SetMethod != null && (attr != null || p.SetMethod.IsPublic))
					{
						if (UxmlValues.TryConvert(raw, p.PropertyType, out object value)) p.SetValue(target, value);
						return;
					}
					if (m is FieldInfo f && attr != null)
					{
						if (UxmlValues.TryConvert(raw, f.FieldType, out object value)) f.SetValue(target, value);
						return;
					}
				}
			}
		}
	}

	/// <summary>Parsing of UXML attribute and inline style values: numbers, lengths, colors, enums.</summary>
	static class UxmlValues
	{
		internal static bool TryFloat(string raw, out float value)
		{
			string s = (raw ?? "").Trim();
			if (s.EndsWith("px", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 2);
			return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
		}

		internal static bool TryLength(string raw, out Length value)
		{
			string s = (raw ?? "").Trim();
			value = default;
			if (s == "auto") { value = Length.Auto(); return true; }
			if (s == "none") { value = Length.None(); return true; }
			if (s.EndsWith("%", StringComparison.Ordinal))
			{
				if (!float.TryParse(s.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float pc)) return false;
				value = Length.Percent(pc);
				return true;
			}
			if (!TryFloat(s, out float px)) return false;
			value = new Length(px);
			return true;
		}

		internal static bool TryColor(string raw, out Color color)
		{
			string s = (raw ?? "").Trim().ToLowerInvariant();
			color = Color.clear;
			if (s.StartsWith("#", StringComparison.Ordinal))
			{
				string h = s.Substring(1);
				if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(c => new string(c, 2)));
				if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint n)) return false;
				if (h.Length == 6) n = (n << 8) | 0xFF;
				color = new Color((n >> 24 & 0xFF) / 255f, (n >> 16 & 0xFF) / 255f, (n >> 8 & 0xFF) / 255f, (n & 0xFF) / 255f);
				return true;
			}
			if (s.StartsWith("rgb", StringComparison.Ordinal))
			{
				int open = s.IndexOf('('), close = s.IndexOf(')');
				if (open < 0 || close < open) return false;
				string[] parts = s.Substring(open + 1, close - open - 1).Split(',');
				if (parts.Length < 3) return false;
				var f = new float[4] { 0, 0, 0, 1 };
				for (int i = 0; i < parts.Length && i < 4; i++) if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f[i])) return false;
				color = new Color(f[0] / 255f, f[1] / 255f, f[2] / 255f, f[3]);
				return true;
			}
			// This stub knows only these seven keywords and rejects other colour names, whereas
			// the engine's style sheets accept the full CSS named-colour list.
			switch (s)
			{
				case "white": color = Color.white; return true;
				case "black": color = Color.black; return true;
				case "red": color = Color.red; return true;
				case "green": color = Color.green; return true;
				case "blue": color = Color.blue; return true;
				case "yellow": color = Color.yellow; return true;
				case "transparent": case "clear": color = Color.clear; return true;
			}
			return false;
		}

		internal static bool TryConvert(string raw, Type type, out object value)
		{
			value = null;
			Type t = Nullable.GetUnderlyingType(type) ?? type;
			if (t == typeof(string)) { value = raw; return true; }
			if (t == typeof(bool)) { bool ok = bool.TryParse(raw, out bool b); value = b; return ok; }
			if (t == typeof(int) || t == typeof(long) || t == typeof(float) || t == typeof(double))
			{
				string s = raw.Trim();
				if (s.EndsWith("px", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 2);
				if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return false;
				value = Convert.ChangeType(t == typeof(int) || t == typeof(long) ? Math.Round(d) : d, t, CultureInfo.InvariantCulture);
				return true;
			}
			if (t == typeof(char)) { value = string.IsNullOrEmpty(raw) ? '\0' : raw[0]; return true; }
			if (t.IsEnum)
			{
				bool ok = Enum.TryParse(t, raw.Replace("-", "").Replace(" ", ""), true, out object ev);
				value = ev;
				return ok;
			}
			if (t == typeof(Color)) { bool ok = TryColor(raw, out Color c); value = c; return ok; }
			if (t == typeof(Length)) { bool ok = TryLength(raw, out Length l); value = l; return ok; }
			if (t == typeof(List<string>)) { value = raw.Split(',').Select(s => s.Trim()).ToList(); return true; }
			if (t == typeof(string[])) { value = raw.Split(',').Select(s => s.Trim()).ToArray(); return true; }
			return false;
		}

		static readonly string[] Sides = { "Top", "Right", "Bottom", "Left" };
		static readonly string[] Corners = { "TopLeft", "TopRight", "BottomRight", "BottomLeft" };

		/// <summary>An inline style attribute "prop: value; …": each known property to the element's inline style, "--name" ones to its custom properties.</summary>
		internal static void ApplyInline(VisualElement e, string text)
		{
			foreach (string decl in text.Split(';'))
			{
				int colon = decl.IndexOf(':');
				if (colon < 0) continue;
				string prop = decl.Substring(0, colon).Trim(), v = decl.Substring(colon + 1).Trim();
				if (prop.StartsWith("--", StringComparison.Ordinal)) { e.customValues.values[prop] = v; continue; }
				string[] parts = v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				switch (prop)
				{
					case "margin": case "padding": case "border-width": case "border-color": case "border-radius":
						for (int i = 0; i < 4 && parts.Length > 0; i++)
						{
							// CSS order: one value for all sides, two for vertical/horizontal, three for top/horizontal/bottom, four clockwise from the top.
							string part = parts[parts.Length == 1 ? 0 : parts.Length == 2 ? i % 2 : parts.Length == 3 ? (i == 3 ? 1 : i) : i];
							string name = prop == "margin" || prop == "padding" ? prop + Sides[i]
								: prop == "border-radius" ? "border" + Corners[i] + "Radius"
								: "border" + Sides[i] + (prop == "border-width" ? "Width" : "Color");
							SetStyle(e.style, name, part);
						}
						break;
					// In this stub, shorthands other than the box ones above, such as flex, are
					// camel-cased and looked up on IStyle, find no property and are dropped. The
					// engine expands them.
					default: SetStyle(e.style, Camel(prop), v); break;
				}
			}
		}

		static string Camel(string kebab)
		{
			string[] w = kebab.TrimStart('-').Split('-');
			return w[0] + string.Concat(w.Skip(1).Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p.Substring(1)));
		}

		static void SetStyle(IStyle style, string name, string raw)
		{
			PropertyInfo p = typeof(IStyle).GetProperty(name);
			if (p == null) return;
			Type t = p.PropertyType;
			object value = null;
			if (raw == "initial") value = Activator.CreateInstance(t, StyleKeyword.Initial);
			else if (t == typeof(StyleLength)) { if (TryLength(raw, out Length l)) value = new StyleLength(l); }
			else if (t == typeof(StyleFloat)) { if (TryFloat(raw, out float f)) value = new StyleFloat(f); }
			else if (t == typeof(StyleColor)) { if (TryColor(raw, out Color c)) value = new StyleColor(c); }
			else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(StyleEnum<>))
			{
				if (TryConvert(raw, t.GetGenericArguments()[0], out object ev)) value = Activator.CreateInstance(t, ev);
			}
			if (value != null) p.SetValue(style, value);
		}
	}
}
