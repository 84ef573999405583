/*
 * Keeps the scheduled frame systems in a list of slots sorted by Order and drives their lifecycle.
 * Register adds a slot, InitAll sorts and initializes every slot, FramePreMirror and FrameAll run
 * the initialized ones each frame, and ShutdownAll or Unregister shut them down. Each run stores
 * the system's milliseconds in its slot and adds them to its stage total in StageMs, which
 * BeginFrame zeroes. _ready gates the frame calls: before InitAll or after ShutdownAll they do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Unity.Profiling;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Perimeter.Client
{
    /// <summary>
    /// Registry of the scheduled frame systems: runs them in ascending Order (stable for ties),
    /// times each one and adds its time to its stage.
    /// </summary>
    public static class FrameSystems
    {
        private static bool _ready;
        private static bool _sorted;

        private static readonly List<Slot> Slots = new List<Slot>();
        /// <summary>
        /// FrameLoop hands this array itself to EndOfFrame, so handlers see these values only until
        /// the next BeginFrame zeroes them.
        /// </summary>
        internal static readonly double[] StageMs = new double[FrameStage.All.Length];

        public static int Count => Slots.Count;

        public static bool Ready => _ready;

        public static void Register(IFrameSystem system)
        {
            if (system == null)
                throw new ArgumentNullException(nameof(system));
            // Duplicates are detected by reference, so registering the same instance twice changes
            // nothing.
            if (IndexOf(system) >= 0)
                return;

            int stage = Array.IndexOf(FrameStage.All, system.Stage);
            if (stage < 0)
            {
                Debug.LogError("FrameSystems: unknown stage '" + system.Stage + "' for " + system.GetType().Name + "; counted as overlays");
                stage = Array.IndexOf(FrameStage.All, FrameStage.Overlays);
            }

            var slot = new Slot
            {
                System = system,
                Marker = new ProfilerMarker("Perimeter." + FrameStage.All[stage] + "." + system.GetType().Name),
                StageIndex = stage
            };
            Slots.Add(slot);
            // A new slot may break the Order sequence, so the next RunRange sorts the list again
            // before running it.
            _sorted = false;
            if (_ready)
                InitSlot(slot);
        }

        public static void Unregister(IFrameSystem system)
        {
            int index = IndexOf(system);
            if (index < 0)
                return;

            Slot slot = Slots[index];
            Slots.RemoveAt(index);
            // A slot whose Init failed or never ran is removed without a Shutdown call.
            if (!slot.Initialized)
                return;

            slot.Initialized = false;
            try
            {
                slot.System.Shutdown();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static int IndexOf(IFrameSystem system)
        {
            for (int i = 0; i < Slots.Count; i++)
            {
                if (ReferenceEquals(Slots[i].System, system))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Runs when play mode starts and empties the registry left by a previous session without
        /// calling Shutdown on its systems.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForPlay()
        {
            Slots.Clear();
            _ready = false;
            _sorted = false;
        }

        public static void InitAll()
        {
            // Sorting first makes Init run in the same ascending Order as the frame calls.
            Sort();
            _ready = true;
            Stopwatch watch = Stopwatch.StartNew();
            var slow = new StringBuilder();
            for (int i = 0; i < Slots.Count; i++)
            {
                double start = watch.Elapsed.TotalMilliseconds;
                Slots[i].LastMs = 0d;
                InitSlot(Slots[i]);
                double ms = watch.Elapsed.TotalMilliseconds - start;
                // Only an Init taking 5 ms or more is named in the load log; a 12.4 ms Init
                // appears as ' Name=12'.
                if (ms >= 5d)
                {
                    slow.Append(' ').Append(Slots[i].System.GetType().Name).Append('=')
                        .Append(ms.ToString("F0", CultureInfo.InvariantCulture));
                }
            }

            Debug.Log("[load] init " + Slots.Count + " frame systems in "
                      + watch.Elapsed.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture)
                      + " ms; over 5 ms:" + slow);
        }

        /// <summary>Up to count initialized systems whose last frame took at least 1 ms, slowest first.</summary>
        public static string Slowest(int count)
        {
            var sb = new StringBuilder();
            bool[] taken = new bool[Slots.Count];
            // Each pass rescans for the largest LastMs not yet taken, and the strict > keeps the
            // earlier slot on ties. With A=3.2, B=0.4 and C=7.9 and a count of 2, the result is '
            // C=8 A=3'.
            for (int n = 0; n < count; n++)
            {
                int best = -1;
                for (int i = 0; i < Slots.Count; i++)
                {
                    if (!taken[i] && Slots[i].Initialized)
                    {
                        if (best < 0 || Slots[i].LastMs > Slots[best].LastMs)
                            best = i;
                    }
                }

                // Stops early once the best remaining system is under 1 ms, since every later pick
                // would be no larger.
                if (best < 0 || Slots[best].LastMs < 1d)
                    break;

                taken[best] = true;
                sb.Append(' ').Append(Slots[best].System.GetType().Name).Append('=')
                    .Append(Slots[best].LastMs.ToString("F0", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Names of initialized systems that report a load still running.</summary>
        public static string PendingLoads()
        {
            string pending = "";
            for (int i = 0; i < Slots.Count; i++)
            {
                if (!Slots[i].Initialized)
                    continue;
                var load = Slots[i].System as IFrameSystemLoad;
                if (load != null && !load.Loaded)
                    pending = pending + (pending.Length > 0 ? ", " : "") + Slots[i].System.GetType().Name;
            }
            return pending;
        }

        public static double LastFrameMs()
        {
            double total = 0d;
            // Sums every slot whether or not it ran, so a system skipped by the last RunRange
            // still counts with its previous time.
            for (int i = 0; i < Slots.Count; i++)
                total += Slots[i].LastMs;
            return total;
        }

        internal static void BeginFrame()
        {
            Array.Clear(StageMs, 0, StageMs.Length);
        }

        internal static void AddStageMs(string stage, double ms)
        {
            int index = Array.IndexOf(FrameStage.All, stage);
            if (index >= 0)
                StageMs[index] += ms;
        }

        internal static void FramePreMirror(float dt)
        {
            // The two ranges are half-open and meet at FrameOrder.PreMirrorEnd, so each Order runs
            // in exactly one of them. FrameLoop runs this range before its mirror callback and
            // FrameAll after it.
            RunRange(dt, int.MinValue, FrameOrder.PreMirrorEnd);
        }

        internal static void FrameAll(float dt)
        {
            RunRange(dt, FrameOrder.PreMirrorEnd, int.MaxValue);
        }

        private static void RunRange(float dt, int minOrder, int endOrder)
        {
            if (!_ready)
                return;
            if (!_sorted)
                Sort();

            for (int i = 0; i < Slots.Count; i++)
            {
                Slot slot = Slots[i];
                if (!slot.Initialized)
                    continue;

                int order = slot.System.Order;
                if (order < minOrder || order >= endOrder)
                    continue;

                long t0 = Stopwatch.GetTimestamp();
                // While DrawAudit is enabled, CurrentSystem names the running system and is set
                // back to a fixed label afterwards.
                if (DrawAudit.Enabled)
                    DrawAudit.CurrentSystem = slot.System.GetType().Name;
                try
                {
                    slot.System.Frame(dt);
                }
                catch (Exception e)
                {
                    // A throwing system is logged and the loop goes on; its time is still recorded
                    // below.
                    Debug.LogException(e);
                }
                if (DrawAudit.Enabled)
                    DrawAudit.CurrentSystem = "outside frame systems";

                // Ticks are converted to milliseconds: 30,000 ticks at a Frequency of 10,000,000
                // give 3 ms.
                slot.LastMs = (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency;
                StageMs[slot.StageIndex] += slot.LastMs;
            }
        }

        public static void ShutdownAll()
        {
            // Runs in reverse, so systems shut down in the opposite of their sorted Init order;
            // the slots stay registered for a later InitAll.
            for (int i = Slots.Count - 1; i >= 0; i--)
            {
                if (!Slots[i].Initialized)
                    continue;
                try
                {
                    Slots[i].System.Shutdown();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                Slots[i].Initialized = false;
            }
            _ready = false;
        }

        private static void InitSlot(Slot slot)
        {
            try
            {
                slot.System.Init();
                // Set only when Init returns normally, which keeps a failed system out of RunRange
                // and ShutdownAll.
                slot.Initialized = true;
            }
            catch (Exception e)
            {
                Debug.LogError("FrameSystems: Init of " + slot.System.GetType().Name + " failed");
                Debug.LogException(e);
            }
        }

        private static void Sort()
        {
            // OrderBy is stable, so systems with equal Order keep their current relative order,
            // which on the first sort is registration order. The list is refilled in place because
            // the field is readonly.
            List<Slot> ordered = Slots.OrderBy(s => s.System.Order).ToList();
            Slots.Clear();
            Slots.AddRange(ordered);
            _sorted = true;
        }

        /// <summary>
        /// This is a class, not a struct, so setting a field through Slots[i] or a local copy
        /// changes the stored slot.
        /// </summary>
        private sealed class Slot
        {
            public IFrameSystem System;
            public ProfilerMarker Marker;
            public int StageIndex;
            public bool Initialized;
            public double LastMs;
        }
    }
}
