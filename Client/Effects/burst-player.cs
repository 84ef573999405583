/*
 * Fires named bursts from a library of layered effects. Fire picks one rotation frame per burst,
 * FireEffect expands the effect into its layers, and FireLayer places each copy. A copy with no
 * delay emits at once; otherwise it becomes a Pending entry that Update emits once Clock passes
 * its time. Emission writes records into three GpuRings for particles, decals and quads, and
 * UploadAndDraw sends and draws them. Clock is advanced only by Update and stamps every record's
 * birth and expiry. Event, Fire and Scar do nothing until Init has set the library.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// Per-shot options for Fire; every zero-valued field means "default", so a plain Blast is an
    /// unaimed, ground-level, untinted shot.
    /// </summary>
    public struct BurstFire
    {
        /// <summary>
        /// Sets only Scale, leaving Aim zero (yaw-only frame), Air and Scorch false, and Tint 0
        /// (the effect's DefaultTint).
        /// </summary>
        public static BurstFire Blast(float scale = 1f) => new BurstFire { Scale = scale };

        public float Scale;
        /// <summary>
        /// When true, layers marked GroundOnly are skipped and no scorch mark is left.
        /// </summary>
        public bool Air;
        public bool Scorch;
        public Vector3 Aim;
        /// <summary>
        /// 0 means "use the effect's DefaultTint", substituted in FireEffect.
        /// </summary>
        public uint Tint;
    }

    /// Fires bursts from the library. Each layer waits out its own delay, and its directions
    /// are rolled when it actually fires, so a burst always looks different.
    ///
    /// Particles, decals and quads share one ramp texture, RGBAHalf, one row per ramp,
    /// Samples columns, sampled nearest.
    public sealed class BurstPlayer
    {
        /// How long a scorch mark lasts, in seconds.
        private const float ScorchSeconds = 90f;

        /// Scorch radius as a fraction of the burst's flash radius.
        private const float ScorchSizeFraction = 0.45f;

        /// Height decals sit above the ground.
        private const float DecalLift = 0.06f;

        private BurstLibrary library;
        private Texture2D ramp;
        private Texture2D atlas;
        /// <summary>
        /// Names already reported as unknown, so each missing burst is warned about only once.
        /// </summary>
        private readonly HashSet<string> dropped = new HashSet<string>();
        /// <summary>
        /// Layer copies still waiting out their delay; Update scans it every frame, so its order
        /// does not matter.
        /// </summary>
        private readonly List<Pending> schedule = new List<Pending>(64);

        /// <summary>
        /// 8192 particle slots drawn with 6 vertices each; when full, new particles overwrite the
        /// oldest.
        /// </summary>
        public readonly GpuRing<BurstParticle> Particles =
            new GpuRing<BurstParticle>(8192, 6, "burstParticles", "BurstParticlesMaterial", "_BurstParticles");
        public readonly GpuRing<BurstDecalRecord> Decals =
            new GpuRing<BurstDecalRecord>(64, 6 * 144, "burstDecals", "BurstDecalsMaterial", "_BurstDecals");
        public readonly GpuRing<BurstQuadRecord> Quads =
            new GpuRing<BurstQuadRecord>(64, 18, "burstQuads", "BurstQuadsMaterial", "_BurstQuads");

        /// <summary>
        /// Seconds accumulated by Update; pending fire times and record birth and expiry times are
        /// all measured on it.
        /// </summary>
        public float Clock;
        /// <summary>
        /// Counts calls to Fire that got past the library check, including ones naming an unknown
        /// burst.
        /// </summary>
        public int Fired;
        public int PendingCount => schedule.Count;
        public BurstLibrary Library => library;

        public void Init()
        {
            library = BurstLibrary.Shipped;
            Particles.Init();
            Decals.Init();
            Quads.Init();
            // One texel row per ramp and Samples columns. Height is at least 1 so an empty library
            // still makes a valid texture. The final true makes the texture linear.
            ramp = new Texture2D(BurstRamps.Samples, Mathf.Max(1, library.RampRows), TextureFormat.RGBAHalf, false, true)
            {
                name = "BurstRamp",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            // Ramp data is copied only when it has exactly four values per texel of this texture.
            if (library.Ramp.Length == ramp.width * ramp.height * 4)
                ramp.SetPixelData(library.Ramp, 0);
            // Apply with makeNoLongerReadable true frees the CPU copy, so the ramp cannot be
            // rewritten after Init.
            ramp.Apply(false, true);

            // A missing atlas only logs an error; Init continues, and draws then receive a null
            // atlas.
            atlas = Resources.Load<Texture2D>("PerimeterEffects/Bursts/EffectAtlas");
            if (atlas != null)
            {
                atlas.wrapMode = TextureWrapMode.Clamp;
                atlas.anisoLevel = 4;
            }
            else
            {
                Debug.LogError("[effects] missing Resources/PerimeterEffects/Bursts/EffectAtlas.png");
            }

            // Clock restarts at zero, so any pending entries from a previous run are dropped with
            // it.
            Clock = 0f;
            schedule.Clear();
        }

        public void Shutdown()
        {
            Particles.Shutdown();
            Decals.Shutdown();
            Quads.Shutdown();
            if (ramp != null) UnityEngine.Object.Destroy(ramp);
            schedule.Clear();
        }

        /// <summary>
        /// Drops pending layers and zeroes every ring. Ring Clear marks the whole ring dirty, so
        /// the next upload blanks the GPU copy too.
        /// </summary>
        public void Clear()
        {
            schedule.Clear();
            Particles.Clear();
            Decals.Clear();
            Quads.Clear();
        }

        /// Fires the burst mapped to a game event, at the event's scale times `scale`.
        public bool Event(string kind, Vector3 pos, float scale = 1f)
        {
            // The event's own scale multiplies the caller's: an entry scale of 2 fired with scale
            // 1.5 plays at 3.
            if (library == null || !library.Events.TryGetValue(kind, out var entry)) return false;
            Fire(entry.name, pos, BurstFire.Blast(entry.scale * scale));
            return true;
        }

        public bool Has(string effect) => library != null && library.Effects.ContainsKey(effect);

        /// A non-zero `options.Aim` turns the burst's up axis onto the aim; a non-positive scale
        /// counts as 1.
        public void Fire(string name, Vector3 pos, BurstFire options)
        {
            if (library == null) return;
            float scale = options.Scale > 0f ? options.Scale : 1f;
            // One yaw per burst, shared by every layer.
            float spin = Fx.Rand() * Mathf.PI * 2f;
            // A near-zero aim squared length falls back to the yaw-only frame, so AimedFrame never
            // normalizes a zero vector.
            var frame = options.Aim.sqrMagnitude > 1e-10f ? AimedFrame(spin, options.Aim) : YawFrame(spin);
            Fired++;
            FireEffect(name, pos, scale, frame, options.Air, options.Tint);
            // A scorch is left only when requested, on the ground, and for a known effect.
            if (!options.Scorch || options.Air || !library.Effects.TryGetValue(name, out var effect)) return;
            // For example, FlashRadius 10 at scale 2 gives 10 × 0.45 × 2 = 9, lasting 90 seconds.
            float radius = effect.FlashRadius * ScorchSizeFraction * scale;
            if (radius > 0f) Scar(pos, radius, ScorchSeconds);
        }

        /// Leaves a scorch mark of `radius` on the ground for `seconds`.
        public void Scar(Vector3 pos, float radius, float seconds)
        {
            if (library == null) return;
            // Scorches do not grow, get a random rotation, and blend non-additively with the
            // library's scorch ramp row.
            Decal(
                pos,
                radius,
                0f,
                seconds,
                library.ScorchRow,
                EffectAtlas.Scorch0,
                Fx.Rand() * Mathf.PI * 2f,
                additive: 0f);
        }

        public void Update(float dt)
        {
            // A negative dt is treated as zero, so Clock never runs backwards.
            Clock += Mathf.Max(0f, dt);

            // Layers whose delay ran out fire now, with a fresh roll each.
            for (int i = schedule.Count - 1; i >= 0; i--)
            {
                var pending = schedule[i];
                if (pending.At > Clock) continue;
                schedule.RemoveAt(i);
                EmitOne(pending.Layer, pending.Pos, pending.Scale, pending.Frame, pending.Air, pending.Tint);
            }
        }

        /// Sends what changed to the GPU and draws decals, particles and quads with the active
        /// preset's gains.
        public void UploadAndDraw(Camera camera)
        {
            // Uploads come first so records written this frame are drawn this frame; decals draw
            // before particles, and particles before quads.
            Particles.Upload();
            Decals.Upload();
            Quads.Upload();
            var preset = EffectPresets.Active;
            Decals.Draw(camera, Clock, ramp, atlas, preset.burstDecalGain);
            Particles.Draw(camera, Clock, ramp, atlas, preset.burstParticleGain);
            Quads.Draw(camera, Clock, ramp, atlas, preset.burstQuadGain);
        }

        /// <summary>
        /// Placement of one delayed copy, fixed when it was scheduled; only its particle directions
        /// and sizes are rolled when it fires.
        /// </summary>
        private struct Pending
        {
            public float At;
            public BurstLayer Layer;
            public Vector3 Pos;
            public float Scale;
            public Matrix4x4 Frame;
            public bool Air;
            public uint Tint;
        }

        private void FireEffect(string name, Vector3 pos, float scale, Matrix4x4 frame, bool air,
            uint tint)
        {
            if (!library.Effects.TryGetValue(name, out var effect))
            {
                if (dropped.Add(name))
                    Debug.LogWarning($"[effects] no burst named '{name}'");
                return;
            }

            if (tint == 0u) tint = effect.DefaultTint;
            var layers = effect.Layers;
            for (int i = 0; i < layers.Length; i++)
                FireLayer(layers[i], pos, scale, frame, air, tint);
        }

        private void FireLayer(BurstLayer layer, Vector3 origin, float scale, Matrix4x4 frame, bool air,
            uint tint)
        {
            // In-air bursts drop ground-only layers entirely, including all their copies.
            if (air && layer.GroundOnly) return;

            for (int n = 0; n < layer.Copies; n++)
            {
                Vector3 at = layer.Offset;
                if (layer.Spread > 0f)
                {
                    // sqrt for a uniform disc, so nothing bunches up in the middle
                    var wander = Fx.OnSphere() * (layer.Spread * Mathf.Sqrt(Fx.Rand()));
                    // Flattening happens in the burst's local frame before rotation, so an aimed
                    // burst spreads across its own plane.
                    if (layer.Flat) wander.y = 0f;
                    at += wander;
                }

                // Offsets rotate with the frame and scale with the burst: offset (0,2,0) at scale
                // 3 on a yaw-only frame lands 6 m above the origin.
                var pos = origin + frame.MultiplyVector(at) * scale;
                // Delay is rolled per copy, so copies of one layer can fire at different times.
                float delay = layer.Delay.Roll();
                if (delay > 0f)
                {
                    schedule.Add(new Pending
                    {
                        At = Clock + delay,
                        Layer = layer,
                        Pos = pos,
                        Scale = scale,
                        Frame = frame,
                        Air = air,
                        Tint = tint
                    });
                    continue;
                }

                EmitOne(layer, pos, scale, frame, air, tint);
            }
        }

        private void EmitOne(BurstLayer layer, Vector3 p, float scale, Matrix4x4 frame, bool air,
            uint tint)
        {
            switch (layer.Kind)
            {
                case BurstKind.Particles:
                    EmitParticles(layer, p, scale, frame, tint);
                    break;
                case BurstKind.Decal:
                {
                    // Decals always draw the first rect.
                    float size = layer.Size.Roll() * scale;
                    // The minimum life keeps the growth division on the next line finite.
                    float ttl = Mathf.Max(0.001f, layer.Life.Roll());
                    // Growth is passed as size change per second: size 4, Grow 3, ttl 2 gives 4 ×
                    // (3 − 1) / 2 = 4.
                    Decal(p, size, size * (layer.Grow - 1f) / ttl, ttl, layer.RampRow, layer.Sprites[0],
                        Fx.Rand() * Mathf.PI * 2f, layer.Additive ? 1f : 0f);
                    break;
                }
                case BurstKind.Quad:
                    EmitQuad(layer, p, scale, frame);
                    break;
                case BurstKind.Spawn:
                    // A spawn layer fires another effect at this copy's position, reusing the same
                    // frame, scale, air flag and tint.
                    FireEffect(layer.Effect, p, scale, frame, air, tint);
                    break;
            }
        }

        private void EmitParticles(BurstLayer layer, Vector3 p, float scale, Matrix4x4 frame,
            uint tint)
        {
            // The frame only rotates, so the axis keeps its authored length, which decides below
            // whether the burst is directional.
            var axis = frame.MultiplyVector(layer.Axis);
            int count = Mathf.RoundToInt(layer.Count.Roll());
            const int ParticlesPerBurst = 64;
            // The rolled count is clamped to 1..64; for example, a roll of 0.3 rounds to 0 and
            // becomes 1.
            count = Mathf.Min(ParticlesPerBurst, Mathf.Max(1, count));

            // An axis shorter than 0.5 means no direction, and particles spread over the whole
            // sphere.
            bool directional = axis.sqrMagnitude > 0.25f;
            axis = directional ? axis.normalized : Vector3.up;
            // Two vectors across the axis, for the cone.
            var across = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var perp = Vector3.Cross(axis, across);

            float now = Clock;
            var rects = layer.Sprites;
            int rectCount = rects?.Length ?? 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 dir;
                if (directional)
                {
                    // Each particle rolls its own half-angle and flies exactly that far from the
                    // axis, so a fixed Cone places particles on the cone's surface; Cone 0 sends
                    // them straight along the axis.
                    float half = layer.Cone.Roll();
                    float cos = Mathf.Cos(half);
                    float sin = Mathf.Sin(half);
                    float angle = Fx.Rand() * Mathf.PI * 2f;
                    dir = across * (sin * Mathf.Cos(angle)) + perp * (sin * Mathf.Sin(angle)) + axis * cos;
                }
                else
                {
                    dir = Fx.OnSphere();
                }

                float life = Mathf.Max(0.001f, layer.Life.Roll());
                // Claims a ring slot that expires at now + life; when the ring is full, this
                // overwrites the oldest particle.
                ref var particle = ref Particles.Next(now + life);
                particle.Pos = p;
                particle.Birth = now;
                particle.Vel = dir * (layer.Speed.Roll() * scale);
                particle.Life = life;
                particle.Size0 = layer.Size.Roll() * scale;
                particle.Grow = layer.Grow;
                particle.Ease = layer.Ease;
                particle.Drag = layer.Drag;
                particle.Gravity = layer.Gravity * scale;
                particle.RampRow = layer.RampRow;
                particle.RotStart = Fx.Rand() * Mathf.PI * 2f;
                // Spin speed is rolled as a magnitude and given a random sign.
                particle.RotVel = layer.Spin.Roll() * (Fx.Rand() < 0.5f ? -1f : 1f);
                particle.Soft = layer.Soft * scale;
                particle.Stretch = layer.Stretch;
                // Non-tintable layers write 0 so their particles keep their ramp colour.
                particle.Tint = layer.Tintable ? tint : 0u;
                particle.Lit = layer.Lit;
                // One sprite per particle, picked at random.
                particle.Rect = rectCount > 0 ? rects[Mathf.Min(rectCount - 1, (int)(Fx.Rand() * rectCount))] : Vector4.zero;
            }
        }

        private void EmitQuad(BurstLayer layer, Vector3 p, float scale, Matrix4x4 frame)
        {
            // A rect's z is its width; a zero-width rect disables that sprite.
            bool hasSide = layer.Side.z > 0f;
            bool hasFront = layer.Front.z > 0f;
            // With neither sprite there is nothing to draw, so no ring slot is claimed.
            if (!hasSide && !hasFront) return;

            // Unlike particles, the quad axis is normalized, and only a zero-length axis falls
            // back to up.
            var axis = layer.Axis.sqrMagnitude > 0.000001f ? layer.Axis.normalized : Vector3.up;
            var dir = frame.MultiplyVector(axis);
            var frontRect = layer.Front;
            var sideRect = layer.Side;
            float life = Mathf.Max(0.001f, layer.Life.Roll());
            float size0 = layer.Size.Roll();
            float length0 = layer.Length.Roll();
            float rotation = Fx.Rand() * Mathf.PI * 2f;
            float speed0 = layer.Speed.Roll();

            ref var rec = ref Quads.Next(Clock + life);
            rec.Origin = p;
            rec.Birth = Clock;
            rec.Dir = dir;
            rec.Ttl = life;
            rec.Size0 = size0 * scale;
            rec.Length0 = length0 * scale;
            // Quads store the growth factor minus one, not a per-second rate as decals do.
            rec.SizeGrowth = layer.Grow - 1f;
            rec.FrontOffset = layer.FrontOffset;
            rec.RampRow = layer.RampRow;
            rec.Rotation = rotation;
            rec.HasFront = hasFront ? 1f : 0f;
            rec.HasSide = hasSide ? 1f : 0f;
            rec.FrontRect = frontRect;
            rec.SideRect = sideRect;
            rec.Speed = speed0 * scale;
            rec.GravityY = layer.Gravity * scale;
        }

        /// Writes one ground decal record, centred on the position's x and z.
        private void Decal(
            Vector3 pos,
            float size,
            float growth,
            float ttl,
            int row,
            Vector4 rect,
            float rotation,
            float additive)
        {
            // Clamped again here because Scar passes its caller's seconds straight through.
            ttl = Mathf.Max(0.001f, ttl);
            ref var record = ref Decals.Next(Clock + ttl);
            // Only x and z are kept; the decal's height comes from DecalLift.
            record.Centre = new Vector2(pos.x, pos.z);
            record.Birth = Clock;
            record.Ttl = ttl;
            record.Size0 = size;
            record.SizeGrowth = growth;
            record.RampRow = row;
            record.Rotation = rotation;
            record.Rect = rect;
            record.Additive = additive;
            record.Lift = DecalLift;
        }

        /// Rotation about world up by `yaw` radians.
        public static Matrix4x4 YawFrame(float yaw)
            => Matrix4x4.Rotate(Quaternion.AngleAxis(yaw * Mathf.Rad2Deg, Vector3.up));

        /// Local up (+Y) maps onto `aim`, after a spin of `yaw` radians about local up.
        public static Matrix4x4 AimedFrame(float yaw, Vector3 aim)
        {
            var dir = aim.normalized;
            var tilt = Matrix4x4.Rotate(Quaternion.FromToRotation(Vector3.up, dir));
            // Matrices apply right to left, so the yaw about local up happens first and the tilt
            // onto the aim second.
            return tilt * YawFrame(yaw);
        }
    }
}
