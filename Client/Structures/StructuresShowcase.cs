using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// The structures harness, -structuresShowcase folder: once the world holds structures and has
    /// run ten seconds, one screenshot of the current view and one log line (entities, pools,
    /// instances, wrecks), then the player quits.
    /// </summary>
    internal sealed class StructuresShowcase : IFrameSystem
    {
        const float SettleS = 10f;
        readonly StructureSystem _system;
        readonly string _folder;
        float _clock;
        bool _done;

        StructuresShowcase(StructureSystem system, string folder) { _system = system; _folder = folder; }

        public int Order => 951; public string Stage => "overlays";

        public static void RegisterIfAsked(StructureSystem system)
        {
            var args = System.Environment.GetCommandLineArgs();
            // As with -structuresShot, a trailing flag with no folder is ignored.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-structuresShowcase") {
                    FrameSystems.Register(new StructuresShowcase(system, args[i + 1]));
                    return;
                }
        }

        public void Init() => System.IO.Directory.CreateDirectory(_folder);

        public void Shutdown() { }

        public void Frame(float dt)
        {
            _clock += dt;
            if (_done || _clock < SettleS || World.Entities.Count == 0) return;
            _done = true;
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(_folder, "structures-showcase.png"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(_folder, "structures-showcase.txt"),
                "entities=" + World.Entities.Count + " structurePools=" + PoolRegistry.LastCalls +
                " structureInstances=" + PoolRegistry.LastInstances + " wrecks=" + _system.WreckCount +
                System.Environment.NewLine + StructureTimings.Take());
            Application.Quit();
        }
    }
}
