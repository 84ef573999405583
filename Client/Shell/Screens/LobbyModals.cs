/*
 * Builds two lobby modals, a ten-swatch player-colour picker and a models modal supplied by
 * CustomizationScreen, and keeps at most one visible. Open hides the other modal, marks the
 * lobby's earlier children with "hud-decor", records itself in the static Active and binds. Close
 * hides both, shuts any customization list and releases its previews when models was open, removes
 * the cover and clears Active. Flow and state are read through delegates at each use rather than
 * stored.
 */
using Perimeter.Client.Hud;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    // The colours and models modals. They are built into the lobby screen, and opening one covers
    // everything already built there.
    public sealed class LobbyModals
    {
        /// <summary>
        /// The parts of one colour button that Bind updates.
        /// </summary>
        private sealed class Swatch
        {
            public HudButton Button;
            public VisualElement Chip;
            public ShellText Holder;
        }

        /// <summary>
        /// Called at each use, so the current flow and state are read rather than values captured
        /// at construction.
        /// </summary>
        private readonly System.Func<ShellFlow> flow;
        private readonly System.Func<AppState> state;
        private readonly VisualElement colours, models;
        private readonly CustomizationScreen custom;
        private readonly Swatch[] swatches = new Swatch[10];
        /// <summary>
        /// The lobby's children as they were before the modals were added; only these get covered.
        /// </summary>
        private readonly VisualElement[] behind;

        // The lobby modals that are open, or null.
        public static LobbyModals Active { get; private set; }

        public LobbyModals(VisualElement screen, System.Func<ShellFlow> flow,
            System.Func<AppState> state)
        {
            this.flow = flow;
            this.state = state;
            // The modals cover the whole lobby screen, so everything already built there goes behind
            // them.
            behind = new VisualElement[screen.childCount];
            // Taken before any modal is added, so the modals themselves are never covered.
            for (int i = 0; i < behind.Length; i++) behind[i] = screen[i];
            colours = Modal(screen, "Player colour", out VisualElement colourBody);
            ShellUi.Text(colourBody, "shell-modal-note",
                "Your colour tints the accent panels of everything you build.");
            VisualElement grid = ShellUi.El(colourBody, "lobby-colour-grid", true);
            VisualElement line = null;
            for (int i = 0; i < swatches.Length; i++)
            {
                // Two swatches per line: an even index starts a new line and the following odd
                // index joins it.
                if (i % 2 == 0) line = ShellUi.El(grid, i == 0 ? "lobby-colour-line.first" : "lobby-colour-line", true);
                // A copy per iteration, because the lambda would otherwise capture the shared loop
                // variable and every swatch would pick the same index.
                int index = i;
                var s = new Swatch
                {
                    Button = ShellUi.Button(line, i % 2 == 0 ? "lobby-colour-swatch.first" : "lobby-colour-swatch",
                        () => PickColour(index)),
                };
                s.Chip = ShellUi.El(s.Button, "lobby-colour-chip.first");
                ShellUi.SetSwatch(s.Chip, World.OwnerColor(i));
                ShellUi.Text(s.Button, "lobby-colour-name", Copy.OwnerColorName(i), true);
                s.Holder = ShellUi.Text(s.Button, "lobby-colour-holder");
                swatches[i] = s;
            }
            // The models modal is CustomizationScreen's root, and its close callback is this
            // Close.
            custom = new CustomizationScreen(screen, flow, state, () => Close());
            models = custom.Root;
            colours.style.display = DisplayStyle.None;
            models.style.display = DisplayStyle.None;
        }

        public CustomizationScreen Customization => custom;

        // The modal dialog shell: a head with its close action over a body.
        private VisualElement Modal(VisualElement screen, string title, out VisualElement body)
        {
            VisualElement modal = ShellUi.El(screen, "shell-modal", true);
            VisualElement scrim = ShellUi.El(modal, "shell-modal-scrim", true);
            // Clicking the backdrop closes whichever modal is open.
            scrim.RegisterCallback<ClickEvent>(_ => Close()); // backdrop resume action
            HudFrame dialog = ShellUi.Frame(modal, "shell-modal-dialog.floating");
            HudFrame head = ShellUi.Frame(dialog, "shell-modal-head");
            VisualElement t = ShellUi.El(head, "shell-modal-title");
            ShellUi.El(t, "shell-modal-mark");
            ShellUi.Text(t, "shell-modal-title-text", title, true);
            // The modal carries its own dismiss action beside the ESC hint.
            VisualElement close = ShellUi.El(head, "shell-modal-close", true);
            ShellUi.Text(close, "shell-modal-esc", "ESC");
            ShellUi.Button(close, "shell-modal-x", () => Close(), "x").SetTooltip("Close");
            body = ShellUi.El(dialog, "shell-modal-body", true);
            return modal;
        }

        /// <summary>
        /// Also checks the inline style, which shows an Open even before the resolved style
        /// reflects it.
        /// </summary>
        public bool ColoursOpen => colours.resolvedStyle.display != DisplayStyle.None
                                   || colours.style.display == DisplayStyle.Flex;

        public void OpenColours()
        {
            Open(colours, models);
        }

        public void OpenModels()
        {
            Open(models, colours);
        }

        /// <summary>
        /// The other modal is hidden first, so at most one is shown.
        /// </summary>
        private void Open(VisualElement show, VisualElement hide)
        {
            hide.style.display = DisplayStyle.None;
            show.style.display = DisplayStyle.Flex;
            Covered(true);
            Active = this;
            Bind(state());
        }

        // One step of the lobby's ESC ladder: an open customization list closes first, then the
        // modal.
        public bool Back()
        {
            // An open customization list absorbs this step; only if none was closed does the modal
            // close.
            if (models.style.display == DisplayStyle.Flex && custom.CloseList()) return true;
            return Close();
        }

        public bool Close()
        {
            // Records whether anything was open before hiding, so callers can tell if this step
            // dismissed something.
            bool any = colours.style.display == DisplayStyle.Flex || models.style.display == DisplayStyle.Flex;
            if (models.style.display == DisplayStyle.Flex)
            {
                custom.CloseList();
                custom.ReleasePreviews();
            }
            colours.style.display = DisplayStyle.None;
            models.style.display = DisplayStyle.None;
            Covered(false);
            // Another instance's registration is left in place.
            if (Active == this) Active = null;
            return any;
        }

        private void Covered(bool on)
        {
            if (behind == null) return;
            foreach (VisualElement v in behind) ShellUi.SetClass(v, "hud-decor", on);
        }

        public void Bind(AppState s)
        {
            // Any state outside the lobby closes the modals instead of binding them.
            if (s.Screen != AppScreen.Lobby) { Close(); return; }
            ShellRules.ColorChoice[] c = ShellRules.ColorChoices(s.Members, s.LocalId);
            for (int i = 0; i < swatches.Length; i++)
            {
                // Reads c[i] for each of the ten swatches, so ColorChoices must return at least
                // ten entries.
                ShellRules.ColorChoice choice = c[i];
                Swatch sw = swatches[i];
                sw.Button.Selected = choice.Selected;
                sw.Button.SetEnabled(choice.TakenBy == null);
                Color color = World.OwnerColor(i);
                // A taken colour shows its holder, never black.
                ShellUi.SetSwatch(sw.Chip, choice.TakenBy == null ? color : new Color(color.r * 0.35f, color.g * 0.35f, color.b * 0.35f, 1f));
                // The holder's name, "yours" for the local pick, or blank.
                sw.Holder.Set(choice.TakenBy ?? (choice.Selected ? "yours" : ""));
            }
            // Customization is bound only while its modal is visible.
            if (models.style.display == DisplayStyle.Flex) custom.Bind(s);
        }

        private void PickColour(int index)
        {
            // flow() may return null, in which case no colour is sent but the modal still closes.
            flow()?.SetColor(index);
            Close();
        }
    }
}
