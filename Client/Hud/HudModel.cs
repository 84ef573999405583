/*
 * Further HUD slices: the debug flag, tutorial progress, status readout, watchtower intel, the
 * banner notice and the current selection, plus the SliceLists helpers they use. Each CopyFrom
 * overwrites the instance from another one. Lists are refilled through SliceLists.Copy, and the
 * nested WaveNotice is filled by its own CopyFrom, so the objects a slice owns stay the same
 * across copies. SliceLists.Same gives an order-sensitive equality check for int lists.
 */
using Perimeter.Client.Packed;

namespace Perimeter.Client.Hud
{
    // THE DEBUG CHANGE COMMAND'S OWN INPUT. Worker-owned debug flag.
    public sealed class DebugSlice : IHudSliceData<DebugSlice>
    {
        public bool Active;
        public void CopyFrom(DebugSlice o) { Active = o.Active; }
    }

    // First-experience slice: chapter id, locally sent ACKs, and the authored tutorial view.
    public sealed class TutorialSlice : IHudSliceData<TutorialSlice>
    {
        public int Version = -1;
        public string Chapter = "";
        public readonly System.Collections.Generic.List<string> Sent = new System.Collections.Generic.List<string>();
        public TutorialView View;
        /// <summary>
        /// Active depends only on Chapter differing from the empty string. A null Chapter, which a
        /// copy from a source holding null can produce, also counts as active.
        /// </summary>
        public bool Active => Chapter != "";
        /// <summary>
        /// IsDone is false whenever View is null, even if the event is already in Sent. With a
        /// view, either the view's own Acked check or a local entry in Sent is enough.
        /// </summary>
        public bool IsDone(string ackEvent) => View != null && (View.Acked(ackEvent) || Sent.Contains(ackEvent));
        public void CopyFrom(TutorialSlice o)
        {
            // View is assigned by reference, so both slices point at one TutorialView. Sent, by
            // contrast, is copied into this slice's own list.
            Version = o.Version; Chapter = o.Chapter; View = o.View;
            SliceLists.Copy(Sent, o.Sent);
        }
    }

    // Status bar — the connection readout. LastReject is the worker's last action rejection
    // rendered to text.
    public sealed class StatusSlice : IHudSliceData<StatusSlice>
    {
        public string Connection = "";
        public int EntityCount;
        public string LastReject = "";
        public void CopyFrom(StatusSlice o) { Connection = o.Connection; EntityCount = o.EntityCount; LastReject = o.LastReject; }
    }

    // THE INTEL TAB'S OWN INPUT.
    public sealed class IntelSlice : IHudSliceData<IntelSlice>
    {
        /// <summary>
        /// IntelLine is a struct, so copying the list stores value copies and never shares elements
        /// with the source. HudWave.PruneIntel removes lines for waves already reached.
        /// </summary>
        public readonly System.Collections.Generic.List<IntelLine> Lines = new System.Collections.Generic.List<IntelLine>();

        public void CopyFrom(IntelSlice o) { SliceLists.Copy(Lines, o.Lines); }
    }

    // THE BANNER STORE. `Current` is the showing (or last aged-out) notice when HasCurrent is set.
    public sealed class NoticeSlice : IHudSliceData<NoticeSlice>
    {
        /// <summary>
        /// Current is never replaced, only overwritten through WaveNotice.CopyFrom. Its fields are
        /// copied even when HasCurrent is false, so stale values may remain while the flag is off.
        /// </summary>
        public readonly WaveNotice Current = new WaveNotice();
        public bool HasCurrent;
        public void CopyFrom(NoticeSlice o) { HasCurrent = o.HasCurrent; Current.CopyFrom(o.Current); }
    }

    // THE SELECTION SURFACE — the one thing a player is currently looking at, flattened into
    // scalars the inspector renders without ever parsing a packed string in the view layer.
    // Tile coordinates only, never world space.
    public sealed class SelectionSlice : IHudSliceData<SelectionSlice>
    {
        public SelectionKind Kind;
        public int Count;
        public int Id;
        public bool Own;
        public int Type, X, Y;
        public double Rot;
        public double Hp;
        /// <summary>
        /// Mark, CostScale, MachinePriority, MachineOverclock and MachineLevel start at 1,
        /// MachineEnabled at true and Status at "none". A fresh slice reads those values, not zero,
        /// false or empty.
        /// </summary>
        public int Mark = 1;
        public double Amount;
        public double BuildRatePerS;
        public double CostScale = 1;
        public int StallCode;
        public string Contents = "";
        public string Reservations = "";
        public string Exports = "";
        public int ExportOutlets;
        public int State;
        public bool Powered;
        public int Input, Input2, Output;
        public double CraftEndTick;
        public double ProductionEndTick;
        public string FactoryQueue = "";
        public double FactoryProgress;
        public int FactoryBuildingId;
        public int FactoryStallCode;
        // Per-building machine settings and status. MachineLevel is the built value;
        // UpgradeEndTick/SubstrateState report a pending in-place upgrade.
        public int MachinePriority = 1;
        public double MachineOverclock = 1;
        public int TowerPriority;
        public int PowerFeederId;
        public double PowerLevel;
        public int MachineLevel = 1;
        public double UpgradeEndTick;
        public string SubstrateState = "";
        public int MachineRecipe;
        public bool MachineEnabled = true;
        public string DigStatus = "";
        public double Magazine;
        public double ChargeValue;
        public double ShieldPool;
        public string Status = "none";
        public int NeedCode;
        public int NeedItem;
        public int NeedSeverity;
        public string Harvesters = "";
        public string Drones = "";
        public string DroneStops = "";
        public bool NodeRich;
        public double ReserveCapacity;
        public bool TunnelUnpaired;
        public string NodeResource = "";
        public bool NodeRichDeposit;
        public double NodeRemaining;
        public int FieldId;
        public double FieldReserve;
        public bool FieldTapped;

        /// <summary>
        /// The selection holds no lists, so field assignment copies everything. Strings are
        /// immutable, so sharing them with the source cannot let later edits leak across.
        /// </summary>
        public void CopyFrom(SelectionSlice o)
        {
            Kind = o.Kind; Count = o.Count; Id = o.Id; Own = o.Own;
            Type = o.Type; X = o.X; Y = o.Y; Rot = o.Rot; Hp = o.Hp; Mark = o.Mark;
            Amount = o.Amount; BuildRatePerS = o.BuildRatePerS; CostScale = o.CostScale;
            StallCode = o.StallCode; Contents = o.Contents; Reservations = o.Reservations;
            Exports = o.Exports; ExportOutlets = o.ExportOutlets; State = o.State; Powered = o.Powered;
            Input = o.Input; Input2 = o.Input2; Output = o.Output;
            CraftEndTick = o.CraftEndTick; ProductionEndTick = o.ProductionEndTick;
            FactoryQueue = o.FactoryQueue; FactoryProgress = o.FactoryProgress;
            FactoryBuildingId = o.FactoryBuildingId; FactoryStallCode = o.FactoryStallCode;
            MachinePriority = o.MachinePriority; MachineOverclock = o.MachineOverclock;
            TowerPriority = o.TowerPriority; PowerFeederId = o.PowerFeederId; PowerLevel = o.PowerLevel;
            MachineLevel = o.MachineLevel; UpgradeEndTick = o.UpgradeEndTick;
            SubstrateState = o.SubstrateState;
            MachineRecipe = o.MachineRecipe; MachineEnabled = o.MachineEnabled; DigStatus = o.DigStatus;
            Magazine = o.Magazine; ChargeValue = o.ChargeValue; ShieldPool = o.ShieldPool;
            Status = o.Status; NeedCode = o.NeedCode; NeedItem = o.NeedItem; NeedSeverity = o.NeedSeverity;
            Harvesters = o.Harvesters; Drones = o.Drones; DroneStops = o.DroneStops;
            NodeRich = o.NodeRich; NodeResource = o.NodeResource; NodeRichDeposit = o.NodeRichDeposit;
            ReserveCapacity = o.ReserveCapacity; TunnelUnpaired = o.TunnelUnpaired;
            NodeRemaining = o.NodeRemaining;
            FieldId = o.FieldId; FieldReserve = o.FieldReserve; FieldTapped = o.FieldTapped;
        }
    }

    // Copy helpers for the slices' reusable lists: contents are copied, never the list itself.
    internal static class SliceLists
    {
        /// <summary>
        /// The target is cleared before anything is read from the source. If both arguments are the
        /// same list, the clear empties the source too and the result is empty. Elements are copied
        /// by assignment, so reference-type items end up shared between the two lists.
        /// </summary>
        public static void Copy<T>(System.Collections.Generic.List<T> into, System.Collections.Generic.List<T> from)
        {
            into.Clear();
            for (int i = 0; i < from.Count; i++) into.Add(from[i]);
        }

        /// <summary>
        /// Order matters: [1,2] against [2,1] returns false at the first index. Two empty lists
        /// return true, because the counts match and the loop never runs.
        /// </summary>
        public static bool Same(System.Collections.Generic.List<int> a, System.Collections.Generic.List<int> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
