using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Perimeter.Player;
using UnityEngine;

namespace Perimeter.Tests
{
	/// <summary>
	/// The player's main thread in a test: its synchronization context set until Dispose, and frames run as the
	/// player runs them (the context pumped, the test's own tick, the engine stepped).
	/// </summary>
	public sealed class PlayerFrames : IDisposable
	{
		readonly SynchronizationContext _outer = SynchronizationContext.Current;
		readonly MainThreadContext _main = new MainThreadContext();
		readonly Action _tick;
		readonly float _dt;
		readonly double _seconds;

		/// <summary>Each frame ticks the tick and steps the engine by dt; Until and Await give up after the seconds.</summary>
		public PlayerFrames(Action tick = null, float dt = 0.016f, double seconds = 10)
		{
			_tick = tick;
			_dt = dt;
			_seconds = seconds;
			SynchronizationContext.SetSynchronizationContext(_main);
		}

		public void Dispose() => SynchronizationContext.SetSynchronizationContext(_outer);

		public void Step(int frames = 1)
		{
			for (int i = 0; i < frames; i++)
			{
				_main.Pump();
				_tick?.Invoke();
				PlayerHost.Step(_dt);
			}
		}

		/// <summary>Frames until done; false when the seconds ran out first.</summary>
		public bool Within(Func<bool> done, double seconds)
		{
			var clock = Stopwatch.StartNew();
			while (!done())
			{
				if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) return false;
				Step();
				Thread.Sleep(5);
			}
			return true;
		}

		/// <summary>Frames until done; a TimeoutException naming what when the seconds ran out first.</summary>
		public void Until(Func<bool> done, string what)
		{
			if (!Within(done, _seconds)) throw new TimeoutException(what);
		}

		public T Await<T>(Task<T> task)
		{
			Until(() => task.IsCompleted, "the task");
			return task.GetAwaiter().GetResult();
		}

		public void Await(Task task) => Await(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }));
	}
}
