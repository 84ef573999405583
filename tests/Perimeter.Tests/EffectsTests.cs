/*
 * Checks the combat-effect and overlay code. Most tests call static rules directly: projectile
 * flight paths, message-pack reading, parsing events into fixed-size feed queues, kill-cause
 * bookkeeping, death-burst selection, and the placement-ring, dash and power-warning rules. Lists
 * builds payloads shaped as a map of named lists of event maps, which the parser and dispatch
 * tests consume. The last test runs the whole path: it resets the initializers, registers the
 * effects by reflection, starts the frame systems, dispatches a typed room message, and runs one
 * frame so the queued mortar impact turns into a blast.
 */
using System;
using System.Reflection;
using Perimeter.Client;
using Perimeter.Client.Effects;
using Perimeter.Client.Overlays;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;
using Xunit;

namespace Perimeter.Tests
{
	/// <summary>
	/// Runs these tests one at a time, because they share static state such as KillLedger, the
	/// registered frame systems and the combat feeds.
	/// </summary>
	[CollectionDefinition(nameof(EffectsTests), DisableParallelization = true)]
	public class EffectsTestsCollection { }

	/// <summary>The effects (001) and overlays (005) parts.</summary>
	[Collection(nameof(EffectsTests))]
	public class EffectsTests
	{
		/// <summary>A map of lists of events, as the combat messages carry them.</summary>
		static byte[] Lists(params (string List, (string Key, object Value)[][] Events)[] lists)
		{
			// Writes a map header with one entry per list, then each list as its name followed by
			// an array of event maps.
			var w = new MsgPackWriter();
			w.WriteMapHeader(lists.Length);
			foreach (var (list, events) in lists)
			{
				w.WriteString(list);
				w.WriteArrayHeader(events.Length);
				foreach (var fields in events)
				{
					w.WriteMapHeader(fields.Length);
					foreach (var (key, value) in fields)
					{
						w.WriteString(key);
						if (value is string s) w.WriteString(s);
						else w.WriteNumber(Convert.ToDouble(value));
					}
				}
			}
			return w.ToArray();
		}

		[Fact]
		public void ProjectileFlightArcsLandWhereTheMessageSays()
		{
			var from = new FlightPoint(-2, 1.5, 3);
			// For every FlightKind, the path must start at the launch x/z (-2, 3) at t = 0 and end
			// at the impact point at t = 1, with the impact y raised by ImpactY. Values are
			// rounded to 6 places to absorb float error.
			foreach (FlightKind kind in Enum.GetValues(typeof(FlightKind)))
			{
				Flight f = ProjectileFlight.Launch(kind, true, from, -2, 3, 0, -14, 11, 2, 0.6);
				var impact = new FlightPoint(-14, 2 + ProjectileFlight.ImpactY, 11);
				FlightPoint end = ProjectileFlight.At(in f, in impact, 1);
				Assert.Equal((-14.0, 2 + ProjectileFlight.ImpactY, 11.0), (Math.Round(end.X, 6), Math.Round(end.Y, 6), Math.Round(end.Z, 6)));
				FlightPoint start = ProjectileFlight.At(in f, in impact, 0);
				Assert.Equal((-2.0, 3.0), (Math.Round(start.X, 6), Math.Round(start.Z, 6)));
			}
			// A mortar shell rises above the straight line between its ends.
			Flight mortar = ProjectileFlight.Launch(FlightKind.Mortar, true, from, 0, 0, 0, -14, 11, 0);
			// The launch point's height is 1.5, so the halfway point must rise above it.
			Assert.True(ProjectileFlight.At(in mortar, new FlightPoint(-14, ProjectileFlight.ImpactY, 11), 0.5).Y > 1.5);
			// Without a launch point, a mortar falls from straight above its impact.
			Flight dropped = ProjectileFlight.Launch(FlightKind.Mortar, false, default, 5, 5, 0, 8, 9, 1);
			Assert.Equal((8.0, 9.0), (dropped.From.X, dropped.From.Z));
			Assert.Equal(28, ProjectileFlight.StingerFlightTicks(0, 0, 10, 0));
		}

		[Fact]
		public void MpReadsCombatMessagesAndItsHashesMatchTheFieldNames()
		{
			var w = new MsgPackWriter();
			w.WriteString("fromX");
			w.WriteString(new string('k', 40));   // str8
			w.WriteNumber(-3.25);
			w.WriteNumber(70000);
			// An array holding a number and a string sits before a trailing 9, so Skip has to step
			// over both nested elements and leave p exactly at the 9.
			w.WriteArrayHeader(2);
			w.WriteNumber(1);
			w.WriteString("x");
			w.WriteNumber(9);
			byte[] b = w.ToArray();
			int p = 0;
			Assert.Equal(Keys.FromX, Mp.ReadStringHash(b, ref p));
			Assert.Equal(Mp.Hash(new string('k', 40)), Mp.ReadStringHash(b, ref p));
			Assert.True(Mp.TryReadNumber(b, ref p, out double neg));
			Assert.True(Mp.TryReadNumber(b, ref p, out double big));
			Assert.Equal((-3.25, 70000.0), (neg, big));
			Mp.Skip(b, ref p);                      // the whole array
			Assert.True(Mp.TryReadNumber(b, ref p, out double after));
			Assert.Equal(9.0, after);
			// The position must equal the length, so every byte was consumed with no early stop or
			// overrun.
			Assert.Equal(b.Length, p);
			Assert.Equal(Mp.Hash("turret"), Keys.Turret);
			// The two coordinate keys must hash differently, or a parser keyed on these hashes
			// could not tell them apart.
			Assert.NotEqual(Keys.ToX, Keys.ToY);
		}

		[Fact]
		public void EventParserTurnsACombatMessageIntoEvents()
		{
			byte[] shots = Lists(
				("shots", new[]
				{
					new (string, object)[] { ("turret", 41), ("target", 9), ("x", 12.5), ("y", 4), ("mount", 1), ("profile", "gun") },
					new (string, object)[] { ("unit", 42), ("mount", "left"), ("flightTicks", 30), ("blastRadius", 2) },
				}),
				("collapses", new[] { new (string, object)[] { ("x", 3), ("y", 5) } }));
			// Capacity 2 against three events forces an overflow.
			var queue = new FeedQueue(2);
			// The return value is the number queued (2), not the number received (3).
			Assert.Equal(2, EventParser.ParseLists(shots, queue));
			ref CombatEvent a = ref queue.Items[0];
			Assert.Equal((41, 9, 12.5f, 4f, 1, true, Keys.ProfileGun, Mp.Hash("shots")),
				(a.Shooter, a.Target, a.X, a.Y, a.Mount, a.HasMount, a.Profile, a.List));
			ref CombatEvent b = ref queue.Items[1];
			// A string mount leaves Mount at -1 and HasMount false, keeping only its hash in
			// MountName. blastRadius lands in Radius, and an absent state reads -1.
			Assert.Equal((42, -1, false, Mp.Hash("left"), 30, 2f, -1), (b.Shooter, b.Mount, b.HasMount, b.MountName, b.FlightTicks, b.Radius, b.State));
			// The full queue drops the third event, steps over it, and counts it.
			Assert.Equal((2, 3, 1), (queue.Count, queue.Received, queue.Dropped));

			// beamFire carries (shooter, target, damage) triples; a trailing part triple is left.
			var w = new MsgPackWriter();
			w.WriteNumberList(new double[] { 7, 8, 12.5, 9 });
			var beams = new FeedQueue(4);
			// Capacity 4 leaves room, so the count of 1 comes from the triple rule and not from
			// overflow.
			Assert.Equal(1, EventParser.ParseTriples(w.ToArray(), beams));
			Assert.Equal((7, 8, 12.5f), (beams.Items[0].Shooter, beams.Items[0].Target, beams.Items[0].Damage));
		}

		[Fact]
		public void KillLedgerAndDeathPathsPickTheDeathForAKind()
		{
			// The ledger is static, so it is cleared before and after this test to keep other hits
			// out.
			KillLedger.Clear();
			KillLedger.Note(5, HitClass.Light, 10f);
			// A light hit noted at time 10 still decides a kill at 11. A later explosive hit at
			// 10.5 replaces it, and by 15 the last hit has lapsed, giving Unknown.
			Assert.Equal(KillCause.Light, KillLedger.Cause(5, (int)EnemyType.Runner, 11f));
			KillLedger.Note(5, HitClass.Explosive, 10.5f);
			Assert.Equal(KillCause.Explosive, KillLedger.Cause(5, (int)EnemyType.Runner, 11f));
			Assert.Equal(KillCause.Unknown, KillLedger.Cause(5, (int)EnemyType.Runner, 15f));
			// Bursters and Detonators die by their own blast, whatever hit them.
			Assert.Equal(KillCause.Explosive, KillLedger.Cause(6, (int)EnemyType.Detonator, 0f));
			KillLedger.Clear();

			// A light kill yields a step of -1 with no debris or scorch; Stepped applies that rung
			// shift below.
			DeathPaths.Effects(KillCause.Light, out int step, out bool debris, out bool scorch);
			Assert.Equal((-1, false, false), (step, debris, scorch));
			Assert.Equal(BlastKind.EnemyDeathMedium, DeathPaths.EnemyDeath((int)EnemyType.Brute));
			Assert.Equal(BlastKind.EnemyDeathBoss, DeathPaths.EnemyDeath((int)EnemyType.CitadelPyre));   // folds to its colossus
			Assert.Equal(BlastKind.EnemyDeathSwarm, DeathPaths.EnemyDeath((int)EnemyType.Rivet));
			Assert.Equal(BlastKind.EnemyDeathLarge, DeathPaths.UnitDeath((int)UnitType.Bastion));
			Assert.Equal(BlastKind.UnitDeath, DeathPaths.UnitDeath((int)UnitType.EngineerT1));
			// A light kill steps the burst one rung down, clamped at the swarm.
			Assert.Equal(BlastKind.EnemyDeathSmall, DeathPaths.Stepped(BlastKind.EnemyDeathMedium, -1));
			// Stepping is clamped at both ends: the swarm cannot go lower and the boss cannot go
			// higher.
			Assert.Equal(BlastKind.EnemyDeathSwarm, DeathPaths.Stepped(BlastKind.EnemyDeathSwarm, -1));
			Assert.Equal(BlastKind.EnemyDeathBoss, DeathPaths.Stepped(BlastKind.EnemyDeathBoss, 1));
			Assert.Equal((0, 1, 2), (DeathPaths.StructureDeathClass((int)StructureType.GunTurret),
				DeathPaths.StructureDeathClass((int)StructureType.Depot), DeathPaths.StructureDeathClass((int)StructureType.FactoryT1)));
			Assert.True(DeathPaths.DetonatesOnDeath((int)StructureType.MissileTower));
			Assert.False(DeathPaths.DetonatesOnDeath((int)StructureType.Depot));
		}

		[Fact]
		public void OverlayRulesForAPlacementRingAndAPowerWarning()
		{
			// A turret's ring is its reach, with the deadzone inside; a radar its siting radius.
			Assert.True(CursorColors.PlacementRange((int)StructureType.Mortar, out float max, out float min, out bool weapon));
			Assert.Equal((48f, 8f, true), (max, min, weapon));
			Assert.True(CursorColors.PlacementRange((int)StructureType.Radar, out max, out min, out weapon));
			Assert.Equal((20f, 0f, false), (max, min, weapon));
			Assert.False(CursorColors.PlacementRange((int)StructureType.Belt, out _, out _, out _));
			Assert.Equal("ore", PlacementHighlight.KindOf((int)StructureType.Mine));
			Assert.Equal("substrate", PlacementHighlight.KindOf((int)StructureType.SubstrateSubstation));
			// The dashed deadzone ring: 16 dashes of 3 quads at radius 4, a floor of 8 dashes when small.
			Assert.Equal((16, 288, 8, 1), (BandRules.RingDashes(4f, true), BandRules.RingVertexCost(4f, true),
				BandRules.RingDashes(1f, true), BandRules.RingDashes(4f, false)));
			Assert.Equal(0, BandRules.RingVertexCost(0f, false));

			// The no-power bolt: lit 5 s into the standing condition, blinking every 400 ms.
			Assert.False(PowerWarningRules.Visible(1000, 5999));
			Assert.True(PowerWarningRules.Visible(1000, 6200));
			Assert.False(PowerWarningRules.Visible(1000, 6500));
			Assert.False(PowerWarningRules.Visible(-1, 99999));
			Assert.True(PowerWarningRules.DisconnectedVisible(0, 1100));
			Assert.False(PowerWarningRules.Needs((int)StructureType.GunTurret, 2));   // an unbuilt site
		}

		[Fact]
		public void CombatMessageThroughRawMessagesReachesTheEffectsInAFrame()
		{
			// Statics are reset first. The private Register is then invoked by reflection so the
			// effects are hooked up before the frame systems start.
			Perimeter.Player.Program.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
			typeof(EffectsBoot).GetMethod("Register", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			FrameSystems.InitAll();
			try
			{
				byte[] payload = Lists(("impacts", new[] { new (string, object)[] { ("x", 6), ("y", 7), ("blastRadius", 3) } }));
				// The frame is the mortarImpacts type header followed directly by the payload.
				byte[] head = GameSession.TypeHeader("mortarImpacts");
				var frame = new byte[head.Length + payload.Length];
				head.CopyTo(frame, 0);
				payload.CopyTo(frame, head.Length);
				int fired = Blasts.Fired;
				// Dispatch only queues the impact. The blast fires when the frame loop runs, which
				// is why the feed and the blast count are checked before and after the run.
				Assert.True(GameSession.DispatchRoomData(frame));
				Assert.Equal(1, CombatFeeds.MortarImpacts.Count);
				FrameLoop.Run(1f / 60f, null, null);
				Assert.Equal(0, CombatFeeds.MortarImpacts.Count);
				Assert.Equal(fired + 1, Blasts.Fired);
			}
			finally
			{
				// Shutting down and rerunning the initializers leaves no registrations behind for
				// later tests.
				FrameSystems.ShutdownAll();
				Perimeter.Player.Program.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
			}
		}
	}
}
