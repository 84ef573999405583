using System;
using System.Collections.Generic;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// Nine control groups, bound to ControlGroup1..9. A group is a snapshot of ids at bind time, not a
    /// standing query: a group cannot quietly grow when the player builds, and a group that dies partway
    /// through keeps the rest. Members that are no longer valid are dropped by <see cref="Prune"/>,
    /// because a dead unit and a recycled id must not come back as someone's unit.
    /// </summary>
    public sealed class ControlGroupStore
    {
        public const int GroupCount = 9;

        /// <summary>
        /// The window a second tap of the same slot counts as a double press over.
        /// </summary>
        public const double DoublePressMs = 350;

        /// <summary>
        /// Slot n is held at index n - 1.
        /// </summary>
        private readonly List<GroupMember>[] _groups = new List<GroupMember>[GroupCount];
        /// <summary>
        /// The union of ids across all groups. Reindex rebuilds it after each change, so Has is a
        /// single lookup.
        /// </summary>
        private readonly HashSet<int> _tracked = new HashSet<int>();

        /// <summary>
        /// Reused by each edit. It maps an id to its place in _scratch, so a duplicate keeps its
        /// first position but takes the later value.
        /// </summary>
        private readonly Dictionary<int, int> _scratchIndex = new Dictionary<int, int>();
        private readonly List<GroupMember> _scratch = new List<GroupMember>();

        /// <summary>
        /// -1 means no double-press span is open.
        /// </summary>
        private int _lastRecallSlot = -1;
        private double _lastRecallMs;

        public ControlGroupStore()
        {
            for (int i = 0; i < GroupCount; i++)
            {
                _groups[i] = new List<GroupMember>();
            }
        }

        /// <summary>
        /// Increments on any change to a group's contents and on reset, so views keyed off it are not
        /// rebuilt every frame.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>True if any group holds this id.</summary>
        public bool Has(int id) => _tracked.Contains(id);

        /// <summary>The group exactly as bound. <c>slot</c> is 1..9; anything else returns empty.</summary>
        public IReadOnlyList<GroupMember> Members(int slot)
        {
            return slot < 1 || slot > GroupCount ? Array.Empty<GroupMember>() : _groups[slot - 1];
        }

        /// <summary>
        /// Replace/Add binds the selection, deduplicated in order. Clear empties the group;
        /// <paramref name="members"/> is ignored.
        /// </summary>
        public void Edit(int slot, ControlGroupAction action, IReadOnlyList<GroupMember> members)
        {
            // An out-of-range slot or an unknown action changes nothing, including the
            // double-press state.
            if (slot < 1 || slot > GroupCount ||
                (action != ControlGroupAction.Replace && action != ControlGroupAction.Add &&
                 action != ControlGroupAction.Clear))
            {
                return;
            }

            List<GroupMember> group = _groups[slot - 1];

            // Rebinding ends the double-press span, so a bind never makes the next recall a double press.
            _lastRecallSlot = -1;

            if (action == ControlGroupAction.Clear)
            {
                group.Clear();
                Reindex();
                return;
            }

            // A null or empty selection leaves the group and Version as they were. The
            // double-press span has already ended.
            if (members == null || members.Count == 0)
            {
                return;
            }

            _scratch.Clear();
            _scratchIndex.Clear();

            // Add starts from what is already here.
            if (action == ControlGroupAction.Add)
            {
                for (int i = 0; i < group.Count; i++)
                {
                    Put(group[i]);
                }
            }

            // Later entries win for a duplicate id, so Add refreshes what it re-binds.
            for (int i = 0; i < members.Count; i++)
            {
                Put(members[i]);
            }

            group.Clear();
            group.AddRange(_scratch);
            Reindex();

            void Put(in GroupMember member)
            {
                if (_scratchIndex.TryGetValue(member.Id, out int at))
                {
                    _scratch[at] = member;
                    return;
                }

                _scratchIndex.Add(member.Id, _scratch.Count);
                _scratch.Add(member);
            }
        }

        /// <summary>
        /// Drops every member that is no longer valid — dead, or the id reused for something else — so a
        /// later recall restores what is alive rather than producing a dangling entry. Returns whether
        /// anything was removed; the store is untouched (and <see cref="Version"/> unchanged) when it
        /// returns false.
        /// </summary>
        public bool Prune(Predicate<GroupMember> valid)
        {
            bool removed = false;
            for (int i = 0; i < GroupCount; i++)
            {
                // The predicate runs once per member per group, so a member in two groups is
                // tested twice.
                if (_groups[i].RemoveAll(m => !valid(m)) > 0)
                {
                    removed = true;
                }
            }

            if (removed)
            {
                Reindex();
            }

            return removed;
        }

        /// <summary>
        /// Records a recall and reports whether it is the second press of a double press. An empty group
        /// never registers a press, so tapping it after emptying it does not count.
        /// </summary>
        public bool Recall(int slot, double timeMs)
        {
            // Measured against the previous press before it is overwritten. Presses at 1000 and
            // 1350 ms make a double press; presses at 1000 and 1351 ms do not.
            bool doublePress = _lastRecallSlot == slot && timeMs - _lastRecallMs <= DoublePressMs;

            if (Members(slot).Count > 0)
            {
                _lastRecallSlot = slot;
                _lastRecallMs = timeMs;
            }
            else
            {
                _lastRecallSlot = -1;
            }

            return doublePress;
        }

        /// <summary>True when the selection is exactly this group's members: same count, every id present.</summary>
        public bool IsActive(int slot, Selection selection)
        {
            IReadOnlyList<GroupMember> group = Members(slot);
            // Equal counts plus every group id being present amount to equality, because Edit
            // leaves group ids unique.
            if (group.Count == 0 || group.Count != selection.Count)
            {
                return false;
            }

            for (int i = 0; i < group.Count; i++)
            {
                if (!selection.Contains(group[i].Id))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Empties every group and ends any double-press span.</summary>
        public void Reset()
        {
            for (int i = 0; i < GroupCount; i++)
            {
                _groups[i].Clear();
            }

            _lastRecallSlot = -1;
            Reindex();
        }

        private void Reindex()
        {
            _tracked.Clear();
            for (int i = 0; i < GroupCount; i++)
            {
                List<GroupMember> group = _groups[i];
                for (int j = 0; j < group.Count; j++)
                {
                    _tracked.Add(group[j].Id);
                }
            }

            Version++;
        }
    }
}
