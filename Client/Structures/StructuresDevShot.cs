/*
 * Registered only when the command line carries -structuresShot followed by a folder, it waits
 * until the world holds at least 1000 entities and the clock passes 25 seconds, then moves the
 * camera through a fixed list of stations. At each station it lets the view settle, captures one
 * screenshot and appends a perf line. After the last station it writes the collected log to the
 * folder and quits the application.
 */
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// Coverage screenshots, -structuresShot folder: the
    /// gate waits for a 1000-entity map, holds it, and shots at the HQ,
    /// one base, two bases and the zoomed-out world — the geometry's
    /// screenshots, each with its perf line.
    /// </summary>
    internal sealed class StructuresDevShot : IFrameSystem
    {
        /// <summary>
        /// Icons is null for the first three stations and is passed to the camera rig's
        /// StrategicIconOverride as it is.
        /// </summary>
        struct Station { public string Id; public float X, Z, ViewHeight; public bool? Icons; }
        static readonly Station[] Stations =
        {
            new Station { Id = "1-hq", X = 256.5f, Z = 256.5f, ViewHeight = 32f },
            new Station { Id = "2-one-base", X = 212.5f, Z = 210.5f, ViewHeight = 48f },
            new Station { Id = "3-two-bases", X = 258.5f, Z = 210.5f, ViewHeight = 90f },
            new Station { Id = "4-zoomed-out", X = 256.5f, Z = 256.5f, ViewHeight = 307.2f, Icons = false },
            new Station { Id = "5-zoomed-out-icons", X = 256.5f, Z = 256.5f, ViewHeight = 307.2f, Icons = true },
        };

        string _folder;
        /// <summary>
        /// _station stays -1 until the entity and clock thresholds are met; _stationStart is the
        /// _clock value when the current station began, and _shot limits the capture to one per
        /// station.
        /// </summary>
        int _station = -1;
        float _clock, _stationStart;
        bool _shot;
        readonly StringBuilder _log = new StringBuilder();
        Unity.Profiling.ProfilerRecorder _draws, _tris;

        public int Order => 950; public string Stage => "overlays";

        public static void RegisterIfAsked()
        {
            var args = System.Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so a trailing -structuresShot with no folder
            // after it is ignored; only the first occurrence registers.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-structuresShot") {
                    FrameSystems.Register(new StructuresDevShot { _folder = args[i + 1] });
                    return;
                }
        }

        public void Init()
        {
            System.IO.Directory.CreateDirectory(_folder);
            _draws = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "Draw Calls Count");
            _tris = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "Triangles Count");
        }

        public void Shutdown() { _draws.Dispose(); _tris.Dispose(); }

        public void Frame(float dt)
        {
            _clock += dt;
            if (CameraRig.Active == null) return;
            if (_station < 0) {
                if (World.Entities.Count < 1000 || _clock < 25f) return; // HQ has booted, terrain has uploaded
                Next();
                return;
            }
            float age = _clock - _stationStart;
            // Age is measured from each station's own start. With the earliest possible start at
            // clock 25, the capture fires just after 29 and the next station begins just after 31.
            if (!_shot && age > 4f) {
                var s = Stations[_station];
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(_folder, "station-" + s.Id + ".png"));
                // Everything this station's single frame submitted and rendered
                // (after the first settled frame, so setup's atlas uploads and
                // build-time batches are out — the coverage gate).
                _log.AppendLine(s.Id + ": entities=" + World.Entities.Count +
                    " structurePools=" + PoolRegistry.LastCalls + " structureInstances=" + PoolRegistry.LastInstances +
                    " drawCalls=" + _draws.LastValue + " triangles=" + _tris.LastValue + " icons=" + World.StrategicIcons +
                    " dt=" + dt.ToString("0.0000") + " hpBars=" + PoolRegistry.LastCountOf("HpBarFill"));
                _log.AppendLine(StructureTimings.Take());
                _log.Append(PoolRegistry.Breakdown(12));
                _shot = true;
            }
            if (age > 6f) Next();
        }

        void Next()
        {
            _station++;
            if (_station >= Stations.Length) {
                System.IO.File.WriteAllText(System.IO.Path.Combine(_folder, "structures-shot.txt"), _log.ToString());
                Application.Quit();
                // Clamping keeps Stations[_station] in range for any frame that runs before the
                // quit takes effect.
                _station = Stations.Length - 1;
                return;
            }
            var s = Stations[_station];
            CameraRig.Active.StrategicIconOverride = s.Icons;
            CameraRig.Active.SetView(s.X, s.Z, s.ViewHeight, 0f);
            _stationStart = _clock;
            _shot = false;
            // Clearing the timings here means the Take at capture time averages only the frames
            // since this station's view was set.
            StructureTimings.Take(); // drop anything from before the station's view settled
        }
    }
}
