// Stand-in for the engine's AsyncOperation: its work runs and it completes on the next frame.
using System;

namespace UnityEngine
{
	/// <summary>
	/// Work runs next frame, then it completes; progress is only 0 or 1, unlike Unity.
	/// </summary>
	public class AsyncOperation : YieldInstruction
	{
		Action<AsyncOperation> _completed;
		public bool isDone { get; private set; }
		public float progress => isDone ? 1f : 0f;
		public bool allowSceneActivation { get; set; } = true;
		public int priority { get; set; }

		public event Action<AsyncOperation> completed
		{
			add { if (isDone) value(this); else _completed += value; }
			remove => _completed -= value;
		}

		internal static AsyncOperation NextFrame(Action work)
		{
			var op = new AsyncOperation();
			PlayerHost.NextFrame(() =>
			{
				try { work(); }
				finally { op.Finish(); }
			});
			return op;
		}

		internal void Finish()
		{
			isDone = true;
			_completed?.Invoke(this);
			_completed = null;
		}
	}
}
