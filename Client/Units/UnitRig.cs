using System;
using System.Collections.Generic;
using Perimeter.Client.Packed;
using UnityEngine;

namespace Perimeter.Client.Units
{
    /// <summary>
    /// Reads a model's rig JSON and solves a unit's pose every tick: hover,
    /// suspension pitch, turret and joint aiming, spin, recoil, part
    /// visibility and lamps.
    /// </summary>
    public static class UnitRig
    {
        static readonly Dictionary<string, UnitRigSpec> Specs = new Dictionary<string, UnitRigSpec>();
        /// <summary>
        /// Every Parse resets this one shared reader, so one parse must finish before another
        /// begins.
        /// </summary>
        static readonly JsonReader Reader = new JsonReader();

        /// <summary>
        /// The rig for a model. Parsed once and cached. Null when the model
        /// has no rig or its rig cannot be read.
        /// </summary>
        public static UnitRigSpec SpecFor(string modelKey)
        {
            // A null key never reaches the cache, because Dictionary rejects null keys.
            if (modelKey == null) { return null; }
            if (Specs.TryGetValue(modelKey, out UnitRigSpec cached)) { return cached; }

            UnitRigSpec spec = null;
            if (ModelLibrary.TryGet(modelKey, out ModelEntry entry) && entry.rig != null)
            {
                spec = Parse(modelKey, entry.rig.text);
                if (spec == null) { Debug.LogWarning($"[Units] could not read the rig of '{modelKey}'"); }
            }
            // Misses are cached as null too, so a model without a readable rig is looked up and
            // warned about once, until ClearCache.
            Specs[modelKey] = spec;
            return spec;
        }

        /// <summary>
        /// Forget what SpecFor remembered.
        /// </summary>
        public static void ClearCache() => Specs.Clear();

        /// <summary>Read a rig from its JSON text. Null on a malformed file.</summary>
        public static UnitRigSpec Parse(string key, string json)
        {
            JsonReader json2 = Reader;
            json2.Reset(json);
            UnitRigSpec spec = new UnitRigSpec { key = key };

            List<UnitPartSpec> parts = new List<UnitPartSpec>();
            // Parent names and anchor-part names wait in these parallel lists and are resolved
            // after the whole file is read, so a part may name a parent listed after it.
            List<string> partParents = new List<string>();
            List<UnitAnchorSpec> anchors = new List<UnitAnchorSpec>();
            List<string> anchorParts = new List<string>();

            // A container of the wrong shape at any of these points drops the whole rig.
            if (!json2.BeginObject()) { return null; }
            while (json2.NextKey())
            {
                if (json2.KeyIs("height")) { spec.height = (float)json2.ReadNumber(); }
                else if (json2.KeyIs("spanX")) { spec.spanX = (float)json2.ReadNumber(); }
                else if (json2.KeyIs("spanZ")) { spec.spanZ = (float)json2.ReadNumber(); }
                else if (json2.KeyIs("yawOffset")) { spec.yawOffset = (float)json2.ReadNumber(); }
                else if (json2.KeyIs("hover"))
                {
                    if (!json2.BeginObject()) { return null; }
                    while (json2.NextKey())
                    {
                        if (json2.KeyIs("bob")) { spec.hoverBob = (float)json2.ReadNumber(); }
                        else if (json2.KeyIs("roll")) { spec.hoverRoll = (float)json2.ReadNumber(); }
                        else if (json2.KeyIs("pitch")) { spec.hoverPitch = (float)json2.ReadNumber(); }
                        else { json2.Skip(); }
                    }
                }
                else if (json2.KeyIs("parts"))
                {
                    if (!json2.BeginArray()) { return null; }
                    while (json2.NextItem())
                    {
                        parts.Add(ReadPart(json2, out string parent));
                        partParents.Add(parent);
                    }
                }
                else if (json2.KeyIs("anchors"))
                {
                    if (!json2.BeginArray()) { return null; }
                    while (json2.NextItem())
                    {
                        UnitAnchorSpec anchor = new UnitAnchorSpec();
                        string part = null;
                        if (!json2.BeginObject()) { return null; }
                        while (json2.NextKey())
                        {
                            if (json2.KeyIs("name")) { anchor.name = json2.ReadString(); }
                            else if (json2.KeyIs("part")) { part = ReadNullableString(json2); }
                            else if (json2.KeyIs("position")) { anchor.position = ReadVector(json2); }
                            else { json2.Skip(); }
                        }
                        anchors.Add(anchor);
                        anchorParts.Add(part);
                    }
                }
                else { json2.Skip(); }
            }
            // When the reader reports failure after the walk, the rig is dropped whole rather than
            // returned half-filled.
            if (json2.Failed) { return null; }

            // An unknown or absent name resolves to -1, which makes the part a root-level part or
            // lets the anchor ride the body.
            for (int i = 0; i < parts.Count; i++) { parts[i].parent = IndexOf(parts, partParents[i]); }
            for (int i = 0; i < anchors.Count; i++) { anchors[i].part = IndexOf(parts, anchorParts[i]); }
            spec.parts = parts.ToArray();
            spec.anchors = anchors.ToArray();
            return spec;
        }

        /// <summary>The index of the named part, -1 for no name or no part.</summary>
        static int IndexOf(List<UnitPartSpec> parts, string name)
        {
            // An empty name counts as no name.
            if (string.IsNullOrEmpty(name)) { return -1; }
            for (int i = 0; i < parts.Count; i++)
            {
                // With duplicate names, the first part wins.
                if (parts[i].name == name) { return i; }
            }
            return -1;
        }

        /// <summary>Read one part, returning its parent's name to be wired up later.</summary>
        static UnitPartSpec ReadPart(JsonReader r, out string parent)
        {
            UnitPartSpec part = new UnitPartSpec();
            parent = null;
            if (!r.BeginObject()) { return part; }
            while (r.NextKey())
            {
                if (r.KeyIs("name")) { part.name = r.ReadString(); }
                else if (r.KeyIs("parent")) { parent = ReadNullableString(r); }
                else if (r.KeyIs("seat")) { part.seat = ReadVector(r); }
                else if (r.KeyIs("localPosition")) { part.position = ReadArray3(r); }
                else if (r.KeyIs("localScale")) { part.scale = ReadArray3(r); }
                else if (r.KeyIs("localRotation"))
                {
                    // Missing components stay 0, so an empty or short array does not give
                    // identity.
                    float[] q = new float[4];
                    int n = 0;
                    if (r.BeginArray())
                    {
                        while (r.NextItem())
                        {
                            // Every item is read, even past the fourth, so the reader ends at the
                            // array's close.
                            double value = r.ReadNumber();
                            if (n < 4) { q[n++] = (float)value; }
                        }
                    }
                    part.rotation = new Quaternion(q[0], q[1], q[2], q[3]);
                }
                else if (r.KeyIs("rest")) { part.rest = (float)r.ReadNumber(); }
                else if (r.KeyIs("lit")) { part.lit = ReadNullableString(r) ?? "engines"; }
                else if (r.KeyIs("stateKey")) { part.stateKey = ReadNullableString(r) ?? ""; }
                else if (r.KeyIs("initiallyVisible")) { part.initiallyVisible = r.ReadBool(); }
                else if (r.KeyIs("drive")) { ReadDrive(r, part); }
                else { r.Skip(); }
            }
            return part;
        }

        /// <summary>Read a drive object. Its extra knobs depend on `kind`.</summary>
        static void ReadDrive(JsonReader r, UnitPartSpec part)
        {
            if (!r.BeginObject()) { return; }
            while (r.NextKey())
            {
                if (r.KeyIs("kind")) { part.kind = r.ReadString() ?? ""; }
                else if (r.KeyIs("axis"))
                {
                    // Slide's axis is a vector; everyone else's names one.
                    if (r.Peek() == JsonKind.Object) { part.slideAxis = ReadVector(r); }
                    else { part.axis = ReadNullableString(r) ?? ""; }
                }
                else if (r.KeyIs("target")) { part.target = r.ReadString() ?? ""; }
                else if (r.KeyIs("role")) { part.role = r.ReadString() ?? ""; }
                else if (r.KeyIs("base")) { part.cargoBase = (float)r.ReadNumber(); }
                else if (r.KeyIs("restScale")) { part.restScale = (float)r.ReadNumber(); }
                else if (r.KeyIs("mount")) { part.mount = r.ReadString() ?? ""; }
                else if (r.KeyIs("min")) { part.hasMin = true; part.min = (float)r.ReadNumber(); }
                else if (r.KeyIs("max")) { part.hasMax = true; part.max = (float)r.ReadNumber(); }
                else if (r.KeyIs("rate")) { part.rate = (float)r.ReadNumber(); }
                else if (r.KeyIs("activity")) { part.activity = r.ReadString() ?? ""; }
                else if (r.KeyIs("travel")) { part.travel = (float)r.ReadNumber(); }
                else if (r.KeyIs("restAxis")) { part.restAxis = r.ReadString() ?? ""; }
                else if (r.KeyIs("axisDir")) { part.axisDir = ReadVector(r); }
                else if (r.KeyIs("restDir"))
                {
                    part.restDir = ReadVector(r);
                    // SolveAimParts uses restDir only when this flag is set, and the part's
                    // axisDir otherwise.
                    part.hasRestDir = true;
                }
                else { r.Skip(); }
            }
        }

        /// <summary>Null for a null value, else the string.</summary>
        static string ReadNullableString(JsonReader r)
        {
            return r.ReadNull() ? null : r.ReadString();
        }

        /// <summary>An `{x,y,z}` object. A missing axis reads as 0.</summary>
        static Vector3 ReadVector(JsonReader r)
        {
            // Anything but an object yields the zero vector.
            Vector3 v = Vector3.zero;
            if (!r.BeginObject()) { return v; }
            while (r.NextKey())
            {
                if (r.KeyIs("x")) { v.x = (float)r.ReadNumber(); }
                else if (r.KeyIs("y")) { v.y = (float)r.ReadNumber(); }
                else if (r.KeyIs("z")) { v.z = (float)r.ReadNumber(); }
                else { r.Skip(); }
            }
            return v;
        }

        /// <summary>A `[x,y,z]` number array.</summary>
        static Vector3 ReadArray3(JsonReader r)
        {
            Vector3 v = Vector3.zero;
            int n = 0;
            if (!r.BeginArray()) { return v; }
            while (r.NextItem())
            {
                float value = (float)r.ReadNumber();
                // Vector3's indexer only takes 0..2, so extra items are read and dropped; missing
                // ones stay 0.
                if (n < 3) { v[n] = value; }
                n++;
            }
            return v;
        }

        // ====================================================================
        // Everything below is the solve.
        // ====================================================================

        /// <summary>The hover phase offset between two consecutive unit ids, in seconds of (elapsed + phase).</summary>
        internal const float HoverPhaseStride = 4.326238f;
        /// <summary>Hover bob frequency, rad/s.</summary>
        internal const float BobRate = 1.6f;
        /// <summary>Hover roll frequency, rad/s.</summary>
        internal const float RollRate = 0.87f;
        /// <summary>Hover pitch frequency: the bob's 1.6 less 0.29, rad/s.</summary>
        internal const float PitchRate = 1.31f;
        /// <summary>The pitch oscillation's offset, rad.</summary>
        internal const float PitchPhase = 1.0f;
        /// <summary>
        /// A Beamer's turret slew, rad/s. A gimballed gun uses its model's
        /// own turret rate instead.
        /// </summary>
        internal const float BeamerSlewRadPerS = 5.0265484f;
        /// <summary>A Warden's turret arc each side of +Z: -45..+45.</summary>
        internal const float TurretArcHalfRad = 0.7853982f; // 45f * PI / 180
        /// <summary>The kick of a slide's recoil, seconds.</summary>
        internal const float RecoilKickS = 0.05f;
        /// <summary>The fall back to rest after a recoil, seconds.</summary>
        internal const float RecoilReturnS = 0.42f;
        /// <summary>A muzzle's lamp outlives its shot by this much.</summary>
        internal const float MuzzleLitS = 0.06f;

        /// <summary>
        /// Allocate a rig's table for one unit: turret yaw and pitch at their
        /// rest, joints and spins at zero and every aim at identity.
        /// </summary>
        public static UnitState Create(int id, int type, UnitRigModel model)
        {
            // Parts, PartVisible and PartLit hold the root body at slot 0 and part i at slot i+1;
            // the other arrays index parts directly.
            int n = model.PartCount;
            // Phase is id * 4.326238 mod 1000. It desyncs the hover of neighbouring units and
            // keeps the offset below 1000: id 1 gives 4.326238, id 300 gives 297.8714.
            UnitState u = new UnitState
            {
                Id = id,
                Type = type,
                Model = model,
                Phase = id * HoverPhaseStride % 1000f,
                JointAngles = new float[n],
                SpinAngles = new float[n],
                AimQuats = new Quaternion[n],
                Local = new Matrix4x4[n],
                Parts = new Matrix4x4[n + 1],
                PartVisible = new bool[n + 1],
                PartLit = new bool[n + 1],
            };
            // default(Quaternion) is all zeros, not identity, so each aim is set explicitly.
            for (int i = 0; i < n; i++) { u.AimQuats[i] = Quaternion.identity; }
            // Starting at the rest angles makes PartLocal's angle-minus-rest zero, so a new turret
            // shows its modelled pose.
            u.BeamerYaw = model.YawPart >= 0 ? model.Spec.parts[model.YawPart].rest : 0f;
            u.BeamerPitch = model.PitchPart >= 0 ? model.Spec.parts[model.PitchPart].rest : 0f;
            // No states are set yet, so this applies each part's initiallyVisible and clears
            // StatesDirty.
            RefreshVisibility(u);
            return u;
        }

        /// <summary>Set a part's presence. Marks the visibility flags for rebuilding.</summary>
        public static void SetPartState(UnitState u, string key, bool visible)
        {
            // This skips only when nothing would change; an entry that carried a lamp override is
            // replaced, which drops the override.
            if (u.States.TryGetValue(key, out PartState existing) && existing.Visible == visible && !existing.HasLit) { return; }
            u.States[key] = new PartState { Visible = visible };
            // The change shows at the next Step, which rebuilds visibility while this flag is set.
            u.StatesDirty = true;
        }

        /// <summary>
        /// Set a part's presence together with a lamp override for the parts
        /// that carry its state key.
        /// </summary>
        public static void SetPartState(UnitState u, string key, bool visible, bool lit)
        {
            // This is a no-op only when both visibility and the override already match.
            if (u.States.TryGetValue(key, out PartState existing) && existing.Visible == visible && existing.HasLit && existing.Lit == lit) { return; }
            u.States[key] = new PartState { Visible = visible, HasLit = true, Lit = lit };
            u.StatesDirty = true;
        }

        /// <summary>
        /// Give a unit the loadout its commander carries now: the shield and
        /// repair lathe show when they are active in the left arm and light
        /// unless parked, the foundry shows when owned, and the fixed
        /// engineering suite shows only when owned without the foundry.
        /// </summary>
        public static void ApplyCommanderLoadout(UnitState u, CommanderLoadout loadout)
        {
            int leftArm = CommanderModuleTable.BayIndexOf("left-arm");
            // With no left-arm bay, active is -1 and the shield and lathe stay hidden.
            int active = leftArm < 0 ? -1 : loadout.ActiveIn(leftArm);
            int shield = CommanderModuleTable.IndexOf("shield-bubble");
            int lathe = CommanderModuleTable.IndexOf("repair-lathe");
            int foundry = CommanderModuleTable.IndexOf("field-engineering-suite");
            int engineering = CommanderModuleTable.IndexOf("engineering-suite");
            bool foundryOwned = foundry >= 0 && loadout.Owned.Contains(foundry);

            // The active >= 0 guard keeps an empty arm from matching a module the table lacks,
            // since both are negative. These lamps follow parking alone, whether the part is shown
            // or not.
            SetPartState(u, "shield", active >= 0 && active == shield, !loadout.Parked.Contains(shield));
            SetPartState(u, "repair", active >= 0 && active == lathe, !loadout.Parked.Contains(lathe));
            // The foundry's lamp follows ownership, just as its presence does.
            SetPartState(u, "resource", foundryOwned, foundryOwned);
            // The fixed upgrade suite and the foundry are alternatives, never both.
            SetPartState(u, "engineering", !foundryOwned && engineering >= 0 && loadout.Owned.Contains(engineering), true);
        }

        /// <summary>Recompute which pose parts draw after a presence gate changed.</summary>
        internal static void RefreshVisibility(UnitState u)
        {
            u.StatesDirty = false;
            UnitRigSpec spec = u.Model.Spec;
            // The root slot is always drawn.
            u.PartVisible[0] = true; // the root
            for (int i = 0; i < u.Model.PartCount; i++)
            {
                bool visible = true;
                int p = i;
                // A part draws only if it and every ancestor with a state key are visible. The
                // walk stops at the first hidden one or at parent -1. A state entry overrides
                // initiallyVisible, and a part without a key takes its ancestors' verdict.
                while (p >= 0 && visible)
                {
                    UnitPartSpec part = spec.parts[p];
                    if (!string.IsNullOrEmpty(part.stateKey))
                    {
                        visible = u.States.TryGetValue(part.stateKey, out PartState s) ? s.Visible : part.initiallyVisible;
                    }
                    p = spec.parts[p].parent;
                }
                u.PartVisible[i + 1] = visible;
            }
        }

        /// <summary>
        /// The rotation about one axis (1 = Y, 0 = X, anything else Z),
        /// written in closed form.
        /// </summary>
        static Quaternion AxisAngle(int axis, float rad)
        {
            // Half-angle form: AxisAngle(1, PI) gives (0, 1, 0, ~0), a half turn about Y.
            float half = rad * 0.5f;
            float s = Mathf.Sin(half);
            float w = Mathf.Cos(half);
            return axis == 1 ? new Quaternion(0f, s, 0f, w)
                : axis == 0 ? new Quaternion(s, 0f, 0f, w)
                : new Quaternion(0f, 0f, s, w);
        }

        /// <summary>
        /// A damped drive's one step of at most `maxStep` toward `target`,
        /// along the short way around. Returns the target itself once within
        /// a step.
        /// </summary>
        static float StepAngle(float current, float target, float maxStep)
        {
            float delta = target - current;
            // Wrapping the difference into -PI..PI takes the short way round: from 3 to -3 the
            // difference is +0.283, not -6.
            while (delta > Mathf.PI) { delta -= Mathf.PI * 2f; }
            while (delta < -Mathf.PI) { delta += Mathf.PI * 2f; }
            // The returned angle is not itself wrapped.
            return Mathf.Abs(delta) <= maxStep ? target : current + Mathf.Sign(delta) * maxStep;
        }

        /// <summary>
        /// A slide's recoil fraction t seconds after the shot: a quick kick
        /// out, then a slower return to rest.
        /// </summary>
        static float RecoilFraction(float t)
        {
            // Worked numbers: 0.025 s gives 0.5, 0.05 s gives full travel, 0.26 s gives 0.5 again,
            // and from 0.47 s it rests at 0. Infinity, meaning no recent shot, gives 0.
            if (t < 0f) { return 0f; }
            if (t < RecoilKickS) { return t / RecoilKickS; }
            return Mathf.Max(0f, 1f - (t - RecoilKickS) / RecoilReturnS);
        }

        /// <summary>
        /// Reflect a matrix through the X axis on both sides: the game-space
        /// transform as seen in the renderer's mirrored X.
        /// </summary>
        static void Mirror(ref Matrix4x4 m)
        {
            // Negating row 0 and column 0 is S·m·S with S = diag(-1,1,1,1). m00 flips twice and so
            // stays; m30 is left alone, which holds for a bottom row of 0,0,0,1.
            m.m01 = -m.m01;
            m.m02 = -m.m02;
            m.m03 = -m.m03;
            m.m10 = -m.m10;
            m.m20 = -m.m20;
        }

        /// <summary>
        /// One part's own pose transform this frame: its rest turned by its
        /// drive's angle, moved along its slide track, or its rest for the
        /// static kinds.
        /// </summary>
        static Matrix4x4 PartLocal(UnitState u, int i, float elapsed)
        {
            UnitRigModel model = u.Model;
            UnitPartSpec part = model.Spec.parts[i];
            DriveKind kind = model.Kind[i];
            switch (kind)
            {
                case DriveKind.Yaw:
                {
                    Vector3 zero = Vector3.zero;
                    // The rest matrix already holds the rest angle, so only the difference turns
                    // the part. Yaw is always about Y, while pitch turns about the part's own
                    // axis.
                    Quaternion q = AxisAngle(1, u.BeamerYaw - part.rest);
                    Matrix4x4 posed = RigMath.Compose(in zero, in q);
                    return RigMath.Mul(model.Rest[i], posed);
                }
                case DriveKind.Pitch:
                {
                    Vector3 zero = Vector3.zero;
                    Quaternion q = AxisAngle(model.Axis[i], u.BeamerPitch - part.rest);
                    Matrix4x4 posed = RigMath.Compose(in zero, in q);
                    return RigMath.Mul(model.Rest[i], posed);
                }
                case DriveKind.Joint:
                {
                    Vector3 zero = Vector3.zero;
                    Quaternion q = AxisAngle(model.Axis[i], u.JointAngles[i]);
                    Matrix4x4 posed = RigMath.Compose(in zero, in q);
                    return RigMath.Mul(model.Rest[i], posed);
                }
                case DriveKind.Aim:
                {
                    Vector3 zero = Vector3.zero;
                    Matrix4x4 posed = RigMath.Compose(in zero, in u.AimQuats[i]);
                    return RigMath.Mul(model.Rest[i], posed);
                }
                case DriveKind.Spin:
                {
                    // A plain spin is a function of time, with rate in turns per second: rate 0.5
                    // is PI rad/s. An activity spin reads the angle that Step accumulates.
                    float angle = string.IsNullOrEmpty(part.activity)
                        ? (elapsed + u.Phase) * part.rate * Mathf.PI * 2f
                        : u.SpinAngles[i];
                    Vector3 zero = Vector3.zero;
                    Quaternion q = AxisAngle(model.Axis[i], angle);
                    Matrix4x4 posed = RigMath.Compose(in zero, in q);
                    return RigMath.Mul(model.Rest[i], posed);
                }
                case DriveKind.Slide:
                {
                    // The offset is added to the rest translation, so slideAxis is in the parent's
                    // frame. Travel 0.3 at 0.025 s after a shot gives 0.15.
                    float dist = RecoilFraction(u.SinceShot) * part.travel;
                    Matrix4x4 posed = model.Rest[i];
                    posed.m03 += part.slideAxis.x * dist;
                    posed.m13 += part.slideAxis.y * dist;
                    posed.m23 += part.slideAxis.z * dist;
                    return posed;
                }
                default:
                {
                    return model.Rest[i];
                }
            }
        }

        /// <summary>
        /// Turn every Aim part from its rest axis toward the target as seen
        /// from its seat in body space, closing no more than the beamer slew
        /// a frame. With no target it eases back toward its rest direction,
        /// or its own axis when it has none.
        /// </summary>
        static void SolveAimParts(UnitState u, in Matrix4x4 body, bool hasTarget, Vector3 target, float dt)
        {
            UnitRigModel model = u.Model;
            UnitRigSpec spec = model.Spec;
            Vector3 local = Vector3.zero;
            if (hasTarget)
            {
                // The target goes into body space to meet the body-space seat; the current poses
                // of parent parts don't enter.
                Matrix4x4 inv = RigMath.InverseAffine(body);
                local = RigMath.MulPoint(inv, target);
            }
            // RotateTowards takes degrees; at dt 1/60 this is about 4.8 degrees a frame. Aim parts
            // always use the beamer slew, never the model's turret rate.
            float stepDeg = BeamerSlewRadPerS * dt * Mathf.Rad2Deg;
            for (int i = 0; i < model.PartCount; i++)
            {
                if (model.Kind[i] != DriveKind.Aim) { continue; }
                UnitPartSpec part = spec.parts[i];
                Vector3 axisDir = part.axisDir;
                // Without a target, an axisDir fallback gives identity, so the part eases back to
                // its unturned pose.
                Vector3 dir = hasTarget
                    ? (local - part.seat)
                    : (part.hasRestDir ? part.restDir : axisDir);
                // A zero direction or axis leaves the part's aim where it was.
                if (dir.sqrMagnitude < 1e-8f || axisDir.sqrMagnitude < 1e-8f) { continue; }
                Quaternion want = Quaternion.FromToRotation(axisDir.normalized, dir.normalized);
                u.AimQuats[i] = Quaternion.RotateTowards(u.AimQuats[i], want, stepDeg);
            }
        }

        /// <summary>Advance one unit's solve a tick.</summary>
        public static void Step(UnitState u, float dt, float elapsed)
        {
            UnitRigModel model = u.Model;
            UnitRigSpec spec = model.Spec;
            // Visibility is rebuilt first so that state changes since the last step show in this
            // one.
            if (u.StatesDirty) { RefreshVisibility(u); }

            // Speed and acceleration since the last step drive the suspension pitch.
            float speed = 0f;
            float accel = 0f;
            // The first step after creation has no sample, and dt 0 would divide by zero; both
            // cases give speed 0.
            if (u.HasMotionSample && dt > 0f)
            {
                float dx = u.X - u.SampleX;
                float dz = u.Z - u.SampleZ;
                speed = Mathf.Sqrt(dx * dx + dz * dz) / dt;
                // Only the change in speed counts, so turning at a steady speed adds no pitch.
                accel = (speed - u.SampleSpeed) / dt;
            }
            // Example: suspension 1 and accel 0.2 give -0.024 rad; accel 1 gives -0.12, which is
            // clamped to -0.035.
            float target = Mathf.Clamp(-accel * model.Suspension * 0.12f, -0.035f, 0.035f);
            // This smoothing is frame-rate independent: at dt 1/60 it closes about 11% of the gap,
            // and about 63% over 1/7 s.
            u.SuspensionPitch = Mathf.Lerp(u.SuspensionPitch, target, 1f - Mathf.Exp(-7f * dt));
            u.HasMotionSample = true;
            u.SampleX = u.X;
            u.SampleZ = u.Z;
            u.SampleSpeed = speed;

            float now = elapsed + u.Phase;
            float bob = spec.hoverBob * Mathf.Sin(now * BobRate);
            float roll = spec.hoverRoll * Mathf.Sin(now * RollRate);
            float pitch = spec.hoverPitch * Mathf.Sin(now * PitchRate + PitchPhase);

            // Yaw is outermost, so roll and pitch tilt about the unit's own yawed axes.
            Quaternion q = AxisAngle(1, u.Yaw + spec.yawOffset)
                * AxisAngle(2, roll)
                * AxisAngle(0, pitch + u.SuspensionPitch);
            Vector3 pos = new Vector3(u.X, u.GroundY + bob + u.Deck, u.Z);
            Matrix4x4 body = RigMath.Compose(in pos, in q);

            // Beamer turret drives.
            bool hasPoint = u.HasBuildTarget || (u.HasGunTarget && (model.GunGimbal || model.HasJoint));
            Vector3 point = u.HasBuildTarget ? u.BuildTarget : u.GunTarget;
            if (model.YawPart >= 0 || model.PitchPart >= 0)
            {
                // A turret with no point to aim at returns to its rest.
                float wantYaw = model.YawPart >= 0 ? spec.parts[model.YawPart].rest : 0f;
                float wantPitch = model.PitchPart >= 0 ? spec.parts[model.PitchPart].rest : 0f;
                if (hasPoint && model.YawPart >= 0)
                {
                    // Both angles are measured from the yaw part's seat.
                    Vector3 seat = spec.parts[model.YawPart].seat;
                    Matrix4x4 inv = RigMath.InverseAffine(body);
                    Vector3 dir = RigMath.MulPoint(inv, point) - seat;
                    // A target on the seat leaves the rest angles.
                    if (dir.sqrMagnitude > 1e-8f)
                    {
                        dir.Normalize();
                        // There are two conventions. With a pitch rest axis of X, yaw is measured
                        // from +X and pitch is elevation. Otherwise yaw is measured from +Z and
                        // pitch is the angle from straight up. Forward (0,0,1) gives yaw -PI/2,
                        // pitch 0 in the first; in the second it gives yaw 0, pitch PI/2.
                        if (model.PitchRestAxisX)
                        {
                            // A limit of PI never binds Atan2's result, so only gimballed guns are
                            // clamped.
                            float limit = model.GunGimbal ? TurretArcHalfRad : Mathf.PI;
                            wantYaw = Mathf.Clamp(Mathf.Atan2(-dir.z, dir.x), -limit, limit);
                            wantPitch = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f));
                        }
                        else
                        {
                            wantYaw = Mathf.Atan2(dir.x, dir.z);
                            wantPitch = Mathf.Acos(Mathf.Clamp(dir.y, -1f, 1f));
                        }
                    }
                }
                // Gimballed guns use the model's turret rate, and yaw and pitch share one step.
                float step = (model.GunGimbal ? model.TurretRate : BeamerSlewRadPerS) * dt;
                u.BeamerYaw = StepAngle(u.BeamerYaw, wantYaw, step);
                u.BeamerPitch = StepAngle(u.BeamerPitch, wantPitch, step);
            }
            if (model.HasAim)
            {
                SolveAimParts(u, body, hasPoint, point, dt);
            }

            // The motor's joints.
            if (u.SinceShot != float.PositiveInfinity)
            {
                // Infinity means no recent shot. After 2 s the clock parks there, which also
                // zeroes recoil, the activity ramp and the muzzle lamps.
                u.SinceShot += dt;
                if (u.SinceShot > 2f) { u.SinceShot = float.PositiveInfinity; }
            }
            // Joints step at the model's turret rate: rate 3 at dt 1/60 moves 0.05 rad.
            float jointStep = model.TurretRate * dt;
            // Parents must precede their children in parts. A child reads u.Local[parent] as
            // filled earlier in this loop; otherwise it gets last step's value.
            for (int i = 0; i < model.PartCount; i++)
            {
                UnitPartSpec part = spec.parts[i];
                int parent = part.parent;
                Matrix4x4 parentMatrix = parent >= 0 ? u.Local[parent] : Matrix4x4.identity;
                DriveKind kind = model.Kind[i];
                if (kind == DriveKind.Spin && !string.IsNullOrEmpty(part.activity))
                {
                    // An activity spin runs after a shot and winds down after it.
                    float ramp = Mathf.Max(0f, 1f - Mathf.Max(0f, u.SinceShot - 0.12f) / 0.8f);
                    // The spin runs at full speed until 0.12 s after the shot, then the ramp falls
                    // to 0 at 0.92 s (0.52 s gives half). The modulo keeps the angle within one
                    // turn.
                    u.SpinAngles[i] = (u.SpinAngles[i] + dt * part.rate * Mathf.PI * 2f * ramp) % (Mathf.PI * 2f);
                }
                if (kind == DriveKind.Joint)
                {
                    bool has;
                    Vector3 t;
                    // Target priority is a named mount, then "build", then "gun", else either one
                    // with build first. A mount with no entry counts as no target.
                    if (!string.IsNullOrEmpty(part.mount))
                    {
                        has = u.MountTargets.TryGetValue(part.mount, out t);
                    }
                    else if (part.target == "build")
                    {
                        has = u.HasBuildTarget;
                        t = u.BuildTarget;
                    }
                    else if (part.target == "gun")
                    {
                        has = u.HasGunTarget;
                        t = u.GunTarget;
                    }
                    else
                    {
                        has = u.HasBuildTarget || u.HasGunTarget;
                        t = u.HasBuildTarget ? u.BuildTarget : u.GunTarget;
                    }
                    // With no target, the joint eases back to 0, its rest pose.
                    float want = 0f;
                    if (has)
                    {
                        // The target goes into the joint's rest frame under its parent's current
                        // pose, leaving out its own turn. That makes want an absolute angle, like
                        // JointAngles.
                        Matrix4x4 bone = RigMath.Mul(body, parentMatrix);
                        Matrix4x4 bindWorld = RigMath.Mul(bone, model.Rest[i]);
                        Matrix4x4 inv = RigMath.InverseAffine(bindWorld);
                        Vector3 dir = RigMath.MulPoint(inv, t);
                        // About Y, the angle is measured from +Z toward +X; every other axis uses
                        // -y over z.
                        want = model.Axis[i] == 1 ? Mathf.Atan2(dir.x, dir.z) : Mathf.Atan2(-dir.y, dir.z);
                        // Only gun-seeking Y joints are held to ±45 degrees, and min and max
                        // replace each side separately.
                        float arc = model.Axis[i] == 1 && part.target == "gun" ? TurretArcHalfRad : Mathf.PI;
                        want = Mathf.Clamp(want, part.hasMin ? part.min : -arc, part.hasMax ? part.max : arc);
                    }
                    u.JointAngles[i] = StepAngle(u.JointAngles[i], want, jointStep);
                }
                // Local is relative to the body, not the world.
                u.Local[i] = RigMath.Mul(parentMatrix, PartLocal(u, i, elapsed));
            }

            // Building lamps light during a build, muzzles for a short way after a shot.
            bool muzzleOn = u.SinceShot <= MuzzleLitS;
            u.PartLit[0] = true;
            for (int i = 0; i < model.PartCount; i++)
            {
                // Building lamps follow the build target and engines are always lit. Every other
                // gate lights only up to 0.06 s after a shot.
                LampGate gate = model.Lamp[i];
                bool lit = gate switch
                {
                    LampGate.Building => u.HasBuildTarget,
                    LampGate.Engines => true, // thrusters and the beamer cluster always glow
                    _ => muzzleOn,
                };
                string key = spec.parts[i].stateKey;
                // A lamp override set through the four-argument SetPartState beats the gate.
                if (!string.IsNullOrEmpty(key) && u.States.TryGetValue(key, out PartState s) && s.HasLit) { lit = s.Lit; }
                u.PartLit[i + 1] = lit;
            }

            // The root and every part in world space, mirrored for the renderer.
            Matrix4x4 root = body;
            Mirror(ref root);
            u.Parts[0] = root;
            for (int i = 0; i < model.PartCount; i++)
            {
                Matrix4x4 m = RigMath.Mul(body, u.Local[i]);
                Mirror(ref m);
                u.Parts[i + 1] = m;
            }
        }
    }
}
