using System;
using Perimeter.Client.Packed;
using Perimeter.Protocol;

namespace Perimeter.Client
{
    /// <summary>
    /// The chapter the session names right now, parsed once.
    ///
    /// One static: the overlay reads the step and the engine reads the signal
    /// set, so the two agree on what the session says at any instant.
    ///
    /// Read only while a tutorial opening runs.
    /// </summary>
    public static class TutorialFeed
    {
        /// <summary>The events a step's <c>ack</c> may name.</summary>
        public const string AckPan = "pan";
        public const string AckZoom = "zoom";
        public const string AckRotate = "rotate";
        public const string AckPowerOverlay = "powerOverlay";
        public const string AckPing = "ping";

        /// <summary>The overlay's button; always present, useful on every step.</summary>
        public const string AckContinue = "continue";

        /// <summary>The current step, or <c>null</c> outside a tutorial.</summary>
        public static TutorialView View { get; private set; }

        /// <summary>Bumped whenever the view or chapter changes; readers re-read.</summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Bumped when a new step begins; the sent set is cleared then, so a
        /// signal given in one step is not carried into the next.
        /// </summary>
        public static int StepVersion { get; private set; }

        /// <summary>Raised with the new step when one begins.</summary>
        public static event Action<TutorialView> StepStarted;

        /// <summary>
        /// Active follows the chapter, not the view, so a chapter whose step JSON cannot be read
        /// still counts as active.
        /// </summary>
        public static bool Active => Chapter != "";

        /// <summary>The chapter name, or <c>""</c> outside one.</summary>
        public static string Chapter { get; private set; } = "";

        private static readonly System.Collections.Generic.HashSet<string> Sent = new System.Collections.Generic.HashSet<string>();
        private static int _polledFrame = -1;
        private static string _json = "";

        /// <summary>Reads the session at most once per frame.</summary>
        public static void Poll()
        {
            // Several readers may call Poll in one frame; only the first reads the session.
            if (_polledFrame == UnityEngine.Time.frameCount) return;
            _polledFrame = UnityEngine.Time.frameCount;
            Apply(GameSession.Current?.State);
        }

        public static void Apply(GameState state)
        {
            var session = state?.session;
            // A missing session reads as no chapter and no step, so leaving a session clears both
            // through the same path.
            string chapter = session?.tutorialChapter ?? "";
            string json = session?.tutorial ?? "";

            // A chapter change bumps Version even when the step JSON is unchanged.
            if (chapter != Chapter)
            {
                Chapter = chapter;
                Version++;
            }

            if (json == _json) return;
            // The string is stored before parsing, so an unreadable one is not reparsed on every
            // later poll.
            _json = json;

            var view = TutorialView.Parse(json);
            if (json != "" && view == null) return; // unreadable; keep the last view
            var prev = View;
            View = view;
            Version++;
            // An empty JSON clears View but starts no step and raises no event.
            if (view == null) return;

            // A changed step, or a changed lesson, starts the step fresh.
            if (prev == null || prev.StepIndex != view.StepIndex || prev.Chapter != view.Chapter)
            {
                // Sent is cleared before StepStarted is raised, so handlers already see a fresh
                // step.
                Sent.Clear();
                StepVersion++;
                StepStarted?.Invoke(view);
            }
        }

        /// <summary>Whether this signal was already sent this step.</summary>
        public static bool WasSent(string ackEvent) => Sent.Contains(ackEvent);

        /// <summary>
        /// Whether the step's signal has been given at all this step: either the
        /// step already shows it acknowledged, or the client sent it itself.
        /// </summary>
        public static bool IsDone(string ackEvent)
            => View != null && (View.Acked(ackEvent) || Sent.Contains(ackEvent));

        /// <summary>
        /// Whether the step asks for this signal and it has not yet happened.
        /// False when the step names none or is complete.
        /// </summary>
        public static bool NeedsAck(string ackEvent)
        {
            var v = View;
            return v != null && !v.Complete
                && v.Asks(ackEvent) && !v.Acked(ackEvent) && !Sent.Contains(ackEvent);
        }

        public static void MarkSent(string ackEvent)
        {
            // Only the first mark of a signal bumps Version; repeats change nothing.
            if (Sent.Add(ackEvent)) Version++;
        }

        public static void Reset()
        {
            Sent.Clear();
            _json = "";
            Chapter = "";
            View = null;
            // The frame guard is dropped so a Poll later in this same frame reads the session
            // again.
            _polledFrame = -1;
            Version++;
        }
    }
}
