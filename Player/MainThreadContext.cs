using System.Collections.Concurrent;
using System.Threading;

namespace Perimeter.Player
{
	/// <summary>The main thread's SynchronizationContext: posted work waits for the next pump, as in the engine's player.</summary>
	public sealed class MainThreadContext : SynchronizationContext
	{
		readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
		readonly int _thread = Thread.CurrentThread.ManagedThreadId;

		public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

		public override void Send(SendOrPostCallback d, object state)
		{
			if (Thread.CurrentThread.ManagedThreadId == _thread) d(state);
			else
			{
				using var done = new ManualResetEventSlim();
				Post(s => { d(s); done.Set(); }, state);
				done.Wait();
			}
		}

		/// <summary>Runs what was posted before this call.</summary>
		public void Pump()
		{
			int n = _queue.Count;
			while (n-- > 0 && _queue.TryDequeue(out var item))
			{
				try { item.Item1(item.Item2); }
				catch (System.Exception e) { UnityEngine.Debug.LogException(e); }
			}
		}
	}
}
