/*
 * Registers eight shell-screen gallery fixtures and holds the helpers they share. Mount builds a
 * screen's gallery root and parents it to the stage, and Member and Lobby produce a fixed
 * three-member lobby. Each fixture's Build mounts one screen and fills an AppState and ShellData
 * from the state string, then binds them. A state with no special case keeps the base data. The
 * lobby fixture opens modals after binding and sets a stage Cleanup to close them. Three fixtures
 * override Translucent to return true.
 */
using System;
using Perimeter.Client.Hud;
using Perimeter.Client.Hud.Gallery;
using Perimeter.Client.Shell;

namespace Perimeter.Client.Shell.Screens.Gallery
{
    // Each case mounts one screen into the stage's own root and binds the states its design
    // review shows. The inputs are fixed, so the same case renders identically in either
    // language.
    public static class ShellFixtures
    {
        /// <summary>
        /// Each key maps to a factory, so every lookup of a key can produce a fresh fixture.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            GalleryFixtures.Register("shell-home", () => new HomeFixture());
            GalleryFixtures.Register("shell-join", () => new JoinFixture());
            GalleryFixtures.Register("shell-lobby", () => new LobbyFixture());
            GalleryFixtures.Register("shell-settings", () => new SettingsFixture());
            GalleryFixtures.Register("shell-credits", () => new CreditsFixture());
            GalleryFixtures.Register("shell-home-backdrop", () => new HomeBackdropFixture());
            GalleryFixtures.Register("shell-loading", () => new LoadingFixture());
            GalleryFixtures.Register("shell-dialogs", () => new DialogsFixture());
        }

        // Screens are unrooted, so mounting one is a build and a parented element.
        internal static T Mount<T>(GalleryStage stage, T screen) where T : ShellScreen
        {
            // PickingMode.Position makes the root itself a target for pointer picking. The screen,
            // not the root, is returned so callers can bind it directly.
            var root = screen.BuildForGallery();
            root.pickingMode = UnityEngine.UIElements.PickingMode.Position;
            stage.Root.Add(root);
            return screen;
        }

        /// <summary>
        /// Every member is created connected; models defaults to an empty string.
        /// </summary>
        internal static LobbyMember Member(string id, string name, int role, bool ready, int colour,
            string models = "")
        {
            return new LobbyMember { Id = id, Name = name, Role = role, Ready = ready, ColorIndex = colour,
                Connected = true, UnitModels = models };
        }

        // A public lobby of three: the ready host, a builder who is not ready, and a member without a role.
        internal static AppState Lobby(bool host)
        {
            // With host true, LocalId "a" equals HostId, so the local player is the host; with
            // false the local player is "b", a guest. Callers index Members[0] to Members[2], so
            // the order is fixed: commander, builder, unassigned.
            var app = new AppState();
            app.Screen = AppScreen.Lobby;
            app.RoomCode = "KX7PQ";
            app.LocalId = host ? "a" : "b";
            app.HostId = "a";
            app.SectorSeed = 1834220917;
            app.RoomVisibility = "public";
            app.Members = new[] {
                Member("a", "Ada", (int)Perimeter.Sim.Role.Commander, true, 5, "150:1"),
                Member("b", "Nora", (int)Perimeter.Sim.Role.Builder, false, 1),
                Member("c", "Emil", (int)Perimeter.Sim.Role.Unassigned, false, 3),
            };
            return app;
        }
    }

    /// <summary>
    /// "loading" leaves Feed null and Build unset. Every other state gets a two-entry feed, but
    /// only "feed" gets a non-empty message.
    /// </summary>
    internal sealed class HomeFixture : GalleryFixture
    {
        public override string Name { get { return "shell-home"; } }
        public override string[] States { get { return new[] { "loading", "feed", "busy-error", "private",
            "update", "update-downloading", "update-failed", "other-server" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            var screen = ShellFixtures.Mount(stage, new HomeScreen());
            var app = new AppState { PlayerName = "Ada" };
            var data = new ShellData();
            if (state != "loading")
                data.Feed = new ShellFeed {
                    commit = "a1b2c3d",
                    fieldLog = new[] {
                        new FieldLogEntry { tag = "a1b2c3d", date = "2026-10-21", text = "Add the shell screens" },
                        new FieldLogEntry { tag = "e4f5a6b", date = "2026-10-20", text = "Fix belt items on corners" }
                    },
                    message = new ShellMessage { text = state == "feed" ? "Playtest tonight at 20:00." : "",
                        level = "info" }
                };
            // Relies on Feed having been set above, since this state is not "loading". Its field
            // log is then replaced by an empty array to go with FeedFailed.
            if (state == "busy-error")
            {
                app.Busy = true;
                app.Error = Copy.JoinRefusal(Copy.JoinRoomFull, null);
                data.FeedFailed = true;
                data.Feed.fieldLog = new FieldLogEntry[0];
            }
            if (state == "private") app.HostVisibility = "private";
            if (state != "loading") data.Build = 1579;
            if (state == "other-server") data.OtherServer = "ws://localhost:2567";
            // All three update states start as Available for build 1590. Downloading and failed
            // then overwrite the phase, adding progress 0.42 or an error text.
            if (state.StartsWith("update", StringComparison.Ordinal))
            {
                data.Update = new UpdateView { Phase = UpdatePhase.Available, Build = 1590 };
                if (state == "update-downloading") { data.Update.Phase = UpdatePhase.Downloading; data.Update.Progress = 0.42f; }
                if (state == "update-failed") { data.Update.Phase = UpdatePhase.Failed; data.Update.Error = "The download is damaged. Try again."; }
            }
            screen.Bind(app, data);
        }
    }

    /// <summary>
    /// "loading" leaves Rooms null, while "empty" and "connecting" set a zero-length array. The
    /// code input grows across the states: two characters, then four, then all five.
    /// </summary>
    internal sealed class JoinFixture : GalleryFixture
    {
        public override string Name { get { return "shell-join"; } }
        public override string[] States { get { return new[] { "loading", "empty", "rooms", "down", "connecting" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            var screen = ShellFixtures.Mount(stage, new JoinScreen());
            var app = new AppState { View = MenuView.Join, PlayerName = "Ada" };
            var data = new ShellData { Endpoint = "ws://127.0.0.1:2567" };
            switch (state)
            {
                case "empty":
                    data.Rooms = new RoomListing[0];
                    app.CodeInput = "KX";
                    break;
                case "rooms":
                    // Three listings cover a joinable room at 2 of 6, a full room at 6 of 6, and a
                    // room already playing at wave 7.
                    data.Rooms = new[] {
                        new RoomListing { code = "KX7PQ", hostName = "Ada", players = 2, maxPlayers = 6, phase = "lobby", seed = 1834220917 },
                        new RoomListing { code = "M3RTV", hostName = "Nora", players = 6, maxPlayers = 6, phase = "lobby" },
                        new RoomListing { code = "Z9QWE", hostName = "Emil", players = 3, maxPlayers = 6, phase = "playing", wave = 7 }
                    };
                    app.CodeInput = "KX7PQ";
                    break;
                case "down":
                    data.RoomsFailed = true;
                    app.CodeInput = "KX7P";
                    app.Error = Copy.JoinRefusal(Copy.JoinCodeInvalid, null);
                    break;
                case "connecting":
                    data.Rooms = new RoomListing[0];
                    app.CodeInput = "KX7PQ";
                    app.Busy = true;
                    break;
            }
            screen.Bind(app, data);
        }
    }

    /// <summary>
    /// "guest" is the only state that builds the lobby with host false. "all-ready" swaps in two
    /// members who are both ready.
    /// </summary>
    internal sealed class LobbyFixture : GalleryFixture
    {
        public override string Name { get { return "shell-lobby"; } }
        public override string[] States { get { return new[] { "host", "guest", "all-ready", "preparing", "colours", "models" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            var screen = ShellFixtures.Mount(stage, new LobbyScreen());
            var app = ShellFixtures.Lobby(state != "guest");
            switch (state)
            {
                case "guest":
                    app.RoomVisibility = "private";
                    app.EnemyFaction = "foundry";
                    app.GeneratorCap = 0;
                    break;
                case "all-ready":
                    app.Members = new[] {
                        ShellFixtures.Member("a", "Ada", (int)Perimeter.Sim.Role.Commander, true, 5, "150:1"),
                        ShellFixtures.Member("b", "Nora", (int)Perimeter.Sim.Role.Builder, true, 1)
                    };
                    app.EnemyFaction = "weave";
                    break;
                case "preparing":
                    app.SectorPreparing = true;
                    break;
            }
            screen.Bind(app, new ShellData());
            // Two lines of chat exercise the log.
            double clock = UnityEngine.Time.realtimeSinceStartupAsDouble * 1000;
            // The seconds clock is scaled by 1000 to milliseconds, and both entries share that one
            // timestamp. RedrawChat runs after the receives so the log shows them.
            screen.ChatStore.Receive(new ChatEntry { Id = 1, PlayerId = "a", Name = "Ada", ColorIndex = 5, Text = "Ready when you are." }, clock);
            screen.ChatStore.Receive(new ChatEntry { Id = 2, PlayerId = "b", Name = "Nora", ColorIndex = 1, Text = "Taking Builder." }, clock);
            screen.RedrawChat();
            // The modals open after binding and chat. The Cleanup closes whichever one opened.
            if (state == "colours") screen.Modals.OpenColours();
            if (state == "models") screen.Modals.OpenModels();
            stage.Cleanup = delegate { screen.Modals.Close(); };
        }
    }

    /// <summary>
    /// "video" and "video-vsync" stay on the tab the screen opens with, since ShowTab is called
    /// only for the other four states.
    /// </summary>
    internal sealed class SettingsFixture : GalleryFixture
    {
        public override string Name { get { return "shell-settings"; } }
        public override string[] States { get { return new[] { "video", "video-vsync", "graphics", "audio", "controls", "interface" }; } }
        public override bool Translucent { get { return true; } }

        public override void Build(GalleryStage stage, string state)
        {
            var screen = ShellFixtures.Mount(stage, new SettingsScreen());
            // CursorLock is on only for "controls". VSync and the 1600 by 900 resolution apply
            // only to "video-vsync"; every other state leaves both dimensions at 0.
            var prefs = new Perimeter.Client.Preferences {
                UiScale = 110, RenderScale = 85, FrameCap = 60, CursorLock = state == "controls",
                MasterVolume = 65, ShieldDomeTier = "high", GroundMarks = "weapons", StatusLine = "detailed", EdgePan = "always",
                VSync = state == "video-vsync",
                ResolutionWidth = state == "video-vsync" ? 1600 : 0,
                ResolutionHeight = state == "video-vsync" ? 900 : 0
            };
            screen.Bind(new AppState { SettingsOpen = true }, new ShellData { Prefs = prefs });
            if (state == "graphics") screen.ShowTab(SettingsScreen.Tab.Graphics);
            else if (state == "audio") screen.ShowTab(SettingsScreen.Tab.Audio);
            else if (state == "controls") screen.ShowTab(SettingsScreen.Tab.Controls);
            else if (state == "interface") screen.ShowTab(SettingsScreen.Tab.Interface);
        }
    }

    internal sealed class CreditsFixture : GalleryFixture
    {
        public override string Name { get { return "shell-credits"; } }
        public override string[] States { get { return new[] { "credits" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            var screen = ShellFixtures.Mount(stage, new CreditsScreen());
            screen.Bind(new AppState { View = MenuView.Credits }, new ShellData());
        }
    }

    /// <summary>
    /// One field-log entry and an empty message give the home screen minimal content over its
    /// backdrop.
    /// </summary>
    internal sealed class HomeBackdropFixture : GalleryFixture
    {
        public override string Name { get { return "shell-home-backdrop"; } }
        public override string[] States { get { return new[] { "home" }; } }
        public override bool Translucent { get { return true; } }

        public override void Build(GalleryStage stage, string state)
        {
            var screen = ShellFixtures.Mount(stage, new HomeScreen());
            var data = new ShellData { Feed = new ShellFeed {
                commit = "a1b2c3d",
                fieldLog = new[] { new FieldLogEntry { tag = "a1b2c3d", date = "2026-10-21", text = "Add the shell screens" } },
                message = new ShellMessage { text = "", level = "info" }
            } };
            screen.Bind(new AppState { PlayerName = "Ada" }, data);
        }
    }

    /// <summary>
    /// Members load at 55 and 30 percent, and the third member is already loaded. "holding" raises
    /// progress to 1 and marks member 0 loaded, while member 1 stays at 30 percent and not loaded.
    /// </summary>
    internal sealed class LoadingFixture : GalleryFixture
    {
        public override string Name { get { return "shell-loading"; } }
        public override string[] States { get { return new[] { "loading", "holding", "failed" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            var screen = ShellFixtures.Mount(stage, new LoadingScreen());
            var app = ShellFixtures.Lobby(true);
            app.Screen = AppScreen.Loading;
            app.LoadLabel = "Building terrain and units...";
            app.LoadProgress = 0.55f;
            app.Members[0].LoadPercent = 55;
            app.Members[1].LoadPercent = 30;
            app.Members[2].Loaded = true;
            if (state == "holding")
            {
                app.LoadProgress = 1f;
                app.WaitingForPlayers = true;
                app.Members[0].Loaded = true;
            }
            if (state == "failed") app.LoadError = "Failed to start: the sector map did not arrive.";
            screen.Bind(app, new ShellData());
        }
    }

    /// <summary>
    /// The default branch serves "leave" and any unlisted state. Each case has its own block so
    /// every branch can declare its own screen variable.
    /// </summary>
    internal sealed class DialogsFixture : GalleryFixture
    {
        public override string Name { get { return "shell-dialogs"; } }
        public override string[] States { get { return new[] { "resume", "resume-busy", "reconnecting", "leave" }; } }
        public override bool Translucent { get { return true; } }

        public override void Build(GalleryStage stage, string state)
        {
            switch (state)
            {
                case "resume":
                case "resume-busy":
                {
                    var screen = ShellFixtures.Mount(stage, new ResumeScreen());
                    screen.Bind(new AppState { ResumePrompt = true, Busy = state == "resume-busy" }, new ShellData());
                    break;
                }
                case "reconnecting":
                {
                    var screen = ShellFixtures.Mount(stage, new ReconnectingScreen());
                    screen.Bind(new AppState { Reconnecting = true }, new ShellData());
                    break;
                }
                default:
                {
                    var screen = ShellFixtures.Mount(stage, new LeaveScreen());
                    screen.Bind(new AppState { LeaveConfirm = true }, new ShellData());
                    break;
                }
            }
        }
    }
}
