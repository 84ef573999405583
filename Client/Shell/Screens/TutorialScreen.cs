/*
 * Builds the tutorial page once and refreshes it on every bind. Create makes one card per entry in
 * Chapters and keeps each card's button and state label at the same index in two arrays. Bind
 * reads those arrays to mark chapters completed from prefs, to disable controls while a tutorial
 * is being hosted or loaded, and to show either the preparing line or the error. Clicking a card
 * asks Flow to host that chapter, and Back returns to the Home view.
 */
using Perimeter.Client.Hud;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens;

/// <summary>
/// Player-selected tutorial entry. Chapters are authored as two roles and ordered Builder first, but
/// neither gates the other.
/// </summary>
public sealed class TutorialScreen : ShellScreen
{
    public const string Sheet = "ShellTutorial";
    /// <summary>
    /// Index order sets card order and the index into cards and states, which are sized 2 to match
    /// this array.
    /// </summary>
    private static readonly string[] Chapters = { "builder", "commander" };
    private readonly HudButton[] cards = new HudButton[2];
    private readonly ShellText[] states = new ShellText[2];
    private ShellText preparing, error;
    private HudButton back;

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Register() =>
        ShellScreens.Register(ShellSlot.Tutorial, () => new TutorialScreen(), 10);

    protected override VisualElement Create()
    {
        var root = ShellUi.Screen("shell-tutorial", "shell-tutorial");
        HudPanelStyles.Apply(root, Sheet);
        root.pickingMode = PickingMode.Position;

        var body = ShellUi.El(root, "shell-tutorial-body", true);
        var eyebrow = ShellUi.El(body, "shell-eyebrow");
        ShellUi.El(eyebrow, "shell-eyebrow-rule");
        ShellUi.Text(eyebrow, "shell-eyebrow-text", "Training", true);
        ShellUi.Text(body, "shell-tutorial-title", "Tutorial", true);
        ShellUi.Text(body, "shell-tutorial-lead",
            "One chapter per role. Play both to learn what each role gives the other. Builder first is recommended.");
        var cardStrip = ShellUi.El(body, "shell-tutorial-cards", true);
        for (int card = 0; card < Chapters.Length; card++)
        {
            // Copied to a local so each click lambda captures its own chapter rather than the
            // shared loop variable.
            string chapter = Chapters[card];
            // ShellUi splits the classes on '.', so the first card gets both "shell-tutorial-card"
            // and "first".
            var start = ShellUi.Button(cardStrip,
                card == 0 ? "shell-tutorial-card.first" : "shell-tutorial-card",
                () => Flow?.HostTutorial(chapter, ""));
            start.name = "tutorial-card-" + chapter;
            ShellUi.Text(start, "shell-tutorial-card-index", Copy.TutorialCardIndex(card));
            ShellUi.Text(start, "shell-tutorial-card-name", Copy.TutorialChapterName(chapter), true);
            ShellUi.Text(start, "shell-tutorial-card-role", Copy.TutorialChapterRole(chapter), true);
            ShellUi.Text(start, "shell-tutorial-card-summary", Copy.TutorialChapterSummary(chapter));
            states[card] = ShellUi.Text(start, "shell-tutorial-card-state");
            cards[card] = start;
        }
        preparing = ShellUi.Text(body, "shell-tutorial-preparing", "Preparing tutorial", true);
        error = ShellUi.Text(body, "shell-error.shell-tutorial-error");

        var footer = ShellUi.El(root, "shell-tutorial-footer", true);
        back = ShellUi.Button(footer, "shell-minor.shell-page-back", () => Flow?.ShowView(MenuView.Home));
        ShellUi.Text(back, "shell-minor-text", "Back", true);

        LoadingVisuals.Page(root);
        return root;
    }

    public override void Bind(AppState s, ShellData d)
    {
        // Busy only while a tutorial is named and the app is busy or loading; with Tutorial "" and
        // Busy true, cards are still disabled at the SetEnabled call below, but Back stays
        // enabled.
        bool busy = s.Tutorial != "" && (s.Busy || s.Screen == AppScreen.Loading);
        for (int card = 0; card < Chapters.Length; card++)
        {
            // With no Prefs, every card shows Start.
            bool complete = d.Prefs != null && d.Prefs.TutorialCompleted(Chapters[card]);
            ShellUi.SetClass(cards[card], "complete", complete);
            states[card].SetUpper(complete ? "Completed" : "Start");
            cards[card].SetEnabled(!busy && !s.Busy);
        }
        back.SetEnabled(!busy);
        ShellUi.Show(preparing, busy);
        // The error is hidden while busy, yet its text is still updated.
        bool hasError = !busy && s.Error != "";
        ShellUi.Show(error, hasError);
        error.Set(s.Error);
    }
}
