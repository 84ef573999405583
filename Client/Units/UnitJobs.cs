/*
 * Holds the process-wide rig pools and the ground height table as static fields, and routes unit,
 * walker and foundry lifecycle calls to them. Init creates the pools once. SyncGround rebuilds the
 * terrain table when the world's map or height function changes. Shutdown disposes the native
 * memory and nulls the fields so Init can run again. For a state whose Slot is negative, calls
 * fall back to managed code or to that state's own fields instead of a pool.
 */
using System;
using Perimeter.Client;
using Unity.Collections;

namespace Perimeter.Client.Units
{
	/// <summary>리그 풀과 유닛 생명주기의 브리지. Shutdown이 풀의 네이티브 메모리를 회수한다.</summary>
	public static class UnitJobs
	{
		public static WalkerPool Walkers;
		public static FoundryPool Foundry;
		public static UnitPool Units;
		public static RigFill Fill;
		public static HeightGrid Ground;

		static MapInfo groundMap;
		static HeightSampler groundSampler;
		static bool groundBuilt;

		public static bool Ready => Walkers != null;

		public static void Init()
		{
			// Ready turns true as soon as Walkers exists, so a repeated Init keeps the existing
			// pools.
			if (Ready)
			{
				return;
			}
			Walkers = new WalkerPool(new WalkerTypeTable(WalkerSpecs.All.Values));
			// Starting at 1 gives the foundry table room for at least one part even when no spec
			// has parts; a null parts array counts as zero.
			int maxParts = 1;
			foreach (FoundrySpec spec in UnitRigData.AllFoundry)
			{
				maxParts = Math.Max(maxParts, spec.parts?.Length ?? 0);
			}
			Foundry = new FoundryPool(new FoundryTypeTable(maxParts));
			Units = new UnitPool();
			Fill = new RigFill();
		}

		public static void Shutdown()
		{
			// Each pool is disposed only if it exists. Clearing groundBuilt afterwards makes the
			// next SyncGround rebuild even for the same map and sampler.
			Fill?.Dispose();
			Walkers?.Dispose();
			Foundry?.Dispose();
			Units?.Dispose();
			Ground.Dispose();
			Fill = null;
			Walkers = null;
			Foundry = null;
			Units = null;
			groundBuilt = false;
			groundMap = null;
			groundSampler = null;
		}

		public static void Clear()
		{
			Walkers?.Clear();
			Foundry?.Clear();
			Units?.Clear();
		}

		/// <summary>코너 높이표를 지도나 지형 함수가 바뀔 때만 다시 만든다.</summary>
		public static void SyncGround()
		{
			// Delegate == compares target and method, so a new delegate wrapping the same method
			// on the same object still counts as unchanged and skips the rebuild.
			if (groundBuilt && ReferenceEquals(groundMap, World.Map) && groundSampler == World.HeightAt)
			{
				return;
			}
			Walkers?.Pending.Complete(); // 지면을 읽는 Job이 끝난 뒤에 손댄다
			Ground.Dispose();
			MapInfo map = World.Map;
			HeightSampler sampler = World.HeightAt;
			if (map != null && map.Size > 0)
			{
				// The lambda adapts the HeightSampler to the Func that Build expects; it captures
				// the same sampler that is recorded below as groundSampler.
				Ground = HeightGrid.Build(map.Size, (x, y) => sampler(x, y), Allocator.Persistent);
			}
			else
			{
				// With no map or a zero-size map, Size stays 0, so Surface returns 0 without
				// reading Heights. The single-element array keeps Heights created, so it can be
				// handed to jobs and disposed like a built grid.
				Ground = new HeightGrid { Heights = new NativeArray<float>(1, Allocator.Persistent, NativeArrayOptions.UninitializedMemory) };
			}
			groundMap = map;
			groundSampler = sampler;
			groundBuilt = true;
		}

		/// <summary>워커 상태를 만들고 풀 슬롯을 잡는다. 유형이 등록되지 않았으면 null.</summary>
		public static WalkerState CreateWalker(int id, WalkerLayout layout, float x, float groundY, float z, float yaw, float fade)
		{
			int typeIndex = Walkers.Table.IndexOf(layout.Spec.type);
			if (typeIndex < 0)
			{
				return null; // 등록되지 않은 유형
			}
			WalkerSpec spec = layout.Spec;
			var state = new WalkerState
			{
				Id = id, Layout = layout, Spec = spec, X = x, Z = z, Yaw = yaw, Fade = fade, GroundY = groundY,
				TubesLoaded = new bool[spec.rackSeats.Length], TubeRise = new float[spec.rackSeats.Length],
			};
			// A new walker starts with every rack tube loaded and fully raised.
			for (int i = 0; i < state.TubesLoaded.Length; i++)
			{
				state.TubesLoaded[i] = true;
				state.TubeRise[i] = 1f;
			}
			// HeightGrid is a struct, so the pool receives a copy that shares the same native
			// height array.
			state.Slot = Walkers.Create(typeIndex, x, groundY, z, yaw, fade, Ground);
			return state;
		}

		/// <summary>워커를 새 자리에 놓는다 — 이전 숨김 여부를 풀에 넘기고 숨김을 푼다.</summary>
		public static void PlaceWalker(WalkerState w, float x, float groundY, float z, float yaw, float fade)
		{
			w.X = x;
			w.Z = z;
			w.Yaw = yaw;
			w.GroundY = groundY;
			w.Fade = fade;
			// Hidden is read before it is cleared, so the pool learns whether the walker was
			// hidden before this placement.
			bool hidden = w.Hidden;
			w.Hidden = false;
			Walkers.Place(w.Slot, x, groundY, z, yaw, fade, hidden, Ground);
		}

		/// <summary>컬링에서 되살린 워커.</summary>
		public static void UncullWalker(WalkerState w)
		{
			w.Culled = false;
			Walkers.Uncull(w.Slot, Ground);
		}

		public static void AimWalker(WalkerState w, float worldX, float worldZ)
		{
			if (w.Slot >= 0)
			{
				Walkers.AimAt(w.Slot, worldX, worldZ);
			}
			else
			{
				WalkerGait.AimAt(w, worldX, worldZ); // 슬롯 없는 워커는 관리 쪽에서 조준한다
			}
		}

		public static void WalkerRecoil(WalkerState w)
		{
			if (w.Slot >= 0)
			{
				Walkers.NoteRecoil(w.Slot);
				return;
			}
			WalkerGait.NoteRecoil(w);
		}

		public static void WalkerGatlingShot(WalkerState w)
		{
			if (w.Slot >= 0)
			{
				Walkers.NoteGatlingShot(w.Slot);
				return;
			}
			WalkerGait.NoteGatlingShot(w);
		}

		/// <summary>
		/// Pooled walkers report the body height stored in the pool's core; walkers without a slot
		/// report their managed field.
		/// </summary>
		public static float WalkerBodyY(WalkerState w) => w.Slot >= 0 ? Walkers.Cores[w.Slot].BodyWorldY : w.BodyWorldY;

		public static void AttachFoundry(FoundryState p)
		{
			// IndexOf may add to the type lists the running foundry job reads, so the job finishes first.
			Foundry.Pending.Complete();
			int typeIndex = Foundry.Table.IndexOf(p.Model);
			// An unknown model leaves Slot at -1, so later calls such as FoundryHasSample use the
			// managed state instead of the pool.
			p.Slot = typeIndex < 0 ? -1 : Foundry.Create(typeIndex, p.Id);
		}

		public static bool FoundryHasSample(FoundryState p) => p.Slot < 0 ? p.HasSample : Foundry.HasSample(p.Slot);

		public static void FreeWalker(WalkerState w)
		{
			// Accepts a null state, an unpooled state and a pool that has already been shut down.
			// Slot is reset to -1 in every case, so a second call frees nothing.
			if (w != null && w.Slot >= 0 && Walkers != null)
			{
				Walkers.Free(w.Slot);
			}
			if (w != null)
			{
				w.Slot = -1;
			}
		}

		public static void FreeFoundry(FoundryState p)
		{
			if (p != null && p.Slot >= 0 && Foundry != null)
			{
				Foundry.Free(p.Slot);
			}
			if (p != null)
			{
				p.Slot = -1;
			}
		}

		public static void AttachUnit(UnitState u)
		{
			// On success, UnitPool.Create writes the slot into u.Slot itself.
			Units?.Create(u);
		}

		public static void FreeUnit(UnitState u)
		{
			if (u != null && u.Slot >= 0 && Units != null)
			{
				Units.Free(u.Slot);
			}
			if (u != null)
			{
				u.Slot = -1;
			}
		}

		public static void UnitFired(UnitState u)
		{
			if (u.Slot >= 0 && Units != null)
			{
				Units.NoteFired(u.Slot);
			}
			else
			{
				u.SinceShot = 0f; // 슬롯 없는 유닛은 발사 시각만 되돌린다
			}
		}

		/// <summary>풀마다 걸린 Job을 끝낸다.</summary>
		public static void CompleteSteps()
		{
			// Waits for every scheduled job of each existing pool, after which their native arrays
			// can be read or replaced.
			Walkers?.Pending.Complete();
			Foundry?.Pending.Complete();
			Units?.Pending.Complete();
		}
	}
}
