/*
 * Tracks live voices by bus, cue and start time and decides which ones to evict when a new one
 * starts. Admit first evicts the oldest voices of the same cue until a per-cue cap holds, then
 * evicts at most one oldest voice of the bus if the bus is full, and reports both in the Admission
 * with a stack gain. Release removes a voice by id; Reset clears everything.
 */
using System.Collections.Generic;

namespace Perimeter.Client.Audio
{
    public sealed class VoiceLimiter
    {
        // Voice cap per bus, indexed by `AudioBus`.
        private readonly int[] _caps;
        /// <summary>
        /// Unordered list of live voices; every lookup is a linear scan.
        /// </summary>
        private readonly List<LiveVoice> _voices = new(32);
        /// <summary>
        /// Ids start at 1 and only increase, so -1 never collides with a real id.
        /// </summary>
        private int _nextId = 1;

        // Ids stolen by the cue cap beyond the first one of an `Admit`.
        public readonly List<int> ExtraStolen = new();

        /// <summary>
        /// A null caps array selects the shared AudioPolicy.BusVoiceCap array, held by reference.
        /// </summary>
        public VoiceLimiter(int[] caps = null)
        {
            _caps = caps ?? AudioPolicy.BusVoiceCap;
        }

        /// <summary>Total voices stolen so far.</summary>
        public int Stolen { get; private set; }

        // Oldest `StartedAtMs` among voices passing both filters (a negative filter matches all).
        private int OldestIndex(int bus, int cue)
        {
            // Strict less-than keeps the earliest-listed voice on ties; no match returns -1.
            var index = -1;
            var oldest = double.PositiveInfinity;
            for (var i = 0; i < _voices.Count; i++)
            {
                var voice = _voices[i];
                if ((bus >= 0 && voice.Bus != bus) || (cue >= 0 && voice.Cue != cue))
                {
                    continue;
                }
                if (voice.StartedAtMs < oldest)
                {
                    oldest = voice.StartedAtMs;
                    index = i;
                }
            }
            return index;
        }

        private int Count(int bus, int cue)
        {
            var n = 0;
            for (var i = 0; i < _voices.Count; i++)
            {
                if ((bus >= 0 && _voices[i].Bus != bus) || (cue >= 0 && _voices[i].Cue != cue))
                {
                    continue;
                }
                n++;
            }
            return n;
        }

        /// <summary>
        /// Returns Id -1 for an unknown or zero-capacity bus. Example: with cueCap 2 and three live
        /// voices of the cue, two are evicted, leaving one live; the first evicted id goes to
        /// StolenA and the second to ExtraStolen.
        /// </summary>
        public Admission Admit(AudioBus bus, int cue, double nowMs, int cueCap = 0)
        {
            var busIndex = (int)bus;
            var admission = new Admission { Id = -1, StolenA = -1, StolenB = -1, StackGain = 0f };
            if (busIndex < 0 || busIndex >= _caps.Length || _caps[busIndex] <= 0)
            {
                // The bus has no voices: nothing is admitted or stolen.
                return admission;
            }
            // Evict the oldest voices of this cue until its cap holds.
            var cueStolen = -1;
            // A cueCap of 0 or less disables the cue limit.
            if (cueCap > 0)
            {
                while (Count(-1, cue) >= cueCap)
                {
                    var cueSteal = OldestIndex(-1, cue);
                    if (cueSteal < 0)
                    {
                        break;
                    }
                    if (cueStolen < 0)
                    {
                        cueStolen = _voices[cueSteal].Id;
                    }
                    else
                    {
                        ExtraStolen.Add(_voices[cueSteal].Id);
                    }
                    _voices.RemoveAt(cueSteal);
                    Stolen++;
                }
            }
            // Gain is derived from the cue count after cue eviction but before the new voice is
            // added.
            var stackGain = AudioPolicy.StackGain(Count(-1, cue), 0.5f);
            var stolenA = -1;
            // Only one bus voice is evicted, possibly one of the same cue.
            if (Count(busIndex, -1) >= _caps[busIndex])
            {
                var steal = OldestIndex(busIndex, -1);
                if (steal >= 0)
                {
                    stolenA = _voices[steal].Id;
                    _voices.RemoveAt(steal);
                    Stolen++;
                }
            }
            var id = _nextId++;
            _voices.Add(new LiveVoice { Id = id, Bus = busIndex, Cue = cue, StartedAtMs = nowMs });
            admission.Id = id;
            admission.StolenA = cueStolen;
            // StolenA carries the cue eviction and StolenB the bus eviction.
            admission.StolenB = stolenA;
            admission.StackGain = stackGain;
            return admission;
        }

        /// <summary>
        /// An unknown id is ignored and leaves Stolen unchanged.
        /// </summary>
        public void Release(int id)
        {
            for (var i = 0; i < _voices.Count; i++)
            {
                if (_voices[i].Id != id)
                {
                    continue;
                }
                _voices.RemoveAt(i);
                return;
            }
        }

        public int ActiveCount() => _voices.Count;

        public int ActiveCount(AudioBus bus) => Count((int)bus, -1);

        public int CueCount(int cue) => Count(-1, cue);

        public void Reset()
        {
            _voices.Clear();
            ExtraStolen.Clear();
            Stolen = 0;
        }

        private struct LiveVoice
        {
            public int Id;
            public int Bus;
            public int Cue;
            public double StartedAtMs;
        }
    }
}
