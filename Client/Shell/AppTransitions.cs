/*
 * Computes each app-shell state change as a function from one AppState to the next. A guard on the
 * current Screen decides whether a transition applies, and Modify clones the state and runs a
 * change on the clone. The screen moves from Menu to Lobby, or straight from a busy Menu, then to
 * Loading and Game, with the tech tree and settings as detours, and LeftRoom resets the room
 * fields to their defaults. The lambdas read the old state s for prior values and write only to
 * next.
 */
using System;

namespace Perimeter.Client.Shell
{
    // Pure app-shell transitions: each returns a changed copy or the state as it was.
    public static class AppTransitions
    {
        /// <summary>
        /// Changing the menu view clears Error, so an error shown on one view does not carry over
        /// to the next.
        /// </summary>
        public static AppState ShowView(AppState s, MenuView view)
        {
            var result = s.With();
            result.View = view;
            result.Error = "";
            return result;
        }

        /// <summary>
        /// Applies only from Menu or Game, and any other screen returns s unchanged. The screen it
        /// was opened from is kept in TechTreeReturn for CloseTechTree.
        /// </summary>
        public static AppState OpenTechTree(AppState s) =>
            s.Screen == AppScreen.Menu || s.Screen == AppScreen.Game ? Modify(s, next =>
            {
                next.TechTreeReturn = s.Screen;
                next.Screen = AppScreen.TechTree;
                next.Error = "";
            }) : s;

        public static AppState CloseTechTree(AppState s) =>
            s.Screen != AppScreen.TechTree ? s : Modify(s, next =>
            {
                // Any return screen other than Game lands on the menu's Home view.
                if (s.TechTreeReturn == AppScreen.Game) next.Screen = AppScreen.Game;
                else { next.Screen = AppScreen.Menu; next.View = MenuView.Home; }
            });

        /// <summary>
        /// Settings open and close on any screen, with no screen guard.
        /// </summary>
        public static AppState OpenSettings(AppState s) => Modify(s, next => next.SettingsOpen = true);

        public static AppState CloseSettings(AppState s) => Modify(s, next => next.SettingsOpen = false);

        public static AppState BeginConnect(AppState s) => Modify(s, next =>
        {
            next.Busy = true;
            next.Error = "";
        });

        /// <summary>
        /// Falls back to the menu, clears the Busy flag that BeginConnect set and drops any
        /// tutorial; a null message leaves no error shown.
        /// </summary>
        public static AppState ConnectFailed(AppState s, string message) => Modify(s, next =>
        {
            next.Screen = AppScreen.Menu;
            next.Busy = false;
            next.Error = message ?? "";
            next.Tutorial = "";
        });

        /// <summary>
        /// Null arguments become empty strings or an empty member array, so later reads need no
        /// null checks.
        /// </summary>
        public static AppState EnteredLobby(AppState s, string roomCode, string localId, string hostId, LobbyMember[] members) => Modify(s, next =>
        {
            next.Screen = AppScreen.Lobby;
            next.Busy = false;
            next.Error = "";
            next.RoomCode = roomCode ?? "";
            next.LocalId = localId ?? "";
            next.HostId = hostId ?? "";
            next.Members = members ?? Array.Empty<LobbyMember>();
        });

        public static AppState EnteredGame(AppState s)
        {
            // A connect started from the menu, with Busy still set by BeginConnect, may go to
            // loading without passing through the lobby.
            var startingDirectly = s.Screen == AppScreen.Menu && s.Busy;
            if (s.Screen != AppScreen.Lobby && !startingDirectly) return s;
            return Modify(s, next =>
            {
                next.Screen = AppScreen.Loading;
                next.Busy = false;
                next.Error = "";
                next.LoadLabel = "";
                next.LoadProgress = 0;
                next.LoadError = "";
                next.Status = "";
            });
        }

        public static AppState LoadStage(AppState s, string label, float progress)
        {
            if (s.Screen != AppScreen.Loading) return s;
            // Example: with LoadProgress at 0.6, a progress of 1.4 clamps to 1 and is stored; a
            // progress of 0.3 stays 0.3 after the clamp, so the stored 0.6 is kept.
            return Modify(s, next =>
            {
                next.LoadLabel = label ?? "";
                // The bar never moves backward.
                next.LoadProgress = Math.Max(s.LoadProgress, Math.Min(1, Math.Max(0, progress)));
            });
        }

        public static AppState LoadFinished(AppState s)
        {
            if (s.Screen != AppScreen.Loading) return s;
            return Modify(s, next =>
            {
                next.Screen = AppScreen.Game;
                // Progress is forced to full even if the last stage reported less.
                next.LoadProgress = 1;
            });
        }

        public static AppState LoadFailed(AppState s, string message)
        {
            if (s.Screen != AppScreen.Loading) return s;
            // The screen stays on Loading and only the error text changes, so later stage reports
            // still apply.
            return Modify(s, next => next.LoadError = message ?? "");
        }

        public static AppState ReturnedToLobby(AppState s)
        {
            // Applies only from Loading, Game or TechTree. Room code, ids, members and room
            // settings are kept, while pause, load and leave-confirm state are reset.
            if (s.Screen != AppScreen.Loading && s.Screen != AppScreen.Game && s.Screen != AppScreen.TechTree)
                return s;
            return Modify(s, next =>
            {
                next.Screen = AppScreen.Lobby;
                next.SettingsOpen = false;
                next.WaitingForPlayers = false;
                next.PauseReason = "";
                next.PausedBy = "";
                next.ResumeCountdown = 0;
                next.LoadLabel = "";
                next.LoadProgress = 0;
                next.LoadError = "";
                next.LeaveConfirm = false;
                next.Status = "";
            });
        }

        public static AppState LeftRoom(AppState s, string message = "")
        {
            // Applies from any screen and resets the room settings to the values the AppState
            // field initializers use. PlayerName, HostVisibility, Profile and CodeInput are left
            // as they were.
            return Modify(s, next =>
            {
                next.Screen = AppScreen.Menu;
                next.View = MenuView.Home;
                next.SettingsOpen = false;
                next.Busy = false;
                next.Error = message ?? "";
                next.Tutorial = "";
                next.RoomCode = "";
                next.LocalId = "";
                next.HostId = "";
                next.Members = Array.Empty<LobbyMember>();
                next.SectorSeed = 0;
                next.SectorPreparing = false;
                next.RoomVisibility = "public";
                next.FirstWaveSeconds = 180;
                next.GeneratorCap = 12;
                next.FabricatorCap = 2;
                next.EngineerRatingCap = 20;
                next.EnemyFaction = "random";
                next.WaitingForPlayers = false;
                next.PauseReason = "";
                next.PausedBy = "";
                next.ResumeCountdown = 0;
                next.Reconnecting = false;
                next.LoadLabel = "";
                next.LoadProgress = 0;
                next.LoadError = "";
                next.LeaveConfirm = false;
                next.Status = "";
            });
        }

        // Quitting asks for confirmation only inside a session, and only when the setting asks for it.
        public static bool ShouldGuardQuit(AppState s, bool confirmOnLeave) =>
            confirmOnLeave && s.InSession;

        /// <summary>
        /// The clone is made first and only the clone is changed, so the state passed in is left as
        /// it was.
        /// </summary>
        private static AppState Modify(AppState s, Action<AppState> change) => With(s, change);

        private static AppState With(AppState baseState, Action<AppState> change)
        {
            var next = baseState.With();
            change(next);
            return next;
        }
    }
}
