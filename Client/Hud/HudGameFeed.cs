using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Perimeter.Client.Game;
using Perimeter.Protocol;
using Perimeter.Sim;

namespace Perimeter.Client.Hud
{
    /// <summary>The per-frame driver for the HUD's event- and state-fed slices: drains the wave, chat and reject
    /// seams the simulation already exposes, mirrors the watched entity off GameUiState.Selection, and hands every
    /// handoff to <see cref="HudBridge"/>, which owns quantisation. The owner calls <see cref="Frame"/> once per
    /// redraw before the layout pass.
    /// </summary>
    public sealed class HudGameFeed
    {
        /// <summary>
        /// Must equal HudDepositFeed's value, because the capacity is computed with that type's
        /// footprint.
        /// </summary>
        private const int CrystalChargeFieldType = (int)StructureType.CrystalExtractor;
        private const int PodType = (int)StructureType.SupplyDronePad;

        private readonly HudBridge bridge;
        private readonly UiStore ui;
        private readonly ChatStore chat;
        private readonly IHudClock clock;
        private GameUiState bound;
        private int rejectSeq;
        private int selectionVersion = -1;
        private int watchedId = -1;
        private EntityState watchedRow;   // the snapshot instance watchedId was read off
        private int watchedOutlets;       // the export outlet bits handed last
        private string watchedDrones;     // the drone string outlets and stops were last recounted against
        private string watchedStops = ""; // the rendered stops list handed last
        private double watchedReserve;    // the charge field's capacity, 0 off charge fields
        private bool watchedRich;         // the node under the charge field's mine target reads rich
        private readonly HudDepositFeed deposits = new HudDepositFeed();
        private readonly StringBuilder stopsText = new StringBuilder(64);
        private readonly List<WaveAnnouncement> announcements = new List<WaveAnnouncement>(4);
        private readonly List<ChatEntry> history = new List<ChatEntry>(50);   // Receive copies at the handoff, so each frame may reuse these

        public HudGameFeed(HudBridge bridge, UiStore ui, ChatStore chat, IHudClock clock)
        {
            this.bridge = bridge;
            this.ui = ui;
            this.chat = chat;
            this.clock = clock;
        }

        /// <summary>One redraw's freshness work.</summary>
        public void Frame(GameUiState state, GameState gameState)
        {
            // Drains run before the null check, so chat and wave events are consumed even on
            // frames without a UI state.
            DrainChat();
            DrainWaveAnnounces();
            if (state == null) return;
            Bind(state);
            // The reject goes out only when Seq moves. Bind seeds rejectSeq, so a newly bound
            // state's existing reject is not replayed.
            if (state.LastReject.Seq != rejectSeq)
            {
                rejectSeq = state.LastReject.Seq;
                bridge.SetLastReject(Copy.Reject(state.LastReject));
            }
            FeedSelection(state, gameState);
            deposits.FeedTitanium(bridge, gameState, clock.NowMs);
        }

        /// <summary>
        /// Unsubscribes from the old state before subscribing to the new one, so no handler fires
        /// twice or from a dropped state.
        /// </summary>
        private void Bind(GameUiState state)
        {
            if (ReferenceEquals(bound, state)) return;
            if (bound != null)
            {
                bound.StatusLineCycleRequested -= OnStatusCycle;
                bound.BuildCategoryRequested -= OnBuildCategory;
                bound.BuildPanelOpenRequested -= OnBuildPanelOpen;
            }
            bound = state;
            selectionVersion = -1;   // a fresh cohort re-issues selection from zero; match on the new feed's Version
            rejectSeq = state.LastReject.Seq;
            state.StatusLineCycleRequested += OnStatusCycle;
            state.BuildCategoryRequested += OnBuildCategory;
            state.BuildPanelOpenRequested += OnBuildPanelOpen;
        }

        /// <summary>The keyboard hotkeys put a slot number on the request bus, not an enum: what is resident there
        /// and what key it is bound to are tech-tiered and per player, so only the binding layer — which
        /// alone holds the tier's menu — can answer it. The handler resolves the slot, then drives the same
        /// category mutations the click path already provides, so the panel's own wedge gating applies unchanged.
        /// </summary>
        private void OnBuildCategory(int slot)
        {
            int index = ui.ResolveBuildSlot != null ? ui.ResolveBuildSlot(slot) : slot;   // no model: raw index, as before
            // A negative index means the slot resolves to nothing, and the key is ignored.
            if (index < 0) return;
            if (ui.BuildPanelOpen && ui.BuildCategory == index)
            {
                ui.BuildPanelOpen = false;   // re-pressing the category's own key closes its wedge, as a repeated click would
                return;
            }
            // Switch and open are one step, as selecting a tab in the panel is: a category you picked but whose
            // wedge stayed shut would leave the first hotkey with nothing visible to confirm it worked.
            ui.BuildCategory = index;
            ui.BuildPanelOpen = true;
        }

        private void OnBuildPanelOpen() => ui.BuildPanelOpen = true;

        private void OnStatusCycle() => ui.CycleStatusDetail();

        private void FeedSelection(GameUiState state, GameState gameState)
        {
            Selection selection = state.Selection;
            bool changed = selection.Version != selectionVersion;
            selectionVersion = selection.Version;
            switch (selection.Kind)
            {
                case Game.SelectionKind.Entities:
                    WatchPrimary(state, selection, changed);
                    break;
                case Game.SelectionKind.Pool:
                    // Leaving entity selection forgets the watched entity, so coming back to the
                    // same one is treated as a new watch and re-sent.
                    watchedId = -1;
                    watchedRow = null;
                    FeedPool(selection.PoolId, gameState);
                    break;
                case Game.SelectionKind.CoalSpot:
                    watchedId = -1;
                    watchedRow = null;
                    if (changed) bridge.SetWatchedCoalSpot(selection.CoalX, selection.CoalY);
                    break;
                case Game.SelectionKind.Node:
                    watchedId = -1;
                    watchedRow = null;
                    // A known node is re-sent every frame because its remaining amount falls as it
                    // is mined. An unknown spot goes out only on a selection change.
                    if (deposits.TryNode(selection.NodeX, selection.NodeY, gameState,
                        out string resource, out bool rich, out double remaining))
                        bridge.SetWatchedNode(resource, rich, remaining, selection.NodeX, selection.NodeY);
                    else if (changed)
                        bridge.SetWatchedNode("", false, 0, selection.NodeX, selection.NodeY);
                    break;
                default:
                    // Clears once: on a selection change, or while an entity is still watched.
                    // Later frames send nothing.
                    if (changed || watchedId >= 0)
                    {
                        watchedId = -1;
                        watchedRow = null;
                        bridge.ClearSelection();
                    }
                    break;
            }
        }

        private void WatchPrimary(GameUiState state, Selection selection, bool changed)
        {
            SelectedEntity sel = default;
            // With no primary nothing is sent, and the previous watch stays as it was.
            if (!selection.TryPrimary(out sel)) return;
            int focus = state.InspectedId;   // Tab's buffered gaze: outranks the query's own primary
            // The buffered focus counts only while it is still part of the selection.
            if (focus >= 0 && focus != sel.Id && selection.Contains(focus)) sel.Id = focus;
            EntityState row = null;
            if (World.Entities.TryGetIndex(sel.Id, out int index)) row = World.Entities[index].Raw;
            // A swapped snapshot instance for the same id also counts as a new watch.
            bool reidentified = changed || sel.Id != watchedId || !ReferenceEquals(row, watchedRow);
            bool birthed = WorldEvents.EntityAdded.Count > 0 || WorldEvents.EntityRemoved.Count > 0;   // a birth or death can change which stops resolve
            int outlets = watchedOutlets;
            string stops = watchedStops;
            // The drones check is by reference, so a new string instance triggers a recount even
            // with equal text.
            if (row != null && (reidentified || birthed || !ReferenceEquals(row.drones, watchedDrones)))
            {
                outlets = ExportOutletsOf(sel.Id, row);
                stops = DroneStopsOf(row);
                watchedDrones = row.drones;
            }
            // A charge field's capacity is counted when the watched entity changes; the rich flag reads the node
            // under its mine target.
            double reserve = 0;
            bool richRead = false;
            if (row != null && (int)row.type == CrystalChargeFieldType)
            {
                reserve = reidentified
                    ? deposits.CrystalFieldCapacity((int)row.x, (int)row.y, (int)row.rot)
                    : watchedReserve;
                richRead = row.mineTarget >= 0 && deposits.RichAt((int)row.mineTarget);
            }
            // reserve is not compared here because it only changes on a new watch, which already
            // passes this test.
            if (!reidentified && outlets == watchedOutlets && string.Equals(stops, watchedStops)
                && richRead == watchedRich) return;
            watchedId = sel.Id;
            watchedRow = row;
            watchedOutlets = outlets;
            watchedStops = stops;
            watchedReserve = reserve;
            watchedRich = richRead;
            // A selected id that is not in World.Entities clears the panel.
            if (row == null) bridge.ClearSelection();
            else bridge.SetWatchedEntity(row, richRead, selection.Count, outlets, false, stops, reserve);
        }

        /// <summary>What the panel puts on a depot's export chip: the armed outlet bits the rules session
        /// reports; 0 off depots, without a rules session, or when the query fails.
        /// </summary>
        private static int ExportOutletsOf(int id, EntityState row)
        {
            if (!TypeTables.IsDepotType((int)row.type) || RulesSession.Client == null) return 0;
            // Any exception from the query reads as 0, so a failing rules session cannot break the
            // frame.
            try { return RulesSession.Client.ExportOutletBits(id); }
            catch (Exception) { return 0; }
        }

        /// <summary>What the panel puts in a pod's stops list: for every ';'-separated entry of its drone string,
        /// the depots named by fields 5 and 6, each as 2·centre.x : 2·centre.y : type, the depot centre in
        /// half-cell units; an id that does not resolve to a live depot reads "0:0:0". Other types answer "".
        /// </summary>
        private string DroneStopsOf(EntityState row)
        {
            if ((int)row.type != PodType || string.IsNullOrEmpty(row.drones)) return "";
            string drones = row.drones;
            stopsText.Clear();
            int start = 0;
            bool first = true;
            // The <= emits the entry after the last ';' as well. "a;;b" yields three slots with an
            // empty middle one, and a trailing ';' yields a trailing empty slot.
            while (start <= drones.Length)
            {
                int end = drones.IndexOf(';', start);
                if (end < 0) end = drones.Length;
                if (!first) stopsText.Append(';');
                first = false;
                if (end > start)
                {
                    AppendStop(drones, start, end, 5);
                    stopsText.Append(':');
                    AppendStop(drones, start, end, 6);
                }
                start = end + 1;
            }
            return stopsText.ToString();
        }

        private void AppendStop(string drones, int start, int end, int field)
        {
            // Field numbers are zero-based: field 5 is the sixth ':'-separated field.
            int s = start;
            for (int f = 0; f < field && s < end; f++)                 // skip the fields ahead of the requested one
            {
                int c = drones.IndexOf(':', s, end - s);
                s = c < 0 ? end : c + 1;
            }
            int colon = drones.IndexOf(':', s, end - s);   // the field runs to the next separator...
            if (colon < 0) colon = end;                    // ...or to the entry end
            int id = 0;
            // An empty field, any non-digit (including a sign) or id 0 reads as "0:0:0".
            bool any = colon > s;
            for (int i = s; i < colon; i++)
            {
                char ch = drones[i];
                if (ch < '0' || ch > '9') { any = false; break; }
                id = id * 10 + (ch - '0');
            }
            if (any && id > 0 && World.Entities.TryGetIndex(id, out int row) && TypeTables.IsDepotType(World.Entities[row].Type))
            {
                EntityRecord r = World.Entities[row];
                // The footprint rotation combines the record's rot with its base rot before the
                // centre is taken.
                int rot = TypeTables.FootprintRotOf(r.Type, r.Rot, r.BaseRot);
                TypeTables.FootprintCenterCell(r.Type, (int)r.X, (int)r.Y, rot,
                    out float cx, out float cy);
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Doubling turns half-cell centres into whole numbers, for example 10.5 to 21. The
                // invariant culture keeps the output separator-free of locale commas.
                stopsText.Append((cx * 2f).ToString(inv)).Append(':').Append((cy * 2f).ToString(inv)).Append(':').Append(r.Type.ToString(inv));
            }
            else stopsText.Append("0:0:0");
        }

        private void FeedPool(int id, GameState gameState)
        {
            // A pool missing from the state sends nothing, and the previous readout stays.
            if (gameState?.meteorFields == null) return;
            if (gameState.meteorFields.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out MeteorFieldState field)
                && field != null) bridge.SetWatchedField(id, (int)field.x, (int)field.y, field.reserve, field.active);
        }

        private void DrainWaveAnnounces()
        {
            GameEventQueue<WaveAnnounceMessage> queue = GameEvents.WaveAnnounces;
            // Each message's list is handed on separately. Empty or null lists are skipped.
            for (int i = 0; i < queue.Count; i++)
            {
                List<WaveAnnounceEventMessage> list = queue[i].Announcements;
                if (list == null || list.Count == 0) continue;
                announcements.Clear();
                for (int k = 0; k < list.Count; k++) announcements.Add(ToAnnouncement(list[k]));
                bridge.OnWaveAnnounce(announcements);
            }
        }

        /// <summary>Maps one wire sortie to the bridge's announcement: its arc edges and its per-kind counts.
        /// </summary>
        public static WaveAnnouncement ToAnnouncement(in WaveAnnounceEventMessage a)
        {
            // Null arcs give an empty edge array.
            var edges = new int[a.Arcs?.Count ?? 0];
            for (int i = 0; i < edges.Length; i++) edges[i] = (int)a.Arcs[i].Edge;
            return new WaveAnnouncement
            {
                WaveNumber = (int)a.WaveNumber,
                SecondsUntilSpawn = a.SecondsUntilSpawn,
                RadarAnnounce = a.RadarAnnounce,
                Theme = a.Theme ?? "",
                Faction = (int)a.Faction,
                Mark = a.Mark > 0 ? (int)a.Mark : 1,   // an emission without the field reads as mark 1
                ArcEdges = edges,
                Counts = new[]
                {
                    (int)a.Runners, (int)a.Brutes, (int)a.Spitters, (int)a.Bursters, (int)a.Stingers,
                    (int)a.Lancers, (int)a.Outriders, (int)a.Ironclads, (int)a.Howitzers, (int)a.Salvos,
                    (int)a.Detonators, (int)a.Harriers, (int)a.Rivets, (int)a.Bulwarks, (int)a.Razors,
                    (int)a.Anvils, (int)a.Crucibles,
                },
            };
        }

        private void DrainChat()
        {
            GameEventQueue<ChatLine> queue = GameEvents.ChatPosted;
            // Live lines are stamped with the current clock time.
            for (int i = 0; i < queue.Count; i++) chat.Receive(ToEntry(queue[i]), clock.NowMs);
            GameEventQueue<ChatHistoryMessage> backlog = GameEvents.ChatHistory;
            for (int i = 0; i < backlog.Count; i++)
            {
                List<ChatLine> lines = backlog[i].Lines;
                // A backlog message without lines is skipped. history is cleared per message, so
                // each ReceiveHistory gets only its own lines.
                if (lines == null) continue;
                history.Clear();
                for (int k = 0; k < lines.Count; k++) history.Add(ToEntry(lines[k]));
                chat.ReceiveHistory(history);
            }
        }

        private static ChatEntry ToEntry(in ChatLine line) => new ChatEntry
        {
            Id = (int)line.Id,   // the server's chat id: log identity
            PlayerId = line.PlayerId ?? "",
            Name = line.Name ?? "",
            ColorIndex = (int)line.ColorIndex,
            Text = line.Text ?? "",
            Event = line.Event ?? "",
        };
    }
}
