/*
 * Turns pooled rig state into per-part instance data. UnitPool keeps every unit's rig transients
 * in slot-major native arrays. UnitStepJob advances one unit per index through suspension, hover,
 * turret and aim solving, joints and lamps, and writes X-mirrored world matrices and lit flags.
 * RigFill copies part matrices into per-pool instance runs: each frame it runs Begin, one Add per
 * rig into a FillBatch, Reserve against an IInstanceSink, and Schedule of a RigFillJob. That job
 * writes each part at its rank inside its lane's block. QuatMath holds the quaternion helpers the
 * aim solver uses.
 */
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace Perimeter.Client.Units
{
	/// <summary>리그 유형 하나의 파츠 레인과 변이 슬롯 색인.</summary>
	public sealed class FillType
	{
		/// <summary>
		/// Each lane is one (part, model pool) pair, so a part drawn with several pools gets
		/// several lanes that share its Slot.
		/// </summary>
		public struct Lane
		{
			public int Slot;         // 파츠 번호
			public ModelPool Pool;   // 파츠의 ModelPool
			public Affine Offset;    // 파츠 오프셋
			/// <summary>
			/// When Identity is set, the fill job uses the part matrix as is and skips the multiply
			/// by Offset.
			/// </summary>
			public bool Identity;
		}

		public readonly Lane[] Lanes;
		public readonly int[] VarIndex;       // 슬롯 → 변이 색인(정적은 -1)
		public readonly int[] VarSlots;       // 변이 슬롯(파츠 번호) 목록
		/// <summary>
		/// Items, LaneStart, VarVisible and Frame are per-frame counters that RigFill resets on the
		/// type's first use in a frame. Frame starts at -1, so the first use in any frame always
		/// resets them.
		/// </summary>
		internal int Items;
		internal int LaneStart;
		internal readonly int[] VarVisible;   // 이번 프레임의 변이별 visible 건수 — Add마다 rank가 여기서 나온다
		internal int Frame = -1;

		/// <summary>
		/// pieces and variable are parallel arrays indexed by part number. A null piece yields no
		/// lanes but still receives a variable index if it is flagged. Example: variable = {false,
		/// true, true} gives VarIndex {-1, 0, 1} and VarSlots {1, 2}.
		/// </summary>
		public FillType(DrawPiece[] pieces, bool[] variable)
		{
			var lanes = new List<Lane>();
			var varSlots = new List<int>();
			VarIndex = new int[pieces.Length];
			for (int i = 0; i < pieces.Length; i++)
			{
				VarIndex[i] = -1;
				if (variable[i])
				{
					VarIndex[i] = varSlots.Count;
					varSlots.Add(i);
				}
				DrawPiece p = pieces[i];
				if (p == null)
				{
					continue;
				}
				for (int k = 0; k < p.Pools.Length; k++)
				{
					lanes.Add(new Lane { Slot = i, Pool = p.Pools[k], Offset = Affine.From(in p.Offsets[k]), Identity = p.Identity[k] });
				}
			}
			Lanes = lanes.ToArray();
			VarSlots = varSlots.ToArray();
			VarVisible = new int[VarSlots.Length];
		}
	}

	/// <summary>한 프레임의 리그 묶음 — Clear로 비워 재사용한다.</summary>
	public sealed class FillBatch : System.IDisposable
	{
		/// <summary>
		/// Each Add appends one FillItem. Ranks gets one entry per variable slot of that item:
		/// either a visible rank or -1.
		/// </summary>
		public NativeList<FillItem> Items = new NativeList<FillItem>(256, Allocator.Persistent);
		public NativeList<int> Ranks = new NativeList<int>(256, Allocator.Persistent);
		public NativeList<Affine> Parts = new NativeList<Affine>(64, Allocator.Persistent);
		public NativeList<bool> Lit = new NativeList<bool>(64, Allocator.Persistent);   // 파츠별 점등 여부

		public FillBatch() => NativeOwners.Register(this);

		/// <summary>
		/// Clear empties the lists but keeps their allocated capacity for the next frame.
		/// </summary>
		public void Clear() { Items.Clear(); Ranks.Clear(); Parts.Clear(); Lit.Clear(); }
		public void Dispose()
		{
			if (Items.IsCreated) Items.Dispose();
			if (Ranks.IsCreated) Ranks.Dispose();
			if (Parts.IsCreated) Parts.Dispose();
			if (Lit.IsCreated) Lit.Dispose();
			NativeOwners.Unregister(this);
		}
	}

	/// <summary>리그 파츠 행렬을 인스턴스 버퍼에 채운다 — 파츠마다 visible 건수가 다르니 변이 파츠는 rank를 따로 센다.</summary>
	public sealed class RigFill : System.IDisposable
	{
		/// <summary>
		/// Incremented by Begin and compared with FillType.Frame to detect each type's first use in
		/// the current frame.
		/// </summary>
		int frame;
		JobHandle pending;
		/// <summary>
		/// Shared lane table for every type active this frame; Reserve fills in each entry's Dst
		/// pointer.
		/// </summary>
		NativeList<FillLane> lanes = new NativeList<FillLane>(1024, Allocator.Persistent);
		readonly List<FillType> active = new List<FillType>(64);
		/// <summary>
		/// These three arrays are indexed by ModelPool.id and grow on demand. Between calls, only
		/// the entries of pools listed in touched are non-zero.
		/// </summary>
		int[] poolTotal = new int[256];
		int[] poolCursor = new int[256];
		nint[] poolPtr = new nint[256];
		readonly List<ModelPool> touched = new List<ModelPool>(256);

		/// <summary>마지막으로 채운 인스턴스 수.</summary>
		public int LastInstances { get; private set; }

		public RigFill() => NativeOwners.Register(this);

		/// <summary>
		/// pending must complete first: the running fill jobs read lanes, and lanes is cleared
		/// below.
		/// </summary>
		public void Begin()
		{
			pending.Complete();
			pending = default(JobHandle);
			frame++;
			active.Clear();
			lanes.Clear();
		}

		FillItem NewItem(FillType type, int partsBase, float4 owner, float4 lit, float4 dark, FillBatch batch)
		{
			// On a type's first item this frame, its lanes are copied into the shared table once.
			// Later items of the same type reuse that range through LaneStart.
			if (type.Frame != frame)
			{
				type.Frame = frame;
				type.Items = 0;
				System.Array.Clear(type.VarVisible, 0, type.VarVisible.Length);
				type.LaneStart = lanes.Length;
				for (int i = 0; i < type.Lanes.Length; i++)
				{
					FillType.Lane lane = type.Lanes[i];
					lanes.Add(new FillLane { Slot = lane.Slot, VarIndex = type.VarIndex[lane.Slot], Identity = lane.Identity, Offset = lane.Offset });
				}
				active.Add(type);
			}
			// Rank counts the type's items this frame (0, 1, 2…) and places the item inside each
			// static lane's block. RankBase is read before Add appends this item's variable ranks,
			// so those ranks sit at Ranks[RankBase + varIndex].
			return new FillItem
			{
				PartsBase = partsBase, LaneStart = type.LaneStart, LaneCount = type.Lanes.Length,
				Rank = type.Items++, RankBase = batch.Ranks.Length,
				Owner = owner, Lit = lit, Dark = dark,
			};
		}

		/// <summary>visible은 partsBase부터 파츠 순으로 — 변이 파츠의 rank를 여기서 미리 센다.</summary>
		public void Add(FillBatch batch, FillType type, int partsBase, NativeArray<bool> visible, float4 owner, float4 lit, float4 dark)
		{
			FillItem item = NewItem(type, partsBase, owner, lit, dark, batch);
			int[] varSlots = type.VarSlots;
			for (int k = 0; k < varSlots.Length; k++)
			{
				// A visible variable part takes the next index of its counter; a hidden one gets
				// -1, which the job skips. If three items show slot k only on the first and third,
				// the ranks are 0, -1, 1 and VarVisible[k] ends at 2.
				batch.Ranks.Add(visible[partsBase + varSlots[k]] ? type.VarVisible[k]++ : -1);
			}
			batch.Items.Add(item);
		}

		// 관리 bool[] 판본 — visible은 파츠 번호로 바로 색인한다
		public void Add(FillBatch batch, FillType type, int partsBase, bool[] visible, float4 owner, float4 lit, float4 dark)
		{
			FillItem item = NewItem(type, partsBase, owner, lit, dark, batch);
			int[] varSlots = type.VarSlots;
			for (int k = 0; k < varSlots.Length; k++)
			{
				batch.Ranks.Add(visible[varSlots[k]] ? type.VarVisible[k]++ : -1);
			}
			batch.Items.Add(item);
		}

		/// <summary>
		/// Number of instances a lane needs this frame: one per item for a static part, one per
		/// visible item for a variable part.
		/// </summary>
		static int Block(FillType type, int lane)
		{
			int v = type.VarIndex[type.Lanes[lane].Slot];
			return v < 0 ? type.Items : type.VarVisible[v]; // 정적 파츠는 아이템 수만큼
		}

		/// <summary>
		/// After every Add of the frame: sums each pool's blocks over the active types' lanes,
		/// reserves one run per pool from the sink, and points every lane at its block of that run.
		/// </summary>
		public unsafe void Reserve(IInstanceSink sink)
		{
			// Resets only the pools the previous call used, which keeps every other entry at zero
			// without sweeping the whole array.
			for (int t = 0; t < touched.Count; t++)
			{
				int id = touched[t].id;
				poolTotal[id] = 0; poolCursor[id] = 0; poolPtr[id] = 0;
			}
			touched.Clear();
			foreach (FillType type in active)
			{
				for (int l = 0; l < type.Lanes.Length; l++)
				{
					int n = Block(type, l);
					if (n == 0) continue;
					ModelPool pool = type.Lanes[l].Pool;
					if (pool.id >= poolTotal.Length) GrowPools(pool.id + 1);
					// A zero total marks the pool's first contribution in this call. n is positive
					// here, so each pool enters touched exactly once.
					if (poolTotal[pool.id] == 0) touched.Add(pool);
					poolTotal[pool.id] += n;
				}
			}
			int total = 0;
			for (int t = 0; t < touched.Count; t++)
			{
				ModelPool pool = touched[t];
				// Each pool is reserved once, for its summed count. Example: a type with 3 items,
				// one static lane and one variable lane visible twice, both on the same pool,
				// reserves 5. The static lane starts at offset 0 and the variable lane at offset
				// 3.
				NativeArray<InstanceData> run = sink.Reserve(pool, poolTotal[pool.id]);
				poolPtr[pool.id] = (nint)Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.GetUnsafePtr(run);
				total += poolTotal[pool.id];
			}
			foreach (FillType type in active)
			{
				for (int l = 0; l < type.Lanes.Length; l++)
				{
					int at = type.LaneStart + l, n = Block(type, l);
					FillLane lane = lanes[at];
					// A null Dst makes the job skip the lane entirely.
					if (n == 0) lane.Dst = null;
					else
					{
						int id = type.Lanes[l].Pool.id;
						// Lanes take consecutive slices of their pool's run, in the same order the
						// summing loop used, so slices never overlap and the cursor ends exactly
						// at poolTotal.
						lane.Dst = (InstanceData*)poolPtr[id] + poolCursor[id];
						poolCursor[id] += n;
					}
					lanes[at] = lane;
				}
			}
			LastInstances = total;
		}

		public JobHandle Schedule(FillBatch batch, NativeArray<Affine> parts, NativeArray<bool> lit, bool useLit, JobHandle dependsOn)
		{
			var job = new RigFillJob
			{
				Parts = parts, Lit = lit, UseLit = useLit,
				Items = batch.Items.AsArray(), Lanes = lanes.AsArray(), Ranks = batch.Ranks.AsArray(),
			};
			// One job index per item, in batches of 16. The handle is merged into pending, so
			// Begin, Complete and Dispose wait for every fill scheduled since the last wait.
			JobHandle handle = job.Schedule(batch.Items.Length, 16, dependsOn);
			pending = JobHandle.CombineDependencies(pending, handle);
			return handle;
		}

		public void Complete()
		{
			pending.Complete();
			pending = default(JobHandle);
		}

		void GrowPools(int size)
		{
			// The arrays at least double, so frequent new pool ids cost few resizes.
			size = System.Math.Max(size, poolTotal.Length * 2);
			System.Array.Resize(ref poolTotal, size);
			System.Array.Resize(ref poolCursor, size);
			System.Array.Resize(ref poolPtr, size);
		}

		public void Dispose()
		{
			// The job is completed before the lane list it reads is disposed.
			pending.Complete();
			if (lanes.IsCreated) lanes.Dispose();
			NativeOwners.Unregister(this);
		}
	}

	[BurstCompile(FloatMode = FloatMode.Fast, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = true)]
	public struct RigFillJob : IJobParallelFor
	{
		[ReadOnly] public NativeArray<Affine> Parts;
		[ReadOnly] public NativeArray<bool> Lit;
		public bool UseLit;
		[ReadOnly] public NativeArray<FillItem> Items;
		[ReadOnly] public NativeArray<FillLane> Lanes;
		[ReadOnly] public NativeArray<int> Ranks;

		/// <summary>
		/// Within a lane, items of one type write distinct ranks, and separate lanes point at
		/// disjoint slices, so parallel indices never write the same instance.
		/// </summary>
		public unsafe void Execute(int i)
		{
			FillItem item = Items[i];
			int lanesEnd = item.LaneStart + item.LaneCount;
			for (int lane = item.LaneStart; lane < lanesEnd; lane++)
			{
				FillLane l = Lanes[lane];
				InstanceData* dst = l.Dst;
				if ((nint)dst == 0)
				{
					continue;
				}
				// A static lane uses the item's rank within its type; a variable lane looks up
				// this item's rank for that variable slot.
				int rank = l.VarIndex < 0 ? item.Rank : Ranks[item.RankBase + l.VarIndex];
				if (rank < 0)
				{
					continue; // 이번 프레임에 보이지 않는 파츠
				}
				// si indexes both Parts and Lit: PartsBase is the item's first entry and Slot is
				// the part number.
				int si = item.PartsBase + l.Slot;
				Affine m = Parts[si];
				if (!l.Identity)
				{
					// The offset is applied in the part's own frame, giving part·Offset.
					m = RigBurst.Mul(m, l.Offset);
				}
				InstanceData* d = dst + rank;
				d->r0 = new float4(m.m00, m.m01, m.m02, m.m03);
				d->r1 = new float4(m.m10, m.m11, m.m12, m.m13);
				d->r2 = new float4(m.m20, m.m21, m.m22, m.m23);
				d->owner = item.Owner;
				// With UseLit off, every part takes the Lit state.
				d->state = UseLit && !Lit[si] ? item.Dark : item.Lit;
			}
		}
	}
}

// Pooled unit rigs. Each unit's transients live in slot-major native arrays, and a
// burst job steps one unit per thread. Nothing here names a part kind or a role.

namespace Perimeter.Client.Units {
  public sealed class UnitPool : System.IDisposable {
    /// <summary>
    /// Each slot's Parts, Visible and Lit block holds the body at index 0 and then MaxParts part
    /// entries. Per-part arrays use MaxParts entries per slot. For slot 2, per-part data starts at
    /// 64 and its Parts block at 66.
    /// </summary>
    public const int MaxParts = 32;
    public const int Stride = MaxParts + 1;
    const int InitialSlots = 128;

    /// <summary>
    /// Flattened type table: a type's parts are PartSpecs[PartStart .. PartStart + PartCount).
    /// </summary>
    public NativeList<UnitTypeData> Types;
    public NativeList<UnitPartData> PartSpecs;
    public NativeArray<UnitCore> Cores;
    public NativeArray<float> JointAngles;
    public NativeArray<float> SpinAngles;
    public NativeArray<Quat> AimQuats;
    public NativeArray<Affine> Local;
    /// <summary>
    /// xyz is a world point; w is 1 when a mount target is set and 0 when it is absent.
    /// </summary>
    public NativeArray<float4> MountTargets;
    /// <summary>
    /// 0 lets the lamp gate decide, 1 forces the lamp on, and 2 forces it off.
    /// </summary>
    public NativeArray<byte> LitOverride;

    // What the presentation reads, slot-major, one extra entry per slot for the
    // body's own mirrored transform and its lit flag.
    public NativeArray<Affine> Parts;
    public NativeArray<bool> Visible;
    public NativeArray<bool> Lit;

    /// <summary>
    /// The slots the step job advances; Schedule takes whatever the list holds at that moment.
    /// </summary>
    public NativeList<int> StepList;
    public JobHandle Pending;

    readonly Dictionary<UnitRigModel, int> typeOf = new Dictionary<UnitRigModel, int>();
    readonly Stack<int> free = new Stack<int>(64);
    int capacity;     // slots in the arrays; `used`, not the length, counts the live ones
    int used;

    public UnitPool() {
      Types = new NativeList<UnitTypeData>(16, Allocator.Persistent);
      PartSpecs = new NativeList<UnitPartData>(256, Allocator.Persistent);
      StepList = new NativeList<int>(InitialSlots, Allocator.Persistent);
      Grow(InitialSlots);
      NativeOwners.Register(this);
    }

    public int TypeIndex(UnitRigModel model) {
      int i;
      if (typeOf.TryGetValue(model, out i)) return i;
      // A model with more than MaxParts parts is cached as -1, so it is rejected on later calls
      // without rebuilding anything.
      if (model.PartCount > MaxParts) { typeOf[model] = -1; return -1; }
      UnitRigSpec spec = model.Spec;
      i = Types.Length;
      Types.Add(new UnitTypeData {
        PartStart = PartSpecs.Length, PartCount = model.PartCount,
        YawPart = model.YawPart, PitchPart = model.PitchPart,
        PitchRestAxisX = model.PitchRestAxisX, GunGimbal = model.GunGimbal,
        HasJoint = model.HasJoint, HasAim = model.HasAim,
        TurretRate = model.TurretRate, Suspension = model.Suspension,
        YawOffset = spec.yawOffset, HoverBob = spec.hoverBob,
        HoverRoll = spec.hoverRoll, HoverPitch = spec.hoverPitch,
      });
      for (int p = 0; p < model.PartCount; p++) {
        UnitPartSpec ps = spec.parts[p];
        // Target is chosen by priority: a non-empty mount wins, then "build", then "gun",
        // otherwise Any. TargetIsGun is set from the target string alone, so it still holds when a
        // mount takes priority.
        PartSpecs.Add(new UnitPartData {
          Parent = ps.parent,
          Kind = model.Kind[p],
          Lamp = model.Lamp[p],
          Axis = model.Axis[p],
          Rest = Affine.From(model.Rest[p]),
          RestAngle = ps.rest,
          Rate = ps.rate,
          Travel = ps.travel,
          Min = ps.min,
          Max = ps.max,
          HasActivity = !string.IsNullOrEmpty(ps.activity),
          HasMin = ps.hasMin,
          HasMax = ps.hasMax,
          TargetIsGun = ps.target == "gun",
          HasRestDir = ps.hasRestDir,
          Target = !string.IsNullOrEmpty(ps.mount) ? JointTarget.Mount
                  : ps.target == "build" ? JointTarget.Build
                  : ps.target == "gun" ? JointTarget.Gun
                  : JointTarget.Any,
          SlideAxis = V(ps.slideAxis), Seat = V(ps.seat),
          AxisDir = V(ps.axisDir), RestDir = V(ps.restDir),
        });
      }
      typeOf[model] = i;
      return i;
    }

    static float3 V(UnityEngine.Vector3 v) { return new float3(v.x, v.y, v.z); }

    public int Create(UnitState u) {
      // Create may grow the arrays, and Grow disposes the arrays a scheduled job still holds, and
      // TypeIndex may add to the type lists the job reads, so the job must finish before any write.
      Pending.Complete();
      int ti = TypeIndex(u.Model);
      if (ti < 0) return -1;   // too many parts to pool

      int slot;
      // Freed slots are reused last-in first-out. Otherwise the next never-used slot is taken, and
      // capacity doubles when full (128, 256, 512…).
      if (free.Count > 0) slot = free.Pop();
      else {
        if (used == capacity) Grow(capacity * 2);
        slot = used++;
      }
      // A reused slot still holds the previous unit's values, so every per-part and presentation
      // entry of the slot is reset here.
      int pb = slot * MaxParts;
      for (int i = 0; i < MaxParts; i++) {
        JointAngles[pb + i] = 0f; SpinAngles[pb + i] = 0f;
        AimQuats[pb + i] = Quat.Identity; Local[pb + i] = default;
        MountTargets[pb + i] = default;
        LitOverride[pb + i] = 0;
      }
      int base_ = slot * Stride;
      for (int i = 0; i < Stride; i++) { Parts[base_ + i] = default; Visible[base_ + i] = false; Lit[base_ + i] = false; }
      // The remaining core fields start at default, so HasMotionSample is false and the first step
      // sees zero speed and acceleration.
      Cores[slot] = new UnitCore {
        TypeIndex = ti, Phase = u.Phase,
        BeamerYaw = u.BeamerYaw, BeamerPitch = u.BeamerPitch,
        SinceShot = u.SinceShot,
      };
      u.Slot = slot;
      SyncStates(u);
      return slot;
    }

    public void Free(int slot) {
      // A negative slot is ignored. Free only makes the slot available to Create; its array
      // entries keep their contents until Create resets them.
      if (slot < 0) return;
      Pending.Complete();
      free.Push(slot);
    }

    public void NoteFired(int slot) {
      // Cores holds structs, so the core is copied, changed and written back. Completing first
      // keeps the job's end-of-step write of Cores[slot] from overwriting the reset.
      Pending.Complete();
      UnitCore c = Cores[slot];
      c.SinceShot = 0f;
      Cores[slot] = c;
    }

    // Visibility from the rig, then the per-part lit overrides from the unit's states.
    void SyncStates(UnitState u) {
      UnitRig.RefreshVisibility(u);
      int b = u.Slot * Stride;
      for (int i = 0; i < u.PartVisible.Length; i++) Visible[b + i] = u.PartVisible[i];
      UnitPartSpec[] parts = u.Model.Spec.parts;
      int pb = u.Slot * MaxParts;
      for (int i = 0; i < u.Model.PartCount; i++) {
        string key = parts[i].stateKey;
        byte lit = 0;   // no state argument: the lamp's own rule
        PartState s;
        // A matching state with HasLit stores 1 for on or 2 for off. No key, no matching state or
        // no lit value leaves 0.
        if (!string.IsNullOrEmpty(key) && u.States.TryGetValue(key, out s) && s.HasLit)
          lit = (byte)(s.Lit ? 1 : 2);
        LitOverride[pb + i] = lit;
      }
    }

    /// <summary>
    /// The slot must already exist from Create. Cores and MountTargets are written directly without
    /// waiting on Pending, so this belongs between steps, before Schedule.
    /// </summary>
    public void Prepare(UnitState u) {
      int slot = u.Slot;
      if (u.StatesDirty) SyncStates(u);
      UnitCore c = Cores[slot];
      c.X = u.X; c.Z = u.Z; c.GroundY = u.GroundY; c.Yaw = u.Yaw;
      c.Deck = u.Deck; c.HasBuildTarget = u.HasBuildTarget; c.BuildTarget = V(u.BuildTarget);
      c.HasGunTarget = u.HasGunTarget; c.GunTarget = V(u.GunTarget);
      Cores[slot] = c;
      if (!u.Model.HasJoint) return;
      UnitPartSpec[] parts = u.Model.Spec.parts;
      int pb = slot * MaxParts;
      for (int i = 0; i < u.Model.PartCount; i++) {
        string mount = parts[i].mount;
        if (u.Model.Kind[i] != DriveKind.Joint || string.IsNullOrEmpty(mount)) continue;
        // A mount missing from u.MountTargets gets w = 0. The job reads that as no target, and the
        // joint swings back to zero.
        MountTargets[pb + i] = u.MountTargets.TryGetValue(mount, out UnityEngine.Vector3 w)
            ? new float4(w.x, w.y, w.z, 1f) : default;
      }
    }

    public void Clear() {
      Pending.Complete();
      // The arrays keep their capacity. Every slot counts as unused again, and its contents are
      // reset when Create hands it out.
      used = 0; free.Clear();
      StepList.Clear();
    }

    public JobHandle Schedule(float dt, float elapsed, JobHandle dependsOn) {
      Pending.Complete();
      // The previous step must finish before the next is scheduled, since both write the same slot
      // arrays. Eight indices go to each batch.
      Pending = MakeJob(dt, elapsed, StepList.AsArray())
          .Schedule(StepList.Length, 8, dependsOn);
      return Pending;
    }

    /// <summary>
    /// Builds the job over any slot list, not only StepList.
    /// </summary>
    public UnitStepJob MakeJob(float dt, float elapsed, NativeArray<int> slots) {
      return new UnitStepJob {
        Types = Types.AsArray(), PartSpecs = PartSpecs.AsArray(), Slots = slots,
        MountTargets = MountTargets, LitOverride = LitOverride,
        Dt = dt, Elapsed = elapsed,
        Cores = Cores, JointAngles = JointAngles, SpinAngles = SpinAngles,
        AimQuats = AimQuats, Local = Local,
        Parts = Parts, Lit = Lit,
      };
    }

    public void Dispose() {
      Pending.Complete();
      // Grow creates all slot arrays together, so Cores.IsCreated stands for all of them.
      if (Cores.IsCreated) {
        Cores.Dispose(); JointAngles.Dispose(); SpinAngles.Dispose(); AimQuats.Dispose();
        Local.Dispose(); MountTargets.Dispose(); LitOverride.Dispose();
        Parts.Dispose(); Visible.Dispose(); Lit.Dispose();
      }
      if (StepList.IsCreated) StepList.Dispose();
      if (Types.IsCreated) Types.Dispose();
      if (PartSpecs.IsCreated) PartSpecs.Dispose();
      typeOf.Clear();
      capacity = 0; used = 0; free.Clear();
      NativeOwners.Unregister(this);
    }

    void Grow(int slots) {
      Resize(ref Cores, slots);
      Resize(ref JointAngles, slots * MaxParts);
      Resize(ref SpinAngles, slots * MaxParts);
      Resize(ref AimQuats, slots * MaxParts);
      Resize(ref Local, slots * MaxParts);
      Resize(ref MountTargets, slots * MaxParts);
      Resize(ref LitOverride, slots * MaxParts);
      Resize(ref Parts, slots * Stride);
      Resize(ref Visible, slots * Stride);
      Resize(ref Lit, slots * Stride);
      capacity = slots;
    }

    /// <summary>
    /// Copies as many elements as fit and disposes the old array, so any job still holding it must
    /// finish first; Create completes Pending before it can grow.
    /// </summary>
    static void Resize<T>(ref NativeArray<T> array, int length) where T : struct {
      var next = new NativeArray<T>(length, Allocator.Persistent);
      if (array.IsCreated) { NativeArray<T>.Copy(array, next, Math.Min(array.Length, length)); array.Dispose(); }
      array = next;
    }
  }

  // One chunk of units, start to finish. Determinism is the contract: the same
  // floats in the same order give the same machine on either side of the wire.
  [BurstCompile(FloatPrecision.Standard, FloatMode.Strict, CompileSynchronously = true)]
  public struct UnitStepJob : IJobParallelFor {
    [ReadOnly] public NativeArray<UnitTypeData> Types;
    [ReadOnly] public NativeArray<UnitPartData> PartSpecs;
    [ReadOnly] public NativeArray<int> Slots;
    [ReadOnly] public NativeArray<float4> MountTargets;
    [ReadOnly] public NativeArray<byte> LitOverride;
    public float Dt;
    public float Elapsed;

    // Written per slot: each unit touches only its own entries.
    [NativeDisableParallelForRestriction] public NativeArray<UnitCore> Cores;
    [NativeDisableParallelForRestriction] public NativeArray<float> JointAngles;
    [NativeDisableParallelForRestriction] public NativeArray<float> SpinAngles;
    [NativeDisableParallelForRestriction] public NativeArray<Quat> AimQuats;
    [NativeDisableParallelForRestriction] public NativeArray<Affine> Local;
    [NativeDisableParallelForRestriction] public NativeArray<Affine> Parts;
    [NativeDisableParallelForRestriction] public NativeArray<bool> Lit;

    /// <summary>
    /// d is wrapped into [-π, π] so the turn takes the short way, but the result itself is not
    /// wrapped. Example: current 3.0, target -3.0 gives d ≈ 0.283, and with maxStep 0.1 the result
    /// is 3.1.
    /// </summary>
    static float StepAngle(float current, float target, float maxStep) {
      float d = target - current;
      while (d > math.PI) d -= 2f * math.PI;
      while (d < -math.PI) d += 2f * math.PI;
      if (math.abs(d) <= maxStep) return target;
      return current + (d >= 0f ? 1f : -1f) * maxStep;
    }

    // Rise 0.05 s, fall 0.42 s.
    static float RecoilFraction(float t) {
      // After saturation t is +∞, which gives Max(0, -∞) = 0, so recoil is at rest.
      if (t < 0f) return 0f;
      if (t < UnitRig.RecoilKickS) return t / UnitRig.RecoilKickS;
      return RigBurst.Max(0f, 1f - (t - UnitRig.RecoilKickS) / UnitRig.RecoilReturnS);
    }

    static float3 Sub(float3 a, float3 b) { return new float3(a.x - b.x, a.y - b.y, a.z - b.z); }

    /// <summary>
    /// Works on a local copy u of the core and writes it back to Cores[slot] at the end. The order
    /// is fixed: suspension, hover, turret angles, aim parts, recoil age, part transforms, lamps,
    /// then presentation matrices.
    /// </summary>
    public void Execute(int k) {
      int slot = Slots[k];
      UnitCore u = Cores[slot];
      UnitTypeData t = Types[u.TypeIndex];
      float dt = Dt;
      int pb = slot * UnitPool.MaxParts;
      int base_ = slot * UnitPool.Stride;

      // ---- suspension ----------------------------------------------------------

      float speed = 0f, accel = 0f;
      // Speed is horizontal distance moved since the last step per second. Until the first sample
      // exists, speed and acceleration stay zero.
      if (u.HasMotionSample && dt > 0f) {
        float ddx = u.X - u.SampleX, ddz = u.Z - u.SampleZ;
        speed = RigBurst.Sqrt(ddx * ddx + ddz * ddz) / dt;
        accel = (speed - u.SampleSpeed) / dt;
      }
      // With positive Suspension, braking (negative accel) gives a positive pitch, clamped to
      // ±0.035. The smoothing factor 1 - e^(-7·dt) is about 0.11 at dt = 1/60, so the approach
      // depends on elapsed time rather than step count.
      float wanted = RigBurst.Clamp(-accel * t.Suspension * 0.12f, -0.035f, 0.035f);
      u.SuspensionPitch = RigBurst.Lerp(u.SuspensionPitch, wanted, 1f - RigBurst.Exp(-7f * dt));
      u.HasMotionSample = true;
      u.SampleX = u.X; u.SampleZ = u.Z; u.SampleSpeed = speed;

      // Phase shifts each unit's hover cycle so units sharing a type don't bob in lockstep.
      float now = Elapsed + u.Phase;
      float bob = t.HoverBob * RigBurst.Sin(now * UnitRig.BobRate);
      float roll = t.HoverRoll * RigBurst.Sin(now * UnitRig.RollRate);
      float pitch = t.HoverPitch * RigBurst.Sin(now * UnitRig.PitchRate + UnitRig.PitchPhase);

      // q = yaw·roll·pitch, so roll and pitch act in the yawed frame. Suspension pitch adds to
      // hover pitch. The body height adds bob and the deck offset to the ground.
      Quat q = RigBurst.Axis(1, u.Yaw + t.YawOffset);
      q = RigBurst.QMul(q, RigBurst.Axis(2, roll));
      q = RigBurst.QMul(q, RigBurst.Axis(0, pitch + u.SuspensionPitch));
      float3 pos = new float3(u.X, u.GroundY + bob + u.Deck, u.Z);
      Affine body = RigBurst.Compose(pos, q);

      // ---- turret --------------------------------------------------------------

      bool wants = u.HasBuildTarget || (u.HasGunTarget && (t.GunGimbal || t.HasJoint));
      // A build target always counts as wanted; a gun target counts only for a gimbal or jointed
      // type. tgt prefers the build target when both exist.
      float3 tgt = u.HasBuildTarget ? u.BuildTarget : u.GunTarget;

      if (t.YawPart >= 0 || t.PitchPart >= 0) {
        // Without a usable target the turret heads back to each part's rest angle; a type without
        // that part uses 0.
        float wantYaw = t.YawPart >= 0 ? PartSpecs[t.PartStart + t.YawPart].RestAngle : 0f;
        float wantPitch = t.PitchPart >= 0 ? PartSpecs[t.PartStart + t.PitchPart].RestAngle : 0f;
        if (wants && t.YawPart >= 0) {
          float3 seat = PartSpecs[t.PartStart + t.YawPart].Seat;
          Affine inv = RigBurst.InverseAffine(body);
          // The target is brought into body-local space and taken relative to the yaw part's seat.
          float3 l = Sub(RigBurst.MulPoint(inv, tgt), seat);
          if (RigBurst.LengthSq(l) > 1e-8f) {
            l = RigBurst.Normalized(l);
            if (t.PitchRestAxisX) {
              // the launcher's pattern: the hull's azimuthal arc, and elevation
              // straight off the lifted barrel.
              float lim = t.GunGimbal ? UnitRig.TurretArcHalfRad : math.PI;
              // Here yaw is measured from +X toward -Z and pitch is elevation, asin(y). In the
              // other branch yaw runs from +Z toward +X and pitch is the angle from +Y. Example l
              // = (0, 0, 1): this branch gives yaw -π/2 and pitch 0; the other gives yaw 0 and
              // pitch π/2.
              wantYaw = RigBurst.Clamp(RigBurst.Atan2(-l.z, l.x), -lim, lim);
              wantPitch = RigBurst.Asin(RigBurst.Clamp(l.y, -1f, 1f));
            } else { wantYaw = RigBurst.Atan2(l.x, l.z); wantPitch = RigBurst.Acos(RigBurst.Clamp(l.y, -1f, 1f)); }
          }
        }
        // Gimbal types slew at their own TurretRate, others at BeamerSlewRadPerS. Yaw and pitch
        // share the same step.
        float step = (t.GunGimbal ? t.TurretRate : UnitRig.BeamerSlewRadPerS) * dt;
        u.BeamerYaw = StepAngle(u.BeamerYaw, wantYaw, step);
        u.BeamerPitch = StepAngle(u.BeamerPitch, wantPitch, step);
      }

      // ---- the aim parts, off the body -----------------------------------------

      if (t.HasAim) SolveAimParts(in t, pb, body, wants, tgt, dt);

      // Recoil: the age counter, which saturates instead of wrapping.
      if (u.SinceShot != float.PositiveInfinity) {
        u.SinceShot += dt;
        // Once the age is +∞, RecoilFraction and the spin wake are 0 and the lamps no longer count
        // as firing.
        if (u.SinceShot > 2f) u.SinceShot = float.PositiveInfinity;
      }
      float jointStep = t.TurretRate * dt;

      // Parts run in index order. Local[parent] holds this step's value only when the parent's
      // index is below the part's; otherwise the previous step's value is read. A Parent of -1
      // hangs the part directly off the body.
      for (int i = 0; i < t.PartCount; i++) {
        UnitPartData p = PartSpecs[t.PartStart + i];
        Affine parent = p.Parent >= 0 ? Local[pb + p.Parent] : Affine.Identity;

        // Only a looping plate integrates; it wakes on a shot.
        if (p.Kind == DriveKind.Spin && p.HasActivity) {
          // wake stays 1 for 0.12 s after a shot, then falls linearly to 0 at 0.92 s: SinceShot
          // 0.52 gives 0.5. Rate is in turns per second, and % keeps the angle within one turn.
          float wake = RigBurst.Max(0f, 1f - RigBurst.Max(0f, u.SinceShot - 0.12f) / 0.8f);
          SpinAngles[pb + i] = (SpinAngles[pb + i]
              + dt * p.Rate * 2f * math.PI * wake) % (2f * math.PI);
        }

        if (p.Kind == DriveKind.Joint) {
          bool has;
          float3 d;
          switch (p.Target) {
            // w != 0 means Prepare stored a mount point for this part.
            case JointTarget.Mount: { float4 m = MountTargets[pb + i]; has = m.w != 0f; d = m.xyz; break; }
            case JointTarget.Build: has = u.HasBuildTarget; d = u.BuildTarget; break;
            case JointTarget.Gun: has = u.HasGunTarget; d = u.GunTarget; break;
            default: has = u.HasBuildTarget || u.HasGunTarget; d = u.HasBuildTarget ? u.BuildTarget : u.GunTarget; break;
          }
          float want = 0f;
          if (has) {
            // The target is taken into the frame of the joint's rest site, body·parent·Rest, so
            // the angle is measured from the joint's unrotated pose. Axis 1 turns from +Z toward
            // +X; other axes use atan2(-y, z).
            Affine world = RigBurst.Mul(body, parent);
            Affine site = RigBurst.Mul(world, p.Rest);
            Affine inv = RigBurst.InverseAffine(site);
            float3 l = RigBurst.MulPoint(inv, d);
            want = p.Axis == 1 ? RigBurst.Atan2(l.x, l.z) : RigBurst.Atan2(-l.y, l.z);
            // A gun-targeted yaw joint keeps to a quarter turn each way.
            float limit = (p.Axis == 1 && p.TargetIsGun) ? UnitRig.TurretArcHalfRad : math.PI;
            // HasMin and HasMax each replace the default limit on their own side.
            want = RigBurst.Clamp(want,
                p.HasMin ? p.Min : -limit, p.HasMax ? p.Max : limit);
          }
          // Without a target want stays 0, so the joint swings back to zero at TurretRate per
          // second.
          JointAngles[pb + i] = StepAngle(JointAngles[pb + i], want, jointStep);
        }

        Affine partLocal = PartLocal(in u, in p, pb + i);
        // Local is relative to the body: the parent's body-relative transform times this part's
        // own local transform.
        Local[pb + i] = RigBurst.Mul(parent, partLocal);
      }

      // Lamps: building, engines always, otherwise firing. The explicit state
      // overrides whatever the gate decided.
      bool firing = u.SinceShot <= UnitRig.MuzzleLitS;
      // The body's own lit entry is always on. Parts count as firing for MuzzleLitS seconds after
      // a shot.
      Lit[base_] = true;
      for (int i = 0; i < t.PartCount; i++) {
        LampGate g = PartSpecs[t.PartStart + i].Lamp;
        bool l = g == LampGate.Building ? u.HasBuildTarget
               : g == LampGate.Engines ? true
               : firing;
        byte litOverride = LitOverride[pb + i];
        if (litOverride != 0) l = litOverride == 1;
        Lit[base_ + 1 + i] = l;
      }

      // Parts receives X-mirrored world transforms: the body at base_, and part i at base_ + 1 +
      // i, matching the Stride layout.
      Affine mb = body;
      RigBurst.Mirror(ref mb);
      Parts[base_] = mb;
      for (int i = 0; i < t.PartCount; i++) {
        Affine world = RigBurst.Mul(body, Local[pb + i]);
        RigBurst.Mirror(ref world);
        Parts[base_ + 1 + i] = world;
      }
      // u is a copy, so nothing from this step persists without this write.
      Cores[slot] = u;
    }

    // Where one part sits relative to its parent, from its driver.
    Affine PartLocal(in UnitCore u, in UnitPartData p, int at) {
      switch (p.Kind) {
        case DriveKind.Yaw:
          // Yaw and pitch parts turn by the shared turret angle minus their rest angle, so at the
          // rest angle a part keeps its Rest pose.
          return RigBurst.Mul(p.Rest, RigBurst.Compose(float3.zero, RigBurst.Axis(1, u.BeamerYaw - p.RestAngle)));
        case DriveKind.Pitch:
          return RigBurst.Mul(p.Rest, RigBurst.Compose(float3.zero, RigBurst.Axis(p.Axis, u.BeamerPitch - p.RestAngle)));
        case DriveKind.Joint:
          return RigBurst.Mul(p.Rest, RigBurst.Compose(float3.zero, RigBurst.Axis(p.Axis, JointAngles[at])));
        case DriveKind.Aim:
          return RigBurst.Mul(p.Rest, RigBurst.Compose(float3.zero, AimQuats[at]));
        case DriveKind.Spin: {
          // A plate driven by a looping action integrates its own angle;
          // everything else turns off the elapsed clock.
          float angle = p.HasActivity ? SpinAngles[at] : (Elapsed + u.Phase) * p.Rate * math.PI * 2f;
          return RigBurst.Mul(p.Rest, RigBurst.Compose(float3.zero, RigBurst.Axis(p.Axis, angle)));
        }
        case DriveKind.Slide: {
          // Shifts Rest's translation along SlideAxis by Travel times the recoil fraction,
          // reaching full travel RecoilKickS after a shot.
          float f = RecoilFraction(u.SinceShot) * p.Travel;
          Affine lo = p.Rest;
          lo.m03 += p.SlideAxis.x * f; lo.m13 += p.SlideAxis.y * f; lo.m23 += p.SlideAxis.z * f;
          return lo;
        }
        default: return p.Rest;     // Static
      }
    }

    // The barrel points through the muzzle socket: rotate the driver until its
    // axis lies along seat->target, clamped to its turn rate.
    void SolveAimParts(in UnitTypeData t, int b, in Affine body, bool hasTarget, float3 target, float dt) {
      float3 tl = default;
      if (hasTarget) {
        Affine inv = RigBurst.InverseAffine(body);
        tl = RigBurst.MulPoint(inv, target);
      }
      // RotateTowards takes degrees, so the radian slew for this step is converted with 57.29578
      // (180/π).
      float maxStep = UnitRig.BeamerSlewRadPerS * dt * 57.29578f;
      for (int i = 0; i < t.PartCount; i++) {
        UnitPartData p = PartSpecs[t.PartStart + i];
        if (p.Kind != DriveKind.Aim) continue;
        float3 axis = p.AxisDir;
        // Without a target the axis turns toward RestDir if one is set; otherwise it turns toward
        // itself, which asks for no rotation.
        float3 dir = hasTarget ? Sub(tl, p.Seat)
            : (p.HasRestDir ? p.RestDir : axis);
        if (RigBurst.LengthSq(dir) < 1e-8f || RigBurst.LengthSq(axis) < 1e-8f) continue;
        Quat want = QuatMath.FromToRotation(RigBurst.Normalized(axis), RigBurst.Normalized(dir));
        AimQuats[b + i] = QuatMath.RotateTowards(AimQuats[b + i], want, maxStep);
      }
    }
  }

  // Quaternion recipes in Unity's exact formulas, kept on the rig's own
  // `struct Quat {x,y,z,w}`.
  public static class QuatMath {
    public static float Dot(in Quat a, in Quat b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

    public static Quat Normalize(in Quat q) {
      float m = RigBurst.Sqrt(Dot(q, q));
      // A near-zero magnitude returns identity instead of dividing by it.
      return m < 1e-30f ? Quat.Identity : new Quat(q.x / m, q.y / m, q.z / m, q.w / m);
    }

    // Unity Quaternion.FromToRotation.
    public static Quat FromToRotation(float3 from, float3 to) {
      float d = RigBurst.Dot(from, to);
      // For nearly opposite vectors the half-way formula breaks down, so this rotates 180° about
      // an axis perpendicular to from. That axis comes from crossing with X, or with Y when from
      // lies nearly along X. from and to are treated as unit vectors.
      if (d < -0.999999f) {
        float3 axis = RigBurst.Cross(new float3(1f, 0f, 0f), from);
        if (RigBurst.LengthSq(axis) < 1e-6f) axis = RigBurst.Cross(new float3(0f, 1f, 0f), from);
        axis = RigBurst.Normalized(axis);
        return new Quat(axis.x, axis.y, axis.z, 0f);
      }
      float3 c = RigBurst.Cross(from, to);
      // (from × to, 1 + dot) normalised is the rotation through the angle between the vectors.
      // From X to Y this gives (0, 0, 1, 1) normalised, which is 90° about Z.
      return Normalize(new Quat(c.x, c.y, c.z, 1f + d));
    }

    // Unity Quaternion.Angle, degrees.
    public static float Angle(in Quat a, in Quat b) {
      // The absolute value is taken because q and -q are the same rotation.
      float dot = RigBurst.Min(math.abs(Dot(a, b)), 1f);
      return dot > 0.999999f ? 0f : RigBurst.Acos(dot) * 2f * 57.29578f;
    }

    // Unity Quaternion.SlerpUnclamped.
    public static Quat SlerpUnclamped(in Quat a, in Quat b, float t) {
      float dot = Dot(a, b);
      Quat b2 = b;
      // Flipping b makes the interpolation take the shorter of the two arcs.
      if (dot < 0f) { dot = -dot; b2 = new Quat(-b.x, -b.y, -b.z, -b.w); }
      // When dot is 0.95 or more, a normalised linear blend is used, which avoids dividing by a
      // small sin(theta).
      if (dot < 0.95f) {
        float theta = RigBurst.Acos(dot);
        float inv = 1f / RigBurst.Sin(theta);
        float ka = RigBurst.Sin(theta * (1f - t)) * inv;
        float kb = RigBurst.Sin(theta * t) * inv;
        return new Quat(a.x * ka + b2.x * kb, a.y * ka + b2.y * kb,
            a.z * ka + b2.z * kb, a.w * ka + b2.w * kb);
      }
      return Normalize(new Quat(a.x + (b2.x - a.x) * t, a.y + (b2.y - a.y) * t,
          a.z + (b2.z - a.z) * t, a.w + (b2.w - a.w) * t));
    }

    // Unity Quaternion.RotateTowards.
    public static Quat RotateTowards(in Quat from, in Quat to, float maxDegreesDelta) {
      float angle = Angle(from, to);
      // t = min(1, maxDegreesDelta / angle), so the step never overshoots. Example: angle 30° with
      // a 6° limit gives t = 0.2.
      return angle == 0f ? to : SlerpUnclamped(from, to, RigBurst.Min(1f, maxDegreesDelta / angle));
    }
  }
}
