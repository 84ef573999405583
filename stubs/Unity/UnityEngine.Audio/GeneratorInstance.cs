// Stand-in for the engine's GeneratorInstance: a handle to a generator's realtime and control halves,
// which the stand-in runs when asked for samples rather than on an audio thread.
using System.Collections.Generic;
using Unity.IntegerTime;

namespace UnityEngine.Audio
{
	public struct GeneratorInstance
	{
		internal GeneratorSlot slot;

		public interface IRealtime
		{
			void Update(ProcessorInstance.UpdatedDataContext context, ProcessorInstance.Pipe pipe);
			Result Process(in RealtimeContext context, ProcessorInstance.Pipe pipe, ChannelBuffer buffer, Arguments args);
		}

		public interface ICapabilities
		{
			bool isFinite { get; }
			bool isRealtime { get; }
			DiscreteTime? length { get; }
		}

		public interface IControl<TRealtime> where TRealtime : struct, IRealtime
		{
			void Dispose(ControlContext context, ref TRealtime realtime);
			void Update(ControlContext context, ProcessorInstance.Pipe pipe);
			ProcessorInstance.Response OnMessage(ControlContext context, ProcessorInstance.Pipe pipe, ProcessorInstance.Message message);
			void Configure(ControlContext context, ref TRealtime realtime, in AudioFormat format, out Setup setup, ref Properties properties);
		}

		/// <summary>The frames a Process call wrote.</summary>
		public struct Result
		{
			public int frames;
			public static explicit operator Result(int frames) => new Result { frames = frames };
		}

		public struct Arguments
		{
		}

		public struct Properties
		{
		}

		public struct Setup
		{
			public AudioSpeakerMode speakerMode;
			public int sampleRate;

			public Setup(AudioSpeakerMode speakerMode, int sampleRate)
			{
				this.speakerMode = speakerMode;
				this.sampleRate = sampleRate;
			}
		}
	}

	/// <summary>The live halves behind a GeneratorInstance handle.</summary>
	internal abstract class GeneratorSlot
	{
		protected readonly ProcessorInstance.Pipe pipe = new ProcessorInstance.Pipe(new Queue<object>());
		internal GeneratorInstance.Setup setup;
		internal bool disposed;

		internal abstract void Message(ProcessorInstance.Message message);
		internal abstract int Render(ChannelBuffer buffer);
		internal abstract void Dispose();
	}

	internal sealed class GeneratorSlot<TRealtime, TControl> : GeneratorSlot
		where TRealtime : struct, GeneratorInstance.IRealtime
		where TControl : struct, GeneratorInstance.IControl<TRealtime>
	{
		TRealtime _realtime;
		TControl _control;
		readonly ControlContext _context;

		internal GeneratorSlot(TRealtime realtime, TControl control, AudioFormat format, ControlContext context)
		{
			_realtime = realtime;
			_control = control;
			_context = context;
			var properties = new GeneratorInstance.Properties();
			_control.Configure(_context, ref _realtime, format, out setup, ref properties);
		}

		internal override void Message(ProcessorInstance.Message message) => _control.OnMessage(_context, pipe, message);

		/// <summary>The control half's update, the data waiting in the pipe, then one Process call.</summary>
		internal override int Render(ChannelBuffer buffer)
		{
			_control.Update(_context, pipe);
			if (pipe.HasData) _realtime.Update(default, pipe);
			var context = new RealtimeContext();
			return _realtime.Process(in context, pipe, buffer, default).frames;
		}

		internal override void Dispose()
		{
			if (disposed) return;
			disposed = true;
			_control.Dispose(_context, ref _realtime);
		}
	}
}
