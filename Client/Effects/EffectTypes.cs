/*
 * Shared value types for the effects code: enums naming weapon arcs, beams, blasts, marks and draw
 * modes, bit flags for particles, and plain field structs. The structs that carry Pad fields lay
 * out to whole multiples of 16 bytes. GpuBeamGlow, for instance, is three groups of a Vector3 and
 * a float. Keep field order and sizes intact when editing these structs.
 */
using System;
using UnityEngine;

namespace Perimeter.Client.Effects {
	/// <summary>
	/// Mortar through Howitzer share names and values with FlightKind, but the numbers part after
	/// that: Strategic is 4 here and 8 there.
	/// </summary>
	public enum ArcKind : byte {
		Mortar = 0,
		SuperMortar = 1,
		Spitter = 2,
		Howitzer = 3,
		Strategic = 4,
		Nuclear = 5,
		Bomb = 6,
		Plasma = 7,
	}

	public enum BeamLightKind : byte {
		LightLaser = 0,
		MediumLaser = 1,
		HeavyLaser = 2,
		Rail = 3,
		TowerBeam = 4,
		SiegeBeam = 5,
		Build = 6,
		Reclaim = 7,
		Weld = 8,
		/// <summary>
		/// Count equals the number of members before it, as do the Count members of BlastKind,
		/// BodyPool and MarkKind.
		/// </summary>
		Count = 9,
	}

	public struct BeamLink {
		public int Unit;
		public int Target;
		public float Rate;
	}

	/// <summary>
	/// This is the only enum here backed by int rather than byte.
	/// </summary>
	public enum BlastKind : int {
		EnemyDeathSwarm = 0,
		EnemyDeathSmall = 1,
		EnemyDeathMedium = 2,
		EnemyDeathLarge = 3,
		UnitDeath = 4,
		MortarImpact = 5,
		SuperMortarImpact = 6,
		HowitzerImpact = 7,
		SpitterImpact = 8,
		PlasmaImpact = 9,
		PrismSplash = 10,
		StructureDeathSmall = 11,
		StructureDeathMedium = 12,
		StructureDeathLarge = 13,
		Strategic = 14,
		Nuclear = 15,
		EnemyDeathBoss = 16,
		CommanderDeath = 17,
		HqDeath = 18,
		ShieldCollapse = 19,
		MeteorImpact = 20,
		Count = 21,
	}

	public enum BodyPool : byte {
		MortarShell = 0,
		SpitterShell = 1,
		Stinger = 2,
		Lancer = 3,
		MissileTower = 4,
		Ranger = 5,
		Strategic = 6,
		Count = 7,
	}

	public struct BurstDecalRecord {
		public Vector2 Centre;
		public float Birth;
		public float Ttl;
		public float Size0;
		public float SizeGrowth;
		public float RampRow;
		public float Rotation;
		public Vector4 Rect;
		public float Additive;
		public float Lift;
		/// <summary>
		/// Pad0 and Pad1 bring the size from 56 to 64 bytes.
		/// </summary>
		public float Pad0;
		public float Pad1;
	}

	public enum BurstKind : byte {
		Particles = 0,
		Decal = 1,
		Quad = 2,
		Spawn = 3,
	}

	public struct BurstParticle {
		public Vector3 Pos;
		public float Birth;
		public Vector3 Vel;
		public float Life;
		public float Size0;
		public float Grow;
		public float Ease;
		public float Drag;
		public float Gravity;
		public float RampRow;
		public float RotStart;
		public float RotVel;
		public float Soft;
		public float Stretch;
		/// <summary>
		/// A packed uint colour, like the Color fields of GpuLaser, GpuParticle and GpuStreak.
		/// </summary>
		public uint Tint;
		public float Lit;
		public Vector4 Rect;
	}

	/// <summary>
	/// Speed, GravityY and the two pads close the last 16-byte group, for 112 bytes in all.
	/// </summary>
	public struct BurstQuadRecord {
		public Vector3 Origin;
		public float Birth;
		public Vector3 Dir;
		public float Ttl;
		public float Size0;
		public float Length0;
		public float SizeGrowth;
		public float FrontOffset;
		public float RampRow;
		public float Rotation;
		public float HasFront;
		public float HasSide;
		public Vector4 FrontRect;
		public Vector4 SideRect;
		public float Speed;
		public float GravityY;
		public float Pad0;
		public float Pad1;
	}

	public enum Calibre : byte {
		LightLaser = 0,
		MediumLaser = 1,
		HeavyLaser = 2,
		Gun = 3,
		Cannon = 4,
	}

	/// <summary>
	/// Pos and Birth fill one 16-byte group, and Uv, Strength and Pad fill the second, for 32
	/// bytes.
	/// </summary>
	public struct DecalVertex {
		public Vector3 Pos;
		public float Birth;
		public Vector2 Uv;
		public float Strength;
		public float Pad;
	}

	/// <summary>
	/// Seven floats, 28 bytes, with no padding.
	/// </summary>
	public struct FireballSample {
		public float Lift;
		public float Radius;
		public float Life;
		public float Stretch;
		public float Spread;
		public float Tail;
		public float Crown;
	}

	public struct Flight {
		public FlightKind Kind;
		public FlightPoint From;
		public double Shape;
	}

	public enum FlightKind : byte {
		Mortar = 0,
		SuperMortar = 1,
		Spitter = 2,
		Howitzer = 3,
		Stinger = 4,
		Lancer = 5,
		MissileTower = 6,
		Ranger = 7,
		Strategic = 8,
		Nuclear = 9,
		Plasma = 10,
	}

	public struct GpuBeamGlow {
		public Vector3 A;
		public float Radius;
		public Vector3 B;
		public float Pad;
		public Vector3 Color;
		public float Pad1;
	}

	public struct GpuLaser {
		public Vector3 A;
		public float Width;
		public Vector3 B;
		public float Core;
		public uint Color;
		public float Intensity;
		public float AlphaA;
		public float AlphaB;
		public float Seed;
		public float Noise;
		public float Scroll;
		public float Motes;
		public float Swirl;
		public float Flat;
		/// <summary>
		/// Pad1 and Pad2 take the size from 72 to 80 bytes.
		/// </summary>
		public float Pad1;
		public float Pad2;
	}

	public struct GpuParticle {
		public Vector3 Pos;
		public float Birth;
		public Vector3 Vel;
		public float Life;
		public float Size0;
		public float Size1;
		public float Drag;
		public float Gravity;
		public uint Color0;
		public uint Color1;
		public uint Flags;
		public float Intensity;
	}

	public struct GpuStreak {
		public Vector3 A;
		public float Width;
		public Vector3 B;
		public float Core;
		public uint Color;
		public float Intensity;
		public float AlphaA;
		public float AlphaB;
	}

	public enum HitClass : byte {
		Light = 0,
		Heavy = 1,
		Explosive = 2,
	}

	/// <summary>
	/// Shares the Light, Heavy and Explosive values with HitClass and adds Unknown as 3.
	/// </summary>
	public enum KillCause : byte {
		Light = 0,
		Heavy = 1,
		Explosive = 2,
		Unknown = 3,
	}

	public enum LaserClass : byte {
		Light = 0,
		Medium = 1,
		Heavy = 2,
		Siege = 3,
		Rail = 4,
		Beamer = 5,
	}

	public enum MarkKind : byte {
		Tread = 0,
		Tyre = 1,
		Foot = 2,
		Impact = 3,
		Burn = 4,
		Scorch = 5,
		Count = 6,
	}

	public enum MissileKind : byte {
		Stinger = 0,
		Lancer = 1,
		MissileTower = 2,
		Ranger = 3,
		Guardian = 4,
	}

	/// <summary>
	/// Each value is a single distinct bit, so flags combine with | and are tested with &amp;. No
	/// constant here uses 16 or 32.
	/// </summary>
	public static class ParticleFlags {
		public const uint Additive = 1u;
		public const uint Ground = 2u;
		public const uint Spark = 4u;
		public const uint FadeIn = 8u;
		public const uint Legacy = 64u;
		public const uint Settle = 128u;
		public const uint Burn = 256u;
	}

	public struct ProjectionRect {
		public float CentreX;
		public float CentreZ;
		public float Yaw;
		public float Width;
		public float Length;
	}

	public enum RingId : byte {
		Particles = 0,
		Flames = 1,
		Decals = 2,
	}

	public struct SegmentHandle {
		public MarkKind Kind;
		public int Slot;
		public uint Serial;
		public bool Valid;
	}

	/// <summary>
	/// ReadOnlySpan is a ref struct, so a handler can read the payload during the call but cannot
	/// keep it in a field. Copy the bytes to retain them.
	/// </summary>
	public delegate void SpanHandler(ReadOnlySpan<byte> payload);

	public enum StreakDraw : byte {
		Batched = 0,
		CoreAndGlow = 1,
		PerStreak = 2,
	}
}
