/*
 * Tracks a game load across five weighted phases and reports one progress fraction that never goes
 * backwards through a callback. Each phase's weight is its expected duration in milliseconds:
 * built-in defaults, replaced by times saved from earlier loads. Begin resets state and reads the
 * saved JSON, SetWeight may adjust weights before the first Update, Update calls move through
 * phases, and Complete stores the measured durations for the next load. ReadWeights and
 * WriteWeights turn the phase times and a few extra estimates into and out of a flat JSON object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using Perimeter.Client.Packed;

namespace Perimeter.Client.Shell
{
    /// <summary>
    /// The stages of a game load, in the order they run; LoadProgress weights and keys them in
    /// this order.
    /// </summary>
    public enum LoadPhase
    {
        Map,
        Scene,
        Systems,
        Props,
        Shaders,
    }

    public sealed class LoadProgress
    {
        /// <summary>
        /// Expected milliseconds per phase, indexed by LoadPhase; used when no saved value exists.
        /// </summary>
        public static readonly double[] DefaultMs = { 500, 1500, 4000, 1000, 1500 };
        /// <summary>
        /// The only extra keys that are read from or written to the file; other keys are skipped.
        /// </summary>
        public static readonly string[] ExtraKeys = { "propsRun", "propsCache" };
        const int Phases = 5;
        readonly Action<string, float> _report;
        readonly Func<double> _now;
        readonly string _file;
        readonly Dictionary<string, double> _extras = new Dictionary<string, double>();
        readonly double[] _weights = new double[Phases];
        readonly double[] _measured = new double[Phases];
        /// <summary>
        /// A value of -1 means no phase is running, which is the only time SetWeight takes effect.
        /// </summary>
        int _phase = -1;
        double _started;
        /// <summary>
        /// Highest fraction reported so far.
        /// </summary>
        float _last;

        public LoadProgress(Action<string, float> report, Func<double> now, string file)
        {
            _report = report;
            _now = now;
            _file = file;
            Array.Copy(DefaultMs, _weights, Phases);
        }

        public static string DefaultPath()
            => Path.Combine(Application.persistentDataPath, "loading-times.json");

        public void Begin()
        {
            // Reset to defaults first, so keys missing from the file keep their default weight.
            Array.Copy(DefaultMs, _weights, Phases);
            Array.Clear(_measured, 0, Phases);
            _phase = -1;
            _last = 0f;
            _extras.Clear();
            try
            {
                // A missing, unreadable or malformed file is ignored and the defaults stay in
                // place.
                if (_file != null && File.Exists(_file))
                    ReadWeights(File.ReadAllText(_file), _weights, _extras);
            }
            catch (Exception) { }
        }

        public void SetWeight(LoadPhase phase, double ms)
        {
            // Weights are locked once a phase has started, so the total cannot shift in the middle
            // of a load.
            if (_phase >= 0) return;
            if (ms > 0 && !double.IsInfinity(ms)) _weights[(int)phase] = ms;
        }

        public double Estimate(string key, double fallback)
            => _extras.TryGetValue(key, out var ms) ? ms : fallback;

        public void Remember(string key, double ms)
        {
            if (ms > 0 && !double.IsInfinity(ms)) _extras[key] = ms;
        }

        public void Update(LoadPhase phase, string label, float fraction = 0f)
        {
            int p = (int)phase;
            if (p != _phase)
            {
                // Changing phase records how long the previous phase took and starts timing the
                // new one.
                FinishPhase();
                _phase = p;
                _started = _now();
            }
            double cum = 0, total = 0;
            for (int i = 0; i < Phases; i++)
            {
                total += _weights[i];
                if (i < p) cum += _weights[i];
            }
            float f = Math.Max(0f, Math.Min(1f, fraction));
            // With the defaults (total 8500), Systems half done gives (500+1500+4000*0.5)/8500 ≈
            // 0.47. The value is capped at 0.995 so that only Complete reaches 1, and the Max
            // keeps it from dropping.
            _last = Math.Max(_last, (float)Math.Min(0.995, (cum + _weights[p] * f) / total));
            _report(label, _last);
        }

        public void Complete(string label)
        {
            FinishPhase();
            _phase = -1;
            try
            {
                if (_file != null)
                {
                    var w = new double[Phases];
                    for (int i = 0; i < Phases; i++)
                        w[i] = _measured[i] > 0 ? _measured[i] : _weights[i];
                    File.WriteAllText(_file, WriteWeights(w, _extras));
                }
            }
            catch (Exception) { }
            _last = 1f;
            _report(label, 1f);
        }

        public float Progress => _last;

        void FinishPhase()
        {
            // The measurement is at least 1 ms, so a saved weight stays positive and is accepted
            // when read back.
            if (_phase >= 0) _measured[_phase] = Math.Max(1, _now() - _started);
        }

        public static void ReadWeights(string json, double[] into)
            => ReadWeights(json, into, null);

        public static void ReadWeights(string json, double[] into, Dictionary<string, double> extras)
        {
            var r = new JsonReader();
            r.Reset(json);
            // Anything other than a JSON object leaves the weights unchanged.
            if (r.Peek() != JsonKind.Object || !r.BeginObject()) return;
            while (r.NextKey())
            {
                int match = -1;
                for (int i = 0; i < Phases; i++) if (r.KeyIs(Key(i))) match = i;
                if (match >= 0 && r.Peek() == JsonKind.Number)
                {
                    double ms = r.ReadNumber();
                    // Zero, negative and infinite values are rejected, so the phase keeps its
                    // previous weight.
                    if (ms > 0 && !double.IsInfinity(ms)) into[match] = ms;
                }
                else if (match < 0 && extras != null && r.Peek() == JsonKind.Number)
                {
                    string key = ExtraKeyFor(r);
                    double ms = r.ReadNumber();
                    if (key != null && ms > 0 && !double.IsInfinity(ms)) extras[key] = ms;
                }
                else r.Skip();
                // Parsing stops at the first error, but values already read are kept.
                if (r.Failed) return;
            }
        }

        static string ExtraKeyFor(JsonReader r)
        {
            foreach (var k in ExtraKeys) if (r.KeyIs(k)) return k;
            return null;
        }

        public static string WriteWeights(double[] weights)
            => WriteWeights(weights, null);

        public static string WriteWeights(double[] weights, Dictionary<string, double> extras)
        {
            var sb = new StringBuilder(128).Append('{');
            for (int i = 0; i < Phases; i++)
            {
                if (i > 0) sb.Append(',');
                // Written in the invariant "0.#" format, so 1523.46 becomes 1523.5 and a decimal
                // point is used in every locale.
                sb.Append('"').Append(Key(i)).Append("\":")
                    .Append(weights[i].ToString("0.#", CultureInfo.InvariantCulture));
            }
            if (extras != null)
                foreach (var k in ExtraKeys)
                    if (extras.TryGetValue(k, out var ms))
                        sb.Append(",\"").Append(k).Append("\":")
                            .Append(ms.ToString("0.#", CultureInfo.InvariantCulture));
            return sb.Append('}').ToString();
        }

        static string Key(int phase)
        {
            switch ((LoadPhase)phase)
            {
                case LoadPhase.Map: return "map";
                case LoadPhase.Scene: return "scene";
                case LoadPhase.Systems: return "systems";
                case LoadPhase.Props: return "props";
                // The default case covers Shaders and any index outside the enum.
                default: return "shaders";
            }
        }
    }
}
