// Stand-in for the engine's DefaultExecutionOrder: the player loop runs behaviours in this order (lowest first).
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Class)]
	public class DefaultExecutionOrderAttribute : Attribute
	{
		static readonly ConcurrentDictionary<Type, int> Orders = new ConcurrentDictionary<Type, int>();

		public DefaultExecutionOrderAttribute(int order) { this.order = order; }
		public int order { get; }

		internal static int Of(Type type) => Orders.GetOrAdd(type, t => t.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0);
	}
}
