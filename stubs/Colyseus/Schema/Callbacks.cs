// Replacement for the network SDK's state callbacks: handlers for map children coming and going and for
// field changes, fired by the decoder while it applies a state.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Colyseus.Schema
{
	public static class Callbacks
	{
		/// <summary>The decoder's one set of callbacks.</summary>
		public static StateCallbackStrategy<T> Get<T>(Decoder<T> decoder) where T : Schema, new()
		{
			return decoder.Callbacks ??= new StateCallbackStrategy<T>(decoder);
		}
	}

	public class StateCallbackStrategy<T> where T : Schema, new()
	{
		readonly Decoder<T> _decoder;
		ConditionalWeakTable<object, Dictionary<string, List<Action<object, object>>>> _handlers = new ConditionalWeakTable<object, Dictionary<string, List<Action<object, object>>>>();

		internal StateCallbackStrategy(Decoder<T> decoder) { _decoder = decoder; }

		/// <summary>Calls the handler for each child added to the root's map; immediate also calls it for those already there.</summary>
		public void OnAdd<TV>(Expression<Func<T, MapSchema<TV>>> map, Action<string, TV> handler, bool immediate = true)
		{
			Add(_decoder.State, "add", NameOf(map), (k, v) => handler((string)k, (TV)v));
			if (immediate) map.Compile()(_decoder.State)?.ForEach(handler);
		}

		/// <summary>Calls the handler for each child removed from the root's map.</summary>
		public void OnRemove<TV>(Expression<Func<T, MapSchema<TV>>> map, Action<string, TV> handler)
		{
			Add(_decoder.State, "remove", NameOf(map), (k, v) => handler((string)k, (TV)v));
		}

		/// <summary>Calls the handler with the new and the previous value when the instance's field changes;
		/// immediate also calls it once with the current value.</summary>
		public void Listen<TS, TV>(TS instance, Expression<Func<TS, TV>> field, Action<TV, TV> handler, bool immediate = true)
		{
			Add(instance, "listen", NameOf(field), (v, p) => handler(v == null ? default : (TV)v, p == null ? default : (TV)p));
			if (immediate) handler(field.Compile()(instance), default);
		}

		internal void Clear() => _handlers = new ConditionalWeakTable<object, Dictionary<string, List<Action<object, object>>>>();

		internal void Fire(object owner, string kind, string field, object a, object b)
		{
			if (!_handlers.TryGetValue(owner, out var byField) || !byField.TryGetValue(kind + ":" + field, out var list)) return;
			foreach (Action<object, object> h in list.ToArray())
			{
				try { h(a, b); }
				catch (Exception e) { ColyseusContext.Logger.LogError(kind + " callback for " + field + ": " + e); }
			}
		}

		void Add(object owner, string kind, string field, Action<object, object> handler)
		{
			var byField = _handlers.GetOrCreateValue(owner);
			if (!byField.TryGetValue(kind + ":" + field, out var list)) byField[kind + ":" + field] = list = new List<Action<object, object>>();
			list.Add(handler);
		}

		static string NameOf(LambdaExpression e)
		{
			Expression body = e.Body is UnaryExpression u ? u.Operand : e.Body;
			return ((MemberExpression)body).Member.Name;
		}
	}
}
