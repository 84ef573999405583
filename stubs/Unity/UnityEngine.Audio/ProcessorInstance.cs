// Stand-in for the engine's ProcessorInstance members that generators use: messages to the control
// half, and the pipe that carries data on to the realtime half.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Audio
{
	public struct ProcessorInstance
	{
		public enum Response { Unhandled, Handled }

		public struct CreationParameters
		{
		}

		public struct UpdatedDataContext
		{
		}

		/// <summary>One value of any type sent to a control half.</summary>
		public struct Message
		{
			readonly object _box;

			internal Message(object box) => _box = box;

			internal static Message Of<T>(T value) => new Message(new StrongBox<T>(value));

			public bool Is<T>() => _box is StrongBox<T>;

			public ref T Get<T>() => ref ((StrongBox<T>)_box).Value;
		}

		/// <summary>One value waiting in a pipe.</summary>
		public struct Element
		{
			readonly object _data;

			internal Element(object data) => _data = data;

			public bool TryGetData<T>(ref T data)
			{
				if (_data is not T value) return false;
				data = value;
				return true;
			}
		}

		/// <summary>The queue from a generator's control half to its realtime half, drained in order.</summary>
		public struct Pipe
		{
			readonly Queue<object> _queue;

			internal Pipe(Queue<object> queue) => _queue = queue;

			internal bool HasData => _queue.Count > 0;

			public void SendData<T>(ControlContext context, ref T data) => _queue.Enqueue(data);

			public Element[] GetAvailableData(UpdatedDataContext context)
			{
				var data = new Element[_queue.Count];
				for (int i = 0; i < data.Length; i++) data[i] = new Element(_queue.Dequeue());
				return data;
			}
		}
	}
}
