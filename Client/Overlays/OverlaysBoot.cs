/*
 * Builds a fixed list of overlays before the first scene loads and registers two frame systems
 * that walk it. The system at order 650 loads shared icons and models, initialises every overlay
 * and hands each one per-frame snapshot; the system at order 1210 asks each overlay to submit its
 * meshes and sums the resulting draw calls. List order is the order in which Init, Frame and
 * Submit run, while Shutdown walks the list backwards. Each per-overlay call is wrapped, so an
 * exception in one overlay is logged and the remaining overlays still run.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Game;
using UnityEngine;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// Registers every overlay and two frame systems: one drives every overlay's
    /// Frame, a later one submits their meshes.
    /// </summary>
    public static class OverlaysBoot
    {
        /// <summary>
        /// Shared by both frame systems, which read it by index; its order is the run order of
        /// every overlay callback.
        /// </summary>
        internal static readonly List<IOverlay> All = new List<IOverlay>();

        /// <summary>How many overlay batch submissions the last frame made.</summary>
        public static int LastCalls { get; internal set; }

        /// <summary>The status glyph layer.</summary>
        public static StatusGlyphs Glyphs { get; private set; }

        /// <summary>The ping mark layer.</summary>
        public static PingMarks Pings { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Clearing first means a second call to Register rebuilds the list instead of adding
            // every overlay twice.
            All.Clear();
            All.Add(new CoverageOverlays());
            All.Add(new PlacementHighlight());
            All.Add(new RouteTargetHighlight());
            All.Add(new MeteorMarks());
            All.Add(new SelectionRanges());
            All.Add(new PortArrows());
            All.Add(new DockMarks());
            All.Add(new GhostOverlay());
            All.Add(new TilePress());
            All.Add(new ActionLines());
            All.Add(new OverchargeAim());
            All.Add(new RouteLines());
            // The status glyph and ping layers are kept in properties as well as in the list, so
            // outside code can reach those two instances directly.
            Glyphs = new StatusGlyphs();
            All.Add(Glyphs);
            All.Add(new PowerWarnings());
            Pings = new PingMarks();
            All.Add(Pings);
            All.Add(new TutorialMarks());
            All.Add(new IconBlips());
            All.Add(new HoverOutline());
            All.Add(new SelectionBrackets());
            FrameSystems.Register(new OverlayFrameSystem());
            FrameSystems.Register(new OverlayUploadSystem());
        }
    }

    internal sealed class OverlayFrameSystem : IFrameSystem
    {
        public int Order => 650;
        public string Stage => "overlays";

        public void Init()
        {
            // Icons and models are loaded before any overlay's Init runs.
            Icons.Load();
            ModelLibrary.Load();
            for (int i = 0; i < OverlaysBoot.All.Count; i++)
            {
                try
                {
                    OverlaysBoot.All[i].Init();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public void Frame(float dt)
        {
            Camera camera = World.Camera;
            // Without a camera or a map, no overlay's Frame runs this tick; the upload system
            // still submits whenever a camera exists, so meshes keep whatever the last built frame
            // put in them.
            if (camera == null || World.Map == null)
            {
                return;
            }

            // One snapshot is built per frame and passed to every overlay; LocalPlayer falls back
            // to an empty string, so it is never null.
            OverlayFrame frame = new OverlayFrame
            {
                Dt = dt,
                NowMs = Clock.NowMs,
                State = GameCore.State,
                CameraRotation = camera.transform.rotation,
                WorldPerPixel = OverlayDraw.WorldPerPixel,
                IconMode = World.StrategicIcons,
                LocalPlayer = World.SessionId ?? "",
            };
            for (int i = 0; i < OverlaysBoot.All.Count; i++)
            {
                try
                {
                    OverlaysBoot.All[i].Frame(frame);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public void Shutdown()
        {
            // Overlays shut down in reverse registration order.
            for (int i = OverlaysBoot.All.Count - 1; i >= 0; i--)
            {
                try
                {
                    OverlaysBoot.All[i].Shutdown();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            // Released only after every overlay has shut down.
            GroundLattice.Release();
        }
    }

    internal sealed class OverlayUploadSystem : IFrameSystem
    {
        public int Order => 1210;
        public string Stage => "uploads";
        public void Init() { }

        public void Frame(float dt)
        {
            Camera camera = World.Camera;
            if (camera == null)
            {
                return;
            }

            // An overlay whose Submit throws adds nothing to the count.
            int calls = 0;
            for (int i = 0; i < OverlaysBoot.All.Count; i++)
            {
                try
                {
                    calls += OverlaysBoot.All[i].Submit(camera);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            OverlaysBoot.LastCalls = calls;
        }

        public void Shutdown() { }
    }
}
