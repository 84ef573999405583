using System.Collections.Generic;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Units {
    /// Scripted posing for Harvester (type 163). Wheels turn with forward travel,
    /// the cutting head spins while mining, the cutter lift bobs, the hopper tips
    /// and the discharge gate opens while unloading, and cargo fills the hopper.
    /// Each frame drives every interpolated Harvester of a rigged model, then
    /// prunes per-unit motion state of units that are gone. A model with no
    /// parts is skipped.
    public static class HarvesterRig {
        private const float WheelRadius = 0.32f;
        private const float CutterBob = 0.12f;
        private const float CutterBobRate = 2.8f;
        private const float CutterStowed = -0.24f;
        private const float HopperTip = -0.17453294f;
        private const float GateOpen = 1.9198622f;
        private const float CutterSpin = 12f;
        private const float EaseRate = 6f;
        private const float FillRate = 4f;
        /// Floor for the displayed cargo level, so the scaled cargo part never
        /// collapses flat.
        private const float CargoMinLevel = 0.04f;

        /// <summary>
        /// Part roles per model, built on first use and kept until Clear.
        /// </summary>
        private static readonly Dictionary<UnitRigModel, Rig> Rigs = new Dictionary<UnitRigModel, Rig>();
        /// <summary>
        /// Motion state keyed by unit id. It outlives units that are hidden or not interpolated
        /// this frame, and is pruned only once the id leaves UnitsState.Units.
        /// </summary>
        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();
        private static readonly List<int> Stale = new List<int>();

        private static Rig RigOf(UnitRigModel model) {
            if (Rigs.TryGetValue(model, out var cached)) return cached;
            var built = new Rig { Roles = new Role[model.PartCount] };
            for (int p = 0; p < model.PartCount; p++) {
                var part = model.Spec.parts[p];
                // Only parts of kind "harvester" get a driven role. Unknown roles and other kinds
                // stay Fixed and are posed at rest.
                built.Roles[p] = part.kind != "harvester" ? Role.Fixed
                    : part.role switch {
                        "wheel" => Role.Wheel,
                        "cutter_lift" => Role.CutterLift,
                        "cutting_head" => Role.CuttingHead,
                        "hopper_tip" => Role.HopperTip,
                        "discharge_gate" => Role.DischargeGate,
                        "cargo_visibility" => Role.Cargo,
                        _ => Role.Fixed
                    };
                // Only the first cargo part drives the visibility switch. Any later one still
                // scales with the fill.
                if (built.Roles[p] == Role.Cargo && built.CargoPart < 0) built.CargoPart = p;
            }
            Rigs[model] = built;
            return built;
        }

        /// True when `slot` (≥ 1) names the hopper cargo part, whose weld
        /// transform the state sync owns every frame.
        public static bool IsVariableSlot(UnitRigModel model, int slot) {
            // The type check comes first, so RigOf never builds a rig for other models. Slot 0 is
            // the chassis, so part p sits at slot p + 1.
            return model.Type == UnitTypes.Harvester && slot > 0
                && RigOf(model).CargoPart == slot - 1;
        }

        public static void SetState(int id, Perimeter.Client.Packed.HarvesterView unit) {
            var state = StateOf(id);
            // A null phase becomes "", which matches neither "mining" nor "unloading", so the rig
            // eases to its idle pose.
            state.Phase = unit.Phase ?? "";
            state.Cargo = (float)unit.Cargo;
        }

        private static State StateOf(int id) {
            if (!States.TryGetValue(id, out var s)) {
                s = new State();
                States[id] = s;
            }
            return s;
        }

        public static void Clear() {
            States.Clear();
            Rigs.Clear();
        }

        public static void Apply(int frame, float dt) {
            var pool = UnitJobs.Units;
            foreach (var unit in UnitsState.Units.Values) {
                // Unbuilt or hidden units, and units not interpolated this frame, keep last
                // frame's pose.
                if (unit.Type != UnitTypes.Harvester || unit.Hidden
                    || unit.SeenFrame != frame || unit.Unbuilt) continue;
                var model = unit.Model;
                if (model.Type != UnitTypes.Harvester || model.PartCount == 0) continue;
                var rig = RigOf(model);
                var state = StateOf(unit.Id);
                state.SeenFrame = frame;
                Step(state, rig, model, unit, dt);

                // Without a pool slot, the unit's own part arrays are written instead. Each pool
                // slot spans 33 entries: the chassis at the base and part p at base + 1 + p.
                bool pooled = unit.Slot >= 0 && pool != null;
                int baseIdx = pooled ? unit.Slot * UnitPool.Stride : 0;
                var chassis = pooled ? pool.Parts[baseIdx].ToMatrix() : unit.Parts[0];
                for (int p = 0; p < model.PartCount; p++) {
                    var world = state.Local[p];
                    // state.Local stays unmirrored because children compose from it. Each part is
                    // mirrored only here, before the chassis transform.
                    RigMath.Mirror(ref world);
                    world = RigMath.Mul(chassis, world);
                    if (pooled) {
                        pool.Parts[baseIdx + 1 + p] = Affine.From(world);
                    } else {
                        unit.Parts[1 + p] = world;
                    }
                }
                if (rig.CargoPart >= 0) {
                    // Follows the chassis part's visibility, and stays hidden
                    // while the hopper is empty.
                    bool show = state.Fill > 0.001f && unit.PartVisible[0];
                    if (pooled) pool.Visible[baseIdx + 1 + rig.CargoPart] = show;
                    else unit.PartVisible[1 + rig.CargoPart] = show;
                }
            }

            if (States.Count == 0) return;
            // Ids are gathered first because a Dictionary cannot be changed while it is
            // enumerated.
            Stale.Clear();
            foreach (var kv in States) {
                // Both conditions must hold, so an id still in UnitsState.Units keeps its wheel
                // distance and fill while it is skipped.
                if (kv.Value.SeenFrame != frame && !UnitsState.Units.ContainsKey(kv.Key)) {
                    Stale.Add(kv.Key);
                }
            }
            foreach (var id in Stale) States.Remove(id);
        }

        /// Composes every part's local transform for this frame's small cycle
        /// state: wheels roll with driven travel (forward-positive, from the
        /// interpolated position delta), the cutter head spins and bobs while
        /// mining, hopper and gate lift while unloading, cargo reads its fill.
        private static void Step(State state, Rig rig, UnitRigModel model, UnitState u, float dt) {
            int count = model.PartCount;
            // Reallocated when the part count changes. Distance, Fill and Age carry over, and the
            // angles restart at zero.
            if (state.Angles == null || state.Angles.Length != count) {
                state.Angles = new float[count];
                state.Local = new Matrix4x4[count];
            }
            // The first frame only records the position, so a newly seen unit does not roll its
            // wheels by its distance from the origin.
            if (state.HasLast) {
                float dx = u.X - state.LastX;
                float dz = u.Z - state.LastZ;
                float cos = Mathf.Cos(-u.Yaw);
                float sin = Mathf.Sin(-u.Yaw);
                // Projects the step onto the heading at -Yaw. Only its sign is used, so the full
                // step length counts forward or backward, and a purely sideways step adds nothing.
                float forward = dx * cos + dz * sin;
                int sign = forward > 0f ? 1 : forward < 0f ? -1 : 0;
                state.Distance += Mathf.Sqrt(dx * dx + dz * dz) * sign;
            }
            state.HasLast = true;
            state.LastX = u.X;
            state.LastZ = u.Z;
            state.Age += dt;
            bool mining = state.Phase == "mining";
            bool unloading = state.Phase == "unloading";
            // Frame-rate independent easing. At dt = 1/60, ease = 1 - e^-0.1 ≈ 0.095 of the
            // remaining gap per frame.
            float ease = 1f - Mathf.Exp(-dt * EaseRate);
            float capacity = (float)SimTables.HARVESTER_BALANCE.capacity;
            // Capped at 1, and a zero or negative capacity reads as empty. Cargo 5 of capacity 10
            // gives 0.5.
            float raw = capacity > 0f ? Mathf.Min(1f, state.Cargo / capacity) : 0f;
            // The cargo part's rest geometry is the full hopper, anchored at
            // its base. The fill eases toward the reported cargo and drops to
            // empty at once when the cargo is gone:
            // cargo_base + restScale·level.
            state.Fill = raw <= 0f ? 0f
                : state.Fill + (raw - state.Fill) * (1f - Mathf.Exp(-dt * FillRate));
            float level = Mathf.Max(CargoMinLevel, state.Fill);
            var spec = model.Spec;
            for (int p = 0; p < count; p++) {
                var part = spec.parts[p];
                var role = rig.Roles[p];
                float target = 0f;
                switch (role) {
                    case Role.Wheel:
                        // Set absolutely rather than accumulated: angle = travel / radius, so 1
                        // unit of travel gives 1 / 0.32 = 3.125 rad.
                        state.Angles[p] = state.Distance / WheelRadius;
                        break;
                    case Role.CuttingHead:
                        // The head spins only while mining and holds its angle otherwise.
                        if (mining) state.Angles[p] = state.Angles[p] + dt * CutterSpin;
                        break;
                    case Role.CutterLift:
                        // While mining, the lift swings between 0 and -0.24. The stowed angle
                        // equals the bottom of that swing.
                        target = mining
                            ? -CutterBob * (1f + Mathf.Sin(state.Age * CutterBobRate))
                            : CutterStowed;
                        state.Angles[p] = state.Angles[p] + (target - state.Angles[p]) * ease;
                        break;
                    case Role.HopperTip:
                        target = unloading ? HopperTip : 0f;
                        state.Angles[p] = state.Angles[p] + (target - state.Angles[p]) * ease;
                        break;
                    case Role.DischargeGate:
                        target = unloading ? GateOpen : 0f;
                        state.Angles[p] = state.Angles[p] + (target - state.Angles[p]) * ease;
                        break;
                }
                Matrix4x4 local;
                if (role == Role.Cargo) {
                    // Base-anchored: the dump point stays fixed and the bulbs
                    // draw down from the rim as the hopper empties.
                    local = model.Rest[p]
                        * Matrix4x4.Scale(new Vector3(1f, level, 1f));
                    // Shifts the scaled part so its base stays put. At level 0.25 the offset is
                    // 0.75 · cargoBase · restScale.
                    local.m13 += part.cargoBase * part.restScale * (1f - level);
                } else if (role != Role.Fixed) {
                    Matrix4x4 spin = RigMath.Compose(Vector3.zero, RigMath.AxisX(state.Angles[p]));
                    local = RigMath.Mul(model.Rest[p], spin);
                } else {
                    local = model.Rest[p];
                }
                int parent = part.parent;
                // Parents must precede children in spec order. A later parent would be read from
                // the previous frame's matrix.
                state.Local[p] = parent >= 0
                    ? RigMath.Mul(state.Local[parent], local)
                    : local;
            }
        }

        private sealed class Rig {
            public Role[] Roles;
            public int CargoPart = -1;
        }

        private sealed class State {
            public string Phase = "";
            public float Cargo;
            public float Distance;
            public bool HasLast;
            public float LastX;
            public float LastZ;
            public float Age;
            public float Fill;
            public float[] Angles;
            public Matrix4x4[] Local;
            public int SeenFrame;
        }

        private enum Role { Fixed, Wheel, CutterLift, CuttingHead, HopperTip, DischargeGate, Cargo }
    }
}
