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
		public struct Lane
		{
			public int Slot;         // 파츠 번호
			public ModelPool Pool;   // 파츠의 ModelPool
			public Affine Offset;    // 파츠 오프셋
			/// <summary>
			/// When true, the job skips multiplying by Offset.
			/// </summary>
			public bool Identity;
		}

		public readonly Lane[] Lanes;
		/// <summary>
		/// VarIndex is assigned even for null pieces. Such slots get an index but no lanes.
		/// </summary>
		public readonly int[] VarIndex;       // 슬롯 → 변이 색인(정적은 -1)
		public readonly int[] VarSlots;       // 변이 슬롯(파츠 번호) 목록
		internal int Items;
		internal int LaneStart;
		/// <summary>
		/// Holds dense per-slot counters. Example: an item sequence visible/hidden/visible yields
		/// ranks 0, -1, 1 and a count of 2.
		/// </summary>
		internal readonly int[] VarVisible;   // 이번 프레임의 변이별 visible 건수 — Add마다 rank가 여기서 나온다
		/// <summary>
		/// -1 never equals the frame counter, so the first use always resets.
		/// </summary>
		internal int Frame = -1;

		public FillType(DrawPiece[] pieces, bool[] variable)
		{
			var lanes = new List<Lane>();
			var varSlots = new List<int>();
			VarIndex = new int[pieces.Length];
			// variable must be at least pieces.Length long. Offsets and Identity are parallel to
			// Pools.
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
		public NativeList<FillItem> Items = new NativeList<FillItem>(256, Allocator.Persistent);
		/// <summary>
		/// Each item owns VarSlots.Length consecutive entries, starting at its RankBase.
		/// </summary>
		public NativeList<int> Ranks = new NativeList<int>(256, Allocator.Persistent);
		public NativeList<Affine> Parts = new NativeList<Affine>(64, Allocator.Persistent);
		public NativeList<bool> Lit = new NativeList<bool>(64, Allocator.Persistent);   // 파츠별 점등 여부

		public FillBatch() => NativeOwners.Register(this);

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
		int frame;
		JobHandle pending;
		NativeList<FillLane> lanes = new NativeList<FillLane>(1024, Allocator.Persistent);
		readonly List<FillType> active = new List<FillType>(64);
		int[] poolTotal = new int[256];
		int[] poolCursor = new int[256];
		nint[] poolPtr = new nint[256];
		readonly List<ModelPool> touched = new List<ModelPool>(256);

		/// <summary>마지막으로 채운 인스턴스 수.</summary>
		public int LastInstances { get; private set; }

		public RigFill() => NativeOwners.Register(this);

		public void Begin()
		{
			// The previous job reads lanes, so it must finish before lanes is cleared.
			pending.Complete();
			pending = default(JobHandle);
			frame++;
			active.Clear();
			lanes.Clear();
		}

		FillItem NewItem(FillType type, int partsBase, float4 owner, float4 lit, float4 dark, FillBatch batch)
		{
			// On a type's first item in a frame, its counters are reset and its lanes are copied
			// once into the shared list. All items of that type share those lanes.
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
				// Here visible is indexed from partsBase. The bool[] overload indexes by slot
				// alone.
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
		/// Returns the instance count a lane needs: every item for static parts, and only visible
		/// items for variable parts.
		/// </summary>
		static int Block(FillType type, int lane)
		{
			int v = type.VarIndex[type.Lanes[lane].Slot];
			return v < 0 ? type.Items : type.VarVisible[v]; // 정적 파츠는 아이템 수만큼
		}

		public JobHandle Schedule(FillBatch batch, NativeArray<Affine> parts, NativeArray<bool> lit, bool useLit, JobHandle dependsOn)
		{
			var job = new RigFillJob
			{
				Parts = parts, Lit = lit, UseLit = useLit,
				Items = batch.Items.AsArray(), Lanes = lanes.AsArray(), Ranks = batch.Ranks.AsArray(),
			};
			// The job views batch lists and lanes through AsArray, so none may grow or be cleared
			// until pending completes.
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
			// Growth at least doubles: a request for 300 with 256 entries resizes to 512.
			size = System.Math.Max(size, poolTotal.Length * 2);
			System.Array.Resize(ref poolTotal, size);
			System.Array.Resize(ref poolCursor, size);
			System.Array.Resize(ref poolPtr, size);
		}

		public void Dispose()
		{
			// Completed first because the job reads lanes.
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

		public unsafe void Execute(int i)
		{
			FillItem item = Items[i];
			int lanesEnd = item.LaneStart + item.LaneCount;
			for (int lane = item.LaneStart; lane < lanesEnd; lane++)
			{
				FillLane l = Lanes[lane];
				InstanceData* dst = l.Dst;
				// Lanes with no destination buffer write nothing.
				if ((nint)dst == 0)
				{
					continue;
				}
				// Within one lane every rank is unique, so parallel items write distinct rows.
				int rank = l.VarIndex < 0 ? item.Rank : Ranks[item.RankBase + l.VarIndex];
				if (rank < 0)
				{
					continue; // 이번 프레임에 보이지 않는 파츠
				}
				int si = item.PartsBase + l.Slot;
				// Parts must hold a matrix for every slot from PartsBase onward.
				Affine m = Parts[si];
				if (!l.Identity)
				{
					m = RigBurst.Mul(m, l.Offset);
				}
				InstanceData* d = dst + rank;
				d->r0 = new float4(m.m00, m.m01, m.m02, m.m03);
				d->r1 = new float4(m.m10, m.m11, m.m12, m.m13);
				d->r2 = new float4(m.m20, m.m21, m.m22, m.m23);
				d->owner = item.Owner;
				// Lit is only read when UseLit is set.
				d->state = UseLit && !Lit[si] ? item.Dark : item.Lit;
			}
		}
	}
}
