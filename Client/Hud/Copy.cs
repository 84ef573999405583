/*
 * Holds the English text that the client's HUD, menus, lobby and shell screens draw, as public
 * string constants grouped by the panel that uses them, plus a short table of join-failure close
 * codes. Nearly every member is const, so the C# compiler copies its value into each place that
 * reads it, and an edited string reaches only code rebuilt against the change. The two static
 * readonly arrays are built once, when the class is first used, and every reader shares that same
 * array instance. No member depends on culture or runtime state, so every read returns the same
 * text.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// Every English string the Perimeter HUD and menu layer draws, gathered in one place so a
    /// translation has a single seam.
    /// </summary>
    public static partial class Copy
    {
        // Credits panel.
        public const string CreditsEyebrow = "Credits";
        /// <summary>
        /// Each credit heading is its own constant, so one can be reworded or translated without
        /// touching the others.
        /// </summary>
        public const string CreditsDesignAndCode = "Design & code";
        public const string CreditsArtAndAudio = "Art & audio";
        public const string CreditsBuiltWith = "Built with";
        public const string CreditsThanks = "Thanks";
        /// <summary>
        /// The thanks line is plain text with no links or markup, so the panel shows it exactly as
        /// written.
        /// </summary>
        public const string CreditsThanksText = "Inspired by Factorio and Supreme Commander.";
        public const string CreditsOwner = "© 2026 Ron Belrator";

        /// <summary>
        /// CustomTitle, LobbyCustomize and LobbyCustomizeTitle all read "Customization" but are
        /// three separate constants, so renaming the screen means editing each of them.
        /// </summary>
        public const string CustomTitle = "Customization";
        public const string CustomBack = "Back to lobby";
        /// <summary>
        /// CustomEsc, MenuEscHint, ModalEsc, TechTreeEsc and EscKey spell the key "ESC", while
        /// DeckEsc spells it "Esc". Key hints are written out per panel, so a change of style has
        /// to be made at each one.
        /// </summary>
        public const string CustomEsc = "ESC";
        public const string CustomUnits = "Units";
        public const string CustomRoster = "Roster";
        public const string CustomRendered = "Rendered from the model";
        public const string CustomPreview = "Preview";
        public const string CustomModel = "Model";
        public const string CustomOnlyModel = "only model";
        public const string CustomNote =
            "Models are per player. Everyone sees the hulls you picked, in your colour.";
        public const string CustomUnit = "Unit";
        public const string CustomModels = "Models";
        public const string CustomPromise = "Cosmetic only. Every model has the same stats.";
        public const string CustomSaved = "Saved for every game you join.";
        public const string CustomOpenList = "Show the models of this unit.";
        public const string CustomCloseList = "Hide the model list.";
        /// <summary>
        /// The open and close chevrons are the plain ASCII letters v and ^ rather than arrow
        /// symbols, so they draw with any font that covers basic Latin.
        /// </summary>
        public const string CustomChevronDown = "v";
        public const string CustomChevronUp = "^";

        public const string MassName = "Mass";
        public const string EnergyBankName = "Energy bank";
        /// <summary>
        /// Both no-storage messages begin with the resource's display name, and that name matches
        /// MassName and EnergyBankName only because the text was typed the same way. The mass
        /// message also gives its reason in parentheses.
        /// </summary>
        public const string MassNoStorage = "Mass: no storage (no Commander in this session)";
        public const string EnergyNoStorage = "Energy bank: no storage on this grid";
        /// <summary>
        /// StockOpen ends in U+2212 MINUS SIGN, not the ASCII hyphen, and so do StepLess and
        /// ChoiceOff. A search or string comparison written with "-" matches none of them.
        /// </summary>
        public const string StockOpen = "STOCK −";

        // Resource tray.
        public const string TrayTitle = "Team stock";
        public const string TrayCurrency = "Currency";
        public const string TrayStock = "Stock";

        // Build tray.
        public const string BuildTitle = "Build";
        public const string ProduceTitle = "Produce";
        public const string ProduceSubtitle = "factory queue";
        /// <summary>
        /// TeamTech ends with a space, so a value appended directly stays separate from the word:
        /// "TEAM TECH " followed by 2 gives "TEAM TECH 2". Without the space the two would run
        /// together.
        /// </summary>
        public const string TeamTech = "TEAM TECH ";
        public const string BuildEmpty = "Nothing to build here.";
        /// <summary>
        /// The uppercase chip labels LOCKED and UNLOCKED are separate from the title-case
        /// CardLocked and LegendLocked, so restyling one set leaves the others as they are.
        /// </summary>
        public const string TierLocked = "LOCKED";
        public const string TierUnlocked = "UNLOCKED";
        public const string CostFree = "free";
        public const string Demolish = "Demolish";

        // Tile tooltip.
        public const string TipBuildCost = "Build cost";
        /// <summary>
        /// Nothing here builds plurals, so the singular and plural headings are kept as two
        /// separate constants. The same holds for the other word pairs in this class.
        /// </summary>
        public const string TipRecipe = "Recipe";
        public const string TipRecipes = "Recipes";
        public const string TipEffect = "Effect";
        public const string TipPower = "Power";
        /// <summary>
        /// TipPowerNone and SettingsKeyNone both read "None" but are independent constants.
        /// </summary>
        public const string TipPowerNone = "None";
        public const string TipPowerSupplyNote = "supplied to its grid";
        public const string TipPowerDrawNote = "while running, needs coverage";
        public const string TipPowerNoneNote = "needs no wire";
        public const string TipPlus = "+";
        /// <summary>
        /// TipArrow is the non-ASCII symbol U+25B6, TechTreeRecipeArrow is ASCII "-&gt;", and
        /// RatingArrow is "→" set between no-break spaces. None of the three is built from another.
        /// </summary>
        public const string TipArrow = "▶";

        // Production stall and placement refusal reasons.
        public const string StallDepot = "No Depot in range";
        public const string StallStock = "Depot is missing materials";
        public const string StallPower = "No power coverage";
        public const string ExitOutOfReach = "Outside the entrance's reach";
        public const string TapOffField = "Centre the Tap on the isotope field";
        /// <summary>
        /// The vent name in this refusal matches GeothermalVentName only by its typed text.
        /// Renaming the vent means editing both.
        /// </summary>
        public const string PlantOffVent = "Geothermal Plants only stand on a Geothermal Vent";
        public const string SubstationEndpoint = "Needs a revealed endpoint with your Collector";
        public const string SubstrateSource = "Needs a large Substrate source";
        public const string DepotNotEmpty = "Depot is not empty";
        /// <summary>
        /// Unlike the short stall and refusal phrases above it, RefusalUnknown is a full sentence
        /// that ends with a full stop.
        /// </summary>
        public const string RefusalUnknown = "Refused by the server.";

        /// <summary>Close codes used as join-failure reasons.</summary>
        public const int JoinProtocolMismatch = 4000;

        /// <summary>
        /// Close codes 4000 through 4003 run without a gap, one per failure kind, in the same order
        /// that JoinCodes lists them.
        /// </summary>
        public const int JoinRoomFull = 4001;
        public const int JoinAlreadyStarted = 4002;
        public const int JoinCodeInvalid = 4003;
        /// <summary>
        /// JoinNoMatch stands apart from the 4000 run by value, but JoinCodes still lists it, so
        /// any lookup through that array treats it just like the other four.
        /// </summary>
        public const int JoinNoMatch = 521;

        /// <summary>
        /// JoinCodes holds all five close codes in declaration order, from JoinProtocolMismatch at
        /// index 0 to JoinNoMatch at index 4. A new close code declared above is not part of this
        /// array until it is added here as well.
        /// </summary>
        public static readonly int[] JoinCodes =
        {
            JoinProtocolMismatch, JoinRoomFull, JoinAlreadyStarted, JoinCodeInvalid, JoinNoMatch,
        };

        // Chat panel.
        public const string ChatHead = "Chat";
        /// <summary>
        /// ChatPrompt and ChatHead both read "Chat" but are separate constants, so the panel
        /// heading and the input prompt can be reworded independently.
        /// </summary>
        public const string ChatPrompt = "Chat";
        public const string ChatSend = "Send";
        public const string ChatPlaceholder = "Type a message";
        /// <summary>
        /// The Enter key is written into the lobby empty-state text, so the text does not follow
        /// any key binding. The in-game variant below leaves out the key hint.
        /// </summary>
        public const string ChatEmptyLobby = "No messages yet. Press Enter to chat.";
        public const string ChatEmptyGame = "No messages yet.";
        public const string ChatTooFast = "Sending too fast. Wait a few seconds.";

        // Status readout.
        public const string StatusFps = "fps";

        public const string StatusMs = "ms";
        /// <summary>
        /// StatusDot and StatusBar each carry a space on both sides, so parts can be joined by
        /// plain concatenation: "60 fps" + StatusDot + "16 ms" reads "60 fps · 16 ms". StatusDot
        /// has the same text as Separator.
        /// </summary>
        public const string StatusDot = " · ";
        public const string StatusBar = " | ";
        /// <summary>
        /// This placeholder keeps its lowercase "server:" prefix inside the string. Code that shows
        /// it needs to add no label of its own.
        /// </summary>
        public const string ServerStatsWaiting = "server: waiting for stats";

        // Unit group panel.
        public const string GroupEmpty = "Empty";

        public const string GroupClear = "Clear group";
        public const string GroupClose = "Close";

        // Sandbox mode.
        public const string SandboxBannerTitle = "SANDBOX MODE";

        /// <summary>
        /// The banner detail and MenuSandboxTooltip describe the same three effects (waves,
        /// resource costs and build range) in different words. The two are kept in step only by
        /// hand.
        /// </summary>
        public const string SandboxBannerDetail =
            "Waves stopped, resources unlimited, build range unrestricted. On for everyone in this room.";

        public const string DebugToolsTitle = "Debug tools";
        public const string DebugToolsTag = "Sandbox";
        public const string DebugSpawnMeteor = "Spawn meteor";
        /// <summary>
        /// The three seconds is written into the text. If the impact delay changes, this note must
        /// be edited to match, because no value is read from here.
        /// </summary>
        public const string DebugMeteorNote = "impact in 3s";

        public const string DebugSpawnUnit = "Spawn unit";
        public const string DebugSpawnEnemy = "Spawn enemy";
        /// <summary>
        /// The stop key is written into this hint as ESC, in lowercase running text, unlike the
        /// title-case button labels around it.
        /// </summary>
        public const string DebugClickMap = "click the map, ESC to stop";

        public const string DebugCargoDrone = "Cargo Drone";

        public const string DebugHarvester = "Spawn Harvester";

        // Match end screen.
        public const string DefeatVictoryTitle = "Victory";
        /// <summary>
        /// Victory and defeat each have a title and a headline kept as separate constants.
        /// DefeatVictoryTitle has the same text as SupplySecured.
        /// </summary>
        public const string DefeatLossTitle = "Defeat";
        public const string DefeatVictoryHeadline = "Final assault defeated";
        public const string DefeatLossHeadline = "HQ destroyed";
        public const string DefeatWavesCleared = "Waves cleared";
        public const string DefeatWaveReached = "Wave reached";
        public const string DefeatDuration = "Duration";
        public const string DefeatHqRemaining = "HQ remaining";
        public const string DefeatMapSeed = "Map seed";
        public const string DefeatEnemySetting = "Enemy setting";

        public const string DefeatInspect = "View map";

        public const string DefeatReturn = "Return to lobby";
        /// <summary>
        /// The return note states a rule for who may return everyone to the lobby. Nothing here
        /// enforces it; it is only display text.
        /// </summary>
        public const string DefeatReturnNote = "Any player in this game can return everyone to the lobby.";

        public const string DefeatReopen = "Match result";
        /// <summary>
        /// ConfirmCancel and CancelSite both read "Cancel" but are independent constants.
        /// </summary>
        public const string ConfirmCancel = "Cancel";

        // Session menu opened from the HUD button or Esc.
        public const string MenuTitle = "Session";

        /// <summary>
        /// The tooltip names Esc as a second way to open the menu. That key is part of the text and
        /// does not follow any binding.
        /// </summary>
        public const string MenuButtonTooltip = "Opens the session menu. Esc opens and closes it too.";
        public const string MenuResume = "Resume";
        public const string MenuEscHint = "ESC";
        public const string MenuPause = "Pause game";
        public const string MenuPausedHint = "paused";
        public const string MenuSettings = "Settings";
        public const string MenuTechTree = "Tech tree";
        public const string MenuControls = "Controls";
        public const string MenuSoonHint = "soon";
        public const string MenuSandbox = "Sandbox";
        /// <summary>
        /// The sandbox hints differ in case as written, "ON" against "off", and each is used
        /// exactly as typed.
        /// </summary>
        public const string MenuSandboxOnHint = "ON";
        public const string MenuSandboxOffHint = "off";
        public const string MenuSandboxSoloHint = "solo only";
        /// <summary>
        /// The solo-only short hint and this tooltip state the same limit in two lengths, so
        /// changing that rule means editing both.
        /// </summary>
        public const string MenuSandboxSoloTooltip = "Sandbox is available in solo sessions only.";
        public const string MenuSandboxTooltip =
            "Stops waves, removes resource costs and the build range limit for everyone in this room.";

        public const string MenuEndSession = "End session";
        public const string MenuEndNote = "everyone back to lobby";
        public const string MenuLeaveSession = "Leave session";
        public const string MenuLeaveNote = "base goes to a teammate";
        public const string MenuQuit = "Quit to desktop";
        /// <summary>
        /// ConfirmEndTitle, ConfirmEndGo and MenuEndSession all read "End session" but are three
        /// constants, so the dialog's title, its confirm button and the menu entry can be changed
        /// one at a time.
        /// </summary>
        public const string ConfirmEndTitle = "End session";
        public const string ConfirmEndBody = "End the session and return everyone to the lobby?";
        public const string ConfirmEndGo = "End session";
        public const string ConfirmLeaveTitle = "Leave session";
        /// <summary>
        /// MenuLeaveNote and ResumeLeaveNote repeat the base-goes-to-a-teammate wording of this
        /// body. Each is its own constant, so all three must be edited together to keep them
        /// consistent.
        /// </summary>
        public const string ConfirmLeaveBody = "Leave the session? Your base goes to a teammate.";
        public const string ConfirmLeaveGo = "Leave";

        // Pause overlay.
        public const string PauseWaitingTitle = "Waiting for player";

        public const string PausePausedTitle = "Paused";
        public const string PauseResumingTitle = "Resuming";
        /// <summary>
        /// PauseDisconnected is a one-word state label, while Disconnected further down is a full
        /// sentence about the room. They are separate constants with different text.
        /// </summary>
        public const string PauseDisconnected = "Disconnected";
        public const string PauseReady = "Ready";

        public const string PauseGamePaused = "Game paused.";
        public const string PauseResume = "Resume";
        /// <summary>
        /// PauseDrop, DropTitle and DropGo all read "Drop player". The button, the dialog title and
        /// the dialog's confirm action can therefore diverge without affecting each other.
        /// </summary>
        public const string PauseDrop = "Drop player";
        public const string DropTitle = "Drop player";
        public const string DropGo = "Drop player";

        // Settings panel.
        public const string SettingsTitle = "Settings";

        public const string SettingsVideo = "Video";
        public const string SettingsGraphics = "Graphics";
        public const string SettingsAudio = "Audio";
        public const string SettingsControls = "Controls";
        public const string SettingsInterfaceTab = "Interface";

        // Footer of the active tab.
        public const string SettingsRestore = "Restore defaults";

        public const string SettingsApply = "Apply";
        public const string SettingsClose = "Close settings";
        public const string SettingsDisplay = "Display";
        public const string SettingsFullscreen = "Fullscreen";
        /// <summary>
        /// Alt+Enter is written into the note, so the note does not change if that shortcut
        /// changes.
        /// </summary>
        public const string SettingsFullscreenNote = "Switches between fullscreen and a window. Alt+Enter also toggles it.";
        public const string SettingsResolution = "Resolution";
        public const string SettingsResolutionNote = "Sets the window size, or the drawing size in fullscreen. Desktop uses the size of the display.";
        public const string SettingsResolutionDesktop = "Desktop";
        public const string SettingsResolutionPrev = "Smaller resolution";
        public const string SettingsResolutionNext = "Larger resolution";

        // Stepper glyphs, plain characters.
        public const string SettingsStepPrev = "<";
        public const string SettingsStepNext = ">";
        public const string SettingsVSync = "Vertical sync";
        /// <summary>
        /// The vertical-sync note and SettingsFrameCapVSyncNote describe one rule from its two
        /// sides, vsync turning off the frame cap. Both need editing if the rule changes.
        /// </summary>
        public const string SettingsVSyncNote = "Matches frames to the refresh rate of the display. Turns off the frame cap.";
        public const string SettingsPerformance = "Performance";
        public const string SettingsRenderScale = "Render scale";
        public const string SettingsRenderScaleNote = "Draws the 3D view at this share of the display resolution. Lower runs faster and looks softer.";
        public const string SettingsFrameCap = "Frame cap";
        public const string SettingsFrameCapNote = "Limits how many frames per second are drawn.";
        public const string SettingsFrameCapVSyncNote = "Off while vertical sync is on.";
        public const string SettingsUncapped = "Uncapped";
        public const string SettingsQuality = "Quality";
        public const string SettingsShieldDomes = "Shield domes";
        /// <summary>
        /// The note names the options "Fast" and "High" inside its text. If those option labels are
        /// renamed, the note has to be edited to match.
        /// </summary>
        public const string SettingsShieldDomesNote =
            "Fast draws a hard edge where shield domes overlap. High blends them and costs more with many shield generators.";
        public const string SettingsGroundMarks = "Ground marks";
        public const string SettingsGroundMarksNote =
            "Track marks, footprints and scorch left on the ground. Weapons only keeps scorch and impact marks.";
        public const string SettingsDebris = "Destruction debris";
        /// <summary>
        /// The debris note names the options "Large pieces" and "Off" inside its text, and also
        /// says the setting takes effect from the next match.
        /// </summary>
        public const string SettingsDebrisNote =
            "Large pieces cuts flying debris and Off removes it. Applies from your next match.";
        /// <summary>
        /// The labels are indexed from zero: 0 is Full, 1 is Weapons only, 2 is Off. An index
        /// outside 0..2 throws IndexOutOfRangeException. SettingsGroundMarksNote repeats the
        /// "Weapons only" wording, so renaming that label means editing the note as well.
        /// </summary>
        public static readonly string[] SettingsGroundMarkLabels = { "Full", "Weapons only", "Off" };
        public const string SettingsVolume = "Volume";
        public const string SettingsMaster = "Master";
        public const string SettingsMusic = "Music";
        public const string SettingsEffects = "Effects";
        /// <summary>
        /// SettingsInterfaceVolume and SettingsInterfaceTab both read "Interface": one labels a
        /// volume slider and the other labels a tab.
        /// </summary>
        public const string SettingsInterfaceVolume = "Interface";
        public const string SettingsMuteUnfocused = "Mute when unfocused";
        public const string SettingsMuteUnfocusedNote = "Silences the game while another window has focus.";

        public const string SettingsMouse = "Mouse";

        public const string SettingsCursorLock = "Lock cursor to the window";
        public const string SettingsCursorLockNote = "Keeps the mouse inside the game window while it has focus.";
        public const string SettingsEdgePan = "Edge pan";
        /// <summary>
        /// The edge-pan note refers to a "When locked" option by name, so renaming that option
        /// means editing this text too.
        /// </summary>
        public const string SettingsEdgePanNote = "Pans the camera when the cursor touches the screen edge. When locked works only with cursor lock on.";

        public const string SettingsKeys = "Keys";
        public const string SettingsKeysResetAll = "Reset all keys";

        // Replaces a key button while it waits for the next press.
        public const string SettingsKeyListen = "Press a key";
        /// <summary>
        /// Esc is named as the cancel key inside this note, so the note does not follow any
        /// rebinding.
        /// </summary>
        public const string SettingsKeyListenNote = "Press the new key. Esc cancels.";
        public const string SettingsKeyReset = "Reset";

        // Shown on a button whose action has no key bound.
        public const string SettingsKeyNone = "None";
        public const string SettingsFixedKeys = "Fixed keys";
        public const string SettingsScale = "Scale";
        public const string SettingsUiScale = "Interface scale";
        /// <summary>
        /// The note states that 100% fits the interface to the window. That meaning of the value
        /// lives only in this text.
        /// </summary>
        public const string SettingsUiScaleNote =
            "How large the panels, text and buttons are drawn. 100% fits the interface to the window.";
        public const string SettingsInGame = "In game";
        public const string SettingsConfirmLeave = "Confirm before leaving";
        public const string SettingsConfirmLeaveNote =
            "Asks before quitting drops you out of a live game. Never asks in the menu or the lobby.";
        public const string SettingsStatusLine = "Status line";
        /// <summary>
        /// The loading-step texts end with three ASCII full stops, not with the single ellipsis
        /// character that DroneSelecting and HarvesterSelecting use. LoadWaitingForPlayers has no
        /// dots at all.
        /// </summary>
        public const string LoadWaitingForHost = "Waiting for host...";
        public const string LoadMap = "Generating map...";
        public const string LoadScene = "Loading the map...";
        public const string LoadSystems = "Building terrain and units...";
        public const string LoadProps = "Placing rocks, trees and ore...";
        public const string LoadShaders = "Compiling shaders...";
        public const string LoadDone = "Joining the game...";
        public const string LoadWaitingForPlayers = "Waiting for players";
        /// <summary>
        /// LoadFailedPrefix ends in a colon and a space, so a reason appended directly reads
        /// cleanly. With a reason of "timeout" the result is "Failed to start: timeout".
        /// </summary>
        public const string LoadFailedPrefix = "Failed to start: ";

        // Loading overlay.
        public const string LoadEyebrow = "Loading map";
        public const string LoadSector = "Map";
        public const string LoadSeed = "Seed";
        /// <summary>
        /// LoadYou is a lowercase "you", separate from the title-case LobbyYourOperator and from
        /// the " · you" row suffix.
        /// </summary>
        public const string LoadYou = "you";
        public const string LoadLoaded = "Loaded";
        public const string LoadDropFailed = "Loading failed";
        public const string RemovedFromGame = "You were removed from the game.";
        public const string Disconnected = "Disconnected from the room.";

        // Auto reconnect banner.
        public const string ReconnectingTitle = "Reconnecting";
        public const string ReconnectingBody = "Connection lost. Trying to reconnect.";
        public const string ResumeTitle = "Game in progress";
        public const string ResumeBody = "A game in progress was found. Do you want to reconnect?";
        public const string ResumeReconnect = "Reconnect";
        public const string ResumeLeave = "Leave game";
        /// <summary>
        /// The resume prompt's leave note has the same text as MenuLeaveNote but is an independent
        /// constant.
        /// </summary>
        public const string ResumeLeaveNote = "base goes to a teammate";
        public const string LeaveTitle = "Leave the game?";

        /// <summary>
        /// The leave body says the base stays until a teammate drops the player, which matches the
        /// drop-player actions of the pause overlay in wording only.
        /// </summary>
        public const string LeaveBody =
            "Your base stays until a teammate drops you. You can reconnect from the menu.";

        public const string LeaveConfirm = "Leave";
        public const string LeaveCancel = "Stay";

        // Shell screens.
        public const string ShellTitle = "Perimeter";

        public const string ShellBack = "Back";
        /// <summary>
        /// ShellConnecting ends with three dots, while JoinConnecting and SubstrateConnecting read
        /// "Connecting" with none. The three are separate constants.
        /// </summary>
        public const string ShellConnecting = "Connecting...";

        // Home screen.
        public const string HomeEyebrow = "Co-op wave defence";

        public const string HomeOperator = "Name";
        /// <summary>
        /// The placeholder reads "Player", the same word as several headings. The input shows it
        /// only as a hint.
        /// </summary>
        public const string HomeOperatorPlaceholder = "Player";
        public const string HomeLobby = "Lobby";
        public const string HomePublic = "Public";
        public const string HomePrivate = "Private";
        public const string HomeHost = "Host game";
        /// <summary>
        /// The "2-6 players" range is literal text with an ASCII hyphen and is not read from any
        /// room limit, so a change in room size needs both host notes edited.
        /// </summary>
        public const string HomeHostPublicNote = "Open a public lobby · 2-6 players";
        public const string HomeHostPrivateNote = "Open a private lobby · 2-6 players";
        public const string HomeJoin = "Join";
        public const string HomeJoinNote = "Code or session browser";
        public const string HomeSettings = "Settings";
        public const string HomeCredits = "Credits";
        public const string HomeQuit = "Quit to desktop";

        // Recent changes note on the start page.
        public const string HomeFieldLog = "Recent changes";
        /// <summary>
        /// The three recent-changes states (server down, empty list and loading) are separate
        /// texts, and each is a full sentence or phrase that needs no added context.
        /// </summary>
        public const string HomeFieldLogDown = "Could not load recent changes from the server.";
        public const string HomeFieldLogEmpty = "No changes listed on this server.";
        public const string HomeFieldLogLoading = "Loading changes...";

        // Update pill on the start page.
        public const string UpdateButton = "Update";

        // Toast text for the failure kinds the pill can surface.
        public const string UpdateFailedDownload = "Download failed. Try again.";
        /// <summary>
        /// Each update-failure message ends by telling the player what to do next, so a toast can
        /// show it without any added text.
        /// </summary>
        public const string UpdateFailedChecksum = "The download is damaged. Try again.";
        public const string UpdateFailedInstall = "Could not unpack the update. Try again.";
        public const string UpdateFailedFolder = "Other files share the game folder. Move the game into its own folder to update.";

        // The install folder is read-only, so the pill opens the download page instead.
        public const string UpdateOpenedPage = "The install folder is read-only. The download page is open in your browser.";

        // Join screen.
        public const string JoinTitle = "Join game";

        public const string JoinCodeTitle = "Enter join code";
        public const string JoinConnect = "Connect";
        public const string JoinConnecting = "Connecting";
        public const string JoinCodeComplete = "Code complete";
        public const string JoinServer = "Server";
        public const string JoinServerApply = "Use";
        /// <summary>
        /// The note says Host and Join both use the server address. It describes one shared setting
        /// to the player in text only.
        /// </summary>
        public const string JoinServerNote = "Address of the game server. Host and Join both use it.";

        // Session browser.
        public const string JoinBrowserTitle = "Public sessions on this server";
        /// <summary>
        /// The browser status words are lowercase, unlike the title-case column heads and titles
        /// around them.
        /// </summary>
        public const string JoinBrowserLive = "live";
        public const string JoinBrowserLooking = "looking";
        public const string JoinBrowserRefreshing = "refreshing";
        public const string JoinBrowserDown = "unavailable";
        public const string JoinColumnSession = "Session";
        public const string JoinColumnHost = "Host";
        public const string JoinColumnStatus = "Status";
        public const string JoinColumnOperators = "Players";
        public const string JoinListDownTitle = "Session list unavailable";
        public const string JoinListDownBody = "Could not load the room list. You can still join with a code.";
        public const string JoinListLoadingTitle = "Looking for sessions";
        public const string JoinListLoadingBody = "Loading the room list.";
        public const string JoinListEmptyTitle = "No public sessions";
        /// <summary>
        /// The empty-list body places the code entry "on the left", as JoinListDownBody does in
        /// other words. Moving the code field to another side means editing this wording.
        /// </summary>
        public const string JoinListEmptyBody =
            "No public rooms open. To join a private room, enter its code on the left.";

        public const string JoinRefresh = "Refresh";
        public const string JoinRefreshing = "Refreshing";
        public const string JoinSelected = "Join selected";
        /// <summary>
        /// The four status texts are title case, while the browser's live-state words above are
        /// lowercase.
        /// </summary>
        public const string JoinStatusInLobby = "In lobby";
        public const string JoinStatusLobbyFull = "Lobby full";
        public const string JoinStatusLaunching = "Launching";
        public const string JoinStatusUnknown = "Unknown";

        // Lobby screen.
        public const string LobbyTitle = "Lobby";

        public const string LobbyHostBadge = "Host";
        public const string LobbyPublic = "Public";
        public const string LobbyPrivate = "Private";
        /// <summary>
        /// Each privacy tooltip describes the current state and then what a click changes, so this
        /// text belongs to the public state and LobbyMakePublic to the private one.
        /// </summary>
        public const string LobbyMakePrivate = "Listed in the session browser. Click to make it join-code only.";
        public const string LobbyMakePublic = "Join code only. Click to list it in the session browser.";
        public const string LobbyCodeLabel = "Join code";
        public const string LobbyCopy = "Copy";
        public const string LobbyCopied = "Copied";
        /// <summary>
        /// LobbyOperators and JoinColumnOperators both read "Players" despite their names, and they
        /// are separate constants.
        /// </summary>
        public const string LobbyOperators = "Players";

        // Player row suffixes.
        public const string LobbyRowHost = "host";
        public const string LobbyRowJoined = "joined";
        /// <summary>
        /// LobbyRowYou begins with its own separator, so it attaches straight to a name: "Player" +
        /// LobbyRowYou gives "Player · you".
        /// </summary>
        public const string LobbyRowYou = " · you";
        public const string LobbyChangeColour = "Change your colour";

        // Player roles.
        public const string RoleCommander = "Commander";
        /// <summary>
        /// The role names are title case. The tutorial chapter constants carry the same words in
        /// lowercase.
        /// </summary>
        public const string RoleBuilder = "Builder";
        public const string LobbyReady = "Ready";
        public const string LobbyNotReady = "Not ready";
        public const string LobbyOpenSlot = "Open slot";
        public const string LobbyYourOperator = "You";
        public const string LobbyColour = "Colour";
        /// <summary>
        /// The colour and unit-model tips both end with "before the game starts", which states when
        /// the choice may be changed.
        /// </summary>
        public const string LobbyColourTip = "Your player colour. Change it before the game starts.";
        public const string LobbyUnitModels = "Unit models";
        public const string LobbyUnitModelsTip = "Your unit models. Change them before the game starts.";
        public const string LobbyCustomize = "Customization";
        public const string LobbySector = "Map";
        public const string LobbySeed = "Seed";
        /// <summary>
        /// The seed tip says the map is made at launch from this seed, so the same seed is stated
        /// to give the same map.
        /// </summary>
        public const string LobbySeedTip = "The map is generated at launch using this seed.";
        public const string LobbyGrid = "Grid";
        public const string LobbyGridTip = "Map dimensions in tiles.";
        public const string LobbyLayout = "Layout";
        public const string LobbyLayoutTip = "The map is generated for the players seated at start.";
        public const string LobbyFirstWave = "First wave";

        /// <summary>
        /// The tip says the first-wave timer starts when loading completes and that only the host
        /// can change it. Both statements are text here and nothing more.
        /// </summary>
        public const string LobbyFirstWaveTip =
            "Time until the first enemy wave, counted from when loading completes. Only the host can change it.";

        public const string LobbyEnemy = "Enemy";

        /// <summary>
        /// The tip names two fixed armies beside the random option. Those names exist only in this
        /// text, so renaming an army means editing it here as well.
        /// </summary>
        public const string LobbyEnemyTip =
            "Random picks an army for each wave. The Weave or the Foundry keeps that army for the whole game.";

        public const string LobbyPreviousArmy = "Previous army";
        public const string LobbyNextArmy = "Next army";

        // Structure caps.
        public const string LobbyGenerators = "Generators";

        public const string LobbyGeneratorsTip =
            "Maximum Generators per player, counting ones under construction. Unlimited removes the cap.";

        public const string LobbyFabricators = "Fabricators";

        /// <summary>
        /// The Generators and Fabricators tips are identical apart from the structure name. Both
        /// count structures under construction toward the cap.
        /// </summary>
        public const string LobbyFabricatorsTip =
            "Maximum Fabricators per player, counting ones under construction. Unlimited removes the cap.";

        public const string LobbyEngineerRating = "Engineer rating";

        /// <summary>
        /// Using the costs this tip states, a budget of 6 fits two T2 engineers (3 + 3) or one T3
        /// and one T1 (5 + 1). The numbers are text only and are not read from any rule.
        /// </summary>
        public const string LobbyEngineerRatingTip =
            "Engineer budget per player: T1 costs 1, T2 costs 3 and T3 costs 5. Unlimited removes the cap.";

        /// <summary>
        /// Each of the three cap tips says "Unlimited removes the cap", repeating this label's
        /// word, so renaming the label means editing all three tips.
        /// </summary>
        public const string LobbyUnlimited = "Unlimited";
        public const string LobbyAllReady = "All players ready";
        public const string LobbyNoOperators = "No players seated";
        public const string LobbyAbort = "Abort";
        public const string LobbyReadyButton = "Ready";
        /// <summary>
        /// LobbyReadyButton and LobbyUnreadyButton are the two labels of one toggle. LobbyReady and
        /// LobbyNotReady are separate status texts, even where the words are the same.
        /// </summary>
        public const string LobbyUnreadyButton = "Unready";
        public const string LobbyLaunch = "Start game";

        // Launch panel footer.
        public const string LobbyGenerating = "Generating map";
        public const string LobbyWaitingForHost = "Waiting for host";

        // Colour and customisation sub-screens.
        public const string LobbyColourTitle = "Player colour";
        public const string LobbyColourNote = "Your colour tints the accent panels of everything you build.";
        public const string LobbyColourYours = "yours";
        public const string LobbyCustomizeTitle = "Customization";
        /// <summary>
        /// The customisation note says choices apply to units built in this game. CustomSaved
        /// states its own scope in separate text.
        /// </summary>
        public const string LobbyCustomizeNote = "Pick the model each unit wears. Applies to units you build in this game.";
        public const string LobbyModelPrevious = "Previous model";
        public const string LobbyModelNext = "Next model";
        public const string LobbyAllStandard = "All standard";
        public const string ModalEsc = "ESC";
        public const string ModalClose = "Close";
        /// <summary>
        /// ModalCloseMark is the lowercase ASCII letter x, not a multiplication sign.
        /// </summary>
        public const string ModalCloseMark = "x";

        // Stepper glyphs.
        public const string StepLess = "−";
        /// <summary>
        /// StepMore is an ASCII plus, while its partner StepLess is U+2212 MINUS SIGN, so the pair
        /// does not use the same character set.
        /// </summary>
        public const string StepMore = "+";

        // Roster groups.
        public const string UnitGroupHero = "Hero";
        public const string UnitGroupBuilders = "Builders";
        public const string UnitGroupCombat = "Combat";
        public const string SupplyToggleTooltip = "Event log and supply statistics.";
        public const string SupplyLogTitle = "Event log";
        public const string SupplyStatistics = "Statistics";

        // Filter tabs.
        public const string SupplyAll = "ALL";
        public const string SupplyTimeEvent = "TIME / EVENT";

        // Empty states.
        public const string SupplyNoEvents = "No supply events";
        public const string SupplyWaiting = "Waiting for supply report.";

        /// <summary>
        /// SupplyMatchEnded and SupplyMonitor are uppercase banner tags, unlike the sentence-case
        /// empty-state messages above them.
        /// </summary>
        public const string SupplyMatchEnded = "MATCH ENDED";

        public const string SupplyMonitor = "SUPPLY MONITOR";

        public const string SupplySelectHint = "Select an event to locate it";

        // Tooltip of an entry row, tells what a click does.
        public const string SupplyEntryTooltip = "Selects the structure and moves the camera to it.";

        public const string SupplyRestored = "Supply restored";

        public const string SupplyLowReserve = "Low supply reserve";
        /// <summary>
        /// SupplySecured reads "Victory", the same as DefeatVictoryTitle, but it is a separate
        /// constant.
        /// </summary>
        public const string SupplySecured = "Victory";

        /// <summary>
        /// The final-assault text joins two phrases with the middle-dot separator inside one string
        /// instead of relying on Separator.
        /// </summary>
        public const string SupplyFinalPreparing = "Final assault preparing · full intel available";

        /// <summary>The badge shows a number up to two digits.</summary>
        public const string SupplyBadgeMax = "99+";

        public const string SupplyBlockerMagazineRefilling = "Magazine refilling";

        // Statistics panel.
        public const string SupplyStatsKicker = "SUPPLY STATISTICS";
        public const string SupplyStatsTitle = "Production & consumption";
        public const string SupplyStatsClose = "Close";
        public const string SupplyStatsCollecting = "Collecting supply data.";
        public const string SupplyStatsHistory = "Collecting delivery history";
        public const string SupplyTeamResources = "TEAM RESOURCES";
        public const string SupplyTeamShared = "Shared by the whole team";
        /// <summary>
        /// SupplyPerSecond starts with a slash, so it attaches straight to a number: "12" + "/s"
        /// gives "12/s". SupplyItemsPerSecond starts with a letter and needs a space before it.
        /// </summary>
        public const string SupplyPerSecond = "/s";
        public const string SupplyItemsPerSecond = "items/s";

        /// <summary>Column heads of the statistics table.</summary>
        public const string SupplyGen = "GEN";

        /// <summary>
        /// The uppercase column heads GEN and USE are explained in title case as "Gen" and "Use" by
        /// the statistics footnote, so changing a head means editing that footnote too.
        /// </summary>
        public const string SupplyUse = "USE";
        public const string SupplyThroughput = "DEPOT THROUGHPUT";
        public const string SupplyNoActivity = "No recorded item activity";

        // Footnote.
        public const string SupplyStatsFooter =
            "Gen: machine output. Use: crafting and Depot draws. Depot throughput: items in and out.";

        // Tutorial screens. One chapter per role.
        public const string TutorialHomeButton = "Tutorial";
        /// <summary>
        /// The tutorial note joins its two parts with the middle dot inside the string.
        /// </summary>
        public const string TutorialHomeNote = "Learn the Builder and the Commander · solo";
        public const string TutorialScreenEyebrow = "Training";
        public const string TutorialScreenTitle = "Tutorial";

        /// <summary>
        /// The lead text recommends playing the Builder chapter first. It is advice in text only
        /// and locks no order.
        /// </summary>
        public const string TutorialScreenLead =
            "One chapter per role. Play both to learn what each role gives the other. Builder first is recommended.";

        public const string TutorialCardStart = "Start";
        public const string TutorialCardCompleted = "Completed";
        public const string TutorialScreenBack = "Back";

        public const string TutorialPreparing = "Preparing tutorial";
        public const string TutorialContinue = "Continue";
        public const string TutorialShowMe = "Show me";
        public const string TutorialRestartSection = "Restart section";
        public const string TutorialExit = "Exit";

        public const string TutorialDebriefEyebrow = "Tutorial complete";
        public const string TutorialDebriefGive = "You give";
        public const string TutorialDebriefNeed = "You need";
        public const string TutorialDebriefBack = "Back to menu";

        // Locked tile.
        public const string TutorialTileLocked = "LATER";

        /// <summary>
        /// The chapter constants are single lowercase words, unlike RoleBuilder and RoleCommander,
        /// which carry the same words in title case.
        /// </summary>
        public const string TutorialChapterBuilder = "builder";
        public const string TutorialChapterCommander = "commander";

        /// <summary>
        /// Separator has the same text as StatusDot: a middle dot with a space on each side.
        /// </summary>
        public const string Separator = " · ";

        // Placeholders for figures that are not live yet.
        public const string NoFigure = "--";

        /// <summary>
        /// NoCountdown keeps the minutes:seconds shape with two dashes on each side of the colon,
        /// while NoFigure is two dashes alone.
        /// </summary>
        public const string NoCountdown = "--:--";

        /// <summary>Header tag while the next wave is counting down.</summary>
        public const string NoticeNextWave = "Next wave";

        public const string NoticeFinalAssault = "Final assault";

        /// <summary>Header tag while enemies are already on the ground.</summary>
        public const string NoticeIncoming = "Incoming";

        public const string NoticeBossWave = "Boss wave";
        public const string NoticeAirSupport = "Air support";
        /// <summary>
        /// NoticeNoIntel and WaveIntelQuiet both read "No intel" but are independent constants.
        /// </summary>
        public const string NoticeNoIntel = "No intel";

        // Design gallery.
        public const string GalleryButton = "Button";
        public const string GalleryButtonLong = "Call wave early";
        public const string GalleryTooltip = "Calls the next wave now.";
        /// <summary>
        /// The gallery samples write a plain space as the thousands separator ("1 240" and "12
        /// 345") directly into the text, so no number formatting or culture is involved.
        /// </summary>
        public const string GalleryLabelHi = "Mass 1 240";
        public const string GalleryLabelBody = "Smelts Iron Ore into Iron Bars.";
        public const string GalleryLabelMuted = "Needs power";
        public const string GalleryLabelDim = "Idle";
        public const string GalleryAccent = "Selected";
        public const string GalleryWarn = "Output full";
        public const string GalleryField = "Room code";
        public const string GalleryToggle = "Confirm on leave";
        public const string GalleryChoiceA = "Low";
        public const string GalleryChoiceB = "High";
        public const string GalleryEmpty = "Nothing selected.";
        public const string GalleryStripCell = "Iron Bars 12 345";

        // Cards and their stat rows.
        public const string CardLocked = "Locked";
        public const string CardInLoadout = "In loadout";
        public const string CardAlwaysOn = "Always in play";
        /// <summary>
        /// CardBack reads "Perimeter", the same as ShellTitle, but it is a separate constant.
        /// </summary>
        public const string CardBack = "Perimeter";
        public const string StatDamage = "Damage";
        public const string StatAirDamage = "Air damage";
        public const string StatRange = "Range";
        public const string StatHp = "HP";
        public const string StatSpeed = "Speed";
        public const string StatCost = "Cost";
        public const string StatBay = "Bay";
        public const string StatResearch = "Research";
        public const string StatFit = "Fit";
        public const string StatRank = "Rank";
        /// <summary>
        /// StatTier's text is "Needs". The shown label is whatever this string holds, whatever the
        /// member is called.
        /// </summary>
        public const string StatTier = "Needs";
        public const string StatScope = "Applies to";
        public const string ScopeTeam = "Whole team";
        /// <summary>
        /// GlyphRange and GlyphDamage are lowercase hyphenated tokens rather than readable
        /// sentences, unlike the strings around them.
        /// </summary>
        public const string GlyphRange = "glyph-range";
        public const string GlyphDamage = "glyph-damage";
        /// <summary>
        /// FactRange is private, so only code inside Copy can read it. It holds the same text as
        /// the public StatRange.
        /// </summary>
        private const string FactRange = "Range";

        // Loadout screen.
        public const string DeckTitle = "Loadout";
        public const string DeckBack = "Done";
        public const string DeckEsc = "Esc";
        public const string DeckReset = "Start roster";
        /// <summary>
        /// The reset tip says the start roster goes back into the slots. DeckReset names that
        /// roster in its own label.
        /// </summary>
        public const string DeckResetTip = "Puts the start roster back in your slots.";
        public const string DeckCollection = "Collection";
        public const string DeckSlotsHead = "Slots";
        public const string DeckEmptySlot = "Empty slot";
        public const string DeckArmsNote = "Owned ACU arms are always in play. They take no slot.";
        public const string DeckNoRole = "Pick a role to set your loadout.";
        public const string DeckOffline = "Profile unavailable. The server could not be reached.";
        /// <summary>
        /// DeckFull tells the player to remove a card first, and DeckRemoveTip describes how a
        /// click removes one.
        /// </summary>
        public const string DeckFull = "These slots are full. Remove a card first.";
        public const string DeckAddTip = "Click to put this card in a slot.";
        public const string DeckRemoveTip = "Click to take this card out of its slot.";

        // Card picks.
        public const string PickTitle = "Choose a card";
        public const string PickNote = "Keep one card. It joins your collection for good.";
        public const string PickKeep = "Keep";
        public const string PickKept = "Added to your collection";
        public const string PickNext = "Next pick";
        public const string PickDone = "Continue";
        public const string PickLater = "Later";
        /// <summary>
        /// PickFailed invites a retry. PickLater and PickDone are separate labels for leaving the
        /// pick screen.
        /// </summary>
        public const string PickFailed = "The pick did not go through. Try again.";
        public const string PickRewardsTitle = "Tier rewards";
        public const string PickRewardsNote = "Unlocked for your win.";
        public const string PicksOpen = "Open";
        public const string PicksOpenTip = "Choose your new cards.";
        public const string PicksNone = "No card picks waiting";

        // Profile screen.
        public const string ProfileTitle = "Collection";
        public const string ProfileOpen = "Collection";
        public const string ProfileOpenTip = "Shows your cards, Threat Tiers and recovery code.";
        public const string ProfileBack = "Back";
        public const string ProfileTiers = "Threat Tiers";
        public const string ProfileRecovery = "Recovery code";
        public const string ProfileRecoveryNote = "Enter this code on another PC to load the same profile.";
        public const string ProfileRestore = "Load profile";
        /// <summary>
        /// The hint is 14 characters: three groups of four X separated by two hyphens.
        /// </summary>
        public const string ProfileRestoreHint = "XXXX-XXXX-XXXX";
        public const string ProfileRestored = "Profile loaded.";
        public const string ProfileRestoreFailed = "No profile has that code.";
        public const string ProfileLoading = "Loading profile";
        public const string ProfileCopy = "Copy";
        public const string ProfileCopied = "Copied";
        public const string ProfileCopyTip = "Copies the recovery code.";
        public const string ProfileShow = "Show";
        public const string ProfileHide = "Hide";
        /// <summary>
        /// The show and hide tips describe the two states of one toggle, and the show tip says the
        /// code stays hidden until clicked.
        /// </summary>
        public const string ProfileShowTip = "Shows the recovery code. It stays hidden until you click.";
        public const string ProfileHideTip = "Hides the recovery code.";
        /// <summary>
        /// ProfileCodeMask has the same three groups of four characters joined by hyphens as
        /// ProfileRestoreHint.
        /// </summary>
        public const string ProfileCodeMask = "8Q4N-H2KX-7RMT";
        public const string ProfileRestoreTip = "Loads the profile that has this recovery code.";
        public const string ProfileThisProfile = "This profile";
        public const string ProfileOtherProfile = "Load another profile";

        // Lobby threat tier and loadout.
        public const string LobbyThreatTier = "Threat Tier";
        /// <summary>
        /// The tier rule is stated in text: if the best win in the room is tier 3, the text allows
        /// the host tier 4. Nothing here checks it.
        /// </summary>
        public const string LobbyThreatTierTip = "Harder rules for this game. The host can go one tier above the best win in the room.";
        public const string LobbyTierLess = "Lower tier";
        public const string LobbyTierMore = "Higher tier";
        public const string LobbyLoadoutHint = "Towers, units and techniques you bring into the game.";
        public const string LobbyLoadout = "Loadout";
        public const string LobbyLoadoutEdit = "Edit loadout";
        public const string LobbyLoadoutTip = "Choose which towers, units or techniques you bring.";
        public const string LobbyLoadoutNone = "No loadout";
        public const string LobbyLoadoutAll = "Every card";
        public const string RefusalNotInLoadout = "Not in your loadout. Pick it in the lobby before the game.";
        /// <summary>
        /// BuildLockLoadout is the short build-tray form, while RefusalNotInLoadout is the longer
        /// refusal sentence that also says where to fix it.
        /// </summary>
        public const string BuildLockLoadout = "Not in your loadout";

        public const string CancelSite = "Cancel";
        /// <summary>
        /// SitePlanned is a fixed "0%" rather than a formatted number.
        /// </summary>
        public const string SitePlanned = "0%";
        public const string RecipeTitle = "Recipe";
        public const string ClearOutputFirst = "CLEAR THE OUTPUT BUFFER FIRST";
        public const string Trickle = "TRICKLE";
        public const string RichNode = "RICH";
        public const string StandardNode = "STANDARD";
        public const string RetrofitTitle = "Retrofit";
        /// <summary>
        /// RetrofitLevelHead abbreviates to "Lv" to keep the column head short, like the other
        /// one-word retrofit heads.
        /// </summary>
        public const string RetrofitLevelHead = "Lv";
        public const string RetrofitRateHead = "Rate";
        public const string RetrofitPoolHead = "Pool";
        public const string RetrofitDomeHead = "Dome";
        public const string RetrofitCostHead = "Cost";
        public const string RetrofitActive = "ACTIVE";
        public const string RetrofitDone = "DONE";
        public const string DepotEmptySlotTip = "Empty slot";
        public const string QueueEtaTip = "Time until the last queued unit is done";
        public const string MaxTier = "MAX TIER";
        /// <summary>
        /// MaxTier and NoResearchChip are uppercase chip texts, matching the other chip labels
        /// nearby.
        /// </summary>
        public const string NoResearchChip = "NO RESEARCH";

        public const string RackFull = "RACK FULL";
        public const string NoParts = "NO PARTS";
        public const string LaunchOrder = "Launch";
        public const string LaunchArmedHint = "Click the ground to send a round.";
        public const string LaunchEmptyHint = "No round assembled yet.";
        public const string FittingFallback = "fitting";
        public const string PlaceExit = "Place exit";
        public const string RichNodeTip = "Rich node: yields more per second";
        public const string StandardNodeTip = "Standard yield";
        public const string PoolTapped = "TAPPED";
        public const string PoolNoTap = "NO TAP";
        /// <summary>
        /// The pool tips call the structure a "Field Tap", while TapOffField calls it "the Tap".
        /// Each text is kept as written.
        /// </summary>
        public const string PoolTappedTip = "A Field Tap is drawing from this pool";
        public const string PoolNoTapTip = "No Field Tap on this pool";
        public const string IsotopeLeftTip = "Isotope left in this pool";
        public const string NeverSpent = "NEVER SPENT";
        /// <summary>
        /// NeverSpent and NeverSpentTip are the chip and tooltip pair for an endless node,
        /// alongside the tapped and untapped pairs above.
        /// </summary>
        public const string NeverSpentTip = "Never runs out";
        public const string GridAegisShieldHint = "Switches the Aegis shield on or off.";
        public const string GridProduce = "Produce";
        public const string GridProduceHint = "Opens the produce menu for this Factory.";
        public const string IsotopePoolName = "Isotope Pool";
        public const string GeothermalVentName = "Geothermal Vent";
        /// <summary>
        /// The alert texts are short title-case phrases without full stops, so several can be
        /// listed together.
        /// </summary>
        public const string AlertSwitchedOff = "Switched off";
        public const string AlertNoPower = "No power";
        public const string AlertNotConnected = "Not connected to grid";
        public const string AlertUnsupplied = "Unsupplied";
        public const string AlertNoFuel = "No fuel";
        public const string AlertNoExit = "No exit";
        public const string AlertDomeDown = "Dome down";
        public const string AlertOutputFull = "Output full";
        public const string AlertNodeEmpty = "Node empty";
        public const string AlertNoInput = "No input";
        /// <summary>
        /// IntegrityTag and StatHp both read "HP" but are independent constants.
        /// </summary>
        public const string IntegrityTag = "HP";
        public const string EarnsNoMassTip = "Switched off: earns no Mass";
        public const string SpendsNoMassTip = "Building nothing: spends no Mass";
        /// <summary>
        /// The three switched-off tips each pair a state with what it does not use or earn, joined
        /// by a colon.
        /// </summary>
        public const string ShieldOffTip = "Shield off: uses no Energy";
        public const string PowerPriorityTitle = "Power priority";
        public const string EfficiencyTitle = "Efficiency";
        public const string TargetTitle = "Target";
        public const string ConverterTitle = "Converter";
        public const string ShieldTitle = "Shield";
        /// <summary>
        /// U+00A0 no-break spaces sit on each side of the arrow, so a line break never falls
        /// between the arrow and the values beside it. An ordinary space there would allow the
        /// wrap.
        /// </summary>
        public const string RatingArrow = "\u00A0→\u00A0";

        public const string NodeUnknownName = "Resource node";

        public const string On = "On";
        /// <summary>
        /// On and Off are general toggle words, separate from PickerOff and from the lowercase
        /// MenuSandboxOffHint.
        /// </summary>
        public const string Off = "Off";
        public const string NotFitted = "Not fitted";
        public const string ConverterNoOverclock = "A Converter cannot be overclocked";
        /// <summary>
        /// The overclock limits are two separate messages: one names a structure that can never be
        /// overclocked, the other names the research that is needed.
        /// </summary>
        public const string NeedsMachineOverclocking = "Needs Machine Overclocking";
        public const string OrdersTitle = "Orders";

        public const string PickerClear = "Clear";
        public const string PickerAnything = "Anything";
        public const string PickerOff = "Off";

        // A second glyph so added and blocked rows read without relying on hue alone.
        public const string ChoicePlus = "+";
        /// <summary>
        /// ChoiceOff is U+2212 MINUS SIGN, while ChoicePlus is ASCII plus.
        /// </summary>
        public const string ChoiceOff = "−";
        public const string OutputsLabel = "Outputs";
        public const string DockOffTip = "Dock: click to choose what leaves here";
        /// <summary>
        /// This edit tip extends DepotEmptySlotTip's "Empty slot" with a middle dot and a click
        /// hint, but the two are not built from each other.
        /// </summary>
        public const string DepotEmptySlotEditTip = "Empty slot · click to assign it an item";
        public const string PinRelease = "Release this slot";
        public const string PinReserve = "Reserve this slot for this item";
        public const string DroneNoDrone = "No drone";
        public const string DroneSetRoute = "Set route";
        public const string DroneNoItem = "No item";
        public const string DroneSourceLead = "SOURCE";
        public const string DroneTargetLead = "TARGET";
        public const string DronePickSource = "Pick source Depot";
        public const string DronePickTarget = "Pick target Depot";
        /// <summary>
        /// DroneSelecting ends with the single ellipsis character U+2026, as HarvesterSelecting
        /// does, unlike the three-dot loading texts.
        /// </summary>
        public const string DroneSelecting = "SELECTING…";
        public const string DronePickingTip = "Click a Depot on the map. Esc cancels.";
        public const string DroneTargetTip = "Target Depot: the drone unloads here";
        public const string DroneItemLead = "ITEM";
        public const string DronePickItem = "Pick item";
        public const string DroneItemTip = "Item the drone ferries";
        public const string DroneLimitLead = "LIMIT";

        /// <summary>
        /// As the tip states, with a limit of 50 the drone stops once the target holds 50 or the
        /// source falls to 50.
        /// </summary>
        public const string DroneLimitTip =
            "The drone stops when the target reaches this stock or the source drops to it";

        public const string DroneLimitHead = "STOCK LIMIT";
        public const string DroneLimitAtTarget = "STOCK AT TARGET";
        public const string DroneLimitAtTargetHint = "Keeps the target filled to the limit";
        public const string DroneLimitAtSource = "STOCK AT SOURCE";
        /// <summary>
        /// The two limit modes are described by hint texts that mirror each other: one keeps the
        /// target filled and the other protects the source.
        /// </summary>
        public const string DroneLimitAtSourceHint = "Never drains the source below the limit";
        public const string DroneUnassign = "UNASSIGN";
        public const string DroneUnassignTip = "Release this drone back beside the pad";
        /// <summary>
        /// The flying-drone tip explains why recall is refused mid-trip. It is display text only.
        /// </summary>
        public const string DroneUnassignFlyingTip = "A flying drone finishes its trip before it can be recalled";
        public const string HarvesterAlone = "Harvester";
        public const string HarvesterBayEmpty = "Empty";
        public const string HarvesterEnergy = "Energy";
        /// <summary>
        /// The range warning names two ways to shorten the route. Both are suggestions in the text.
        /// </summary>
        public const string HarvesterRangeWarning = "Route exceeds battery range. Move the Garage or Refinery closer.";
        public const string HarvesterRouteHead = "Mining route";
        public const string HarvesterRouteDraft = "Draft";
        public const string HarvesterRouteActive = "Active";
        public const string HarvesterRouteNotSet = "Not set";
        public const string HarvesterTitaniumLead = "Titanium";
        public const string HarvesterPickField = "Pick Titanium field";
        public const string HarvesterDeliverLead = "Deliver to";
        public const string HarvesterAssignedRefinery = "Assigned Refinery";
        public const string HarvesterPickRefinery = "Pick Refinery";
        public const string HarvesterSelecting = "Selecting on map…";
        public const string HarvesterPickFieldNotice = "Click anywhere in the Titanium field. Esc cancels.";
        /// <summary>
        /// Both pick notices name Esc as the cancel key in their text.
        /// </summary>
        public const string HarvesterPickRefineryNotice = "Click a completed Titanium Refinery. Esc cancels.";
        public const string HarvesterParkFirst = "Park at the Garage to enable routing.";

        public const string HarvesterAssignHint =
            "Select this Harvester and right-click a Garage to assign it.";

        public const string HarvesterBuilderOnly = "The Builder sets the mining route.";

        /// <summary>
        /// The recall message and HarvesterParkFirst each state one precondition for editing a
        /// route, in separate constants.
        /// </summary>
        public const string HarvesterRecallFirst =
            "Cancel the active route to recall this Harvester before editing.";

        public const string HarvesterChooseBoth = "Choose a Titanium field and a Refinery, then apply the route.";
        public const string HarvesterApply = "Apply route";
        public const string HarvesterDiscard = "Discard draft";
        public const string HarvesterCancelRoute = "Cancel route";
        public const string HarvesterRelease = "Release Harvester";
        public const string GarageCharging = "Charging";
        public const string GarageNoPower = "Charging paused: no power";

        /// <summary>
        /// The garage hint repeats the right-click assignment that HarvesterAssignHint describes
        /// from the Harvester's side.
        /// </summary>
        public const string GarageHint =
            "Select a Harvester and right-click this Garage to assign it. Vehicles on routes keep their bay.";

        public const string RefineryUnloadingHead = "Harvester unloading";
        public const string RefineryPaused = "Unloading paused";
        public const string RefineryNoPower = "No power";
        public const string RefineryBlocked = "Output blocked";
        public const string RefineryReady = "Ready to unload";
        public const string RefinerySpeedHead = "Unloading speed";
        public const string RefineryDockHead = "Dock capacity";
        /// <summary>
        /// RefineryDockValue is a literal "1 Harvester" rather than a text built from a count, and
        /// RefineryReadyNotice repeats the one-at-a-time rule.
        /// </summary>
        public const string RefineryDockValue = "1 Harvester";
        public const string RefineryPausedNotice = "Switch the Refinery on to resume unloading.";
        public const string RefineryNoPowerNotice = "Connect power to unload Harvesters.";
        public const string RefineryBlockedNotice = "Clear the output belt. Remaining ore stays in the Harvester.";
        public const string RefineryReadyNotice = "Connect a belt to the output. Harvesters unload one at a time.";
        public const string SubstrateWaiting = "Waiting for connection";
        public const string SubstrateConnecting = "Connecting";
        public const string SubstratePausedUpgrade = "Collector upgrading · production paused";
        /// <summary>
        /// The paused states join their cause and "production paused" with the middle dot inside
        /// each string.
        /// </summary>
        public const string SubstratePausedPower = "No power · production paused";
        public const string SubstrateActive = "Active";
        public const string SubstrateCollectorRow = "Collector";
        public const string SubstrateSubstationsRow = "Substations";
        public const string SubstrateTotalRow = "Total output";
        /// <summary>
        /// "0 Mass/s" is literal text, not a formatted rate.
        /// </summary>
        public const string SubstrateUnconnected = "Unconnected substations produce 0 Mass/s.";
        public const string SubstrateNoProduction = "No production until connected.";
        public const string SubstrateNeedsCollector = "Needs your Collector";

        // Research screen.
        public const string UpgradesButton = "Research";
        public const string UpgradesButtonTip = "Opens the research screen. Queue upgrades and tier projects here.";
        public const string ResearchTitle = "Research";
        public const string NoResearch = "No research";
        public const string ResearchOpensTechTree = "Click to open the tech tree.";
        public const string ResearchScreenTitle = "Research";

        /// <summary>
        /// The subtitle states the one-item-at-a-time research rule, which ActiveResearchNote
        /// repeats in other words.
        /// </summary>
        public const string ResearchScreenSub =
            "The team researches one item at a time. Belt Research Cores into a Research Lab.";

        public const string TeamTierMark = "TEAM TIER";
        public const string Close = "Close";
        public const string EscKey = "ESC";
        public const string PickRoleToResearch = "Pick a role to steer research.";
        public const string ActiveResearch = "Active research";
        public const string ActiveResearchNote = "Every Research Lab feeds this research.";
        public const string NothingResearching = "Nothing is being researched. Queue an upgrade or a tier.";
        public const string TeamTier = "Team tier";

        public const string TeamTierNote =
            "Opens the next structure tier and the advanced ACU modules for the whole team.";

        /// <summary>
        /// "AFTER TIER 2" and RefitLoadoutNote's "team tier 2" both write the tier number
        /// literally, so a change to that tier means editing both.
        /// </summary>
        public const string TierProjectLocked = "AFTER TIER 2";
        public const string ResearchQueue = "Queue";
        public const string QueueEmpty = "The queue is empty.";
        public const string QueueAdd = "Queue";
        public const string QueueAddTip = "Adds this to the end of the queue.";
        public const string QueueFirst = "First";
        public const string QueueFirstTip = "Moves this to the front of the queue. Its progress is kept.";
        public const string QueueRemove = "Remove";
        /// <summary>
        /// QueueFirstTip and QueueRemoveTip both say progress is kept, in matching sentence
        /// endings.
        /// </summary>
        public const string QueueRemoveTip = "Takes this out of the queue. Its progress is kept.";
        public const string Titanium = "Titanium";
        public const string ExactReserve = "EXACT RESERVE";
        public const string SurveyLocked = "SURVEY LOCKED";

        // Research node states.
        public const string LegendResearched = "Researched";

        public const string LegendActive = "Active";
        public const string LegendQueued = "Queued";
        public const string LegendAvailable = "Available";
        public const string LegendLocked = "Locked";

        /// <summary>
        /// LegendDead shares its words with NoEffectInSim, RefitNoEffect and DeadSuffix. DeadSuffix
        /// starts with a space, so "Boosts output." + DeadSuffix gives "Boosts output. No effect
        /// yet."
        /// </summary>
        public const string LegendDead = "No effect yet";

        // Shown when a node has no effect yet.
        public const string NoEffectInSim = "NO EFFECT YET";

        /// <summary>Appended to tooltips of nodes with no effect yet.</summary>
        public const string DeadSuffix = " No effect yet.";

        /// <summary>Shown when no Builder in the session has taken the node in their loadout.</summary>
        public const string NodeNotInLoadout = "No Builder in the session has this card in their loadout.";

        /// <summary>Shown when the node has no effect yet.</summary>
        public const string NodeNoEffect = "Does nothing yet, so it cannot be researched.";
        public const string RefitTitle = "Refit";
        public const string RefitAbort = "ABORT";
        /// <summary>
        /// The abort tip warns that Mass and Energy already spent are lost. RefitSwitchOnTip
        /// describes the free swap in contrast.
        /// </summary>
        public const string RefitAbortTip = "Cancel this fit. Mass and Energy already spent are lost.";
        public const string RefitActive = "ACTIVE";
        public const string RefitActiveSwapTip = "Built and running. Switch another module on to swap it out.";
        public const string RefitActiveTip = "Built and running.";
        public const string RefitBusy = "ACU BUSY";
        public const string RefitSwitchOn = "SWITCH ON";
        public const string RefitSwitchOnTip = "Already built. Switching costs nothing and takes no time.";
        public const string RefitNoEffect = "NO EFFECT YET";
        public const string RefitNoEffectTip = "Does nothing yet.";
        public const string RefitBuild = "BUILD";

        /// <summary>
        /// The build tip says the ACU stops while fitting. RefitModalSub says the game keeps
        /// running, and the two texts are separate.
        /// </summary>
        public const string RefitBuildTip =
            "Builds this module onto the ACU, which stops while fitting. Engineers speed it up.";

        public const string RefitEmpty = "Empty";
        public const string RefitNothingFitted = "NOTHING FITTED";
        public const string RefitBuiltSwap = "BUILT · FREE AND INSTANT SWAP";
        public const string RefitMass = "MASS";
        /// <summary>
        /// RefitEnergy abbreviates to "NRG" beside RefitMass, while HarvesterEnergy spells out
        /// "Energy".
        /// </summary>
        public const string RefitEnergy = "NRG";
        public const string RefitShowAll = "Show all options";
        public const string RefitHide = "Hide options";
        public const string RefitNoneInLoadout = "No modules in your card loadout.";

        public const string RefitLoadoutNote =
            "Modules from your card loadout. Advanced modules need team tier 2.";

        public const string RefitModalSub = "Builds modules onto the ACU and swaps them. The game keeps running.";

        // Tech tree screen.
        public const string TechTreeTitle = "Tech tree";
        public const string TechTreeSubtitle = "All structures and units, with their inputs and outputs.";
        public const string TechTreeSearch = "Search building, item or function";
        public const string TechTreeAll = "All";
        public const string TechTreeBack = "Back";
        public const string TechTreeEsc = "ESC";

        public const string TechTreeAllTip = "Show every tier.";

        /// <summary>
        /// TechTreeCellEmpty is a single ASCII hyphen, while NoFigure is two.
        /// </summary>
        public const string TechTreeCellEmpty = "-";
        public const string TechTreeEmptyTitle = "Select a building";
        public const string TechTreeEmptyNote = "Click a building for its cost, recipes and links.";
        public const string TechTreeCost = "Cost";
        public const string TechTreeIntegrity = "Integrity";
        public const string TechTreeFootprint = "Footprint";
        public const string TechTreePower = "Power";
        public const string TechTreeRecipes = "Recipes";
        public const string TechTreeFeedsFrom = "Feeds from";
        public const string TechTreeFeedsInto = "Feeds into";
        public const string TechTreeNothingIn = "Nothing feeds this.";
        public const string TechTreeNothingOut = "Nothing takes from this.";
        /// <summary>
        /// TechTreeRecipeArrow is ASCII "-&gt;", unlike the symbol arrows TipArrow and RatingArrow.
        /// </summary>
        public const string TechTreeRecipeArrow = "->";

        // Wave console.
        public const string WaveTag = "Wave";

        /// <summary>Header tag once the enemies reach the perimeter.</summary>
        public const string WaveHqTag = "HQ";

        // Short captions below the wave number.
        public const string WaveCaptionOverrun = "overrun";

        /// <summary>
        /// The wave captions are lowercase, while the readout labels below are title case.
        /// </summary>
        public const string WaveCaptionSandbox = "sandbox";
        public const string WaveCaptionNextUp = "next up";
        public const string WaveReadoutHqLost = "HQ lost";
        public const string WaveReadoutSandbox = "Sandbox";
        public const string WaveReadoutNextWave = "Next wave";
        public const string WaveReadoutInbound = "Inbound";
        public const string WaveReadoutOnField = "On map";

        /// <summary>
        /// The corridor levels clear, light and heavy are lowercase single words, matching the wave
        /// captions.
        /// </summary>
        public const string CorridorClear = "clear";

        public const string CorridorLight = "light";

        public const string CorridorHeavy = "heavy";

        public const string WaveIntelQuiet = "No intel";

        /// <summary>
        /// The call-now label and tip match the gallery's sample button in meaning, but they are
        /// separate constants.
        /// </summary>
        public const string CallWaveNow = "Call wave now";
        public const string CallWaveTip = "Starts the next wave now.";
        public const string WaveConsoleExpand = "Expand wave console";
        /// <summary>
        /// The expand and collapse labels describe the two states of one toggle.
        /// </summary>
        public const string WaveConsoleCollapse = "Collapse wave console";

        // Minimap.
        public const string MinimapNorth = "N";
        /// <summary>
        /// MinimapTitle "Map" is the same as LoadSector and LobbySector, which are independent
        /// constants.
        /// </summary>
        public const string MinimapTitle = "Map";
    }
}
