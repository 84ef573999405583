/*
 * Plain data holders for the HUD's resource, wave, HQ, local-player and team slices, plus the
 * match and result records nested inside the wave slice. Each CopyFrom overwrites this instance
 * from another one. Lists, the threat array and the nested records are readonly and refilled in
 * place through SliceLists.Copy, an element loop or their own CopyFrom. Because of that, a view
 * holding a reference to one of these objects keeps seeing the latest values after a copy.
 */
using System.Collections.Generic;

namespace Perimeter.Client.Hud
{
    // THE RESOURCES TAB'S OWN INPUT.
    public sealed class ResourceSlice : IHudSliceData<ResourceSlice>
    {
        public double IronBars, Ammo, Charge, Shell;
        public double IronOre, CrystaliteOre, TitaniteOre, Alloy, ControlModules, FluxCells, ShieldCores;
        public double IronPlates, TitaniumBars, TitaniumPlates, AlloyPlates, TitaniumLattices,
            CrystaliteBars, Ferrolite;
        public string TeamUnlocks = "";
        /// <summary>
        /// TechTier starts at 1 rather than 0, so a slice that has never been copied into reads as
        /// the first tier.
        /// </summary>
        public int GeneratorsBuilt, FabricatorsBuilt, EngineerRating, TechTier = 1;
        public double ResearchRequired, ResearchDelivered;
        public string ResearchActive = "", ResearchQueue = "", ResearchAvailable = "", ResearchProgress = "";
        public readonly List<ResearchItemRow> ResearchItems = new List<ResearchItemRow>();
        public readonly List<int> TitaniumFieldsRemaining = new List<int>();
        public double PowerSupply, EnergyStored, EnergyCapacity, EnergyExpense;
        public double MassStored, MassCapacity, MassIncome, MassExpense;
        public double AmmoIncome, AmmoExpense, ChargeIncome, ChargeExpense;
        public void CopyFrom(ResourceSlice o)
        {
            IronBars = o.IronBars; Ammo = o.Ammo; Charge = o.Charge; Shell = o.Shell;
            IronOre = o.IronOre; CrystaliteOre = o.CrystaliteOre; TitaniteOre = o.TitaniteOre;
            Alloy = o.Alloy; ControlModules = o.ControlModules; FluxCells = o.FluxCells; ShieldCores = o.ShieldCores;
            IronPlates = o.IronPlates; TitaniumBars = o.TitaniumBars; TitaniumPlates = o.TitaniumPlates;
            AlloyPlates = o.AlloyPlates; TitaniumLattices = o.TitaniumLattices;
            CrystaliteBars = o.CrystaliteBars; Ferrolite = o.Ferrolite; TeamUnlocks = o.TeamUnlocks;
            GeneratorsBuilt = o.GeneratorsBuilt; FabricatorsBuilt = o.FabricatorsBuilt;
            EngineerRating = o.EngineerRating; TechTier = o.TechTier;
            ResearchRequired = o.ResearchRequired; ResearchDelivered = o.ResearchDelivered;
            ResearchActive = o.ResearchActive; ResearchQueue = o.ResearchQueue;
            ResearchAvailable = o.ResearchAvailable; ResearchProgress = o.ResearchProgress;
            // The list contents are copied into this slice's own readonly lists, never swapped for
            // the source's lists. Each slice therefore keeps its list objects for its whole life.
            SliceLists.Copy(ResearchItems, o.ResearchItems);
            SliceLists.Copy(TitaniumFieldsRemaining, o.TitaniumFieldsRemaining);
            PowerSupply = o.PowerSupply;
            EnergyStored = o.EnergyStored; EnergyCapacity = o.EnergyCapacity; EnergyExpense = o.EnergyExpense;
            MassStored = o.MassStored; MassCapacity = o.MassCapacity;
            MassIncome = o.MassIncome; MassExpense = o.MassExpense;
            AmmoIncome = o.AmmoIncome; AmmoExpense = o.AmmoExpense;
            ChargeIncome = o.ChargeIncome; ChargeExpense = o.ChargeExpense;
        }
    }

    // THE TERMINAL-RESULT STORE.
    public sealed class MatchResultInfo
    {
        public string Outcome = "";
        public int Tick, WavesCleared, WaveReached;
        public double HqHp, Seed;
        public string Faction = "";
        public void CopyFrom(MatchResultInfo o)
        {
            Outcome = o.Outcome; Tick = o.Tick; WavesCleared = o.WavesCleared; WaveReached = o.WaveReached;
            HqHp = o.HqHp; Seed = o.Seed; Faction = o.Faction;
        }
    }

    // THE MATCH BACKGROUND.
    public sealed class MatchInfo
    {
        public bool Known, FinalPreparation, RevealRemaining, HasResult;
        public string Id = "";
        public double Seed;
        public int WavesCleared, CleanupTicks;
        /// <summary>
        /// MatchInfo.CopyFrom fills this object in place, so two MatchInfo instances never share
        /// one result record.
        /// </summary>
        public readonly MatchResultInfo Result = new MatchResultInfo();
        public void CopyFrom(MatchInfo o)
        {
            Known = o.Known; Id = o.Id; Seed = o.Seed; WavesCleared = o.WavesCleared;
            FinalPreparation = o.FinalPreparation; CleanupTicks = o.CleanupTicks;
            RevealRemaining = o.RevealRemaining; HasResult = o.HasResult; Result.CopyFrom(o.Result);
        }
    }

    public sealed class WaveSlice : IHudSliceData<WaveSlice>
    {
        /// <summary>
        /// -1 is the value before any copy. BuildNotice passes Faction to Copy.FactionTitle and
        /// stores it on the notice unchanged.
        /// </summary>
        public int Faction = -1;
        // Integer waves that carry air support; empty reads as no air anywhere.
        public readonly List<int> AirWaves = new List<int>();
        /// <summary>
        /// BuildNotice aims a Start banner at WaveNumber and a Next banner at WaveNumber + 1. For
        /// example, with WaveNumber 7, a Next notice describes wave 8.
        /// </summary>
        public int WaveNumber, EnemiesAlive, SubWaveIndex, SubWaveCount;
        public bool Defeated;
        public double DefeatedAtMs;
        /// <summary>
        /// The default equals the phase string that DetectTransition tests. Say a fresh slice is
        /// compared with an update on the same wave that is also betweenWaves: no Next banner is
        /// raised, because the previous phase already matched.
        /// </summary>
        public string Phase = "betweenWaves";
        // The four-way HQ-corridor threat, all zeros when there is no intel.
        public readonly float[] CorridorThreat = new float[4];
        public readonly List<int> InboundEdges = new List<int>();
        /// <summary>
        /// BuildNotice reads Match.FinalPreparation only when it builds a Next notice.
        /// </summary>
        public readonly MatchInfo Match = new MatchInfo();
        public string Supply = "";
        public void CopyFrom(WaveSlice o)
        {
            Faction = o.Faction; SliceLists.Copy(AirWaves, o.AirWaves); WaveNumber = o.WaveNumber;
            Phase = o.Phase; EnemiesAlive = o.EnemiesAlive; SubWaveIndex = o.SubWaveIndex;
            SubWaveCount = o.SubWaveCount;
            // Both arrays are created with length 4 and never reassigned, so this fixed loop
            // covers every slot.
            for (int i = 0; i < 4; i++) CorridorThreat[i] = o.CorridorThreat[i];
            SliceLists.Copy(InboundEdges, o.InboundEdges);
            Match.CopyFrom(o.Match); Supply = o.Supply;
            Defeated = o.Defeated;
            DefeatedAtMs = o.DefeatedAtMs;
        }
    }

    public sealed class HqSlice : IHudSliceData<HqSlice>
    {
        /// <summary>
        /// Hp starts at the balance constant and Fraction at 1, so an HQ slice that has never been
        /// synced shows full health.
        /// </summary>
        public double Hp = Perimeter.Sim.Balance.HQ_HP;
        public float Fraction = 1f;
        public void CopyFrom(HqSlice o) { Hp = o.Hp; Fraction = o.Fraction; }
    }

    public sealed class LocalSlice : IHudSliceData<LocalSlice>
    {
        public int Role;
        public bool IsCommander;
        public string Unlocks = "";
        public string Cards = "*";
        public string RefitModules = "";
        public string RefitFitting = "";
        public double RefitProgress;
        public double OverchargeReadyTick;
        // Server-supplied per-player structure caps.
        public int GeneratorCap;
        public int FabricatorCap;
        public int EngineerRatingCap;
        public void CopyFrom(LocalSlice o)
        {
            Role = o.Role; IsCommander = o.IsCommander; Unlocks = o.Unlocks;
            Cards = o.Cards;
            RefitModules = o.RefitModules; RefitFitting = o.RefitFitting;
            RefitProgress = o.RefitProgress;
            OverchargeReadyTick = o.OverchargeReadyTick;
            GeneratorCap = o.GeneratorCap; FabricatorCap = o.FabricatorCap;
            EngineerRatingCap = o.EngineerRatingCap;
        }
    }

    // THE COMMANDER-CENTER TEAM BALLOT. Rows are server facts.
    public sealed class TeamSlice : IHudSliceData<TeamSlice>
    {
        public readonly List<TeamResearchRow> Rows = new List<TeamResearchRow>();
        /// <summary>
        /// Copying a team slice replaces all of its rows with the source rows, in the same order.
        /// </summary>
        public void CopyFrom(TeamSlice o) { SliceLists.Copy(Rows, o.Rows); }
    }
}
