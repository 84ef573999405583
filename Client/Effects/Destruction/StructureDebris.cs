/*
 * Launches short-lived box chunks from a destroyed structure's footprint and draws them through
 * one instanced DrawPool. Init marks every slot free, builds a white box mesh and registers the
 * pool. Burst fills slots with random launches. Update ages each live chunk, applies gravity and
 * at most one ground bounce per frame, then submits its matrix and colour. Burst and Update return
 * early until Init has set the pool, and again after Shutdown clears it.
 */
using UnityEngine;
using System;
using Perimeter.Client.Structures;

namespace Perimeter.Client.Effects.Destruction {
	public sealed class StructureDebris {
		public const int PoolSize = 48;
		const int ChunksSmall = 3, ChunksMedium = 5, ChunksLarge = 8;
		const float ChunkSize = 0.22f;
		const float ScaleMin = 0.55f, ScaleMax = 1.5f;
		const float SpeedMin = 4f, SpeedMax = 7f;
		// Elevation 40-70 degrees, in radians.
		const float ElevationMin = 40f * Mathf.Deg2Rad, ElevationMax = 70 * Mathf.Deg2Rad;
		const float SpinMax = 9f;
		const float Gravity = -11f;
		const float Restitution = 0.3f;
		const float SpinDamping = 0.45f;
		const float GroundFriction = 0.7f;
		const float LifeMin = 1.2f, LifeMax = 1.8f;
		const float SinkSeconds = 0.3f, SinkDepth = 0.35f;
		const float SpawnLift = 0.12f;

		static readonly uint[] HullTones = { 2698548u, 3422787u, 4278354u, 5134180u };

		readonly Chunk[] chunks = new Chunk[PoolSize];
		/// <summary>
		/// Number of slots with non-negative Age: Take raises it only when it hands out a free
		/// slot, and Update lowers it when a chunk expires.
		/// </summary>
		int live;
		DrawPool pool;
		Mesh cube;

		public int Live => live;

		public void Init() {
			for (int i = 0; i < PoolSize; i++) chunks[i].Age = -1;
			live = 0;
			cube = MaskedCube();
			pool = PoolRegistry.Add(new DrawPool("Debris chunks", cube, 0, StructureAssets.Kit, false, true, true));
		}

		public void Shutdown() { if (cube != null) DestructionSetting.Free(cube); cube = null; pool = null; }

		public void Clear() { for (int i = 0; i < PoolSize; i++) chunks[i].Age = -1; live = 0; }

		// The number of chunks follows the structure's death size class.
		public static int ChunkCount(int type) { switch (DeathPaths.StructureDeathClass(type)) { case 0: return ChunksSmall; case 1: return ChunksMedium; default: return ChunksLarge; } }

		/// <summary>
		/// Returns the first free slot. If all 48 are live it returns the one with the greatest Age
		/// and leaves live alone, since that slot stays in use.
		/// </summary>
		int Take() {
			int oldest = 0;
			for (int i = 0; i < PoolSize; i++) {
				if (chunks[i].Age < 0) { live++; return i; }
				if (chunks[i].Age > chunks[oldest].Age) oldest = i;
			}
			return oldest;
		}

		public void Burst(int type, int cellX, int cellY, int rot, Color owner) {
			if (pool == null) return;
			TypeInfo.Footprint(type, rot, out int w, out int d);
			Vector2 centre = TypeInfo.CentreOffset(type, rot);
			// This is the low edge of the footprint. With w = 3 and centre.x = 1.5, x0 = cellX +
			// 0.5, and each chunk's x is x0 plus Fx.Rand() times 3.
			float x0 = cellX + centre.x - (w - 1) * 0.5f, z0 = cellY + centre.y - (d - 1) * 0.5f;
			int count = ChunkCount(type);
			var tint = (Vector4)owner;
			for (int n = 0; n < count; n++) {
				ref var c = ref chunks[Take()];
				float cx = x0 + Fx.Rand() * w, cz = z0 + Fx.Rand() * d;
				float gy = GroundSurface.SurfaceHeight(cx, cz);
				float speed = Fx.Range(SpeedMin, SpeedMax), elevation = Fx.Range(ElevationMin, ElevationMax);
				float heading = Fx.Rand() * Mathf.PI * 2f;
				float horizontal = speed * Mathf.Cos(elevation);
				c.Age = 0;
				c.Life = Fx.Range(LifeMin, LifeMax);
				// Born a touch above the ground.
				c.Pos = Coords.WorldToUnity(cx, gy + SpawnLift, cz);
				// Speed 5 at 60 degrees gives 2.5 horizontally along the heading and about 4.33
				// upward.
				c.Vel = new Vector3(horizontal * Mathf.Cos(heading), speed * Mathf.Sin(elevation), horizontal * Mathf.Sin(heading));
				c.Rot = new Vector3(Fx.Rand(), Fx.Rand(), Fx.Rand()) * 360f;
				// Converted to degrees per second because Rot holds Euler degrees that Update
				// feeds to Quaternion.Euler.
				c.Spin = new Vector3(Fx.Range(-SpinMax, SpinMax), Fx.Range(-SpinMax, SpinMax), Fx.Range(-SpinMax, SpinMax)) * Mathf.Rad2Deg;
				// Randomised on all three axes.
				c.Scale = new Vector3(Fx.Range(ScaleMin, ScaleMax), Fx.Range(ScaleMin, ScaleMax), Fx.Range(ScaleMin, ScaleMax));
				c.GroundY = gy;
				// A hull tone or, one time in five, the owner's colour.
				int i = (int)(Fx.Rand() * (HullTones.Length + 1));
				c.Color = i < HullTones.Length ? (Vector4)Fx.ToColor(HullTones[i]).linear : tint;
			}
		}

		public void Update(float dt) {
			if (live == 0 || pool == null) return;
			var twice = new Vector4(0, 0, 1, 0);
			for (int i = 0; i < PoolSize; i++) {
				ref var c = ref chunks[i];
				if (c.Age < 0) continue;
				c.Age += dt;
				// An expired chunk frees its slot before any integration or drawing.
				if (c.Age >= c.Life) { c.Age = -1; live--; continue; }
				c.Vel.y += Gravity * dt;
				c.Pos += c.Vel * dt;
				c.Rot += c.Spin * dt;
				float floor = c.GroundY + 0.11f * c.Scale.y;   // half the chunk's scaled height
				// Only a chunk moving downward bounces. A Vel.y of -5 becomes 1.5 upward,
				// horizontal speed keeps 70% and spin keeps 45%.
				if (c.Pos.y < floor && c.Vel.y < 0) {
					c.Pos.y = floor;
					c.Vel.y = -c.Vel.y * Restitution;
					c.Vel.x *= GroundFriction;
					c.Vel.z *= GroundFriction;
					c.Spin *= SpinDamping;
				}
				// Sinks through the ground over the last 0.3 s rather than snapping away.
				float fade = Mathf.Max(0, (c.Age - (c.Life - SinkSeconds)) / SinkSeconds);
				var pos = c.Pos;
				pos.y -= fade * SinkDepth;
				var m = Matrix4x4.TRS(pos, Quaternion.Euler(c.Rot),
					c.Scale * (ChunkSize * (1 - fade)));
				pool.Add(ref m, ref c.Color, ref twice);
			}
		}

		// A copy of the box mesh with every vertex white, UV (1,1) and the second and
		// third UV sets cleared.
		static Mesh MaskedCube() {
			// Instantiate works on a copy, so the shared box from Meshes.Box keeps its own colours
			// and UVs.
			var cube = UnityEngine.Object.Instantiate(Meshes.Box());
			cube.name = "DebrisChunk";
			int n = cube.vertexCount;
			var colors = new Color[n];
			var noHull = new Vector2[n];
			for (int v = 0; v < n; v++) { colors[v] = Color.white; noHull[v] = new Vector2(1f, 1f); }
			cube.colors = colors;
			cube.uv = noHull;
			cube.uv2 = new Vector2[n];
			cube.uv3 = new Vector2[n];
			return cube;
		}

		struct Chunk {
			public float Age, Life;
			public Vector3 Pos, Vel, Rot, Spin;
			public Vector3 Scale;
			public float GroundY;
			public Vector4 Color;
		}
	}
}
