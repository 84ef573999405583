/*
 * When the game is started with -tutorialShots <dir>, this registers a frame system that captures
 * one screenshot per tutorial step into that directory. Each frame it builds a key from the
 * tutorial view. When the key changes, it logs the step and ghost validations, optionally selects
 * a marked entity, and schedules a capture DelaySeconds later. After the capture it can restart
 * the section once, send a continue ack, and schedule a quit. QuitApp and Restart are static
 * delegates that can be replaced from outside, and Restart does nothing by default.
 */
namespace Perimeter.Client.Game
{
    using System;
    using System.Globalization;
    using System.IO;
    using Perimeter.Client.Packed;
    using Perimeter.Protocol;
    using UnityEngine;

    /// `-tutorialShots <dir>` camera passes. Cameras live upstairs, so this lives here
    /// beside TutorialDirector: one shot per tutorial step.
    public sealed class TutorialShots : IFrameSystem
    {
        /// <summary>
        /// The delay is measured against Time.unscaledTime, so a zero timeScale does not hold back
        /// the capture.
        /// </summary>
        const float DelaySeconds = 2.4f;

        /// <summary>
        /// Because this is static, it persists across instances. Once set, it blocks a second
        /// restart and adds the "restarted-" prefix to all later file names.
        /// </summary>
        static bool _restarted;

        /// Bridge injects these: quitting and restart are shell acts, not Core domain.
        public static Action QuitApp = () => Application.Quit();
        public static Action<string, string> Restart = (chapter, section) => { };

        readonly string _dir;
        readonly bool _quit;
        readonly bool _continue;
        readonly bool _restart;
        float _at;
        /// <summary>
        /// A value of -1 means no quit is scheduled, and the quit check only fires when the value
        /// is above zero.
        /// </summary>
        float _quitAt = -1f;
        string _key = "";
        /// <summary>
        /// This holds the key that is waiting for its screenshot, and an empty string means nothing
        /// is pending.
        /// </summary>
        string _pending = "";

        public int Order { get { return 53; } }
        public string Stage { get { return "game"; } }

        public static string DirFromArgs(string[] args)
        {
            int i = Array.IndexOf(args, "-tutorialShots");
            // Returns an empty string when the flag is absent or is the last argument. For
            // example, ["-tutorialShots","out"] gives "out", but ["-tutorialShots"] gives "".
            return i < 0 || i + 1 >= args.Length ? "" : args[i + 1];
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            string dir = DirFromArgs(System.Environment.GetCommandLineArgs());
            // Without a directory the system is never registered, so the other tutorial flags have
            // no effect on their own.
            if (dir == "") return;

            Directory.CreateDirectory(dir);
            bool quit = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-tutorialShotsQuit") >= 0;
            bool pressContinue = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-tutorialContinue") >= 0;
            bool restart = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-tutorialRestart") >= 0;
            bool select = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-tutorialSelect") >= 0;
            FrameSystems.Register(new TutorialShots(dir, quit, pressContinue, restart, select));
        }

        TutorialShots(string dir, bool quit, bool pressContinue, bool restart, bool select)
        {
            _select = select;
            _dir = dir;
            _quit = quit;
            _continue = pressContinue;
            _restart = restart;
        }

        public void Init()
        {
            _key = "";
            _pending = "";
        }

        public void Frame(float dt)
        {
            TutorialView view = TutorialFeed.View;
            // Uses the same injected InGame check as TutorialDirector, so no shots are taken
            // outside the tutorial room.
            if (view != null && TutorialDirector.InGame())
            {
                // For example, chapter "intro", StepIndex 3 and StepId "build" give
                // "intro-03-build". A completed view adds "-complete", so completion gets its own
                // shot.
                string key = view.Chapter + "-" +
                    view.StepIndex.ToString("00", CultureInfo.InvariantCulture) + "-" + view.StepId +
                    (view.Complete ? "-complete" : "");
                if (key != _key)
                {
                    _key = key;
                    _pending = key;
                    // A step change cancels any scheduled quit, so the new step is captured before
                    // the app can exit.
                    _quitAt = -1f;
                    // Each change overwrites _pending and moves the deadline back, so when steps
                    // advance quickly only the latest one is captured.
                    _at = Time.unscaledTime + DelaySeconds;
                    Debug.Log("[tutorial] " + view.Chapter + " step " +
                        (view.StepIndex + 1) + "/" + view.StepCount + " " + view.StepId + " " +
                        "section " + view.Section + " markers " + view.Markers.Count +
                        " counters " + view.Counters.Count + " " +
                        "ack " + string.Join(",", view.Ack) + " allowed " + view.Allowed.Count +
                        " focus " + view.HasFocus + " " +
                        "complete " + view.Complete + " map " + World.Map?.Type);

                    LogGhosts(view);
                    if (_select) SelectMarked(view);
                }
            }

            if (_pending != "" && Time.unscaledTime >= _at)
            {
                // The file name is the pending key plus ".png", with the "restarted-" prefix added
                // after a restart.
                string path = Path.Combine(_dir, (_restarted ? "restarted-" : "") + _pending + ".png");
                ScreenCapture.CaptureScreenshot(path);
                Debug.Log("[tutorial] shot " + path);
                _pending = "";

                // The restart runs at most once per process and only after a capture. Returning
                // early skips the continue ack and the quit scheduling for this frame.
                if (_restart && !_restarted && view != null)
                {
                    _restarted = true;
                    Debug.Log("[tutorial] restart section " + view.Section);
                    Restart(view.Chapter, view.Section);
                    return;
                }

                // Only with -tutorialContinue and an incomplete view. Ack returns false when the
                // event is not needed or has already been sent.
                bool sent = _continue && view != null && !view.Complete &&
                    TutorialDirector.Ack("continue");
                // The app waits 10 s after a sent ack and 1 s otherwise. If a new step arrives in
                // that time, its key change resets _quitAt and takes priority.
                if (_quit) _quitAt = Time.unscaledTime + (sent ? 10f : 1f);
            }

            if (_quitAt > 0f && Time.unscaledTime >= _quitAt)
            {
                // The timer is cleared before calling QuitApp, so the quit fires only once.
                _quitAt = -1f;
                QuitApp();
            }
        }

        /// Lets a capture pass prove the inspect-a-unit sequence end to end: selecting
        /// the marked unit opens the same panel a player click would.
        readonly bool _select;

        /// <summary>
        /// Selects only the first marker that has an entity id, and markers without one are
        /// skipped.
        /// </summary>
        static void SelectMarked(TutorialView view)
        {
            for (int i = 0; i < view.Markers.Count; i++)
            {
                Perimeter.Client.Packed.TutorialMarker marker = view.Markers[i];
                if (!marker.HasEntityId) continue;
                GameCore.Controller?.SelectEntity(marker.EntityId);
                Debug.Log("[tutorial] selected " + marker.EntityId);
                return;
            }
        }

        /// Proves the consequence chain end to end: what the ghost validates on is what a
        /// real click would send, so a stuck "fails" step is provable from the log alone.
        static void LogGhosts(TutorialView view)
        {
            PlacementSessionFeed feed = GameBuild.Feed;
            // Ghost validations are logged only while a placement session feed exists and is
            // active.
            if (feed == null || !feed.Active) return;
            for (int i = 0; i < view.Markers.Count; i++)
            {
                Perimeter.Client.Packed.TutorialMarker marker = view.Markers[i];
                // Only Ghost markers that carry a structure type are validated, and the verdict is
                // logged as a raw int.
                if (marker.Kind != Perimeter.Client.Packed.TutorialMarkerKind.Ghost || !marker.HasStructureType) continue;
                int verdict = feed.Client.Validate(marker.StructureType, (int)marker.X, (int)marker.Y, (int)marker.Rot);
                Debug.Log("[tutorial] ghost " + marker.StructureType + " at " + marker.X + "," +
                    marker.Y + " rot " + marker.Rot + " validate " + verdict);
            }
        }

        /// <summary>
        /// Clears the step tracking, the same way Init does.
        /// </summary>
        public void Shutdown()
        {
            _key = "";
            _pending = "";
        }
    }
}
