/*
 * Builds the instance data for belt items and laid belt pieces each frame, and writes both into
 * per-slot buffers of the shared instance store. Pieces are loaded through ClearPieces and
 * AddGroup. Each frame, Begin resets the claims, the extra crates and the segment list; Claim,
 * AddCrate and AddPieceSegment then describe the frame, and Schedule runs placement, counting and
 * writing. Decks (per-cell height planes) and tunnel mouths form a map that the placement job
 * reads to set each crate's height and tunnel shift. Methods that clear or resize buffers first
 * complete the pending write job, because that job reads these buffers.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>Places belt items from the message and the pieces that were laid into their
    /// instance blocks.</summary>
    public sealed class BeltFill : System.IDisposable
    {
        /// <summary>
        /// Groups holds two entries per shape, and a group index must stay below it, since the
        /// start and count arrays have exactly Groups slots.
        /// </summary>
        public const int Shapes = 15;
        public const int Groups = Shapes * 2;
        public const int ItemTypes = 64;

        /// <summary>
        /// Margin for frustum culling: a crate is dropped only when its position lies more than
        /// this distance behind one of the six planes.
        /// </summary>
        public const float ItemCullRadius = 9.5f;

        /// <summary>
        /// StackStep is the vertical spacing between stacked copies, scaled by the type's height
        /// share; FallbackHeight is the share used for types with no slot.
        /// </summary>
        public const float StackStep = 0.3f;
        public const float FallbackHeight = 0.3f;

        /// <summary>A segment is split so the write job has more than one batch per machine.</summary>
        private const int PieceChunk = 256;
        /// <summary>
        /// Number of parallel-for indices per batch in the write job, counting chunks and crates
        /// alike.
        /// </summary>
        private const int BatchSize = 8;

        /// <summary>
        /// Side of the square deck grid; cell (x, y) lives at index y * _mapSize + x.
        /// </summary>
        private readonly int _mapSize;

        /// <summary>
        /// _pieces, _owners and _tints are parallel lists indexed by piece; a group is the
        /// contiguous range that starts at _groupStart and has _groupCount entries.
        /// </summary>
        private NativeList<float4x4> _pieces;
        private NativeList<float4> _owners;
        private NativeList<float> _tints;
        private readonly int[] _groupStart = new int[Groups];
        private readonly int[] _groupCount = new int[Groups];

        private NativeList<float4> _input;
        /// <summary>
        /// Number of leading _input entries that come from the message; entries past it were added
        /// by AddCrate this frame.
        /// </summary>
        private int _messageItems;
        /// <summary>One slot per message item: anything but 0 was claimed and places nothing.</summary>
        private NativeList<byte> _claimed;
        private NativeList<Crate> _crates;

        /// <summary>
        /// Indices of crates whose cell had no deck. The placement job fills it, and the ground
        /// callback resolves them on the main thread.
        /// </summary>
        private NativeList<int> _missing;
        private NativeHashMap<long, Mouth> _mouths;
        /// <summary>
        /// Per-cell deck plane as (height at cell centre, slope along x, slope along z); a value is
        /// read only when the matching _hasDeck byte is nonzero, because the array starts
        /// uninitialized.
        /// </summary>
        private NativeArray<float3> _deck;
        private NativeArray<byte> _hasDeck;
        /// <summary>
        /// Cells whose _hasDeck flag is set, so ClearDecks resets just those cells instead of the
        /// whole grid.
        /// </summary>
        private NativeList<int> _deckSet;

        /// <summary>Which buffer a type's stacks go into.</summary>
        private NativeArray<int> _typeSlot;
        /// <summary>The share of <see cref="StackStep"/> each stack of a type takes.</summary>
        private NativeArray<float> _typeHeight;
        /// <summary>
        /// Frustum planes as (normal, distance), read only when Schedule is given planes.
        /// </summary>
        private NativeArray<float4> _planes;
        /// <summary>
        /// Handle of the last scheduled write job; Complete waits on it and resets it.
        /// </summary>
        private JobHandle _handle;

        public BeltFill(int mapSize)
        {
            _mapSize = mapSize;
            _pieces = new(4096, Allocator.Persistent);
            _owners = new NativeList<float4>(4096, Allocator.Persistent);
            _tints = new NativeList<float>(4096, Allocator.Persistent);
            _segments = new NativeList<Segment>(ItemTypes, Allocator.Persistent);
            _chunks = new NativeList<Chunk>(ItemTypes, Allocator.Persistent);
            _input = new NativeList<float4>(2048, Allocator.Persistent);
            _claimed = new NativeList<byte>(2048, Allocator.Persistent);
            _crates = new NativeList<Crate>(2048, Allocator.Persistent);
            _missing = new NativeList<int>(ItemTypes, Allocator.Persistent);
            _mouths = new NativeHashMap<long, Mouth>(ItemTypes, Allocator.Persistent);
            _deck = new NativeArray<float3>(mapSize * mapSize, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            _hasDeck = new NativeArray<byte>(mapSize * mapSize, Allocator.Persistent);
            _deckSet = new NativeList<int>(4096, Allocator.Persistent);
            _typeSlot = new NativeArray<int>(ItemTypes, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            // -1 marks a type with no slot, which sends its crates to the fallback slot.
            for (var i = 0; i < ItemTypes; i++) _typeSlot[i] = -1;
            _typeHeight = new NativeArray<float>(ItemTypes, Allocator.Persistent);
            _planes = new NativeArray<float4>(6, Allocator.Persistent);
            NativeOwners.Register(this);
        }

        public void Complete() { _handle.Complete(); _handle = default; }

        public void ClearPieces()
        {
            Complete();
            _pieces.Clear();
            _owners.Clear();
            _tints.Clear();
            System.Array.Clear(_groupStart, 0, Groups);
            System.Array.Clear(_groupCount, 0, Groups);
        }

        public void AddGroup(int group, List<Matrix4x4> matrices, List<Vector4> owners, List<float> tints)
        {
            Complete();
            // The group's pieces are appended after everything already added, so group ranges do
            // not overlap until ClearPieces empties the lists; owners and tints need at least
            // matrices.Count entries.
            _groupStart[group] = _pieces.Length;
            _groupCount[group] = matrices.Count;
            for (var i = 0; i < matrices.Count; i++)
            {
                var m = (float4x4)matrices[i]; _pieces.Add(in m);
                var o = (float4)owners[i]; _owners.Add(in o);
                var t = tints[i]; _tints.Add(in t);
            }
        }

        public int GroupCount(int group) => _groupCount[group];

        /// <summary>
        /// Turns each input item into a Crate. Message items are cell coordinates: they are centred
        /// by adding 0.5, and shifted and lowered when they sit in a tunnel mouth. Crates from
        /// AddCrate keep the position they were given. Claimed message items get Stack 0, which the
        /// later jobs skip. The base height comes from the deck plane under the crate, and crates
        /// with no deck are listed in Missing.
        /// </summary>
        [BurstCompile(CompileSynchronously = true, FloatMode = FloatMode.Fast)]
        private struct PlaceJob : IJob
        {
            [ReadOnly] public NativeArray<float4> Input;
            [ReadOnly] public NativeArray<byte> Claimed;
            public int MessageItems;
            [ReadOnly] public NativeHashMap<long, Mouth> Mouths;
            [ReadOnly] public NativeArray<float3> Deck;
            [ReadOnly] public NativeArray<byte> HasDeck;
            public int MapSize;
            public NativeArray<Crate> Crates;
            public NativeList<int> Missing;

            public void Execute()
            {
                // With no mouths every probe would fail, so drop and shift stay zero without any
                // lookups.
                var tunnels = !Mouths.IsEmpty;
                for (var i = 0; i < Input.Length; i++)
                {
                    var item = Input[i];
                    // A stack below 1 is raised to 1, so only a claim can zero a crate.
                    var crate = new Crate { Type = (int)item.z, Stack = math.max(1, (int)item.w) };
                    if (i < MessageItems)
                    {
                        if (Claimed[i] != 0) { crate.Stack = 0; Crates[i] = crate; continue; }
                        float shiftX = 0, shiftY = 0;
                        var drop = tunnels ? TunnelDropAt(item.x, item.y, ref shiftX, ref shiftY) : 0f;
                        crate.X = item.x + 0.5f + shiftX;
                        crate.Z = item.y + 0.5f + shiftY;
                        crate.Drop = drop;
                    }
                    else { crate.X = item.x; crate.Z = item.y; crate.Drop = 0; }
                    // The same 0.086 lift is added here and in the ground fallback.
                    if (DeckY(crate.X, crate.Z, out var y)) crate.BaseY = y + 0.086f + crate.Drop;
                    else { crate.BaseY = 0; Missing.Add(i); }
                    Crates[i] = crate;
                }
            }

            /// <summary>
            /// Tries the cells at the floor and ceiling of each coordinate, skipping the repeat
            /// when a coordinate is whole, and returns the drop of the first cell holding a mouth
            /// whose span contains the item. Ceiling cells matter for mouths facing -x or -y: with
            /// rot 2 at cell 4, an item at x 3.3 gives frac 4 - 3.3 = 0.7, while cell 3 gives a
            /// negative frac.
            /// </summary>
            private float TunnelDropAt(float rawX, float rawY, ref float shiftX, ref float shiftY)
            {
                var x0 = (int)math.floor(rawX);
                var y0 = (int)math.floor(rawY);
                var x1 = (int)math.ceil(rawX);
                var y1 = (int)math.ceil(rawY);
                float drop;
                if (Probe(x0, y0, rawX, rawY, out drop, ref shiftX, ref shiftY)) return drop;
                if (x1 != x0 && Probe(x1, y0, rawX, rawY, out drop, ref shiftX, ref shiftY)) return drop;
                if (y1 != y0 && Probe(x0, y1, rawX, rawY, out drop, ref shiftX, ref shiftY)) return drop;
                if (x1 != x0 && y1 != y0 && Probe(x1, y1, rawX, rawY, out drop, ref shiftX, ref shiftY)) return drop;
                return 0;
            }

            /// <summary>
            /// Rot 0..3 points along +x, +y, -x, -y, and frac is the item's distance into the cell
            /// along that direction, which must be in [0, 1). Example: rot 0, diving, straight,
            /// item at x 3.7 in cell 3 gives frac 0.7, clamped to 0.485, so the item moves back by
            /// 0.215 along x.
            /// </summary>
            private bool Probe(int cx, int cy, float rawX, float rawY, out float drop, ref float shiftX, ref float shiftY)
            {
                drop = 0;
                if (!Mouths.TryGetValue(Key(cx, cy), out var mouth)) return false;
                var dx = mouth.Rot == 0 ? 1 : mouth.Rot == 2 ? -1 : 0;
                var dy = mouth.Rot == 1 ? 1 : mouth.Rot == 3 ? -1 : 0;
                var frac = dx != 0 ? (rawX - cx) * dx : (rawY - cy) * dy;
                if (frac < 0 || frac >= 1) return false;
                var shift = BeltItemMath.TunnelItemFrac(mouth.Diving, mouth.Bent, frac) - frac;
                shiftX = dx * shift;
                shiftY = dy * shift;
                drop = BeltItemMath.TunnelItemDrop(mouth.Diving, mouth.Bent, frac);
                return true;
            }

            /// <summary>
            /// Evaluates the cell's plane at the point: with height 1, x slope 0.5 and wx 3.75 in
            /// cell 3, y = 1 + 0.5 * 0.25 = 1.125. Points outside the grid count as having no deck.
            /// </summary>
            private bool DeckY(float wx, float wz, out float y)
            {
                var cx = (int)math.floor(wx);
                var cz = (int)math.floor(wz);
                if (cx >= 0 && cz >= 0 && cx < MapSize && cz < MapSize)
                {
                    var i = cz * MapSize + cx;
                    if (HasDeck[i] != 0)
                    {
                        var d = Deck[i];
                        y = d.x + d.y * (wx - (cx + 0.5f)) + d.z * (wz - (cz + 0.5f));
                        return true;
                    }
                }
                y = 0;
                return false;
            }
        }

        /// <summary>
        /// Culls crates against the frustum and gives each visible one its slot, height share and
        /// destination offset. Offsets come from a running count per slot that starts after the
        /// pieces Schedule already counted. Within a slot, crates therefore take consecutive ranges
        /// in crate order, one instance per stacked item.
        /// </summary>
        [BurstCompile(CompileSynchronously = true, FloatMode = FloatMode.Fast)]
        private struct CountJob : IJob
        {
            public NativeArray<Crate> Crates;
            [ReadOnly] public NativeArray<float4> Planes;
            public bool Cull;
            [ReadOnly] public NativeArray<int> TypeSlot;
            [ReadOnly] public NativeArray<float> TypeHeight;
            public int FallbackSlot;
            public NativeArray<int> Counts;

            public unsafe void Execute()
            {
                var counts = (int*)Counts.GetUnsafePtr();
                for (var i = 0; i < Crates.Length; i++)
                {
                    var b = Crates[i];
                    if (b.Stack == 0) continue;
                    // Culling tests the negated X, the same x at which the write job places the
                    // instance; a culled crate gets Stack 0 so that it is not written.
                    if (Cull && !InView(new float3(-b.X, b.BaseY, b.Z))) { b.Stack = 0; Crates[i] = b; continue; }
                    // Types out of range or with no slot go to the fallback slot with
                    // FallbackHeight.
                    if (b.Type >= 0 && b.Type < ItemTypes && TypeSlot[b.Type] >= 0)
                    {
                        b.Slot = TypeSlot[b.Type];
                        b.Height = TypeHeight[b.Type];
                    }
                    else { b.Slot = FallbackSlot; b.Height = FallbackHeight; }
                    // Example: if the slot holds 10 pieces and an earlier crate of 3, this crate
                    // of stack 2 gets Dst 13 and the count becomes 15.
                    b.Dst = counts[b.Slot];
                    counts[b.Slot] += b.Stack;
                    Crates[i] = b;
                }
            }

            private bool InView(float3 mw)
            {
                for (var i = 0; i < 6; i++)
                {
                    var p = Planes[i];
                    if (p.x * mw.x + p.y * mw.y + p.z * mw.z + p.w < -ItemCullRadius) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Writes instance data in parallel. Indices below ChunkCount each copy one chunk of piece
        /// matrices into their segment's range, and the remaining indices each write one crate's
        /// stack into the range the count job gave it.
        /// </summary>
        [BurstCompile(CompileSynchronously = true, FloatMode = FloatMode.Fast)]
        private struct WriteJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<Segment> Segments;
            [ReadOnly] public NativeArray<Chunk> Chunks;
            [ReadOnly] public NativeArray<float4x4> Pieces;
            [ReadOnly] public NativeArray<float4> Owners;
            [ReadOnly] public NativeArray<float> Tints;
            [ReadOnly] public NativeArray<Crate> Crates;
            [ReadOnly] public NativeArray<long> Targets;
            public int ChunkCount;

            public unsafe void Execute(int index)
            {
                if (index < ChunkCount)
                {
                    var chunk = Chunks[index];
                    var seg = Segments[chunk.Segment];
                    // Targets holds one instance-buffer address per slot; the segment's block
                    // starts at its Dst, and each piece lands at its index within the segment.
                    var dst = (InstanceData*)Targets[seg.Slot] + seg.Dst;
                    for (var i = chunk.From; i < chunk.From + chunk.Count; i++)
                    {
                        var n = seg.Start + i;
                        // Local is multiplied on the right, so it acts in the piece's own frame;
                        // an identity local skips the multiply.
                        var m = seg.Identity ? Pieces[n] : math.mul(Pieces[n], seg.Local);
                        var owner = Owners[n];
                        // A piece's state carries its tint in w.
                        var state = new float4(0, 0, 1, Tints[n]);
                        Put(dst + i, in m, in owner, in state);
                    }
                    return;
                }
                var crate = Crates[index - ChunkCount];
                if (crate.Stack == 0) return;
                var target = (InstanceData*)Targets[crate.Slot] + crate.Dst;
                var white = new float4(1, 1, 1, 1);
                var flat = new float4(0, 0, 1, 0);
                // Crates get an unrotated transform at negated x, and each stacked copy rises by
                // StackStep * Height: with Height 0.5, the third copy (t = 2) sits 0.3 above
                // BaseY.
                var x = -crate.X;
                for (var t = 0; t < crate.Stack; t++)
                {
                    var d = target + t;
                    d->r0 = new float4(1, 0, 0, x);
                    d->r1 = new float4(0, 1, 0, crate.BaseY + t * StackStep * crate.Height);
                    d->r2 = new float4(0, 0, 1, crate.Z);
                    d->owner = white;
                    d->state = flat;
                }
            }

            /// <summary>
            /// Stores the first three rows of the column-major matrix, each row built from the four
            /// columns, so the translation lands in the rows' w components.
            /// </summary>
            private static unsafe void Put(InstanceData* d, in float4x4 m, in float4 owner, in float4 state)
            {
                d->r0 = new float4(m.c0.x, m.c1.x, m.c2.x, m.c3.x);
                d->r1 = new float4(m.c0.y, m.c1.y, m.c2.y, m.c3.y);
                d->r2 = new float4(m.c0.z, m.c1.z, m.c2.z, m.c3.z);
                d->owner = owner;
                d->state = state;
            }
        }

        /// <summary>
        /// The frame's fill: places the crates on their decks (ground height where a cell has no
        /// deck), counts every slot's pieces and crates, reserves the pools' instance space, and
        /// schedules the write job, registered as a writer of the shared instance store.
        /// </summary>
        public void Schedule(PoolSlots slots, Plane[] planes, int fallbackSlot,
            System.Func<float, float, float> ground, JobHandle? dependsOn)
        {
            Complete();
            // One crate per input entry, index for index, so claim slots and Missing indices refer
            // to the same positions.
            _crates.ResizeUninitialized(_input.Length);
            _missing.Clear();
            new PlaceJob
            {
                Input = _input.AsArray(), Claimed = _claimed.AsArray(), MessageItems = _messageItems,
                Mouths = _mouths, Deck = _deck, HasDeck = _hasDeck, MapSize = _mapSize,
                Crates = _crates.AsArray(), Missing = _missing,
            }.Schedule(dependsOn ?? default).Complete();
            for (var i = 0; i < _missing.Length; i++)
            {
                var c = _crates[_missing[i]];
                // Crates with no deck take the ground callback's height, with the same lift and
                // tunnel drop as crates placed on a deck.
                c.BaseY = ground(c.X, c.Z) + 0.086f + c.Drop;
                _crates[_missing[i]] = c;
            }
            // Null planes turn culling off; the old plane values remain but are not read.
            if (planes != null)
                for (var i = 0; i < 6; i++)
                    _planes[i] = new float4(planes[i].normal.x, planes[i].normal.y, planes[i].normal.z, planes[i].distance);

            // Piece segments take their slots' first ranges, in segment order; the crates follow.
            slots.ClearCounts();
            // The count job receives this same array and continues the per-slot totals from where
            // this loop leaves them.
            var counts = slots.Counts;
            for (var s = 0; s < _segments.Length; s++)
            {
                var seg = _segments[s];
                // Example: two segments of 100 and 50 pieces on slot 2 get Dst 0 and 100, which
                // leaves the count at 150 for crates.
                seg.Dst = counts[seg.Slot];
                counts[seg.Slot] += seg.Count;
                _segments[s] = seg;
            }
            new CountJob
            {
                Crates = _crates.AsArray(), Planes = _planes, Cull = planes != null,
                TypeSlot = _typeSlot, TypeHeight = _typeHeight, FallbackSlot = fallbackSlot, Counts = counts,
            }.Schedule().Complete();
            // Space is reserved only after both counts are final, so each slot covers its pieces
            // and its crates.
            slots.ReserveAll();
            var write = new WriteJob
            {
                Segments = _segments.AsArray(), Chunks = _chunks.AsArray(), Pieces = _pieces.AsArray(),
                Owners = _owners.AsArray(), Tints = _tints.AsArray(), Crates = _crates.AsArray(),
                Targets = slots.Targets, ChunkCount = _chunks.Length,
            };
            // One index per chunk, followed by one per crate, which matches how WriteJob splits
            // its index.
            _handle = write.Schedule(_chunks.Length + _crates.Length, BatchSize);
            InstanceStore.Shared.AddWriter(_handle);
        }

        public NativeArray<Crate> Crates => _crates.AsArray();

        /// <summary>
        /// No range check is made here, so type must be in [0, ItemTypes).
        /// </summary>
        public void SetType(int type, int slot, float height)
        {
            Complete();
            _typeSlot[type] = slot;
            _typeHeight[type] = height;
            _typeKnown[type] = true;
        }

        public bool TypeKnown(int type) => type >= 0 && type < ItemTypes && _typeKnown[type];
        private readonly bool[] _typeKnown = new bool[ItemTypes];

        /// <summary>The message as a flat array, four floats per item.</summary>
        public void SetMessage(float[] items, int count)
        {
            Complete();
            // count is a number of floats, and a trailing partial item is dropped; each item is x,
            // y, type, stack.
            var n = count / 4;
            _input.ResizeUninitialized(n);
            _claimed.ResizeUninitialized(n);
            unsafe
            {
                var p = (float4*)_input.GetUnsafePtr();
                for (var i = 0; i < n; i++)
                    p[i] = new float4(items[i * 4], items[i * 4 + 1], items[i * 4 + 2], items[i * 4 + 3]);
                if (n > 0) UnsafeUtility.MemClear(_claimed.GetUnsafePtr(), n);
            }
            _messageItems = n;
        }

        /// <summary>
        /// Cuts _input back to the message items, which drops last frame's AddCrate entries. It
        /// also clears every claim and empties the segments and chunks, so these must be rebuilt
        /// before Schedule.
        /// </summary>
        public void Begin() { Complete(); _input.ResizeUninitialized(_messageItems); unsafe { if (_messageItems > 0) UnsafeUtility.MemClear(_claimed.GetUnsafePtr(), _messageItems); } _segments.Clear(); _chunks.Clear(); }
        /// <summary>
        /// Indices outside the message are ignored; a claimed item places nothing this frame.
        /// </summary>
        public void Claim(int index) { if (index >= 0 && index < _messageItems) _claimed[index] = 1; }
        /// <summary>
        /// Extra crates keep their given position, with no half-cell offset and no tunnel handling.
        /// </summary>
        public void AddCrate(float x, float z, int type, int stack) => _input.Add(new float4(x, z, type, stack));

        public void ClearDecks()
        {
            Complete();
            unsafe
            {
                var h = (byte*)_hasDeck.GetUnsafePtr();
                // Only cells listed in _deckSet can be set, so resetting them clears the whole
                // grid; the stale plane values stay but are not read.
                for (var i = 0; i < _deckSet.Length; i++) h[_deckSet[i]] = 0;
            }
            _deckSet.Clear();
            _mouths.Clear();
        }

        public void SetDeck(int x, int y, float planeY, float dydx, float dydz)
        {
            if (x < 0 || y < 0 || x >= _mapSize || y >= _mapSize) return;
            var i = y * _mapSize + x;
            _deck[i] = new float3(planeY, dydx, dydz);
            // Out-of-range cells are ignored, and the flag check keeps each cell in _deckSet only
            // once, however often it is set.
            if (_hasDeck[i] == 0) { _hasDeck[i] = 1; _deckSet.Add(i); }
        }

        public void SetMouth(int x, int y, bool diving, bool bent, int rot)
        {
            // A later call for the same cell replaces the earlier mouth.
            _mouths[Key(x, y)] = new Mouth { Diving = diving, Bent = bent, Rot = rot };
        }

        /// <summary>
        /// x fills the upper 32 bits, and y is widened as unsigned so that a negative y does not
        /// overwrite them; Key(1, 2) is 2^32 + 2.
        /// </summary>
        public static long Key(int x, int y) => ((long)x << 32) | (uint)y;

        /// <summary>
        /// Type and Stack come from the input. The count job fills Slot, Height and Dst, and a
        /// Stack of 0 means nothing is drawn.
        /// </summary>
        public struct Crate
        {
            public float X, Z;
            public float Drop;
            public float BaseY;
            public int Type, Stack;
            public int Slot;
            public int Dst;
            public float Height;
        }

        public struct Mouth
        {
            public bool Diving, Bent;
            public int Rot;
        }

        /// <summary>
        /// A range of one group's pieces bound to a slot with an extra local transform; Dst is its
        /// offset within the slot, set in Schedule.
        /// </summary>
        private struct Segment
        {
            public int Start, Count;
            public int Slot;
            public int Dst;
            public bool Identity;
            public float4x4 Local;
        }

        /// <summary>A fixed-size slice of a segment.</summary>
        private struct Chunk { public int Segment, From, Count; }
        private NativeList<Segment> _segments;
        private NativeList<Chunk> _chunks;

        public void AddPieceSegment(int group, int slot, Matrix4x4 local)
        {
            var count = _groupCount[group];
            // Empty groups and negative slots add nothing.
            if (count == 0 || slot < 0) return;
            var idx = _segments.Length;
            _segments.Add(new Segment
            {
                Start = _groupStart[group], Count = count, Slot = slot,
                Identity = local == Matrix4x4.identity, Local = local,
            });
            // Example: 600 pieces give chunks at 0, 256 and 512, of sizes 256, 256 and 88.
            for (var from = 0; from < count; from += PieceChunk)
                _chunks.Add(new Chunk { Segment = idx, From = from, Count = math.min(PieceChunk, count - from) });
        }

        public void Dispose()
        {
            // A second Dispose returns here, because the lists are no longer created.
            if (!_pieces.IsCreated) return;
            Complete();
            _pieces.Dispose(); _owners.Dispose(); _tints.Dispose();
            _segments.Dispose(); _chunks.Dispose();
            _input.Dispose(); _claimed.Dispose(); _crates.Dispose(); _missing.Dispose(); _mouths.Dispose();
            _deck.Dispose(); _hasDeck.Dispose(); _deckSet.Dispose();
            _typeSlot.Dispose(); _typeHeight.Dispose();
            _planes.Dispose();
            NativeOwners.Unregister(this);
        }
    }
}
