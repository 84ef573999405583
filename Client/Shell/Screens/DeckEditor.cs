/*
 * Edits the local player's loadout for their lobby role: a slot panel grouped by card kind, and a
 * grid of the role's cards to click in and out. Clicks change a local working list. Send packs
 * that list as pending, asks the flow to store it and rebinds at once. Bind shows the working list
 * until the lobby's loadout for the player matches it, ignoring order, or until three seconds
 * pass, and then reloads it from the lobby. A role change or a reopen drops pending placements and
 * rebuilds the slots and the grid. Rejected clicks show a timed message on the status line instead
 * of changing anything.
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
    /// Personal card management: which owned cards are equipped, and into which of the role's
    /// slots. Every click is a server write -- the roster carries it to everyone gathered -- so
    /// the panel never waits for it: it places the card locally, sends, and reverts a moment
    /// later if the lobby did not accept it.
    /// </summary>
    public sealed class DeckEditor : CardOverlay
    {
        // Local placements render until the server echoes them back; past this they have lost
        // the argument and the panel falls back to what the lobby says.
        private const float PendingSeconds = 3f;

        // The brief flash on a slot that just took a card.
        private const long FlashMs = 520L;

        // How long a rejection message stays on the status line before it reverts.
        private const long MessageMs = 2400L;

        // What the player is working toward until its echo arrives. Packed id list.
        private string pending;
        /// <summary>
        /// realtimeSinceStartup at the last Send. Because it is real time, a paused or slowed game
        /// clock does not stretch the three-second window.
        /// </summary>
        private float pendingAt;

        // A message overriding the status line (such as a rejected click); null shows the role.
        private string flashMessage;
        /// <summary>
        /// Timer that clears flashMessage. Flash replaces it and Closed pauses it.
        /// </summary>
        private IVisualElementScheduledItem flashReset;

        /// <summary>
        /// One entry per slot kind of the role, in SlotKinds order.
        /// </summary>
        private readonly List<Group> groups = new List<Group>();
        private readonly Dictionary<string, HudCard> cards = new Dictionary<string, HudCard>();
        /// <summary>
        /// Card ids currently shown as equipped: local edits while pending is set, otherwise the
        /// lobby's loadout.
        /// </summary>
        private readonly List<string> working = new List<string>();

        /// <summary>
        /// Empty when the local player is not a lobby member. Rebuild then leaves both panels
        /// empty.
        /// </summary>
        private string role = "";

        private readonly HudChip roleChip;
        private readonly VisualElement slotsBox;
        private readonly ShellText armsNote;
        private readonly ShellText status;
        private readonly HudButton reset;
        private readonly ShellText ownedCount;
        private readonly ScrollView grid;

        public DeckEditor(VisualElement screen, Func<ShellFlow> flow, Func<AppState> state)
            : base(screen, flow, state, "Loadout", "deck-overlay")
        {
            roleChip = new HudChip();
            roleChip.AddToClassList("card-role-chip");
            HeadRight.Insert(0, roleChip);

            VisualElement columns = ShellUi.El(Body, "deck-columns", true);

            // ----- Left: slots -----
            VisualElement left = ShellUi.El(columns, "deck-left", true);

            VisualElement slotHead = ShellUi.El(left, "card-section-head", false);
            ShellUi.Text(slotHead, "card-section-title", "Slots", true);
            ShellUi.El(slotHead, "card-section-rule", false);
            slotsBox = ShellUi.El(left, "deck-slots", true);

            armsNote = ShellUi.Text(left, "deck-note", "Owned ACU arms are always in play. They take no slot.");
            status = ShellUi.Text(left, "deck-status");

            reset = ShellUi.Button(left, "shell-action.deck-reset", () => ResetToStart(), "Start roster");
            reset.SetTooltip("Puts the start roster back in your slots.");

            // ----- Right: the collection -----
            VisualElement right = ShellUi.El(columns, "deck-right", true);
            VisualElement gridHead = ShellUi.El(right, "card-section-head", false);
            ShellUi.Text(gridHead, "card-section-title", "Collection", true);
            ownedCount = ShellUi.Text(gridHead, "card-section-count");
            ShellUi.El(gridHead, "card-section-rule", false);

            grid = new ScrollView(ScrollViewMode.Vertical);
            grid.AddToClassList("card-grid-scroll");
            right.Add(grid);
        }

        public void Open()
        {
            // Placements do not survive a reopen: the lobby may have changed underneath.
            role = "";
            // Setting role to empty guarantees that the next Bind sees a role change and rebuilds,
            // even if the role is the same as last time.
            pending = null;
            flashMessage = null;
            Show();
            Bind(State());
        }

        protected override void Closed()
        {
            // A status message does not outlive the panel.
            flashReset?.Pause();
            flashMessage = null;
        }

        public override void Bind(AppState s)
        {
            if (!IsOpen) return;
            // The loadout is only editable in the lobby, so any other screen closes the panel.
            if (s.Screen != AppScreen.Lobby) { Close(); return; }

            bool isMember = ShellRules.TryMember(s.Members, s.LocalId, out LobbyMember member);
            string newRole = isMember ? CardCatalog.RoleOf(member.Role) : "";
            if (newRole != role)
            {
                role = newRole;
                pending = null;
                Rebuild();
            }

            // The loadout the lobby holds, the profile that owns the cards, and the placements
            // not yet echoed back -- the three that decide what the grid shows.
            string authoritative = isMember ? member.Loadout ?? "" : "";
            // A loadout of exactly "*" or a missing profile leaves the panel read-only with an
            // empty working list.
            bool ready = authoritative != "*" && s.Profile != null;

            // Pending is dropped once the server echoes the same cards, or after more than
            // PendingSeconds. For example, sent at 10.0 s and bound again at 13.1 s with no echo,
            // the panel reverts to the lobby's loadout. The expiry is only checked when Bind runs.
            if (pending != null && (SamePacked(pending, authoritative) ||
                UnityEngine.Time.realtimeSinceStartup - pendingAt > PendingSeconds))
                pending = null;

            // Only when nothing is pending does working reload from the lobby, so local clicks are
            // not overwritten by an older echo.
            if (pending == null)
            {
                working.Clear();
                if (ready) working.AddRange(CardCatalog.Unpack(authoritative));
            }

            roleChip.SetUpper(role.Length == 0 ? "" : Copy.CardRole(role));
            roleChip.Tone = role == "commander" ? HudKitTone.Warn : HudKitTone.Accent;
            ShellUi.Show(roleChip, role.Length > 0);

            HashSet<string> owned = OwnedSet(s.Profile);
            // Nothing can be edited without a role and a ready profile. The reset button and slot
            // clicks follow this as well.
            bool editable = ready && role.Length > 0;

            int ownedCount = 0, total = 0;
            foreach (KeyValuePair<string, HudCard> entry in cards)
            {
                CardInfo card = entry.Value.Card;
                bool isOwned = owned.Contains(card.Id);
                total++;
                if (isOwned) ownedCount++;
                if (entry.Value.Owned != isOwned) entry.Value.Bind(card, isOwned);

                bool slotted = working.Contains(card.Id);
                entry.Value.SetSlotted(slotted);
                // Only owned cards of a kind that takes a slot are clickable. Cards that take no
                // slot show "Always in play" when owned.
                entry.Value.Interactive = editable && isOwned && card.Slotted;
                if (card.Slotted)
                    entry.Value.SetFoot(slotted ? "In loadout" : !isOwned ? "Locked" : Copy.CardKind(card.Kind));
                else
                    entry.Value.SetFoot(isOwned ? "Always in play" : "Locked");
            }

            this.ownedCount.Set(role.Length == 0 ? "" : Copy.DeckOwned(ownedCount, total));

            foreach (Group group in groups)
            {
                int capacity = group.Slots.Count;
                int placed = 0;
                // Every working card of this kind counts, but only the first capacity of them are
                // drawn. With capacity 3 and two cards of the kind, slots 0 and 1 are filled and
                // slot 2 is cleared by the loop below. The count reads 2 of 3 and the segment fill
                // is about 0.67. With four cards, the count caps at 3 and the fill at 1.
                foreach (string cardId in working)
                {
                    CardInfo card = CardCatalog.Get(cardId);
                    if (card == null || card.Kind != group.Kind) continue;
                    if (placed < capacity) BindSlot(group.Slots[placed], card, editable);
                    placed++;
                }
                for (int i = placed; i < capacity; i++) BindSlot(group.Slots[i], null, editable);

                group.Count.SetUpper(Copy.DeckGroupCount(group.Kind, Math.Min(placed, capacity), capacity));
                // At least one segment is kept. A kind with zero capacity shows one empty segment.
                group.Segments.Count = Math.Max(1, capacity);
                group.Segments.SetValue(capacity == 0 ? 0f : Mathf.Clamp01(placed / (float)capacity));
            }

            ShellUi.Show(armsNote, role == "commander");
            reset.SetEnabled(editable);

            // A flash message wins over everything else. Otherwise there is a prompt when there is
            // no role, and a reason when the panel is not ready. The status is marked warn for a
            // flash or for a missing profile once a role exists.
            string message = flashMessage ?? (role.Length == 0 ? "Pick a role to set your loadout."
                : !ready ? (s.Profile == null ? "Profile unavailable. The server could not be reached." : "Every card")
                : "");
            status.Set(message);
            ShellUi.SetClass(status, "warn", flashMessage != null || (role.Length > 0 && !ready && s.Profile == null));
        }

        /// <summary>Builds the slots and the collection for <see cref="role"/>.</summary>
        private void Rebuild()
        {
            slotsBox.Clear();
            groups.Clear();
            grid.Clear();
            cards.Clear();

            // With no role, everything stays cleared.
            if (role.Length == 0) return;

            foreach (string kind in CardCatalog.SlotKinds(role))
            {
                Group group = new Group { Kind = kind };

                VisualElement head = ShellUi.El(slotsBox, groups.Count == 0 ? "deck-group-head.first" : "deck-group-head", false);
                group.Count = ShellUi.Text(head, "deck-group-count");
                group.Segments = new HudSegments();
                group.Segments.AddToClassList("deck-group-segments");
                head.Add(group.Segments);

                // Slots are created once per rebuild at the role's capacity for the kind. Bind
                // only fills and empties them.
                int capacity = CardCatalog.Slots(role, kind);
                for (int i = 0; i < capacity; i++) group.Slots.Add(NewSlot(slotsBox));
                groups.Add(group);
            }

            var gridGroups = new Dictionary<string, VisualElement>();
            foreach (CardInfo card in CardCatalog.OfRole(role))
            {
                if (!gridGroups.TryGetValue(card.Kind, out VisualElement row))
                {
                    ShellUi.Text(ShellUi.El(grid.contentContainer, gridGroups.Count == 0 ? "card-kind-head.first" : "card-kind-head", false),
                        "card-kind-title", Copy.CardKindPlural(card.Kind), true);
                    row = ShellUi.El(grid.contentContainer, "card-grid", true);
                    gridGroups[card.Kind] = row;
                }

                HudCard hud = NewCard(row, "medium", OnCardClicked);
                hud.Bind(card, false);
                // The tooltip below reads Interactive and the "slotted" class at hover time, so it
                // switches between the remove hint, the add hint and the card description as Bind
                // changes the tile.
                hud.Tag = card.Id;
                TooltipTarget.On(hud, () => hud.Interactive
                    ? hud.ClassListContains("slotted") ? "Click to take this card out of its slot." : "Click to put this card in a slot."
                    : Copy.CardTip(hud.Card, hud.Owned));
                cards[card.Id] = hud;
            }
        }

        private Slot NewSlot(VisualElement parent)
        {
            Slot slot = new Slot();
            // The button gets no action here; its click removes whatever card the slot holds at
            // that moment.
            slot.Root = ShellUi.Button(parent, "deck-slot", null, null);
            slot.Root.clicked += () => RemoveSlot(slot);

            VisualElement well = ShellUi.El(slot.Root, "deck-slot-well", false);
            slot.Art = ShellUi.El(well, "deck-slot-art", false);

            VisualElement text = ShellUi.El(slot.Root, "deck-slot-text", false);
            slot.Name = ShellUi.Text(text, "deck-slot-name");
            slot.Effect = ShellUi.Text(text, "deck-slot-effect");

            // An empty slot gives empty tooltip text.
            slot.Tip = slot.Root.SetTooltip(() => slot.CardId == null ? "" : "Click to take this card out of its slot.");
            return slot;
        }

        private static void BindSlot(Slot slot, CardInfo info, bool editable)
        {
            string id = info != null ? info.Id : null;
            bool filled = info != null;

            // CardId starts as "" rather than null, so even the first bind of an empty slot
            // differs and paints it. Later binds repaint art and text only when the card changes.
            if (slot.CardId != id)
            {
                slot.CardId = id;
                Icons.ApplyIcon(slot.Art, CardCatalog.Art(info));
                slot.Name.SetUpper(filled ? info.Name : "Empty slot");
                slot.Effect.Set(filled ? info.Detail : "");
                ShellUi.SetClass(slot.Root, "commander", filled && info.IsCommander);
                ShellUi.SetClass(slot.Root, "challenge", filled && info.Source == "challenge");
                slot.Tip.Refresh();
            }

            // These run on every bind because editable can change while the card stays the same.
            // Ignore picking keeps empty or read-only slots from receiving clicks.
            ShellUi.SetClass(slot.Root, "empty", !filled);
            ShellUi.SetClass(slot.Root, "static", !filled || !editable);
            slot.Root.pickingMode = filled && editable ? PickingMode.Position : PickingMode.Ignore;
        }

        private void OnCardClicked(HudCard card)
        {
            CardInfo info = card.Card;
            // Cards that take no slot cannot be equipped, so clicks on them are ignored.
            if (info == null || !info.Slotted) return;

            // A second click on an equipped card takes it out, with no capacity check needed.
            if (working.Contains(info.Id))
            {
                working.Remove(info.Id);
                Send();
                return;
            }

            // The capacity check counts held cards of the same kind. When the slots are full, a
            // message is shown and working stays unchanged.
            int placed = 0;
            foreach (string id in working)
            {
                CardInfo held = CardCatalog.Get(id);
                if (held != null && held.Kind == info.Kind) placed++;
            }
            if (placed >= CardCatalog.Slots(role, info.Kind))
            {
                Flash("These slots are full. Remove a card first.");
                return;
            }

            working.Add(info.Id);
            card.Pulse();
            Send();
            // This runs after Send, because Send's Bind is what puts the card into a slot;
            // FlashSlot finds the slot by the CardId that Bind assigned.
            FlashSlot(info.Id);
        }

        private void RemoveSlot(Slot slot)
        {
            // Empty slots are not clickable, but a click on one is ignored anyway.
            if (slot.CardId == null) return;
            working.Remove(slot.CardId);
            Send();
        }

        private void ResetToStart()
        {
            working.Clear();
            // Replaces the whole loadout with the role's slotted cards whose source is "start",
            // then sends it like any other edit.
            foreach (CardInfo card in CardCatalog.OfRole(role))
                if (card.Slotted && card.Source == "start") working.Add(card.Id);
            Send();

            // Pulsing follows Send, so it applies to tiles that have already been rebound as
            // slotted.
            foreach (string id in working)
                if (cards.TryGetValue(id, out HudCard card)) card.Pulse();
        }

        private void Send()
        {
            // Recorded before the write, so Bind treats working as the truth until the echo
            // matches or the time runs out. With no flow, nothing is sent, and the edit reverts
            // once PendingSeconds pass.
            pending = string.Join(",", working);
            pendingAt = UnityEngine.Time.realtimeSinceStartup;
            // A new edit clears any rejection message. The flash timer may still be pending; when
            // it fires, it only clears the message again and rebinds.
            flashMessage = null;
            Flow()?.SetLoadout(working.ToArray());
            Bind(State());
        }

        private void FlashSlot(string id)
        {
            foreach (Group group in groups)
                foreach (Slot slot in group.Slots)
                    if (slot.CardId == id)
                    {
                        ShellUi.SetClass(slot.Root, "flash", true);
                        HudButton root = slot.Root;
                        root.schedule.Execute(() => ShellUi.SetClass(root, "flash", false)).StartingIn(FlashMs);
                        return;
                    }
        }

        private void Flash(string message)
        {
            flashMessage = message;
            flashReset?.Pause();
            // Pausing the previous timer gives each message its full 2400 ms. The immediate Bind
            // shows it without waiting.
            flashReset = status.schedule.Execute(() => { flashMessage = null; Bind(State()); }).StartingIn(MessageMs);
            Bind(State());
        }

        /// <summary>Same cards, ignoring order. The server may hand the list back in another
        /// order, so an order comparison would never report a pending choice as echoed back.</summary>
        private static bool SamePacked(string a, string b)
        {
            List<string> left = new List<string>(CardCatalog.Unpack(a));
            List<string> right = new List<string>(CardCatalog.Unpack(b));
            // Lists of different lengths differ. Otherwise both are sorted ordinally and compared
            // position by position. For example, "a,b" and "b,a" both sort to [a, b] and match,
            // while "a,a,b" and "a,b,b" do not match.
            if (left.Count != right.Count) return false;
            left.Sort(StringComparer.Ordinal);
            right.Sort(StringComparer.Ordinal);
            for (int i = 0; i < left.Count; i++) if (left[i] != right[i]) return false;
            return true;
        }

        /// <summary>One equipped slot, in a fixed place on the panel.</summary>
        private sealed class Slot
        {
            public HudButton Root;
            public VisualElement Art;
            public ShellText Name;
            public ShellText Effect;
            // The card the slot currently holds, so a rebind only repaints what changed.
            public string CardId = "";
            public TooltipTarget Tip;
        }

        /// <summary>
        /// One slot kind of the role: its header count, its fill bar and its slots in display
        /// order.
        /// </summary>
        private sealed class Group
        {
            public string Kind;
            public ShellText Count;
            public HudSegments Segments;
            public readonly List<Slot> Slots = new List<Slot>();
        }
    }
}
