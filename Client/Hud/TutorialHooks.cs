using System;

namespace Perimeter.Client.Hud
{
    /// <summary>Tutorial hooks the campaign side wires in, so the HUD can start, exit and complete
    /// tutorials. Cleared on play-mode start.</summary>
    public static class TutorialHooks
    {
        /// <summary>Start(chapter, section): starts the tutorial at that chapter and section.</summary>
        public static Action<string, string> Start;

        /// <summary>Exits the active tutorial.</summary>
        public static Action Exit;

        /// <summary>Marks a chapter complete.</summary>
        public static Action<string> Complete;

        /// <summary>The chapter that follows a completed one: "commander" after "builder",
        /// otherwise "builder". Pure.</summary>
        public static string NextChapter(string chapter)
        {
            // Any chapter other than "builder", including null, leads to "builder".
            return chapter == "builder"
                ? "commander" : "builder";
        }

        /// <summary>
        /// Static fields outlive a play session when domain reload is off, so the hooks are nulled
        /// before scenes load. This keeps stale delegates from a previous session from firing.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(
            UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay()
        {
            Start = null;
            Exit = null;
            Complete = null;
        }
    }
}
