// Replacement for the network SDK's state decoding: the state travels as plain JSON keyed by each field's
// [Type] index (a change holds only what changed; null removes a map child or clears a field), and the
// decoder writes it into the schema classes through their [Type] fields, firing the change callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Colyseus.Schema
{
	/// <summary>One synchronised field of a schema class.</summary>
	public sealed class SchemaField
	{
		public FieldInfo Field;
		public TypeAttribute Type;
		public string Key;
	}

	/// <summary>The [Type] fields of each schema class, found once by reflection.</summary>
	public class TypeContext
	{
		readonly Dictionary<Type, SchemaField[]> _fields = new Dictionary<Type, SchemaField[]>();

		public SchemaField[] FieldsOf(Type type)
		{
			lock (_fields)
			{
				if (_fields.TryGetValue(type, out SchemaField[] found)) return found;
				var list = new List<SchemaField>();
				foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				{
					TypeAttribute a = f.GetCustomAttribute<TypeAttribute>();
					if (a != null) list.Add(new SchemaField { Field = f, Type = a, Key = a.Index.ToString(System.Globalization.CultureInfo.InvariantCulture) });
				}
				return _fields[type] = list.ToArray();
			}
		}

		public SchemaField Field(Type type, string key)
		{
			foreach (SchemaField f in FieldsOf(type)) if (f.Key == key) return f;
			return null;
		}
	}

	public class Decoder<T> where T : Schema, new()
	{
		public TypeContext Context { get; set; } = new TypeContext();
		public T State { get; } = new T();
		internal StateCallbackStrategy<T> Callbacks;

		/// <summary>Applies a whole state (full: map children it does not hold are removed) or a change.</summary>
		public void Decode(byte[] bytes, int offset, bool full)
		{
			JObject json = StateJson.Parse(Encoding.UTF8.GetString(bytes, offset, bytes.Length - offset));
			Apply(State, json, full);
		}

		void Apply(object target, JObject changes, bool full)
		{
			foreach (JProperty p in changes.Properties())
			{
				SchemaField f = Context.Field(target.GetType(), p.Name);
				if (f == null) continue;
				object old = f.Field.GetValue(target);
				bool gone = p.Value.Type == JTokenType.Null;
				switch (f.Type.Type)
				{
					case "map":
						if (gone) { f.Field.SetValue(target, null); break; }
						var map = (IMapSchema)(old ?? Activator.CreateInstance(f.Field.FieldType));
						if (old == null) f.Field.SetValue(target, map);
						ApplyMap(target, f.Field.Name, map, (JObject)p.Value, full);
						break;
					case "ref":
						if (gone) { f.Field.SetValue(target, null); break; }
						object child = old ?? Activator.CreateInstance(f.Type.ChildType ?? f.Field.FieldType);
						Apply(child, (JObject)p.Value, full);
						if (old == null) f.Field.SetValue(target, child);
						break;
					default:
						object value = gone ? (f.Field.FieldType.IsValueType ? Activator.CreateInstance(f.Field.FieldType) : null) : p.Value.ToObject(f.Field.FieldType);
						f.Field.SetValue(target, value);
						if (!Equals(old, value)) Callbacks?.Fire(target, "listen", f.Field.Name, value, old);
						break;
				}
			}
		}

		void ApplyMap(object owner, string field, IMapSchema map, JObject changes, bool full)
		{
			if (full)
			{
				var stale = new List<string>();
				foreach (KeyValuePair<string, object> kv in map.Entries) if (changes[kv.Key] == null) stale.Add(kv.Key);
				foreach (string key in stale) Remove(owner, field, map, key);
			}
			foreach (JProperty p in changes.Properties())
			{
				if (p.Value.Type == JTokenType.Null) { Remove(owner, field, map, p.Name); continue; }
				if (map.TryGet(p.Name, out object existing))
				{
					Apply(existing, (JObject)p.Value, full);
					continue;
				}
				object child = Activator.CreateInstance(map.ChildType);
				Apply(child, (JObject)p.Value, full);
				map.Set(p.Name, child);
				Callbacks?.Fire(owner, "add", field, p.Name, child);
			}
		}

		void Remove(object owner, string field, IMapSchema map, string key)
		{
			if (!map.TryGet(key, out object old)) return;
			map.Remove(key);
			Callbacks?.Fire(owner, "remove", field, key, old);
		}
	}

	/// <summary>The plain state encoding, shared by the decoder and the server that sends it.</summary>
	public static class StateJson
	{
		static readonly TypeContext Types = new TypeContext();

		public static JObject Parse(string text)
		{
			var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
			return (JObject)JToken.ReadFrom(reader);
		}

		/// <summary>The whole of a schema object: every set field under its [Type] index.</summary>
		public static JObject Encode(object schema)
		{
			var o = new JObject();
			foreach (SchemaField f in Types.FieldsOf(schema.GetType()))
			{
				object v = f.Field.GetValue(schema);
				if (v == null) continue;
				if (v is IMapSchema map)
				{
					var m = new JObject();
					foreach (KeyValuePair<string, object> kv in map.Entries) m[kv.Key] = Encode(kv.Value);
					o[f.Key] = m;
				}
				else if (f.Type.Type == "ref") o[f.Key] = Encode(v);
				else o[f.Key] = new JValue(v);
			}
			return o;
		}

		/// <summary>What changed from one encoded state to the next: new and changed values, null for what went.</summary>
		public static JObject Diff(JObject before, JObject after)
		{
			var d = new JObject();
			foreach (JProperty p in after.Properties())
			{
				JToken was = before[p.Name];
				if (was is JObject wo && p.Value is JObject no)
				{
					JObject sub = Diff(wo, no);
					if (sub.Count > 0) d[p.Name] = sub;
				}
				else if (was == null || !JToken.DeepEquals(was, p.Value)) d[p.Name] = p.Value.DeepClone();
			}
			foreach (JProperty p in before.Properties())
				if (after[p.Name] == null) d[p.Name] = JValue.CreateNull();
			return d;
		}
	}
}
