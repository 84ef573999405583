/*
 * Builds the credits page when the shell asks for it: a root screen element, a title block, two
 * rows of two column blocks and a footer with Back and the build line. The registration hook adds
 * the screen to the shell's table before the first scene loads. Block makes each column's coloured
 * head and returns the column, so the caller can fill it. Rows then fills a column from a flat
 * array, reading two entries at a time. The page shows no live state, so Bind does nothing.
 */
using Perimeter.Client.Hud;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// The Credits screen, on the shared shell body. Two rows under the title: Design & code beside
    /// Art & audio, then Built with beside Thanks, and a footer with Back and the build line.
    /// </summary>
    public sealed class CreditsScreen : ShellScreen
    {
        public const string Sheet = "ShellCredits";

        /// <summary>
        /// Runs before the first scene loads, so the Credits slot is registered before any shell
        /// screen is built; the lambda makes a new screen each time it is called.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() =>
            ShellScreens.Register(ShellSlot.Credits, () => new CreditsScreen(), priority: 10);

        protected override VisualElement Create()
        {
            var root = ShellUi.Screen("shell-credits", "shell-credits");
            HudPanelStyles.Apply(root, Sheet);
            // Position picking lets the root take pointer events, so clicks stop at the page
            // rather than passing to what lies behind it.
            root.pickingMode = PickingMode.Position;

            var top = new ShellBand();
            top.AddToClassList("shell-credits-topline");
            root.Add(top);

            var body = ShellUi.El(root, "shell-credits-body");
            ShellUi.Text(body, "shell-credits-eyebrow", "Credits", true);
            ShellUi.Text(body, "shell-credits-title", "Perimeter", true);

            var rule = new HudGradient();
            rule.AddToClassList("shell-credits-rule");
            body.Add(rule);

            // In each row, the block made with first: true is the left column and the other is the
            // right one.
            var first = ShellUi.El(body, "shell-credits-grid-row.first");
            Rows(Block(first, "Design & code", first: true), Copy.CreditsDesignRows);
            Rows(Block(first, "Art & audio", first: false), Copy.CreditsArtRows);

            var rest = ShellUi.El(body, "shell-credits-grid-row");
            // The Built with column holds a chip container rather than role rows, with one chip
            // per entry of the tools list.
            var tools = ShellUi.El(Block(rest, "Built with", first: true), "shell-credit-chips");
            foreach (var tool in Copy.CreditsTools)
                ShellUi.Text(tools, "shell-credit-chip", tool);
            ShellUi.Text(Block(rest, "Thanks", first: false), "shell-credit-prose", "Inspired by Factorio and Supreme Commander.");

            var footer = ShellUi.El(root, "shell-credits-footer", pickable: true);
            // Flow can be null here, and then Back does nothing.
            var back = ShellUi.Button(footer, "shell-minor.shell-page-back",
                () => Flow?.ShowView(MenuView.Home));
            ShellUi.Text(back, "shell-minor-text", "Back", upper: true);
            ShellUi.Text(footer, "shell-credits-meta",
                Copy.CreditsMeta(ClientUpdater.Running.Build, ClientUpdater.Running.Commit));

            LoadingVisuals.Page(root);
            return root;
        }

        /// <summary>A column head (coloured title over a rule) and the block under it.</summary>
        private static VisualElement Block(VisualElement row, string title, bool first)
        {
            var block = ShellUi.El(row, first ? "shell-credit-block.first" : "shell-credit-block");
            var head = ShellUi.El(block, "shell-credit-head");
            ShellUi.Text(head, "shell-credit-head-title", title, true);
            ShellUi.El(head, "shell-credit-head-rule");
            return block;
        }

        /// <summary>Every other entry is a role followed by the name(s) filling it.</summary>
        private static void Rows(VisualElement block, string[] pairs)
        {
            // The test i + 1 < Length keeps pairs[i + 1] in range. With five entries, i takes 0
            // and 2, giving two rows, and the fifth entry is never shown; an empty or one-entry
            // array adds no rows.
            for (var i = 0; i + 1 < pairs.Length; i += 2)
            {
                var row = ShellUi.El(block, "shell-credit-row");
                ShellUi.Text(row, "shell-credit-role", pairs[i], true);
                ShellUi.Text(row, "shell-credit-name", pairs[i + 1]);
            }
        }

        /// <summary>
        /// No part of this page depends on app or shell data, so binding leaves it as built.
        /// </summary>
        public override void Bind(AppState state, ShellData data) { }
    }
}
