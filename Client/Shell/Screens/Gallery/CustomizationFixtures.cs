/*
 * Registers one fixture that opens the customization panel from a lobby. In Build, the panel is
 * put into one of four states. Check then inspects the panel and reports on it. The lobby field
 * carries the screen from Build to Check. If Check runs on an instance whose Build never ran, it
 * reports a missing screen instead of throwing.
 */
using Perimeter.Client.Hud.Gallery;

namespace Perimeter.Client.Shell.Screens.Gallery
{
    public static class CustomizationFixtures
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            GalleryFixtures.Register("shell-customization", () => new CustomizationFixture());
        }
    }

    internal sealed class CustomizationFixture : GalleryFixture
    {
        /// <summary>
        /// Set by Build and read by Check; null until Build has run.
        /// </summary>
        LobbyScreen lobby;

        public override string Name { get { return "shell-customization"; } }
        public override string[] States { get { return new[] { "commander", "list-open", "single-hull", "controls" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            lobby = ShellFixtures.Mount(stage, new LobbyScreen());
            var app = ShellFixtures.Lobby(true);
            app.PlayerName = "Ada";
            lobby.Bind(app, new ShellData());
            lobby.Modals.OpenModels();
            // The panel is read only after OpenModels has opened the models modal.
            var c = lobby.Modals.Customization;
            // State setup runs before c.Bind(app), so the panel binds with its list already open,
            // its unit already chosen or its hover and focus forced. "commander" matches no case
            // and binds the default view.
            switch (state)
            {
                case "list-open": c.ToggleList(); break;
                case "single-hull": c.SelectUnit((int)Perimeter.Sim.UnitType.EngineerT1); break;
                case "controls":
                    c.RowButton((int)Perimeter.Sim.UnitType.Dragoon).ForceHover = true;
                    c.Select.ForceFocus = true;
                    break;
            }
            c.Bind(app);
            stage.Cleanup = delegate { lobby.Modals.Close(); };
        }

        /// <summary>
        /// Verifies five things. The stylesheet applied (root resolved as absolute), the panel is
        /// displayed as flex, and the preview rendered at least one hull. For list-open the list
        /// must be open, and for single-hull the picker must be disabled. Every state, passing or
        /// not, adds a note with the rendered count.
        /// </summary>
        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            var c = lobby == null ? null : lobby.Modals.Customization;
            // Returns early, so the checks below never dereference a null panel.
            if (c == null) { report.Fail("no customization screen"); return; }
            if (c.Root.resolvedStyle.position != UnityEngine.UIElements.Position.Absolute)
                report.Fail("CustomizationScreen.uss did not take effect (root is not absolute)");
            if (c.Root.resolvedStyle.display != UnityEngine.UIElements.DisplayStyle.Flex)
                report.Fail("the customization screen is not shown");
            if (c.Preview.Rendered == 0)
                report.Fail("the preview camera rendered no hull");
            if (state == "list-open" && !c.ListOpen) report.Fail("the model list did not open");
            if (state == "single-hull" && c.Select.enabledSelf) report.Fail("a one-model unit has an enabled picker");
            report.Notes.Add("customization " + state + ": " + c.Preview.Rendered + " stills rendered");
        }
    }
}
