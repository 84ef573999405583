// Replacement for the network SDK's MapSchema: a string-keyed map of state children in insertion order.
using System;
using System.Collections.Generic;

namespace Colyseus.Schema
{
	/// <summary>A map seen without its child type, as the decoder and the state encoder walk it.</summary>
	public interface IMapSchema
	{
		System.Type ChildType { get; }
		System.Collections.IEnumerable Entries { get; }
		bool TryGet(string key, out object value);
		void Set(string key, object value);
		bool Remove(string key);
	}

	public class MapSchema<T> : IMapSchema
	{
		readonly Dictionary<string, T> _items = new Dictionary<string, T>();

		/// <summary>The SDK's own view: the children in insertion order, enumerated as DictionaryEntry.</summary>
		public System.Collections.Specialized.OrderedDictionary items
		{
			get { var d = new System.Collections.Specialized.OrderedDictionary(); foreach (KeyValuePair<string, T> kv in _items) d.Add(kv.Key, kv.Value); return d; }
		}

		public Dictionary<string, T> Items => _items;
		public int Count => _items.Count;
		public T this[string key] { get => _items[key]; set => _items[key] = value; }

		public void Add(string key, T value) => _items[key] = value;
		public bool Remove(string key) => _items.Remove(key);
		public void Clear() => _items.Clear();
		public bool ContainsKey(string key) => _items.ContainsKey(key);
		public bool TryGetValue(string key, out T value) => _items.TryGetValue(key, out value);

		System.Type IMapSchema.ChildType => typeof(T);
		System.Collections.IEnumerable IMapSchema.Entries
		{
			get { foreach (KeyValuePair<string, T> kv in _items) yield return new KeyValuePair<string, object>(kv.Key, kv.Value); }
		}
		bool IMapSchema.TryGet(string key, out object value)
		{
			bool found = _items.TryGetValue(key, out T v);
			value = v;
			return found;
		}
		void IMapSchema.Set(string key, object value) => _items[key] = (T)value;
		bool IMapSchema.Remove(string key) => _items.Remove(key);

		public void ForEach(Action<string, T> action)
		{
			foreach (KeyValuePair<string, T> kv in new List<KeyValuePair<string, T>>(_items)) action(kv.Key, kv.Value);
		}
	}
}
