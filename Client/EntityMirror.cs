/*
 * Mirrors server-sent entity rows into the shared World entity table, keeping each record's owner
 * slot, mark and pose current, and publishing add and remove events. Add creates records, Apply
 * updates known ones, and Remove deletes them. Units and enemies get a MoverTracks ring slot:
 * Apply pushes their poses there and queues them, and FinishFrame writes interpolated poses back
 * and syncs World.Columns. A resync is bracketed by BeginResync and EndResync: Add rebinds
 * entities that are already known, and EndResync evicts any entity that was not restated.
 */
using System;
using System.Collections.Generic;
using Perimeter.Protocol;
using Perimeter.Sim;

namespace Perimeter.Client
{
    /// <summary>
    /// The client-side entity store: positions owned by the server, types owned by
    /// the shared rules.
    ///
    /// Moving entities keep a history of recent poses in <see cref="MoverTracks"/>,
    /// which is what interpolation renders between; updates mutate records in place.
    ///
    /// Membership changes are published through <see cref="WorldEvents"/>.
    /// </summary>
    public sealed class EntityMirror
    {
        // How far behind the newest sample movers are rendered.
        public const double InterpolationDelayMs = 4000.0 / 30.0;

        /// <summary>
        /// Ring history for units and enemies. A record's TrackSlot holds the ring slot plus one,
        /// so the default 0 means the record has no track.
        /// </summary>
        readonly MoverTracks _tracks = new MoverTracks();
        /// <summary>
        /// Holds only marks above 1. A missing entry reads as 0 in MakeEvent, which MaxHpOf treats
        /// as an unscaled mark.
        /// </summary>
        readonly Dictionary<int, float> _markById = new Dictionary<int, float>();
        /// <summary>
        /// Type ids already warned about, so each unknown type is logged once rather than on every
        /// add.
        /// </summary>
        readonly HashSet<int> _unknownTypes = new HashSet<int>();
        readonly Func<string, int> _ownerSlot;

        /// <summary>
        /// Ids restated since BeginResync; EndResync evicts every record not in this set.
        /// </summary>
        readonly HashSet<int> _seen = new HashSet<int>();
        /// <summary>
        /// Scratch list reused by EndResync so the table is not modified while it is being scanned.
        /// </summary>
        readonly List<int> _gone = new List<int>();
        bool _resyncing;

        public event Action<int> StructureChanged;
        public event Action<int> StructureRemoved;

        public int Adds, Removes, Rebinds;

        public EntityMirror(Func<string, int> ownerSlot)
        {
            _ownerSlot = ownerSlot ?? throw new ArgumentNullException(nameof(ownerSlot));
        }

        public bool Resyncing => _resyncing;

        /// <summary>
        /// Returns null when the id is not in the table.
        /// </summary>
        public string OwnerOf(int id) => World.Entities.TryGetIndex(id, out int i) ? World.Entities[i].Owner : null;

        /// <summary>
        /// Adds one entity. During a resync an entity that is already known is rebound
        /// in place, or replaced if its type changed.
        /// </summary>
        public void Add(in EntityRow row, EntityState raw, double nowMs)
        {
            int id = row.Id;
            if (World.Entities.TryGetIndex(id, out int existing))
            {
                // Outside a resync a duplicate add is ignored, and the existing record keeps its
                // state.
                if (!_resyncing) return;
                _seen.Add(id);
                ref EntityRecord rec = ref World.Entities[existing];
                if (rec.Type == row.Type) { Rebind(ref rec, in row, raw, nowMs); return; }
                // A type change cannot be rebound, because Kind and track ownership depend on the
                // type. The old record is removed as a resync removal, and a fresh one is built
                // below.
                Remove(id, resync: true);
            }
            else if (_resyncing)
                _seen.Add(id);

            int type = row.Type;
            var made = new EntityRecord
            {
                Id = id, Type = type, Kind = World.KindOf(type),
                OwnerSlot = _ownerSlot(row.Owner), Owner = row.Owner,
                X = row.X, Y = row.Y, Rot = row.Rot, Raw = raw,
            };
            CopyFields(ref made, in row);

            if (made.Kind == EntityKind.Unknown && _unknownTypes.Add(type))
                UnityEngine.Debug.LogWarning($"[perimeter] entity type {type} is not in the rules type table; drawn as Unknown");

            // Must run before MakeEvent, so the added event's MaxHp already includes the mark.
            if (row.Mark > 1f) _markById[id] = row.Mark;
            if (IsMover(made.Kind))
            {
                int slot = _tracks.Allocate();
                _tracks.Push(slot, nowMs, made.X, made.Y, made.Rot);
                // Stored as slot + 1. For example, ring slot 0 is stored as 1, and Remove frees
                // slot 1 - 1 = 0.
                made.TrackSlot = slot + 1;
            }

            World.Entities.Add(in made);
            Adds++;
            var created = MakeEvent(in made, false);
            WorldEvents.EntityAdded.Push(in created);
            if (made.Kind == EntityKind.Structure) StructureChanged?.Invoke(id);
        }

        /// <summary>Removes an entity and releases its history. No event if it was unknown.</summary>
        public void Remove(int id) => Remove(id, resync: false);

        void Remove(int id, bool resync)
        {
            if (!World.Entities.TryGetIndex(id, out int index)) return;
            var old = MakeEvent(in World.Entities[index], resync);
            int slot = World.Entities[index].TrackSlot;
            World.Entities.Remove(id, out _);
            if (slot > 0) _tracks.Free(slot - 1);
            _markById.Remove(id);
            Removes++;
            WorldEvents.EntityRemoved.Push(in old);
            if (old.Kind == EntityKind.Structure) StructureRemoved?.Invoke(id);
        }

        /// <summary>
        /// Applies one authoritative row to an entity this mirror already tracks.
        /// </summary>
        public void Apply(int index, in EntityRow row, double receiveMs)
        {
            ref EntityRecord rec = ref World.Entities[index];

            bool ownerChanged = false;
            // The reference check skips the string compare when the same instance arrives again.
            // An equal but distinct string is stored without recomputing the slot.
            if (!ReferenceEquals(rec.Owner, row.Owner))
            {
                ownerChanged = !string.Equals(rec.Owner, row.Owner, StringComparison.Ordinal);
                rec.Owner = row.Owner;
                if (ownerChanged) rec.OwnerSlot = _ownerSlot(row.Owner);
            }

            // Computed before CopyFields overwrites State and Hp, because it compares old values
            // with the row. For example, a structure going from Hp 10 to Hp 0 fires
            // StructureChanged.
            bool membershipChanged = rec.Kind == EntityKind.Structure
                && (ownerChanged
                    || IsOperationalState(rec.State) != IsOperationalState(row.State)
                    || (rec.Hp > 0f) != (row.Hp > 0f));

            // Movers do not get their pose written here. The pose is recorded in the ring and
            // applied by FinishFrame through interpolation.
            if (rec.TrackSlot > 0)
            {
                int slot = rec.TrackSlot - 1;
                // An update can carry no geometry change, in which case the track
                // already ends at the live pose and a duplicate sample would stall the
                // interpolation while teaching it a zero-length step.
                if (!_tracks.NewestEquals(slot, row.X, row.Y, row.Rot))
                    _tracks.Push(slot, receiveMs, row.X, row.Y, row.Rot);
                // Queued even when no sample was pushed, so the mover is still interpolated toward
                // its live pose this frame.
                _tracks.Queue(index, slot);
            }
            else
            {
                rec.X = row.X; rec.Y = row.Y; rec.Rot = row.Rot;
            }

            CopyFields(ref rec, in row);
            if (membershipChanged) StructureChanged?.Invoke(rec.Id);
        }

        /// <summary>Interpolates every mover that received a fresh pose this frame.</summary>
        public int FinishFrame(double renderTimeMs)
        {
            // Only movers queued by Apply since the last call are moved. Interpolate also empties
            // the queue.
            int moved = _tracks.Interpolate(World.Entities, renderTimeMs);
            // One pass refreshes every contiguous result column.
            World.Columns.Sync(World.Entities);
            return moved;
        }

        /// <summary>
        /// Recomputes every owner slot, for example after the owner-to-slot mapping has changed.
        /// </summary>
        public void RefreshOwners()
        {
            var items = World.Entities.Items;
            for (int i = 0; i < World.Entities.Count; i++)
                items[i].OwnerSlot = _ownerSlot(items[i].Owner);
        }

        // --- recovery --------------------------------------------------------------------
        public void BeginResync()
        {
            _resyncing = true;
            _seen.Clear();
        }

        /// <summary>
        /// Removes entities a resync did not restate. Returns how many it evicted.
        /// </summary>
        public int EndResync()
        {
            // A call without a matching BeginResync evicts nothing and returns 0.
            if (!_resyncing) return 0;
            _resyncing = false;
            _gone.Clear();
            var items = World.Entities.Items;
            for (int i = 0; i < World.Entities.Count; i++)
                if (!_seen.Contains(items[i].Id)) _gone.Add(items[i].Id);
            for (int i = 0; i < _gone.Count; i++) Remove(_gone[i], resync: true);
            _seen.Clear();
            return _gone.Count;
        }

        public void Clear()
        {
            World.Entities.Clear();
            World.Columns.Clear();
            // Releases the ring buffers. The next Allocate grows them again, because Dispose
            // resets the slot capacity to zero.
            _tracks.Dispose();
            _markById.Clear();
            _seen.Clear();
            _resyncing = false;
        }

        // --- helpers ---------------------------------------------------------------------

        public static bool IsOperationalState(int state) => state != SimConstants.ENTITY_STATE_UNDER_CONSTRUCTION && state != SimConstants.ENTITY_STATE_PLANNED;

        /// <summary>
        /// Structures and units use their table hit points. Enemies are scaled by a mark above 1,
        /// so EnemyMaxHp 100 with mark 1.5 gives 150, and mark 0 gives 100. Any other kind yields
        /// 0.
        /// </summary>
        public static float MaxHpOf(EntityKind kind, int type, float mark)
        {
            switch (kind)
            {
                case EntityKind.Structure: return (float)TypeTables.StructureHp(type);
                case EntityKind.Unit:      return (float)TypeTables.UnitMaxHp(type);
                case EntityKind.Enemy:     return (float)(TypeTables.EnemyMaxHp(type) * (mark > 1f ? mark : 1f));
                default: return 0f;
            }
        }

        /// <summary>
        /// Refreshes a record in place during a resync, keeping its Id, Kind and TrackSlot. The
        /// track is reset to a single sample at the restated pose, so interpolation does not blend
        /// from positions held before the resync.
        /// </summary>
        void Rebind(ref EntityRecord rec, in EntityRow row, EntityState raw, double nowMs)
        {
            rec.Raw = raw;
            rec.Owner = row.Owner;
            if (row.Mark > 1f) _markById[rec.Id] = row.Mark;
            rec.OwnerSlot = _ownerSlot(row.Owner);

            bool membershipChanged = rec.Kind == EntityKind.Structure
                && (IsOperationalState(rec.State) != IsOperationalState(row.State)
                    || (rec.Hp > 0f) != (row.Hp > 0f));
            CopyFields(ref rec, in row);
            rec.X = row.X; rec.Y = row.Y; rec.Rot = row.Rot;

            if (rec.TrackSlot > 0)
            {
                int slot = rec.TrackSlot - 1;
                _tracks.Reset(slot);
                _tracks.Push(slot, nowMs, row.X, row.Y, row.Rot);
            }

            Rebinds++;
            if (membershipChanged) StructureChanged?.Invoke(rec.Id);
        }

        /// <summary>
        /// Snapshots a record for WorldEvents. The resync flag marks adds and removes caused by a
        /// resync rather than by normal updates.
        /// </summary>
        EntityEvent MakeEvent(in EntityRecord rec, bool resync) => new EntityEvent
        {
            Id = rec.Id, Type = rec.Type, Kind = rec.Kind, OwnerSlot = rec.OwnerSlot,
            X = rec.X, Y = rec.Y, Rot = rec.Rot,
            Hp = rec.Hp, MaxHp = MaxHpOf(rec.Kind, rec.Type, _markById.TryGetValue(rec.Id, out float m) ? m : 0f),
            State = rec.State,
            // Only a structure is ever non-operational; everyone else is permanently
            // operational.
            Operational = rec.Kind != EntityKind.Structure || IsOperationalState(rec.State),
            Resync = resync,
        };

        /// <summary>
        /// Only units and enemies get interpolation tracks; every other kind has its pose written
        /// directly.
        /// </summary>
        static bool IsMover(EntityKind kind) => kind == EntityKind.Unit || kind == EntityKind.Enemy;

        /// <summary>
        /// Copies every non-pose field shared by Add, Apply and Rebind. Pose is left to the callers
        /// because movers route it through the ring.
        /// </summary>
        static void CopyFields(ref EntityRecord rec, in EntityRow row)
        {
            rec.BaseRot = row.BaseRot;
            rec.Hp = row.Hp;
            rec.State = row.State;
            rec.Powered = row.Powered;
            rec.Charge = row.Charge;
            rec.WeaponTarget = row.WeaponTarget;
            rec.Amount = row.Amount;
        }
    }
}
