/*
 * Builds a small owner base on the given map, then plays endless enemy waves against it, one call
 * to Frame per rendered frame. The constructor places the HQ, an inner ring and a tower ring,
 * marks their cells in a set shared with the belt layer, and then lays belts between them. Show
 * swaps the world's camera, height and visibility samplers for this field, and Hide restores the
 * saved ones. Each Frame advances a clamped clock, steps waves, enemies and towers, updates the
 * effects, and then redraws every building and spawned enemy through a batcher that is cleared and
 * refilled each frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Perimeter.Client.Effects;
using Perimeter.Client.Environment;
using Perimeter.Client.Units;
using Perimeter.Sim;

namespace Perimeter.Client.Shell.Backdrop
{
	/// <summary>
	/// The main menu's living battle: one small base holding the ground, waves of
	/// enemy machines coming down at it, and the base firing back for real.
	///
	/// Shots, bursts and flashes go through the game's own effects context, and the
	/// game's instance batcher draws the models. The towers pick the nearest enemy
	/// in range; only that and the enemies' march belong to the menu. There is no
	/// HUD, no orders, no input, no save and no simulation.
	/// </summary>
	public sealed class MenuSkirmish : IDisposable
	{
		// Distances are in tiles, angles in radians, times in seconds.
		const float TowerRing = 12.5f;
		/// <summary>
		/// The inner buildings sit on this radius; odd indices are pushed out by Spacing, to 7.0
		/// tiles, so neighbours alternate between two rings.
		/// </summary>
		const float InnerRing = 5.5f;
		/// <summary>
		/// Caps a tower's range from the type table, and serves as the range where the table has
		/// none.
		/// </summary>
		const float MaxRangeTiles = 9f;
		const float DefaultTraverse = 3f;
		const float AimTolerance = 0.12f;      // rad - about seven degrees
		/// <summary>
		/// The largest allowed difference between the highest and lowest cell under a footprint in
		/// Fits.
		/// </summary>
		const float MaxSlope = 0.9f;
		/// <summary>
		/// Place tries square rings 0 to 4 around its target cell, so up to 81 candidate cells; if
		/// none fits, the building is not placed at all.
		/// </summary>
		const int SearchRadius = 4;
		const float SpawnRadius = 30f;
		/// <summary>
		/// The spawn direction is this many radians below screen-right: 0.6 to 1.5 lies between
		/// lower-right and nearly straight down the screen.
		/// </summary>
		const float SpawnDownMin = 0.6f, SpawnDownMax = 1.5f;
		/// <summary>
		/// Enemy i appears i * 0.5 s after its wave starts, plus up to 0.3 s of jitter.
		/// </summary>
		const float SpawnStagger = 0.5f;
		/// <summary>
		/// WaveGap is the pause after a wave ends; WaveTimeout ends a wave after 60 s even when
		/// enemies are still alive.
		/// </summary>
		const float WaveGap = 4f, WaveTimeout = 60f;
		/// <summary>
		/// Wave size is min(16, 6 + (wave % 6) * 2): 6, 8, 10, 12, 14, 16, then back to 6.
		/// </summary>
		const int WaveBase = 6, WaveStep = 2, WaveMax = 16;
		const float HullTurn = 2.4f;
		const float TurretTurn = 3.5f;
		/// <summary>
		/// Used both for the extra radius of odd inner buildings and as the distance inside which
		/// enemies push each other apart.
		/// </summary>
		const float Spacing = 1.5f;
		/// <summary>
		/// Sets how long a killing tracer is in flight before its target dies.
		/// </summary>
		const float TracerSpeed = 40f;
		const float RotorSpin = 25f;
		/// <summary>
		/// Rotors spin for this long after each shot; every new shot renews the window.
		/// </summary>
		const float RotorHold = 0.4f;
		/// <summary>
		/// Jitters enemy hit points and is also the upper bound of the spawn angle spread (-0.25 to
		/// 0.25 rad).
		/// </summary>
		const float HitJitter = 0.25f;
		const float EnemyMargin = 4f;
		/// <summary>
		/// Height and rate of the up-and-down bob applied to flying enemies.
		/// </summary>
		const float AirBob = 0.05f, AirBobRate = 2.4f;

		readonly MapInfo map;
		readonly TerrainField field;
		readonly InstanceStore store;
		readonly InstanceBatcher batcher;
		readonly EffectsContext fx;
		readonly List<Building> buildings = new List<Building>();
		readonly List<Enemy> enemies = new List<Enemy>();
		/// <summary>
		/// Cell indices (y * map.Size + x) under buildings; handed to MenuBelts, so belts and
		/// buildings share one occupancy set.
		/// </summary>
		readonly HashSet<int> taken = new HashSet<int>();
		readonly Material enemyMaterial;
		/// <summary>
		/// A null entry is cached for types without a model, so the library lookup is not repeated.
		/// </summary>
		readonly Dictionary<EnemyType, ModelEntry> enemyModels = new Dictionary<EnemyType, ModelEntry>();
		readonly Dictionary<EnemyType, float> yawOffsets = new Dictionary<EnemyType, float>();
		readonly Dictionary<EnemyType, float> altitudes = new Dictionary<EnemyType, float>();
		/// <summary>
		/// The fixed seed gives the same turret angles, wave sides and rosters from run to run, as
		/// long as the calls come in the same order.
		/// </summary>
		readonly System.Random random = new System.Random(20261108);
		readonly Vector2 hq;
		readonly Bolts bolts = new Bolts();
		readonly MenuBelts belts;
		/// <summary>
		/// -1 means no clear has been recorded since the wave started.
		/// </summary>
		float time, clearedAt = -1f;
		/// <summary>
		/// Counts the twin pools made so far, so each one gets an id past the library's own.
		/// </summary>
		int wave, extraPools;
		private float waveStarted;
		bool shown;
		Camera previousCamera;
		HeightSampler previousHeight;
		VisibilitySampler previousVisible;
		/// <summary>
		/// Built once on the first Show and reused afterwards.
		/// </summary>
		HeightSampler heightAt;

		/// <summary>Where the base sits, in sim tiles.</summary>
		public Vector2 HqPoint
		{
			get { return hq; }
		}

		/// <summary>Waves sent so far.</summary>
		public int Waves
		{
			get { return wave; }
		}

		/// <summary>What is on screen, for the log.</summary>
		public string Describe(Camera camera)
		{
			// Counts only enemies that are live and already spawned; only the first one is
			// described in detail.
			int on = 0;
			string first = "none";
			foreach (var e in enemies)
			{
				if (e.Live && time >= e.SpawnAt)
				{
					on++;
					if (on <= 1)
					{
						Vector3 at = Ground(e.Point);
						Vector3 screen = camera.WorldToScreenPoint(at);
						first = string.Format("{0} at ({1:0.0}, {2:0.0}) {3:0.0} from the HQ, screen ({4:0}, {5:0}), model {6} {7} pools",
							e.Kind.Type, e.Point.x, e.Point.y, (e.Point - hq).magnitude, screen.x, screen.y, e.Body.Model.key, e.Body.Model.pools.Length);
					}
				}
			}
			return string.Format("{0} enemies, {1} shots, {2} bursts, first {3}",
				on, bolts.Spawned, fx.Bursts.Fired, first);
		}

		public MenuSkirmish(MapInfo map, TerrainField field)
		{
			this.map = map;
			this.field = field;
			store = new InstanceStore("menu");
			batcher = new InstanceBatcher("menu", 64, store);
			fx = new EffectsContext();
			fx.Init();

			// The same enemy material the game draws its hostiles with, instanced.
			// If it is missing the model keeps its own pools.
			var shared = Resources.Load<Material>("PerimeterUnits/UnitEnemy");
			// The shader is also checked for support; otherwise enemyMaterial stays null.
			if (shared != null && shared.shader != null && shared.shader.isSupported)
			{
				enemyMaterial = new Material(shared) { enableInstancing = true };
				enemyMaterial.name = "MenuEnemy";
			}

			// The colour of owner 0 in linear space, with alpha forced to 1, tints every building.
			var owner = (Vector4)World.OwnerColor(0).linear;
			owner.w = 1f;
			// The belt layer is created before the base so that both write to the same taken set;
			// the belts themselves are laid only after the buildings exist.
			belts = new MenuBelts(map, field, taken, Twin);
			hq = PlaceBase(owner);
			LayBelts();
		}

		/// <summary>One of the owner's machines of each kind around the core, and the towers around them.</summary>
		Vector2 PlaceBase(Vector4 owner)
		{
			// The HQ goes where the map's own spot sits, without the placement
			// rule, like the map's pre-placed bases. Everything around it falls
			// back to nearby spots that satisfy the rule.
			// The HQ is null when its type has no model, and the centre then falls back to the
			// map's spot.
			Building hqBuilding = Add((int)StructureType.HQ, map.HqX, map.HqY, owner, false, default);
			Vector2 centre = hqBuilding != null
				? hqBuilding.Point
				: new Vector2(map.HqX + 0.5f, map.HqY + 0.5f);
			for (int i = 0; i < Inner.Length; i++)
			{
				// Angles are offset by half a step: with eight entries, the first sits at pi/8 and
				// the rest follow 45 degrees apart.
				float angle = (i + 0.5f) / Inner.Length * (float)Math.PI * 2f;
				Place((int)Inner[i], centre, angle, InnerRing + (i % 2) * Spacing, owner, false, default);
			}
			// Eight towers 45 degrees apart, with kinds cycling over four, so each kind appears
			// twice, on opposite sides (i and i + 4 are pi apart).
			int towers = TowerKinds.Length * 2;
			for (int i = 0; i < towers; i++)
			{
				float angle = (float)i / towers * (float)Math.PI * 2f;
				TowerKind kind = TowerKinds[i % TowerKinds.Length];
				Place((int)kind.Type, centre, angle, TowerRing, owner, true, kind);
			}
			Debug.Log($"[backdrop] base: {buildings.Count} buildings around ({centre.x:0.0}, {centre.y:0.0})");
			return centre;
		}

		/// <summary>
		/// Belts from the core to the crystals and on to the field power, and from
		/// the core to the mine.
		/// </summary>
		void LayBelts()
		{
			// Vector2.zero as the near point returns the first building of that type in placement
			// order.
			Building core = Find(StructureType.Smelter, Vector2.zero);
			Building crystals = Find(StructureType.CrystalExtractor, Vector2.zero);
			Building metal = Find(StructureType.Mine, Vector2.zero);
			// The beam turret nearest the crystal extractor is the far end of the ammo run.
			Building field = crystals != null ? Find(StructureType.BeamTurret, crystals.Point) : null;
			var hqCell = new Vector2Int((int)Math.Floor(hq.x), (int)Math.Floor(hq.y));
			// Each run is laid only when both of its ends were placed.
			if (core != null && crystals != null) belts.Lay(core.Cells, crystals.Cells, hqCell, (int)ItemType.IronBar);
			if (crystals != null && field != null) belts.Lay(crystals.Cells, field.Cells, hqCell, (int)ItemType.Ammo);
			if (core != null && metal != null) belts.Lay(core.Cells, metal.Cells, hqCell, (int)ItemType.IronBar);
			Debug.Log($"[backdrop] belts: {belts.Count} runs");
		}

		Building Find(StructureType type, Vector2 near)
		{
			Building best = null;
			float bestDistance = float.MaxValue;
			foreach (var b in buildings)
			{
				if (b.Type != (int)type) continue;
				// With near at zero every match scores 0, and the first one is kept, because later
				// equal scores fail the < test; otherwise the nearest by squared distance wins.
				float distance = near == Vector2.zero ? 0f : (b.Point - near).sqrMagnitude;
				if (distance >= bestDistance) continue;
				best = b;
				bestDistance = distance;
			}
			return best;
		}

		/// <summary>Drop and lift the buildings onto the field as it is just now.</summary>
		public void Reground()
		{
			foreach (var building in buildings)
			{
				// The same floor rule as Add: the highest cell under the footprint, so no corner
				// sinks into the ground.
				float floor = float.MinValue;
				for (int y = building.Cells.MinY; y <= building.Cells.MaxY; y++)
					for (int x = building.Cells.MinX; x <= building.Cells.MaxX; x++)
						floor = Mathf.Max(floor, field.CellHeight(x, y));
				// A structure's root sits on its floor; only that altitude follows the field.
				Vector4 c3 = building.Body.Root.GetColumn(3);
				// Only the translation's y changes; x, z and the rotation columns are kept.
				building.Body.Root.SetColumn(3, new Vector4(c3.x, floor, c3.z, 1f));
			}
			belts.Reground();
		}

		void Place(int type, Vector2 centre, float angle, float radius, Vector4 owner, bool tower, TowerKind kind)
		{
			// Subtracting 0.5 turns the ring point into the index of the cell it falls in.
			int cx = Mathf.RoundToInt(centre.x + Mathf.Cos(angle) * radius - 0.5f);
			int cy = Mathf.RoundToInt(centre.y + Mathf.Sin(angle) * radius - 0.5f);
			// Ring 0 is the target cell itself; each later ring is the perimeter of a larger
			// square, scanned row by row, and the first cell that fits is used.
			for (int ring = 0; ring <= SearchRadius; ring++)
				for (int dy = -ring; dy <= ring; dy++)
					for (int dx = -ring; dx <= ring; dx++)
					{
						// Interior cells were already tried at smaller rings.
						if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
						if (!Fits(type, cx + dx, cy + dy)) continue;
						Add(type, cx + dx, cy + dy, owner, tower, kind);
						return;
					}
		}

		/// <summary>The shell's placement rule: on ground, flat enough and clear of everything.</summary>
		bool Fits(int type, int x, int y)
		{
			TypeTables.FootprintRect(type, x, y, 0, out int minX, out int maxX, out int minY, out int maxY);
			// Footprints must keep two cells away from every map edge.
			if (minX < 2 || minY < 2 || maxX >= map.Size - 2 || maxY >= map.Size - 2) return false;
			float lo = float.MaxValue, hi = float.MinValue;
			// The check reaches one cell past the footprint, so a new building never touches a
			// taken cell.
			for (int cy = minY - 1; cy <= maxY + 1; cy++)
				for (int cx = minX - 1; cx <= maxX + 1; cx++)
					if (taken.Contains(cy * map.Size + cx)) return false;
			// Plain ground, dry, and level enough under the whole footprint.
			for (int cy = minY; cy <= maxY; cy++)
				for (int cx = minX; cx <= maxX; cx++)
				{
					int cell = cy * map.Size + cx;
					// Any nonzero classification rejects the cell; only 0 counts as plain ground.
					if (map.Classification[cell] != 0) return false;
					// Water is optional and is only read where the array exists and covers this
					// cell.
					if (map.Water != null && map.Water.Length > cell && map.Water[cell] != 0) return false;
					float h = field.CellHeight(cx, cy);
					lo = Mathf.Min(lo, h);
					hi = Mathf.Max(hi, h);
				}
			// For example, cell heights of 1.2 and 2.0 differ by 0.8 and pass; 1.2 and 2.2 fail.
			return hi - lo <= MaxSlope;
		}

		Building Add(int type, int x, int y, Vector4 owner, bool tower, TowerKind kind)
		{
			// Without a model nothing is recorded: no cells are marked taken and no building is
			// added.
			ModelEntry model = ModelLibrary.ForType(type);
			if (model == null) return null;
			TypeTables.FootprintRect(type, x, y, 0, out int minX, out int maxX, out int minY, out int maxY);
			TypeTables.FootprintCenterCell(type, x, y, 0, out float cx, out float cy);
			float floor = float.MinValue;
			for (int yy = minY; yy <= maxY; yy++)
				for (int xx = minX; xx <= maxX; xx++)
				{
					floor = Mathf.Max(floor, field.CellHeight(xx, yy));
					// Marking the footprint here is what keeps later Fits calls off this building.
					taken.Add(yy * map.Size + xx);
				}

			// Point is the centre of the footprint's centre cell; Radius is half the longer side,
			// e.g. 1.5 for a 3x2 footprint.
			var b = new Building
			{
				Type = type,
				Cells = new CellRect { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY },
				Tower = tower,
				Kind = kind,
				Point = new Vector2(cx + 0.5f, cy + 0.5f),
				Radius = Mathf.Max(maxX - minX + 1, maxY - minY + 1) * 0.5f,
				Height = model.height > 0f ? model.height : model.bounds.max.y,
			};
			b.Body.Init(model, owner);
			b.Body.Root = Matrix4x4.TRS(Coords.ToUnity(cx, cy, floor), Coords.RotToUnity(0), Vector3.one);
			// Towers: the table's range, capped, and its traverse rate, with
			// defaults where the table has none.
			if (tower)
			{
				// For example, a table range of 12 becomes 9.
				if (TypeTables.TowerRange(type, out double range, out _, out _))
					b.Range = Mathf.Min((float)range, MaxRangeTiles);
				else
					b.Range = MaxRangeTiles;
				double traverse = TypeTables.TurretTraverseRate(type);
				b.Traverse = traverse > 0 ? (float)traverse : DefaultTraverse;
				// A random starting angle, so the towers do not all face the same way at first.
				b.Body.TurretAngle = (float)(random.NextDouble() * Math.PI * 2.0);
			}
			buildings.Add(b);
			return b;
		}

		/// <summary>Make this camera and this field the world's, keeping what was there for <see cref="Hide" />.</summary>
		public void Show(Camera camera)
		{
			// A repeated Show only swaps the camera, keeping the first saved values, so Hide still
			// restores what was there before the menu.
			if (shown)
			{
				World.Camera = camera;
				return;
			}
			previousCamera = World.Camera;
			previousHeight = World.HeightAt;
			previousVisible = World.VisibleAt;
			shown = true;
			World.Camera = camera;
			// Cell coordinates are sampled at the cell centre.
			if (heightAt == null) heightAt = (x, y) => field.SurfaceHeight(x + 0.5f, y + 0.5f);
			World.HeightAt = heightAt;
			// Nothing in the menu is hidden by visibility.
			World.VisibleAt = Everywhere;
		}

		static bool Everywhere(float x, float y)
		{
			return true;
		}

		/// <summary>Turn it off and give the cameras back.</summary>
		public void Hide()
		{
			if (!shown) return;
			shown = false;
			// The camera is restored only when both the current and the saved one exist.
			if (World.Camera != null && previousCamera != null) World.Camera = previousCamera;
			if (previousHeight != null) World.HeightAt = previousHeight;
			if (previousVisible != null) World.VisibleAt = previousVisible;
		}

		public void Frame(float dt, Camera camera, Vector2 screenRight, Vector2 screenUp)
		{
			// A long frame, e.g. 0.5 s, advances only 0.1 s, so units do not jump.
			dt = Mathf.Min(dt, 0.1f);
			time += dt;
			fx.Time += dt;
			// The order matters: the effects are cleared first, the steps below fire new shots and
			// bursts, and then the effects update before anything is drawn.
			fx.ClearFrame();
			fx.Surfaces.BeginFrame();

			StepWaves(screenRight, screenUp);
			StepEnemies(dt);
			// Towers step after enemies, so they aim at this frame's enemy positions.
			StepTowers(dt);
			bolts.Update(fx, dt);
			fx.Bursts.Update(dt);
			fx.MarkPools.Update(dt);
			fx.Lights.Update(dt);

			// Dying enemies are still drawn until Die clears Live.
			batcher.Clear();
			foreach (var building in buildings)
			{
				building.Body.Pose(time);
				batcher.AddPosed(building.Body.Model, in building.Body.Root,
					building.Body.Parts, in building.Body.Owner, in InstanceBatcher.DefaultState);
			}
			foreach (var enemy in enemies)
			{
				// Enemies that are not yet spawned or already dead are neither posed nor drawn.
				if (!enemy.Live || time < enemy.SpawnAt) continue;
				enemy.Body.Pose(time);
				batcher.AddPosed(enemy.Body.Model, in enemy.Body.Root,
					enemy.Body.Parts, in enemy.Body.Owner, in InstanceBatcher.DefaultState);
			}
			belts.Frame(dt, batcher);
			batcher.Draw();
			// The store is flushed after the batcher draws.
			store.Flush();

			// The effects draw through the menu camera.
			fx.UploadAndDraw(camera);
		}

		void StepWaves(Vector2 screenRight, Vector2 screenUp)
		{
			// Dying enemies are still Live, so they keep a wave open until their death time.
			bool any = false;
			foreach (var e in enemies)
			{
				if (!e.Live) continue;
				any = true;
				break;
			}
			// A wave ends when every enemy is dead or when it times out, so a wave
			// that cannot be won still ends the cycle.
			if (any && time - waveStarted < WaveTimeout) { clearedAt = -1f; return; }
			// The first frame after a wave ends only records the time.
			if (clearedAt < 0f) { clearedAt = time; return; }
			// Wave 0 skips the gap, so it starts on the second frame.
			if (wave > 0 && time - clearedAt < WaveGap) return;
			StartWave(screenRight, screenUp);
		}

		void StartWave(Vector2 screenRight, Vector2 screenUp)
		{
			// Survivors of a timed-out wave are discarded here.
			enemies.Clear();
			clearedAt = -1f;
			waveStarted = time;
			int count = Mathf.Min(WaveMax, WaveBase + (wave % 6) * WaveStep);
			float down = Range(SpawnDownMin, SpawnDownMax);
			// The direction is chosen once per wave, so the whole wave comes in from one side of
			// the screen.
			var direction = screenRight * Mathf.Cos(down) - screenUp * Mathf.Sin(down);
			float toward = Mathf.Atan2(direction.y, direction.x);
			for (int i = 0; i < count; i++)
			{
				EnemyKind kind = PickKind();
				// Kinds without a model are skipped, so a wave can hold fewer than count enemies;
				// an empty wave just ends after the gap.
				if (!TryEnemyModel(kind.Type, out ModelEntry model)) continue;
				float angle = toward + Range(-0.25f, HitJitter);
				// Spawn distance is 30 to 36 tiles from the HQ.
				float radius = SpawnRadius + Range(0f, 6f);
				Vector2 point = hq + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
				// Near an edge, the clamp can put several spawns on the same margin line.
				point.x = Mathf.Clamp(point.x, EnemyMargin, map.Size - EnemyMargin);
				point.y = Mathf.Clamp(point.y, EnemyMargin, map.Size - EnemyMargin);
				// The rig's yaw offset is undone when the enemy is placed; it is
				// zero for models without one.
				var enemy = new Enemy
				{
					Kind = kind,
					YawOffset = yawOffsets[kind.Type],
					Altitude = altitudes[kind.Type],
					Phase = Range(0f, Mathf.PI * 2f),
					Point = point,
					Heading = Mathf.Atan2(hq.y - point.y, hq.x - point.x),
					Hits = kind.Hits,
					Cooldown = Range(0f, kind.Reload),
					SpawnAt = time + i * SpawnStagger + Range(0f, 0.3f),
					Live = true,
				};
				// Enemies use a white owner colour, Vector4.one.
				enemy.Body.Init(model, Vector4.one);
				// Root is set now, so the first frame that draws the enemy has a valid pose.
				PlaceEnemy(enemy);
				enemies.Add(enemy);
			}
			wave++;
		}

		EnemyKind PickKind()
		{
			// A weighted pick among the kinds already unlocked: wave 0 has Runner and Brute (total
			// 0.7), and from wave 2 all four are in (total 1.0).
			float total = 0f;
			foreach (var kind in Kinds)
				if (wave >= kind.FirstWave) total += kind.Weight;
			// For example, total 0.7 and pick 0.5: minus 0.35 leaves 0.15, minus 0.35 gives -0.2,
			// so Brute is chosen.
			float pick = Range(0f, total);
			foreach (var kind in Kinds)
			{
				if (wave < kind.FirstWave) continue;
				pick -= kind.Weight;
				if (pick <= 0f) return kind;
			}
			// Reached only when rounding leaves pick just above zero after the last kind.
			return Kinds[0];
		}

		void StepEnemies(float dt)
		{
			foreach (var enemy in enemies)
			{
				if (!enemy.Live || time < enemy.SpawnAt) continue;
				if (enemy.Dying)
				{
					// A dying enemy stays in place and on screen until DeathAt.
					if (time >= enemy.DeathAt) Die(enemy);
					continue;
				}
				// Any building can be a target, whatever its type; the enemy keeps its target for
				// life.
				if (enemy.Target == null) enemy.Target = Nearest(enemy.Point);
				if (enemy.Target == null) continue;
				Vector2 to = enemy.Target.Point - enemy.Point;
				// Range is measured to the building's edge: the distance minus its radius.
				float range = to.magnitude - enemy.Target.Radius;
				float heading = Mathf.Atan2(to.y, to.x);
				if (range > enemy.Kind.Range)
				{
					// March on the target, edging off whatever is too close.
					Vector2 steer = to.normalized + Separation(enemy);
					float want = Mathf.Atan2(steer.y, steer.x);
					enemy.Heading = Turn(enemy.Heading, want, HullTurn * dt);
					enemy.Point += new Vector2(Mathf.Cos(enemy.Heading), Mathf.Sin(enemy.Heading)) * (enemy.Kind.Speed * dt);
				}
				else if (enemy.Body.Yaw < 0)
				{
					// A model with no turret turns its whole hull onto the bearing.
					enemy.Heading = Turn(enemy.Heading, heading, HullTurn * dt);
				}
				// Where the gun is now is where the shot leaves from.
				float aim = enemy.Body.Yaw >= 0 ? heading - enemy.Heading : 0f;
				enemy.Body.TurretAngle = Turn(enemy.Body.TurretAngle, aim, TurretTurn * dt);
				PlaceEnemy(enemy);
				enemy.Cooldown -= dt;
				// A shot needs range, a finished reload and the gun within 20 degrees of the aim.
				if (range <= enemy.Kind.Range && enemy.Cooldown <= 0f
					&& Mathf.Abs(Mathf.DeltaAngle(enemy.Body.TurretAngle * Mathf.Rad2Deg, aim * Mathf.Rad2Deg)) < 20f)
				{
					// Reloads vary by 20 percent either way: 0.9 s becomes 0.72 to 1.08 s.
					enemy.Cooldown = enemy.Kind.Reload * Range(0.8f, 1.2f);
					var muzzle = enemy.Body.Muzzle();
					// Enemy shots are only effects; buildings take no damage.
					bolts.Fire(fx, muzzle, HitPoint(enemy.Target), enemy.Kind.Gun, 0, true, 0);
					SpinRotor(enemy.Body);
				}
				SpinRotors(enemy.Body, dt);
			}
		}

		void StepTowers(float dt)
		{
			foreach (var building in buildings)
			{
				if (!building.Tower) continue;
				// A target that left the ring or died is dropped; the next one is
				// the closest in range.
				if (building.Target != null
					&& (!building.Target.Live || building.Target.Dying || time < building.Target.SpawnAt
						|| (building.Target.Point - building.Point).magnitude > building.Range))
					building.Target = null;
				if (building.Target == null) building.Target = Closest(building);
				// The cooldown runs down even with no target, so a tower can fire as soon as one
				// enters range.
				building.Cooldown -= dt;
				SpinRotors(building.Body, dt);
				if (building.Target == null) continue;
				Vector2 to = building.Target.Point - building.Point;
				float want = Mathf.Atan2(to.y, to.x);
				building.Body.TurretAngle = Turn(building.Body.TurretAngle, want, building.Traverse * dt);
				// Fire only once reloaded and with the turret within the aim tolerance.
				if (building.Cooldown > 0f || Mathf.Abs(Mathf.DeltaAngle(building.Body.TurretAngle * Mathf.Rad2Deg, want * Mathf.Rad2Deg)) > AimTolerance * Mathf.Rad2Deg)
					continue;
				building.Cooldown = building.Kind.Reload;
				// Posing now moves the muzzle to this frame's turret angle before the shot leaves;
				// Frame poses the building again for drawing.
				building.Body.Pose(time);
				var muzzle = building.Body.Muzzle();
				var hit = EnemyHitPoint(building.Target);
				bolts.Fire(fx, muzzle, hit, building.Kind.Gun, 0, true, 0);
				SpinRotor(building.Body);
				// Damage lands as the shot is fired, not when it arrives.
				building.Target.Hits -= building.Kind.Damage;
				if (building.Target.Hits > 0) continue;
				bool tracer = Bolts.IsTracer(building.Kind.Gun);
				building.Target.Dying = true;
				// A tracer kill waits for its flight: 20 units away at 40 per second is 0.5 s;
				// other guns kill on the next enemy step. Other towers drop the target at once
				// because it is Dying.
				building.Target.DeathAt = time + (tracer ? Vector3.Distance(muzzle, hit) / TracerSpeed : 0f);
				// The tower takes a new target on its next step.
				building.Target = null;
			}
		}

		void Die(Enemy enemy)
		{
			enemy.Live = false;
			// The burst and flash are raised 0.3 above the ground, plus the enemy's altitude.
			Vector3 at = Ground(enemy.Point) + Vector3.up * (0.3f + enemy.Altitude);
			fx.Bursts.Event(enemy.Kind.Death, at, 1f);
			fx.Lights.Flash(in Flashes.Blast, at);
		}

		/// <summary>
		/// Squared distances are enough for this comparison; on a tie, the earlier building is
		/// kept.
		/// </summary>
		Building Nearest(Vector2 p)
		{
			Building best = null;
			float bestD = float.MaxValue;
			foreach (var b in buildings)
			{
				float d = (b.Point - p).sqrMagnitude;
				if (d >= bestD) continue;
				bestD = d;
				best = b;
			}
			return best;
		}

		Enemy Closest(Building tower)
		{
			Enemy best = null;
			// Starting at range squared limits the search to enemies in range; on an equal
			// distance, the later enemy wins.
			float bestD = tower.Range * tower.Range;
			foreach (var e in enemies)
			{
				if (!e.Live || e.Dying || time < e.SpawnAt) continue;
				float d = (e.Point - tower.Point).sqrMagnitude;
				if (d > bestD) continue;
				bestD = d;
				best = e;
			}
			return best;
		}

		/// <summary>
		/// Each neighbour closer than Spacing pushes in proportion to the overlap: at d = 0.75 the
		/// push is 0.5 along the line between them. Coincident points give no direction and are
		/// skipped.
		/// </summary>
		Vector2 Separation(Enemy self)
		{
			var push = Vector2.zero;
			foreach (var other in enemies)
			{
				if (other == self || !other.Live || time < other.SpawnAt) continue;
				Vector2 away = self.Point - other.Point;
				float d = away.magnitude;
				if (d <= 0.001f || d >= Spacing) continue;
				push += away / d * (Spacing - d) / Spacing;
			}
			return push;
		}

		void PlaceEnemy(Enemy enemy)
		{
			Vector3 at = Ground(enemy.Point);
			// Only flying types get their altitude and the bob; Phase keeps them out of step with
			// each other.
			if (enemy.Altitude > 0f) at.y += enemy.Altitude + Mathf.Sin(time * AirBobRate + enemy.Phase) * AirBob;
			// The rig's yaw offset is taken off the heading before it becomes a Unity rotation.
			enemy.Body.Root = Matrix4x4.TRS(at,
				Quaternion.Euler(0f, (enemy.Heading - enemy.YawOffset) * Mathf.Rad2Deg, 0f), Vector3.one);
		}

		Vector3 Ground(Vector2 p)
		{
			// The map's y becomes Unity's depth axis, and the surface height becomes Unity's y.
			return Coords.WorldToUnity(p.x, field.SurfaceHeight(p.x, p.y), p.y);
		}

		/// <summary>A shot aims at the building's body, not its floor tile.</summary>
		Vector3 HitPoint(Building b)
		{
			// Aims at a random spot within half the building's radius of its centre, between 30%
			// and 70% of its height.
			var point = b.Point + new Vector2(Range(-1f, 1f), Range(-1f, 1f)) * (b.Radius * 0.5f);
			return Ground(point) + Vector3.up * (b.Height * Range(0.3f, 0.7f));
		}

		Vector3 EnemyHitPoint(Enemy e)
		{
			// The aim point is jittered by ±0.25 tiles and set at half the model's height, plus
			// the altitude.
			var point = e.Point + new Vector2(Range(-HitJitter, HitJitter), Range(-HitJitter, HitJitter));
			float height = e.Body.Model.height > 0f ? e.Body.Model.height : e.Body.Model.bounds.max.y;
			return Ground(point) + Vector3.up * (height * 0.5f + e.Altitude);
		}

		void SpinRotor(Body b)
		{
			// Each shot renews the spin window.
			b.RotorUntil = time + RotorHold;
		}

		void SpinRotors(Body b, float dt)
		{
			if (time >= b.RotorUntil) return;
			// Repeat keeps the rotor angle in [0, 2pi).
			b.Rotor = Mathf.Repeat(b.Rotor + RotorSpin * dt, Mathf.PI * 2f);
		}

		/// <summary>
		/// Turns the shortest way, by at most step: from 0.1 toward 6.2, DeltaAngle gives about
		/// -0.183, so the angle swings back across 0. The result is not wrapped.
		/// </summary>
		static float Turn(float from, float to, float step)
		{
			float diff = Mathf.DeltaAngle(from * Mathf.Rad2Deg, to * Mathf.Rad2Deg) * Mathf.Deg2Rad;
			return from + Mathf.Clamp(diff, -step, step);
		}

		float Range(float min, float max)
		{
			// Uniform in [min, max) from the seeded generator.
			return min + (float)random.NextDouble() * (max - min);
		}

		bool TryEnemyModel(EnemyType type, out ModelEntry model)
		{
			// A cached null still reports false.
			if (enemyModels.TryGetValue(type, out model)) return model != null;
			ModelEntry entry = ModelLibrary.ForType((int)type);
			model = null;
			float offset = 0f;
			if (entry != null)
			{
				var pools = new ModelPool[entry.pools.Length];
				for (int i = 0; i < pools.Length; i++)
				{
					ModelPool pool = entry.pools[i];
					// Glow pools keep their own material; all others are twinned onto the shared
					// enemy material when it loaded.
					pools[i] = enemyMaterial == null || pool.kind == PoolKind.Glow ? pool : Twin(pool, enemyMaterial);
				}
				// A copy, so the library's own entry keeps its original pools.
				model = new ModelEntry
				{
					key = entry.key,
					family = entry.family,
					kind = entry.kind,
					bounds = entry.bounds,
					height = entry.height,
					footprint = entry.footprint,
					triangles = entry.triangles,
					pools = pools,
					parts = entry.parts,
					anchors = entry.anchors,
					rig = entry.rig,
				};
				if (entry.rig != null)
				{
					// Malformed rig JSON gives an offset of 0.
					try { offset = JsonUtility.FromJson<RigYaw>(entry.rig.text).yawOffset; }
					catch (System.ArgumentException) { offset = 0f; }
				}
			}
			// The model (or null), its offset and its altitude are cached together.
			enemyModels[type] = model;
			yawOffsets[type] = offset;
			altitudes[type] = Altitude(type);
			return model != null;
		}

		/// <summary>
		/// The altitude a flying type rides at, from its rig; zero, with a warning,
		/// where the rig cannot be found.
		/// </summary>
		static float Altitude(EnemyType type)
		{
			// A missing rig model gives 0.
			try { return FoundryRig.ModelFor((int)type)?.DefaultAltitude ?? 0f; }
			catch (Exception error)
			{
				Debug.LogWarning($"[backdrop] no rig for {type}: {error.Message}");
				return 0f;
			}
		}

		ModelPool Twin(ModelPool source, Material material)
		{
			return new ModelPool
			{
				node = source.node,
				id = ModelLibrary.PoolCount + extraPools++,
				modelLabel = source.modelLabel,
				kind = source.kind,
				mesh = source.mesh,
				submesh = source.submesh,
				material = material,
				part = source.part,
				restToModel = source.restToModel,
				localToPart = source.localToPart,
				castShadow = source.castShadow,
				visibleAtRest = source.visibleAtRest,
				triangles = source.triangles,
			};
		}

		public void Dispose()
		{
			// Hide runs first, so the world's samplers and camera are returned before anything is
			// released.
			Hide();
			batcher.Dispose();
			store.Dispose();
			fx.Shutdown();
			// Only the material made in the constructor is destroyed here.
			if (enemyMaterial != null) UnityEngine.Object.Destroy(enemyMaterial);
		}

		sealed class Body
		{
			public ModelEntry Model;
			public Matrix4x4 Root;
			/// <summary>Per-part motion: turret yaw, clips and rotating parts, rotors.</summary>
			public Matrix4x4[] Motion;
			public Matrix4x4[] Parts;
			public int[] Muzzles;
			public int NextMuzzle;
			/// <summary>
			/// -1 marks a part the model lacks.
			/// </summary>
			public int Yaw = -1, Pitch = -1, Carrier = -1;
			public Matrix4x4 CarrierFromModel;
			public float TurretAngle, Rotor;
			public float RotorUntil;
			public Vector4 Owner;

			public void Init(ModelEntry model, Vector4 owner)
			{
				Model = model;
				Owner = owner;
				Motion = new Matrix4x4[model.parts.Length];
				Parts = new Matrix4x4[model.parts.Length];
				Yaw = model.PartIndex(PartRole.Yaw);
				Pitch = model.PartIndex(PartRole.Pitch);
				// The pitch part carries the muzzles when present; otherwise the yaw part does.
				Carrier = Pitch >= 0 ? Pitch : Yaw;
				// The inverse rest pose takes a model-space anchor into the carrier's local space.
				if (Carrier >= 0) CarrierFromModel = model.parts[Carrier].restToModel.inverse;
				var points = new List<int>();
				// A null anchor list is replaced by an empty one, so the loop below and Muzzle can
				// index it.
				if (model.anchors == null) model.anchors = Array.Empty<ModelAnchor>();
				for (int i = 0; i < model.anchors.Length; i++)
				{
					string muzzle = model.anchors[i].name;
					// Any anchor whose name contains "muzzle", in any case, is a firing point.
					if (muzzle == null || muzzle.IndexOf("muzzle", StringComparison.OrdinalIgnoreCase) < 0) continue;
					points.Add(i);
				}
				Muzzles = points.ToArray();
			}

			public void Pose(float time)
			{
				ModelPart[] parts = Model.parts;
				for (int i = 0; i < parts.Length; i++)
				{
					ModelPart part = parts[i];
					switch (part.role)
					{
						case PartRole.Stroke:
						case PartRole.Spin:
							Motion[i] = part.MotionAt(time);
							break;
						case PartRole.Yaw:
							// Only the yaw part turns with the turret angle.
							Motion[i] = i == Yaw ? Matrix4x4.Rotate(Quaternion.AngleAxis(-TurretAngle * Mathf.Rad2Deg, part.axis)) : Matrix4x4.identity;
							break;
						case PartRole.Rotor:
							Motion[i] = Matrix4x4.Rotate(Quaternion.AngleAxis(Rotor * Mathf.Rad2Deg, part.axis));
							break;
						default:
							Motion[i] = Matrix4x4.identity;
							break;
					}
				}
				// The model combines Root with each part's motion into Parts, which both drawing
				// and Muzzle use.
				Model.PoseParts(ref Root, Motion, Parts);
			}

			/// <summary>Where the next round leaves from - the next of the model's <c>muzzle</c> points, cycled.</summary>
			public Vector3 Muzzle()
			{
				// Without muzzle anchors, shots leave from 70% of the model's height above the
				// root.
				if (Muzzles.Length == 0) return Root.MultiplyPoint3x4(new Vector3(0f, Model.height * 0.7f, 0f));
				ModelAnchor point = Model.anchors[Muzzles[NextMuzzle]];
				// Round robin: with two muzzles, shots alternate between them.
				NextMuzzle = (NextMuzzle + 1) % Muzzles.Length;
				// An anchor on a part follows that part's posed matrix; otherwise it rides the
				// carrier, and failing that the root.
				if (point.part >= 0 && point.part < Parts.Length) return Parts[point.part].MultiplyPoint3x4(point.position);
				if (Carrier >= 0) return Parts[Carrier].MultiplyPoint3x4(CarrierFromModel.MultiplyPoint3x4(point.position));
				return Root.MultiplyPoint3x4(point.position);
			}
		}

		sealed class Building
		{
			public int Type;
			public CellRect Cells;
			public bool Tower;
			public TowerKind Kind;
			public Vector2 Point;
			/// <summary>
			/// Radius is half the longer footprint side; Height is the model's height, or its
			/// bounds top.
			/// </summary>
			public float Radius, Height;
			/// <summary>
			/// Range and Traverse are set only for towers; Cooldown counts down each tower step.
			/// </summary>
			public float Range, Traverse, Cooldown;
			public Body Body = new Body();
			public Enemy Target;
		}

		sealed class Enemy
		{
			public EnemyKind Kind;
			/// <summary>
			/// YawOffset is subtracted from the heading; Altitude lifts flying types; Phase offsets
			/// their bob.
			/// </summary>
			public float YawOffset, Altitude, Phase;
			public Vector2 Point;
			public float Heading;
			public int Hits;
			public float Cooldown;
			public float SpawnAt, DeathAt;
			/// <summary>
			/// Live turns false only in Die; Dying lasts from the killing shot until DeathAt.
			/// </summary>
			public bool Live, Dying;
			public Building Target;
			public Body Body = new Body();
		}

		struct EnemyKind
		{
			public EnemyType Type;
			public int Hits;
			public float Speed;
			public float Range;
			public float Reload;
			public Calibre Gun;
			public string Death;
			/// <summary>
			/// Weight is relative within the unlocked kinds; FirstWave is compared with the wave
			/// counter, which starts at 0.
			/// </summary>
			public float Weight;
			public int FirstWave;
		}

		struct TowerKind
		{
			public StructureType Type;
			public Calibre Gun;
			public float Reload;
			/// <summary>
			/// Damage is subtracted from the target's Hits on every shot.
			/// </summary>
			public int Damage;
		}

		// The enemy roster; the heavier kinds join from later waves.
		static readonly EnemyKind[] Kinds = new[]
		{
			new EnemyKind { Type = EnemyType.Runner, Hits = 4, Speed = 3.2f, Range = 6f, Reload = 0.9f, Gun = Calibre.LightLaser, Death = "enemyDeathSmall", Weight = 0.35f },
			new EnemyKind { Type = EnemyType.Brute, Hits = 5, Speed = 2.6f, Range = 5f, Reload = 0.3f, Gun = Calibre.Gun, Death = "enemyDeathSmall", Weight = 0.35f },
			new EnemyKind { Type = EnemyType.Salvo, Hits = 7, Speed = 2.2f, Range = 6f, Reload = 1.2f, Gun = Calibre.Cannon, Death = "enemyDeathMedium", Weight = 0.2f, FirstWave = 1 },
			new EnemyKind { Type = EnemyType.Ironclad, Hits = 16, Speed = 1.4f, Range = 7f, Reload = 0.22f, Gun = Calibre.Gun, Death = "enemyDeathLarge", Weight = 0.1f, FirstWave = 2 },
		};

		/// <summary>
		/// The base's own guns, on the same pipeline as the enemies' shots.
		/// </summary>
		static readonly TowerKind[] TowerKinds = new[]
		{
			new TowerKind { Type = StructureType.BeamTurret, Gun = Calibre.MediumLaser, Reload = 0.16f, Damage = 1 },
			new TowerKind { Type = StructureType.Mortar, Gun = Calibre.Cannon, Reload = 0.6f, Damage = 2 },
			new TowerKind { Type = StructureType.HeavyLaserTurret, Gun = Calibre.HeavyLaser, Reload = 0.45f, Damage = 2 },
			new TowerKind { Type = StructureType.MissileTower, Gun = Calibre.Cannon, Reload = 1.4f, Damage = 6 },
		};

		// The inner ring, placed in this order around the HQ.
		static readonly StructureType[] Inner = new[]
		{
			StructureType.Smelter, StructureType.SolarGeneratorT1, StructureType.CrystalExtractor, StructureType.Pylon,
			StructureType.Depot, StructureType.SolarGeneratorT1, StructureType.Mine, StructureType.Pylon,
		};

		[Serializable]
		class RigYaw
		{
			/// <summary>
			/// Read from the rig's JSON text by JsonUtility, so the field name must match the key.
			/// </summary>
			public float yawOffset;
		}
	}
}
