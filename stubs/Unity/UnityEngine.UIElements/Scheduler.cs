// Stand-in for the engine's element scheduler: items run by the player loop while their element is in a panel.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
	public interface IVisualElementScheduler
	{
		IVisualElementScheduledItem Execute(Action updateEvent);
	}

	public interface IVisualElementScheduledItem
	{
		void Resume();
		void Pause();
		IVisualElementScheduledItem StartingIn(long delayMs);
		IVisualElementScheduledItem Every(long intervalMs);
	}

	sealed class Scheduler : IVisualElementScheduler
	{
		static readonly List<Item> s_Active = new List<Item>();
		static long Now => (long)(Time.unscaledTimeAsDouble * 1000.0);

		readonly VisualElement _owner;
		internal Scheduler(VisualElement owner) { _owner = owner; }

		public IVisualElementScheduledItem Execute(Action updateEvent)
		{
			var i = new Item(_owner, updateEvent);
			i.Resume();
			return i;
		}

		/// <summary>Runs each active item that is due: first after its delay, then every interval; an item without an interval runs once.</summary>
		internal static void Run()
		{
			long now = Now;
			foreach (Item i in s_Active.ToArray())
			{
				if (!i.active || i.element.panel == null) continue;
				if (i.last < 0 ? now - i.start < i.delay : now - i.last < i.interval) continue;
				i.last = now;
				if (i.interval < 0) i.Pause();
				try { i.action(); }
				catch (Exception e) { Debug.LogException(e); }
			}
		}

		sealed class Item : IVisualElementScheduledItem
		{
			internal readonly VisualElement element;
			internal readonly Action action;
			internal long start, delay, interval = -1, last = -1;
			internal bool active;

			internal Item(VisualElement element, Action action) { this.element = element; this.action = action; }

			public void Resume()
			{
				if (active) return;
				active = true;
				start = Now;
				last = -1;
				s_Active.Add(this);
			}

			public void Pause()
			{
				if (!active) return;
				active = false;
				s_Active.Remove(this);
			}

			public IVisualElementScheduledItem StartingIn(long delayMs) { delay = delayMs; return this; }
			public IVisualElementScheduledItem Every(long intervalMs) { interval = Math.Max(0, intervalMs); return this; }
		}
	}
}
