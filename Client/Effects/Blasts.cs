/*
 * Defines particle-burst recipes and the routines that turn them into particles and light flashes.
 * Each Preset bundles ranges for count, life, speed and size, plus growth, drag, gravity, spawn
 * radius, a direction limit, two packed colours, intensity, flag bits and a target ring. Fire
 * passes an event name and a flash, both chosen by blast kind, to the context's Bursts and Lights.
 * Emit and EmitAlong each write p.Count particles into the preset's ring, one slot from Next per
 * particle. BodyBatch separately stores a capped list of matrices and draws them instanced with a
 * single material.
 */
using UnityEngine;

namespace Perimeter.Client.Effects {

/// <summary>Parameters for one particle burst and the ring it is written to.</summary>
public readonly struct Preset {
    public readonly int Count;
    public readonly float LifeMin, LifeMax, SpeedMin, SpeedMax, SizeMin, SizeMax;
    public readonly float Grow, Drag, Gravity, Spawn, MinY, Intensity;
    public readonly uint Color0, Color1, Flags;
    public readonly RingId Ring;

    /// <summary>
    /// Arguments run count, then min/max ranges for life, speed and size, then grow, drag, gravity,
    /// spawn, MinY, start RGB and alpha, end RGB and alpha, intensity and flags. Each RGB is
    /// combined with its alpha by Fx.Pack, and the ring starts as Particles.
    /// </summary>
    public Preset(int count, float lifeMin, float lifeMax, float speedMin, float speedMax,
                  float sizeMin, float sizeMax, float grow, float drag, float gravity,
                  float spawn, float minY, uint rgb0, float a0, uint rgb1, float a1,
                  float intensity, uint flags) {
        Count = count; LifeMin = lifeMin; LifeMax = lifeMax; SpeedMin = speedMin; SpeedMax = speedMax;
        SizeMin = sizeMin; SizeMax = sizeMax; Grow = grow; Drag = drag; Gravity = gravity;
        Spawn = spawn; MinY = minY; Intensity = intensity;
        Color0 = Fx.Pack(rgb0, a0); Color1 = Fx.Pack(rgb1, a1); Flags = flags;
        Ring = RingId.Particles;
    }

    /// <summary>
    /// Each helper copies the whole preset and changes one field, so a chain such as new
    /// Preset(...).In(RingId.Flames) yields a new value and leaves the source untouched.
    /// </summary>
    public Preset WithCount(int count) => new Preset(in this, count);
    private Preset(in Preset p, int count) { this = p; Count = count; }
    public Preset In(RingId ring) => new Preset(in this, ring);
    private Preset(in Preset p, RingId ring) { this = p; Ring = ring; }
}

public static class Blasts {
    /// <summary>
    /// Read against the constructor: one particle living 0.10–0.14 with no speed, size 0.8–0.9
    /// growing ×1.6, fading from 0xFFF2D0 at alpha 1 to 0xFF9A40 at alpha 0, intensity 3.5,
    /// additive, in the Flames ring.
    /// </summary>
    public static readonly Preset Flash = new Preset(1, 0.10f, 0.14f, 0f, 0f, 0.8f, 0.9f, 1.6f, 0f,
        0f, 0f, 0f, 0xFFF2D0, 1f, 0xFF9A40, 0f, 3.5f, Additive).In(RingId.Flames);
    /// <summary>
    /// GroundFlag makes Emit pin each particle 0.03 above the burst height; this preset writes to
    /// the Decals ring.
    /// </summary>
    public static readonly Preset GroundFlash = new Preset(1, 0.16f, 0.22f, 0f, 0f, 1.1f, 1.3f, 1.4f,
        0f, 0f, 0f, 0f, 0xFFB060, 0.8f, 0xFF7020, 0f, 1.6f, Additive | GroundFlag).In(RingId.Decals);
    public static readonly Preset Flame = new Preset(8, 0.35f, 0.60f, 0.8f, 2.4f, 0.2f, 0.34f, 2f, 3f, -0.6f,
        0.15f, 0.1f, 0xFFC060, 1f, 0xB02A08, 0f, 2.4f, Additive);
    public static readonly Preset Spark = new Preset(8, 0.20f, 0.45f, 3f, 7f, 0.03f, 0.05f, 0.6f, 1.5f,
        9f, 0.05f, -0.2f, 0xFFF0B0, 1f, 0xFF7020, 0f, 3f, Additive | Streak);
    public static readonly Preset Smoke = new Preset(6, 0.9f, 1.6f, 0.4f, 1.2f, 0.25f, 0.4f, 3f, 2f,
        -0.4f, 0.2f, 0.3f, 0x4A4440, 0.5f, 0x302C28, 0f, 1f, Lerp);
    /// <summary>
    /// Flags 0 sets none of the four bits.
    /// </summary>
    public static readonly Preset Dirt = new Preset(4, 0.6f, 1.0f, 2f, 4f, 0.06f, 0.12f, 1f, 0.5f, 9.8f,
        0.15f, 0.4f, 0x4A3A2A, 1f, 0x4A3A2A, 0.7f, 1f, 0);
    public static readonly Preset Debris = new Preset(8, 1.0f, 1.6f, 2f, 5f, 0.08f, 0.16f, 1f, 0.3f, 9.8f,
        0.3f, 0.3f, 0x2A2A2A, 1f, 0x1A1A1A, 0.8f, 1f, 0);
    public static readonly Preset ElectricSpark = new Preset(12, 0.15f, 0.40f, 3f, 8f, 0.03f, 0.05f, 0.5f,
        2f, 4f, 0.1f, -0.3f, 0xDFF6FF, 1f, 0x3AA0FF, 0f, 3.5f, Additive | Streak);
    public static readonly Preset ElectricFlash = new Preset(1, 0.10f, 0.14f, 0f, 0f, 0.9f, 1.0f, 1.5f,
        0f, 0f, 0f, 0f, 0xC8F0FF, 1f, 0x3AA0FF, 0f, 3.5f, Additive).In(RingId.Flames);
    public static readonly Preset MuzzleFlash = new Preset(1, 0.05f, 0.08f, 0f, 0f, 0.18f, 0.24f, 1.3f, 0f,
        0f, 0f, 0f, 0xFFFFFF, 1f, 0xFFFFFF, 0f, 3f, Additive).In(RingId.Flames);
    public static readonly Preset MuzzleSpark = new Preset(3, 0.08f, 0.16f, 3f, 6f, 0.02f, 0.03f, 0.6f,
        3f, 0f, 0f, 0f, 0xFFF0C0, 1f, 0xFFA040, 0f, 3f, Additive | Streak);
    public static readonly Preset HitFlash = new Preset(1, 0.06f, 0.10f, 0f, 0f, 0.16f, 0.22f, 1.5f,
        0f, 0f, 0f, 0f, 0xFFFFFF, 1f, 0xFFFFFF, 0f, 2.5f, Additive);
    public static readonly Preset HitSpark = new Preset(3, 0.10f, 0.24f, 1.4f, 3.2f, 0.02f, 0.035f, 0.6f,
        2f, 6f, 0.02f, -0.5f, 0xFFFFFF, 1f, 0xFFFFFF, 0f, 3f, Additive | Streak);
    /// <summary>
    /// A MinY below −0.99, as in the trail presets, makes Emit pick directions over the whole
    /// sphere instead of calling Fx.UpCone.
    /// </summary>
    public static readonly Preset MissileTrail = new Preset(1, 0.65f, 1.0f, 0.04f, 0.12f, 0.1f, 0.17f, 3.1f,
        4f, -0.2f, 0.025f, -1f, 0xD6D2CA, 0.75f, 0x6E6A64, 0f, 1f, Lerp);
    public static readonly Preset ShellTrail = new Preset(3, 0.45f, 0.9f, 0.15f, 0.45f, 0.14f, 0.266f, 2.2f,
        4f, -0.2f, 0.25f, -1f, 0xD6D2CA, 0.55f, 0x6E6A64, 0f, 1f, Lerp);
    public static readonly Preset Ignition = new Preset(7, 0.09f, 0.18f, 1.5f, 3.5f, 0.055f, 0.11f, 1.5f,
        4f, 0f, 0.015f, 0.6f, 0xFFD890, 1f, 0xFF6A20, 0f, 2.5f, Additive);
    public static readonly Preset Crackle = new Preset(2, 0.08f, 0.16f, 0.5f, 2.5f, 0.03f, 0.05f, 0.5f,
        2f, 0f, 0.12f, -1f, 0xDFF6FF, 1f, 0x5AB0FF, 0f, 3f, Additive | Streak);
    public static readonly Preset StrategicTrail = new Preset(2, 0.8f, 1.4f, 0.1f, 0.4f, 0.25f, 0.40f, 3f,
        3f, -0.3f, 0.10f, -1f, 0xE0DCD4, 0.7f, 0x6E6A64, 0f, 1f, Lerp);
    public static readonly Preset BeamSpark = new Preset(2, 0.12f, 0.28f, 1.5f, 3.5f, 0.025f, 0.04f, 0.6f,
        2f, 5f, 0.05f, -0.2f, 0xC8FFFF, 1f, 0x40C0FF, 0f, 3f, Additive | Streak);

    // One flash per blast kind, in BlastKind order.
    private static readonly FlashSpec[] Lights = {
        Flashes.Death, Flashes.Death, Flashes.Blast, Flashes.LargeBlast, Flashes.Blast,
        Flashes.Blast, Flashes.SiegeBlast, Flashes.Blast, Flashes.ElectricBlast, Flashes.PlasmaBlast,
        Flashes.Hit, Flashes.Death, Flashes.Blast, Flashes.LargeBlast, Flashes.SiegeBlast,
        Flashes.Nuke, Flashes.SiegeBlast, Flashes.Nuke, Flashes.Nuke, Flashes.ElectricBlast,
        Flashes.LargeBlast,
    };

    /// <summary>Blasts fired so far.</summary>
    public static int Fired;

    /// <summary>Raises the blast's event and its light flash.</summary>
    public static void Fire(EffectsContext fx, BlastKind kind, Vector3 pos, float scale = 1f) {
        // Counts every call, including HqDeath.
        Fired++;
        fx.Bursts.Event(Events[(int)kind], pos, 1f);
        // Flashes sit 0.3 above pos.
        var centre = pos + new Vector3(0f, 0.3f, 0f);
        if (kind == BlastKind.HqDeath) {
            // The HQ's death gets both the giga flash and the giga glow.
            fx.Lights.Flash(in Flashes.GigaFlash, centre);
            fx.Lights.Flash(in Flashes.GigaGlow, centre);
        } else {
            fx.Lights.Flash(in Lights[(int)kind], centre);
        }
    }

    /// <summary>
    /// Indexed by (int)kind just like Lights, so both tables need one entry per BlastKind in the
    /// same order; each has 21 entries.
    /// </summary>
    private static readonly string[] Events = {
        "enemyDeathSwarm", "enemyDeathSmall", "enemyDeathMedium", "enemyDeathLarge", "unitDeath",
        "mortarImpact", "superMortarImpact", "howitzerImpact", "spitterImpact", "plasmaImpact", "prismSplash",
        "structureDeathSmall", "structureDeathMedium", "structureDeathLarge",
        "strategicMissile", "nuclearMissile", "enemyDeathBoss", "commanderDeath", "hqDeath",
        "shieldCollapse", "meteorImpact",
    };

    public static void Emit(EffectsContext fx, in Preset p, Vector3 pos, float scale) {
        // All particles from one call share this birth time.
        float now = fx.Time;
        for (int i = 0; i < p.Count; i++) {
            // Below −0.99 the direction is any point on the sphere; otherwise Fx.UpCone receives
            // MinY.
            var dir = p.MinY < -0.99f ? Fx.OnSphere() : Fx.UpCone(p.MinY);
            ref var s = ref fx.Ring(p.Ring).Next();
            // The start point is offset along its own random direction, separate from the velocity
            // direction, by Spawn × scale × Fx.Rand().
            s.Pos = pos + Fx.OnSphere() * (p.Spawn * scale * Fx.Rand());
            // Ground particles keep their x and z scatter but sit 0.03 above pos.y.
            if ((p.Flags & GroundFlag) != 0) s.Pos.y = pos.y + 0.03f;
            s.Birth = now;
            // Scale multiplies speed, size, spawn radius and gravity but not life: Smoke at scale
            // 2 starts 0.5–0.8 wide and, with Grow 3, ends 1.5–2.4.
            s.Vel = dir * (Fx.Range(p.SpeedMin, p.SpeedMax) * scale);
            s.Life = Fx.Range(p.LifeMin, p.LifeMax);
            float size = Fx.Range(p.SizeMin, p.SizeMax) * scale;
            s.Size0 = size; s.Size1 = size * p.Grow;
            s.Drag = p.Drag; s.Gravity = p.Gravity * scale;
            s.Color0 = p.Color0; s.Color1 = p.Color1; s.Flags = p.Flags; s.Intensity = p.Intensity;
        }
    }

    /// <summary>Emits along a direction with some spread, optionally tinted.</summary>
    public static void EmitAlong(EffectsContext fx, in Preset p, Vector3 pos, Vector3 dir, float spread,
        float scale, uint tint) {
        float now = fx.Time;
        for (int i = 0; i < p.Count; i++) {
            // A spread of 0 keeps dir as given; larger values blend in a random unit vector before
            // normalising. Every particle starts exactly at pos, with no spawn offset, ground pin
            // or MinY limit.
            var d = (dir + Fx.OnSphere() * spread).normalized;
            ref var s = ref fx.Ring(p.Ring).Next();
            s.Pos = pos;
            s.Birth = now;
            s.Vel = d * (Fx.Range(p.SpeedMin, p.SpeedMax) * scale);
            s.Life = Fx.Range(p.LifeMin, p.LifeMax);
            float size = Fx.Range(p.SizeMin, p.SizeMax) * scale;
            s.Size0 = size; s.Size1 = size * p.Grow;
            s.Drag = p.Drag; s.Gravity = p.Gravity * scale;
            // A nonzero tint replaces the low 24 bits and keeps the preset's top byte, so tint
            // 0x3AA0FF over 0xAABBCCDD gives 0xAA3AA0FF. Tint 0 means no tint, so black needs a
            // nonzero top byte such as 0xFF000000.
            s.Color0 = tint != 0 ? (tint & 0xFFFFFFu) | (p.Color0 & 0xFF000000u) : p.Color0;
            s.Color1 = tint != 0 ? (tint & 0xFFFFFFu) | (p.Color1 & 0xFF000000u) : p.Color1;
            s.Flags = p.Flags; s.Intensity = p.Intensity;
        }
    }

    /// <summary>
    /// Bits stored on each particle; of these, only GroundFlag is tested in this file, by Emit.
    /// </summary>
    private const uint Additive = 1u;
    private const uint GroundFlag = 2u;
    private const uint Streak = 4u;
    private const uint Lerp = 8u;
}

// <summary>A plain instanced mesh batch, drawn in chunks of at most 1023 instances per call.</summary>
public sealed class BodyBatch {
    private const int PerCall = 1023;

    /// <summary>
    /// Sized once at construction; Add silently drops matrices once it is full.
    /// </summary>
    private readonly Matrix4x4[] matrices;
    private readonly Mesh mesh;
    private readonly Color color;
    private readonly float emission;
    private readonly bool castShadows;
    private readonly string label;
    private Material material;

    public int Count;

    /// <summary>
    /// Colour and emission reach the material only in Init, so they stay fixed for the life of the
    /// batch.
    /// </summary>
    public BodyBatch(Mesh mesh, Color color, float emission, int capacity, bool castShadows,
        string label = "bodies") {
        this.mesh = mesh;
        this.color = color;
        this.emission = emission;
        this.castShadows = castShadows;
        this.label = label;
        matrices = new Matrix4x4[capacity];
    }

    /// <summary>
    /// If Fx.LoadMaterial returns null, material stays null and Draw does nothing.
    /// </summary>
    public void Init() {
        material = Fx.LoadMaterial("BodyMaterial", "EffectBody");
        if (material == null) return;
        material.SetColor("_BaseColor", color);
        material.SetFloat("_Emission", emission);
    }

    public void Shutdown() {
        if (material != null) Object.Destroy(material);
    }

    public void Clear() => Count = 0;

    public void Add(in Matrix4x4 m) {
        if (Count >= matrices.Length) return;
        matrices[Count++] = m;
    }

    public void Draw(Camera camera) {
        if (Count == 0 || camera == null || material == null) return;
        // The oversized world bounds keep the batch from being culled. Shadows are cast only when
        // the constructor asked for them, and none are received.
        var rp = new RenderParams(material) {
            camera = camera,
            worldBounds = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f)),
            shadowCastingMode = castShadows
                ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off,
            receiveShadows = false,
        };
        // For example, a Count of 2500 draws as 1023, 1023 and 454 instances, each call starting
        // at its offset into matrices.
        for (int start = 0; start < Count; start += PerCall) {
            int n = Mathf.Min(PerCall, Count - start);
            Graphics.RenderMeshInstanced(rp, mesh, 0, matrices, n, start);
            DrawAudit.Note(rp, mesh, 0, n, "instanced", label);
        }
    }
}

}
