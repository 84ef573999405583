using System.Runtime.CompilerServices;
using Perimeter.Sim;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// Plays authored animation on a structure's rig and tilts its pitch part
    /// toward a target.
    /// </summary>
    public sealed class AuthoredAnimator
    {
        public readonly Kind What;
        public readonly int Type;
        public int Barrel => _barrel;                       // interceptor lasers alternate barrels
        public string ClipName => _clipName;
        public float ClipTime => _time;

        public bool BuildBeams =>
            What == Kind.Factory && _clipName == "Build" && TargetId > 0 && Progress < 1f
            && Powered && Enabled && !Stalled;

        public bool Firing => FireTime > 0f;

        readonly AuthoredClipSet _set;
        /// <summary>
        /// Solve scratch shared by every animator. Allocated once and grown
        /// when a larger rig arrives.
        /// </summary>
        static Vector3[] _t = new Vector3[64];
        static Quaternion[] _r = new Quaternion[64];
        static Vector3[] _s = new Vector3[64];
        static bool[] _moved = new bool[64];

        AuthoredClip _clip;
        string _clipName = "";
        float _time;
        bool _once;

        /// <summary>Firing window. Zero while idle.</summary>
        public float FireTime;
        float _beamHold;
        float _reload = 1f;
        public float Charge;                                // held beam, 0..1
        int _barrel;

        // Cannon: four cells fire in turn, one clip per barrel.
        readonly float[] _cellTime = new float[4];
        readonly float[] _cellScale = new float[4];
        readonly bool[] _cellOn = new bool[4];

        public bool Powered = true;
        public bool Enabled = true;

        public int TargetId;
        public float Progress;
        public float Elevation;
        public float PitchAngle;
        public bool Stalled;
        public float RampOpen;                              // 0..1, eases the ramp raising
        // Launcher: the hangar doors only swing open while something is queued.
        public bool Queued;
        // A product being built or one waiting on an exit to clear; holds the ramp open.
        public bool Occupied;
        // Seconds since either cleared - the ramp lingers at the pad a moment.
        float _clearAge;

        public enum Kind { Other, Turret, Cells, Converter, Miner, Hq, Collector, Factory, Launcher }

        public AuthoredAnimator(int type, AuthoredClipSet set)
        {
            Type = type;
            _set = set;
            What = KindOf(type, set);
            // Starting on barrel 1 makes the first Fire flip to 0 and play FireLeft.
            if ((StructureType)type == StructureType.AntiMissileBattery) _barrel = 1;
            Play("Idle", false);
            // Each cell plays its own clip; the body holds no clip of its own.
            if (What == Kind.Cells) _clip = null;
        }

        static Kind KindOf(int type, AuthoredClipSet set)
        {
            // Plasma is tested before the cell check, so a plasma type with per-cell clips stays a
            // turret and picks its clip through BarrelClip.
            if (AuthoredAnimator.IsPlasma(type)) return Kind.Turret;
            // A type with per-cell clips is animated by them, whatever the
            // family wants.
            if (set.Cells != null) return Kind.Cells;
            return (StructureType)type switch
            {
                StructureType.BeamTurret or StructureType.Railgun
                or StructureType.GunTurret or StructureType.Mortar
                or StructureType.LightTurret or StructureType.AntiMissileBattery
                or StructureType.AutocannonBattery or StructureType.SuperMortar
                or StructureType.HeavyLaserTurret or StructureType.MissileTower
                    => Kind.Turret,
                StructureType.MassFabricatorT2 or StructureType.MassFabricator
                    => Kind.Converter,
                StructureType.Mine or StructureType.CrystalExtractor
                    => Kind.Miner,
                StructureType.HQ => Kind.Hq,
                StructureType.SubstrateCollector or StructureType.SubstrateCollectorT2
                or StructureType.SubstrateCollectorT3
                    => Kind.Collector,
                StructureType.FactoryT1 or StructureType.FactoryT2 or StructureType.FactoryT3
                    => Kind.Factory,
                StructureType.StrategicMissileLauncher or StructureType.NuclearMissileLauncher
                    => Kind.Launcher,
                _ => Kind.Other,
            };
        }

        /// <summary>The three plasma emplacements.</summary>
        public static bool IsPlasma(int type) =>
            type == (int)StructureType.PlasmaT1
            || type == (int)StructureType.PlasmaT2
            || type == (int)StructureType.PlasmaT3;

        bool Has(string name) => _set.Find(name) != null;

        void Play(string name, bool once)
        {
            // Asking for the clip already playing keeps its time, so per-tick calls do not rewind
            // it.
            if (_clipName == name) return;
            var c = _set.Find(name);
            // A name the set lacks leaves the current clip and time untouched.
            if (c == null) return;
            _clipName = name;
            _clip = c;
            _time = 0;
            _once = once;
        }

        // Once clips clamp at the end; looping clips wrap over the whole length.
        void Advance(float delta)
        {
            if (_clip == null) return;
            _time += delta;
            float d = _clip.Duration;
            if (_once) { if (_time > d) _time = d; }
            else if (d > 0 && _time >= d) _time -= d * Mathf.Floor(_time / d);
        }

        /// <summary>
        /// A once clip is clamped to its duration, so this turns true on its last frame and stays
        /// true.
        /// </summary>
        bool Done => _clip != null && _time >= _clip.Duration;
        const float TransferHold = 0.2f;   // the Idle->Transfer->Idle round trip

        float Duration => _clip == null ? 1f : _clip.Duration;

        /// <summary>A shot. Turret/launcher lock until the clip runs out.</summary>
        public void Fire(float reload, int cell = -1)
        {
            if (IsPlasma(Type))
            {
                // Play returns early when the name is unchanged, so clearing it makes a repeat
                // shot restart the Fire clip from zero instead of continuing.
                _clipName = "";                          // force the Fire render
                FireTime = Mathf.Max(0.08f, reload);
                _reload = FireTime;
                // Which cell this shot left from picks its clip.
                string clip = cell >= 0 ? BarrelClip(cell) : "Fire";
                Play(Has(clip) ? clip : "Fire", true);
                return;
            }
            if (What == Kind.Cells)
            {
                // `cell` picks the barrel; without one the barrels take turns.
                _barrel = cell >= 0 ? cell % 4 : (_barrel + 1) % 4;
                // The barrel index still moves on when that cell has no clip; the shot just shows
                // no motion.
                if (_set.Cells[_barrel] == null) return;
                _cellTime[_barrel] = 0;
                // Plays the cell clip at 4/reload speed. A 2 s reload gives 2x. The 0.1 floor caps
                // the speed at 40x.
                _cellScale[_barrel] = 4f / Mathf.Max(0.1f, reload);
                _cellOn[_barrel] = true;
                return;
            }
            _clipName = "";
            // The twin interceptor lasers alternate barrels.
            bool twin = Type == (int)StructureType.AntiMissileBattery;
            if (twin) _barrel = (_barrel + 1) % 2;
            FireTime = twin || What == Kind.Turret || What == Kind.Launcher
                ? Mathf.Max(0.08f, reload)
                : Mathf.Min(BeamHold, Mathf.Max(0.08f, reload));
            _reload = FireTime;
            Play(twin ? (_barrel == 0 ? "FireLeft" : "FireRight") : "Fire", true);
        }

        /// <summary>
        /// Any cell from 2 up maps to Fire2.
        /// </summary>
        static string BarrelClip(int barrel) => barrel switch { 0 => "Fire0", 1 => "Fire1", _ => "Fire2" };

        /// <summary>
        /// One beam tick of a held shot. Kept at the firing pose and wound up with
        /// `_beamHold`; releasing just stops refreshing it and it unwinds on its
        /// own.
        /// </summary>
        public void Beam(float strength)
        {
            _beamHold = BeamHold;
            Charge = strength;
            Play("Fire", true);
            // Pins the Fire clip at the held firing pose instead of letting it play through.
            if (_clip != null) _time = BeamPoseTime;
        }

        public void Transfer()
        {
            if (What == Kind.Hq) _beamHold = TransferHold;
        }

        public void Aim(Vector3 pivot, Vector3 target)
        {
            // These two are fixed mounts and never turn to a target.
            if (Type == (int)StructureType.Mortar || Type == (int)StructureType.SuperMortar) return;
            float dx = target.x - pivot.x, dz = target.z - pivot.z;
            if (IsPlasma(Type))
            {
                // The lob's fixed curve for the range, so every volley of a given
                // range lands alike.
                Elevation = PlasmaLob.ElevationRad(Mathf.Sqrt(dx * dx + dz * dz));
                return;
            }
            // Elevation toward the target, clamped to the mount's tilt limits;
            // miners may sink further.
            float raw = Mathf.Atan2(target.y - pivot.y, Mathf.Sqrt(dx * dx + dz * dz));
            float floor = What == Kind.Miner ? MinMinerElevationDeg : MinElevationDeg;
            // A target 100 away and 50 up gives about 26.6 degrees, clamped to 25.
            Elevation = Mathf.Clamp(raw, floor * Mathf.Deg2Rad, MaxElevationDeg * Mathf.Deg2Rad);
        }

        const float MinElevationDeg = -12f;
        const float MaxElevationDeg = 25f;
        const float MinMinerElevationDeg = -80f;

        /// <summary>Pitch slew, radians per second.</summary>
        const float PitchRate = 3f;

        /// <summary>The firing pose a held beam is kept at.</summary>
        const float BeamPoseTime = 0.26666668f;
        /// <summary>A held shot draws down over this once the trigger stops arriving.</summary>
        const float BeamHold = 0.22f;
        /// <summary>How long the ramp lingers after the last product clears.</summary>
        const float RampLinger = 1.5f;

        public void Update(float dt)
        {
            bool building = TargetId > 0 && Progress < 1f;
            // `|` binds tighter than `&&`, so this reads as (converter or building) and powered
            // and enabled and not stalled. A converter runs without a target, but an unpowered,
            // disabled or stalled one still stops.
            bool running = What == Kind.Converter | building && Powered && Enabled && !Stalled;
            switch (What)
            {
                case Kind.Cells:
                    for (int i = 0; i < 4; i++)
                        if (_cellOn[i] && _set.Cells[i] != null)
                            _cellTime[i] = Mathf.Min(_set.Cells[i].Duration, _cellTime[i] + dt * _cellScale[i]);
                    break;
                case Kind.Turret:
                {
                    FireTime = Mathf.Max(0, FireTime - dt);
                    _beamHold = Mathf.Max(0, _beamHold - dt);
                    // A held shot stays on the firing pose, wound up with the hold.
                    if (_beamHold > 0f)
                    {
                        if (_clip != null) _time = BeamPoseTime;
                        break;
                    }
                    if (FireTime <= 0f)
                    {
                        // Back to idle, or to the charge pose while charging.
                        Play(Has("Charge") && Charge > 0 ? "Charge" : "Idle", false);
                        // The charge pose is held at the charge level.
                        if (_clipName == "Charge" && _clip != null)
                            _time = Charge * Mathf.Max(0, _clip.Duration - 1e-6f);
                    }
                    // Fire clips are stretched to fill the reload. A 0.5 s clip with a 2 s reload
                    // advances at 0.25x and ends as the next shot is due. The charge pose is set
                    // directly above, so it does not advance.
                    Advance(_clipName == "Charge" ? 0f : dt * (_clipName.StartsWith("Fire") ? Duration / _reload : 1f));
                    break;
                }
                case Kind.Converter:
                    // The band and gauges stop with the process and start again on it.
                    Play(running ? "Running" : "Idle", false);
                    Advance(running ? dt : 0f);
                    break;
                case Kind.Miner:
                {
                    // Elevating, panels turning - on while the complex is producing.
                    bool producing = !Stalled && Has("Running");
                    Play(producing ? "Running" : "Idle", false);
                    Advance(producing ? dt : 0f);
                    break;
                }
                case Kind.Hq:
                    _beamHold = Mathf.Max(0, _beamHold - dt);
                    // Done is read before the switch below, so it reflects the clip as it stood at
                    // the start of the tick.
                    bool done = Done;
                    // Once, so a wrap back to 0 would not re-arm the transfer.
                    if (_beamHold > 0f && _clipName == "Idle") Play("Transfer", true);
                    if (_clipName == "Transfer" && done) Play("Idle", false);
                    Advance(Powered ? dt : 0f);
                    break;
                case Kind.Collector:
                    // `Upgrade*` plays through a substrate step; the tower idles.
                    if (!_clipName.StartsWith("Upgrade")) Advance(Powered ? dt : 0f);
                    break;
                case Kind.Factory:
                    // Smelt while something is being built, idle otherwise.
                    Play(building ? "Build" : "Idle", false);
                    // The ramp holds while anything is built or still parked in it,
                    // and eases down at half speed once clear.
                    bool occupied = TargetId > 0 || Queued || Occupied;
                    // Any occupant resets the linger timer, so the 1.5 s count starts from the
                    // last clear.
                    _clearAge = occupied ? 0f : _clearAge + dt;
                    // Hold it after the last clears long enough to read as a proper
                    // cycle rather than a flicker.
                    bool lingering = occupied || (_clearAge < RampLinger && RampOpen > 0f);
                    // Opens at 1 per second and closes at half that. From fully open, the ramp is
                    // down 1.5 s of linger plus 2 s later. It freezes without power.
                    if (Powered) RampOpen = Mathf.Clamp01(RampOpen + (lingering ? dt : -dt / 2f));
                    // The build loop stops while the work is not running.
                    Advance(!Powered || (_clipName == "Build" && !running) ? 0f : dt);
                    break;
                default:
                {
                    FireTime = Mathf.Max(0, FireTime - dt);
                    if (FireTime <= 0f)
                    {
                        // A launcher's doors open while something is queued; Open and
                        // Close play once.
                        string want = What == Kind.Launcher ? (Queued ? "Open" : "Close") : "Idle";
                        Play(want, want != "Idle");
                    }
                    // Fire runs faster the shorter the reload.
                    Advance(Powered ? dt * (_clipName == "Fire" ? 4f / _reload : 1f) : 0f);
                    break;
                }
            }
            SlewPitch(dt);
        }

        /// <summary>Plasma slews at `RampLinger` rad/s, the rest at `PitchRate`.</summary>
        public void SlewPitch(float dt)
        {
            float rate = IsPlasma(Type) ? RampLinger : PitchRate;
            PitchAngle += Mathf.Clamp(Elevation - PitchAngle, -rate * dt, rate * dt);
        }

        /// <summary>
        /// Settle the pitch with no slew.
        /// </summary>
        public void SnapPitch(float elevation)
        {
            Elevation = elevation;
            PitchAngle = elevation;
        }

        /// <summary>
        /// A Collector substrate upgrade. Plays the matching start/loop/finish
        /// clip off the work done.
        /// </summary>
        public void SubstrateUpgrade(float work, float duration)
        {
            // A non-positive duration ends the upgrade and returns the tower to Idle.
            if (duration <= 0)
            {
                if (_clipName.StartsWith("Upgrade")) Play("Idle", false);
                return;
            }
            // The first and last unit of work play the one-shot start and finish clips, each
            // mapped across its full length. With duration 10, work 0.5 samples Start at half its
            // length. Work 9.5 samples Finish at half. Work 4 samples Loop at 4 mod its length.
            string want = work < 1f ? "UpgradeStart"
                : work > duration - 1f ? "UpgradeFinish" : "UpgradeLoop";
            Play(want, want != "UpgradeLoop");
            // Skips posing if the clip is absent from the set, since Play then leaves another clip
            // current.
            if (_clip == null || _clipName != want) return;
            float d = _clip.Duration;
            _time = want switch
            {
                "UpgradeStart" => work * d,
                "UpgradeFinish" => Mathf.Max(0, work - duration + 1f) * d,
                _ => d > 0 ? work % d : 0f,
            };
        }

        /// <summary>
        /// Pose a jointed model. Each moved part gets its motion from its local rest.
        /// </summary>
        public unsafe void Pose(ModelRig rig, float4x4* motions)
        {
            int count = Solve(rig);
            var parts = rig.Parts;
            for (int i = 0; i < count; i++)
                if (_moved[i] && parts[i].HasLocalRest)
                    motions[i] = (float4x4)(parts[i].InvLocalRest * Matrix4x4.TRS(_t[i], Normalized(_r[i]), _s[i]));
        }

        public void Pose(ModelRig rig, Matrix4x4[] motions)
        {
            int count = Solve(rig);
            var parts = rig.Parts;
            for (int i = 0; i < count; i++)
                if (_moved[i] && parts[i].HasLocalRest)
                    motions[i] = parts[i].InvLocalRest * Matrix4x4.TRS(_t[i], Normalized(_r[i]), _s[i]);
        }

        /// <summary>
        /// Every part a clip names, by track, plus the pitch part. Returns the
        /// part count.
        /// </summary>
        int Solve(ModelRig rig)
        {
            var parts = rig.Parts;
            int n = parts.Length;
            // The scratch only grows. It is static and shared, so one animator's results must be
            // consumed by its Pose before another animator solves.
            if (_t.Length < n)
            {
                _t = new Vector3[n]; _r = new Quaternion[n]; _s = new Vector3[n]; _moved = new bool[n];
            }
            // Every part restarts from rest with _moved cleared. Parts no track names this tick
            // are skipped by Pose, and their motions entries are left as they were.
            for (int i = 0; i < n; i++) { _t[i] = parts[i].RestT; _r[i] = parts[i].RestR; _s[i] = parts[i].RestS; _moved[i] = false; }
            // The order matters: the body clip, then cell clips, then the ramp, then pitch. A
            // later track overwrites an earlier one on the same part and path. Pitch is composed
            // onto whatever rotation is left.
            if (_clip != null) Apply(_clip, _time);
            if (What == Kind.Cells)
                for (int i = 0; i < 4; i++)
                    if (_cellOn[i] && _set.Cells[i] != null)
                        Apply(_set.Cells[i], _cellTime[i]);
            if (_set.Ramp != null) Apply(_set.Ramp, RampOpen * _set.Ramp.Duration);
            // The pitch part tilts about its axis to the slewed elevation.
            if (rig.PitchPart >= 0 && parts[rig.PitchPart].HasLocalRest)
            {
                int p = rig.PitchPart;
                // Multiplying on the right tilts about the part's own axis after the clip's
                // rotation. The angle is negated, so positive elevation turns the opposite way
                // about Axis.
                _r[p] = _r[p] * Quaternion.AngleAxis(-PitchAngle * Mathf.Rad2Deg, parts[p].Axis);
                _moved[p] = true;
            }
            return n;
        }

        static void Apply(AuthoredClip clip, float time)
        {
            foreach (var t in clip.Tracks)
            {
                Vector4 v = t.Sample(time);
                int i = t.Part;
                switch (t.Path)
                {
                    // Path 0 is translation, 1 is rotation, anything else is scale. The Vector4 to
                    // Vector3 conversion drops w.
                    case ClipTrack.Position: _t[i] = v; break;
                    case ClipTrack.Rotation: _r[i] = new Quaternion(v.x, v.y, v.z, v.w); break;
                    default: _s[i] = v; break;
                }
                _moved[i] = true;
            }
        }

        // A stored key is not guaranteed to be unit. Normalize on pose.
        static Quaternion Normalized(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // A near-zero key would divide by almost nothing, so it falls back to identity.
            return m > 1e-8f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }
    }
}
