/*
 * Breaks a destroyed walker into tumbling pieces of its model: one body piece and up to three per
 * leg. Init reads leg layouts from a JSON resource. For each type with a ModelLibrary model it
 * builds fixed-size pools, one DrawPool per submesh. Quality Off builds nothing, and below Full
 * only body and femur pools exist. Burst is limited to six per rolling second, timed by a clock
 * that Update advances. Launch fills one slot per piece, and Update moves, bounces, sinks and
 * submits each live chunk once per draw pool.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Perimeter.Client.Structures;

namespace Perimeter.Client.Effects.Destruction {
	public sealed class WalkerDebris {
		public const int PoolBody = 4;
		public const int PoolLeg = 16;
		public const int BurstsPerSecond = 6;
		const float BurstWindow = 1f;

		const float SpeedMin = 3f, SpeedMax = 6f;
		const float ElevationMin = 25f * Mathf.Deg2Rad, ElevationMax = 55 * Mathf.Deg2Rad;
		const float BodySpeedMin = 1.6f, BodySpeedMax = 3.2f;
		const float BodyElevationMin = 15f * Mathf.Deg2Rad, BodyElevationMax = 38 * Mathf.Deg2Rad;
		const float SpinMax = 11f;
		const float BodySpinMax = 6f;
		const float Gravity = -11f;
		const float Restitution = 0.3f;
		const float BodyRestitution = 0.25f;
		const float SpinDamping = 0.4f;
		const float GroundFriction = 0.65f;
		const float LifeMin = 0.9f, LifeMax = 1.4f;
		const float SinkSeconds = 0.3f, SinkDepth = 0.3f;
		const float GroundClearance = 0.04f;
		const float AzimuthJitter = 0.5f;                               // radians either side of the leg's azimuth
		const int LargeLegs = 4;

		readonly DestructionQuality quality;
		/// <summary>
		/// Keyed by walker type. It holds only rows that have legs and a model, and a later row
		/// with the same type replaces an earlier one.
		/// </summary>
		readonly Dictionary<int, TypePools> byType = new Dictionary<int, TypePools>();
		/// <summary>
		/// Holds every non-null pool of every type in build order; Update and Clear walk this list
		/// rather than byType.
		/// </summary>
		readonly List<Pool> all = new List<Pool>();
		/// <summary>
		/// Meshes built by Resting, handed to DestructionSetting.Free in Shutdown.
		/// </summary>
		readonly List<Mesh> meshes = new List<Mesh>();
		/// <summary>
		/// Clock times of accepted bursts still inside the one-second window, oldest first.
		/// </summary>
		readonly Queue<float> recent = new Queue<float>();
		/// <summary>
		/// Sum of the dt values passed to Update; only Allow reads it.
		/// </summary>
		float clock;
		public int Bursts;

		public WalkerDebris(DestructionQuality quality) => this.quality = quality;

		// A type sheds debris only when pools were built for it.
		public bool Sheds(int type) => byType.ContainsKey(type);

		public void Init() {
			if (quality == DestructionQuality.Off) return;
			var file = Resources.Load<TextAsset>("PerimeterUnits/walker-specs");
			if (file == null) return;
			var parsed = JsonUtility.FromJson<WalkerFile>(file.text);
			bool fullLod = quality == DestructionQuality.Full;
			ModelEntry model = default;
			foreach (var row in parsed.walkers ?? Array.Empty<WalkerRow>()) {
				// A row is skipped when it has no legs, no leg array, or no model named "Walker-"
				// plus the row name.
				if (row.legCount == 0 || row.legs == null || !ModelLibrary.TryGet("Walker-" + row.name, out model)) continue;
				byType[row.type] = new TypePools {
					Spec = row,
					Body = MakePool(model, "body", PoolBody),
					Femur = MakePool(model, "femur", PoolLeg),
					Tibia = fullLod ? MakePool(model, "tibia", PoolLeg) : null,
					Foot = fullLod ? MakePool(model, "foot", PoolLeg) : null,
				};
			}
		}

		/// <summary>
		/// The body matches model pools whose part is -1 and keeps their restToModel matrix. Any
		/// other node must resolve through PartIndex, or the result is null, and its entries keep
		/// localToPart. Each opaque submesh that is visible at rest gets its own DrawPool, and
		/// Rest[k] pairs with Draws[k]. A null pool makes Launch skip that piece.
		/// </summary>
		Pool MakePool(ModelEntry model, string node, int capacity) {
			var draws = new List<DrawPool>();
			var rest = new List<Matrix4x4>();
			int part = node == "body" ? -1 : model.PartIndex(node);
			if (node != "body" && part < 0) return null;
			foreach (var p in model.pools) {
				if (p.part != part || !p.visibleAtRest || p.kind != PoolKind.Opaque || p.mesh == null) continue;
				var mesh = Resting(p.mesh, p.submesh);
				draws.Add(PoolRegistry.Add(new DrawPool("Debris " + model.key + " " + node, mesh, 0, StructureAssets.Kit, false, true, true)));
				rest.Add(part < 0 ? p.restToModel : p.localToPart);
			}
			if (draws.Count == 0) return null;
			var pool = new Pool { Draws = draws.ToArray(), Rest = rest.ToArray(), Chunks = new Chunk[capacity] };
			for (int i = 0; i < capacity; i++) pool.Chunks[i].Age = -1;
			all.Add(pool);
			return pool;
		}

		// The submesh's triangles as a mesh of their own, every vertex with UV (0,1)
		// and the second and third UV sets cleared.
		Mesh Resting(Mesh source, int submesh) {
			// Vertices, normals and, when the counts match, colours are copied whole, but only the
			// chosen submesh's triangles are kept, as submesh 0. UploadMeshData(true) drops the
			// CPU-side data, so the mesh can't be read back afterwards.
			var mesh = new Mesh();
			mesh.name = source.name + " debris";
			// Copying the index format keeps 32-bit indices valid for large sources.
			mesh.indexFormat = source.indexFormat;
			var vertices = new List<Vector3>();
			var normals = new List<Vector3>();
			var colors = new List<Color>();
			source.GetVertices(vertices);
			source.GetNormals(normals);
			source.GetColors(colors);
			mesh.SetVertices(vertices);
			mesh.SetNormals(normals);
			if (colors.Count == vertices.Count) mesh.SetColors(colors);
			var group = new Vector2[vertices.Count];
			for (int i = 0; i < group.Length; i++) group[i] = new Vector2(0f, 1f);
			mesh.uv = group;
			mesh.uv2 = new Vector2[vertices.Count];
			mesh.uv3 = new Vector2[vertices.Count];
			mesh.SetIndices(source.GetIndices(submesh), MeshTopology.Triangles, 0);
			mesh.RecalculateBounds();
			mesh.UploadMeshData(true);
			meshes.Add(mesh);
			return mesh;
		}

		public void Shutdown() {
			foreach (var mesh in meshes) if (mesh != null) DestructionSetting.Free(mesh);
			meshes.Clear();
			all.Clear();
			byType.Clear();
			recent.Clear();
		}

		/// <summary>
		/// Drops timestamps that are at least one window old, then refuses if six remain. At clock
		/// 5.0, a burst stamped exactly 4.0 no longer counts.
		/// </summary>
		bool Allow() {
			while (recent.Count > 0 && recent.Peek() <= clock - BurstWindow) recent.Dequeue();
			if (recent.Count >= BurstsPerSecond) return false;
			recent.Enqueue(clock);
			return true;
		}

		public void Burst(int type, float x, float groundY, float z) {
			// An unknown type or a rate-limited burst returns before anything is counted or
			// launched.
			if (!byType.TryGetValue(type, out var pools) || !Allow()) return;
			Bursts++;
			var row = pools.Spec;

			// A body chunk, always.
			Launch(pools.Body, x, groundY + row.bodyRestY, z, Fx.Rand() * Mathf.PI * 2f,
				Fx.Range(BodySpeedMin, BodySpeedMax), Fx.Range(BodyElevationMin, BodyElevationMax), BodySpinMax,
				1, 0, BodyRestitution);

			// At Large quality only the first four legs shed.
			int kept = Mathf.Min(row.legs.Length, quality == DestructionQuality.Large ? LargeLegs : int.MaxValue);
			for (int i = 0; i < kept; i++) {
				var leg = row.legs[i];
				// All pieces of a leg share one jittered angle. The femur starts at the hip. The
				// tibia starts halfway out along the leg's azimuth, at 60% of hip height plus 40%
				// of ground height, so a hip at 2.0 over ground 0 gives 1.2. The foot starts at
				// full reach, just above the ground.
				float hx = x + leg.hipX, hz = z + leg.hipZ, hy = groundY + row.bodyRestY + leg.hipY;
				float angle = leg.azimuth + Fx.Range(-AzimuthJitter, AzimuthJitter);
				Launch(pools.Femur, hx, hy, hz, angle, Fx.Range(SpeedMin, SpeedMax),
					Fx.Range(ElevationMin, ElevationMax), SpinMax, leg.femurLength, 0.5f, Restitution);
				Launch(pools.Tibia, hx + Mathf.Cos(leg.azimuth) * leg.reach * 0.5f, hy * 0.6f + groundY * 0.4f,
					hz + Mathf.Sin(leg.azimuth) * leg.reach * 0.5f, angle, Fx.Range(SpeedMin, SpeedMax),
					Fx.Range(ElevationMin, ElevationMax), SpinMax, leg.tibiaLength, 0.5f, Restitution);
				Launch(pools.Foot, x + Mathf.Cos(leg.azimuth) * leg.reach, groundY + GroundClearance,
					z + Mathf.Sin(leg.azimuth) * leg.reach, angle, Fx.Range(SpeedMin, SpeedMax),
					Fx.Range(ElevationMin, ElevationMax), SpinMax, 1, 0, Restitution);
			}
		}

		/// <summary>
		/// GroundY is sampled at the piece's own launch x and z, not taken from the burst's
		/// groundY.
		/// </summary>
		void Launch(Pool pool, float x, float y, float z, float azimuth, float speed, float elevation,
			float spinMax, float scaleY, float pivot, float restitution) {
			if (pool == null) return;
			// Takes an empty slot ahead of recycling the oldest.
			int oldest = 0;
			bool free = false;
			// A free slot ends the search and raises Live. Otherwise the oldest live chunk is
			// overwritten and Live stays the same.
			for (int i = 0; i < pool.Chunks.Length; i++) {
				if (pool.Chunks[i].Age < 0) { oldest = i; free = true; break; }
				if (pool.Chunks[i].Age > pool.Chunks[oldest].Age) oldest = i;
			}
			if (free) pool.Live++;
			ref var c = ref pool.Chunks[oldest];
			float horizontal = speed * Mathf.Cos(elevation);
			c.Age = 0;
			c.Life = Fx.Range(LifeMin, LifeMax);
			c.Pos = new Vector3(x, y, z);
			c.Vel = new Vector3(horizontal * Mathf.Cos(azimuth), speed * Mathf.Sin(elevation), horizontal * Mathf.Sin(azimuth));
			c.Rot = new Vector3(Fx.Rand(), Fx.Rand(), Fx.Rand()) * 360f;
			c.Spin = new Vector3(Fx.Range(-spinMax, spinMax), Fx.Range(-spinMax, spinMax), Fx.Range(-spinMax, spinMax)) * Mathf.Rad2Deg;
			c.ScaleY = scaleY;
			// Update shifts the mesh by -Pivot along its local Y before scale and rotation apply,
			// so the piece spins about the point Pivot units up its mesh.
			c.Pivot = pivot;
			c.Restitution = restitution;
			c.GroundY = GroundSurface.SurfaceHeight(x, z);
		}

		/// <summary>
		/// The clock advances on every call, even with nothing live, so the burst window keeps
		/// expiring. Positions stay in world coordinates and are converted only for the matrix. The
		/// floor is a fixed 0.04 above the sampled ground, whatever the piece's size.
		/// </summary>
		public void Update(float dt) {
			clock += dt;
			var one = Vector4.one;
			var twice = new Vector4(0, 0, 1, 0);
			foreach (var pool in all) {
				if (pool.Live == 0) continue;
				for (int i = 0; i < pool.Chunks.Length; i++) {
					ref var c = ref pool.Chunks[i];
					if (c.Age < 0) continue;
					c.Age += dt;
					if (c.Age >= c.Life) { c.Age = -1; pool.Live--; continue; }
					c.Vel.y += Gravity * dt;
					c.Pos += c.Vel * dt;
					c.Rot += c.Spin * dt;
					float floor = c.GroundY + GroundClearance;
					if (c.Pos.y < floor && c.Vel.y < 0) {
						c.Pos.y = floor;
						c.Vel.y = -c.Vel.y * c.Restitution;
						c.Vel.x *= GroundFriction;
						c.Vel.z *= GroundFriction;
						c.Spin *= SpinDamping;
					}
					float fade = Mathf.Max(0, (c.Age - (c.Life - SinkSeconds)) / SinkSeconds);
					float s = 1f - fade;
					var trs = Matrix4x4.TRS(
						Coords.WorldToUnity(c.Pos.x, c.Pos.y - fade * SinkDepth, c.Pos.z),
						Quaternion.Euler(c.Rot), new Vector3(s, c.ScaleY * s, s));
					if (c.Pivot != 0) trs *= Matrix4x4.Translate(new Vector3(0, -c.Pivot, 0));
					for (int k = 0; k < pool.Draws.Length; k++) {
						var draw = pool.Draws[k];
						// The rest matrix first places the submesh in the body or part frame, then
						// the chunk's transform moves it.
						var m = trs * pool.Rest[k];
						draw.Add(ref m, ref one, ref twice);
					}
				}
			}
		}

		/// <summary>
		/// Empties every slot and the burst history; the clock and Bursts keep their values.
		/// </summary>
		public void Clear() {
			foreach (var pool in all) {
				for (int i = 0; i < pool.Chunks.Length; i++) pool.Chunks[i].Age = -1;
				pool.Live = 0;
			}
			recent.Clear();
		}

		/// <summary>
		/// Draws and Rest are index-aligned, and Chunks has a fixed capacity with free slots marked
		/// by negative Age.
		/// </summary>
		sealed class Pool {
			public DrawPool[] Draws;
			public Matrix4x4[] Rest;
			public Chunk[] Chunks;
			public int Live;
		}

		sealed class TypePools {
			public WalkerRow Spec;
			public Pool Body, Femur, Tibia, Foot;
		}

		struct Chunk {
			public float Age, Life;
			public Vector3 Pos, Vel, Rot, Spin;
			public float ScaleY, Pivot, Restitution, GroundY;
		}

		// Deserialisation rows.
		[Serializable]
		public class LegRow { public float hipX; public float hipY; public float hipZ; public float azimuth; public float reach; public float femurLength; public float tibiaLength; }
		/// <summary>
		/// Field names must match the JSON keys for JsonUtility to fill them; legCount is read only
		/// as a zero check.
		/// </summary>
		[Serializable]
		public class WalkerRow { public int type; public string name; public float bodyRestY; public int legCount; public bool hasAir; public LegRow[] legs; }
		/// <summary>
		/// A file without a walkers array leaves this null, and Init treats that as empty.
		/// </summary>
		[Serializable]
		class WalkerFile { public WalkerRow[] walkers; }
	}
}
