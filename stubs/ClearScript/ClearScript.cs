// Stand-in for the ClearScript members that the client calls (V8ScriptEngine and its helpers): scripts run on the Jint interpreter.
using System;
using System.Diagnostics;
using Jint;
using Jint.Native;

namespace Microsoft.ClearScript
{
	public static class HostSettings
	{
		// Where the real library looks for its native V8 build; Jint needs none, so it is only kept.
		public static string AuxiliarySearchPath { get; set; }
	}

	public sealed class DocumentInfo
	{
		public DocumentInfo(string name) { Name = name; }
		public string Name { get; }
	}

	// What a script's undefined evaluates to, as distinct from null.
	public sealed class Undefined
	{
		public static readonly Undefined Value = new Undefined();
		private Undefined() { }
		public override string ToString() => "[undefined]";
	}
}

namespace Microsoft.ClearScript.JavaScript
{
	public interface IArrayBufferView
	{
		byte[] GetBytes();
	}
}

namespace Microsoft.ClearScript.V8
{
	using Microsoft.ClearScript.JavaScript;

	[Flags]
	public enum V8ScriptEngineFlags
	{
		None = 0,
		AddPerformanceObject = 1,
	}

	public sealed class V8RuntimeHeapInfo
	{
		public ulong TotalHeapSize { get; internal set; }
		public ulong UsedHeapSize { get; internal set; }
		public ulong TotalExternalSize { get; internal set; }
	}

	public sealed class V8ScriptEngine : IDisposable
	{
		private readonly Engine _engine = new Engine();

		public V8ScriptEngine(V8ScriptEngineFlags flags)
		{
			if ((flags & V8ScriptEngineFlags.AddPerformanceObject) != 0)
				_engine.SetValue("performance", new Performance());
		}

		public void AddHostObject(string itemName, object target) => _engine.SetValue(itemName, target);

		public void Execute(DocumentInfo documentInfo, string code) => _engine.Execute(code, documentInfo.Name);

		// Strings, numbers and booleans come back as .NET values, null as null, undefined as Undefined.Value,
		// typed arrays as an IArrayBufferView.
		public object Evaluate(string code)
		{
			JsValue value = _engine.Evaluate(code);
			if (value.IsUndefined()) return Undefined.Value;
			if (value is JsTypedArray) return new ArrayBufferView((Array)value.ToObject());
			return value.ToObject();
		}

		// Jint runs on the managed heap: its sizes are the process's.
		public V8RuntimeHeapInfo GetRuntimeHeapInfo()
		{
			ulong used = (ulong)GC.GetTotalMemory(false);
			return new V8RuntimeHeapInfo { UsedHeapSize = used, TotalHeapSize = Math.Max(used, (ulong)GC.GetGCMemoryInfo().HeapSizeBytes) };
		}

		public void CollectGarbage(bool exhaustive)
		{
			if (exhaustive) GC.Collect();
		}

		public void Dispose() => _engine.Dispose();

		private sealed class ArrayBufferView : IArrayBufferView
		{
			private readonly Array _items;
			public ArrayBufferView(Array items) { _items = items; }

			public byte[] GetBytes()
			{
				var bytes = new byte[Buffer.ByteLength(_items)];
				Buffer.BlockCopy(_items, 0, bytes, 0, bytes.Length);
				return bytes;
			}
		}

		public sealed class Performance
		{
			private readonly Stopwatch _clock = Stopwatch.StartNew();
			public double now() => _clock.Elapsed.TotalMilliseconds;
		}
	}
}
