using System.Collections.Generic;
using Perimeter.Client.Hud;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens;

/// <summary>
/// Shared chrome for the ceremony modals that sit over a live shell: the new
/// tier's picks and the collection's pack-opening browser. One scrim, one
/// title row with an ESC-marked close, the rest of the screen behind it
/// decorated rather than interactive.
/// </summary>
public abstract class CardOverlay
{
    /// <summary>
    /// Style sheet name applied to every ceremony root, so all ceremonies share one sheet.
    /// </summary>
    public const string Sheet = "ShellCards";

    /// <summary>The topmost open ceremony, or none. ESC is routed here first.</summary>
    public static CardOverlay Active => Stack.Count > 0 ? Stack[^1] : null;

    /// <summary>Stacked by open order: the gallery can stand over a pick.</summary>
    static readonly List<CardOverlay> Stack = new();

    readonly VisualElement screen;
    protected readonly System.Func<ShellFlow> Flow;
    protected readonly System.Func<AppState> State;

    public VisualElement Root { get; }
    protected HudFrame Dialog { get; }
    protected VisualElement HeadRight { get; }
    protected VisualElement Body { get; }
    protected ShellText TitleText { get; }

    /// <summary>What we hid, so closing puts the screen back exactly as it was.</summary>
    readonly List<VisualElement> covered = new();

    /// <summary>Whether a click on the scrim goes back.</summary>
    protected bool ScrimCloses = true;

    public abstract void Bind(AppState s);

    protected CardOverlay(VisualElement screen, System.Func<ShellFlow> flow,
        System.Func<AppState> state, string title, string classes)
    {
        this.screen = screen;
        Flow = flow;
        State = state;

        Root = ShellUi.El(screen, $"shell-modal.card-overlay.{classes}", pickable: true);
        HudPanelStyles.Apply(Root, Sheet);

        var scrim = ShellUi.El(Root, "shell-modal-scrim.card-scrim", pickable: true);
        // The scrim routes through Back rather than Close, so a subclass's Back override also
        // governs scrim clicks.
        scrim.RegisterCallback<ClickEvent>(_ => { if (ScrimCloses) Back(); });

        Dialog = ShellUi.Frame(Root, "shell-modal-dialog.card-dialog.floating", pickable: true);

        // A title row - the mark, the title, and the close on the right -
        // rather than a flat header strip.
        var header = ShellUi.Frame(Dialog, "shell-modal-head", pickable: true);
        var titleBox = ShellUi.El(header, "shell-modal-title");
        ShellUi.El(titleBox, "shell-modal-mark");
        TitleText = ShellUi.Text(titleBox, "shell-modal-title-text", title, upper: true);

        HeadRight = ShellUi.El(header, "card-head-right", pickable: true);
        var close = ShellUi.El(HeadRight, "shell-modal-close", pickable: true);
        ShellUi.Text(close, "shell-modal-esc", "ESC");
        ShellUi.Button(close, "shell-modal-x", () => Back(), "x").SetTooltip("Close");

        Body = ShellUi.El(Dialog, "shell-modal-body.card-body", pickable: true);

        // Starts hidden, so IsOpen is false and Close is a no-op until Show runs.
        Root.style.display = DisplayStyle.None;
    }

    public bool IsOpen => Root.style.display == DisplayStyle.Flex;

    /// <summary>
    /// Puts the modal above the screen and decorates the screen behind it. The
    /// screen's own surfaces are all interactive themselves, so they have to
    /// wait rather than sit on top of the dialog.
    /// </summary>
    protected void Show()
    {
        Stack.Remove(this); // a re-open lifts this window above one opened over it
        Stack.Add(this);
        Root.style.display = DisplayStyle.Flex;
        Root.BringToFront();
        Cover();
    }

    /// <summary>One layer down; by default this closes the window.</summary>
    public virtual bool Back() => Close();

    /// <summary>Closes only this window, whatever is stacked over it.</summary>
    public bool Close()
    {
        // A second Close returns false without calling Closed again, so Closed runs once per open.
        if (!IsOpen) return false;
        Root.style.display = DisplayStyle.None;
        Stack.Remove(this);
        foreach (var e in covered) ShellUi.SetClass(e, "hud-decor", false);
        covered.Clear();
        Closed();
        return true;
    }

    protected virtual void Closed() { }

    void Cover()
    {
        // A re-open while already open first restores what it hid, then recomputes the set from
        // the screen as it is now.
        foreach (var e in covered) ShellUi.SetClass(e, "hud-decor", false);
        covered.Clear();
        for (var i = 0; i < screen.childCount; i++)
        {
            var e = screen[i];
            // Elements that already carry the decor class are left alone and not recorded, so
            // closing never clears decor this window did not add. Another open ceremony's root is
            // a screen child too, so a window opened over it decorates it.
            if (e == Root || e.ClassListContains("hud-decor")
                || e.style.display == DisplayStyle.None)
                continue;
            ShellUi.SetClass(e, "hud-decor", true);
            covered.Add(e);
        }
    }

    /// <summary>The slugs a player already owns, as a lookup.</summary>
    protected static HashSet<string> OwnedSet(ProfileData profile)
    {
        var owned = new HashSet<string>();
        // A missing profile or unlock list yields an empty set, not an error.
        if (profile?.unlocked == null) return owned;
        foreach (var slug in profile.unlocked) owned.Add(slug);
        return owned;
    }

    /// <summary>One card with the given size class, added to the parent and
    /// reporting its clicks.</summary>
    protected static HudCard NewCard(VisualElement parent, string size,
        System.Action<HudCard> clicked)
    {
        var card = new HudCard();
        if (!string.IsNullOrEmpty(size)) card.AddToClassList(size);
        if (clicked != null) card.Clicked += clicked;
        // With no parent the card is still built and returned, just unattached.
        parent?.Add(card);
        return card;
    }

    /// <summary>
    /// Static state would otherwise carry over between play sessions when the domain is not
    /// reloaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetForPlay()
    {
        Stack.Clear();
    }
}
