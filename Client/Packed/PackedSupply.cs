/*
 * Parses a packed JSON snapshot of supply readiness into a tree of reusable view objects.
 * SupplyReadinessView.Read clears all of its state, walks the top-level object and hands each
 * nested object or array element to the matching view's Read. Each view resets its own fields and
 * lists before reading, so instances recycled from a PooledList or held as readonly members never
 * mix in values from an earlier snapshot. Unknown keys go to Skip, and the reader's End check
 * decides the overall result; a failure clears everything again.
 */
using System.Collections.Generic;
using Perimeter.Sim;

namespace Perimeter.Client.Packed
{
    /// <summary>
    /// Holds one element of the top-level activity array, with each value kept as the double that
    /// ReadNumber returns.
    /// </summary>
    public sealed class SectorActivityView
    {
        public double Sector;
        public double Item;
        public double Generation;
        public double Usage;
        public double Incoming;
        public double Outgoing;

        /// <summary>
        /// Fields are zeroed first because instances come from a PooledList and keep values from
        /// earlier reads. Missing keys therefore read as 0.
        /// </summary>
        internal void Read(JsonReader r)
        {
            Sector = Item = Generation = Usage = Incoming = Outgoing = 0;
            // When BeginObject returns false no key is read, so the instance keeps the zeros set
            // just above.
            if (r.BeginObject())
                while (r.NextKey())
                {
                    // Keys may arrive in any order, and each matching key overwrites its field;
                    // any other key is passed to Skip.
                    if (r.KeyIs("sector")) Sector = r.ReadNumber();
                    else if (r.KeyIs("item")) Item = r.ReadNumber();
                    else if (r.KeyIs("generation")) Generation = r.ReadNumber();
                    else if (r.KeyIs("usage")) Usage = r.ReadNumber();
                    else if (r.KeyIs("incoming")) Incoming = r.ReadNumber();
                    else if (r.KeyIs("outgoing")) Outgoing = r.ReadNumber();
                    else r.Skip();
                }
        }
    }

    /// <summary>
    /// Holds the value of a consumer's demand key. SupplyConsumerView.Read calls Reset directly, so
    /// a consumer with no demand key still shows an all-zero demand.
    /// </summary>
    public sealed class WeaponDemandView
    {
        public bool HasItem;
        public double Item;
        public double ItemPerS;
        public double Capacity;
        public double Shot;
        public double MassPerS;
        public double MassShot;
        public double EnergyPerS;
        public double EnergyTick;
        /// <summary>
        /// HasItem separates a null item from item 0. Every field is reset because pooled instances
        /// are reused.
        /// </summary>
        internal void Reset()
        {
            HasItem = false;
            Item = ItemPerS = Capacity = Shot = MassPerS = MassShot = EnergyPerS = EnergyTick = 0;
        }

        internal void Read(JsonReader r)
        {
            Reset();
            if (r.BeginObject())
                while (r.NextKey())
                {
                    // ReadNullableNumber reports through its return value whether a number was
                    // present, so "item": null gives HasItem false while "item": 0 gives HasItem
                    // true with Item 0.
                    if (r.KeyIs("item")) HasItem = r.ReadNullableNumber(out Item);
                    else if (r.KeyIs("itemPerS")) ItemPerS = r.ReadNumber();
                    else if (r.KeyIs("capacity")) Capacity = r.ReadNumber();
                    else if (r.KeyIs("shot")) Shot = r.ReadNumber();
                    else if (r.KeyIs("massPerS")) MassPerS = r.ReadNumber();
                    else if (r.KeyIs("massShot")) MassShot = r.ReadNumber();
                    else if (r.KeyIs("energyPerS")) EnergyPerS = r.ReadNumber();
                    else if (r.KeyIs("energyTick")) EnergyTick = r.ReadNumber();
                    else r.Skip();
                }
        }
    }

    /// <summary>
    /// Holds one element of the consumers array. Blockers, Demand and Depots are readonly objects
    /// that are created once and refilled in place on each read, so a caller holding one of them
    /// sees the next read's contents.
    /// </summary>
    public sealed class SupplyConsumerView
    {
        /// <summary>
        /// Filled only from the blockers key; when that key is absent the list is emptied after the
        /// key loop.
        /// </summary>
        public readonly List<string> Blockers = new List<string>(2);
        public readonly WeaponDemandView Demand = new WeaponDemandView();
        public readonly List<double> Depots = new List<double>(4);
        public double Id;
        public double Serial;
        public double Type;
        public double Sector;
        public double X;
        public double Y;
        public double Magazine;
        public string Group;
        /// <summary>
        /// HasReserveS and HasDeliveredS tell a JSON null apart from a real 0 in ReserveS and
        /// DeliveredS, in the same way as HasItem on the demand view.
        /// </summary>
        public bool HasReserveS;
        public double ReserveS;
        public double Available;
        public double ForecastCapacity;
        public bool HasDeliveredS;
        public double DeliveredS;
        public string Note;

        /// <summary>
        /// Group and Note are saved before being nulled, because ReadString receives the previous
        /// string.
        /// </summary>
        internal void Read(JsonReader r)
        {
            string group = Group;
            string note = Note;
            Group = Note = null;
            // Every numeric field is zeroed so that a missing key reads as 0 rather than as the
            // pooled instance's previous value.
            Id = Serial = Type = Sector = X = Y = Magazine = ReserveS = Available = ForecastCapacity = DeliveredS = 0;
            HasReserveS = HasDeliveredS = false;
            // Depots and Demand are reset up front because they are refilled only when their keys
            // appear.
            Depots.Clear();
            Demand.Reset();
            // Blockers is left untouched here; this flag records whether the blockers key was
            // seen, for the check after the loop.
            bool blockers = false;
            if (!r.BeginObject())
                return;
            while (r.NextKey())
            {
                if (r.KeyIs("id")) Id = r.ReadNumber();
                else if (r.KeyIs("serial")) Serial = r.ReadNumber();
                else if (r.KeyIs("type")) Type = r.ReadNumber();
                else if (r.KeyIs("sector")) Sector = r.ReadNumber();
                else if (r.KeyIs("x")) X = r.ReadNumber();
                else if (r.KeyIs("y")) Y = r.ReadNumber();
                else if (r.KeyIs("blockers"))
                {
                    // Blockers is only touched when the key is present, so the flag decides
                    // whether it must be emptied afterwards.
                    PackedJson.ReadStrings(r, Blockers);
                    blockers = true;
                }
                else if (r.KeyIs("demand")) Demand.Read(r);
                else if (r.KeyIs("magazine")) Magazine = r.ReadNumber();
                else if (r.KeyIs("depots")) r.ReadNumbers(Depots);
                else if (r.KeyIs("group")) Group = r.ReadString(group);
                else if (r.KeyIs("reserveS")) HasReserveS = r.ReadNullableNumber(out ReserveS);
                else if (r.KeyIs("available")) Available = r.ReadNumber();
                else if (r.KeyIs("forecastCapacity")) ForecastCapacity = r.ReadNumber();
                else if (r.KeyIs("deliveredS")) HasDeliveredS = r.ReadNullableNumber(out DeliveredS);
                else if (r.KeyIs("note")) Note = r.ReadString(note);
                else r.Skip();
            }
            // Without this, a reused consumer would keep the blockers from its previous read.
            if (!blockers)
                Blockers.Clear();
        }
    }

    /// <summary>
    /// Holds one element of the groups array. Its Id is read as a string, while the consumer ids
    /// are numbers.
    /// </summary>
    public sealed class SupplyGroupView
    {
        public readonly List<double> Depots = new List<double>(4);
        public readonly List<double> Sectors = new List<double>(4);
        public string Id;
        public double Item;
        public double Stock;
        public double Demand;
        public double Incoming;
        public double Outgoing;

        /// <summary>
        /// Missing keys leave zero, null or empty lists, never values from the previous read of
        /// this pooled instance.
        /// </summary>
        internal void Read(JsonReader r)
        {
            // Saved for the same reason as Group and Note on the consumer view: ReadString
            // receives the previous string.
            string id = Id;
            Id = null;
            Item = Stock = Demand = Incoming = Outgoing = 0;
            Depots.Clear();
            Sectors.Clear();
            if (r.BeginObject())
                while (r.NextKey())
                {
                    if (r.KeyIs("id")) Id = r.ReadString(id);
                    else if (r.KeyIs("item")) Item = r.ReadNumber();
                    else if (r.KeyIs("depots")) r.ReadNumbers(Depots);
                    else if (r.KeyIs("sectors")) r.ReadNumbers(Sectors);
                    else if (r.KeyIs("stock")) Stock = r.ReadNumber();
                    else if (r.KeyIs("demand")) Demand = r.ReadNumber();
                    else if (r.KeyIs("incoming")) Incoming = r.ReadNumber();
                    else if (r.KeyIs("outgoing")) Outgoing = r.ReadNumber();
                    else r.Skip();
                }
        }
    }

    /// <summary>
    /// Holds the figures for one resource. SupplyReadinessView uses two instances of it, Mass and
    /// Energy.
    /// </summary>
    public sealed class SupplyResourceView
    {
        public double Stock;
        public double Income;
        public double Supply;
        public double Expense;
        public double FullFire;

        public bool HasReserveS;
        public double ReserveS;


        /// <summary>
        /// Also called from SupplyReadinessView.Clear. Mass and Energy are read only when their
        /// keys appear, so they must be zeroed there.
        /// </summary>
        internal void Reset()
        {
            Stock = Income = Supply = Expense = FullFire = ReserveS = 0;
            HasReserveS = false;
        }

        internal void Read(JsonReader r)
        {
            Reset();
            if (r.BeginObject())
                while (r.NextKey())
                {
                    if (r.KeyIs("stock")) Stock = r.ReadNumber();
                    else if (r.KeyIs("income")) Income = r.ReadNumber();
                    else if (r.KeyIs("supply")) Supply = r.ReadNumber();
                    else if (r.KeyIs("expense")) Expense = r.ReadNumber();
                    else if (r.KeyIs("fullFire")) FullFire = r.ReadNumber();
                    else if (r.KeyIs("reserveS")) HasReserveS = r.ReadNullableNumber(out ReserveS);
                    else r.Skip();
                }
        }
    }

    /// <summary>
    /// Root of the snapshot. It owns the pooled lists and the two resource views, so a single
    /// instance can be read again and again without new allocations for elements that already
    /// exist.
    /// </summary>
    public sealed class SupplyReadinessView
    {
        /// <summary>
        /// Becomes true only after a non-empty, non-null input has been read and End has succeeded.
        /// </summary>
        public bool Present;
        public string MatchId;
        public double Tick;

        /// <summary>
        /// Comes from ReadBool on the collecting key and stays false when that key is absent.
        /// </summary>
        public bool Collecting;
        public readonly PooledList<SectorActivityView> Activity = new PooledList<SectorActivityView>();
        public readonly PooledList<SupplyConsumerView> Consumers = new PooledList<SupplyConsumerView>();
        public readonly PooledList<SupplyGroupView> Groups = new PooledList<SupplyGroupView>();
        public readonly SupplyResourceView Mass = new SupplyResourceView();
        public readonly SupplyResourceView Energy = new SupplyResourceView();

        /// <summary>
        /// Puts every member back in its empty state. Read calls it at the start of each read and
        /// again when parsing fails.
        /// </summary>
        public void Clear()
        {
            Present = false;
            Activity.Clear();
            MatchId = null;
            Tick = 0;
            Collecting = false;
            Consumers.Clear();
            Groups.Clear();
            Mass.Reset();
            Energy.Reset();
        }

        /// <summary>
        /// Empty input or JSON null returns true with Present false. Broken input clears everything
        /// and returns false.
        /// </summary>
        public bool Read(string packed)
        {
            // Saved before Clear nulls it, because ReadString receives the old match id.
            string matchId = MatchId;
            Clear();
            // An empty or null string returns true before any reader is created, and Present stays
            // false.
            if (string.IsNullOrEmpty(packed))
                return true;
            JsonReader r = PackedJson.Begin(packed);
            // For a literal JSON null, End alone decides the result, and Present stays false in
            // both cases.
            if (r.ReadNull())
                return r.End();
            // When the top-level value is not an object, no key is read and the result depends
            // only on End.
            if (r.BeginObject())
                while (r.NextKey())
                {
                    if (r.KeyIs("activity"))
                    {
                        // A non-array value stops reading keys. The result then rests on r.End().
                        if (!r.BeginArray())
                            break;
                        // Add() returns recycled elements, and each element's Read zeroes its
                        // fields first.
                        while (r.NextItem())
                            Activity.Add().Read(r);
                    }
                    else if (r.KeyIs("matchId")) MatchId = r.ReadString(matchId);
                    else if (r.KeyIs("tick")) Tick = r.ReadNumber();
                    else if (r.KeyIs("collecting")) Collecting = r.ReadBool();
                    else if (r.KeyIs("consumers"))
                    {
                        // Same handling as the activity array: a value that is not an array ends
                        // the key loop.
                        if (!r.BeginArray())
                            break;
                        while (r.NextItem())
                            Consumers.Add().Read(r);
                    }
                    else if (r.KeyIs("groups"))
                    {
                        // Same handling as the activity array: a value that is not an array ends
                        // the key loop.
                        if (!r.BeginArray())
                            break;
                        while (r.NextItem())
                            Groups.Add().Read(r);
                    }
                    else if (r.KeyIs("mass")) Mass.Read(r);
                    else if (r.KeyIs("energy")) Energy.Read(r);
                    else r.Skip();
                }
            // Pooled lists may already hold partly read elements. Clear resets their counts so the
            // failure shows nothing.
            if (!r.End())
            {
                Clear();
                return false;
            }
            // Reached only when End succeeds, so callers can test Present to tell a real snapshot
            // from an empty or null one.
            Present = true;
            return true;
        }
    }
}
