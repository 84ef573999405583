using System;
using UnityEngine;

namespace Perimeter.Client.Units
{
    /// <summary>
    /// Procedural movement of a chassis as pure math: legged walkers plant
    /// and swing their feet over the terrain and lean with the ground under
    /// them, airframes hover and tilt, and turrets, hardpoints, gatling
    /// barrels and cassette racks are posed on top. Every part's world
    /// matrix is written into the walker's part slots.
    /// </summary>
    public static class WalkerGait
    {
        /// <summary>Fraction of the gait cycle a foot stays planted.</summary>
        const float DutyFactor = 0.68f;
        /// <summary>Stride per unit of a leg's stride base.</summary>
        const float Stride = 0.62f;
        /// <summary>Peak foot height per unit of a leg's stride base.</summary>
        const float StepHeight = 0.34f;
        /// <summary>Gait cycles per second while the body stands still and
        /// some feet are still in the air.</summary>
        const float Cadence = 0.75f;
        /// <summary>Lean ceiling in radians.</summary>
        const float MaxTilt = 0.26f;
        /// <summary>Settle rate of the body's height and lean.</summary>
        const float BodyFollowPerS = 8f;
        /// <summary>
        /// Also serves as the least-squares spread threshold and the minimum bone length.
        /// </summary>
        const float MoveEpsilon = 0.0001f;

        const float HeadingSnapRad = 0.5f;

        /// <summary>
        /// Turret limits: yaw traverse either side of the nose, the
        /// traverse rate, and the highest elevation.
        /// </summary>
        const float TurretArcRad = (float)(32.0 * Math.PI / 180.0);
        const float TurretTraverseRadPerS = 3.2f;
        const float TurretMaxElevationRad = 0.5f;

        /// <summary>Gatling barrel rotation at full whirl.</summary>
        const float GatlingSpinRadPerS = 18f;
        const float GatlingSpinAccelRadPerS2 = 30f;

        /// <summary>A move longer than this many strides in one frame is a
        /// teleport: the feet replant on the body.</summary>
        const float TeleportStrides = 3f;

        /// <summary>The recoil beat: a dip through its first 0.15 s, a
        /// settle back to rest by 0.55 s, scaled by the rest height.</summary>
        const float RecoilDipS = 0.15f;
        const float RecoilRecoverS = 0.4f;
        const float RecoilDipFraction = 0.2f;

        /// <summary>Re-seating ease after a refill, with the per-tube
        /// stagger.</summary>
        const float RackRoundRiseS = 0.5f;
        const float RackRoundRiseStaggerS = 0.14f;

        /// <summary>Scale of a fully faded walker; fade 1 draws it at full
        /// size.</summary>
        public const float FadeMinScale = 0.72f;
        /// <summary>Turret depression limit.</summary>
        const float MaxDepressionRad = (float)(45.0 * Math.PI / 180.0);

        /// <summary>
        /// Height above the ground a hardpoint aims at.
        /// </summary>
        public const float HardpointTargetLift = 0.3f;

        /// <summary>
        /// Scratch matrices shared by every walker. ComposeBody fills bodyFaded and StepTurret
        /// fills turretWorld, and later calls in the same step read them. Walkers must therefore be
        /// stepped one at a time, and ComposeBody must run before any leg, turret, hardpoint or
        /// rack pose.
        /// </summary>
        static Matrix4x4 bodyFaded;
        static Matrix4x4 turretWorld;

        public static WalkerState Create(
            int id, WalkerLayout layout, float x, float groundY, float z,
            float yaw, float fade)
        {
            WalkerSpec spec = layout.Spec;
            var walker = new WalkerState
            {
                Id = id,
                Layout = layout,
                Spec = spec,
                X = x,
                Z = z,
                Yaw = yaw,
                Fade = fade,
                GroundY = groundY,
                PrevX = x,
                PrevZ = z,
                PrevYaw = yaw,
                Legs = new WalkerLegState[spec.legs.Length],
                Parts = new Matrix4x4[layout.SlotCount],
                PartVisible = new bool[layout.SlotCount],
                TubesLoaded = new bool[spec.rackSeats.Length],
                TubeRise = new float[spec.rackSeats.Length],
            };
            // Needs Spec set, which the initializer above has already done.
            InitHardpoints(walker);

            float surface = SurfaceHeight(x, z);
            walker.BodyWorldY = surface + spec.bodyRestY;
            walker.BodyRideY = walker.BodyWorldY;
            for (int t = 0; t < walker.TubesLoaded.Length; t++)
            {
                // Spawned armed, fully seated.
                walker.TubesLoaded[t] = true;
                // TubeRise 1 means seated. Values below 1 are still rising, and negative values
                // are waiting out a stagger.
                walker.TubeRise[t] = 1.0f;
            }

            for (int i = 0; i < walker.PartVisible.Length; i++)
            {
                walker.PartVisible[i] = true;
            }

            for (int i = 0; i < spec.legs.Length; i++)
            {
                WalkerLegSpec leg = spec.legs[i];
                float lx = (float)Math.Cos(leg.azimuth) * leg.reach;
                float lz = (float)Math.Sin(leg.azimuth) * leg.reach;
                float wx = ToWorldX(walker, lx, lz);
                float wz = ToWorldZ(walker, lx, lz);
                float g = SurfaceHeight(wx, wz);
                walker.Legs[i] = new WalkerLegState
                {
                    Phase = leg.phase,
                    PlantWorldX = wx,
                    PlantWorldZ = wz,
                    PlantY = g,
                    LiftWorldX = wx,
                    LiftWorldZ = wz,
                    LiftY = g,
                    LandY = g,
                    WasSwinging = false,
                };
            }

            return walker;
        }

        /// <summary>
        /// A fleet snapshot just landed: position, heading and fade fold
        /// in, and a walker that was hidden comes to life with its feet
        /// where its body stands.
        /// </summary>
        public static void Place(
            WalkerState walker, float x, float groundY, float z,
            float yaw, float fade)
        {
            walker.X = x;
            walker.Z = z;
            walker.Yaw = yaw;
            walker.GroundY = groundY;
            walker.Fade = fade;

            // A walker already shown keeps its previous pose, so the next step sees this move as
            // travel.
            if (walker.Hidden)
            {
                walker.PrevX = x;
                walker.PrevZ = z;
                walker.PrevYaw = yaw;
                walker.Hidden = false;
                ReplantFeet(walker);
            }
        }

        /// <summary>
        /// A culled chassis is back in view: its motion history restarts
        /// at the current pose and its feet replant.
        /// </summary>
        public static void Uncull(WalkerState walker)
        {
            walker.Culled = false;
            walker.PrevX = walker.X;
            walker.PrevZ = walker.Z;
            walker.PrevYaw = walker.Yaw;
            ReplantFeet(walker);
        }

        /// <summary>The turret's target in world coordinates, the arc
        /// clamped in StepTurret.</summary>
        public static void AimAt(WalkerState walker, float worldX, float worldZ)
        {
            // AimAt gives no height, so without a launch pitch the turret pitch target stays 0.
            walker.HasAim = true;
            walker.AimX = worldX;
            walker.AimZ = worldZ;
            walker.HasAimY = false;
        }

        public static void ClearAim(WalkerState walker)
        {
            walker.HasAim = false;
        }

        /// <summary>A shot was just fired: start the recoil dip.</summary>
        public static void NoteRecoil(WalkerState walker)
        {
            walker.RecoilAge = 0f;
        }

        /// <summary>A round left a gatling barrel: the whirl is driven
        /// toward full rate for the next 0.35 s.</summary>
        public static void NoteGatlingShot(WalkerState walker)
        {
            // Each shot renews a 0.35 s hold. Spin-up at 30 rad/s² reaches full rate only after
            // 0.6 s of steady fire, so one lone shot peaks near 10.5 rad/s.
            walker.SpinHold = 0.35f;
        }

        /// <summary>Size the hardpoint books from the spec and start the
        /// barrels at their rest pitch.</summary>
        public static void InitHardpoints(WalkerState walker)
        {
            WalkerHardpointSpec[] mounts = walker.Spec.hardpointMounts;
            walker.HardpointAim = new Vector3[mounts.Length];
            walker.HardpointYaw = new float[mounts.Length];
            walker.HardpointPitch = new float[mounts.Length];
            for (int i = 0; i < mounts.Length; i++)
            {
                walker.HardpointPitch[i] = mounts[i].restPitchRad;
            }
        }

        /// <summary>A hardpoint's target in world coordinates; ignored for
        /// a mount index out of range.
        /// </summary>
        public static void AimHardpoint(WalkerState walker, int mount, float worldX, float worldZ)
        {
            // HardpointAim is null until InitHardpoints has run.
            if (walker.HardpointAim == null || mount < 0 || mount >= walker.HardpointAim.Length)
            {
                return;
            }
            // z = 1 marks the aim live.
            walker.HardpointAim[mount] = new Vector3(worldX, worldZ, 1f);
        }

        /// <summary>One frame of a chassis, ground walker or
        /// airframe.</summary>
        public static void Step(WalkerState walker, float dt)
        {
            if (walker.Spec.hasAir)
            {
                StepAirframe(walker, dt);
                return;
            }
            StepWalker(walker, dt);
        }

        /// <summary>
        /// Expects t in [0, 1].
        /// </summary>
        static float Smoothstep(float t) => t * t * (3f - 2f * t);

        static float WrapAngle(float a)
        {
            while (a > Mathf.PI) a -= 2f * Mathf.PI;
            while (a < -Mathf.PI) a += 2f * Mathf.PI;
            return a;
        }

        /// <summary>
        /// The recoil dip curve: 0 → 1 over the first RecoilDipS,
        /// 1 → 0 over the following RecoilRecoverS.
        /// </summary>
        public static float RecoilDip(float age)
        {
            // Any age outside [0, 0.55) gives 0. The steps rely on that 0 to mark the beat over.
            if (age < 0f || age >= RecoilDipS + RecoilRecoverS)
                return 0f;
            if (age < RecoilDipS)
                return Smoothstep(age / RecoilDipS);
            return 1f - Smoothstep((age - RecoilDipS) / RecoilRecoverS);
        }

        // ── Local ↔ world ──

        static float ToWorldX(WalkerState p, float lx, float lz)
        {
            // Yaw turns local +X toward world −Z. ToLocalX and ToLocalZ are the exact inverse.
            return p.X + lx * Mathf.Cos(p.Yaw) + lz * Mathf.Sin(p.Yaw);
        }

        static float ToWorldZ(WalkerState p, float lx, float lz)
        {
            return p.Z - lx * Mathf.Sin(p.Yaw) + lz * Mathf.Cos(p.Yaw);
        }

        static float ToLocalX(WalkerState p, float wx, float wz)
        {
            float dx = wx - p.X;
            float dz = wz - p.Z;
            return dx * Mathf.Cos(p.Yaw) - dz * Mathf.Sin(p.Yaw);
        }

        static float ToLocalZ(WalkerState p, float wx, float wz)
        {
            float dx = wx - p.X;
            float dz = wz - p.Z;
            return dx * Mathf.Sin(p.Yaw) + dz * Mathf.Cos(p.Yaw);
        }

        // ── Quaternion axes ──

        static Quaternion AxisX(float rad)
        {
            float h = rad * 0.5f;
            return new Quaternion((float)Math.Sin(h), 0f, 0f, (float)Math.Cos(h));
        }

        static Quaternion AxisY(float rad)
        {
            float h = rad * 0.5f;
            return new Quaternion(0f, (float)Math.Sin(h), 0f, (float)Math.Cos(h));
        }

        static Quaternion AxisZ(float rad)
        {
            float h = rad * 0.5f;
            return new Quaternion(0f, 0f, (float)Math.Sin(h), (float)Math.Cos(h));
        }

        static readonly Vector3 YAxis = new Vector3(0f, 1f, 0f);

        /// <summary>Ground height at a world position; 0 until the map
        /// supplies its own sampler.</summary>
        public static Func<float, float, float> SurfaceHeight = (x, z) => 0f;

        /// <summary>
        /// Shortest-arc rotation taking +Y onto <paramref name="dir"/>;
        /// straight down returns a half turn about Z.
        /// </summary>
        static Quaternion FromY(Vector3 dir)
        {
            // dir must be unit length. The half-vector quaternion (dir.z, 0, −dir.x, 1 + dir.y),
            // once normalized, turns +Y onto dir. dir = (1, 0, 0) gives −90° about Z.
            float w = dir.y + 1f;
            if (w < 1e-6f)
            {
                return new Quaternion(0f, 0f, 1f, 0f);
            }

            var q = new Quaternion(dir.z, 0f, -dir.x, w);
            float len = Mathf.Sqrt(
                q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / len, q.y / len, q.z / len, q.w / len);
        }

        // ── Local slot → GPU world ──

        /// <summary>Writes a part's matrix into its slot, reflected in Z
        /// for the GPU's handedness.</summary>
        static void WriteSlot(WalkerState p, int slot, in Matrix4x4 web)
        {
            // Negating row 0 and column 0 apart from m00 equals S·M·S with S = diag(-1, 1, 1, 1).
            // That mirrors world X on both sides of the matrix, so translation X flips and
            // rotations stay proper. Every slot write goes through here, so matrices handed to it
            // must be in this file's own frame, never already mirrored.
            Matrix4x4 fl = web;
            fl.m01 = -fl.m01;
            fl.m02 = -fl.m02;
            fl.m03 = -fl.m03;
            fl.m10 = -fl.m10;
            fl.m20 = -fl.m20;
            p.Parts[slot] = fl;
        }

        // ── Body ──

        /// <summary>
        /// rotationY * rotationX(RotX) * rotationZ(RotZ) at the body's
        /// position, then scaled by the fade about the ground point under
        /// the chassis. Every leg, turret and rack bone below is composed
        /// on top of it.
        /// </summary>
        static void ComposeBody(WalkerState p)
        {
            Quaternion r = AxisY(p.Yaw) * AxisX(p.RotX) * AxisZ(p.RotZ);
            Matrix4x4 body = RigMath.Compose(
                new Vector3(p.X, p.BodyWorldY, p.Z), r);

            // Fade 0 draws at 0.72 and fade 0.5 at 0.86. The scale is taken about (X, GroundY, Z),
            // the snapshot ground, not the sampled surface.
            float s = FadeMinScale + (1f - FadeMinScale) * p.Fade;
            if (s != 1f)
            {
                var wrap = Matrix4x4.identity;
                wrap.m00 = s;
                wrap.m11 = s;
                wrap.m22 = s;
                wrap.m03 = p.X - s * p.X;
                wrap.m13 = p.GroundY - s * p.GroundY;
                wrap.m23 = p.Z - s * p.Z;
                bodyFaded = RigMath.Mul(wrap, body);
            }
            else
            {
                bodyFaded = body;
            }
        }

        // ── Legs ──

        static bool AllFeetDown(WalkerState p)
        {
            for (int i = 0; i < p.Legs.Length; i++)
            {
                float cyc = (p.Gait + p.Legs[i].Phase) % 1.0f;
                if (cyc >= DutyFactor) return false;
            }
            return true;
        }

        /// <summary>
        /// A fresh plant for every foot at its rest reach around the body,
        /// and the body set back to its rest height over the ground.
        /// </summary>
        static void ReplantFeet(WalkerState p)
        {
            WalkerLegSpec[] legs = p.Spec.legs;
            for (int i = 0; i < legs.Length; i++)
            {
                WalkerLegSpec leg = legs[i];
                float lx = (float)Math.Cos(leg.azimuth) * leg.reach;
                float lz = (float)Math.Sin(leg.azimuth) * leg.reach;
                float wx = ToWorldX(p, lx, lz);
                float wz = ToWorldZ(p, lx, lz);
                float g = SurfaceHeight(wx, wz);
                ref WalkerLegState st = ref p.Legs[i];
                st.PlantWorldX = wx;
                st.PlantWorldZ = wz;
                st.LiftWorldX = wx;
                st.LiftWorldZ = wz;
                st.PlantY = g;
                st.LiftY = g;
                st.LandY = g;
            }

            p.BodyRideY = SurfaceHeight(p.X, p.Z) + p.Spec.bodyRestY;
            // The body snaps to rest height here with no easing.
            p.BodyWorldY = p.BodyRideY;
        }

        static void StepWalker(WalkerState p, float dt)
        {
            WalkerSpec spec = p.Spec;
            WalkerLegSpec[] legs = spec.legs;

            float dx = p.X - p.PrevX;
            float dz = p.Z - p.PrevZ;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);

            // The gait is paced by the first leg's stride, with a 0.4 base for a body with no
            // legs.
            float stride0 = (legs.Length > 0 ? legs[0].strideBase : 0.4f) * Stride;

            // The gait advances with distance travelled; standing still it
            // keeps running on time until every foot is down.
            float d;
            if (dist > MoveEpsilon)
            {
                // One stride of travel advances the gait by DutyFactor, the stance share of a
                // cycle. With stride0 = 0.62, a 0.62 move adds 0.68 to Gait.
                d = dist * DutyFactor / stride0;
            }
            else if (AllFeetDown(p))
            {
                d = 0f;
            }
            else
            {
                d = Cadence * dt;
            }
            // d is never negative, so Gait stays in [0, 1).
            p.Gait = (p.Gait + d) % 1f;

            // The history is brought up to date before the replant test, and ReplantFeet uses the
            // current pose.
            p.PrevX = p.X;
            p.PrevZ = p.Z;
            float dYaw = WrapAngle(p.Yaw - p.PrevYaw);
            p.PrevYaw = p.Yaw;

            // A turn or a jump the steps cannot follow: replant.
            if (Mathf.Abs(dYaw) > HeadingSnapRad || dist > stride0 * TeleportStrides)
            {
                ReplantFeet(p);
            }

            // Fit the ground slope under the body from the planted feet:
            // mean height plus a least-squares slope along each local axis.
            int grounded = 0;
            float gsx = 0f;
            float gsz = 0f;
            float gsh = 0f;
            for (int i = 0; i < legs.Length; i++)
            {
                if (!p.Legs[i].WasSwinging)
                {
                    grounded++;
                    gsx += Mathf.Cos(legs[i].azimuth) * legs[i].reach;
                    gsz += Mathf.Sin(legs[i].azimuth) * legs[i].reach;
                    gsh += p.Legs[i].PlantY;
                }
            }
            float slopeX = 0f;
            float slopeZ = 0f;
            float baseH = SurfaceHeight(p.X, p.Z);
            if (grounded > 0)
            {
                baseH = gsh / grounded;
                float meanX = gsx / grounded;
                float meanZ = gsz / grounded;
                float sxx = 0f, sxh = 0f, szz = 0f, szh = 0f;
                for (int i = 0; i < legs.Length; i++)
                {
                    if (!p.Legs[i].WasSwinging)
                    {
                        float lux = Mathf.Cos(legs[i].azimuth) * legs[i].reach - meanX;
                        float luz = Mathf.Sin(legs[i].azimuth) * legs[i].reach - meanZ;
                        float dh = p.Legs[i].PlantY - baseH;
                        sxx += lux * lux;
                        sxh += lux * dh;
                        szz += luz * luz;
                        szh += luz * dh;
                    }
                }
                // When all planted rest spots share one local X (or Z), the spread is near zero.
                // The slope on that axis then stays flat rather than dividing by it.
                if (sxx > MoveEpsilon) slopeX = sxh / sxx;
                if (szz > MoveEpsilon) slopeZ = szh / szz;
            }

            // The slope's angle, clamped to the lean ceiling.
            float pitchX = Mathf.Clamp(
                Mathf.Atan(slopeX), -MaxTilt, MaxTilt);
            float pitchZ = Mathf.Clamp(
                Mathf.Atan(slopeZ), -MaxTilt, MaxTilt);

            float rideAmp = spec.bobAmp;
            // Two bobs per gait cycle.
            float rideBaseY = baseH + spec.bodyRestY
                              + rideAmp * Mathf.Sin(p.Gait * Mathf.PI * 4f);

            // Eases toward the target by this share of the gap each frame. At 60 fps that is
            // 0.133, and a dt of 0.125 s or more snaps straight to it.
            float follow = Mathf.Min(1f, dt * BodyFollowPerS);
            p.BodyRideY += (rideBaseY - p.BodyRideY) * follow;

            // Recoil dip: a fraction of the rest height, subtracted from
            // the settled ride height while the recoil beat runs.
            float dip = 0f;
            // A negative RecoilAge means no recoil is running.
            if (p.RecoilAge >= 0f)
            {
                p.RecoilAge += dt;
                dip = RecoilDip(p.RecoilAge);
                if (dip == 0f)
                {
                    p.RecoilAge = -1f;
                }
            }
            // The peak dip is a fifth of the rest height: 0.2 units for bodyRestY 1.
            p.BodyWorldY = p.BodyRideY - dip * spec.bodyRestY * RecoilDipFraction;

            // Sway and nod run once per cycle, a quarter cycle apart.
            float targetRotZ = -pitchX + rideAmp * 0.7f
                                   * Mathf.Sin(p.Gait * Mathf.PI * 2f);
            float targetRotX = pitchZ + rideAmp * 1.1f
                                   * Mathf.Cos(p.Gait * Mathf.PI * 2f);
            p.RotZ += (targetRotZ - p.RotZ) * follow;
            p.RotX += (targetRotX - p.RotX) * follow;

            ComposeBody(p);

            // Solve each leg and write its bones into the shared slots.
            SolveAndWriteLegs(p);
            StepTurret(p, dt);
            StepHardpoints(p, dt);

            WriteSlot(p, 0, bodyFaded);
        }

        static void SolveAndWriteLegs(WalkerState p)
        {
            WalkerSpec spec = p.Spec;
            WalkerLegSpec[] legs = spec.legs;
            WalkerLayout layout = p.Layout;

            // Planted feet at the start of the frame.
            int grounded = 0;
            for (int i = 0; i < legs.Length; i++)
            {
                if (!p.Legs[i].WasSwinging) grounded++;
            }
            float cosYaw = Mathf.Cos(p.Yaw);
            float sinYaw = Mathf.Sin(p.Yaw);
            float cpX = Mathf.Cos(p.RotX);
            float spX = Mathf.Sin(p.RotX);
            float cpZ = Mathf.Cos(p.RotZ);
            float spZ = Mathf.Sin(p.RotZ);

            for (int i = 0; i < legs.Length; i++)
            {
                WalkerLegSpec leg = legs[i];
                ref WalkerLegState st = ref p.Legs[i];

                float cy = (p.Gait + st.Phase) % 1.0f;
                float stride = leg.strideBase * Stride;
                bool swinging = cy >= DutyFactor;
                float reachX = Mathf.Cos(leg.azimuth) * leg.reach;
                float reachZ = Mathf.Sin(leg.azimuth) * leg.reach;

                // Runs only on a change of state. At lift-off it records where the foot leaves
                // from. At landing the new plant is half a stride ahead of the rest spot under the
                // current heading, with its height sampled there.
                if (swinging != st.WasSwinging)
                {
                    if (swinging)
                    {
                        st.LiftWorldX = st.PlantWorldX;
                        st.LiftWorldZ = st.PlantWorldZ;
                        st.LiftY = st.PlantY;
                    }
                    else
                    {
                        float px = reachX + stride * 0.5f;
                        float plantX = p.X + px * cosYaw + reachZ * sinYaw;
                        float plantZ = p.Z - px * sinYaw + reachZ * cosYaw;
                        st.PlantWorldX = plantX;
                        st.PlantWorldZ = plantZ;
                        st.PlantY = SurfaceHeight(plantX, plantZ);
                    }
                    st.WasSwinging = swinging;
                }

                float fx;
                float fy;
                float fz;
                if (!swinging)
                {
                    float local = st.PlantWorldX - p.X;
                    float localZ = st.PlantWorldZ - p.Z;
                    fx = local * cosYaw - localZ * sinYaw;
                    fz = local * sinYaw + localZ * cosYaw;
                    // Resampled every frame, so a planted foot follows changes in the ground under
                    // it.
                    st.PlantY = SurfaceHeight(st.PlantWorldX, st.PlantWorldZ);
                    fy = st.PlantY;

                    // A planted foot left too far behind its rest spot
                    // starts swinging now, as long as more than half the
                    // feet stay planted.
                    float opX = fx - reachX;
                    float opZ = fz - reachZ;
                    // For strideBase 1 the foot is forced off once it lags more than 0.62 × 0.72 ≈
                    // 0.45 from its rest spot.
                    if (
                        (float)Math.Sqrt(opX * opX + opZ * opZ)
                            > stride * 0.72f
                        && grounded > legs.Length * 0.5f
                    )
                    {
                        // Sets this leg's phase so that (Gait + Phase) % 1 equals DutyFactor. The
                        // foot is drawn planted this frame and swings from the next. The leg's
                        // offset in the gait stays shifted for good after this.
                        st.Phase = (DutyFactor - p.Gait + 1.0f) % 1.0f;
                        grounded--;
                    }
                }
                else
                {
                    float swingFrac = (cy - DutyFactor) / (1.0f - DutyFactor);
                    float lx = reachX + stride * 0.5f;
                    // The landing spot is recomputed each frame from the current pose, so a swing
                    // tracks a moving, turning body.
                    float landX = p.X + lx * cosYaw + reachZ * sinYaw;
                    float landZ = p.Z - lx * sinYaw + reachZ * cosYaw;
                    float smooth = Smoothstep(swingFrac);

                    float curX = st.LiftWorldX
                                 + (landX - st.LiftWorldX) * smooth;
                    float curZ = st.LiftWorldZ
                                 + (landZ - st.LiftWorldZ) * smooth;
                    float offX = curX - p.X;
                    float offZ = curZ - p.Z;
                    fx = offX * cosYaw - offZ * sinYaw;
                    fz = offX * sinYaw + offZ * cosYaw;

                    st.LandY = SurfaceHeight(landX, landZ);
                    // The arc peaks mid-swing at 0.34 × strideBase above the straight path between
                    // lift and land heights.
                    float fLift = st.LiftY + (st.LandY - st.LiftY) * smooth
                        + Mathf.Sin(Mathf.PI * swingFrac) * leg.strideBase * StepHeight;
                    // Keeps the swinging foot at least 0.04 × strideBase above the ground under
                    // it.
                    float fSurf = SurfaceHeight(curX, curZ)
                        + leg.strideBase * 0.04f;
                    // Never below the ground under the swinging foot.
                    fy = Mathf.Max(fLift, fSurf);
                }

                // Into the body's frame: height relative to the body, then
                // the body's pitch and roll.
                float ly = fy - p.BodyWorldY;
                float ry = ly * cpX + fz * spX;
                float rz = -ly * spX + fz * cpX;
                Vector3 target = new Vector3(
                    fx * cpZ + ry * spZ,
                    -fx * spZ + ry * cpZ,
                    rz);

                var hipVec = new Vector3(leg.hipX, leg.hipY, leg.hipZ);
                Vector3 toTarget = target - hipVec;
                // The hip-to-target distance is kept strictly between |femur − tibia| and femur +
                // tibia, so a knee triangle always exists. The foot is then drawn at the clamped
                // target, not at the ground point.
                float reach0 = leg.femurLength + leg.tibiaLength;
                float minReach = Mathf.Abs(leg.femurLength - leg.tibiaLength)
                                 + 0.001f;
                float dist = toTarget.magnitude;
                if (dist > reach0 - 0.001f)
                {
                    toTarget *= (reach0 - 0.001f) / dist;
                    dist = reach0 - 0.001f;
                    target = hipVec + toTarget;
                }
                else if (dist < minReach)
                {
                    toTarget *= minReach / Mathf.Max(dist, 1e-5f);
                    dist = minReach;
                    target = hipVec + toTarget;
                }

                Vector3 dir = toTarget / dist;
                var up = new Vector3(0f, 1f, 0f);
                // The knee bends toward up, projected off the leg's line;
                // a vertical leg bends along its azimuth instead.
                Vector3 pole = up - dir * dir.y;
                if (pole.sqrMagnitude < 1e-6f)
                {
                    pole = new Vector3(
                        Mathf.Cos(leg.azimuth), 0f, Mathf.Sin(leg.azimuth));
                    pole -= dir * Vector3.Dot(pole, dir);
                }
                pole.Normalize();

                // Law of cosines. cosKneeAngle is the distance from the hip, along the
                // hip-to-target line, to the point beside the knee, and sinKneeAngle is the knee's
                // offset from that line. For femur 1, tibia 1 and dist 1.2, that gives 0.6 along
                // and 0.8 off.
                float cosKneeAngle = (leg.femurLength * leg.femurLength
                    - leg.tibiaLength * leg.tibiaLength + dist * dist)
                    / (2f * dist);
                float sinKneeAngle = Mathf.Sqrt(Mathf.Max(
                    0f,
                    leg.femurLength * leg.femurLength
                        - cosKneeAngle * cosKneeAngle));
                Vector3 kneeWorld = hipVec + dir * cosKneeAngle
                                    + pole * sinKneeAngle;

                // Six slots per leg: hip, femur, tibia, knee, shin piece, then foot.
                int b = layout.LegBase + i * 6;
                PlaceBone(p, b + 1, hipVec, kneeWorld);
                PlaceBone(p, b + 2, kneeWorld, target);

                // The knee's local +Y is set along the leg's hinge axis, dir × pole.
                Vector3 kneeRight = (Vector3.Cross(dir, pole)).normalized;
                Matrix4x4 kW = RigMath.Compose(
                    kneeWorld,
                    FromY(kneeRight));
                WriteSlot(p, b + 3, RigMath.Mul(bodyFaded, kW));

                // A second shin piece spans from a point 8% of the femur toward the pole to a
                // point 34% of the way from knee to foot.
                Vector3 shinMid = Vector3.Lerp(hipVec, kneeWorld, 0.5f)
                    + pole * (leg.femurLength * 0.08f);
                Vector3 kneeToFoot = Vector3.Lerp(
                    kneeWorld, target, 0.34f);
                PlaceBone(p, b + 4, shinMid, kneeToFoot);

                // Hip and foot turned to the leg's azimuth.
                Quaternion yaw = AxisY(-leg.azimuth);
                Matrix4x4 hW = RigMath.Compose(hipVec, yaw);
                WriteSlot(p, b, RigMath.Mul(bodyFaded, hW));

                Matrix4x4 fW = RigMath.Compose(target, yaw);
                WriteSlot(p, b + 5, RigMath.Mul(bodyFaded, fW));
            }
        }

        /// <summary>
        /// One leg bone between two body-local endpoints: its mesh spans
        /// unit Y, scaled to the span, then composed onto the body.
        /// </summary>
        static void PlaceBone(
            WalkerState p, int slot, Vector3 from, Vector3 to)
        {
            Vector3 span = to - from;
            float length = span.magnitude;
            Quaternion dir = length > 1e-5f
                ? FromY(span / length)
                : Quaternion.identity;

            // Y is floored at MoveEpsilon so a zero-length bone never gets a zero scale.
            var scale = new Vector3(1f, Mathf.Max(length, MoveEpsilon), 1f);
            Matrix4x4 local = RigMath.Compose(from, dir, scale);
            WriteSlot(p, slot, RigMath.Mul(bodyFaded, local));
        }

        /// <summary>
        /// The turret: bearing and pitch toward the aim, yaw within the
        /// traverse arc, pitch between the depression limit and the
        /// elevation ceiling, both eased at the traverse rate; then the
        /// rack and the gatling spinner on top.
        /// </summary>
        static void StepTurret(WalkerState p, float dt)
        {
            WalkerSpec spec = p.Spec;
            if (!spec.hasWeapon)
            {
                // A weaponless body carries its rack on the chassis.
                if (!spec.rackOnWeapon)
                {
                    StepRack(p, dt, bodyFaded);
                }
                return;
            }

            float targetYaw = 0f;
            float targetPitch = 0f;
            if (p.HasAim)
            {
                // The bearing is relative to the nose, in the same sign as AxisY, so it composes
                // directly under the body's yaw.
                targetYaw = WrapAngle(
                    -Mathf.Atan2(p.AimZ - p.Z, p.AimX - p.X) - p.Yaw);
                if (spec.hasLaunchPitch)
                {
                    // Stand-off fire: elevate to the authored barrel angle.
                    targetPitch = spec.launchPitchRad;
                }
                else if (p.HasAimY)
                {
                    float muzzleY = p.BodyWorldY + spec.weaponMount.y;
                    float rx = p.AimX - p.X;
                    float rz = p.AimZ - p.Z;
                    float horiz = Mathf.Max(
                        (float)Math.Sqrt(rx * rx + rz * rz), 0.1f);
                    targetPitch = Mathf.Atan2(p.AimY - muzzleY, horiz);
                }
            }
            targetYaw = Mathf.Clamp(
                targetYaw, -TurretArcRad, TurretArcRad);
            // Elevate to the higher of the ceiling and the launch pitch,
            // and never depress past the down limit.
            float upLimit = Mathf.Max(
                TurretMaxElevationRad,
                spec.hasLaunchPitch ? spec.launchPitchRad : 0f);
            targetPitch = Mathf.Clamp(
                targetPitch, -MaxDepressionRad, upLimit);

            // One rate drives both yaw and pitch. Only yaw is wrapped, and hardpoint yaw below has
            // no arc limit.
            float maxStep = TurretTraverseRadPerS * dt;
            float deltaYaw = WrapAngle(targetYaw - p.TurretYaw);
            p.TurretYaw += Mathf.Clamp(deltaYaw, -maxStep, maxStep);
            p.TurretPitch += Mathf.Clamp(
                targetPitch - p.TurretPitch, -maxStep, maxStep);

            Quaternion wr = AxisY(p.TurretYaw) * AxisZ(p.TurretPitch);
            turretWorld = RigMath.Mul(bodyFaded, RigMath.Compose(
                spec.weaponMount.V, wr));
            WriteSlot(p, p.Layout.WeaponSlot, turretWorld);

            // A rack rides the gun when it is mounted there; otherwise the
            // chassis.
            if (spec.rackOnWeapon)
            {
                StepRack(p, dt, turretWorld);
            }
            else
            {
                StepRack(p, dt, bodyFaded);
            }

            // A negative slot means no turret spinner.
            if (p.Layout.SpinnerSlot < 0)
            {
                return;
            }

            // This whirl and AdvanceGatlingSpin are alternatives keyed on SpinnerSlot. Either way
            // the spin advances exactly once per step.
            p.SpinHold = Mathf.Max(0f, p.SpinHold - dt);
            float targetRate = p.SpinHold > 0f ? GatlingSpinRadPerS : 0f;
            float accelStep = GatlingSpinAccelRadPerS2 * dt;
            p.SpinRate += Mathf.Clamp(
                targetRate - p.SpinRate, -accelStep, accelStep);
            // The remainder keeps Spin inside one turn, so float precision holds over long play.
            p.Spin = (p.Spin + p.SpinRate * dt) % (2f * Mathf.PI);
            WriteSlot(p, p.Layout.SpinnerSlot, RigMath.Mul(turretWorld,
                RigMath.Compose(spec.spinnerPivot.V, AxisX(p.Spin))));
        }

        /// <summary>
        /// The hardpoints: each bears toward its target and pitches to a
        /// point just above the ground there, at the turret's traverse
        /// rate; a mount with no live aim eases back to its rest pitch.
        /// The gatling whirl is shared across all mounts.
        /// </summary>
        static void StepHardpoints(WalkerState p, float dt)
        {
            WalkerHardpointSpec[] mounts = p.Spec.hardpointMounts;
            if (mounts.Length == 0)
            {
                return;
            }

            // A body with no turret spinner advances the whirl here.
            if (p.Layout.SpinnerSlot < 0)
            {
                AdvanceGatlingSpin(p, dt);
            }

            float maxStep = TurretTraverseRadPerS * dt;
            for (int m = 0; m < mounts.Length; m++)
            {
                WalkerHardpointSpec t = mounts[m];
                float targetYaw = 0f;
                float targetPitch = t.restPitchRad;
                Vector3 aim = p.HardpointAim[m];
                if (aim.z > 0f)
                {
                    targetYaw = WrapAngle(
                        -Mathf.Atan2(aim.y - p.Z, aim.x - p.X) - p.Yaw);
                    float muzzleY = p.BodyWorldY + t.mount.y;
                    // Hardpoints aim 0.3 above the ground at the target, not at the aim's own
                    // height.
                    float deckY = SurfaceHeight(aim.x, aim.y)
                        + HardpointTargetLift;
                    float rx = aim.x - p.X;
                    float rz = aim.y - p.Z;
                    float horiz = Mathf.Max(
                        (float)Math.Sqrt(rx * rx + rz * rz), 0.1f);
                    targetPitch = Mathf.Atan2(deckY - muzzleY, horiz);
                }
                targetPitch = Mathf.Clamp(
                    targetPitch, -t.maxDepressionRad, t.maxElevationRad);

                float deltaYaw = WrapAngle(targetYaw - p.HardpointYaw[m]);
                p.HardpointYaw[m] += Mathf.Clamp(deltaYaw, -maxStep, maxStep);
                p.HardpointPitch[m] += Mathf.Clamp(
                    targetPitch - p.HardpointPitch[m], -maxStep, maxStep);

                Quaternion hr = AxisY(p.HardpointYaw[m])
                    * AxisZ(p.HardpointPitch[m]);
                Matrix4x4 hwm = RigMath.Mul(
                    bodyFaded, RigMath.Compose(t.mount.V, hr));
                WriteSlot(p, p.Layout.HardpointBase + m, hwm);
                // A negative slot means this mount has no spinner.
                int ss = p.Layout.HardpointSpinnerSlot[m];
                if (ss >= 0)
                {
                    WriteSlot(p, ss, RigMath.Mul(hwm, RigMath.Compose(
                        t.spinnerPivot.V, AxisX(p.Spin))));
                }
            }
        }

        /// <summary>
        /// The gatling whirl for bodies that have no turret spinner.
        /// </summary>
        static void AdvanceGatlingSpin(WalkerState p, float dt)
        {
            p.SpinHold = Mathf.Max(0f, p.SpinHold - dt);
            float targetRate = p.SpinHold > 0f ? GatlingSpinRadPerS : 0f;
            float accelStep = GatlingSpinAccelRadPerS2 * dt;
            p.SpinRate += Mathf.Clamp(
                targetRate - p.SpinRate, -accelStep, accelStep);
            p.Spin = (p.Spin + p.SpinRate * dt) % (2f * Mathf.PI);
        }

        // ── Cassette racks ──

        /// <summary>
        /// A cassette rack's shells on the parent's transform: an empty
        /// tube is hidden, a loaded one stands on its seat, and after a
        /// refill each tube rises into its seat on its own staggered
        /// clock — along the rig's X when the rack rides the gun, along
        /// its Y otherwise.
        /// </summary>
        static void StepRack(WalkerState p, float dt, in Matrix4x4 parent)
        {
            WalkerSpec spec = p.Spec;
            SpecVector[] seats = spec.rackSeats;
            if (seats.Length == 0)
            {
                return;
            }
            float rise = spec.rackRise;
            bool rackOnWeapon = spec.rackOnWeapon;

            // The refill ends: every tube is loaded again, staggered.
            if (p.RefillTimer >= 0f)
            {
                p.RefillTimer -= dt;
                if (p.RefillTimer < 0f)
                {
                    for (int i = 0; i < p.TubesLoaded.Length; i++)
                    {
                        p.TubesLoaded[i] = true;
                        // Tube i starts at −i × 0.28 on the rise clock. At 2 per second it reaches
                        // 0, and starts to move, 0.14·i s after the refill. Tube 2 starts at −0.56
                        // and waits 0.28 s.
                        p.TubeRise[i] =
                            -i * RackRoundRiseStaggerS / RackRoundRiseS;
                    }
                }
            }

            // Rack shells on the gun take a quarter turn about Z, which is why their rise runs
            // along X.
            Quaternion flip = rackOnWeapon
                ? AxisZ(-(float)Math.PI / 2f)
                : Quaternion.identity;
            for (int i = 0; i < seats.Length; i++)
            {
                int slot = p.Layout.RackBase + i;
                if (!p.TubesLoaded[i])
                {
                    p.PartVisible[slot] = false;
                    continue;
                }

                p.PartVisible[slot] = true;
                // The value is read before the increment, so the pose drawn is one frame behind
                // the clock.
                float rose = p.TubeRise[i];
                if (rose < 1f)
                {
                    p.TubeRise[i] = rose + dt / RackRoundRiseS;
                }

                Vector3 lift = seats[i].V;

                // Re-seating ease: the shell starts sunk by the rack's
                // rise and eases up into its seat.
                if (rose < 1f)
                {
                    // Clamp01 keeps a tube still waiting for its stagger (below 0) fully sunk. The
                    // cubic ease leaves rise/8 still to go at r = 0.5.
                    float r0 = Mathf.Clamp01(rose);
                    float down = rise * (1f - r0)
                                 * (1f - r0) * (1f - r0);
                    if (rackOnWeapon)
                        lift = new Vector3(lift.x - down, lift.y, lift.z);
                    else
                        lift = new Vector3(lift.x, lift.y - down, lift.z);
                }

                WriteSlot(p, slot, RigMath.Mul(parent,
                    RigMath.Compose(lift, flip)));
            }
        }

        /// <summary>
        /// A tube fired: its shell is gone until the refill timer runs
        /// out, after which all tubes re-seat staggered. Any tube index
        /// wraps onto the rack's seats.
        /// </summary>
        public static void NoteTubeFired(
            WalkerState p, int tube, float refillSeconds)
        {
            int seats = p.TubesLoaded.Length;
            if (seats == 0) return;
            // Any index, negative ones too, lands on a seat. With 4 seats, tube −1 maps to 3 and
            // tube 5 to 1.
            int tubeIndex = ((tube % seats) + seats) % seats;
            p.TubesLoaded[tubeIndex] = false;
            // Every shot restarts the timer. The whole rack refills refillSeconds after the last
            // shot, not per tube.
            p.RefillTimer = refillSeconds;
        }

        // ── Airframe ──

        /// <summary>
        /// The airframe: the body follows its declared altitude over the
        /// surface with a gentle sine, pitches with speed and banks with
        /// the turn rate, and the rotor hubs spin about their masts in
        /// alternating directions.
        /// </summary>
        static void StepAirframe(WalkerState p, float dt)
        {
            WalkerSpec spec = p.Spec;
            p.AirClock += dt;
            p.RotorSpin += spec.rotorSpinRadPerS * dt;

            float dx = p.X - p.PrevX;
            float dz = p.Z - p.PrevZ;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            // Speed and yaw rate read 0 on a zero dt.
            float speed = dt > 0f ? dist / dt : 0f;
            float dYaw = WrapAngle(p.Yaw - p.PrevYaw);
            float yawRate = dt > 0f ? dYaw / dt : 0f;

            p.PrevX = p.X;
            p.PrevZ = p.Z;
            p.PrevYaw = p.Yaw;

            float bob = spec.airBobAmp
                * Mathf.Sin(p.AirClock / spec.bobPeriodS * Mathf.PI * 2f);
            float targetY = SurfaceHeight(p.X, p.Z)
                + spec.altitude + bob;

            float follow = Mathf.Min(1f, dt * BodyFollowPerS);
            p.BodyRideY += (targetY - p.BodyRideY) * follow;

            // Recoil dip, scaled by the hover altitude.
            float dip = 0f;
            if (p.RecoilAge >= 0f)
            {
                p.RecoilAge += dt;
                dip = RecoilDip(p.RecoilAge);
                if (dip == 0f)
                {
                    p.RecoilAge = -1f;
                }
            }
            // Same beat, scaled by the hover altitude instead: altitude 3 dips by 0.6 at the peak.
            p.BodyWorldY = p.BodyRideY - dip * spec.altitude * RecoilDipFraction;

            // Pitch down on the way forward and bank into the yaw rate.
            float targetRotZ = Mathf.Clamp(
                -speed * spec.tiltPerSpeed, -spec.maxTiltRad, spec.maxTiltRad);
            // Bank uses the same gain as pitch, doubled, and is clamped to the same limit.
            float targetRotX = Mathf.Clamp(
                yawRate * spec.tiltPerSpeed * 2f, -spec.maxTiltRad, spec.maxTiltRad);
            p.RotZ += (targetRotZ - p.RotZ) * follow;
            p.RotX += (targetRotX - p.RotX) * follow;

            ComposeBody(p);

            SpecVector[] hubs = spec.rotorHubs;
            for (int i = 0; i < hubs.Length; i++)
            {
                // Even hubs spin one way and odd hubs the other.
                Quaternion yaw = AxisY(i % 2 == 0 ? p.RotorSpin : -p.RotorSpin);
                WriteSlot(p, p.Layout.RotorBase + i, RigMath.Mul(bodyFaded,
                    RigMath.Compose(hubs[i].V, yaw)));
            }

            StepTurret(p, dt);
            StepHardpoints(p, dt);

            WriteSlot(p, 0, bodyFaded);
        }
    }
}
