/*
 * Holds the decoded state of one substrate site and is refilled in place by Read, so a single
 * instance can be reused. Read clears every field, then copies known keys from a JSON object and
 * skips unknown ones. Each nullable value has a Has flag, and the flag stays false when its key is
 * absent. Present is set only when the input is neither empty nor JSON null and the reader ends
 * cleanly. A failed read clears everything again and returns false.
 */
using System.Collections.Generic;
using Perimeter.Sim;

namespace Perimeter.Client.Packed
{
    public sealed class SubstrateStateView
    {
        /// <summary>
        /// Starts with capacity for four values and is filled by ReadNumbers only when excavation
        /// is not null.
        /// </summary>
        public readonly List<double> Excavation = new List<double>(4);
        public bool Present;
        public double Site;
        public double Branch;
        public double Parent;
        public double Progress;
        public double Length;
        public double ReadyTick;
        public string Status;
        public double InvestedMass;
        public double InvestedEnergy;
        public double EnergyWant;
        public double EnergyScale;
        public double Level;
        public double Upgrade;
        public double UpgradeWork;
        public double Income;
        public bool HasExcavation;
        public bool HasExcavatingBranch;
        public double ExcavatingBranch;
        public bool HasExcavationRemaining;
        public double ExcavationRemaining;
        public bool HasConnected;
        public double Connected;
        public bool HasCapacity;
        public double Capacity;
        public bool HasSubstationIncome;
        public double SubstationIncome;
        public bool HasTotalIncome;
        public double TotalIncome;
        public bool HasWaiting;
        public double Waiting;
        public bool HasConnectionProgress;
        public double ConnectionProgress;
        public bool HasPauseReason;
        public string PauseReason;

        /// <summary>
        /// Resets every field, including Excavation's contents, to an absent site with Present
        /// false.
        /// </summary>
        public void Clear()
        {
            Present = false;
            Site = Branch = Parent = Progress = Length = ReadyTick = 0;
            Status = null;
            InvestedMass = InvestedEnergy = EnergyWant = EnergyScale = Level = Upgrade = UpgradeWork = Income = 0;
            HasExcavation = HasExcavatingBranch = HasExcavationRemaining = HasConnected =
                HasCapacity = HasSubstationIncome = HasTotalIncome = HasWaiting =
                HasConnectionProgress = HasPauseReason = false;
            Excavation.Clear();
            ExcavatingBranch = ExcavationRemaining = Connected = Capacity = SubstationIncome =
                TotalIncome = Waiting = ConnectionProgress = 0;
            PauseReason = null;
        }

        public bool Read(string packed)
        {
            // The previous strings are saved before Clear nulls them, and ReadString receives them
            // as its argument below.
            string status = Status;
            string pauseReason = PauseReason;
            Clear();
            // Empty input counts as success and leaves an absent site.
            if (string.IsNullOrEmpty(packed))
                return true;
            JsonReader r = PackedJson.Begin(packed);
            // JSON null also leaves Present false; the result depends only on whether the reader
            // ends cleanly.
            if (r.ReadNull())
                return r.End();
            // A value that is neither null nor an object skips key reading and falls through to
            // the End check.
            if (r.BeginObject())
            {
                while (r.NextKey())
                {
                    if (r.KeyIs("site")) Site = r.ReadNumber();
                    else if (r.KeyIs("branch")) Branch = r.ReadNumber();
                    else if (r.KeyIs("parent")) Parent = r.ReadNumber();
                    else if (r.KeyIs("progress")) Progress = r.ReadNumber();
                    else if (r.KeyIs("length")) Length = r.ReadNumber();
                    else if (r.KeyIs("readyTick")) ReadyTick = r.ReadNumber();
                    else if (r.KeyIs("status")) Status = r.ReadString(status);
                    else if (r.KeyIs("investedMass")) InvestedMass = r.ReadNumber();
                    else if (r.KeyIs("investedEnergy")) InvestedEnergy = r.ReadNumber();
                    else if (r.KeyIs("energyWant")) EnergyWant = r.ReadNumber();
                    else if (r.KeyIs("energyScale")) EnergyScale = r.ReadNumber();
                    else if (r.KeyIs("level")) Level = r.ReadNumber();
                    else if (r.KeyIs("upgrade")) Upgrade = r.ReadNumber();
                    else if (r.KeyIs("upgradeWork")) UpgradeWork = r.ReadNumber();
                    else if (r.KeyIs("income")) Income = r.ReadNumber();
                    else if (r.KeyIs("excavation"))
                    {
                        // Null keeps Excavation empty; any other value is handed to ReadNumbers
                        // and marks the list present.
                        if (r.ReadNull()) HasExcavation = false;
                        else
                        {
                            r.ReadNumbers(Excavation);
                            HasExcavation = true;
                        }
                    }
                    else if (r.KeyIs("excavatingBranch")) HasExcavatingBranch = r.ReadNullableNumber(out ExcavatingBranch);
                    else if (r.KeyIs("excavationRemaining")) HasExcavationRemaining = r.ReadNullableNumber(out ExcavationRemaining);
                    else if (r.KeyIs("connected")) HasConnected = r.ReadNullableNumber(out Connected);
                    else if (r.KeyIs("capacity")) HasCapacity = r.ReadNullableNumber(out Capacity);
                    else if (r.KeyIs("substationIncome")) HasSubstationIncome = r.ReadNullableNumber(out SubstationIncome);
                    else if (r.KeyIs("totalIncome")) HasTotalIncome = r.ReadNullableNumber(out TotalIncome);
                    else if (r.KeyIs("waiting")) HasWaiting = r.ReadNullableNumber(out Waiting);
                    else if (r.KeyIs("connectionProgress")) HasConnectionProgress = r.ReadNullableNumber(out ConnectionProgress);
                    else if (r.KeyIs("pauseReason"))
                    {
                        // HasPauseReason is true only when ReadString produced a non-null string.
                        PauseReason = r.ReadString(pauseReason);
                        HasPauseReason = PauseReason != null;
                    }
                    else r.Skip();
                }
            }
            // Malformed or trailing input clears all fields again, so no partly read data
            // survives, and the method returns false.
            if (!r.End())
            {
                Clear();
                return false;
            }
            // Present is reached only after the reader ends cleanly on a value that was neither
            // empty nor null.
            Present = true;
            return true;
        }
    }
}
