/*
 * Shows the card collection for one role at a time, the threat-tier track and the profile recovery
 * controls, all drawn from the current AppState. The constructor builds every element once. Open
 * resets the per-visit state and requests a profile refresh. Bind repaints from whatever state it
 * is given. Rebuild recreates the card grid only when the viewed role differs from the one last
 * built, so ordinary rebinds just update ownership, tiers, picks and the recovery code in place.
 * Restore runs asynchronously and guards itself with a flag so that only one recovery request is
 * in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Perimeter.Client.Hud;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// The card collection: every card ever unlocked, grouped by what it is, and the operator's
    /// threat-tier track. It also owns profile recovery, because recovery is where someone looks
    /// when starting over is the last thing they want to do.
    /// </summary>
    public sealed class CollectionOverlay : CardOverlay
    {
        // How long a Copy confirmation stays on the label before it reverts.
        private const long FeedbackMs = 1600L;

        /// <summary>
        /// Six rows, one per tier, added in order, so a row's index is its tier number; Bind relies
        /// on this when it compares the index with the profile's tierWon.
        /// </summary>
        private readonly List<TierRow> tiers = new List<TierRow>();
        /// <summary>
        /// Tiles of the current grid keyed by card id; cleared and refilled by Rebuild.
        /// </summary>
        private readonly Dictionary<string, HudCard> cards = new Dictionary<string, HudCard>();
        /// <summary>
        /// Either "commander" or "builder"; Bind compares it with builtRole to decide whether the
        /// grid needs rebuilding.
        /// </summary>
        private string role = "commander";

        private readonly CardPickOverlay pick;
        private readonly ShellText count;
        private readonly HudSegmented roles;
        private readonly ScrollView grid;
        private readonly ShellText loading;

        private readonly ShellText tierWon;
        private readonly ShellText picksText;
        private readonly HudButton picksOpen;
        private readonly ShellText code;
        private readonly HudButton reveal;
        private readonly HudButton copy;
        private readonly TextField restoreField;
        private readonly HudButton restore;
        private readonly ShellText restoreResult;

        // The role the grid is built for, so a role switch rebuilds once instead of per frame.
        private string builtRole;

        // Cancels the pending "back to Copy" revert when the label is clicked again first.
        private IVisualElementScheduledItem copyReset;

        /// <summary>
        /// True while a recovery request is awaited; Restore refuses to start a second one, and
        /// Bind and OnField keep the Load button disabled meanwhile.
        /// </summary>
        private bool restoring;
        /// <summary>
        /// Cleared on every Open, so the code always starts hidden.
        /// </summary>
        private bool codeShown;

        public CollectionOverlay(VisualElement screen, Func<ShellFlow> flow, Func<AppState> state, CardPickOverlay pick)
            : base(screen, flow, state, "Collection", "collection-overlay")
        {
            this.pick = pick;

            count = ShellUi.Text(null, "card-head-count");
            HeadRight.Insert(0, count);

            VisualElement columns = ShellUi.El(Body, "deck-columns", true);

            // ----- Left: the cards -----
            VisualElement left = ShellUi.El(columns, "collection-left", true);

            VisualElement bar = ShellUi.El(left, "collection-bar", true);
            roles = new HudSegmented { name = "collection-roles" };
            roles.AddToClassList("collection-roles");
            roles.AddChoice(Copy.CardRole("commander"));
            roles.AddChoice(Copy.CardRole("builder"));
            // Index 0 is commander and any other index is builder, matching the order of the
            // AddChoice calls. Bind then sees that role differs from builtRole and rebuilds the
            // grid.
            roles.Changed += i =>
            {
                role = i == 0 ? "commander" : "builder";
                Bind(State());
            };
            bar.Add(roles);

            // Shown while the profile has not come down yet: an empty grid should never read as
            // "you own nothing", because for almost every player that is simply false.
            loading = ShellUi.Text(bar, "collection-loading");

            grid = new ScrollView(ScrollViewMode.Vertical);
            grid.AddToClassList("card-grid-scroll");
            left.Add(grid);

            // ----- Right: the threat tiers and recovery -----
            VisualElement right = ShellUi.El(columns, "collection-right", true);

            VisualElement head = ShellUi.El(right, "card-section-head.first", false);
            ShellUi.Text(head, "card-section-title", "Threat Tiers", true);
            ShellUi.El(head, "card-section-rule", false);
            tierWon = ShellUi.Text(right, "collection-tier-won");

            VisualElement tierList = ShellUi.El(right, "collection-tiers", true);
            // Tiers 0 through 5 inclusive.
            for (int tier = 0; tier <= 5; tier++)
                tiers.Add(NewTierRow(tierList, tier));

            // The picks waiting to be claimed, and the way to claim them now -- picks normally
            // wait behind the victory screen, and this is so they never wait forever.
            VisualElement picks = ShellUi.El(right, "collection-picks", true);
            ShellUi.El(picks, "collection-picks-mark", false);
            picksText = ShellUi.Text(picks, "collection-picks-text");
            picksOpen = ShellUi.Button(picks, "shell-action.collection-picks-open",
                () => this.pick.OpenPicks(), "Open");
            picksOpen.SetTooltip("Choose your new cards.");

            VisualElement codeHead = ShellUi.El(right, "card-section-head", false);
            ShellUi.Text(codeHead, "card-section-title", "Recovery code", true);
            ShellUi.El(codeHead, "card-section-rule", false);

            ShellUi.Text(right, "collection-note", "Enter this code on another PC to load the same profile.");

            VisualElement codeRow = ShellUi.El(right, "collection-code-row", true);
            VisualElement codeBox = ShellUi.El(codeRow, "collection-code", false);
            codeBox.pickingMode = PickingMode.Position;
            // The code box and the Show button both toggle. The tooltip text is a function, so it
            // is read at hover time and follows codeShown.
            codeBox.RegisterCallback<ClickEvent>(_ => ToggleCode());
            TooltipTarget.On(codeBox, () => codeShown ? "Hides the recovery code." : "Shows the recovery code. It stays hidden until you click.");
            code = ShellUi.Text(codeBox, "collection-code-text");

            reveal = ShellUi.Button(codeRow, "shell-action.collection-reveal", () => ToggleCode(), "Show");
            TooltipTarget.On(reveal, () => codeShown ? "Hides the recovery code." : "Shows the recovery code. It stays hidden until you click.");

            copy = ShellUi.Button(codeRow, "shell-action.collection-copy", () => CopyCode(), "Copy");
            copy.SetTooltip("Copies the recovery code.");

            ShellUi.Text(right, "collection-sub", "Load another profile", true);
            VisualElement restoreRow = ShellUi.El(right, "collection-code-row", true);
            restoreField = ShellUi.Field(restoreRow, "shell-operator-field.collection-field", 16);
            restoreField.textEdition.placeholder = "XXXX-XXXX-XXXX";
            restore = ShellUi.Button(restoreRow, "shell-action.collection-restore", () => Restore(), "Load profile");
            restore.SetTooltip("Loads the profile that has this recovery code.");

            restoreResult = ShellUi.Text(right, "collection-result");
        }

        public void Open()
        {
            // Nothing carries over: a result from the last visit would read as the answer for
            // this one.
            restoreResult.Set("");
            // Role and selector go back to commander so that the selector and the grid agree.
            codeShown = false;
            AppState appState = State();
            role = "commander";
            roles.Selected = 0;
            // Show must come before Bind, because Bind returns at once while the overlay is
            // closed.
            Show();
            // With no flow, the refresh is skipped and the overlay binds whatever profile the
            // state already holds.
            Flow()?.RefreshProfile();
            Bind(appState);
        }

        private TierRow NewTierRow(VisualElement parent, int tier)
        {
            // Only tier 0 gets the ".first" variant of the row class.
            TierRow row = new TierRow { Root = ShellUi.El(parent, tier == 0 ? "collection-tier.first" : "collection-tier", true) };

            row.Pill = new HudChip();
            row.Pill.AddToClassList("collection-tier-pill");
            row.Pill.SetUpper(Copy.ThreatTierShort(tier));
            row.Root.Add(row.Pill);

            VisualElement text = ShellUi.El(row.Root, "collection-tier-text", false);
            row.Rule = ShellUi.Text(text, "collection-tier-rule", Copy.ThreatTierRule(tier));

            row.Rewards = ShellUi.El(row.Root, "collection-tier-rewards", false);

            foreach (CardInfo card in CardCatalog.All)
            {
                // A tier's rewards are the catalog cards whose source is "challenge" and whose
                // ChallengeTier equals this row's tier; other cards are skipped.
                if (card.Source != "challenge" || card.ChallengeTier != tier) continue;
                HudCardChip chip = new HudCardChip();
                chip.AddToClassList("large");
                chip.Bind(card);
                row.Rewards.Add(chip);
                row.Chips.Add(chip);
            }
            return row;
        }

        public override void Bind(AppState s)
        {
            if (!IsOpen) return;

            ProfileData profile = s.Profile;
            HashSet<string> owned = OwnedSet(profile);

            // This is the only place the grid is rebuilt, so a role switch costs one rebuild and
            // later binds reuse the tiles.
            if (builtRole != role) Rebuild();

            int ownedCount = 0;
            // Counts across the whole catalog rather than the viewed role. For example, 12 owned
            // out of 40 catalog cards gives the same header for either role.
            foreach (CardInfo card in CardCatalog.All) if (owned.Contains(card.Id)) ownedCount++;
            count.Set(profile == null ? "" : Copy.ProfileCardCount(ownedCount, CardCatalog.All.Count));

            // Three cases: a profile is present and the text is empty; the state reports the
            // profile offline; otherwise the profile is still loading.
            loading.Set(profile != null ? "" : s.ProfileOffline
                ? "Profile unavailable. The server could not be reached."
                : "Loading profile");

            foreach (KeyValuePair<string, HudCard> entry in cards)
            {
                CardInfo card = entry.Value.Card;
                bool isOwned = owned.Contains(card.Id);
                // A tile is rebound only when its ownership changed. The foot text is set every
                // time: "Locked" when not owned, the card kind for an owned slotted card, "Always
                // in play" for an owned card that takes no slot.
                if (entry.Value.Owned != isOwned) entry.Value.Bind(card, isOwned);
                entry.Value.SetFoot(!isOwned ? "Locked" : card.Slotted ? Copy.CardKind(card.Kind) : "Always in play");
            }

            // With no profile, won is -1, so no row is "won" and tier 0 is "next". With won = 2,
            // rows 0 to 2 get "won" and row 3 gets "next".
            int won = profile != null ? profile.tierWon : -1;
            tierWon.Set(Copy.ProfileTierWon(won));
            for (int i = 0; i < tiers.Count; i++)
            {
                ShellUi.SetClass(tiers[i].Root, "won", i <= won);
                ShellUi.SetClass(tiers[i].Root, "next", i == won + 1);
            }

            // Bound from the synced roster, not from the offer panel's cursor: the panel only
            // shows an offer once it is built, and a profile that arrives while the collection
            // is open would otherwise report "no picks" against rewards that are waiting.
            int waiting = CardPickOverlay.Waiting(s);
            picksText.Set(waiting > 0 ? Copy.PicksWaiting(waiting) : "No card picks waiting");
            ShellUi.SetClass(picksText.parent, "on", waiting > 0);
            picksOpen.SetEnabled(waiting > 0);

            BindCode(profile);
            copy.SetEnabled(profile != null);
            // The same rule OnField applies: no request in flight and a field that is not blank
            // after trimming.
            restore.SetEnabled(!restoring && (restoreField.value ?? "").Trim().Length > 0);
        }

        /// <summary>Builds the tiles for the role being viewed. Runs only when the role
        /// changes.</summary>
        private void Rebuild()
        {
            // builtRole is recorded first, so Bind will not call Rebuild again for this role.
            builtRole = role;
            grid.Clear();
            cards.Clear();

            var groups = new Dictionary<string, VisualElement>();
            foreach (CardInfo card in CardCatalog.OfRole(role))
            {
                // Kind groups appear in the order their first card appears in OfRole. Only the
                // first group's heading gets the ".first" class.
                if (!groups.TryGetValue(card.Kind, out VisualElement row))
                {
                    ShellUi.Text(ShellUi.El(grid.contentContainer, groups.Count == 0 ? "card-kind-head.first" : "card-kind-head", false),
                        "card-kind-title", Copy.CardKindPlural(card.Kind), true);
                    row = ShellUi.El(grid.contentContainer, "card-grid", true);
                    groups[card.Kind] = row;
                }

                HudCard hud = NewCard(row, "medium", null);
                hud.Bind(card, false);
                // The tooltip reads Card and Owned from the tile when hovered, so it follows later
                // ownership rebinds without being registered again.
                HudCard captured = hud;
                TooltipTarget.On(hud, () => Copy.CardTip(captured.Card, captured.Owned));
                cards[card.Id] = hud;
            }

            // Unregistering before registering keeps exactly one OnField handler however many
            // times the grid is rebuilt.
            restoreField.UnregisterValueChangedCallback(OnField);
            restoreField.RegisterValueChangedCallback(OnField);
        }

        private void OnField(ChangeEvent<string> e)
        {
            restore.SetEnabled(!restoring && (e.newValue ?? "").Trim().Length > 0);
        }

        private void ToggleCode()
        {
            // Without a profile there is no code to show, so codeShown stays unchanged.
            if (State().Profile == null) return;
            codeShown = !codeShown;
            BindCode(State().Profile);
        }

        private void BindCode(ProfileData profile)
        {
            // With no profile the label reads "--" and carries neither class. While hidden, the
            // label gets the hidden and hud-decor classes and the profile's code is not written to
            // it; only when shown is recoveryCode displayed.
            bool hidden = profile != null && !codeShown;
            code.Set(profile == null ? "--" : hidden ? "8Q4N-H2KX-7RMT" : profile.recoveryCode);
            ShellUi.SetClass(code, "hidden", hidden);
            ShellUi.SetClass(code, "hud-decor", hidden);
            reveal.SetUpper(codeShown ? "Hide" : "Show");
            reveal.SetEnabled(profile != null);
        }

        /// <summary>Brief confirmation instead of a modal: copying is not an event worth
        /// interrupting the operator for.</summary>
        private void CopyCode()
        {
            ProfileData profile = State().Profile;
            if (profile == null) return;
            // Writes the code to the system clipboard even while it is hidden on screen.
            GUIUtility.systemCopyBuffer = profile.recoveryCode;
            copy.SetUpper("Copied");
            // Pausing the previous revert stops an earlier click's timer from switching the label
            // back before this click's 1600 ms have passed.
            copyReset?.Pause();
            copyReset = copy.schedule.Execute(() => copy.SetUpper("Copy")).StartingIn(FeedbackMs);
        }

        private async void Restore()
        {
            ShellFlow flow = Flow();
            // With no flow or a request already running, a click does nothing.
            if (flow == null || restoring) return;
            restoring = true;
            // The button is disabled here directly, because the field's handler and Bind both
            // check restoring, which was only just set.
            restore.SetEnabled(false);
            // The raw field value is passed through untrimmed.
            bool found = await flow.RecoverProfile(restoreField.value);
            restoring = false;
            restoreResult.Set(found ? "Profile loaded." : "No profile has that code.");
            ShellUi.SetClass(restoreResult, "warn", !found);
            // On success the field is cleared without a change event, so OnField does not run. The
            // Bind below then disables the button because the field is empty. On failure the text
            // stays, so the player can correct it.
            if (found) restoreField.SetValueWithoutNotify("");
            Bind(State());
        }

        /// <summary>
        /// The elements of one threat-tier row, kept so that Bind can toggle the row's won and next
        /// classes.
        /// </summary>
        private sealed class TierRow
        {
            public VisualElement Root;
            public HudChip Pill;
            public ShellText Rule;
            public VisualElement Rewards;
            public readonly List<HudCardChip> Chips = new List<HudCardChip>();
        }
    }
}
