/*
 * Builds and drives the lobby screen. Create assembles the element tree once: a header, pooled
 * player rows, a chat slot, the settings panels, a launch bar, and the modal, deck and card-pick
 * overlays. Bind then repaints everything from each AppState the shell hands it. The host-only
 * settings (first wave, enemy army, threat tier, production caps) use optimistic values: a stepper
 * click stores a pending target, sends it through Flow and calls Rebind, and each later Bind
 * clears that target once the state echoes it back. Member and open-seat rows are only ever added,
 * then shown or hidden to match the member count. ChatFrame is pumped apart from Bind and resets
 * the chat store whenever the Flow's session object changes.
 */
using System.Collections.Generic;
using System.Globalization;
using Perimeter.Client.Hud;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// <see cref="AppScreen.Lobby"/> — the room's lobby: seated players, the
    /// host's game settings, chat and launch. Reads from <see cref="AppState"/>
    /// and sends through <see cref="ShellFlow"/>.
    /// </summary>
    public sealed class LobbyScreen : ShellScreen
    {
        /// <summary>
        /// Pooled member rows, grown in BindRows and never removed; rows past the current member
        /// count are hidden rather than destroyed.
        /// </summary>
        private readonly List<MemberRow> memberRows = new List<MemberRow>();
        /// <summary>
        /// Pooled open-seat rows. Each is appended to rowsBox after every member row created so
        /// far.
        /// </summary>
        private readonly List<OpenRow> openRows = new List<OpenRow>();
        /// <summary>
        /// Starts as an empty AppState, so the tooltip and modal callbacks that read it have an
        /// object before the first Bind replaces it.
        /// </summary>
        private AppState state = new AppState();

        /// <summary>
        /// The store, clock and session view are created with the screen and handed to ChatView and
        /// SessionFeed, so all three share one set of chat state.
        /// </summary>
        private readonly ChatStore chatStore = new ChatStore();
        private readonly RealtimeClock chatClock = new RealtimeClock();
        private readonly SessionView sessionView = new SessionView();
        /// <summary>
        /// Built in Create and driven each frame by ChatFrame and RedrawChat, which assumes Create
        /// has run first.
        /// </summary>
        private ChatView chat;
        /// <summary>
        /// The session ChatFrame last saw. A different reference means a new session, so the store
        /// is cleared and the history is requested again.
        /// </summary>
        private GameSession chatSession;
        /// <summary>
        /// Polled by ChatFrame with the session's state and the reconnect flag, and writes into the
        /// shared sessionView.
        /// </summary>
        private SessionFeed sessionFeed;

        /// <summary>The card-pick overlay once Create has run; null before.</summary>
        public CardPickOverlay Pick { get { return pick; } }

        /// <summary>The lobby modals once Create has run; null before.</summary>
        public LobbyModals Modals { get { return modals; } }

        /// <summary>The mounted screen, so the overlay can redraw on mood.</summary>
        public static LobbyScreen Current { get; private set; }

        /// <summary>Slot the shell mounts the chat box into once per session.</summary>
        public VisualElement ChatSlot { get; private set; }

        /// <summary>
        /// The operator panel's buttons read modals and deck only when clicked, so it does no harm
        /// that those fields are assigned after the panels are built.
        /// </summary>
        protected override VisualElement Create()
        {
            VisualElement root = ShellUi.Screen("lobby-screen", "shell-lobby.shell-page");
            BuildHead(root);

            VisualElement body = ShellUi.El(root, "lobby-body");
            VisualElement left = ShellUi.El(body, "lobby-left", true);

            VisualElement head = ShellUi.El(left, "lobby-section-head");
            ShellUi.Text(head, "lobby-section-title", "Players", true);
            count = ShellUi.Text(head, "lobby-section-count");
            ShellUi.El(head, "lobby-section-rule");
            // Holds the member rows first and the open-seat rows after them. NewMemberRow inserts
            // by index to keep that order.
            rowsBox = ShellUi.El(left, "lobby-rows", true);
            ChatSlot = ShellUi.El(left, "lobby-chat-slot", true);
            sessionFeed = new SessionFeed(sessionView);
            // Sending goes through Flow?., so text typed while no Flow is attached is dropped.
            chat = new ChatView(ChatSlot, ChatVariant.Lobby, chatStore, chatClock,
                text => { Flow?.SendChat(text); }, sessionView);
            // Only a screen with a Flow becomes Current, so an instance built without one never
            // takes over the static reference.
            if (Flow != null) Current = this;

            VisualElement right = ShellUi.El(body, "lobby-right", true);
            BuildOperatorPanel(right);
            BuildSectorPanel(right);
            BuildLaunch(right);

            // The overlays get getters rather than values, so they always read the latest Flow and
            // the state most recently passed to Bind.
            modals = new LobbyModals(root, () => Flow, () => state);
            HudPanelStyles.Apply(root, "ShellCards");
            deck = new DeckEditor(root, () => Flow, () => state);
            pick = new CardPickOverlay(root, () => Flow, () => state);
            return root;
        }

        private void BuildHead(VisualElement root)
        {
            VisualElement head = ShellUi.El(root, "shell-page-head", true);
            ShellUi.Fill(head, "shell-page-head-fill");

            VisualElement title = ShellUi.El(head, "shell-page-title", true);
            ShellUi.El(title, "shell-page-mark");
            ShellUi.Text(title, "shell-page-title-text", "Lobby", true);
            hostBadge = ShellUi.Text(title, "lobby-badge", "Host", true);

            // Public/Private is what the room is listed as in the session
            // browser — only the host flips it.
            visibility = ShellUi.Button(title, "lobby-visibility",
                onClick: ToggleVisibility);
            ShellUi.El(visibility, "lobby-visibility-dot");
            visibilityText = ShellUi.Text(visibility, "lobby-visibility-text");
            // The tooltip text is a callback on the current state, and Bind calls Refresh after
            // each change of visibility.
            visibilityTip = visibility.SetTooltip(() => state.RoomVisibility == "public"
                ? "Listed in the session browser. Click to make it join-code only."
                : "Join code only. Click to list it in the session browser.");

            VisualElement code = ShellUi.El(head, "lobby-head-code", true);
            ShellUi.Text(code, "lobby-code-label", "Join code", true);
            this.code = ShellUi.Text(code, "lobby-code");
            // CopyCode swaps this button's label to "Copied" and schedules its reset.
            copy = ShellUi.Button(code, "shell-action.lobby-copy", onClick: CopyCode, upperText: "Copy");
        }

        private void BuildOperatorPanel(VisualElement right)
        {
            // Panel returns the panel body; the "You" panel is the first one and so gets the
            // "first" class.
            VisualElement operatorPanel = Panel(right, "You", true);

            VisualElement colour = Stat(operatorPanel, "Colour",
                "Your player colour. Change it before the game starts.", true);
            VisualElement chip = ShellUi.El(colour, "lobby-stat-value.lobby-loadout-value");
            // Bind fills this swatch from the local member's colour, or the fallback colour, and
            // hides it when there is no local member.
            colourChip = ShellUi.El(chip, "lobby-loadout-chip");
            colourName = ShellUi.Text(chip, "lobby-stat-text");

            VisualElement models = Stat(operatorPanel, "Unit models",
                "Your unit models. Change them before the game starts.", false);
            loadout = ShellUi.Text(models, "lobby-stat-value.lobby-stat-text");

            VisualElement operatorButtons = ShellUi.El(operatorPanel, "lobby-operator-buttons", true);
            ShellUi.Button(operatorButtons, "shell-action.lobby-customize",
                onClick: () => modals.OpenModels(), upperText: "Customization");
            // Kept as a field so BindDeck can set its count text and disable it when the local
            // member has no role.
            deckEdit = ShellUi.Button(operatorButtons,
                "shell-action.lobby-customize.lobby-deck",
                onClick: () => deck.Open());
            ShellUi.Text(deckEdit, "lobby-deck-text", "Edit loadout", true);
            deckValue = ShellUi.Text(deckEdit, "lobby-deck-count");
            deckEdit.SetTooltip("Choose which towers, units or techniques you bring.");
        }

        /// <summary>The deck editor overlay once Create has run; null before.</summary>
        public DeckEditor Deck { get { return deck; } }

        private void BuildSectorPanel(VisualElement right)
        {
            VisualElement sector = Panel(right, "Map", false);
            // Bind shows "--" here until a non-zero seed arrives.
            seed = ShellUi.Text(Stat(sector, "Seed",
                "The map is generated at launch using this seed.", true), "lobby-stat-value.lobby-stat-mono");
            grid = ShellUi.Text(Stat(sector, "Grid", "Map dimensions in tiles.", false),
                "lobby-stat-value.lobby-stat-mono");
            // The grid size is set once here and never touched by Bind.
            grid.Set(Copy.LobbyGridSize(512));
            layout = ShellUi.Text(Stat(sector, "Layout",
                "The map is generated for the players seated at start.", false),
                "lobby-stat-value.lobby-stat-text");

            // Each arrow moves the value by FirstWaveStepS in seconds. StepFirstWave leaves the
            // limits to ShellRules.StepFirstWave and sends nothing if the value would not change.
            firstWave = StepperRow(sector, "First wave",
                "Time until the first enemy wave, counted from when loading completes. Only the host can change it.",
                () => StepFirstWave(-ShellRules.FirstWaveStepS), () => StepFirstWave(ShellRules.FirstWaveStepS));
            firstWave.Less.SetTooltip(Copy.LobbyEarlier(ShellRules.FirstWaveStepS));
            firstWave.More.SetTooltip(Copy.LobbyLater(ShellRules.FirstWaveStepS));
            firstWave.Value.AddToClassList("lobby-stat-mono");

            enemy = StepperRow(sector, "Enemy",
                "Random picks an army for each wave. The Weave or the Foundry keeps that army for the whole game.",
                () => StepFaction(-1), () => StepFaction(1));
            enemy.Less.SetTooltip("Previous army");
            enemy.More.SetTooltip("Next army");
            VisualElement emblems = ShellUi.El(null, "lobby-emblems");
            // The emblems go just before the value text inside its box, so they sit beside the
            // army name within the stepper.
            enemy.Value.parent.Insert(enemy.Value.parent.IndexOf(enemy.Value), emblems);
            emblemWeave = ShellUi.El(emblems, "shell-emblem.shell-emblem-weave.first");
            emblemFoundry = ShellUi.El(emblems, "shell-emblem.shell-emblem-foundry");
            // Stored on the stepper so BindFaction can refresh the hint when the committed army
            // changes.
            enemy.ValueTip = TooltipTarget.On(enemy.Value, () => Copy.EnemyFactionHint(state.EnemyFaction));

            // The host can go up to state.ThreatTierMax and can always step back down.
            threat = StepperRow(sector, "Threat Tier",
                "Harder rules for this game. The host can go one tier above the best win in the room.",
                () => StepTier(-1), () => StepTier(1));
            threat.Less.SetTooltip("Lower tier");
            threat.More.SetTooltip("Higher tier");
            threat.Value.AddToClassList("lobby-stat-mono");
            threat.ValueTip = TooltipTarget.On(threat.Value, () =>
                Copy.ThreatTierTip(state.ThreatTier, state.ThreatTierMax));

            // Builder production caps — per player, counting under-construction.
            generators = CapRow(sector, "Generators",
                "Maximum Generators per player, counting ones under construction. Unlimited removes the cap.",
                0, 1, ShellRules.EconomyCapMax);
            // The number after the tip is the cap key (0 generators, 1 fabricators, 2 engineer
            // rating), which is also the index into pendingCaps and the case in CapValue. The next
            // two are the step and the ceiling.
            fabricators = CapRow(sector, "Fabricators",
                "Maximum Fabricators per player, counting ones under construction. Unlimited removes the cap.",
                1, 1, ShellRules.EconomyCapMax);
            engineers = CapRow(sector, "Engineer rating",
                "Engineer budget per player: T1 costs 1, T2 costs 3 and T3 costs 5. Unlimited removes the cap.",
                2, ShellRules.EngineerRatingStep, ShellRules.EngineerRatingMax);
        }

        private void BuildLaunch(VisualElement right)
        {
            VisualElement launch = ShellUi.El(right, "lobby-launch", true);
            launchStatus = ShellUi.El(launch, "lobby-launch-status");
            ShellUi.El(launchStatus, "lobby-launch-dot");
            launchText = ShellUi.Text(launchStatus, "lobby-launch-text");

            ShellUi.Button(launch, "shell-action.lobby-abort",
                onClick: () => Flow?.LeaveRoom(), upperText: "Abort");
            VisualElement launchActions = ShellUi.El(launch, "lobby-launch-actions", true);
            ready = ShellUi.Button(launchActions, "lobby-ready-button.first",
                onClick: ToggleReady);
            // StartGame is reached only through this plate. Whether it can be pressed is decided
            // in Bind.
            go = new HudPlate(() => Flow?.StartGame()) {name = "lobby-go"};
            go.AddToClassList("lobby-go");
            launchActions.Add(go);
        }

        /// <summary>
        /// The first flag only picks the "first" class variant. The caller gets the body inside the
        /// framed panel, not the frame.
        /// </summary>
        private VisualElement Panel(VisualElement parent, string title, bool first)
        {
            HudFrame frame = ShellUi.Frame(parent,
                first ? "lobby-panel.alt.floating.first" : "lobby-panel.alt.floating", true);
            ShellUi.FrameHeader(frame, title);
            return ShellUi.El(frame, "lobby-panel-body", true);
        }

        /// <summary>
        /// The tooltip hangs on the label, and the row is returned so the caller can add the value
        /// element after it.
        /// </summary>
        private static VisualElement Stat(VisualElement body, string label, string tip, bool first)
        {
            VisualElement stat = ShellUi.El(body, first ? "lobby-stat.first" : "lobby-stat", true);
            TooltipTarget.On(ShellUi.Text(stat, "lobby-stat-label", label, true), tip);
            return stat;
        }

        /// <summary>
        /// A stat row whose value sits between "−" and "+" — first wave, enemy,
        /// threat tier and the production caps.
        /// </summary>
        private Stepper StepperRow(VisualElement body, string label, string tip,
            System.Action less, System.Action more)
        {
            VisualElement stat = Stat(body, label, tip, false);
            // Less, the value box and More are built in that order, so the value sits between the
            // two buttons.
            var stepper = new Stepper { Root = ShellUi.El(stat, "lobby-stepper", true) };
            stepper.Less = ShellUi.Button(stepper.Root, "lobby-step.first", onClick: less, upperText: "−");
            VisualElement valueBox = ShellUi.El(stepper.Root, "lobby-step-value", true);
            stepper.Value = ShellUi.Text(valueBox, "lobby-stat-value.lobby-stat-text");
            stepper.More = ShellUi.Button(stepper.Root, "lobby-step", onClick: more, upperText: "+");
            return stepper;
        }

        /// <summary>
        /// The closures capture key, step and ceiling, so each row steps its own cap. StepCap
        /// passes them to ShellRules.StepCap to work out the next value.
        /// </summary>
        private Stepper CapRow(VisualElement body, string label, string tip, int key, int step, int ceiling)
        {
            Stepper c = StepperRow(body, label, tip,
                () => StepCap(key, -step, ceiling), () => StepCap(key, step, ceiling));
            c.Less.SetTooltip(Copy.LobbyCapLess(label));
            c.More.SetTooltip(Copy.LobbyCapMore(label));
            c.Value.AddToClassList("lobby-stat-mono");
            c.ValueTip = TooltipTarget.On(c.Value, () => Copy.LobbyCapHint(label, CapValue(state, key)));
            return c;
        }

        /// <summary>
        /// Repaints every part from s in turn: header, rows, local operator, map settings, launch
        /// bar, then the overlays. It is safe to call repeatedly because rows are reused and
        /// pending values are reconciled here.
        /// </summary>
        public override void Bind(AppState s, ShellData d)
        {
            // The state is replaced first, so every tooltip and overlay callback that runs during
            // this pass reads the new snapshot.
            state = s;
            bool hosting = s.IsHost;
            bool isPublic = s.RoomVisibility == "public";
            ShellUi.Show(hostBadge, hosting);

            visibilityText.SetUpper(isPublic ? "Public" : "Private");
            ShellUi.SetClass(visibility, "public", isPublic);
            ShellUi.SetClass(visibility, "static", !hosting);
            // A non-host cannot click the toggle at all; ToggleVisibility checks IsHost again as
            // well.
            visibility.pickingMode = hosting ? PickingMode.Position : PickingMode.Ignore;
            visibilityTip.Refresh();
            code.Set(s.RoomCode);

            // A null member list is treated as an empty room: zero players and every seat open.
            LobbyMember[] members = s.Members ?? System.Array.Empty<LobbyMember>();
            count.Set(Copy.LobbyCount(members.Length, ShellRules.RoomMaxPlayers));
            BindRows(s, members, isPublic);

            // local is read only where hasLocal is true. Otherwise every field below falls back to
            // "--", "" or the fallback colour.
            bool hasLocal = ShellRules.TryMember(members, s.LocalId, out LobbyMember local);
            ShellUi.SetSwatch(colourChip, hasLocal ? World.OwnerColor(local.ColorIndex) : World.FallbackOwnerColor);
            ShellUi.Show(colourChip, hasLocal);
            colourName.Set(hasLocal ? Copy.OwnerColorName(local.ColorIndex) : "--");
            loadout.Set(ShellRules.LoadoutSummary(hasLocal ? local.UnitModels : ""));
            BindDeck(s, hasLocal, local);

            // The "0" format prints the seed rounded with no decimals in invariant culture, so
            // 12345.0 shows as "12345". A seed of exactly 0 shows as "--".
            seed.Set(s.SectorSeed == 0d ? "--" : s.SectorSeed.ToString("0", CultureInfo.InvariantCulture));
            layout.Set(Copy.LobbyOperatorCount(members.Length));

            BindFirstWave(s, hosting);
            BindFaction(s, hosting);
            BindThreat(s, hosting);
            BindCaps(s, hosting);

            // LaunchStatus returns both the status line and whether launch is blocked. The blocked
            // flag styles the status and also gates the Start button below.
            string status = ShellRules.LaunchStatus(members, out bool launchBlocked);
            launchText.Set(status);
            ShellUi.SetClass(launchStatus, "blocked", launchBlocked);

            bool isReady = hasLocal && local.Ready;
            ready.SetUpper(isReady ? "Unready" : "Ready");
            ready.Selected = isReady;
            // Ready can be toggled only while seated and while no map is being generated.
            ready.SetEnabled(hasLocal && !s.SectorPreparing);
            // The title is checked in order: generating the map first, then host or not. A host
            // therefore sees "Generating map" rather than "Start game" while preparing.
            go.SetTitle(s.SectorPreparing ? "Generating map" : hosting ? "Start game" : "Waiting for host");
            // Start is live only for the host, with nothing blocking launch and no map being
            // generated.
            go.SetEnabled(hosting && !launchBlocked && !s.SectorPreparing);
            modals.Bind(s);
            deck.Bind(s);
            // Leaving the lobby closes any card pick and skips the due-check, so the overlay
            // cannot reopen over another screen.
            if (s.Screen != AppScreen.Lobby)
            {
                pick.Close();
                return;
            }

            // Only once the modals have closed — never stacked over one.
            if (LobbyModals.Active == null && Flow != null) pick.OpenIfDue(s);
        }

        private void BindDeck(AppState s, bool hasLocal, LobbyMember local)
        {
            // An empty role (no local member, or one CardCatalog maps to "") hides the count and
            // disables the edit button.
            string role = hasLocal ? CardCatalog.RoleOf(local.Role) : "";
            string loadout = hasLocal ? local.Loadout ?? "" : "";
            // "*" is a known deck — "everything available" — so it shows no count.
            if (role.Length == 0 || loadout == "*")
            {
                deckValue.Set("");
            }
            else
            {
                // The count compares the cards brought against the total slots over all slot kinds
                // of the role. For example, kinds with 4 and 2 slots and a loadout of 5 cards give
                // DeckCount(5, 6).
                string[] brought = CardCatalog.Unpack(loadout);
                int slots = 0;
                foreach (string kind in CardCatalog.SlotKinds(role))
                    slots += CardCatalog.Slots(role, kind);
                deckValue.Set(Copy.DeckCount(brought.Length, slots));
            }
            deckEdit.SetEnabled(role.Length > 0);
        }


        private void BindThreat(AppState s, bool host)
        {
            // Once the echoed tier equals the pending one, the optimistic value is dropped and the
            // live value takes over.
            if (pendingTier == s.ThreatTier) pendingTier = null;
            int shown = pendingTier ?? s.ThreatTier;
            // The label shows the committed tier. The pending value only decides which arrows are
            // enabled, so with tier 2 of a maximum of 3, a + click disables More at once while the
            // label stays at 2 until the echo.
            threat.Value.Set(Copy.ThreatTierShort(s.ThreatTier));
            threat.ValueTip.Refresh();
            BindStepper(threat, host, shown > 0, shown < s.ThreatTierMax);
        }

        // Optimistic value, echo-reconciled like firstWave.
        private void StepTier(int delta)
        {
            if (Flow == null) return;
            AppState s = Flow.State;
            int shown = pendingTier ?? s.ThreatTier;
            // The step is clamped to 0..ThreatTierMax. At tier 3 of 3, a + click gives 3, equal to
            // shown, so nothing is sent and no rebind happens.
            int next = System.Math.Max(0, System.Math.Min(s.ThreatTierMax, shown + delta));
            if (next == shown) return;
            pendingTier = next;
            Flow.SetThreatTier(next);
            Rebind();
        }

        // A member's deck chips and tier chip; hidden when the loadout is "*".
        private static void BindCards(MemberRow row, LobbyMember m)
        {
            // A null loadout counts as an empty known deck: the row shows, with no card chips.
            string loadout = m.Loadout ?? "";
            bool known = loadout != "*";
            ShellUi.Show(row.Cards, known);
            // A "*" row returns before the tier cache is touched, so its cached TierWon is only
            // updated on a later bind with a known deck.
            if (!known) return;

            // TierWon is cached on the row and starts at -2, so the first bind updates the chip
            // unless the member's value is also -2.
            if (row.TierWon != m.TierWon)
            {
                row.TierWon = m.TierWon;
                // The text floors at tier 0, but the chip is hidden whenever TierWon is below 0,
                // so only a value of 0 or above is actually seen.
                row.Tier.SetUpper(Copy.ThreatTierShort(System.Math.Max(0, m.TierWon)));
                ShellUi.Show(row.Tier, m.TierWon >= 0);
                row.TierTip.Refresh();
            }

            // An unchanged loadout string skips unpacking and rebinding every chip, so identical
            // repeat binds do little work.
            if (row.BoundLoadout == loadout) return;
            row.BoundLoadout = loadout;
            string[] cards = CardCatalog.Unpack(loadout);
            // Chips are only added, after the tier chip in row.Cards. Going from 5 cards to 3
            // hides chips 3 and 4 rather than removing them.
            while (row.Chips.Count < cards.Length)
            {
                var chip = new HudCardChip();
                row.Chips.Add(chip);
                row.Cards.Add(chip);
            }
            for (int i = 0; i < row.Chips.Count; i++)
            {
                bool used = i < cards.Length;
                ShellUi.Show(row.Chips[i], used);
                if (used) row.Chips[i].Bind(CardCatalog.Get(cards[i]));
            }
        }

        private void BindRows(AppState s, LobbyMember[] members, bool isPublic)
        {
            while (memberRows.Count < members.Length) memberRows.Add(NewMemberRow());

            // Every pooled row is visited, not just the members, so rows left over from a fuller
            // room are hidden.
            for (int i = 0; i < memberRows.Count; i++)
            {
                MemberRow row = memberRows[i];
                bool used = i < members.Length;
                ShellUi.Show(row.Root, used);
                if (!used) continue;
                LobbyMember m = members[i];
                bool local = m.Id == s.LocalId;
                bool commander = m.Role == GameSession.RoleCommander;
                ShellUi.SetClass(row.Root, "commander", commander);
                ShellUi.SetClass(row.Root, "first", i == 0);
                ShellUi.SetSwatch(row.Mark, World.OwnerColor(m.ColorIndex));
                // Only the local player's colour mark takes clicks; other players' marks ignore
                // the pointer.
                row.Mark.pickingMode = local ? PickingMode.Position : PickingMode.Ignore;
                ShellUi.SetClass(row.Mark, "action", local);
                row.Name.SetUpper(m.Name ?? "");
                // A local host reads "host · you", and another player who joined reads "joined".
                row.Sub.Set((m.Id == s.HostId ? "host" : "joined") + (local ? " · you" : ""));
                BindPill(row.Commander, local, commander);
                BindPill(row.Builder, local, m.Role == GameSession.RoleBuilder);
                row.Ready.SetUpper(m.Ready ? "Ready" : "Not ready");
                ShellUi.SetClass(row.Ready, "on", m.Ready);
                BindCards(row, m);
            }

            // The open seats are the remaining capacity, floored at 0. If RoomMaxPlayers were 4
            // with 3 members, one open row would show; an overfull list shows none.
            int openCount = System.Math.Max(0, ShellRules.RoomMaxPlayers - members.Length);
            while (openRows.Count < openCount) openRows.Add(NewOpenRow());
            for (int i = 0; i < openRows.Count; i++)
            {
                ShellUi.Show(openRows[i].Root, i < openCount);
                // An open row takes the "first" style only when no member rows are above it.
                ShellUi.SetClass(openRows[i].Root, "first", members.Length == 0 && i == 0);
                // The note says whether the room is listed or waiting on its join code, and it is
                // rewritten on every bind.
                openRows[i].Note.Set(isPublic
                    ? Copy.LobbyOpenListed(s.RoomCode)
                    : Copy.LobbyOpenWaiting(s.RoomCode));
            }
        }

        // A seat's role pills: lit on its holder, and only clickable on the
        // local row; "static" marks the rest as read-only.
        private static void BindPill(HudButton pill, bool local, bool on)
        {
            // Selected lights the pill on any row; pickingMode limits clicks to the local row. The
            // SetRole handlers in NewMemberRow carry no row check of their own.
            pill.Selected = on;
            pill.pickingMode = local ? PickingMode.Position : PickingMode.Ignore;
            ShellUi.SetClass(pill, "static", !local);
        }

        private MemberRow NewMemberRow()
        {
            // The frame is created detached and inserted by index below, rather than appended.
            var row = new MemberRow { Root = ShellUi.Frame(null, "lobby-row", true) };
            // Called before the row is added to memberRows, so memberRows.Count is this row's
            // index. Inserting there keeps member rows above the open rows that are appended to
            // rowsBox.
            rowsBox.Insert(memberRows.Count, row.Root);

            // Recolours, and only on the local row.
            row.Mark = ShellUi.Button(row.Root, "lobby-row-mark.first",
                onClick: () => modals.OpenColours());
            // The tooltip is set on every row, but BindRows makes the mark clickable only on the
            // local one.
            row.Mark.SetTooltip("Change your colour");
            VisualElement who = ShellUi.El(row.Root, "lobby-row-who");
            row.Name = ShellUi.Text(who, "lobby-row-name");
            row.Sub = ShellUi.Text(who, "lobby-row-sub");

            // The member's claimed deck.
            row.Cards = ShellUi.El(who, "lobby-row-cards", true);

            // Their best won tier — hidden while it is below 0.
            row.Tier = new HudChip();
            row.Tier.AddToClassList("lobby-row-tier");
            row.Cards.Add(row.Tier);
            // The tooltip reads the row's cached TierWon when it is shown, not the member's
            // current value.
            MemberRow cap = row;
            row.TierTip = TooltipTarget.On(row.Tier, () => Copy.LobbyTierWonTip(cap.TierWon));

            VisualElement roles = ShellUi.El(row.Root, "lobby-row-roles", true);
            row.Commander = ShellUi.Button(roles, "lobby-role-pill.commander.first",
                onClick: () => Flow?.SetRole(GameSession.RoleCommander), upperText: "Commander");
            row.Builder = ShellUi.Button(roles, "lobby-role-pill",
                onClick: () => Flow?.SetRole(GameSession.RoleBuilder), upperText: "Builder");

            row.Ready = ShellUi.Text(row.Root, "lobby-ready");
            return row;
        }

        // An empty seat: a "+" glyph cell, "Open slot" and the seat note.
        private OpenRow NewOpenRow()
        {
            // Open rows are appended to the end of rowsBox, below all member rows.
            var row = new OpenRow { Root = ShellUi.Frame(rowsBox, "lobby-row.lobby-row-open") };
            ShellUi.Text(row.Root, "lobby-row-mark.lobby-row-mark-open.first", "+");
            ShellUi.Text(row.Root, "lobby-open-label", "Open slot", true);
            row.Note = ShellUi.Text(row.Root, "lobby-open-note");
            return row;
        }

        private void BindFirstWave(AppState s, bool host)
        {
            // Seconds are rounded to a whole number to compare with the integer pending value;
            // 89.6 becomes 90. The label still formats the unrounded seconds.
            int live = (int)System.Math.Round(s.FirstWaveSeconds);
            if (pendingFirstWave == live) pendingFirstWave = null;
            int shown = pendingFirstWave ?? live;
            firstWave.Value.Set(Copy.LobbyMinutes(s.FirstWaveSeconds));
            // The limits use the optimistic value, so the arrows respond to a click before the
            // echo arrives.
            BindStepper(firstWave, host, shown > ShellRules.FirstWaveMinS, shown < ShellRules.FirstWaveMaxS);
        }

        private void BindFaction(AppState s, bool host)
        {
            if (pendingFaction == s.EnemyFaction) pendingFaction = null;
            string shown = pendingFaction ?? s.EnemyFaction;
            // The stepper limits use the position of the shown (possibly pending) army in
            // EnemyFactionOrder, while the label and emblems use the committed EnemyFaction.
            int index = ShellRules.FactionIndex(shown);
            enemy.Value.SetUpper(Copy.EnemyFactionName(s.EnemyFaction));
            // Only the committed army's emblem shows; the tooltip explains "Random".
            ShellUi.Show(emblemWeave, s.EnemyFaction != "foundry");
            // For "weave" only the Weave emblem shows, and for "foundry" only the Foundry emblem.
            // Any other value, such as random, shows both.
            ShellUi.Show(emblemFoundry, s.EnemyFaction != "weave");
            // When Foundry is alone it is the first visible emblem, so it takes the "first" style
            // from the hidden Weave emblem.
            ShellUi.SetClass(emblemFoundry, "first", s.EnemyFaction == "foundry");
            enemy.ValueTip.Refresh();
            BindStepper(enemy, host, index > 0, index < ShellRules.EnemyFactionOrder.Length - 1);
        }

        private void BindCaps(AppState s, bool host)
        {
            // All three caps are sent together, so the pending set is cleared only when the echo
            // matches all three.
            if (pendingCaps != null && pendingCaps[0] == s.GeneratorCap
                && pendingCaps[1] == s.FabricatorCap && pendingCaps[2] == s.EngineerRatingCap)
            {
                pendingCaps = null;
            }

            BindCap(generators, s, host, 0, ShellRules.EconomyCapMax);
            BindCap(fabricators, s, host, 1, ShellRules.EconomyCapMax);
            BindCap(engineers, s, host, 2, ShellRules.EngineerRatingMax);
        }

        private void BindCap(Stepper stepper, AppState s, bool host, int key, int ceiling)
        {
            int live = CapValue(s, key);
            // While any cap is pending, all three steppers take their limits from pendingCaps, not
            // only the one that was clicked.
            int shown = pendingCaps != null ? pendingCaps[key] : live;
            // 0 means unlimited, not the number 0 — shown as the word.
            if (live == 0) stepper.Value.SetUpper("Unlimited");
            else stepper.Value.Set(live.ToString(CultureInfo.InvariantCulture));
            stepper.ValueTip.Refresh();
            // A live or pending value of 0 (unlimited) disables Less, and reaching the ceiling
            // disables More.
            BindStepper(stepper, host, shown > 0, shown < ceiling);
        }

        private static void BindStepper(Stepper s, bool host, bool canLess, bool canMore)
        {
            // Non-hosts lose both arrows, but the enabled flags are still set so they are correct
            // if hosting changes.
            ShellUi.Show(s.Less, host);
            ShellUi.Show(s.More, host);
            s.Less.SetEnabled(canLess);
            s.More.SetEnabled(canMore);
        }

        /// <summary>
        /// Key 2, and any unknown key, fall to the engineer rating.
        /// </summary>
        private static int CapValue(AppState s, int key)
        {
            switch (key)
            {
                case 0: return s.GeneratorCap;
                case 1: return s.FabricatorCap;
                default: return s.EngineerRatingCap;
            }
        }

        // Pumps the lobby chat box drawn into <see cref="ChatSlot"/>. A new
        // session resets the store and requests the chat history once.
        public void ChatFrame()
        {
            // With no session, or when the shell has moved off the lobby, the chat is not pumped
            // at all.
            GameSession session = Flow?.Session;
            if (session == null || Flow.State.Screen != AppScreen.Lobby) return;
            double now = chatClock.NowMs;

            if (session != chatSession)
            {
                // The session reference is recorded before the request, so the history is
                // requested only once per session.
                chatSession = session;
                chatStore.Reset();
                session.Sender.SendChatHistoryRequest();
            }

            // Incoming chat is drained into the store before the box draws, so the frame shows
            // messages up to now.
            ChatFeedReader.Drain(chatStore, now);
            sessionFeed.Poll(session.State, Flow.State.Reconnecting, now);
            // Chat hotkeys stay with the box only while no lobby modal, card overlay or settings
            // panel is open.
            chat.HotkeyFocus = LobbyModals.Active == null && CardOverlay.Active == null
                && !Flow.State.SettingsOpen;
            chat.Frame();
        }

        /// <summary>The shared chat store, lifted for the modal chat panel.</summary>
        public ChatStore ChatStore { get { return chatStore; } }

        /// <summary>Redraw the lobby chat box from the current store in place.</summary>
        public void RedrawChat() { chat.Frame(); }

        private void ToggleVisibility()
        {
            // Reads the state from the last Bind and sends the opposite listing; nothing changes
            // locally until the echo rebinds the screen.
            if (Flow == null || !state.IsHost) return;
            Flow.SetVisibility(state.RoomVisibility == "public" ? "private" : "public");
        }

        private void ToggleReady()
        {
            // Sends the inverse of the member's current Ready flag. It is not optimistic, so the
            // button only flips when the echo arrives.
            if (Flow == null || !ShellRules.TryMember(state.Members, state.LocalId, out LobbyMember member)) return;
            Flow.SetReady(!member.Ready);
        }

        private void CopyCode()
        {
            // With no code there is nothing to copy and the label stays as it is.
            if (string.IsNullOrEmpty(state.RoomCode)) return;
            GUIUtility.systemCopyBuffer = state.RoomCode;
            copy.SetUpper("Copied");
            // Pausing any earlier scheduled reset means repeated clicks keep "Copied" for the full
            // time counted from the last click.
            copyReset?.Pause();
            // Reverts the label after CopyFeedbackMs milliseconds.
            copyReset = copy.schedule.Execute(() => copy.SetUpper("Copy")).StartingIn(ShellRules.CopyFeedbackMs);
        }

        // ── host-owned fields ─────────────
        // A click steps the optimistic value and sends it; the panel is rebound
        // at once so the number answers the click, and the echo is reconciled
        // when it lands.
        private void StepFirstWave(int delta)
        {
            if (Flow == null) return;
            // Steps from the pending value if one exists, so quick repeated clicks add up instead
            // of each restarting from the stale live value.
            int shown = pendingFirstWave
                ?? (int)System.Math.Round(Flow.State.FirstWaveSeconds);
            int next = ShellRules.StepFirstWave(shown, delta);
            if (next == shown) return;
            pendingFirstWave = next;
            Flow.SetFirstWave(next);
            Rebind();
        }

        private void StepFaction(int delta)
        {
            if (Flow == null) return;
            string shown = pendingFaction ?? Flow.State.EnemyFaction;
            // ShellRules.StepFaction moves through the army order; an unchanged result, such as at
            // either end, sends nothing.
            string next = ShellRules.StepFaction(shown, delta);
            if (next == shown) return;
            pendingFaction = next;
            Flow.SetEnemyFaction(next);
            Rebind();
        }

        // One production cap; all three are sent together through Flow.SetEconomyCaps.
        private void StepCap(int key, int delta, int ceiling)
        {
            if (Flow == null) return;
            AppState s = Flow.State;
            // Steps from the whole pending set if one exists, otherwise from the live caps in key
            // order 0, 1, 2.
            int[] shown = pendingCaps ?? new[] { s.GeneratorCap, s.FabricatorCap, s.EngineerRatingCap };
            int next = ShellRules.StepCap(shown[key], delta, ceiling);
            if (next == shown[key]) return;
            // The clone leaves the previous array untouched, so pendingCaps is replaced rather
            // than edited in place.
            int[] values = (int[])shown.Clone();
            values[key] = next;
            pendingCaps = values;
            // All three caps are sent in one call. For example, caps {0, 4, 10} with a + click on
            // fabricators at step 1 send {0, 5, 10}.
            Flow.SetEconomyCaps(values[0], values[1], values[2]);
            Rebind();
        }

        /// <summary>
        /// Handles to text elements Bind rewrites; all of them are assigned in Create or its
        /// builders.
        /// </summary>
        private ShellText hostBadge, visibilityText, code, count, colourName, loadout, seed, grid, layout, launchText;
        private Stepper firstWave, enemy, generators, fabricators, engineers, threat;
        private LobbyModals modals;
        private DeckEditor deck;
        private CardPickOverlay pick;
        private ShellText deckValue;
        private HudButton deckEdit;
        /// <summary>
        /// rowsBox must exist before the first BindRows, because new rows are inserted into it.
        /// </summary>
        private VisualElement rowsBox, colourChip, launchStatus;
        private VisualElement emblemWeave, emblemFoundry;
        private HudButton visibility, ready, copy;
        private HudPlate go;
        private TooltipTarget visibilityTip;
        /// <summary>
        /// The pending label reset for the Copy button, kept so a later click can pause it.
        /// </summary>
        private IVisualElementScheduledItem copyReset;

        // Optimistic step targets, held until the server echoes them.
        private int? pendingTier;
        /// <summary>
        /// Whole seconds. Null means no step is waiting for its echo.
        /// </summary>
        private int? pendingFirstWave;
        /// <summary>
        /// Indexed by cap key: 0 generators, 1 fabricators, 2 engineer rating.
        /// </summary>
        private int[] pendingCaps;
        /// <summary>
        /// Null when no army step is awaiting its echo.
        /// </summary>
        private string pendingFaction;

        /// <summary>
        /// One pooled member row: its elements, plus the caches that let BindCards skip unchanged
        /// work.
        /// </summary>
        private sealed class MemberRow
        {
            public VisualElement Root;
            public HudButton Mark;
            public ShellText Name;
            public ShellText Sub;
            public HudButton Commander;
            public HudButton Builder;
            public ShellText Ready;
            public VisualElement Cards;
            public HudChip Tier;
            public TooltipTarget TierTip;
            /// <summary>
            /// Null until the first known loadout is bound, so that first bind always builds the
            /// chips.
            /// </summary>
            public string BoundLoadout;
            /// <summary>
            /// Starts at -2 so the first bind with any other value refreshes the tier chip.
            /// </summary>
            public int TierWon = -2;
            /// <summary>
            /// Grows to the largest deck this row has shown; the extra chips are hidden.
            /// </summary>
            public readonly List<HudCardChip> Chips = new List<HudCardChip>();
        }

        /// <summary>
        /// An empty-seat row; only the note changes between binds.
        /// </summary>
        private sealed class OpenRow
        {
            public VisualElement Root;
            public ShellText Note;
        }

        /// <summary>
        /// ValueTip is set for the enemy, threat and cap steppers only; the first-wave stepper
        /// leaves it null and never refreshes it.
        /// </summary>
        private sealed class Stepper
        {
            public VisualElement Root;
            public HudButton Less;
            public HudButton More;
            public ShellText Value;
            public TooltipTarget ValueTip;
        }
    }
}
