// Replacement for the network SDK's MapSchema: a string-keyed map of state children in insertion order.
using System;
using System.Collections.Generic;

namespace Colyseus.Schema
{
	public class MapSchema<T>
	{
		public Dictionary<string, T> items = new Dictionary<string, T>();

		public Dictionary<string, T> Items => items;
		public int Count => items.Count;
		public T this[string key] { get => items[key]; set => items[key] = value; }

		public void Add(string key, T value) => items[key] = value;
		public bool Remove(string key) => items.Remove(key);
		public void Clear() => items.Clear();
		public bool ContainsKey(string key) => items.ContainsKey(key);
		public bool TryGetValue(string key, out T value) => items.TryGetValue(key, out value);

		public void ForEach(Action<string, T> action)
		{
			foreach (KeyValuePair<string, T> kv in new List<KeyValuePair<string, T>>(items)) action(kv.Key, kv.Value);
		}
	}
}
