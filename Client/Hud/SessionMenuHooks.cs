using System;
using UnityEngine;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// Actions the session menu invokes, wired by whoever owns them. They are
    /// cleared on subsystem registration so nothing survives between play
    /// sessions.
    /// </summary>
    public static class SessionMenuHooks
    {
        public static Action LeaveSession;
        public static Action QuitToDesktop;
        public static Action OpenSettings;
        public static Action OpenTechTree;
        public static Action OpenControls;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay()
        {
            // With domain reload disabled, static fields keep their values between play sessions,
            // which is why each hook is nulled here.
            LeaveSession = null;
            QuitToDesktop = null;
            OpenSettings = null;
            OpenTechTree = null;
            OpenControls = null;
        }
    }
}
