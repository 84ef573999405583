// Stand-in for the engine's element queries: Q/Query by type, name and classes over the element and its descendants, in tree order.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
	public struct UQueryBuilder<T> where T : VisualElement
	{
		readonly VisualElement _root;
		readonly List<Func<VisualElement, bool>> _tests;

		public UQueryBuilder(VisualElement visualElement)
		{
			_root = visualElement;
			_tests = new List<Func<VisualElement, bool>>();
		}

		UQueryBuilder(VisualElement root, List<Func<VisualElement, bool>> tests) { _root = root; _tests = tests; }

		UQueryBuilder<T> With(Func<VisualElement, bool> test)
		{
			var tests = new List<Func<VisualElement, bool>>(_tests ?? new List<Func<VisualElement, bool>>()) { test };
			return new UQueryBuilder<T>(_root, tests);
		}

		public UQueryBuilder<T> Name(string name) => name == null ? this : With(e => e.name == name);
		public UQueryBuilder<T> Class(string classname) => classname == null ? this : With(e => e.ClassListContains(classname));
		public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate) => With(e => e is T t && selectorPredicate(t));

		internal IEnumerable<T> Matches()
		{
			var result = new List<T>();
			if (_root == null) return result;
			var stack = new Stack<VisualElement>();
			stack.Push(_root);
			while (stack.Count > 0)
			{
				VisualElement e = stack.Pop();
				if (e is T t && Test(e)) result.Add(t);
				for (int i = e.hierarchy.childCount - 1; i >= 0; i--) stack.Push(e.hierarchy[i]);
			}
			return result;
		}

		bool Test(VisualElement e)
		{
			if (_tests != null) foreach (var test in _tests) if (!test(e)) return false;
			return true;
		}

		/// <summary>
		/// This stub collects every match in the whole subtree before it returns the first, whereas
		/// the engine's query stops at the first match.
		/// </summary>
		public T First() { foreach (T t in Matches()) return t; return null; }
		public List<T> ToList() => new List<T>(Matches());
		public void ForEach(Action<T> funcCall) { foreach (T t in Matches()) funcCall(t); }
	}

	public static class UQueryExtensions
	{
		public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes).First();
		public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className).First();
		public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement => e.Query<T>(name, classes).First();
		public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => e.Query<T>(name, className).First();

		public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes);
		public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);

		public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
		{
			if (e == null) throw new ArgumentNullException(nameof(e));
			UQueryBuilder<T> b = new UQueryBuilder<T>(e).Name(name);
			if (classes != null) foreach (string c in classes) b = b.Class(c);
			return b;
		}

		public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
		{
			if (e == null) throw new ArgumentNullException(nameof(e));
			return new UQueryBuilder<T>(e).Name(name).Class(className);
		}

		public static UQueryBuilder<VisualElement> Query(this VisualElement e) => new UQueryBuilder<VisualElement>(e);
	}
}
