/*
 * Adapts game-side events into HUD draft slices: each setter writes a private slice only when the
 * incoming value differs, then sets that slice's bit in the HudThrottle's dirty mask. The throttle
 * later hands the mask to Commit, which copies every dirty draft into HudStore in one step. The
 * current selection is held in watch fields, and CopyWatchedIntoDraft copies it into the selection
 * draft each time the throttle calls it. Wave phase and number changes can queue a notice, which
 * is built on a zero-delay timer once a tick later than the first one seen has arrived. Dispose
 * stops the throttle and the notice timer, then drops every watch.
 */
namespace Perimeter.Client.Hud
{
    using System;
    using Perimeter.Client.Packed;
    using Perimeter.Protocol;

    // Game-side edge-to-slice adapter: game events update it; the throttle commits its owned dirty mask.
    public sealed class HudBridge
    {
        /// <summary>
        /// A null player-id source is replaced by one that returns "", and a null status source by
        /// one that reports "none" for every machine.
        /// </summary>
        public HudBridge(HudStore store, IHudClock clock, IHudTimer timer,
            Func<string> localPlayerId, MachineStatusSource machineStatus = null)
        {
            Store = store;
            this.clock = clock;
            this.timer = timer;
            this.localPlayerId = localPlayerId ?? (static () => "");
            MachineStatus = machineStatus ?? ((id, row, now) => "none");
            // The throttle gets three callbacks: CopyWatchedIntoDraft to refresh the selection
            // draft, Commit to deliver the mask, and a predicate that is true only while an entity
            // is watched. Node, field and coal watches leave watched null.
            throttle = new HudThrottle(clock, timer, CopyWatchedIntoDraft, Commit, () => watched != null);
            // The method-group conversion is done once here, so each QueueNotice schedule passes
            // the same delegate instance.
            materializeNoticeAction = MaterializeNotice;
        }

        public HudStore Store { get; }

        public HudThrottle Throttle => throttle;

        /// <summary>
        /// Holds wave and intel countdown deadlines set by OnNextWaveInS and OnWaveAnnounce. These
        /// deadlines live outside the slices, so they never mark anything dirty.
        /// </summary>
        public readonly WaveClock WaveClock = new WaveClock();

        /// <summary>
        /// Re-synced on every OnTick call with the clock's current time.
        /// </summary>
        public readonly TickClock TickClock = new TickClock();

        // Match-owned signed/offline time; throttle and notice lifecycle still use real time.
        private readonly IHudClock clock;
        /// <summary>
        /// Schedules and cancels the notice materialization and is also handed to the throttle.
        /// </summary>
        private readonly IHudTimer timer;
        private readonly HudThrottle throttle;
        private readonly Func<string> localPlayerId;
        private readonly Action materializeNoticeAction;
        /// <summary>
        /// Incremented once for each notice that is actually built, and passed to BuildNotice.
        /// </summary>
        private int noticeSeq;
        /// <summary>
        /// Only one notice kind is pending at a time; QueueNotice decides which kind wins.
        /// </summary>
        private bool hasPendingNotice;
        private WaveNoticeKind pendingNoticeKind;
        /// <summary>
        /// Set only by OnTick. Nothing in this class clears it again, so once a later tick arrives,
        /// notices stay enabled.
        /// </summary>
        private bool noticesArmed;
        public delegate string MachineStatusSource(int id, EntityState row, double nowMs);
        public delegate void MachineNeedSource(int id, out int need, out int item, out int severity);
        /// <summary>
        /// Public and replaceable after construction. A null result from it is read as "none" when
        /// copying the selection.
        /// </summary>
        public MachineStatusSource MachineStatus;
        /// <summary>
        /// Optional. When it is null, the need, item and severity values stay 0 in the selection
        /// draft.
        /// </summary>
        public MachineNeedSource MachineNeed;
        /// <summary>
        /// Bridge-owned drafts. Setters write these, and Commit copies the dirty ones into the
        /// matching HudStore slices.
        /// </summary>
        private readonly ResourceSlice resources = new ResourceSlice();
        private readonly WaveSlice wave = new WaveSlice();
        private readonly HqSlice hq = new HqSlice();
        private readonly LocalSlice local = new LocalSlice();
        private readonly TeamSlice team = new TeamSlice();
        private readonly StatusSlice status = new StatusSlice();
        private readonly IntelSlice intel = new IntelSlice();
        private readonly NoticeSlice notice = new NoticeSlice();
        private readonly SelectionSlice selection = new SelectionSlice();
        private readonly DebugSlice debug = new DebugSlice();
        private readonly TutorialSlice tutorial = new TutorialSlice();
        // Future-arrival facts keyed by wave number; corridor/countdown live on WaveSlice.
        private readonly System.Collections.Generic.Dictionary<int, NoticeIntel> intelMemory =
            new System.Collections.Generic.Dictionary<int, NoticeIntel>();
        /// <summary>
        /// Collects stale wave keys first, because removing entries from a Dictionary while
        /// enumerating its Keys throws.
        /// </summary>
        private readonly System.Collections.Generic.List<int> scratchKeys = new System.Collections.Generic.List<int>();
        /// <summary>
        /// Reused working list shared by OnWaveAnnounce and RepruneIntel. Both build the candidate
        /// line set here before SetIntelLines copies it.
        /// </summary>
        private readonly System.Collections.Generic.List<IntelLine> nextLines = new System.Collections.Generic.List<IntelLine>();
        /// <summary>
        /// -1 means no notice timer is scheduled. Any other value is the handle passed to
        /// timer.Cancel.
        /// </summary>
        private int noticeTimer = -1;
        /// <summary>
        /// NaN marks that no tick has been seen yet. A NaN comparison never succeeds, so IsNaN is
        /// the only test that works.
        /// </summary>
        private double joinTick = double.NaN;

        // Last packed inputs, kept to avoid per-tick re-parsing.
        private string lastCorridorThreat = "";
        private string lastInboundEdges = "";
        private string lastAirForecast = "";
        /// <summary>
        /// Updated only after a successful parse, so a string that failed to parse is parsed again
        /// if it arrives again.
        /// </summary>
        private string lastMatchStatus = "";
        /// <summary>
        /// These two are watch inputs rather than packed server strings. They are copied into the
        /// selection draft.
        /// </summary>
        private string watchedDroneStops = "";
        private string watchedNodeResource = "";
        private void MarkDirty(int slice) => throttle.MarkDirty(slice);

        // The single cross-slice commit edge (so panels read matching fields); the throttle calls it with the dirty mask.
        private void Commit(int slices)
        {
            if ((slices & HudStore.SliceResources) != 0) Store.Resources.Commit(resources);
            if ((slices & HudStore.SliceWave) != 0) Store.Wave.Commit(wave);
            if ((slices & HudStore.SliceHq) != 0) Store.Hq.Commit(hq);
            if ((slices & HudStore.SliceLocal) != 0) Store.Local.Commit(local);
            if ((slices & HudStore.SliceStatus) != 0) Store.Status.Commit(status);
            if ((slices & HudStore.SliceIntel) != 0) Store.Intel.Commit(intel);
            if ((slices & HudStore.SliceSelection) != 0) Store.Selection.Commit(selection);
            if ((slices & HudStore.SliceDebug) != 0) Store.Debug.Commit(debug);
            if ((slices & HudStore.SliceTeam) != 0) Store.Team.Commit(team);
            if ((slices & HudStore.SliceNotice) != 0) Store.Notice.Commit(notice);
            if ((slices & HudStore.SliceTutorial) != 0) Store.Tutorial.Commit(tutorial);
            // NoteCommit receives the same mask after the per-slice copies have finished.
            Store.NoteCommit(slices);
        }

        // Deliver the pending draft immediately.
        public void Flush() => throttle.Flush();

        // VIEW TEARDOWN: stop latest-wins commit and polling; later domain writes must never leak into Store.
        // Also drop any pending notice and the current watches.
        public void Dispose()
        {
            // Cancelled first, so no pending or polled commit can reach Store after teardown.
            throttle.Cancel();
            if (noticeTimer >= 0)
            {
                timer.Cancel(noticeTimer);
                noticeTimer = -1;
            }
            // Clearing the flag also makes a timer callback that still fires return without
            // building anything.
            hasPendingNotice = false;
            // Nulling watched makes the throttle's poll predicate false.
            ClearWatches();
        }
        // Resource setters below always edge through SetResource so the resources slice dirty-marks once.
        private void SetResource(ref double field, double value)
        {
            if (field == value) return;
            field = value;
            MarkDirty(HudStore.SliceResources);
        }

        /// <summary>
        /// Each stored amount maps one-to-one onto a resources field and marks only when the value
        /// changes.
        /// </summary>
        public void OnIronBarsStored(double v) => SetResource(ref resources.IronBars, v);
        public void OnAmmoStored(double v) => SetResource(ref resources.Ammo, v);
        public void OnCrystaliteChargeStored(double v) => SetResource(ref resources.Charge, v);
        public void OnShellStored(double v) => SetResource(ref resources.Shell, v);
        public void OnIronOreStored(double v) => SetResource(ref resources.IronOre, v);
        public void OnCrystaliteOreStored(double v) => SetResource(ref resources.CrystaliteOre, v);
        public void OnTitaniteOreStored(double v) => SetResource(ref resources.TitaniteOre, v);
        public void OnAlloyStored(double v) => SetResource(ref resources.Alloy, v);
        public void OnControlModulesStored(double v) => SetResource(ref resources.ControlModules, v);
        public void OnFluxCellsStored(double v) => SetResource(ref resources.FluxCells, v);
        public void OnShieldCoresStored(double v) => SetResource(ref resources.ShieldCores, v);
        public void OnIronPlatesStored(double v) => SetResource(ref resources.IronPlates, v);
        public void OnTitaniumBarsStored(double v) => SetResource(ref resources.TitaniumBars, v);
        public void OnTitaniumPlatesStored(double v) => SetResource(ref resources.TitaniumPlates, v);
        public void OnAlloyPlatesStored(double v) => SetResource(ref resources.AlloyPlates, v);
        public void OnTitaniumLatticesStored(double v) => SetResource(ref resources.TitaniumLattices, v);
        public void OnCrystaliteBarsStored(double v) => SetResource(ref resources.CrystaliteBars, v);
        public void OnFerroliteStored(double v) => SetResource(ref resources.Ferrolite, v);
        public void OnPowerSupply(double v) => SetResource(ref resources.PowerSupply, v);
        public void OnEnergyStored(double v) => SetResource(ref resources.EnergyStored, v);
        public void OnEnergyCapacity(double v) => SetResource(ref resources.EnergyCapacity, v);
        public void OnEnergyExpense(double v) => SetResource(ref resources.EnergyExpense, v);
        // Stockpile occupancy, capacity and the income/expense terms.
        public void OnMassStored(double v) => SetResource(ref resources.MassStored, v);
        public void OnMassCapacity(double v) => SetResource(ref resources.MassCapacity, v);
        public void OnMassIncome(double v) => SetResource(ref resources.MassIncome, v);
        public void OnMassExpense(double v) => SetResource(ref resources.MassExpense, v);
        /// <summary>
        /// Per-resource income and expense rates, kept separately for ammo and charge.
        /// </summary>
        public void OnAmmoIncome(double v) => SetResource(ref resources.AmmoIncome, v);
        public void OnAmmoExpense(double v) => SetResource(ref resources.AmmoExpense, v);
        public void OnChargeIncome(double v) => SetResource(ref resources.ChargeIncome, v);
        public void OnChargeExpense(double v) => SetResource(ref resources.ChargeExpense, v);

        public void OnTeamUnlocks(string unlocks)
        {
            // Normalizing null to "" means null and empty never count as a change.
            unlocks ??= "";
            if (resources.TeamUnlocks == unlocks) return;
            resources.TeamUnlocks = unlocks;
            MarkDirty(HudStore.SliceResources);
        }

        /// <summary>
        /// All four strings are normalized and compared together. Any single difference rewrites
        /// all four and marks once.
        /// </summary>
        public void OnResearch(string active, string queue, string available, string progress)
        {
            active ??= "";
            queue ??= "";
            available ??= "";
            progress ??= "";
            if (resources.ResearchActive == active && resources.ResearchQueue == queue &&
                resources.ResearchAvailable == available && resources.ResearchProgress == progress) return;
            resources.ResearchActive = active;
            resources.ResearchQueue = queue;
            resources.ResearchAvailable = available;
            resources.ResearchProgress = progress;
            MarkDirty(HudStore.SliceResources);
        }

        public void OnTechTier(int tier)
        {
            if (resources.TechTier == tier) return;
            resources.TechTier = tier;
            MarkDirty(HudStore.SliceResources);
        }

        // Value-based per-item replacement; rows stay item-id sorted so the panel can tag-match without rebuilding or searching.
        public void OnResearchItemChange(int item, double required, double delivered)
        {
            var rows = resources.ResearchItems;
            int index = -1;
            for (int i = 0; i < rows.Count; i++)
                if (rows[i].Item == item) { index = i; break; }
            if (index >= 0 && rows[index].Required == required && rows[index].Delivered == delivered) return;
            if (index < 0 && required <= 0) return;
            // At this point index is always a valid position, because an unknown item with
            // required <= 0 already returned above.
            if (required <= 0) rows.RemoveAt(index);
            else if (index >= 0) rows[index] = new ResearchItemRow { Item = item, Required = required, Delivered = delivered };
            else
            {
                int insertAt = 0;
                while (insertAt < rows.Count && rows[insertAt].Item < item) insertAt++;
                rows.Insert(insertAt, new ResearchItemRow { Item = item, Required = required, Delivered = delivered });
            }
            // The totals are rebuilt from every row rather than adjusted by the delta, so they
            // always equal the row sums.
            double req = 0, dlv = 0;
            for (int i = 0; i < rows.Count; i++) { req += rows[i].Required; dlv += rows[i].Delivered; }
            resources.ResearchRequired = req;
            resources.ResearchDelivered = dlv;
            MarkDirty(HudStore.SliceResources);
        }
        // Compare before clearing so an unchanged list does not mark the slice dirty.
        public void SetTitaniumFieldsRemaining(System.Collections.Generic.IReadOnlyList<int> fields)
        {
            var target = resources.TitaniumFieldsRemaining;
            if (target.Count == fields.Count)
            {
                bool unchanged = true;
                for (int i = 0; i < fields.Count; i++)
                {
                    if (target[i] != fields[i])
                    {
                        unchanged = false;
                        break;
                    }
                }
                if (unchanged) return;
            }
            target.Clear();
            for (int i = 0; i < fields.Count; i++) target.Add(fields[i]);
            MarkDirty(HudStore.SliceResources);
        }

        // Team-wide live generator/fabricator counts.
        public void SetEconomyCounts(int generators, int fabricators)
        {
            if (resources.GeneratorsBuilt == generators && resources.FabricatorsBuilt == fabricators) return;
            resources.GeneratorsBuilt = generators;
            resources.FabricatorsBuilt = fabricators;
            MarkDirty(HudStore.SliceResources);
        }

        public void SetEngineerRating(int rating)
        {
            if (resources.EngineerRating == rating) return;
            resources.EngineerRating = rating;
            MarkDirty(HudStore.SliceResources);
        }

        public void OnEnemiesAlive(int count)
        {
            if (wave.EnemiesAlive == count) return;
            wave.EnemiesAlive = count;
            MarkDirty(HudStore.SliceWave);
        }

        /// <summary>
        /// A null phase is treated as "". The old phase is captured before the overwrite, and the
        /// wave number is passed as both old and new because only the phase changed.
        /// </summary>
        public void OnWavePhase(string phase)
        {
            phase ??= "";
            if (wave.Phase == phase) return;
            var previous = wave.Phase;
            wave.Phase = phase;
            MarkDirty(HudStore.SliceWave);
            // DetectTransition decides whether this change warrants a notice and of which kind.
            // QueueNotice may still drop it if notices are not armed yet.
            if (HudWave.DetectTransition(wave.WaveNumber, previous, wave.WaveNumber, phase,
                    out var phaseKind))
                QueueNotice(phaseKind);
        }

        public void OnSubWaveIndex(int index)
        {
            if (wave.SubWaveIndex == index) return;
            wave.SubWaveIndex = index;
            MarkDirty(HudStore.SliceWave);
        }

        public void OnSubWaveCount(int count)
        {
            if (wave.SubWaveCount == count) return;
            wave.SubWaveCount = count;
            MarkDirty(HudStore.SliceWave);
        }

        /// <summary>
        /// The raw string is compared with the last one before parsing, so an unchanged packet
        /// costs no parse. The parse writes into wave.CorridorThreat in place.
        /// </summary>
        public void OnCorridorThreat(string packed)
        {
            packed ??= "";
            if (lastCorridorThreat == packed) return;
            lastCorridorThreat = packed;
            HudWave.ParseCorridorThreat(packed, wave.CorridorThreat);
            MarkDirty(HudStore.SliceWave);
        }

        /// <summary>
        /// Same raw-string guard as the corridor threat; parsed in place into wave.InboundEdges.
        /// </summary>
        public void OnInboundEdges(string packed)
        {
            packed ??= "";
            if (lastInboundEdges == packed) return;
            lastInboundEdges = packed;
            HudWave.ParseInboundEdges(packed, wave.InboundEdges);
            MarkDirty(HudStore.SliceWave);
        }

        public void OnWaveFaction(int faction)
        {
            if (wave.Faction == faction) return;
            wave.Faction = faction;
            MarkDirty(HudStore.SliceWave);
        }

        /// <summary>
        /// Same raw-string guard; parsed in place into wave.AirWaves.
        /// </summary>
        public void OnAirForecast(string packed)
        {
            packed ??= "";
            if (lastAirForecast == packed) return;
            lastAirForecast = packed;
            HudWave.ParseAirForecast(packed, wave.AirWaves);
            MarkDirty(HudStore.SliceWave);
        }

        /// <summary>
        /// The phase is passed unchanged on both sides, so only the number change is judged. Intel
        /// is then re-pruned because PruneIntel depends on the current wave number.
        /// </summary>
        public void OnWaveNumber(int waveNumber)
        {
            if (wave.WaveNumber == waveNumber) return;
            int previousNumber = wave.WaveNumber;
            wave.WaveNumber = waveNumber;
            MarkDirty(HudStore.SliceWave);
            if (HudWave.DetectTransition(previousNumber, wave.Phase, waveNumber, wave.Phase,
                    out var kind))
                QueueNotice(kind);
            RepruneIntel();
        }

        /// <summary>
        /// Null or empty input is ignored outright rather than normalized. Once the parsed status
        /// has a result, any current or pending notice is cleared.
        /// </summary>
        public void OnMatchStatus(string packed)
        {
            if (string.IsNullOrEmpty(packed) || packed == lastMatchStatus) return;
            if (!MatchStatusJson.TryRead(packed, wave.Match)) return;
            lastMatchStatus = packed;
            MarkDirty(HudStore.SliceWave);
            if (wave.Match.HasResult) ClearNotice();
        }

        /// <summary>
        /// Stored as the raw packed string with no parsing; the panel reads it as is.
        /// </summary>
        public void OnSupplyReadiness(string packed)
        {
            packed ??= "";
            if (wave.Supply == packed) return;
            wave.Supply = packed;
            MarkDirty(HudStore.SliceWave);
        }

        /// <summary>
        /// DefeatedAtMs is stamped from the clock on defeat and reset to 0 on recovery. Intel is
        /// re-pruned because PruneIntel takes the defeat flag.
        /// </summary>
        public void OnDefeated(bool defeated)
        {
            if (wave.Defeated == defeated) return;
            wave.Defeated = defeated;
            wave.DefeatedAtMs = defeated ? clock.NowMs : 0d;
            MarkDirty(HudStore.SliceWave);
            RepruneIntel();
            if (defeated) ClearNotice();
        }

        /// <summary>
        /// Entering debug mode clears the notice, and MaterializeNotice also refuses to build one
        /// while debug is active.
        /// </summary>
        public void OnDebugMode(bool active)
        {
            if (debug.Active == active) return;
            debug.Active = active;
            MarkDirty(HudStore.SliceDebug);
            if (active) ClearNotice();
        }

        /// <summary>
        /// Change detection rests only on the version, so a new chapter or view under the same
        /// version is ignored. Sent is rebuilt from the view's acks that TutorialFeed.WasSent
        /// reports. A non-empty chapter clears any notice.
        /// </summary>
        public void OnTutorial(string chapter, TutorialView view, int version)
        {
            if (tutorial.Version == version) return;
            tutorial.Version = version;
            tutorial.Chapter = chapter ?? "";
            tutorial.View = view;
            tutorial.Sent.Clear();
            if (view != null)
                for (int i = 0; i < view.Ack.Count; i++)
                    if (TutorialFeed.WasSent(view.Ack[i])) tutorial.Sent.Add(view.Ack[i]);
            MarkDirty(HudStore.SliceTutorial);
            if (tutorial.Chapter != "") ClearNotice();
        }
        public void OnHqHp(double hp)
        {
            if (hq.Hp == hp) return;
            hq.Hp = hp;
            // Fraction is hp over Balance.HQ_HP, clamped to 0..1. Half of HQ_HP gives 0.5, more
            // than HQ_HP gives 1, and negative hp gives 0.
            hq.Fraction = (float)Math.Max(0.0, Math.Min(1.0, hp / Perimeter.Sim.Balance.HQ_HP));
            MarkDirty(HudStore.SliceHq);
        }

        /// <summary>
        /// Marks no slice. The countdown is held as a deadline on WaveClock, computed from the
        /// seconds and the clock's current time.
        /// </summary>
        public void OnNextWaveInS(double seconds) => WaveClock.SyncWaveDeadline(seconds, clock.NowMs);

        // Adopt the first tick as the join baseline and only arm notices after a later increase,
        // so queued history cannot become a delayed notice.
        public void OnTick(double tick)
        {
            TickClock.Sync(tick, clock.NowMs);
            if (double.IsNaN(joinTick))
            {
                joinTick = tick;
                return;
            }
            // A repeated or lower tick does not arm notices, so replayed history at join cannot
            // trigger one.
            if (tick > joinTick) noticesArmed = true;
        }

        /// <summary>
        /// One team row is kept per player id, found by linear search and replaced whole when the
        /// role or unlocks differ. overchargeReadyTick is not part of the team row and is stored
        /// only for the local player.
        /// </summary>
        public void OnPlayerChange(string playerId, int role, string unlocks, double overchargeReadyTick = 0)
        {
            unlocks ??= "";
            int index = -1;
            for (int i = 0; i < team.Rows.Count; i++)
                if (team.Rows[i].PlayerId == playerId) { index = i; break; }
            if (index < 0 || team.Rows[index].Role != role || team.Rows[index].Unlocks != unlocks)
            {
                var row = new TeamResearchRow { PlayerId = playerId, Role = role, Unlocks = unlocks };
                if (index < 0) team.Rows.Add(row);
                else team.Rows[index] = row;
                MarkDirty(HudStore.SliceTeam);
            }
            // The local-player id is fetched on every call, so a change in the local identity
            // takes effect immediately.
            if (playerId != localPlayerId()) return;
            bool isCommander = role == (int)Perimeter.Sim.Role.Commander;
            if (local.Role == role && local.IsCommander == isCommander && local.Unlocks == unlocks &&
                local.OverchargeReadyTick == overchargeReadyTick) return;
            local.OverchargeReadyTick = overchargeReadyTick;
            local.Role = role;
            local.IsCommander = isCommander;
            local.Unlocks = unlocks;
            MarkDirty(HudStore.SliceLocal);
        }

        /// <summary>
        /// Null or empty cards become "*". Only the local player's cards are kept, and they go to
        /// the local slice, not the team rows.
        /// </summary>
        public void OnPlayerCards(string playerId, string cards)
        {
            cards = string.IsNullOrEmpty(cards) ? "*" : cards;
            if (playerId != localPlayerId() || local.Cards == cards) return;
            local.Cards = cards;
            MarkDirty(HudStore.SliceLocal);
        }

        /// <summary>
        /// Null strings are normalized to "". The three values mark the local slice once when any
        /// of them changes.
        /// </summary>
        public void SetLocalRefit(string modules, string fitting, double progress)
        {
            modules ??= "";
            fitting ??= "";
            if (local.RefitModules == modules && local.RefitFitting == fitting &&
                local.RefitProgress == progress) return;
            local.RefitModules = modules;
            local.RefitFitting = fitting;
            local.RefitProgress = progress;
            MarkDirty(HudStore.SliceLocal);
        }

        /// <summary>
        /// These are local caps, kept apart from the team-wide built counts that SetEconomyCounts
        /// stores in the resources slice.
        /// </summary>
        public void OnEconomyCaps(int generators, int fabricators, int engineerRating)
        {
            if (local.GeneratorCap == generators && local.FabricatorCap == fabricators &&
                local.EngineerRatingCap == engineerRating) return;
            local.GeneratorCap = generators;
            local.FabricatorCap = fabricators;
            local.EngineerRatingCap = engineerRating;
            MarkDirty(HudStore.SliceLocal);
        }

        /// <summary>
        /// A null connection string is treated as "".
        /// </summary>
        public void OnStatus(string connection)
        {
            connection ??= "";
            if (status.Connection == connection) return;
            status.Connection = connection;
            MarkDirty(HudStore.SliceStatus);
        }

        public void SetEntityCount(int count)
        {
            if (status.EntityCount == count) return;
            status.EntityCount = count;
            MarkDirty(HudStore.SliceStatus);
        }

        /// <summary>
        /// A null line is treated as "", so clearing the last reject means passing "" or null.
        /// </summary>
        public void SetLastReject(string line)
        {
            line ??= "";
            if (status.LastReject == line) return;
            status.LastReject = line;
            MarkDirty(HudStore.SliceStatus);
        }

        // The latest announcement per radar kind replaces the prior line; remembered edges persist once known.
        public void OnWaveAnnounce(System.Collections.Generic.IReadOnlyList<WaveAnnouncement> announcements)
        {
            // Null or empty input returns at once, so an announcement batch can never clear the
            // existing lines.
            if (announcements == null || announcements.Count == 0) return;
            nextLines.Clear();
            nextLines.AddRange(intel.Lines);
            for (int i = 0; i < announcements.Count; i++)
            {
                var a = announcements[i];
                string edges = Copy.Edges(a.ArcEdges);
                // The memory for a wave carries its theme and composition forward from the last
                // radar announcement. Edges, once recorded, are never replaced.
                intelMemory.TryGetValue(a.WaveNumber, out var memory);
                intelMemory[a.WaveNumber] = new NoticeIntel
                {
                    Theme = a.RadarAnnounce ? (a.Theme ?? "") : (memory.Theme ?? ""),
                    Composition = a.RadarAnnounce ? Copy.Composition(a.Counts, -1, a.Mark)
                        : (memory.Composition ?? ""),
                    Edges = string.IsNullOrEmpty(memory.Edges) ? edges : memory.Edges
                };
                var derived = new IntelLine
                {
                    Radar = a.RadarAnnounce,
                    WaveNumber = a.WaveNumber,
                    Edges = edges,
                    Composition = a.RadarAnnounce
                        ? Copy.Composition(a.Counts, a.Faction, a.Mark)
                        : "",
                };
                // Every earlier line of the same radar kind is removed. Within one batch, a later
                // announcement of a kind replaces an earlier one.
                for (int j = nextLines.Count - 1; j >= 0; j--)
                    if (nextLines[j].Radar == derived.Radar) nextLines.RemoveAt(j);
                nextLines.Add(derived);
            }
            // Pruning runs after merging, so lines for waves the current wave number or defeat
            // state excludes never reach the slice.
            HudWave.PruneIntel(nextLines, wave.WaveNumber, wave.Defeated);
            double now = clock.NowMs;
            // For each surviving line the announcements are searched from the end, so the last
            // matching announcement's seconds set the deadline. Kept lines with no match keep
            // their old deadline.
            for (int i = 0; i < nextLines.Count; i++)
                for (int j = announcements.Count - 1; j >= 0; j--)
                    if (announcements[j].RadarAnnounce == nextLines[i].Radar
                        && announcements[j].WaveNumber == nextLines[i].WaveNumber)
                    {
                        WaveClock.SyncIntelDeadline(
                            Client.Hud.WaveClock.Slot(nextLines[i].Radar, nextLines[i].WaveNumber),
                            announcements[j].SecondsUntilSpawn, now);
                        break;
                    }
            SetIntelLines(nextLines);
        }

        // Replace the intel lines only when they differ, dropping the deadlines of lines that went away.
        private void SetIntelLines(System.Collections.Generic.List<IntelLine> next)
        {
            var target = intel.Lines;
            if (target.Count == next.Count)
            {
                bool unchanged = true;
                for (int i = 0; i < target.Count; i++)
                    if (!target[i].SameAs(next[i])) { unchanged = false; break; }
                if (unchanged) return;
            }
            // Deadlines are dropped by their (radar, wave) slot before the list is replaced. A
            // line that is only changed, not removed, keeps its deadline.
            for (int i = 0; i < target.Count; i++)
            {
                bool kept = false;
                for (int j = 0; j < next.Count; j++)
                    if (next[j].Radar == target[i].Radar
                        && next[j].WaveNumber == target[i].WaveNumber) { kept = true; break; }
                if (!kept)
                    WaveClock.DropIntelDeadline(Client.Hud.WaveClock.Slot(
                        target[i].Radar, target[i].WaveNumber));
            }
            target.Clear();
            target.AddRange(next);
            MarkDirty(HudStore.SliceIntel);
        }

        // Re-derive visible intel after the wave number or defeat state changes.
        private void RepruneIntel()
        {
            nextLines.Clear();
            nextLines.AddRange(intel.Lines);
            HudWave.PruneIntel(nextLines, wave.WaveNumber, wave.Defeated);
            SetIntelLines(nextLines);
        }

        /// <summary>
        /// Cancels any pending build and hides the current notice. The slice is marked only if a
        /// notice was showing.
        /// </summary>
        private void ClearNotice()
        {
            hasPendingNotice = false;
            if (noticeTimer >= 0)
            {
                timer.Cancel(noticeTimer);
                noticeTimer = -1;
            }
            if (notice.HasCurrent)
            {
                notice.HasCurrent = false;
                MarkDirty(HudStore.SliceNotice);
            }
        }

        // A Start notice overrides a pending one; building it is deferred to a zero-delay timer.
        private void QueueNotice(WaveNoticeKind kind)
        {
            // Before arming, transitions are discarded outright rather than deferred.
            if (!noticesArmed) return;
            // A Start notice overwrites any pending kind, and any other kind only fills an empty
            // slot. A pending Start followed by another kind stays Start.
            if (kind == WaveNoticeKind.Start || !hasPendingNotice)
            {
                pendingNoticeKind = kind;
                hasPendingNotice = true;
            }
            // Only one timer exists at a time, so several transitions before it fires collapse
            // into one notice.
            if (noticeTimer < 0)
                noticeTimer = timer.Schedule(0.0, materializeNoticeAction);
        }

        // Revalidate state before retiring stale memory and assigning the next sequence.
        private void MaterializeNotice()
        {
            // Reset first, so a QueueNotice arriving after this point schedules a fresh timer.
            noticeTimer = -1;
            if (!hasPendingNotice) return;
            var kind = pendingNoticeKind;
            hasPendingNotice = false;
            // The pending notice is consumed even when suppressed, so debug, defeat or a match
            // result drops it rather than delaying it.
            if (debug.Active || wave.Defeated || wave.Match.HasResult) return;
            scratchKeys.Clear();
            // Intel memory for waves below the current number is removed here, just before a
            // notice is built.
            foreach (int key in intelMemory.Keys)
                if (key < wave.WaveNumber) scratchKeys.Add(key);
            for (int i = 0; i < scratchKeys.Count; i++) intelMemory.Remove(scratchKeys[i]);
            // Example: at wave 4, a Start notice reads intel for wave 4, while any other kind
            // reads intel for wave 5.
            int number = kind == WaveNoticeKind.Start ? wave.WaveNumber : wave.WaveNumber + 1;
            bool hasIntel = intelMemory.TryGetValue(number, out var intel);
            noticeSeq++;
            // Fills notice.Current in place; HasCurrent then makes it visible at the next commit.
            HudWave.BuildNotice(notice.Current, kind, wave, hasIntel, intel, noticeSeq);
            notice.HasCurrent = true;
            MarkDirty(HudStore.SliceNotice);
        }

        // Watched selection inputs, copied into the selection draft on each poll.
        private EntityState watched;
        private bool watchedNodeRich;
        private double watchedReserveCapacity;
        private int watchedCount;
        private int watchedExportOutlets;
        private bool watchedTunnelUnpaired;
        private bool hasWatchedNode;
        private bool watchedNodeRichDeposit;
        private double watchedNodeRemaining;
        private bool hasWatchedField;
        private int watchedFieldId;
        private double watchedFieldReserve;
        private bool watchedFieldTapped;
        private bool hasWatchedCoal;
        private int watchedX;
        private int watchedY;

        /// <summary>
        /// Only the flags and a few values are reset. The other watch fields are read only under
        /// their own flag or after SetWatchedEntity rewrites them.
        /// </summary>
        private void ClearWatches()
        {
            watched = null;
            hasWatchedNode = false;
            hasWatchedField = false;
            hasWatchedCoal = false;
            watchedNodeRich = false;
            watchedReserveCapacity = 0;
            watchedCount = 0;
        }

        /// <summary>
        /// A negative count is derived: 1 for an entity, 0 for null. Every watch variant starts
        /// from ClearWatches, so at most one is active.
        /// </summary>
        public void SetWatchedEntity(EntityState entity, bool nodeRich = false, int count = -1,
            int exportOutlets = 0, bool tunnelUnpaired = false, string droneStops = "", double reserveCapacity = 0)
        {
            ClearWatches();
            watched = entity;
            watchedNodeRich = nodeRich;
            watchedReserveCapacity = reserveCapacity;
            watchedCount = count < 0 ? (entity == null ? 0 : 1) : count;
            watchedExportOutlets = exportOutlets;
            watchedTunnelUnpaired = tunnelUnpaired;
            watchedDroneStops = droneStops ?? "";
            // A null entity clears the draft and returns without asking the throttle to poll.
            if (entity == null)
            {
                ClearSelectionDraft();
                return;
            }
            CopyWatchedIntoDraft();
            // The copy only adds the bit through AddDirty. When the mask holds the selection bit,
            // MarkDirty is called; otherwise EnsurePoll keeps the throttle polling the watched
            // entity.
            if ((throttle.Dirty & HudStore.SliceSelection) != 0) MarkDirty(HudStore.SliceSelection);
            else throttle.EnsurePoll();
        }

        /// <summary>
        /// Map-spot watches are copied once. They do not call EnsurePoll, and the poll predicate is
        /// false while watched is null.
        /// </summary>
        public void SetWatchedNode(string resource, bool rich, double remaining, int x, int y)
        {
            ClearWatches();
            hasWatchedNode = true;
            watchedNodeResource = resource ?? "";
            watchedNodeRichDeposit = rich;
            watchedNodeRemaining = remaining;
            watchedX = x;
            watchedY = y;
            CopyAndMarkMapSelection();
        }

        public void SetWatchedField(int id, int x, int y, double reserve, bool tapped)
        {
            ClearWatches();
            hasWatchedField = true;
            watchedFieldId = id;
            watchedX = x;
            watchedY = y;
            watchedFieldReserve = reserve;
            watchedFieldTapped = tapped;
            CopyAndMarkMapSelection();
        }

        public void SetWatchedCoalSpot(int x, int y)
        {
            ClearWatches();
            hasWatchedCoal = true;
            watchedX = x;
            watchedY = y;
            CopyAndMarkMapSelection();
        }

        // Empty left-click explicitly replaces each exclusive watch variant; no row survives to repoll.
        public void ClearSelection()
        {
            ClearWatches();
            ClearSelectionDraft();
        }

        /// <summary>
        /// Like SetWatchedEntity, a set selection bit is passed on through MarkDirty, but no poll
        /// is requested.
        /// </summary>
        private void CopyAndMarkMapSelection()
        {
            CopyWatchedIntoDraft();
            if ((throttle.Dirty & HudStore.SliceSelection) != 0) MarkDirty(HudStore.SliceSelection);
        }

        private void ClearSelectionDraft()
        {
            // If the draft already has no kind and no count, the call returns without marking.
            // Only the identity fields are reset; the other fields are left as they are.
            if (selection.Kind == default && selection.Count == 0) return;
            selection.Kind = SelectionKind.None;
            selection.Id = 0;
            selection.Count = 0;
            selection.Own = false;
            MarkDirty(HudStore.SliceSelection);
        }

        // Copy latest Entity fields into draft under an equality guard so unchanged polling marks nothing.
        private void CopyWatchedIntoDraft()
        {
            var s = selection;
            // Branches are tested in the order coal, field, node, then entity. Each branch
            // compares exactly the fields it copies.
            if (hasWatchedCoal)
            {
                if (s.Kind == SelectionKind.Coal && s.X == watchedX && s.Y == watchedY) return;
                s.Kind = SelectionKind.Coal;
                s.Id = 0;
                s.Count = 0;
                s.X = watchedX;
                s.Y = watchedY;
                throttle.AddDirty(HudStore.SliceSelection);
                return;
            }
            if (hasWatchedField)
            {
                if (s.Kind == SelectionKind.Field && s.FieldId == watchedFieldId &&
                    s.X == watchedX && s.Y == watchedY && s.FieldReserve == watchedFieldReserve &&
                    s.FieldTapped == watchedFieldTapped) return;
                s.Kind = SelectionKind.Field;
                s.Id = 0;
                s.Count = 0;
                s.FieldId = watchedFieldId;
                s.X = watchedX;
                s.Y = watchedY;
                s.FieldReserve = watchedFieldReserve;
                s.FieldTapped = watchedFieldTapped;
                throttle.AddDirty(HudStore.SliceSelection);
                return;
            }
            if (hasWatchedNode)
            {
                if (s.Kind == SelectionKind.Node && s.NodeResource == watchedNodeResource &&
                    s.NodeRichDeposit == watchedNodeRichDeposit &&
                    s.NodeRemaining == watchedNodeRemaining &&
                    s.X == watchedX && s.Y == watchedY) return;
                s.Kind = SelectionKind.Node;
                s.Id = 0;
                s.Count = 0;
                s.NodeResource = watchedNodeResource;
                s.NodeRichDeposit = watchedNodeRichDeposit;
                s.NodeRemaining = watchedNodeRemaining;
                s.X = watchedX;
                s.Y = watchedY;
                throttle.AddDirty(HudStore.SliceSelection);
                return;
            }
            var e = watched; if (e == null) return;
            int id = (int)e.id;
            // The machine status is taken with the clock's current time on every poll, so a
            // time-dependent status can change the draft on its own.
            string status = MachineStatus(id, e, clock.NowMs) ?? "none";
            int need = 0, item = 0, severity = 0;
            MachineNeed?.Invoke(id, out need, out item, out severity);
            // own needs a non-empty owner equal to the local id, so an unowned entity is never
            // counted as own, even when the local id is "".
            bool own = !string.IsNullOrEmpty(e.owner) && e.owner == localPlayerId();
            // Non-positive values are shown as neutral defaults: mark 0 becomes 1, and cost scale
            // 0 becomes 1.0. Overclock below gets the same treatment.
            int mark = e.mark > 0 ? (int)e.mark : 1;
            double scale = e.costScale > 0 ? e.costScale : 1.0;
            // Every SelectionSlice-copied field is compared, so steady polling finds nothing different and stays unmarked.
            if (s.Kind == SelectionKind.Entity && s.Id == id && s.Count == watchedCount && s.Own == own &&
                s.Type == (int)e.type && s.X == (int)e.x && s.Y == (int)e.y && s.Rot == e.rot &&
                s.Hp == e.hp && s.Mark == mark && s.Amount == e.amount &&
                s.BuildRatePerS == e.buildRatePerS && s.CostScale == scale &&
                s.StallCode == (int)e.stallCode &&
                s.Contents == (e.contents ?? "") && s.Reservations == (e.reservations ?? "") &&
                s.Exports == (e.exports ?? "") && s.ExportOutlets == watchedExportOutlets &&
                s.State == (int)e.state && s.Powered == e.powered && s.Input == (int)e.input &&
                s.Input2 == (int)e.input2 && s.Output == (int)e.output &&
                s.CraftEndTick == e.craftEndTick && s.ProductionEndTick == e.productionEndTick &&
                s.FactoryQueue == (e.factoryQueue ?? "") && s.FactoryProgress == e.factoryProgress &&
                s.FactoryBuildingId == (int)e.factoryBuildingId &&
                s.FactoryStallCode == (int)e.factoryStallCode &&
                s.MachinePriority == (int)e.machinePriority &&
                s.MachineOverclock == (e.machineOverclock > 0 ? e.machineOverclock : 1.0) &&
                s.TowerPriority == (int)e.towerPriority &&
                s.PowerFeederId == (int)e.powerFeederId &&
                s.PowerLevel == e.powerLevel && s.MachineLevel == (int)e.machineLevel &&
                s.UpgradeEndTick == e.upgradeEndTick &&
                s.SubstrateState == (e.substrateState ?? "") &&
                s.MachineRecipe == (int)e.machineRecipe && s.MachineEnabled == e.machineEnabled &&
                s.DigStatus == (e.digStatus ?? "") && s.Magazine == e.magazine &&
                s.ChargeValue == e.charge && s.ShieldPool == e.shieldPool &&
                s.Status == status &&
                s.NeedCode == need &&
                s.NeedItem == item &&
                s.NeedSeverity == severity &&
                s.NodeRich == watchedNodeRich && s.ReserveCapacity == watchedReserveCapacity &&
                s.TunnelUnpaired == watchedTunnelUnpaired &&
                s.Harvesters == (e.harvesters ?? "") &&
                s.Drones == (e.drones ?? "") && s.DroneStops == watchedDroneStops) return;
            // The copy normalizes nulls and non-positive values in the same way as the comparison
            // above. Both lists must change together, or steady polling would either mark every
            // time or miss a change.
            s.Kind = SelectionKind.Entity;
            s.Id = id;
            s.Count = watchedCount;
            s.Own = own;
            s.Type = (int)e.type;
            s.X = (int)e.x;
            s.Y = (int)e.y;
            s.Rot = e.rot;
            s.Hp = e.hp;
            s.Mark = mark;
            s.Amount = e.amount;
            s.BuildRatePerS = e.buildRatePerS;
            s.CostScale = scale;
            s.StallCode = (int)e.stallCode;
            s.Contents = e.contents ?? "";
            s.Reservations = e.reservations ?? "";
            s.Exports = e.exports ?? "";
            s.ExportOutlets = watchedExportOutlets;
            s.State = (int)e.state;
            s.Powered = e.powered;
            s.Input = (int)e.input;
            s.Input2 = (int)e.input2;
            s.Output = (int)e.output;
            s.CraftEndTick = e.craftEndTick;
            s.ProductionEndTick = e.productionEndTick;
            s.FactoryQueue = e.factoryQueue ?? "";
            s.FactoryProgress = e.factoryProgress;
            s.FactoryBuildingId = (int)e.factoryBuildingId;
            s.FactoryStallCode = (int)e.factoryStallCode;
            s.MachinePriority = (int)e.machinePriority;
            s.MachineOverclock = e.machineOverclock > 0 ? e.machineOverclock : 1.0;
            s.TowerPriority = (int)e.towerPriority;
            s.PowerFeederId = (int)e.powerFeederId;
            s.PowerLevel = e.powerLevel;
            s.MachineLevel = (int)e.machineLevel;
            s.UpgradeEndTick = e.upgradeEndTick;
            s.SubstrateState = e.substrateState ?? "";
            s.MachineRecipe = (int)e.machineRecipe;
            s.MachineEnabled = e.machineEnabled;
            s.DigStatus = e.digStatus ?? "";
            s.Magazine = e.magazine;
            s.ChargeValue = e.charge;
            s.ShieldPool = e.shieldPool;
            s.Status = status;
            s.NeedCode = need;
            s.NeedItem = item;
            s.NeedSeverity = severity;
            s.NodeRich = watchedNodeRich;
            s.ReserveCapacity = watchedReserveCapacity;
            s.TunnelUnpaired = watchedTunnelUnpaired;
            s.Harvesters = e.harvesters ?? "";
            s.Drones = e.drones ?? "";
            s.DroneStops = watchedDroneStops;
            // As in the other branches, only the bit is added here. SetWatchedEntity and
            // CopyAndMarkMapSelection follow up with MarkDirty when the bit is set.
            throttle.AddDirty(HudStore.SliceSelection);
        }
    }
}
