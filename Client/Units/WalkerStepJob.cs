/*
 * Advances each walker listed in Slots by one frame of Dt and writes its part poses into Parts.
 * Each job copies the slot's WalkerCore, steps it and writes it back. The leg, mount and core rows
 * it carries between frames belong to that slot alone. Ground walkers advance a gait clock from
 * how far they moved, fit body height and tilt to their planted feet, solve each leg with two-bone
 * IK, then pose turret, rack and hardpoints. Flyers hover at Altitude above the ground, tilt with
 * speed and turn rate, and spin their rotors. Every child pose is multiplied by the body pose, so
 * the body is always composed first and written last as piece 0.
 */
using Perimeter.Client;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace Perimeter.Client.Units
{
    /// <summary>
    /// The chassis physics for every walker — one job per walker, Burst-compiled:
    /// body, legs, recoil, turret, hardpoints and rack, or the airframe for flyers.
    ///
    /// Walkers share nothing — each job owns its slot's scratch and matrix rows —
    /// so this is a plain IJobParallelFor.
    /// </summary>
    [BurstCompile(FloatMode = FloatMode.Strict, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = true)]
    public struct WalkerStepJob : IJobParallelFor
    {
        /// <summary>
        /// Types is indexed by WalkerCore.TypeIndex; the four tables below are flat lists that a
        /// type addresses through its start and count fields (LegStart/LegCount, HubStart/HubCount,
        /// SeatStart/SeatCount, HardpointStart/HardpointCount).
        /// </summary>
        [ReadOnly] public NativeArray<WalkerTypeData> Types;
        [ReadOnly] public NativeArray<WalkerLegData> LegSpecs;
        [ReadOnly] public NativeArray<float3> Hubs;
        [ReadOnly] public NativeArray<float3> Seats;
        [ReadOnly] public NativeArray<WalkerHardpointData> Hardpoints;
        /// <summary>
        /// Sampled through Surface(x, z) for foot plants, swing arcs, hover height and hardpoint
        /// aim heights.
        /// </summary>
        public HeightGrid Ground;

        /// <summary>Slot per index, so the job iterates instances, not the pool.</summary>
        [ReadOnly] public NativeArray<int> Slots;

        /// <summary>Per-seat rack climb toward each rider (0 = in the rack, 1 = riding).</summary>
        [ReadOnly] public NativeArray<float> Climb;

        /// <summary>Hideable-piece visibility per slot × piece.</summary>
        [ReadOnly] public NativeArray<bool> Visible;

        public float Dt;
        /// <summary>
        /// These are row widths: Legs rows hold MaxLegs entries, Parts and Visible rows hold
        /// MaxSlots, Climb rows MaxSeats and Mounts rows MaxMounts, each addressed as slot * width
        /// + index.
        /// </summary>
        public int MaxLegs, MaxSlots, MaxSeats, MaxMounts;

        /// <summary>Turret-stack scratch per slot × mount.</summary>
        [NativeDisableParallelForRestriction]
        public NativeArray<WalkerMountState> Mounts;

        /// <summary>
        /// Writes go to slot-derived indices rather than to k, so the parallel check is off; this
        /// is only sound while Slots lists no slot twice.
        /// </summary>
        [NativeDisableParallelForRestriction] public NativeArray<WalkerCore> Cores;
        [NativeDisableParallelForRestriction] public NativeArray<WalkerLegState> Legs;
        [NativeDisableParallelForRestriction] public NativeArray<Affine> Parts;

        public void Execute(int k)
        {
            // k walks the active instances; everything else is addressed by the slot it maps to.
            int slot = Slots[k];
            var c = Cores[slot];
            var t = Types[c.TypeIndex];
            if (t.HasAir) StepAirframe(ref c, t, slot);
            else StepWalker(ref c, t, slot);
            // The step methods edit a local copy through ref, so nothing persists without this
            // store.
            Cores[slot] = c;
        }

        void Write(int slot, int piece, Affine web)
        {
            // Every pose goes through RigBurst.Mirror just before it is stored, so the step code
            // works in one frame throughout and must not mirror before calling Write.
            RigBurst.Mirror(ref web);
            Parts[slot * MaxSlots + piece] = web;
        }

        /// <summary>
        /// The body rotation is yaw, then RotX, then RotZ (q = Y·X·Z), pivoted at the body's
        /// current world height.
        /// </summary>
        Affine ComposeBody(in WalkerCore p)
        {
            var yaw = RigBurst.AxisY(p.Yaw);
            var rx = RigBurst.AxisX(p.RotX);
            var pitch = RigBurst.QMul(yaw, rx);
            var rz = RigBurst.AxisZ(p.RotZ);
            var rot = RigBurst.QMul(pitch, rz);
            var pivot = new float3(p.X, p.BodyWorldY, p.Z);

            // Fade 1 gives scale 1; Fade 0 gives FadeMinScale. For example, with a FadeMinScale of
            // 0.5 and Fade 0.5, scale = 0.5 + 0.5 × 0.5 = 0.75.
            float scale = WalkerStep.FadeMinScale + (1f - WalkerStep.FadeMinScale) * p.Fade;
            var unscaled = RigBurst.Compose(pivot, rot);
            if (scale == 1f) return unscaled;

            // The anchor scales about the ground point under the walker, not about the body pivot,
            // so a fading body shrinks toward the ground. The translation o − s·o keeps o fixed:
            // with o.y = 10 and s = 0.5, m13 = 5 and 0.5 × 10 + 5 = 10.
            float3 o = new float3(p.X, p.GroundY, p.Z);
            var anchor = Affine.Identity;
            anchor.m00 = scale; anchor.m11 = scale; anchor.m22 = scale;
            anchor.m03 = o.x - scale * o.x;
            anchor.m13 = o.y - scale * o.y;
            anchor.m23 = o.z - scale * o.z;
            return RigBurst.Mul(anchor, unscaled);
        }

        /// <summary>
        /// A leg is in stance while (Gait + Phase) % 1 is below DutyFactor. This is true only when
        /// every leg is in stance, and also when there are no legs.
        /// </summary>
        bool AllFeetDown(in WalkerCore p, in WalkerTypeData t, int legBase)
        {
            for (int i = 0; i < t.LegCount; i++)
                if (((p.Gait + Legs[legBase + i].Phase) % 1f) >= WalkerStep.DutyFactor) return false;
            return true;
        }

        void StepWalker(ref WalkerCore p, in WalkerTypeData t, int slot)
        {
            float dt = Dt;
            int legBase = slot * MaxLegs;

            // This must read PrevX/PrevZ before they are overwritten below.
            float mdx = p.X - p.PrevX;
            float mdz = p.Z - p.PrevZ;
            float frameD = RigBurst.Sqrt(mdx * mdx + mdz * mdz);
            // Stride length comes from the first leg's strideBase alone, or 0.4 when the type has
            // no legs.
            float stepLen = (t.LegCount > 0 ? LegSpecs[t.LegStart].strideBase : 0.4f) * WalkerStep.Stride;
            float advance;
            // While moving, the gait advances in proportion to distance: covering stepLen in one
            // frame advances it by exactly DutyFactor, the stance share of a cycle. When idle, it
            // keeps cycling at Cadence until every foot is down, then stops.
            if (frameD > WalkerStep.MoveEpsilon) advance = frameD * WalkerStep.DutyFactor / stepLen;
            else if (AllFeetDown(p, t, legBase)) advance = 0f;
            else advance = WalkerStep.Cadence * dt;
            p.Gait = (p.Gait + advance) % 1f;

            p.PrevX = p.X;
            p.PrevZ = p.Z;
            // The difference is wrapped so a heading that crosses ±π counts as a small turn.
            float dYaw = WalkerStep.WrapAngle(p.Yaw - p.PrevYaw);
            p.PrevYaw = p.Yaw;

            // A sharp heading change, or a jump longer than TeleportStrides strides, replants all
            // feet instead of letting them stride across the gap.
            if (math.abs(dYaw) > WalkerStep.HeadingSnapRad || frameD > stepLen * WalkerStep.TeleportStrides)
                WalkerStep.ReplantFeet(ref p, t, LegSpecs, Legs, legBase, Ground);

            // Sums run over legs that were in stance last frame, using each hip's nominal offset
            // (azimuth, reach) rather than the foot's actual position.
            int planted = 0;
            float sx = 0f, sz = 0f, sy = 0f;
            for (int i = 0; i < t.LegCount; i++)
            {
                if (Legs[legBase + i].WasSwinging) continue;
                var leg = LegSpecs[t.LegStart + i];
                planted++;
                sx += RigBurst.Cos(leg.azimuth) * leg.reach;
                sz += RigBurst.Sin(leg.azimuth) * leg.reach;
                sy += Legs[legBase + i].PlantY;
            }
            float rampX = 0f, rampZ = 0f;
            // Always sampled, not only when feet are planted: the body rests on the
            // surface under it when no foot is down.
            float patchY = Ground.Surface(p.X, p.Z);
            // A least-squares slope of plant height over hip offset on each axis. For example,
            // legs at x = +1 and −1 planted at 1.2 and 0.8 give patchY 1, sxx 2, sxy 0.4 and rampX
            // 0.2.
            if (planted > 0) {
                patchY = sy / planted;
                float ax = sx / planted, az = sz / planted;
                float sxx = 0f, sxy = 0f, szz = 0f, szy = 0f;
                for (int i = 0; i < t.LegCount; i++)
                {
                    if (Legs[legBase + i].WasSwinging) continue;
                    var leg = LegSpecs[t.LegStart + i];
                    float dx = RigBurst.Cos(leg.azimuth) * leg.reach - ax;
                    float dz = RigBurst.Sin(leg.azimuth) * leg.reach - az;
                    float dy = Legs[legBase + i].PlantY - patchY;
                    sxx += dx * dx; sxy += dx * dy;
                    szz += dz * dz; szy += dz * dy;
                }
                // With no spread on an axis (all planted hips share one x, for instance), the ramp
                // stays 0 instead of dividing by nothing.
                if (sxx > WalkerStep.MoveEpsilon) rampX = sxy / sxx;
                if (szz > WalkerStep.MoveEpsilon) rampZ = szy / szz;
            }
            float pitch = RigBurst.Clamp(RigBurst.Atan(rampX), -WalkerStep.MaxTilt, WalkerStep.MaxTilt);
            float roll = RigBurst.Clamp(RigBurst.Atan(rampZ), -WalkerStep.MaxTilt, WalkerStep.MaxTilt);

            float bob = t.BobAmp;
            // The bob runs at twice the gait frequency (4π per cycle), so there are two dips per
            // stride cycle.
            float restY = patchY + t.BodyRestY + bob * RigBurst.Sin(p.Gait * math.PI * 4f);
            // Exponential follow; the rate caps at 1 so a long frame snaps to the target instead
            // of overshooting.
            float rate = RigBurst.Min(1f, dt * WalkerStep.BodyFollowPerS);
            p.BodyRideY += (restY - p.BodyRideY) * rate;
            float recoilDip = 0f;
            // A negative RecoilAge means no recoil. It ages until RecoilDip returns 0, then resets
            // to −1. The dip only offsets BodyWorldY, leaving the smoothed BodyRideY undisturbed.
            if (p.RecoilAge >= 0f)
            {
                p.RecoilAge += dt;
                recoilDip = WalkerStep.RecoilDip(p.RecoilAge);
                if (recoilDip == 0f) p.RecoilAge = -1f;
            }
            p.BodyWorldY = p.BodyRideY - recoilDip * t.BodyRestY * WalkerStep.RecoilDipFraction;
            // The X-axis ramp drives RotZ (negated) and the Z-axis ramp drives RotX, each with a
            // small sway at gait frequency.
            float wantZ = -pitch + bob * 0.7f * RigBurst.Sin(p.Gait * math.PI * 2f);
            float wantX = roll + bob * 1.1f * RigBurst.Cos(p.Gait * math.PI * 2f);
            p.RotZ += (wantZ - p.RotZ) * rate;
            p.RotX += (wantX - p.RotX) * rate;

            // The body is composed only after height and tilt settle, because the legs, turret and
            // hardpoints are all placed relative to it.
            var body = ComposeBody(p);
            SolveAndWriteLegs(ref p, t, slot, body);
            StepTurret(ref p, t, slot, body);
            StepHardpoints(ref p, t, slot, body);
            Write(slot, 0, body);
        }

        void SolveAndWriteLegs(ref WalkerCore p, in WalkerTypeData t, int slot, in Affine body)
        {
            int legBase = slot * MaxLegs;
            // The count of planted legs caps forced lifts below, so more than half the legs stay
            // down.
            int planted = 0;
            for (int i = 0; i < t.LegCount; i++)
                if (!Legs[legBase + i].WasSwinging) planted++;

            float cy = RigBurst.Cos(p.Yaw), sy = RigBurst.Sin(p.Yaw);
            float cx = RigBurst.Cos(p.RotX), sx = RigBurst.Sin(p.RotX);
            float cz = RigBurst.Cos(p.RotZ), sz = RigBurst.Sin(p.RotZ);

            for (int k = 0; k < t.LegCount; k++)
            {
                var leg = LegSpecs[t.LegStart + k];
                var s = Legs[legBase + k];
                float phase = (p.Gait + s.Phase) % 1f;
                float stride = leg.strideBase * WalkerStep.Stride;
                bool wantsSwing = phase >= WalkerStep.DutyFactor;
                float hipReachX = RigBurst.Cos(leg.azimuth) * leg.reach;
                float hipReachZ = RigBurst.Sin(leg.azimuth) * leg.reach;

                float2 foot;
                float footY;

                // On entering swing, the lift point is recorded. On landing, the foot is fixed
                // half a stride ahead of its hip, rotated into the world by yaw.
                if (wantsSwing != s.WasSwinging)
                {
                    if (wantsSwing)
                    {
                        s.LiftWorldX = s.PlantWorldX;
                        s.LiftWorldZ = s.PlantWorldZ;
                        s.LiftY = s.PlantY;
                    }
                    else
                    {
                        // Body to world: x = X + lx·cy + lz·sy and z = Z − lx·sy + lz·cy. The
                        // inverse of this rotation brings world offsets back into the body frame
                        // below.
                        float landReach = hipReachX + stride * 0.5f;
                        float lx = p.X + landReach * cy + hipReachZ * sy;
                        float lz = p.Z - landReach * sy + hipReachZ * cy;
                        s.PlantWorldX = lx;
                        s.PlantWorldZ = lz;
                        s.PlantY = Ground.Surface(lx, lz);
                    }
                    s.WasSwinging = wantsSwing;
                }

                if (!wantsSwing)
                {
                    float dx = s.PlantWorldX - p.X;
                    float dz = s.PlantWorldZ - p.Z;
                    foot.x = dx * cy - dz * sy;
                    foot.y = dx * sy + dz * cy;
                    // A planted foot stays fixed in the world, but its height is resampled every
                    // frame so it follows ground that changes under it.
                    s.PlantY = Ground.Surface(s.PlantWorldX, s.PlantWorldZ);
                    footY = s.PlantY;

                    float rx = foot.x - hipReachX;
                    float rz = foot.y - hipReachZ;
                    // A foot that has drifted more than 0.72 stride from its hip is forced to
                    // lift: Phase is set so that (Gait + Phase) % 1 equals DutyFactor, which makes
                    // it swing from next frame. With 4 legs, at least 3 must be planted.
                    // Decrementing stops later legs in the same frame from breaking that limit.
                    if (RigBurst.Sqrt(rx * rx + rz * rz) > stride * 0.72f && planted > t.LegCount / 2f)
                    {
                        s.Phase = (WalkerStep.DutyFactor - p.Gait + 1f) % 1f;
                        planted -= 1;
                    }
                }
                else
                {
                    // u runs from 0 to 1 across the swing. The landing target is recomputed each
                    // frame so it tracks the moving body. The height arc peaks at u = 0.5,
                    // strideBase × StepHeight above the straight lift-to-land line.
                    float u = (phase - WalkerStep.DutyFactor) / (1f - WalkerStep.DutyFactor);
                    float landReach = hipReachX + stride * 0.5f;
                    float lx = p.X + landReach * cy + hipReachZ * sy;
                    float lz = p.Z - landReach * sy + hipReachZ * cy;
                    float e = WalkerStep.Smoothstep(u);
                    float wx = s.LiftWorldX + (lx - s.LiftWorldX) * e;
                    float wz = s.LiftWorldZ + (lz - s.LiftWorldZ) * e;
                    float dx = wx - p.X;
                    float dz = wz - p.Z;
                    foot.x = dx * cy - dz * sy;
                    foot.y = dx * sy + dz * cy;
                    s.LandY = Ground.Surface(lx, lz);
                    float arcY = s.LiftY + (s.LandY - s.LiftY) * e + RigBurst.Sin(math.PI * u) * leg.strideBase * WalkerStep.StepHeight;
                    // Keeps the swinging foot at least strideBase × 0.04 above the ground directly
                    // beneath it.
                    float floorY = Ground.Surface(wx, wz) + leg.strideBase * 0.04f;
                    footY = RigBurst.Max(arcY, floorY);
                }
                Legs[legBase + k] = s;

                // The foot is expressed relative to body height, then RotX and RotZ are undone,
                // giving the body-local target the IK needs.
                float rowY = footY - p.BodyWorldY;
                float ry = rowY * cx + foot.y * sx;
                float rz2 = -rowY * sx + foot.y * cx;
                float3 footLocal = new float3(
                    foot.x * cz + ry * sz,
                    -foot.x * sz + ry * cz,
                    rz2);

                float3 hip = new float3(leg.hipX, leg.hipY, leg.hipZ);
                float3 aim = new float3(footLocal.x - hip.x, footLocal.y - hip.y, footLocal.z - hip.z);
                // The hip-to-foot distance is clamped into [|a−b| + 0.001, a + b − 0.001] so the
                // knee solution below always exists; the foot is moved to match.
                float a = leg.femurLength, b = leg.tibiaLength;
                float reachMax = a + b;
                float reachMin = math.abs(a - b) + 0.001f;
                float dist = RigBurst.Length(aim);
                if (dist > reachMax - 0.001f) { aim *= (reachMax - 0.001f) / dist; dist = reachMax - 0.001f; footLocal = new float3(hip.x + aim.x, hip.y + aim.y, hip.z + aim.z); }
                else if (dist < reachMin) { aim *= reachMin / RigBurst.Max(dist, 1e-5f); dist = reachMin; footLocal = new float3(hip.x + aim.x, hip.y + aim.y, hip.z + aim.z); }

                float3 fwd = new float3(aim.x / dist, aim.y / dist, aim.z / dist);
                // This is world up with its component along fwd removed, so the knee bends upward.
                // For a vertical aim it collapses, and the leg's azimuth direction is used
                // instead.
                float3 plane = new float3(-fwd.x * fwd.y, 1f - fwd.y * fwd.y, -fwd.z * fwd.y);
                if (RigBurst.LengthSq(plane) < 1e-6f)
                {
                    plane = new float3(RigBurst.Cos(leg.azimuth), 0f, RigBurst.Sin(leg.azimuth));
                    float d = RigBurst.Dot(plane, fwd);
                    plane = new float3(plane.x - fwd.x * d, plane.y - fwd.y * d, plane.z - fwd.z * d);
                }
                plane = RigBurst.Normalized(plane);

                // Law of cosines: along is the knee's distance along the aim and lift its offset
                // from the aim line. With a = b = 1 and dist = 1.2, along = 0.6 and lift = 0.8.
                float along = (a * a - b * b + dist * dist) / (2f * dist);
                float lift = RigBurst.Sqrt(RigBurst.Max(0f, a * a - along * along));
                float3 knee = new float3(
                    hip.x + fwd.x * along + plane.x * lift,
                    hip.y + fwd.y * along + plane.y * lift,
                    hip.z + fwd.z * along + plane.z * lift);
                // Each leg owns six consecutive pieces from LegBase + k·6: hip, femur, tibia, knee
                // hinge, lower link and foot.
                int b0 = t.LegBase + k * 6;
                PlaceBone(slot, b0 + 1, body, hip, knee);
                PlaceBone(slot, b0 + 2, body, knee, footLocal);

                var hinge = RigBurst.Normalized(RigBurst.Cross(fwd, plane));
                Write(slot, b0 + 3, RigBurst.Mul(body, RigBurst.Compose(knee, WalkerStep.FromY(hinge))));

                // The lower link runs from the femur midpoint, pushed 8% of the femur length along
                // the bend plane, to a third of the way down the tibia.
                float ankleDrop = a * 0.08f;
                float3 mid = RigBurst.Lerp(hip, knee, 0.5f);
                float3 lowerTop = new float3(mid.x + plane.x * ankleDrop, mid.y + plane.y * ankleDrop, mid.z + plane.z * ankleDrop);
                float3 lowerBottom = RigBurst.Lerp(knee, footLocal, 0.34f);
                PlaceBone(slot, b0 + 4, body, lowerTop, lowerBottom);

                var azR = RigBurst.AxisY(-leg.azimuth);
                Write(slot, b0, RigBurst.Mul(body, RigBurst.Compose(hip, azR)));
                Write(slot, b0 + 5, RigBurst.Mul(body, RigBurst.Compose(footLocal, azR)));
            }
        }

        /// <summary>
        /// The bone's Y axis is turned along the segment and scaled by its length. A zero-length
        /// segment keeps identity rotation and a 1e-4 scale rather than zero.
        /// </summary>
        void PlaceBone(int slot, int piece, in Affine body, float3 from, float3 to)
        {
            float3 d = to - from;
            float len = RigBurst.Length(d);
            var rot = len > 1e-5f ? WalkerStep.FromY(new float3(d.x / len, d.y / len, d.z / len)) : Quat.Identity;
            var pose = RigBurst.Compose(from, rot, new float3(1f, RigBurst.Max(len, 1e-4f), 1f));
            Write(slot, piece, RigBurst.Mul(body, pose));
        }

        void StepTurret(ref WalkerCore p, in WalkerTypeData t, int slot, in Affine body)
        {
            float dt = Dt;
            if (!t.HasWeapon)
            {
                // RackOnWeapon chains the rack off the weapon's pose, so a rack
                // riding a weapon has nothing to follow without one.
                if (!t.RackOnWeapon) StepRack(t, slot, body);
                return;
            }

            float targetYaw = 0f, targetPitch = 0f;
            if (p.HasAim)
            {
                // This is the aim bearing relative to the body's yaw, wrapped into range.
                targetYaw = WalkerStep.WrapAngle(-RigBurst.Atan2(p.AimZ - p.Z, p.AimX - p.X) - p.Yaw);
                // A launch pitch overrides aim height. Otherwise elevation is the rise from the
                // weapon mount over the horizontal distance, floored at 0.1 so a target directly
                // below stays finite.
                if (t.HasLaunchPitch) {
                    targetPitch = t.LaunchPitchRad;
                } else if (p.HasAimY) {
                    float rise = p.AimY - (p.BodyWorldY + t.WeaponMount.y);
                    float dx = p.AimX - p.X, dz = p.AimZ - p.Z;
                    float horiz = RigBurst.Max(RigBurst.Sqrt(dx * dx + dz * dz), 0.1f);
                    targetPitch = RigBurst.Atan2(rise, horiz);
                }
            }
            targetYaw = RigBurst.Clamp(targetYaw, -WalkerStep.TurretArcRad, WalkerStep.TurretArcRad);
            // The elevation ceiling rises to LaunchPitchRad when that is larger, so a fixed launch
            // angle is never clipped.
            float up = RigBurst.Max(WalkerStep.TurretMaxElevationRad, t.HasLaunchPitch ? t.LaunchPitchRad : 0f);
            targetPitch = RigBurst.Clamp(targetPitch, -WalkerStep.MaxDepressionRad, up);

            // Yaw and pitch share one traverse rate. The yaw error is wrapped, so the turret
            // always turns the short way.
            float maxStep = WalkerStep.TurretTraverseRadPerS * dt;
            float deltaYaw = WalkerStep.WrapAngle(targetYaw - p.TurretYaw);
            p.TurretYaw += RigBurst.Clamp(deltaYaw, -maxStep, maxStep);
            p.TurretPitch += RigBurst.Clamp(targetPitch - p.TurretPitch, -maxStep, maxStep);

            var barrelRot = RigBurst.QMul(RigBurst.AxisY(p.TurretYaw), RigBurst.AxisZ(p.TurretPitch));
            var barrel = RigBurst.Mul(body, RigBurst.Compose(t.WeaponMount, barrelRot));
            Write(slot, t.WeaponSlot, barrel);

            if (t.RackOnWeapon) StepRack(t, slot, barrel);
            else StepRack(t, slot, body);

            // While SpinHold counts down above 0, the spin rate ramps toward GatlingSpinRadPerS;
            // afterwards it ramps back to 0. The angle wraps at 2π.
            if (t.SpinnerSlot >= 0)
            {
                p.SpinHold = RigBurst.Max(0f, p.SpinHold - dt);
                float want = p.SpinHold > 0f ? WalkerStep.GatlingSpinRadPerS : 0f;
                float accel = WalkerStep.GatlingSpinAccelRadPerS2 * dt;
                p.SpinRate += RigBurst.Clamp(want - p.SpinRate, -accel, accel);
                p.Spin = (p.Spin + p.SpinRate * dt) % (2f * math.PI);
                Write(slot, t.SpinnerSlot,
                    RigBurst.Mul(barrel, RigBurst.Compose(t.SpinnerPivot, RigBurst.AxisX(p.Spin))));
            }
        }

        void StepHardpoints(ref WalkerCore p, in WalkerTypeData t, int slot, in Affine body)
        {
            if (t.HardpointCount == 0) return;
            float dt = Dt;

            // p.Spin is shared with hardpoint spinners. It advances here only when the main weapon
            // has no spinner, so it is never advanced twice in one frame.
            if (t.SpinnerSlot < 0)
            {
                p.SpinHold = RigBurst.Max(0f, p.SpinHold - dt);
                float want = p.SpinHold > 0f ? WalkerStep.GatlingSpinRadPerS : 0f;
                float accel = WalkerStep.GatlingSpinAccelRadPerS2 * dt;
                p.SpinRate += RigBurst.Clamp(want - p.SpinRate, -accel, accel);
                p.Spin = (p.Spin + p.SpinRate * dt) % (2f * math.PI);
            }

            float maxStep = WalkerStep.TurretTraverseRadPerS * dt;
            int mountBase = slot * MaxMounts;
            for (int m = 0; m < t.HardpointCount; m++)
            {
                var h = Hardpoints[t.HardpointStart + m];
                var s = Mounts[mountBase + m];

                float targetYaw = 0f, targetPitch = h.RestPitchRad;
                if (s.HasAim)
                {
                    targetYaw = WalkerStep.WrapAngle(-RigBurst.Atan2(s.AimZ - p.Z, s.AimX - p.X) - p.Yaw);
                    // Hardpoints aim at the ground under the target plus HardpointTargetLift, not
                    // at any stored aim height.
                    float ly = (Ground.Surface(s.AimX, s.AimZ) + WalkerStep.HardpointTargetLift) - (p.BodyWorldY + h.Mount.y);
                    float lx = s.AimX - p.X, lz = s.AimZ - p.Z;
                    float horiz = RigBurst.Max(RigBurst.Sqrt(lx * lx + lz * lz), 0.1f);
                    targetPitch = RigBurst.Atan2(ly, horiz);
                }
                // Pitch uses each hardpoint's own limits. Yaw is not clamped, unlike the main
                // turret.
                targetPitch = RigBurst.Clamp(targetPitch, -h.MaxDepressionRad, h.MaxElevationRad);

                float deltaYaw = WalkerStep.WrapAngle(targetYaw - s.Yaw);
                s.Yaw += RigBurst.Clamp(deltaYaw, -maxStep, maxStep);
                s.Pitch += RigBurst.Clamp(targetPitch - s.Pitch, -maxStep, maxStep);
                // Mounts is per-slot scratch carried across frames, so the turned angles must be
                // stored back.
                Mounts[mountBase + m] = s;

                var rot = RigBurst.QMul(RigBurst.AxisY(s.Yaw), RigBurst.AxisZ(s.Pitch));
                var pod = RigBurst.Mul(body, RigBurst.Compose(h.Mount, rot));
                Write(slot, t.HardpointBase + m, pod);

                if (h.SpinnerSlot >= 0)
                {
                    Write(slot, h.SpinnerSlot,
                        RigBurst.Mul(pod, RigBurst.Compose(h.SpinnerPivot, RigBurst.AxisX(p.Spin))));
                }
            }
        }

        /// <summary>
        /// Seats whose piece is hidden are skipped. A seat whose Climb is below 1 sits lowered by
        /// RackRise·(1−u)³, so c = 0.5 lowers it by RackRise × 0.125. On a weapon, the drop runs
        /// along local x and the seat is turned −90° about Z.
        /// </summary>
        void StepRack(in WalkerTypeData t, int slot, in Affine parent)
        {
            if (t.SeatCount == 0) return;
            bool onWeapon = t.RackOnWeapon;
            var flip = onWeapon ? RigBurst.AxisZ(-math.PI * 0.5f) : Quat.Identity;
            for (int i = 0; i < t.SeatCount; i++)
            {
                int piece = t.RackBase + i;
                if (!Visible[slot * MaxSlots + piece]) continue;
                float c = Climb[slot * MaxSeats + i];
                float3 pos = Seats[t.SeatStart + i];
                if (c < 1f)
                {
                    float u = RigBurst.Clamp01(c);
                    float lift = t.RackRise * (1f - u) * (1f - u) * (1f - u);
                    if (onWeapon) pos.x -= lift;
                    else pos.y -= lift;
                }
                Write(slot, piece, RigBurst.Mul(parent, RigBurst.Compose(pos, flip)));
            }
        }

        void StepAirframe(ref WalkerCore p, in WalkerTypeData t, int slot)
        {
            float dt = Dt;
            p.AirClock += dt;
            p.RotorSpin += t.RotorSpinRadPerS * dt;
            float mdx = p.X - p.PrevX, mdz = p.Z - p.PrevZ;
            float dist = RigBurst.Sqrt(mdx * mdx + mdz * mdz);
            // Both rates are 0 when Dt is 0, avoiding a division by zero.
            float speed = dt > 0f ? dist / dt : 0f;
            float dYaw = WalkerStep.WrapAngle(p.Yaw - p.PrevYaw);
            float yawAngular = dt > 0f ? dYaw / dt : 0f;
            p.PrevX = p.X; p.PrevZ = p.Z; p.PrevYaw = p.Yaw;

            // A sine bob with a period of BobPeriodS seconds on top of Altitude above the ground
            // under the flyer.
            float bobWave = t.AirBobAmp * RigBurst.Sin(p.AirClock / t.BobPeriodS * math.PI * 2f);
            float wantY = Ground.Surface(p.X, p.Z) + t.Altitude + bobWave;
            float follow = RigBurst.Min(1f, dt * WalkerStep.BodyFollowPerS);
            p.BodyRideY += (wantY - p.BodyRideY) * follow;
            float recoilDip = 0f;
            if (p.RecoilAge >= 0f)
            {
                p.RecoilAge += dt;
                recoilDip = WalkerStep.RecoilDip(p.RecoilAge);
                if (recoilDip == 0f) p.RecoilAge = -1f;
            }
            // The recoil dip is scaled by Altitude here, where walkers use BodyRestY.
            p.BodyWorldY = p.BodyRideY - recoilDip * t.Altitude * WalkerStep.RecoilDipFraction;
            // Ground speed tilts about Z, and turn rate tilts about X at twice the gain; both are
            // clamped to MaxTiltRad.
            float wantTiltZ = RigBurst.Clamp(-speed * t.TiltPerSpeed, -t.MaxTiltRad, t.MaxTiltRad);
            float wantTiltX = RigBurst.Clamp(yawAngular * t.TiltPerSpeed * 2f, -t.MaxTiltRad, t.MaxTiltRad);
            p.RotZ += (wantTiltZ - p.RotZ) * follow;
            p.RotX += (wantTiltX - p.RotX) * follow;

            var body = ComposeBody(p);

            for (int i = 0; i < t.HubCount; i++)
            {
                // Even and odd hubs spin in opposite directions.
                float sense = i % 2 == 0 ? p.RotorSpin : -p.RotorSpin;
                Write(slot, t.RotorBase + i, RigBurst.Mul(body, RigBurst.Compose(Hubs[t.HubStart + i], RigBurst.AxisY(sense))));
            }
            StepTurret(ref p, t, slot, body);
            StepHardpoints(ref p, t, slot, body);
            Write(slot, 0, body);
        }
    }
}
