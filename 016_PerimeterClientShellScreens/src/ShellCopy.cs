using Perimeter.Client.Input;

namespace Perimeter.Client.Hud
{
    // The shell screens' counted and formatted texts.
    public static partial class Copy
    {
        public static string CreditsMeta(int build, string commit)
        {
            return (build > 0 ? "Build " + CdN(build) + (string.IsNullOrEmpty(commit) ? "" : " · " + commit) : "Development build")
                + " · " + CreditsOwner;
        }

        public static string DisconnectedCode(int code) { return "Disconnected from the room (code " + CdN(code) + ")."; }

        // Join screen.
        public static string JoinCodeNote(int length) { return "Ask the host for the " + CdN(length) + "-character code shown in their lobby."; }
        public static string JoinCodeRemaining(int left) { return left == 0 ? JoinCodeComplete : CdN(left) + (left == 1 ? " character left" : " characters left"); }
        public static string JoinSessionCount(int count) { return count == 1 ? "1 session" : CdN(count) + " sessions"; }
        public static string JoinSeed(double seed) { return LobbySeed + " " + LoadSeedValue(seed); }
        public static string JoinOperators(int players, int max) { return CdN(players) + " / " + CdN(max); }
        public static string JoinStatusWave(int wave) { return "Wave " + CdN(wave); }

        // Lobby screen.
        public static string LobbyCount(int seated, int seats) { return CdN(seated) + " / " + CdN(seats); }
        public static string LobbyOperatorCount(int count) { return count == 1 ? "1 player" : CdN(count) + " players"; }
        public static string LobbyGridSize(int tiles) { return CdN(tiles) + " × " + CdN(tiles); }
        public static string LobbyEarlier(int seconds) { return CdN(seconds) + " s earlier"; }
        public static string LobbyLater(int seconds) { return CdN(seconds) + " s later"; }
        public static string LobbyMinutes(double seconds)
        {
            int total = (int)System.Math.Round(seconds);
            return CdN(total / 60) + ":" + (total % 60).ToString("00", Inv);
        }
        public static string LobbyCapLess(string cap) { return "Lower the " + cap + " cap"; }
        public static string LobbyCapMore(string cap) { return "Raise the " + cap + " cap"; }
        public static string LobbyCapHint(string cap, int value) { return value == 0 ? cap + ": " + LobbyUnlimited : cap + ": at most " + CdN(value) + " per player"; }
        public static string LobbyOpenListed(string code) { return "Listed in the session browser · code " + code; }
        public static string LobbyOpenWaiting(string code) { return "Share the join code " + code + " to fill this seat"; }
        public static string LobbyUnassigned(int count) { return count == 1 ? "1 player has no role" : CdN(count) + " players have no role"; }
        public static string LobbyNotReadyCount(int count) { return count == 1 ? "1 player not ready" : CdN(count) + " players not ready"; }

        public static string EnemyFactionName(string faction)
        {
            switch (faction)
            {
                case "weave": return "The Weave";
                case "foundry": return "The Foundry";
                default: return "Random";
            }
        }

        public static string EnemyFactionHint(string faction)
        {
            return faction == "weave" || faction == "foundry"
                ? EnemyFactionName(faction) + " sends every wave of this game."
                : "Random picks an army for each wave.";
        }

        // Loading screen.
        public static string LoadSeedValue(double seed) { return seed == 0d ? "--" : seed.ToString("0", Inv); }
        public static string LoadWaitingCount(int loaded, int total) { return CdN(loaded) + " of " + CdN(total) + " loaded"; }
        public static string LoadMemberPercent(int percent) { return Percent(percent); }

        // Customization.
        public static string CustomCount(int models) { return models == 1 ? "1 model" : CdN(models) + " models"; }
        public static string CustomFraction(int part, int whole) { return CdN(part) + " of " + CdN(whole); }
        public static string CustomModelOf(int index, int count) { return CustomModel + " " + CustomFraction(index + 1, count); }

        // Settings.
        public static string FrameCap(int hz) { return hz <= 0 ? SettingsUncapped : CdN(hz); }
        public static string Level(int value) { return CdN(value); }
        public static string Resolution(int width, int height) { return width <= 0 || height <= 0 ? SettingsResolutionDesktop : CdN(width) + " × " + CdN(height); }
        public static string SettingsStatusLineNote(string key) { return "What the status line at the top of the game shows. " + key + " cycles it in game."; }
        public static string SettingsKeyTip(string defaultKey) { return "Click, then press the new key. Default: " + (defaultKey.Length > 0 ? defaultKey : SettingsKeyNone) + "."; }
        public static string SettingsKeyResetTip(string defaultKey) { return "Back to " + (defaultKey.Length > 0 ? defaultKey : SettingsKeyNone); }
        public static string SettingsKeyTaken(string key, string holder) { return key + " is taken by " + holder + "."; }
        public static string SettingsKeySwapped(string other, string key) { return other + " moved to " + (key.Length > 0 ? key : SettingsKeyNone) + "."; }

        /// <summary>The name of a rebindable action, by its key entry id.</summary>
        public static string KeyActionName(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            if (id.StartsWith("Hotkeys/Group", System.StringComparison.Ordinal)) return "Control group " + id.Substring(13);
            int command = System.Array.IndexOf(PerimeterActions.CommandActionNames, id.Substring(id.IndexOf('/') + 1));
            if (command >= 0 && command < GridCommandNames.Length) return GridCommandNames[command];
            switch (id)
            {
                case "Camera/Pan/up": return "Pan up";
                case "Camera/Pan/down": return "Pan down";
                case "Camera/Pan/left": return "Pan left";
                case "Camera/Pan/right": return "Pan right";
                case "Camera/RotateLeft": return "Rotate left";
                case "Camera/RotateRight": return "Rotate right";
                case "Hotkeys/CycleGroup": return "Next control group";
                case "Hotkeys/IdleEngineer": return "Idle engineer";
                case "Hotkeys/SelectArmy": return "Select army";
                case "Hotkeys/Rotate": return "Rotate building";
                case "Hotkeys/Demolish": return "Demolish";
                case "Hotkeys/PowerOverlay": return "Power grid";
                case "Hotkeys/Upgrades": return "Upgrades";
                case "Hotkeys/StatusLine": return "Status line";
                case "Ui/Settings": return SettingsTitle;
                default: return id.Substring(id.LastIndexOf('/') + 1);
            }
        }
    }
}
