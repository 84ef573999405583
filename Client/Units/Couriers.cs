/*
 * Keeps a client-side view of drone pads and animates up to four cargo drones per pad from the
 * packed drone string in each snapshot. SetPad refreshes a pad from its entity record and stamps
 * it with a frame number, and Sweep then drops every pad whose stamp differs from that frame. Step
 * moves each present drone toward its parking dock, or along its current flight leg, and rebuilds
 * its part matrices through Compose. Pads, the lazily resolved rig model and the tick-timing
 * fields are static and shared, and Clear resets all of them together with the model sockets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Perimeter.Client.Packed;
using Perimeter.Sim;

namespace Perimeter.Client.Units
{
    // One cargo drone flying for a pad.
    public sealed class CourierState
    {
        public Vector3 At;
        public float Yaw;
        /// <summary>
        /// Per-drone clock, seeded in Step with slot * 1.7 so drones on one pad bob and sway out of
        /// step, then advanced by dt each step.
        /// </summary>
        public float Phase;
        /// <summary>
        /// False until the first Step that gives the drone a target; Step then snaps At to that
        /// target instead of easing in from the zero vector.
        /// </summary>
        public bool Placed;
        public bool Visible;
        public bool Crate;
        /// <summary>
        /// Accumulated rotor spin in radians, never wrapped: 26 rad/s while flying and 6 rad/s
        /// while parked.
        /// </summary>
        public float RotorAngle;
        public Matrix4x4[] Parts;       // [0] = body, [n + 1] = rig part n
        public bool[] PartVisible;
    }

    // A drone pad building and the drones its snapshot reports.
    public sealed class PadState
    {
        public int Id;
        public int OwnerSlot;
        public float CenterX, CenterZ;
        public float Yaw;
        /// <summary>
        /// Last drone string seen, compared by reference, so a new string instance triggers a
        /// reparse even when its text is equal.
        /// </summary>
        public string Packed;
        /// <summary>
        /// Frame number of the latest SetPad; Sweep removes the pad when this differs from the
        /// frame being swept.
        /// </summary>
        public int SeenFrame;
        public Matrix4x4 Root;
        public int Type;
        public readonly DroneSlotView[] Slots = PackedDrones.NewSlots();
        /// <summary>
        /// Indexed by drone slot; null until Step first sees the slot present, and reset to null by
        /// SetPad when the slot disappears.
        /// </summary>
        public readonly CourierState[] Couriers = new CourierState[4];
    }

    public static class Couriers
    {
        private const float CruiseAlt = 1.9f;
        private const float HoverAlt = 1.35f;
        private const float RoofClear = 0.45f;
        private const float EasePerS = 2.6f;
        private const float RotorRateFlying = 26f;
        private const float RotorRateParked = 6f;
        private const float ParkedBob = 0.004f;
        private const float ParkedRoll = 0.01f;
        private const float ParkedPitch = 0.01f;
        private const float CruisePitch = 0.22f;
        private const float BobRate = 1.6f;
        private const float RollRate = 0.87f;
        private const float PitchRate = 1.31f;
        private const float PitchPhase = 1f;
        /// <summary>
        /// At 66.67 ms per tick this caps extrapolation at six ticks.
        /// </summary>
        private const double MaxExtrapolationMs = 400d;
        private const float DockLift = 0.02f;

        // Dock offsets around the pad centre, before the pad's rotation.
        private static readonly Vector3[] Docks =
        {
            new Vector3(-0.5f, 0.36f, 0.5f),
            new Vector3(0.5f, 0.36f, 0.5f),
            new Vector3(-0.5f, 0.36f, -0.5f),
            new Vector3(0.5f, 0.36f, -0.5f),
        };

        /// <summary>
        /// Keyed by entity id; SetPad adds entries, and Sweep and Clear remove them.
        /// </summary>
        public static readonly Dictionary<int, PadState> Pads = new Dictionary<int, PadState>();

        private static UnitRigModel model;
        /// <summary>
        /// Kept separate from model so that a failed lookup, which leaves model null, is not
        /// retried until Clear.
        /// </summary>
        private static bool modelResolved;
        private static int lastTick = -1;
        private static double lastTickMs;

        // Resolved once; a missing spec is remembered as null.
        public static UnitRigModel Model
        {
            get
            {
                if (!modelResolved)
                {
                    modelResolved = true;
                    UnitRigSpec spec = UnitRig.SpecFor("CargoDrone");
                    model = spec != null ? new UnitRigModel(spec, UnitTypes.CargoDrone) : null;
                }
                return model;
            }
        }

        public static void Clear()
        {
            Pads.Clear();
            ModelSockets.Clear();
            model = null;
            modelResolved = false;
            // Makes EstimatedTick restamp the arrival time on its next call.
            lastTick = -1;
        }

        // Fractional sim tick, extrapolated from the wall time the current tick arrived.
        private static double EstimatedTick(double nowMs)
        {
            // Restamps only when the tick changes, so lastTickMs holds the wall time of the first
            // call that saw this tick.
            if (World.Tick != lastTick)
            {
                lastTick = World.Tick;
                lastTickMs = nowMs;
            }
            // Before the first positive tick there is nothing to extrapolate from; the NaN makes
            // Step put drones at the end of their legs.
            if (lastTick <= 0) return double.NaN;
            // Elapsed time is clamped to 0..400 ms and converted at 66.67 ms per tick: 100 ms
            // after tick 50 arrived gives 51.5, and anything past 400 ms stays at 56.
            double ahead = Math.Min(Math.Max(nowMs - lastTickMs, 0d), MaxExtrapolationMs);
            return lastTick + ahead / 66.66666666666667;
        }

        public static void SetPad(ref EntityRecord rec, int frame)
        {
            string packed = rec.Raw?.drones ?? "";
            PadState pad;
            Pads.TryGetValue(rec.Id, out pad);
            if (pad == null)
            {
                // A pad with no drones is not tracked until it reports some, but a tracked pad
                // keeps refreshing even after its string becomes empty.
                if (packed.Length == 0) return;
                pad = new PadState { Id = rec.Id, Packed = null };
                Pads[rec.Id] = pad;
            }
            pad.SeenFrame = frame;
            pad.OwnerSlot = rec.OwnerSlot;
            int rot = TypeTables.FootprintRotOf(rec.Type, rec.Rot, rec.BaseRot);
            int minX, maxX, minY, maxY;
            TypeTables.FootprintRect(rec.Type, (int)rec.X, (int)rec.Y, rot, out minX, out maxX, out minY, out maxY);
            // Centre of the footprint cells: minX 10 and maxX 12 give 11.5, the middle of cells 10
            // through 12.
            pad.CenterX = (minX + maxX) * 0.5f + 0.5f;
            pad.CenterZ = (minY + maxY) * 0.5f + 0.5f;
            // Each footprint rotation step is a negated quarter turn, so rot 1 gives -pi/2.
            pad.Yaw = -rot * Mathf.PI * 0.5f;
            pad.Type = rec.Type;
            pad.Root = ModelRoot(rec.Type, (int)rec.X, (int)rec.Y, rot, minX, maxX, minY, maxY);
            // Packed starts as null, so the first call always parses, even when the string is
            // empty.
            if (!ReferenceEquals(packed, pad.Packed))
            {
                pad.Packed = packed;
                PackedDrones.ParseSlots(packed, pad.Slots);
                // Dropping the courier of an absent slot makes a returning drone snap to its
                // target instead of easing in from its old position.
                for (int i = 0; i < pad.Couriers.Length; i++)
                    if (!pad.Slots[i].Present)
                        pad.Couriers[i] = null;
            }
        }

        // Drop pads that were not refreshed this frame.
        public static void Sweep(int frame)
        {
            // Shared scratch list; ids are gathered first because removing from Pads while
            // enumerating it throws.
            var stale = UnitsState.Scratch;
            stale.Clear();
            foreach (var entry in Pads)
                if (entry.Value.SeenFrame != frame)
                    stale.Add(entry.Key);
            foreach (int id in stale)
                Pads.Remove(id);
        }

        // Depot under the world point: its landing point and roof height.
        private static bool StopRoof(float wx, float wz, out float rx, out float rz, out float top)
        {
            rx = rz = top = 0f;
            int cx = Mathf.FloorToInt(wx);
            int cz = Mathf.FloorToInt(wz);
            EntityTable entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref EntityRecord rec = ref entities[i];
                // The first depot structure whose footprint contains the point's cell is the one
                // used.
                if (rec.Kind != EntityKind.Structure || !TypeTables.IsDepotType(rec.Type)) continue;
                int rot = TypeTables.FootprintRotOf(rec.Type, rec.Rot, rec.BaseRot);
                int minX, maxX, minY, maxY;
                TypeTables.FootprintRect(rec.Type, (int)rec.X, (int)rec.Y, rot, out minX, out maxX, out minY, out maxY);
                if (cx < minX || cx > maxX || cz < minY || cz > maxY) continue;

                // An HQ pushes an HqTransfer event carrying its id on every call that reaches
                // here, then prefers its drone_pickup socket, with top measured as the socket
                // height above the ground under it.
                if (rec.Type == (int)StructureType.HQ)
                {
                    var transfer = default(HqTransfer);
                    transfer.Id = rec.Id;
                    GameEvents.HqTransfers.Push(ref transfer);
                    Matrix4x4 root = ModelRoot(rec.Type, (int)rec.X, (int)rec.Y, rot, minX, maxX, minY, maxY);
                    Vector3 socket;
                    if (ModelSockets.TryGet(rec.Type, in root, "drone_pickup", 0, out socket))
                    {
                        rx = socket.x;
                        rz = socket.z;
                        top = socket.y - Ground.Cell(socket.x, socket.z);
                        return true;
                    }
                }
                // Other depots, or an HQ without the socket, use the footprint centre, with the
                // catalog height as the roof, or 0 when the catalog is not loaded or has no entry.
                rx = (minX + maxX) * 0.5f + 0.5f;
                rz = (minY + maxY) * 0.5f + 0.5f;
                TypeInfo info = Catalog.Loaded ? Catalog.Get(rec.Type) : null;
                top = info != null ? info.height : 0f;
                return true;
            }
            return false;
        }

        // Loading and unloading drones hover over the depot roof; others cruise.
        private static Vector3 TargetPoint(in DroneSlotView view, float wx, float wz)
        {
            float ground = Ground.Cell(wx, wz);
            int phase = (int)view.Phase;
            // Hover height is the larger of HoverAlt and roof plus RoofClear: a 1.2 roof gives
            // 1.65, while a 0.5 roof stays at 1.35. With no depot under the point, the drone
            // hovers at 1.35 over the point itself.
            if (phase == SimConstants.DronePhase.Loading || phase == SimConstants.DronePhase.Unloading)
            {
                float rx, rz, top;
                if (StopRoof(wx, wz, out rx, out rz, out top))
                    return new Vector3(rx, Ground.Cell(rx, rz) + Mathf.Max(HoverAlt, top + RoofClear), rz);
                return new Vector3(wx, ground + HoverAlt, wz);
            }
            return new Vector3(wx, ground + CruiseAlt, wz);
        }

        private static Vector3 ParkingPoint(PadState pad, int slot)
        {
            // Each slot uses the opposite dock: slot 0 uses dock 2, slot 1 dock 3, slot 2 dock 0,
            // slot 3 dock 1. Socket indices are one-based, hence dock + 1.
            int dock = (slot + 2) % 4;
            Vector3 socket;
            if (ModelSockets.TryGet(pad.Type, in pad.Root, "drone_parking", dock + 1, out socket))
            {
                socket.y += DockLift;
                return socket;
            }
            // Without a socket, the dock offset is rotated by the pad yaw about the centre, and
            // its height is taken from the ground at the pad centre rather than at the dock.
            Vector3 offset = Docks[dock];
            float cos = Mathf.Cos(pad.Yaw);
            float sin = Mathf.Sin(pad.Yaw);
            float ox = offset.x * cos + offset.z * sin;
            float oz = -offset.x * sin + offset.z * cos;
            return new Vector3(pad.CenterX + ox,
                Ground.Cell(pad.CenterX, pad.CenterZ) + offset.y + DockLift,
                pad.CenterZ + oz);
        }

        // Building model root: footprint centre on the highest cell of the footprint.
        private static Matrix4x4 ModelRoot(int type, int x, int y, int rot, int minX, int maxX, int minY, int maxY)
        {
            float cx, cy;
            TypeTables.FootprintCenterCell(type, x, y, rot, out cx, out cy);
            // Starts at float.MinValue so any cell height replaces it; the root sits on the
            // highest cell of the footprint.
            float height = float.MinValue;
            for (int row = minY; row <= maxY; row++)
                for (int col = minX; col <= maxX; col++)
                    height = Mathf.Max(height, World.HeightAt(col, row));
            return Matrix4x4.TRS(Coords.ToUnity(cx, cy, height), Coords.RotToUnity(rot), Vector3.one);
        }

        public static void Step(float dt)
        {
            if (Pads.Count == 0) return;
            UnitRigModel rig = Model;
            if (rig == null) return;
            double tick = EstimatedTick(Clock.NowMs);
            // Frame-rate independent easing factor: at dt = 1/60 it is about 0.042, so each frame
            // closes roughly 4% of the remaining gap to the target.
            float ease = 1f - Mathf.Exp(-EasePerS * dt);
            foreach (PadState pad in Pads.Values)
            {
                for (int slot = 0; slot < pad.Slots.Length; slot++)
                {
                    ref DroneSlotView view = ref pad.Slots[slot];
                    if (!view.Present) continue;

                    CourierState courier = pad.Couriers[slot];
                    if (courier == null)
                    {
                        // Parts and PartVisible hold the body at index 0 plus one entry per rig
                        // part, matching Compose.
                        courier = new CourierState
                        {
                            Phase = slot * 1.7f,
                            Parts = new Matrix4x4[rig.PartCount + 1],
                            PartVisible = new bool[rig.PartCount + 1],
                        };
                        pad.Couriers[slot] = courier;
                    }
                    courier.Phase += dt;

                    bool parked = (int)view.Phase == SimConstants.DronePhase.Parked;
                    Vector3 target;
                    if (parked)
                    {
                        target = ParkingPoint(pad, slot);
                    }
                    else
                    {
                        double span = view.LegEndTick - view.LegStartTick;
                        // Fraction of the current leg, clamped to 0..1; a zero-length leg or an
                        // unknown tick puts the drone at the leg end. A leg from tick 100 to 110
                        // at tick 104.5 gives 0.45.
                        double t = span <= 0d || double.IsNaN(tick)
                            ? 1d
                            : Math.Max(0d, Math.Min(1d, (tick - view.LegStartTick) / span));
                        float lx = (float)(view.FromX + (view.ToX - view.FromX) * t);
                        float ly = (float)(view.FromY + (view.ToY - view.FromY) * t);
                        // Adding 0.5 aims at the centre of the interpolated cell.
                        target = TargetPoint(in view, lx + 0.5f, ly + 0.5f);
                    }

                    courier.Visible = true;
                    if (!courier.Placed)
                    {
                        courier.At = target;
                        courier.Placed = true;
                    }
                    float prevX = courier.At.x, prevZ = courier.At.z;
                    courier.At = Vector3.Lerp(courier.At, target, ease);
                    float dx = courier.At.x - prevX, dz = courier.At.z - prevZ;
                    float moved = Mathf.Sqrt(dx * dx + dz * dz);
                    // Heading follows horizontal motion only, so a drone that stops keeps its last
                    // yaw.
                    if (moved > 0.0001f)
                        courier.Yaw = Mathf.Atan2(dx, dz);

                    float phase = courier.Phase;
                    // moved / (4 dt) is horizontal speed divided by 4, so pitch reaches full
                    // CruisePitch at 4 units per second or faster.
                    float pace = Mathf.Min(1f, moved / Mathf.Max(0.0001f, dt * 4f));
                    // Parked drones sway and bob slightly from their own phase; flying drones
                    // pitch with speed and do not roll.
                    float pitch = parked ? ParkedPitch * Mathf.Sin(phase * PitchRate + PitchPhase) : CruisePitch * pace;
                    float roll = parked ? ParkedRoll * Mathf.Sin(phase * RollRate) : 0f;
                    Vector3 at = courier.At;
                    if (parked)
                        at.y += ParkedBob * Mathf.Sin(phase * BobRate);
                    courier.RotorAngle += (parked ? RotorRateParked : RotorRateFlying) * dt;
                    courier.Crate = view.Cargo > 0d;
                    Compose(courier, rig, at, pitch, roll);
                }
            }
        }

        private static void Compose(CourierState courier, UnitRigModel rig, Vector3 at, float pitch, float roll)
        {
            // Quaternion product order is pitch, then yaw, then roll.
            Quaternion rotation = RigMath.QMul(RigMath.QMul(RigMath.AxisX(pitch), RigMath.AxisY(courier.Yaw)), RigMath.AxisZ(roll));
            // body stays unmirrored because every part multiplies from it; only the stored copies
            // are mirrored.
            Matrix4x4 body = RigMath.Compose(at, rotation);
            Matrix4x4 mirrored = body;
            RigMath.Mirror(ref mirrored);
            courier.Parts[0] = mirrored;
            courier.PartVisible[0] = true;

            UnitRigSpec spec = rig.Spec;
            for (int n = 0; n < rig.PartCount; n++)
            {
                UnitPartSpec part = spec.parts[n];
                Matrix4x4 local = rig.Rest[n];
                if (part.name.StartsWith("rotor."))
                {
                    // Rotors 0 and 3 turn one way, the others the opposite way.
                    int digit = part.name.Length > 6 ? part.name[6] - '0' : 0;
                    float dir = digit == 0 || digit == 3 ? 1f : -1f;
                    Matrix4x4 spin = RigMath.Compose(Vector3.zero, RigMath.AxisY(dir * courier.RotorAngle));
                    // The spin is applied after the rest pose, so each rotor turns about its own
                    // local Y axis.
                    local = RigMath.Mul(local, spin);
                }
                Matrix4x4 world = RigMath.Mul(body, local);
                RigMath.Mirror(ref world);
                courier.Parts[n + 1] = world;
                // The crate part shows only while the slot reports cargo above zero; every other
                // part always shows.
                courier.PartVisible[n + 1] = part.name == "crate" ? courier.Crate : true;
            }
        }
    }
}
