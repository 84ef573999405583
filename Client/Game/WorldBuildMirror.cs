using System;
using UnityEngine;
using Perimeter.Client.Input;
using Perimeter.Protocol;
using Perimeter.Sim;
using Pick = Perimeter.Client.Input.EntityPicker;

namespace Perimeter.Client.Game
{
    /// <summary>The structure mirror the placement rules consult, read from the live
    /// world.</summary>
    public sealed class WorldBuildMirror : IBuildMirror
    {
        public int StructureAt(int x, int y)
        {
            return Pick.StructureAt(x, y);
        }

        public bool TryGetStructure(int id, out StructureRow row)
        {
            // An unknown id yields false with a default row.
            if (!World.Entities.TryGetIndex(id, out int i)) { row = default; return false; }
            // Passed by ref so the record is read in place rather than copied.
            return TryRead(ref World.Entities[i], out row);
        }

        /// <summary>One structure record as a mirror row; false for any other kind of
        /// entity.</summary>
        public static bool TryRead(ref EntityRecord rec, out StructureRow row)
        {
            if (rec.Kind != EntityKind.Structure) { row = default; return false; }
            EntityState raw = rec.Raw;
            row = new StructureRow
            {
                Id = rec.Id, Type = rec.Type,
                X = Mathf.RoundToInt(rec.X), Y = Mathf.RoundToInt(rec.Y),
                Rot = rec.Rot, BaseRot = rec.BaseRot, State = rec.State,
                Hp = rec.Hp, Owner = rec.Owner, Amount = rec.Amount,
                Contents = raw != null ? raw.contents : null,
            };
            return true;
        }
    }

    /// <summary>The build loop: MODE -> PREVIEW -> INTENT.
    ///
    /// <para><b>Shape.</b> It owns no pointer plumbing: it registers its drags with the
    /// controller and is driven by it.</para>
    ///
    /// <para><b>Verdicts.</b> Every verdict goes through RulesClient; a placement is only
    /// sent where it validates.</para>
    ///
    /// <para><b>Verbs.</b> Click -> PlaceStructure. Shift+drag -> a queued row. Belt-family
    /// types always drag. LEFT button only.</para>
    /// </summary>
    public sealed class BuildTool
    {
        const int BeltType = 5;
        const int BeltT2Type = 57;
        const int UndergroundEntryType = 55;
        const int UndergroundExitType = 56;
        const int RelocateGhostType = 28;
        const int ExcludedFromDemolishType = 8;

        readonly GameController _game;
        readonly PlacementSessionFeed _feed;
        readonly IBuildMirror _mirror;
        readonly BeltDragState _belt;
        readonly RowDragState _row;

        // Pointer truth. _cell* is the cell the pointer sits over RIGHT NOW; the anchor is
        // the drag's own.
        bool _hasCell;
        int _cellX, _cellY;

        // Refresh's key: every input the projection reads. Unchanged -> return.
        // _keyed says the key has been set at least once.
        bool _keyed;
        int _keyMode, _keyFeed, _keyInFlight, _keyDrag;
        bool _keyHasCell;
        int _keyX, _keyY;
        bool _keyDefeated, _keyActive;

        /// <summary>Bumped when a drag begins, ends or rotates.</summary>
        int _dragVersion;

        // Scratch, reused every answer.
        readonly System.Collections.Generic.List<RowSlot> _slots =
            new System.Collections.Generic.List<RowSlot>(64);
        readonly System.Collections.Generic.List<DragTile> _tiles =
            new System.Collections.Generic.List<DragTile>(64);
        readonly System.Collections.Generic.List<PreviewTile> _preview =
            new System.Collections.Generic.List<PreviewTile>(64);

        public readonly BuildPreview Preview = new BuildPreview();
        public readonly DemolishHover Demolish = new DemolishHover();

        public BuildTool(GameController game, PlacementSessionFeed feed, IBuildMirror mirror)
        {
            _game = game;
            _feed = feed;
            _mirror = mirror;
            // Both drags register here; Detach must undo this or the controller keeps driving a
            // dead tool.
            _belt = new BeltDragState(this);
            _row = new RowDragState(this);
            game.RegisterDrag(_belt);
            game.RegisterDrag(_row);
        }

        public void Detach()
        {
            _game.UnregisterDrag(_belt);
            _game.UnregisterDrag(_row);
        }

        public bool BeltDragActive { get { return _belt.Active; } }
        public bool RowDragActive { get { return _row.Active; } }

        /// <summary>True while a belt or row drag is live.</summary>
        public bool AnyDragActive { get { return _belt.Active || _row.Active; } }

        /// <summary>The cell the pointer sits over, if any.</summary>
        public bool TryGetHoverCell(out int x, out int y)
        {
            x = _cellX;
            y = _cellY;
            return _hasCell;
        }

        /// <summary>The one cell the pointer sits over in CELL space. Call before
        /// PointerDown / every Refresh.</summary>
        public void SetHover(bool hasCell, int x, int y)
        {
            _hasCell = hasCell;
            // Zeroing the cell when there is none keeps Refresh's key stable while the pointer
            // stays off the field.
            _cellX = hasCell ? x : 0;
            _cellY = hasCell ? y : 0;
        }

        GameUiState State { get { return _game.State; } }
        /// <summary>
        /// Null whenever the feed is missing or inactive; every caller treats null as nothing to
        /// preview or send.
        /// </summary>
        RulesClient Session { get { return _feed != null && _feed.Active ? _feed.Client : null; } }

        /// <summary>Pointer-down. The cell under the cursor decides what a press DOES.
        /// Returns true when consumed.</summary>
        public bool PointerDown(PointerButton button, bool shift, bool hasCell, int x, int y)
        {
            // A defeated player's press is not consumed.
            if (State.Defeated) return false;
            // The press cell becomes the hover first, so a drag begun below sees the pressed cell
            // as its pointer.
            if (hasCell) SetHover(true, x, y);

            GameMode mode = State.Mode;
            if (button == PointerButton.Right)
            {
                // A live preview is abandoned; an armed mode disarms; otherwise the right
                // click falls through.
                if (_belt.Active) { _belt.Abandon(); return true; }
                if (_row.Active) { _row.Abandon(); return true; }
                if (mode.Kind == ModeKind.Build || mode.Kind == ModeKind.Demolish)
                { _game.Disarm(); return true; }
                return false;
            }
            if (button != PointerButton.Left) return false;

            if (mode.Kind == ModeKind.Build)
            {
                PressBuild(mode, shift, hasCell, x, y);
                return true;
            }
            if (mode.Kind == ModeKind.Demolish)
            {
                if (hasCell) ClickDemolish(x, y);
                return true;
            }
            return false;
        }

        /// <summary>Pointer-up. Returns true when a drag commits.</summary>
        public bool PointerUp(PointerButton button, bool shift)
        {
            if (button != PointerButton.Left) return false;
            // Commit runs before End because End clears the preview. Only one drag is ever active,
            // since each Begin abandons the other.
            if (_belt.Active) { CommitBelt(shift); _belt.End(); return true; }
            if (_row.Active) { CommitRow(); _row.End(); return true; }
            return false;
        }

        /// <summary>Cancel/Disarm/Rebuild: nothing was sent, so there is nothing to learn -
        /// just drop the preview and re-answer the pointer next frame.</summary>
        public void PointerCancel()
        {
            if (_belt.Active) _belt.Abandon();
            if (_row.Active) _row.Abandon();
        }

        // ---------------------------------------------------------- placement hand-off

        void PressBuild(GameMode mode, bool shift, bool hasCell, int x, int y)
        {
            // PointerDown still reports the press consumed; it just does nothing.
            if (!hasCell) return; // no cell under the pointer -> nothing to answer for
            RulesClient s = Session;
            if (s == null) return;                                 // nothing to preview
            int type = mode.StructureType;

            if (IsBeltFamily(type))
            {
                // Press always begins a drag; mouse-up decides.
                if (_belt.Active) _belt.Abandon();
                if (_row.Active) _row.Abandon();
                _belt.Begin(x, y, mode.Rot, type);
                return;
            }
            // In an attach mode shift is ignored and the press places a single structure.
            if (shift && !mode.HasExitFor)
            {
                // Shift+drag -> a structure row between press cell and the cell the pointer
                // is over - except an attach mode, which stays in the plain path below.
                if (_row.Active) _row.Abandon();
                if (_belt.Active) _belt.Abandon();
                _row.Begin(x, y, type, mode.Rot);
                return;
            }

            // An attach-mode press whose exit is out of reach is rejected locally and
            // never sent.
            if (mode.HasExitFor
                && s.Ghost(type, x, y, mode.Rot, mode.ExitFor).Reason == GhostReason.ExitOutOfReach)
            { State.SetLocalReject(LocalReject.ExitOutOfReach); return; }

            // Send, then disarm.
            SendPlace(s, type, x, y, mode.Rot, queue: false);
            // Disarm runs whether or not SendPlace accepted the placement.
            _game.Disarm();
        }

        void ClickDemolish(int x, int y)
        {
            RulesClient s = Session;
            if (s == null) return;
            if (!TryDemolishTarget(x, y, out StructureRow target)) return; // nothing -> plain no-op
            // A refused demolish sends nothing; the hover shows the refusal instead.
            if (s.DemolishRefused(target.Type, target.State, target.Amount)) return;
            _game.Commands.Demolish(target.Id);
        }

        /// <summary>The structure under the cell, or false when nothing demolishable sits
        /// there - a plain no-op.</summary>
        bool TryDemolishTarget(int x, int y, out StructureRow target)
        {
            int id = _mirror.StructureAt(x, y);
            // A negative id means no structure, and the excluded type is treated as if the cell
            // were empty.
            if (id < 0 || !_mirror.TryGetStructure(id, out target) || target.Type == ExcludedFromDemolishType)
            { target = default; return false; }
            return true;
        }

        bool SendPlace(RulesClient s, int type, int x, int y, int rot, bool queue)
        {
            // Validate returns a negative value when the placement is allowed, or a reject code of
            // 0 or more.
            int reject = s.Validate(type, x, y, rot);
            if (reject >= 0) { State.SetLastReject(reject); return false; }
            _game.Commands.PlaceStructure(type, x, y, rot, queue);
            return true;
        }
        /// <summary>
        /// Only the underground entry starts a drag; the exit type is placed by CommitUnderground.
        /// </summary>
        static bool IsBeltFamily(int type)
        {
            return type == BeltType || type == BeltT2Type
                || type == UndergroundEntryType || TypeTables.IsWallType(type);
        }

        // --------------------------------------------------------------- belt drag math

        /// <summary>The cell the belt math targets this frame: the pointer cell, or - when
        /// the pointer is off the field - the anchor itself (ONE rule shared by the
        /// preview and the commit, or a hanging pointer previews one shape and commits
        /// another).</summary>
        void PointerOrAnchor(out int px, out int py)
        {
            // Off the field the target collapses onto the anchor, so both preview and commit
            // become a single cell.
            if (_hasCell) { px = _cellX; py = _cellY; return; }
            px = _belt.AnchorX; py = _belt.AnchorY;
        }

        /// <summary>Updates the sticky first axis, then fills the path tiles.</summary>
        int BeltPathRun(RulesClient s, int px, int py)
        {
            // The previous axis is fed back in, so the axis sticks across frames; Begin resets it
            // to 0.
            _belt.FirstAxis = s.BeltDragAxis(_belt.AnchorX, _belt.AnchorY, px, py, _belt.FirstAxis);
            return s.BeltPathRun(_belt.Type, _belt.AnchorX, _belt.AnchorY, px, py, _belt.FirstAxis,
                _belt.EndRot, _tiles);
        }

        void UpdateBeltPreview(RulesClient s)
        {
            int ax = _belt.AnchorX, ay = _belt.AnchorY;
            PointerOrAnchor(out int px, out int py);
            int type = _belt.Type;
            _preview.Clear();

            if (type == UndergroundEntryType)
            {
                // Every tile is drawn with the run's rotation; the per-tile Valid flag sets each
                // verdict.
                int rot = s.UndergroundRun(ax, ay, px, py, _tiles, out bool hasExit);
                AddTiles(rot);
                Preview.Set(PreviewKind.Underground, type, rot, _preview);
                return;
            }
            if (TypeTables.IsWallType(type))
            {
                bool single = px == ax && py == ay;
                // A single cell forces SingleRot; -1 lets WallRun pick the facing for a longer
                // run.
                int facing = s.WallRun(type, ax, ay, px, py, single ? _belt.SingleRot : -1, _slots);
                int shown = single ? _belt.SingleRot : facing;
                AddSlots(shown);
                // An empty slot list still leaves one Occupied tile at the anchor as a cursor
                // marker.
                if (_preview.Count == 0) // out of bounds - still say where the cursor is
                    _preview.Add(new PreviewTile { X = ax, Y = ay, Rot = shown, Verdict = PlacementVerdict.Invalid });
                Preview.Set(PreviewKind.WallRun, type, shown, _preview);
                return;
            }
            // One still cell: the single-tile verdict.
            if (px == ax && py == ay)
            {
                bool free = s.Validate(type, ax, ay, _belt.SingleRot) < 0;
                _preview.Add(new PreviewTile { X = ax, Y = ay, Rot = _belt.SingleRot,
                    Verdict = free ? PlacementVerdict.Valid : PlacementVerdict.Invalid });
                Preview.Set(PreviewKind.BeltRun, type, _belt.SingleRot, _preview);
                return;
            }
            BeltPathRun(s, px, py);
            for (int i = 0; i < _tiles.Count; i++)
            {
                DragTile t = _tiles[i];
                _preview.Add(new PreviewTile { X = t.X, Y = t.Y, Rot = t.Rot,
                    Verdict = t.Valid ? PlacementVerdict.Valid : PlacementVerdict.Invalid });
            }
            // The preview's rotation is the first tile's, or SingleRot when the path came back
            // empty.
            Preview.Set(PreviewKind.BeltRun, type, _tiles.Count > 0 ? _tiles[0].Rot : _belt.SingleRot, _preview);
        }

        void AddTiles(int rot)
        {
            for (int i = 0; i < _tiles.Count; i++)
            {
                DragTile t = _tiles[i];
                _preview.Add(new PreviewTile { X = t.X, Y = t.Y, Rot = rot,
                    Verdict = t.Valid ? PlacementVerdict.Valid : PlacementVerdict.Invalid });
            }
        }
        void AddSlots(int rot)
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                RowSlot t = _slots[i];
                _preview.Add(new PreviewTile { X = t.X, Y = t.Y, Rot = rot, Verdict = t.Verdict });
            }
        }

        /// <summary>Send every non-Occupied tile. The first send uses the incoming verb;
        /// once one succeeds, the rest are queued. Each send re-validates first.</summary>
        void CommitBelt(bool shift)
        {
            RulesClient s = Session;
            if (s == null) return;
            int ax = _belt.AnchorX, ay = _belt.AnchorY;
            int type = _belt.Type;
            PointerOrAnchor(out int px, out int py);

            if (type == UndergroundEntryType)
            {
                CommitUnderground(s, ax, ay, px, py, shift);
                return;
            }
            // A still release sends one placement with SingleRot, using shift as the queue flag.
            if (px == ax && py == ay)
            {
                SendPlace(s, type, ax, ay, _belt.SingleRot, shift);
                return;
            }
            // Once any send is accepted, the rest go queued. Example: shift off, tiles A to D, A
            // rejected, B accepted unqueued, C and D queued.
            bool queue = shift;
            if (TypeTables.IsWallType(type))
            {
                // Commit always passes -1, so the facing matches what the preview showed for a
                // moved run.
                int facing = s.WallRun(type, ax, ay, px, py, -1, _slots);
                for (int i = 0; i < _slots.Count; i++)
                {
                    RowSlot t = _slots[i];
                    if (t.Verdict == PlacementVerdict.Invalid) continue;
                    if (SendPlace(s, type, t.X, t.Y, facing, queue)) queue = true;
                }
                return;
            }
            BeltPathRun(s, px, py);
            for (int i = 0; i < _tiles.Count; i++)
            {
                DragTile t = _tiles[i];
                if (!t.Valid) continue;
                if (SendPlace(s, type, t.X, t.Y, t.Rot, queue)) queue = true;
            }
        }

        void CommitUnderground(RulesClient s, int ax, int ay, int px, int py, bool shift)
        {
            int rot = s.UndergroundRun(ax, ay, px, py, _tiles, out bool hasExit);
            // An empty run sends nothing.
            if (_tiles.Count == 0) return;
            DragTile entry = _tiles[0], last = _tiles[_tiles.Count - 1];
            bool queue = shift;
            // The exit goes queued only if the entry was accepted; otherwise it uses the shift
            // flag.
            if (entry.Valid && SendPlace(s, UndergroundEntryType, entry.X, entry.Y, rot, queue))
                queue = true;
            // The exit is sent only when the run says an end belongs there and that tile is valid.
            if (hasExit && last.Valid) SendPlace(s, UndergroundExitType, last.X, last.Y, rot, queue);
        }

        /// <summary>Space during a belt drag: rotate a still preview, or turn the end of
        /// the path. Returns true when the tool owns Space this frame.</summary>
        bool RotateBelt()
        {
            int type = _belt.Type;
            // Only belt and splice rotate; for other belt-family types Space falls through to the
            // controller.
            if (type != BeltType && type != BeltT2Type) return false;
            GameMode mode = State.Mode;
            if (mode.Kind != ModeKind.Build) return false;
            RulesClient s = Session;
            // With no session Space is still claimed, but nothing turns.
            if (s == null) return true;

            PointerOrAnchor(out int px, out int py);
            if (px == _belt.AnchorX && py == _belt.AnchorY)
            {
                // Cycles 0..3, so 3 turns to 0. Writing it back into the mode and bumping
                // ModeVersion lets Refresh and later presses see the new rotation.
                _belt.SingleRot = (_belt.SingleRot + 1) % 4;
                State.Mode = GameMode.Build(mode.StructureType, _belt.SingleRot, mode.ExitFor);
                State.ModeVersion++;
            }
            else
            {
                int axis = BeltPathRun(s, px, py);
                if (_tiles.Count == 0) return true;
                // Turns the last tile's rotation about the run's axis; the next BeltPathRun
                // applies it.
                _belt.EndRot = s.TurnBeltEnd(_tiles[_tiles.Count - 1].Rot, axis);
            }
            // Forces the next Refresh to recompute even though the pointer did not move.
            _dragVersion++;
            return true;
        }

        // ------------------------------------------------------------- structure row

        /// <summary>True once the pointer has left the anchor cell - before that a release
        /// is a single placement.</summary>
        bool RowMoved()
        { return _row.Active && ((_hasCell ? _cellX : _row.AnchorX) != _row.AnchorX
            || (_hasCell ? _cellY : _row.AnchorY) != _row.AnchorY); }

        void UpdateRowPreview(RulesClient s)
        {
            // Reading _cellX/_cellY directly is consistent with RowMoved, which only allows this
            // while a cell is hovered.
            s.StructureRow(_row.Type, _row.Rot, _row.AnchorX, _row.AnchorY, _cellX, _cellY, _slots);
            _preview.Clear();
            AddSlots(_row.Rot);
            Preview.Set(PreviewKind.StructureRow, _row.Type, _row.Rot, _preview);
        }

        /// <summary>Every non-Occupied slot, queued tile by tile. An un-moved release is a
        /// single queued placement.</summary>
        void CommitRow()
        {
            RulesClient s = Session;
            if (s == null) return;
            // An unmoved release is still queued, unlike a plain click, which is not.
            if (!RowMoved()) { SendPlace(s, _row.Type, _row.AnchorX, _row.AnchorY, _row.Rot, queue: true); return; }
            s.StructureRow(_row.Type, _row.Rot, _row.AnchorX, _row.AnchorY, _cellX, _cellY, _slots);
            for (int i = 0; i < _slots.Count; i++)
            {
                RowSlot t = _slots[i];
                if (t.Verdict == PlacementVerdict.Invalid) continue;
                // Every row slot is queued regardless of shift, and a rejected slot does not stop
                // the rest.
                SendPlace(s, _row.Type, t.X, t.Y, _row.Rot, queue: true);
            }
        }

        // ------------------------------------------------------------------ projection

        /// <summary>Recompute the preview projection only when an input in the key moved,
        /// or when forced.</summary>
        public void Refresh(bool force = false)
        {
            RulesClient s = Session;
            GameUiState st = State;
            bool active = s != null;
            int feedVersion = _feed != null ? _feed.Version : 0;
            // The projection reads nothing outside this key, so an unchanged key means an
            // unchanged answer; force skips the check.
            if (!force && _keyed && _keyActive == active && _keyMode == st.ModeVersion && _keyFeed == feedVersion
                && _keyInFlight == st.InFlightVersion && _keyDrag == _dragVersion && _keyHasCell == _hasCell
                && _keyX == _cellX && _keyY == _cellY && _keyDefeated == st.Defeated) return;
            // The key is stored before branching, so hidden states are cached too.
            _keyed = true;
            _keyActive = active;
            _keyMode = st.ModeVersion;
            _keyFeed = feedVersion;
            _keyInFlight = st.InFlightVersion;
            _keyDrag = _dragVersion;
            _keyHasCell = _hasCell;
            _keyX = _cellX;
            _keyY = _cellY;
            _keyDefeated = st.Defeated;

            GameMode mode = st.Mode;
            // No session or a defeat clears all three outputs.
            if (!active || st.Defeated) { HideAll(); return; }

            switch (mode.Kind)
            {
                case ModeKind.Build:
                    Demolish.Hide();
                    // A live belt drag replaces the single ghost.
                    if (_belt.Active) { st.Ghost.Hide(); UpdateBeltPreview(s); return; }
                    // A row drag that has not left its anchor keeps showing the plain ghost.
                    if (_row.Active && RowMoved()) { st.Ghost.Hide(); UpdateRowPreview(s); return; }
                    Preview.Clear();
                    ShowGhost(s, mode);
                    break;
                case ModeKind.Relocate:
                    // The cursor's cell, badged valid or occupied by the rules.
                    Preview.Clear();
                    Demolish.Hide();
                    if (!_hasCell) { st.Ghost.Hide(); break; }
                    GhostAnswer relocate = new GhostAnswer
                    {
                        Verdict = s.RelocateValid(_cellX, _cellY) ? PlacementVerdict.Valid : PlacementVerdict.Invalid,
                        Reason = GhostReason.None,
                        Reject = -1,
                        FeederId = -1,
                    };
                    st.Ghost.Show(RelocateGhostType, _cellX, _cellY, 0,
                        in relocate, -1);
                    break;
                case ModeKind.Demolish:
                    st.Ghost.Hide();
                    Preview.Clear();
                    if (_hasCell && TryDemolishTarget(_cellX, _cellY, out StructureRow target))
                        Demolish.Show(target, s.DemolishRefused(target.Type, target.State, target.Amount));
                    else
                        Demolish.Hide();
                    break;
                default:
                    HideAll();
                    break;
            }
        }

        void ShowGhost(RulesClient s, GameMode mode)
        {
            if (!_hasCell) { State.Ghost.Hide(); return; }
            GhostAnswer verdict = s.Ghost(mode.StructureType, _cellX, _cellY, mode.Rot,
                mode.HasExitFor ? mode.ExitFor : 0);
            State.Ghost.Show(mode.StructureType, _cellX, _cellY, mode.Rot, verdict,
                mode.ExitFor);
        }

        void HideAll()
        {
            State.Ghost.Hide();
            Preview.Clear();
            Demolish.Hide();
        }

        /// <summary>Belt-family drag (Belt, Splice, Underground, Wall): anchor + sticky
        /// axis; the end of the path follows the pointer.</summary>
        sealed class BeltDragState : IGameDrag
        {
            readonly BuildTool _tool;
            public int AnchorX, AnchorY;

            /// <summary>Rotates a single still preview.</summary>
            public int SingleRot;

            public int Type;
            public int FirstAxis;
            /// <summary>
            /// -1 means no end turn has been applied; Begin resets it.
            /// </summary>
            public int EndRot = -1; // Space over a drag: the whole path's end
            public BeltDragState(BuildTool tool) { _tool = tool; }
            public bool Active { get; private set; }

            public void Begin(int x, int y, int rot, int type)
            {
                Active = true;
                AnchorX = x;
                AnchorY = y;
                SingleRot = rot;
                Type = type;
                FirstAxis = 0;
                EndRot = -1;
                _tool._dragVersion++;
            }

            public void End()
            {
                // End is idempotent; Abandon is the same call, since nothing was sent and only the
                // preview needs clearing.
                if (!Active) return;
                Active = false;
                _tool.Preview.Clear();
                _tool._dragVersion++;
            }

            public void Abandon() { End(); }

            public bool TryRotate()
            {
                return Active && _tool.RotateBelt();
            }
        }

        /// <summary>Shift+drag structure row (everything but the attach mode).</summary>
        sealed class RowDragState : IGameDrag
        {
            readonly BuildTool _tool;
            public int AnchorX, AnchorY;
            public int Type;
            public int Rot;
            public RowDragState(BuildTool tool) { _tool = tool; }
            public bool Active { get; private set; }

            public void Begin(int x, int y, int type, int rot)
            {
                Active = true;
                AnchorX = x;
                AnchorY = y;
                Type = type;
                Rot = rot;
                _tool._dragVersion++;
            }

            public void End()
            {
                if (!Active) return;
                Active = false;
                _tool.Preview.Clear();
                _tool._dragVersion++;
            }

            public void Abandon() { End(); }

            /// <summary>
            /// Space is never claimed during a row drag.
            /// </summary>
            public bool TryRotate() { return false; } // structure row: rotation-free
        }
    }
}
