// Stand-in server's own loop figures for the `serverStats` message: tick and patch times, late ticks, process CPU and memory.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Perimeter.Sim;

namespace Perimeter.Server
{
	sealed class TickStats
	{
		readonly Stopwatch _window = Stopwatch.StartNew();
		TimeSpan _cpuAt = Process.GetCurrentProcess().TotalProcessorTime;
		double _lastStartMs = double.NaN;
		int _runs, _advanced, _late, _patches;
		double _tickMs, _tickMaxMs, _patchMs;

		/// <summary>Milliseconds since the window opened.</summary>
		public double NowMs => _window.Elapsed.TotalMilliseconds;

		/// <summary>One run of the loop: when it started, how long it took, whether the game's tick moved. A run that
		/// starts more than a whole tick after it was due is late.</summary>
		public void Tick(double startMs, bool advanced)
		{
			double ms = NowMs - startMs;
			_runs++;
			if (advanced) _advanced++;
			if (startMs - _lastStartMs > 2 * Balance.TICK_MS) _late++;
			_lastStartMs = startMs;
			_tickMs += ms;
			_tickMaxMs = Math.Max(_tickMaxMs, ms);
		}

		/// <summary>The time one patch took to build.</summary>
		public void Patch(double ms)
		{
			_patches++;
			_patchMs += ms;
		}

		/// <summary>The figures since the last report, then a new window.</summary>
		public Dictionary<string, object> Take(string tickState, int rooms, int clients)
		{
			double seconds = Math.Max(_window.Elapsed.TotalSeconds, 1e-3);
			Process process = Process.GetCurrentProcess();
			TimeSpan cpu = process.TotalProcessorTime;
			var report = new Dictionary<string, object>
			{
				["tickState"] = tickState, ["tickRateHz"] = _advanced / seconds, ["tickTargetHz"] = 1000 / Balance.TICK_MS,
				["tickAvgMs"] = _runs > 0 ? _tickMs / _runs : 0, ["tickMaxMs"] = _tickMaxMs, ["tickBudgetMs"] = Balance.TICK_MS, ["lateTicks"] = _late,
				["patchAvgMs"] = _patches > 0 ? _patchMs / _patches : 0, ["cpuPercent"] = (cpu - _cpuAt).TotalMilliseconds / seconds / 10,
				["loopBusyPercent"] = _tickMs / seconds / 10, ["rssMib"] = process.WorkingSet64 / 1048576.0, ["rooms"] = rooms, ["clients"] = clients,
			};
			_cpuAt = cpu;
			_runs = _advanced = _late = _patches = 0;
			_tickMs = _tickMaxMs = _patchMs = 0;
			_lastStartMs = double.NaN;
			_window.Restart();
			return report;
		}
	}
}
