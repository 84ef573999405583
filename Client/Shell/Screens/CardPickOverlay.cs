using System.Collections.Generic;
using Perimeter.Client;
using Perimeter.Client.Hud;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens;

/// <summary>
/// The new tier's picks: the three cards deal face down and turn, before one
/// of them is chosen and kept. Unseen tier rewards are dealt first; `Later`
/// keeps everything owed.
/// </summary>
public sealed class CardPickOverlay : CardOverlay
{
    /// <summary>
    /// Static, so seen rewards and deferrals persist across opens and closes until play restarts or
    /// OpenPicks clears deferrals.
    /// </summary>
    static readonly HashSet<string> SeenRewards = new();
    static readonly HashSet<string> Deferred = new();

    // Timing of the deal and the reveal, in seconds.
    const float DealStep = 0.14f;
    const float RevealAt = 0.60f;
    const float RevealStep = 0.24f;
    const float FlipSettle = 0.50f;

    readonly ShellText eyebrow;
    readonly HudChip roleChip;
    readonly ShellText note;
    readonly VisualElement row;
    readonly VisualElement banner;
    readonly ShellText bannerText;
    readonly HudButton later;
    readonly HudPlate keep;
    readonly List<HudCard> cards = new();

    ProfileOffer offer; // the offer on screen, or none
    HudCard chosen; // the card the victor means to keep
    bool rewards; // the tier's gained cards, dealt before its picks
    bool busy;
    bool kept;
    int index; // which pick this is, of how many
    int total;
    IVisualElementScheduledItem armTimer;

    public CardPickOverlay(VisualElement screen, System.Func<ShellFlow> flow,
        System.Func<AppState> state) : base(screen, flow, state, "Choose a card", "pick-overlay")
    {
        // A pick is the game asking, not the player deciding to look: the
        // scrim does not close it, and ESC says Later.
        ScrimCloses = false;

        var top = ShellUi.El(Body, "pick-top");
        eyebrow = ShellUi.Text(top, "pick-eyebrow");
        // The role above the deal: the same chip the cards carry, stamped on its own.
        roleChip = new HudChip();
        roleChip.AddToClassList("card-role-chip");
        top.Add(roleChip);
        note = ShellUi.Text(Body, "pick-note");

        var stage = ShellUi.El(Body, "pick-stage", pickable: true);
        row = ShellUi.El(stage, "pick-row", pickable: true);

        banner = ShellUi.El(Body, "pick-banner");
        ShellUi.El(banner, "pick-banner-mark");
        bannerText = ShellUi.Text(banner, "pick-banner-text");

        var actions = ShellUi.El(Body, "pick-actions", pickable: true);
        later = ShellUi.Button(actions, "shell-action.pick-later", Later, "Later");
        keep = new HudPlate(Keep) { name = "pick-keep" };
        keep.AddToClassList("pick-keep");
        actions.Add(keep);
    }

    /// <summary>Picks owed and unchosen, for the entry into the ceremony.</summary>
    public static int Waiting(AppState s) => s.Profile?.offers?.Length ?? 0;

    /// <summary>True when the victor has ceremony waiting: a win of challenge
    /// cards that has not been seen, or a pick that is not deferred.</summary>
    public bool Due(AppState s)
    {
        var profile = s.Profile;
        if (profile == null) return false;
        if (UnseenRewards(profile).Count > 0) return true;
        foreach (var offer in profile.offers ?? System.Array.Empty<ProfileOffer>())
            if (!Deferred.Contains(offer.id)) return true;
        return false;
    }

    public void OpenIfDue(AppState s)
    {
        // Never opens on its own over another ceremony, even one of a different kind.
        if (IsOpen || Active != null || !Due(s)) return;
        Start(s, fromButton: false);
    }

    /// <summary>
    /// The explicit button brings back every deferred pick, so Start counts them all.
    /// </summary>
    public void OpenPicks() { Deferred.Clear(); Start(State(), fromButton: true); }

    void Start(AppState s, bool fromButton)
    {
        var profile = s.Profile;
        if (profile == null) return;

        // Total counts only the picks this run will show. NextOffer may raise it later.
        index = total = 0;
        foreach (var offer in profile.offers ?? System.Array.Empty<ProfileOffer>())
            if (fromButton || !Deferred.Contains(offer.id)) total++;

        Show();
        var gained = UnseenRewards(profile);
        if (gained.Count > 0) { ShowRewards(profile, gained); return; }
        // Shown before the first offer is checked, so a run with nothing to show closes at once.
        if (!NextOffer()) Close();
    }

    public override bool Back()
    {
        // During an awaited pick ESC is swallowed but still reported as handled.
        if (busy) return true;
        // On the rewards screen ESC moves on to the picks instead of deferring them.
        if (rewards) { Advance(); return true; }
        Later();
        return true;
    }

    protected override void Closed()
    {
        // Stops a pending reveal callback from selecting or enabling cards after the window has
        // closed.
        armTimer?.Pause();
        offer = null;
        chosen = null;
        busy = false;
        kept = false;
        rewards = false;
    }

    // No live state to follow: the modal owns its own picture until it closes.
    public override void Bind(AppState s) { }

    /// <summary>The gained challenge cards, or none when shown or not a clear.</summary>
    static List<CardInfo> UnseenRewards(ProfileData profile)
    {
        var cards = new List<CardInfo>();
        if (profile.lastGained == null || profile.lastGained.Length == 0) return cards;
        // Example key: profile "p1" with gains ["a","b"] is "p1:a,b". Each distinct win shows once
        // per play session.
        if (SeenRewards.Contains(RewardKey(profile))) return cards;
        foreach (var slug in profile.lastGained)
        {
            var card = CardCatalog.Get(slug);
            // Only cards whose source is "challenge" count as rewards. Unknown slugs are dropped.
            if (card != null && card.Source == "challenge") cards.Add(card);
        }
        return cards;
    }

    static string RewardKey(ProfileData profile) =>
        profile.id + ":" + string.Join(",", profile.lastGained);

    void ShowRewards(ProfileData profile, List<CardInfo> gained)
    {
        // Marked seen before dealing, so closing partway never shows the same rewards again.
        SeenRewards.Add(RewardKey(profile));
        rewards = true;
        // Also makes Keep advance and makes OnCardClicked ignore clicks.
        kept = true; // nothing to keep here - the cards are already yours
        offer = null;
        TitleText.SetUpper("Tier rewards");
        eyebrow.SetUpper(Copy.ProfileTierWon(profile.tierWon));
        ShellUi.Show(roleChip, false);
        note.Set("Unlocked for your win.");
        Deal(gained, interactive: false);
        ShellUi.Show(later, false);
        keep.SetTitle(total > 0 ? "Next pick" : "Continue");
        keep.SetEnabled(true);
        ShowBanner(null, false);
        // Every card is selected once they have all turned.
        var revealed = RevealAt + RevealStep * gained.Count;
        // With 3 cards this fires at 0.60 + 0.24 × 3 = 1.32 s. The last card starts turning at
        // 1.08 s.
        Arm(revealed, () =>
        {
            foreach (var c in cards) if (c.style.display != DisplayStyle.None) c.Select();
        });
    }

    /// <summary>Shows the first offer that is not deferred. False when
    /// nothing remains.</summary>
    bool NextOffer()
    {
        var profile = State().Profile;
        offer = null;
        foreach (var o in profile?.offers ?? System.Array.Empty<ProfileOffer>())
            if (!Deferred.Contains(o.id)) { offer = o; break; }
        if (offer == null) return false;
        index++;
        // Keeps "index of total" from ever reading past its total when more offers remain than
        // Start counted.
        total = System.Math.Max(total, index);
        rewards = false;
        kept = false;
        chosen = null;
        TitleText.SetUpper("Choose a card");
        eyebrow.SetUpper(Copy.PickCount(index, total));
        roleChip.SetUpper(Copy.PickRole(offer.role));
        roleChip.Tone = offer.role == "commander" ? HudKitTone.Caution : HudKitTone.Neutral;
        ShellUi.Show(roleChip, true);
        note.Set("Keep one card. It joins your collection for good.");

        var cards = new List<CardInfo>();
        foreach (var slug in offer.cards)
        {
            var card = CardCatalog.Get(slug);
            if (card != null) cards.Add(card);
        }

        Deal(cards, interactive: false);
        ShellUi.Show(later, true);
        later.SetEnabled(true);
        keep.SetTitle("Keep");
        keep.SetEnabled(false);
        ShowBanner(null, false);

        // With 3 cards this fires at 0.60 + 0.72 + 0.25 = 1.57 s. Until then no card takes a
        // click.
        Arm(RevealAt + RevealStep * cards.Count + 0.25f, () =>
        {
            // Every shown card becomes choosable once the deal has turned.
            foreach (var card in this.cards) card.Interactive = card.style.display != DisplayStyle.None;
        });
        return true;
    }

    void Deal(List<CardInfo> list, bool interactive)
    {
        while (cards.Count < list.Count) cards.Add(NewCard(row, "large", OnCardClicked));
        for (var i = 0; i < cards.Count; i++)
        {
            var card = cards[i];
            var has = i < list.Count;
            card.style.display = has ? DisplayStyle.Flex : DisplayStyle.None;
            card.Interactive = false;
            if (!has) continue;
            // Big is the ceremony's own size, facing down until it turns.
            card.Bind(list[i], owned: true);
            card.SetSlotted(false);
            // Clears any earlier select or dismiss left from a previous deal on this reused card.
            card.Restore();
            card.ShowBack();
            // Card i deals at 0.14·i s and turns at 0.60 + 0.24·i s. For example, the third card
            // deals at 0.28 s and turns at 1.08 s.
            card.Deal(DealStep * i);
            card.Reveal(RevealAt + RevealStep * i);
            card.Interactive = interactive;
        }
    }

    void Arm(float seconds, System.Action then)
    {
        // Only the latest armed callback may run.
        armTimer?.Pause();
        if (HudCard.InstantMotion) { then(); return; }
        armTimer = Root.schedule.Execute(then).StartingIn((long)(seconds * 1000));
    }

    void OnCardClicked(HudCard card)
    {
        // Clicks are ignored while rewards show, while a pick is pending, after a keep, and on the
        // already chosen card.
        if (rewards || busy || kept || card == chosen) return;
        chosen?.Restore();
        chosen = card;
        card.Select();
        keep.SetEnabled(true);
        ShowBanner(null, false);
    }

    async void Keep()
    {
        if (busy) return;
        if (kept) { Advance(); return; }
        if (chosen == null || offer == null) return;

        // Busy is set before the await, so Back, Later, Keep and card clicks all hold off until
        // the answer arrives.
        busy = true;
        keep.SetEnabled(false);
        later.SetEnabled(false);
        foreach (var card in cards)
        {
            card.Interactive = false;
            if (card != chosen && card.style.display != DisplayStyle.None) card.Dismiss();
        }

        var flow = Flow();
        var ok = false;
        // A missing flow or a thrown exception both count as a failed pick.
        try { ok = flow != null && await flow.PickCard(offer.id, chosen.Card.Id); }
        catch (System.Exception e) { Debug.LogWarning("[shell] pick: " + e.Message); }

        busy = false;
        // If the window closed during the await, Closed has already reset its state, so nothing
        // more is touched.
        if (!IsOpen) return;
        if (!ok)
        {
            ShowBanner("The pick did not go through. Try again.", true);
            // After a failure the same cards become choosable again. Keep stays disabled until a
            // new card is chosen.
            foreach (var card in cards)
                if (card.style.display != DisplayStyle.None) { card.Restore(); card.Interactive = true; }
            chosen = null;
            later.SetEnabled(true);
            return;
        }
        kept = true;
        chosen.Pulse();
        ShowBanner(Copy.PickKeptCard(chosen.Card.Name), false);
        ShellUi.Show(later, false);
        keep.SetTitle(HasNext() ? "Next pick" : "Continue");
        keep.SetEnabled(true);
    }

    bool HasNext()
    {
        foreach (var offer in State().Profile?.offers ?? System.Array.Empty<ProfileOffer>())
            if (!Deferred.Contains(offer.id)) return true;
        return false;
    }

    void Advance() { if (!NextOffer()) Close(); }

    void Later()
    {
        if (busy) return;
        // Later defers every offer, not just the one shown, so OpenIfDue stays quiet until
        // OpenPicks clears them.
        foreach (var o in State().Profile?.offers ?? System.Array.Empty<ProfileOffer>())
            Deferred.Add(o.id);
        Close();
    }

    /// <summary>A line under the deal: a kept card or a failed pick says so
    /// instead of sitting silent.</summary>
    void ShowBanner(string text, bool warn)
    {
        ShellUi.Show(banner, !string.IsNullOrEmpty(text));
        ShellUi.SetClass(banner, "warn", warn);
        bannerText.SetUpper(text ?? "");
        if (!string.IsNullOrEmpty(text) && !HudCard.InstantMotion)
        {
            // Dropping "in" and re-adding it about one frame later (16 ms) restarts the banner's
            // entrance.
            ShellUi.SetClass(banner, "in", false);
            banner.schedule.Execute(() => ShellUi.SetClass(banner, "in", true)).StartingIn(16);
        }
        else ShellUi.SetClass(banner, "in", true);
    }

    // --- Gallery hosting: the collection's pack ritual reuses this ceremony. ---

    /// <summary>Select card <paramref name="i"/> as the previewed candidate.</summary>
    public void GalleryChoose(int i)
    {
        // Out-of-range indices are ignored. In-range ones pass the same guards as a click.
        if (i >= 0 && i < cards.Count) OnCardClicked(cards[i]);
    }

    /// <summary>The gallery's pick has succeeded - dismiss the non-chosen
    /// cards as Keep does.</summary>
    public void GalleryKept()
    {
        // Sends no request of its own. With no chosen card it does nothing.
        if (chosen == null) return;
        kept = true;
        foreach (var card in cards)
        {
            card.Interactive = false;
            if (card != chosen && card.style.display != DisplayStyle.None) card.Dismiss();
        }
        ShowBanner(Copy.PickKeptCard(chosen.Card.Name), false);
        ShellUi.Show(later, false);
        keep.SetTitle("Next pick");
        keep.SetEnabled(true);
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetForPlay()
    {
        SeenRewards.Clear();
        Deferred.Clear();
    }
}
