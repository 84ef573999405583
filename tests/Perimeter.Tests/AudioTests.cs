/*
 * Exercises the client audio code through its entry points: music rendered by MusicGenerator
 * through an AudioSource, fixed points on the AudioPolicy curves, VoiceLimiter admission and
 * stealing, CooldownGate timing, and MusicIntensity's choice of stingers and targets.
 * AudioTriggers runs against two fakes. One is a world backed by a dictionary, whose visible area
 * is x below 100. The other is a sink that records every cue it is asked to play, so each test
 * compares that list with the expected cues and positions.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client;
using Perimeter.Client.Audio;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;
using Xunit;

namespace Perimeter.Tests
{
	public class AudioTests
	{
		/// <summary>The music generator on a playing source, as the engine joins it, at a steady intensity.</summary>
		static float[] Music(uint seed, float intensity)
		{
			var go = new GameObject("music");
			var source = go.AddComponent<AudioSource>();
			var music = go.AddComponent<MusicGenerator>();
			music.Seed = seed;
			// The generator is attached to the source before Play, so the samples read below come
			// from MusicGenerator with this seed.
			source.generator = music;
			source.Play();
			Assert.True(MusicGenerator.SetLevel(source, intensity, 0f, false));
			// All 240000 samples (48000 * 5) are pulled in one GetOutputData call, with 0 as the
			// second argument.
			var samples = new float[48000 * 5];
			source.GetOutputData(samples, 0);
			// The object is destroyed after reading, so each call renders from a new source and
			// generator.
			UnityEngine.Object.Destroy(go);
			return samples;
		}

		static double Rms(float[] s)
		{
			double e = 0;
			// Only the second half is measured: for 240000 samples the loop sums squares from
			// index 120000 onward and divides by the 120000 entries summed.
			for (int i = s.Length / 2; i < s.Length; i++) e += s[i] * s[i];
			return Math.Sqrt(e / (s.Length - s.Length / 2));
		}

		[Fact]
		public void MusicIsBoundedRepeatableAndFollowsItsIntensity()
		{
			float[] calm = Music(7, 0.05f), fight = Music(7, 0.95f);
			// Fight output must stay within [-1, 1], repeat exactly for the same seed, differ for
			// seed 8, and have more than twice the calm RMS; calm itself must exceed 0.01.
			foreach (float s in fight) Assert.InRange(s, -1f, 1f);
			Assert.Equal(fight, Music(7, 0.95f));
			Assert.NotEqual(fight, Music(8, 0.95f));
			Assert.True(Rms(calm) > 0.01);
			Assert.True(Rms(fight) > 2 * Rms(calm));
		}

		[Fact]
		public void PolicyAttenuatesStacksAndLimits()
		{
			// Pins single points on each curve: loudness 1.8 must give 0.5^0.7, about 0.616, while
			// 0.9 keeps full gain, so changing a constant in AudioPolicy breaks one of these.
			Assert.Equal(1f, AudioPolicy.AttenuationAt(9f));
			Assert.Equal(0.25f, AudioPolicy.AttenuationAt(34.5f), 4);
			Assert.Equal(0f, AudioPolicy.AttenuationAt(60f));
			Assert.Equal(0.5f, AudioPolicy.StackGain(3), 4);
			Assert.Equal(1f, AudioPolicy.LoudnessGain(0.9f));
			Assert.Equal(MathF.Pow(0.5f, 0.7f), AudioPolicy.LoudnessGain(1.8f), 4);
			Assert.Equal(0.3f, AudioPolicy.ZoomGain(AudioPolicy.ZoomDamping(400f)), 4);
			Assert.Equal(0.5f, AudioPolicy.MusicDuck(0.475f), 3);
			Assert.Equal(0.95f, AudioPolicy.PitchFor(0), 4);
			Assert.Equal(0f, AudioPolicy.MusicFadeStep(0.2f, true, 0.25f));
			Assert.Equal(0.5f, AudioPolicy.MusicFadeStep(0f, false, 0.25f), 4);
		}

		[Fact]
		public void LimiterStealsTheOldestOfTheCueAndOfTheBus()
		{
			// The test expects Sfx to hold three voices and Ui to admit none, matching the array
			// 3, 0.
			var limiter = new VoiceLimiter(new[] { 3, 0 });
			int a = limiter.Admit(AudioBus.Sfx, 1, 0, 2).Id;
			int b = limiter.Admit(AudioBus.Sfx, 1, 10, 2).Id;
			// Cue 1 already has two voices and the last argument is 2, so this third admit steals
			// a, the oldest of that cue, and reports no bus steal (-1).
			Admission c = limiter.Admit(AudioBus.Sfx, 1, 20, 2);
			Assert.Equal((a, -1), (c.StolenA, c.StolenB));
			Assert.Equal(AudioPolicy.StackGain(1), c.StackGain, 4);
			limiter.Admit(AudioBus.Sfx, 2, 30);
			// Sfx now holds b, c and cue 2, so cue 3 at time 40 finds the bus full and steals b,
			// the oldest left; with a, that makes two steals.
			Assert.Equal(b, limiter.Admit(AudioBus.Sfx, 3, 40).StolenB);
			Assert.Equal(2, limiter.Stolen);
			Assert.Equal(-1, limiter.Admit(AudioBus.Ui, 4, 50).Id);
			// Releasing c leaves the voices of cue 2 and cue 3.
			limiter.Release(c.Id);
			Assert.Equal(2, limiter.ActiveCount(AudioBus.Sfx));
		}

		[Fact]
		public void CooldownGatePassesAtTheGapPerCueAndResets()
		{
			var gate = new CooldownGate();
			Assert.True(gate.TryFire(1, 0, 100));
			// With a gap of 100, cue 1 blocks at 60 while cue 2 fires at 60, because timing is
			// kept per cue. Cue 1 fires again at exactly 100, blocks at 150 since its last fire
			// was at 100, and Reset clears that record.
			Assert.False(gate.TryFire(1, 60, 100));
			Assert.True(gate.TryFire(2, 60, 100));
			Assert.True(gate.TryFire(1, 100, 100));
			Assert.False(gate.TryFire(1, 150, 100));
			gate.Reset();
			Assert.True(gate.TryFire(1, 150, 100));
		}

		[Fact]
		public void MusicIntensityPicksStingersAndTargets()
		{
			var between = new MusicInput { Phase = MusicIntensity.BetweenWaves, SecondsUntilWave = 10f };
			var wave = new MusicInput { Phase = "wave", WaveNumber = 8 };
			// Each later state is built by copying an earlier one and changing one field, so wave,
			// boss, lost and over differ only where they are set.
			var boss = wave;
			boss.BossActive = true;
			var lost = wave;
			lost.Defeated = true;
			var over = lost;
			over.Outcome = MusicIntensity.DefeatOutcome;
			Assert.Equal(MusicStinger.WaveStart, MusicIntensity.Stinger(between, wave));
			Assert.Equal(MusicStinger.WaveCleared, MusicIntensity.Stinger(wave, between));
			// A default previous state yields no stinger, and neither does the step from lost to
			// over, where the defeat was already flagged.
			Assert.Equal(MusicStinger.None, MusicIntensity.Stinger(default, wave));
			Assert.Equal(MusicStinger.Boss, MusicIntensity.Stinger(wave, boss));
			Assert.Equal(MusicStinger.Defeat, MusicIntensity.Stinger(wave, lost));
			Assert.Equal(MusicStinger.None, MusicIntensity.Stinger(lost, over));
			Assert.Equal(0.65f, MusicIntensity.Target(wave), 4);
			Assert.Equal(MusicIntensity.BossFloor, MusicIntensity.Target(boss), 4);
			Assert.Equal(0.19f, MusicIntensity.Target(between), 4);
			Assert.Equal(MusicIntensity.Defeat, MusicIntensity.Target(over));
			// Over one second from the extremes, intensity rises by 0.39 to 0.40 but falls by
			// less, so it climbs faster than it drops.
			float up = MusicIntensity.Step(0f, 1f, 1f), down = 1f - MusicIntensity.Step(1f, 0f, 1f);
			Assert.InRange(up, 0.39f, 0.40f);
			Assert.True(down < up);
		}

		sealed class FakeWorld : IAudioWorld
		{
			public readonly Dictionary<int, (EntityKind kind, int type, float x, float y)> Entities = new();
			public int Count => Entities.Count;
			/// <summary>
			/// At, TryGetCharge and TryGetHp throw, so any call to them from the code under test
			/// fails the test.
			/// </summary>
			public void At(int index, out int id, out EntityKind kind, out int type, out float x, out float y) => throw new NotSupportedException();
			public bool TryGet(int id, out EntityKind kind, out int type, out float x, out float y)
			{
				// An unknown id returns false with the default tuple's zeros in the out values.
				bool found = Entities.TryGetValue(id, out var e);
				(kind, type, x, y) = e;
				return found;
			}
			public bool TryGetCharge(int id, out float charge, out int weaponTarget) => throw new NotSupportedException();
			/// <summary>
			/// Only points with x below 100 are visible, which is why the Runner removed at x = 500
			/// plays nothing below.
			/// </summary>
			public bool Visible(float x, float y) => x < 100f;
			public int NeedOf(int id) => 0;
			public bool TryGetHp(int id, out float hp) => throw new NotSupportedException();
		}

		sealed class FakeSink : ICueSink
		{
			public readonly List<(int cue, float x, float y)> Played = new();
			public bool InRange(float x, float y) => true;
			/// <summary>
			/// Flat plays are recorded with NaN coordinates, which keeps them apart from positioned
			/// plays.
			/// </summary>
			public void PlayFlat(int cue) => Played.Add((cue, float.NaN, float.NaN));
			public void Play(int cue, float x, float y) => Played.Add((cue, x, y));
		}

		[Fact]
		public void TriggersPickTheCueForACombatEvent()
		{
			var world = new FakeWorld();
			world.Entities[1] = (EntityKind.Structure, (int)StructureType.AutocannonBattery, 10f, 20f);
			world.Entities[2] = (EntityKind.Enemy, (int)EnemyType.Runner, 30f, 40f);
			var sink = new FakeSink();
			var triggers = new AudioTriggers(sink, world);
			// Turret 1 is a known autocannon in the world, so the expected list has the autocannon
			// cue at the turret's position, 10, 20.
			triggers.OnTurretShot(new TurretShotEventMessage { Turret = 1, Target = 2 });
			// Turret 9 is not in the world, and the expected cue is the light fire cue at the
			// target's position, 30, 40.
			triggers.OnTurretShot(new TurretShotEventMessage { Turret = 9, Target = 2 });
			triggers.OnRemoved(new EntityEvent { Id = 3, Kind = EntityKind.Enemy, Type = (int)EnemyType.ColossusPyre, X = 5, Y = 6 });
			triggers.OnRemoved(new EntityEvent { Id = 4, Kind = EntityKind.Enemy, Type = (int)EnemyType.Runner, X = 500, Y = 6 });
			// Only three cues are expected, because the second removal lies outside the visible
			// area.
			Assert.Equal(new[] { (Cues.TurretAutocannonFire, 10f, 20f), (Cues.TurretLightFire, 30f, 40f), (Cues.EnemyDeathLarge, 5f, 6f) }, sink.Played);
		}

		[Fact]
		public void StructureDeathPlaysOnceWhenBothHalvesMatch()
		{
			var sink = new FakeSink();
			var triggers = new AudioTriggers(sink, new FakeWorld());
			int turret = (int)StructureType.LightTurret;
			// A destruction message alone plays nothing; the cue waits for the matching removal.
			triggers.OnStructureDestroyed(new StructureDestroyedMessageDestroyed { Id = 5, Type = turret, X = 12, Y = 4 });
			Assert.Empty(sink.Played);
			var removal = new EntityEvent { Id = 5, Kind = EntityKind.Structure, Type = turret, X = 12.9f, Y = 4, Operational = true };
			triggers.OnRemoved(removal);
			// Repeating the same removal must not play the cue a second time.
			triggers.OnRemoved(removal);
			// The expected position is the footprint centre for cell 12, 4, with 0 as the fourth
			// argument, plus half a cell on each axis.
			TypeTables.FootprintCenterCell(turret, 12, 4, 0, out float cx, out float cy);
			Assert.Equal(new[] { (Cues.StructureDeath, cx + 0.5f, cy + 0.5f) }, sink.Played);
			// For id 6 the message says X = 1 but the removal says X = 2, so the halves disagree
			// and no second cue is recorded.
			triggers.OnStructureDestroyed(new StructureDestroyedMessageDestroyed { Id = 6, Type = turret, X = 1, Y = 1 });
			triggers.OnRemoved(new EntityEvent { Id = 6, Kind = EntityKind.Structure, Type = turret, X = 2, Y = 1, Operational = true });
			Assert.Single(sink.Played);
		}
	}
}
