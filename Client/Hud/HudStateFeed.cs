/*
 * Pushes one GameState into HudBridge per call. The tick goes out only when it differs from the
 * last one sent. Scalar fields, and the wave, stock, session and economy blocks when present, go
 * out on every call. Player and research rows go out at most once per 200 ms. Research ids are
 * remembered across polls, so an item that leaves the state is sent once more with zero required
 * and delivered. Reset forgets the tick, deadline, poll time and seen ids, so the next Poll treats
 * the state as new.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Perimeter.Protocol;

namespace Perimeter.Client.Hud
{
    /// <summary>The per-frame state diff that feeds HudBridge. It only reads the supplied GameState; the match UI
    /// owns gameplay state. Call <see cref="Poll"/> after each authoritative state update and before the layout pass.
    /// </summary>
    public sealed class HudStateFeed
    {
        private readonly HudBridge bridge;
        /// <summary>
        /// Built once in the constructor, so every ForEach pass hands over the same two delegate
        /// instances.
        /// </summary>
        private readonly Action<string, PlayerState> onPlayer;
        private readonly Action<string, ResearchItemState> onResearchItem;
        /// <summary>
        /// Ids reported since the last Reset and not yet zeroed. liveItems holds the ids of the
        /// current pass, and goneItems is scratch space for the ids to retire.
        /// </summary>
        private readonly HashSet<int> seenItems = new HashSet<int>();
        private readonly List<int> goneItems = new List<int>();
        private readonly HashSet<int> liveItems = new HashSet<int>();
        /// <summary>
        /// NegativeInfinity makes the first Poll run the player and research pass. NaN compares
        /// unequal to every value, so the first tick and deadline always count as changed.
        /// </summary>
        private double nextMapPollMs = double.NegativeInfinity;
        private double lastTick = double.NaN;
        private double lastDeadline = double.NaN;

        public HudStateFeed(HudBridge bridge)
        {
            this.bridge = bridge;
            onPlayer = OnPlayer;
            onResearchItem = OnResearchItem;
        }

        public void Reset()
        {
            lastTick = double.NaN;
            lastDeadline = double.NaN;
            nextMapPollMs = double.NegativeInfinity;
            seenItems.Clear();
        }

        public void Poll(GameState state, double nowMs)
        {
            if (state == null) return;
            HudBridge b = bridge;
            // The tick goes out only when it changes.
            bool tickChanged = state.tick != lastTick;
            if (tickChanged)
            {
                lastTick = state.tick;
                b.OnTick(state.tick);
            }
            b.OnHqHp(state.hqHp);
            b.OnMatchStatus(state.matchStatus);
            b.OnSupplyReadiness(state.supplyReadiness);
            b.OnDefeated(state.defeated);
            b.OnDebugMode(state.debugMode);
            TutorialFeed.Apply(state);
            b.OnTutorial(TutorialFeed.Chapter, TutorialFeed.View, TutorialFeed.Version);
            b.OnTeamUnlocks(state.teamUnlocks);
            b.OnTechTier((int)state.techTier);
            b.OnResearch(state.researchActive, state.researchQueue, state.researchAvailable, state.researchProgress);
            b.SetEntityCount(state.entities?.Count ?? 0);

            WaveHudState wave = state.waveHud;
            if (wave != null)
            {
                b.OnAirForecast(wave.airForecast);
                b.OnWaveFaction((int)wave.faction);   // the forecast's leading faction
                b.OnWaveNumber((int)wave.waveNumber);
                b.OnWavePhase(wave.wavePhase);
                b.OnEnemiesAlive((int)wave.enemiesAlive);
                b.OnSubWaveIndex((int)wave.subWaveIndex);
                b.OnSubWaveCount((int)wave.subWaveCount);
                b.OnCorridorThreat(wave.corridorThreat);
                b.OnInboundEdges(wave.inboundEdges);
                // Countdown in seconds: (deadline − tick) / TICK_RATE_HZ, clamped at 0 once the
                // deadline has passed. A deadline of 0 or less sends 0. For example, a deadline of
                // 1300 at tick 1000 sends 300 / TICK_RATE_HZ seconds.
                double deadline = wave.nextWaveAtTick;
                if (tickChanged || deadline != lastDeadline)
                {
                    lastDeadline = deadline;
                    b.OnNextWaveInS(deadline > 0 ? System.Math.Max(0, (deadline - state.tick) / Perimeter.Sim.Balance.TICK_RATE_HZ) : 0);
                }
            }

            StockState stock = state.stock;
            if (stock != null)
            {
                b.OnIronBarsStored(stock.ironBarsStored);
                b.OnAmmoStored(stock.ammoStored);
                b.OnCrystaliteChargeStored(stock.crystaliteChargeStored);
                b.OnShellStored(stock.shellStored);
                b.OnIronOreStored(stock.ironOreStored);
                b.OnCrystaliteOreStored(stock.crystaliteOreStored);
                b.OnTitaniteOreStored(stock.titaniteOreStored);
                b.OnAlloyStored(stock.alloyStored);
                b.OnControlModulesStored(stock.controlModulesStored);
                b.OnFluxCellsStored(stock.fluxCellsStored);
                b.OnShieldCoresStored(stock.shieldCoresStored);
                b.OnIronPlatesStored(stock.ironPlatesStored);
                b.OnTitaniumBarsStored(stock.titaniumBarsStored);
                b.OnTitaniumPlatesStored(stock.titaniumPlatesStored);
                b.OnAlloyPlatesStored(stock.alloyPlatesStored);
                b.OnTitaniumLatticesStored(stock.titaniumLatticesStored);
                b.OnCrystaliteBarsStored(stock.crystaliteBarsStored);
                b.OnFerroliteStored(stock.ferroliteStored);
            }

            SessionState session = state.session;
            if (session != null)
                b.OnEconomyCaps(System.Math.Max(0, (int)session.generatorCap), System.Math.Max(0, (int)session.fabricatorCap), System.Math.Max(0, (int)session.engineerRatingCap));

            EconomyState economy = state.economy;
            if (economy != null)
            {
                b.OnPowerSupply(economy.powerSupply);
                // Fields named Tenths carry ten times the value, so 125 becomes 12.5. massCapacity
                // and massIncome have no such scaling and go out as they are.
                b.OnEnergyStored(economy.energyStoredTenths / 10.0);
                b.OnEnergyCapacity(economy.energyCapacityTenths / 10.0);
                b.OnEnergyExpense(economy.energyExpenseTenths / 10.0);
                b.OnMassStored(economy.massStoredTenths / 10.0);
                b.OnMassCapacity(economy.massCapacity);
                b.OnMassIncome(economy.massIncome);
                b.OnMassExpense(economy.massExpenseTenths / 10.0);
                b.OnAmmoIncome(economy.ammoIncomeTenths / 10.0);
                b.OnAmmoExpense(economy.ammoExpenseTenths / 10.0);
                b.OnChargeIncome(economy.chargeIncomeTenths / 10.0);
                b.OnChargeExpense(economy.chargeExpenseTenths / 10.0);
            }

            if (nowMs >= nextMapPollMs)
            {
                // The next time is measured from this call's nowMs, not from the old deadline, so
                // a late poll does not trigger a burst of catch-up passes.
                nextMapPollMs = nowMs + 200;
                state.players?.ForEach(onPlayer);
                PollResearch(state);
            }
        }

        private void OnPlayer(string key, PlayerState p)
        {
            if (p == null) return;
            bridge.OnPlayerChange(key, (int)p.role, p.unlocks, p.overchargeReadyTick);
            bridge.OnPlayerCards(key, p.cards);
        }

        private void PollResearch(GameState state)
        {
            // Rebuilt on every pass. An id that is missing here but present in seenItems has left
            // the state.
            liveItems.Clear();
            state.researchItems?.ForEach(onResearchItem);

            goneItems.Clear();
            // Gone ids are gathered first because removing them from seenItems inside its own
            // foreach would invalidate the enumerator.
            foreach (int itemId in seenItems)
                if (!liveItems.Contains(itemId)) goneItems.Add(itemId);
            for (int i = 0; i < goneItems.Count; i++)
            {
                // Dropped from seenItems as soon as it is zeroed, so a removed item is reported
                // exactly once.
                seenItems.Remove(goneItems[i]);
                bridge.OnResearchItemChange(goneItems[i], 0, 0);
            }
        }

        private void OnResearchItem(string key, ResearchItemState item)
        {
            // A null row or a key that is not an invariant integer is skipped. It is then not
            // counted as live, so an id seen earlier under that key is zeroed by PollResearch.
            if (item == null || !int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int itemId))
                return;
            liveItems.Add(itemId);
            seenItems.Add(itemId);
            bridge.OnResearchItemChange(itemId, item.required, item.delivered);
        }
    }
}
