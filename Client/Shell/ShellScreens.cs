using System;

namespace Perimeter.Client.Shell
{
    // <summary>Provider registration for the shell's slot layers (this repo's rule: the game assembly never references a UI or
    // game library directly — the provider seam is the one place a library reaches the shell, exactly like IGameScene).</summary>
    public static class ShellScreens
    {
        // The lowest priority; any registration at or above it replaces a placeholder.
        public const int PlaceholderPriority = 0;

        // A registration replaces an earlier one unless the earlier one has a higher priority, so the order in which the
        // registering components run does not matter.
        public static void Register(ShellSlot slot, Func<IShellScreen> factory, int priority)
        {
            var i = (int)slot;
            // On equal priority the later registration wins. A null factory always yields to the
            // first registration, whatever its priority.
            if (Factories[i] != null && Priorities[i] > priority)
            {
                return; // the more specific registration already won this slot
            }
            Factories[i] = factory;
            Priorities[i] = priority;
        }

        public static IShellScreen Create(ShellSlot slot)
        {
            // Null when nothing is registered for the slot.
            return Factories[(int)slot]?.Invoke();
        }

        // ---- visibility ----

        public static bool Shows(ShellSlot slot, AppState s)
        {
            switch (slot)
            {
                case ShellSlot.Home:
                    // The resume prompt hides Home and Join, but not Credits.
                    return s.Screen == AppScreen.Menu && s.View == MenuView.Home && !s.ResumePrompt;
                case ShellSlot.Join:
                    return s.Screen == AppScreen.Menu && s.View == MenuView.Join && !s.ResumePrompt;
                case ShellSlot.Credits:
                    return s.Screen == AppScreen.Menu && s.View == MenuView.Credits;
                // "" separates the room lobby from the tutorial's private lobby, which has its own slot below.
                case ShellSlot.Lobby:
                    return s.Screen == AppScreen.Lobby && s.Tutorial == "";
                // Up on the menu's Tutorial view (when not resuming) and while the tutorial's own lobby is open.
                case ShellSlot.Tutorial:
                    return (s.Screen == AppScreen.Menu && s.View == MenuView.Tutorial && !s.ResumePrompt)
                           || (s.Screen == AppScreen.Lobby && s.Tutorial != "");
                case ShellSlot.Loading:
                    return s.Screen == AppScreen.Loading;
                case ShellSlot.Settings:
                    return s.SettingsOpen;
                case ShellSlot.ResumePrompt:
                    return s.ResumePrompt;
                case ShellSlot.Reconnecting:
                    // Only shown over the lobby or a running session, never over the plain menu.
                    return s.Reconnecting && (s.Screen == AppScreen.Lobby || s.InSession);
                case ShellSlot.LeaveConfirm:
                    return s.LeaveConfirm;
                case ShellSlot.TechTree:
                    return s.Screen == AppScreen.TechTree;
                default:
                    // A slot not listed here is never shown.
                    return false;
            }
        }

        /// <summary>
        /// Slots index these arrays by their enum value. Values must run from 0 to the count minus
        /// one.
        /// </summary>
        static readonly int SlotCount = Enum.GetValues(typeof(ShellSlot)).Length;
        static readonly Func<IShellScreen>[] Factories = new Func<IShellScreen>[SlotCount];
        static readonly int[] Priorities = new int[SlotCount];
    }
}
