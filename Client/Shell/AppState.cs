/*
 * Holds the client shell's whole UI state as one mutable class that is cloned with With before
 * each change, plus a lobby member record whose SameAs compares all eleven of its fields. Derived
 * properties answer session, host and pause questions from the stored fields.
 */
namespace Perimeter.Client.Shell
{
    public struct LobbyMember
    {
        public string Id;
        public string Name;
        public int Role;
        public bool Ready;
        public int ColorIndex;
        public bool Loaded;
        public int LoadPercent;
        public bool Connected;
        public string UnitModels;
        public string Loadout;
        public int TierWon;

        /// <summary>
        /// Two records are equal only when all eleven fields match, with strings compared by value.
        /// </summary>
        public bool SameAs(in LobbyMember o) =>
            Id == o.Id && Name == o.Name && Role == o.Role && Ready == o.Ready &&
            ColorIndex == o.ColorIndex && Loaded == o.Loaded && LoadPercent == o.LoadPercent &&
            Connected == o.Connected && UnitModels == o.UnitModels && Loadout == o.Loadout &&
            TierWon == o.TierWon;
    }

    // Everything the menu, lobby, HUD and overlays may read and change. A new copy per change.
    public sealed class AppState
    {
        public string Error = "";
        public AppScreen Screen;
        public MenuView View;
        public bool SettingsOpen;
        public string PlayerName = "";
        public string CodeInput = "";
        public string RoomCode = "";
        public string LocalId = "";
        public string HostId = "";
        /// <summary>
        /// Copies made by With share this array with the original, so a change must assign a new
        /// array rather than edit its elements in place.
        /// </summary>
        public LobbyMember[] Members = System.Array.Empty<LobbyMember>();
        public string HostVisibility = "public";
        public string RoomVisibility = "public";
        public double FirstWaveSeconds = 180;
        public int GeneratorCap = 12;
        public int FabricatorCap = 2;
        public int EngineerRatingCap = 20;
        public string EnemyFaction = "random";
        public bool Busy;
        public string PauseReason = "";
        public string PausedBy = "";
        public string Status = "";
        public string Tutorial = "";
        public double SectorSeed;
        public bool SectorPreparing;
        public AppScreen TechTreeReturn;
        public bool WaitingForPlayers;
        public ProfileData Profile;
        public bool ProfileOffline;
        public int ThreatTier;
        public int ThreatTierMax;
        public float LoadProgress;
        public string LoadLabel = "";
        public bool LeaveConfirm;
        public string LoadError = "";
        /// <summary>
        /// The tech tree counts as in-session only when it was opened from the game, as recorded in
        /// TechTreeReturn.
        /// </summary>
        public bool InSession => Screen == AppScreen.Game || Screen == AppScreen.Loading ||
                                 (Screen == AppScreen.TechTree && TechTreeReturn == AppScreen.Game);
        /// <summary>
        /// A non-empty LocalId is required, so two empty ids before joining a room do not make the
        /// client host.
        /// </summary>
        public bool IsHost => LocalId != "" && LocalId == HostId;
        public AppState With() => (AppState)MemberwiseClone();
        /// <summary>
        /// A positive ResumeCountdown keeps the game paused even after PauseReason has been
        /// cleared.
        /// </summary>
        public bool IsPaused => PauseReason != "" || ResumeCountdown > 0;
        public double ResumeCountdown;
        public bool Reconnecting;
        public bool ResumePrompt;
    }
}
