using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Effects.Destruction
{
    /// <summary>
    /// Plays the scripted death explosions - the commander's and the headquarters'
    /// mushroom clouds and the plain fireball - as timed steps of particle bursts,
    /// flashes, scorches and standing emitters, laid out in world coordinates.
    /// </summary>
    public sealed class DeathSequences
    {
        /// <summary>World units every burst is lifted by above the ground.</summary>
        public const float BlastLift = 1.1f;

        /// <summary>The dark smoke of a blast.</summary>
        public static readonly WebPreset BlastSmoke;

        /// <summary>The hot fire of a blast.</summary>
        public static readonly WebPreset BlastFire;

        // The fireball's core and soot, built from the layers above.
        private static readonly WebPreset FireballCore;
        private static readonly WebPreset FireballSoot;

        // The mushroom cap's fire and soot.
        private static readonly WebPreset CapFire;
        private static readonly WebPreset CapSoot;

        // The stem, the ground dust, the dust skirt, the smoke left behind and the
        // smoulder settling over the crater after the plume.
        private static readonly WebPreset StemColumn;
        private static readonly WebPreset GroundDust;
        private static readonly WebPreset DustSkirt;
        private static readonly WebPreset LingeringSmoke;
        private static readonly WebPreset Smoulder;

        /// <summary>
        /// Particles per second and seconds for the headquarters' smoulder emitter, about 70
        /// particles over its life.
        /// </summary>
        private const float SmoulderRate = 7f;
        private const float SmoulderSeconds = 10f;

        /// <summary>Phase, in radians, by which successive rings are turned against
        /// each other.</summary>
        private const float RingPhaseStep = 0.7f;

        /// <summary>
        /// The rise's exponent: the rise starts fast, off the blast, and eases out as
        /// the column reaches its ceiling.
        /// </summary>
        private const float RiseEase = 0.75f;

        /// <summary>Points in each stem link, from just above the crater up to the
        /// fireball's underside.</summary>
        private const int StemLinkPoints = 6;

        private const int StemLinkCount = 4;

        /// <summary>Height above the ground at which each stem link starts.</summary>
        private const float StemLinkBase = 0.6f;

        /// <summary>
        /// The most a standing emitter can owe at once, so a stalled frame doesn't
        /// release as a wall of particles when it returns.
        /// </summary>
        private const float EmitterDebtCap = 64f;

        // The commander's layers, scaled down from the headquarters' ones.
        private const float CommanderScale = 0.6f;
        private static readonly WebPreset CmdFireballSoot;
        private static readonly WebPreset CmdCapFire;
        private static readonly WebPreset CmdCapSoot;
        private static readonly WebPreset CmdDustSkirt;
        private static readonly WebPreset CmdStem;

        /// <summary>Soot shell bursts up the commander's column.</summary>
        private const int CmdRiseCount = 5;

        /// <summary>
        /// The commander column's rise time. It also times the second headquarters sub-burst and
        /// sets the upward push of every dust-skirt ring, so changing it moves those too.
        /// </summary>
        private const float CmdRiseSeconds = 0.9f;

        /// <summary>The commander's column runs from this lift to <see cref="CmdRiseTo"/>.</summary>
        private const float CmdRiseFrom = 1.2f;
        private const float CmdRiseTo = 4.4f;

        /// <summary>How far the soot sits below the fire it rides with.</summary>
        private const float CmdSootDrop = 0.5f;

        /// <summary>
        /// The commander's cap rings widen from A to C. CmdCapRadiusB also serves as the commander
        /// fireball's LifeSeconds and as a headquarters cap ring's phase.
        /// </summary>
        private const int CmdCapPoints = 6;
        private const float CmdCapRadiusA = 1.3f;
        private const float CmdCapRadiusB = 2.1f;
        private const float CmdCapRadiusC = 2.7f;
        private const int CmdDustSteps = 4;
        private const int CmdDustPoints = 8;
        private const float CmdDustRadius = 6f;
        private const float CmdDustSeconds = 0.75f;
        private const float CmdSkirtRadius = 1.7f;
        private const int CmdStemCount = 22;

        /// <summary>The commander's fireball path.</summary>
        public static readonly FireballPath CommanderPath = new FireballPath
        {
            FromLift = CmdRiseFrom,
            ToLift = CmdRiseTo,
            RiseSeconds = CmdRiseSeconds,
            FromRadius = 0.7f,
            ToRadius = 1.8f,
            GrowSeconds = 0.7f,
            ToStretch = 1.5f,
            CapSeconds = 0.6f,
            CapStretch = 0.68f,
            CapSpread = 1.45f,
            LifeSeconds = CmdCapRadiusB,
        };

        // The headquarters' sub-bursts: time, and offset from the centre in world units.
        private static readonly (float, float, float)[] HqSubBursts = new (float, float, float)[]
        {
            (0.5f, -1f, -1.5f),
            (CmdRiseSeconds, 1f, 1.4f),
            (1.3f, 0.9f, -1.2f),
            (1.7f, -0.8f, 1.6f),
            (2.1f, 0f, -0.4f),
            (2.5f, -0.3f, 0.8f),
        };

        /// <summary>Scale of each sub-burst against a full blast.</summary>
        private const float HqSubBurstScale = 0.45f;

        /// <summary>
        /// The headquarters' counterparts of the commander's rise, cap and dust values.
        /// HqDustPoints also sets the particles per point of the first cap fire ring.
        /// </summary>
        private const int HqRiseCount = 8;
        private const float HqRiseSeconds = 2.2f;
        private const float HqRiseFrom = 1.8f;
        private const float HqRiseTo = 9f;
        private const float HqSootDrop = 1f;
        private const int HqCapPoints = 8;
        private const float HqCapRadiusA = 2.4f;
        private const float HqCapRadiusB = 3.6f;
        private const float HqCapRadiusC = 4.4f;
        private const float HqCapRadiusD = 5.2f;
        private const int HqDustSteps = 8;
        private const int HqDustPoints = 12;
        private const float HqSkirtRadius = 3.2f;
        /// <summary>
        /// The ground-dust rings are timed from this moment.
        /// </summary>
        private const float HqShockwaveAt = 0.1f;
        private const float HqStemRate = 60f;
        private const float HqStemSeconds = 3.8f;

        /// <summary>Which soot shell bursts also flash, so the eye has a point to
        /// follow up the column.</summary>
        private static readonly int[] HqRelightRungs = { 3, 6 };

        /// <summary>
        /// The commander's full mushroom cloud.
        /// </summary>
        public static readonly Step[] CommanderNuke;
        /// <summary>
        /// Add order matters only for steps sharing one time, since Define keeps those in the order
        /// added.
        /// </summary>
        private static List<Step> BuildCommander()
        {
            List<Step> steps = new List<Step>();

            // The flash and the scorch under it.
            steps.Add(At(0f, (q, s) =>
            {
                q.Flash(Flashes.Nuke, s.X, s.Y + CmdRiseFrom, s.Z);
                q.Scorch(s.X, s.Z, DeathPaths.CommanderScorchRadius);
            }));

            // At time 0, so it fires inside Play's own Advance(shot, 0).
            steps.Add(FireballStep(CommanderPath));

            // The stem drawn up to the fireball's underside, and the soot shell
            // climbing with the fireball.
            StemLink(steps, CommanderPath, CmdRiseCount, CmdRiseSeconds, CmdStem);

            // Five bursts at 0, 0.225, 0.45, 0.675 and 0.9 s. The second one's fire lift is 1.2 +
            // 3.2 * 0.25^0.75, about 2.33 above ground, with its soot 0.5 lower.
            SootShell(steps, CmdRiseCount, CmdRiseSeconds, CmdRiseFrom, CmdRiseTo,
                CmdFireballSoot, CmdSootDrop);

            // Wide flat rings at ground level, spreading outwards.
            DustRings(steps, 0f, CmdDustSeconds, CmdDustRadius, CmdDustSteps, CmdDustPoints,
                GroundDust.Count, 0.5f);

            steps.Add(At(0.22f, (q, s) =>
                q.Flash(Flashes.LargeBlast, s.X, s.Y + CmdRiseFrom + 0.8f, s.Z)));

            // The head tearing through the top, with the debris kick.
            steps.Add(At(0.3f, (q, s) =>
            {
                // The callback is optional, so Play can be called without one.
                s.DebrisKick?.Invoke();
                q.Emit(CmdStem, s.X, s.Y + 0.5f, s.Z, CmdStemCount, 0f, 1f, 0f);
            }));

            steps.Add(At(0.55f, (q, s) =>
            {
                q.Emit(CmdStem, s.X, s.Y + 0.5f, s.Z, CmdStemCount, 0f, 1f, 0f);
                q.Ring(CmdDustSkirt, s.X, s.Y + 0.4f, s.Z, CmdSkirtRadius, 6, 5,
                    RingPhaseStep, -0.6f, CmdRiseSeconds);
            }));

            // The cap bursts on the fireball's dome and then outruns it.
            steps.Add(At(1f, (q, s) =>
            {
                // The cap sits at CmdRiseTo, the lift the column reaches at 0.9 s, so it must fire
                // after that.
                float lift = s.Y + CmdRiseTo;
                q.Ring(CmdCapFire, s.X, lift, s.Z, CmdCapRadiusA, CmdCapPoints,
                    7, 0f, 1f, 0.35f);
                q.Ring(CmdCapSoot, s.X, lift - CmdSootDrop, s.Z, CmdCapRadiusA,
                    CmdCapPoints, 8, 1.4f, 1f, 0.2f);
            }));

            steps.Add(At(1.35f, (q, s) =>
            {
                float lift = s.Y + CmdRiseTo + 0.3f;
                q.Ring(CmdCapFire, s.X, lift, s.Z, CmdCapRadiusB, CmdCapPoints,
                    5, CmdCapRadiusB, 1f, -0.45f);
                q.Ring(CmdCapSoot, s.X, lift - CmdSootDrop, s.Z, CmdCapRadiusB,
                    CmdCapPoints, 8, 2.8f, 1f, -0.3f);
            }));

            steps.Add(At(1.8f, (q, s) =>
                q.Ring(CmdCapSoot, s.X, s.Y + CmdRiseTo - CmdSootDrop, s.Z, CmdCapRadiusC,
                    CmdCapPoints, 8, 3.5f, -0.5f, -0.2f)));

            steps.Add(At(2.3f, (q, s) =>
                q.Emit(LingeringSmoke, s.X, s.Y + BlastLift, s.Z)));

            return steps;
        }

        /// <summary>
        /// The headquarters' full mushroom cloud.
        /// </summary>
        public static readonly Step[] HqNuke;
        private static List<Step> BuildHq()
        {
            // This path drives both the fireball and the stem tops that StemLink samples.
            FireballPath hqPath = FireballPath.Hq;

            List<Step> steps = new List<Step>();

            // The flash, the scorch and the debris kick at the start.
            steps.Add(At(0f, (q, s) =>
            {
                q.Flash(Flashes.GigaFlash, s.X, s.Y + HqRiseFrom, s.Z);
                q.Scorch(s.X, s.Z, DeathPaths.HqScorchRadius);
                s.DebrisKick?.Invoke();
            }));

            steps.Add(FireballStep(hqPath));

            // The stem drawn again and again from the crater up to the fireball's
            // current underside.
            List<Step> build = steps;
            StemLink(build, hqPath, HqRiseCount, HqRiseSeconds, StemColumn);

            // The soot shell climbing with the fireball; some of its bursts also flash.
            SootShell(build, HqRiseCount, HqRiseSeconds, HqRiseFrom, HqRiseTo,
                FireballSoot, HqSootDrop, (q, s, index, y) =>
                {
                    // With HqRiseCount 8, indices run from 0 to 7. Rungs 3 and 6 flash at about
                    // 0.94 s and 1.89 s, and a rung of 8 or more never flashes.
                    if (System.Array.IndexOf(HqRelightRungs, index) >= 0)
                    {
                        q.Flash(Flashes.LargeBlast, s.X, y, s.Z);
                    }
                });

            // With no context the shockwave is skipped, though the step still counts as fired.
            steps.Add(At(HqShockwaveAt, (q, s) =>
                q.fx?.Shockwave.Fire(Coords.WorldToUnity(s.X, s.Y, s.Z))));

            // The ground dust rolling outwards over the pad.
            DustRings(build, HqShockwaveAt, 1.6f, 15f, HqDustSteps, HqDustPoints,
                GroundDust.Count, 0.6f);

            steps.Add(At(0.3f, (q, s) =>
                q.Flash(Flashes.GigaGlow, s.X, s.Y + HqRiseFrom + 1.5f, s.Z)));

            // The stem column, held for HqStemSeconds from its start.
            steps.Add(At(0.4f, (q, s) =>
            {
                // Held until 0.4 + 3.8 = 4.2 s, which at 60 a second is about 228 particles.
                Emitter stem = q.AddEmitter(StemColumn, HqStemRate, s.X, s.Y + 0.5f, s.Z, 0f, 1f, 0f);
                // Until runs on the shot's clock, so this 0.4 must match the step's At, or the
                // stem runs longer or shorter than HqStemSeconds.
                s.Cleanups.Add((0.4f + HqStemSeconds, stem));
            }));

            // The smoulder settling over the scorched ground for ten seconds.
            steps.Add(At(0.6f, (q, s) =>
            {
                Emitter smoulder = q.AddEmitter(Smoulder, SmoulderRate, s.X, s.Y + 0.4f, s.Z, 0f, 0f, 0f);
                // Until 10.6 s, which keeps the shot alive well past its last step at 5.2 s. The
                // 0.6 must match the step's At.
                s.Cleanups.Add((0.6f + SmoulderSeconds, smoulder));
            }));

            // Two dust skirts, the second turned against the first.
            foreach (float t in new[] { RingPhaseStep, 1.3f })
            {
                // The equality is exact because t is read back from the same constant.
                // RingPhaseStep also sets the first skirt's time, so changing it moves that skirt.
                int index = t == RingPhaseStep ? 0 : 1;
                steps.Add(At(t, (q, s) =>
                    q.Ring(DustSkirt, s.X, s.Y + 0.5f, s.Z, HqSkirtRadius, 6, DustSkirt.Count,
                        index * RingPhaseStep, -0.6f, CmdRiseSeconds)));
            }

            // Six secondary blasts around the centre.
            foreach ((float at, float dx, float dz) in HqSubBursts)
            {
                // dx and dz are fresh each pass, so each step keeps its own offset.
                steps.Add(At(at, (q, s) =>
                {
                    float x = s.X + dx;
                    float z = s.Z + dz;
                    float lift = s.Y + BlastLift;
                    // 30 * 0.45 = 13.5, which Mathf.RoundToInt takes to the even neighbour, 14.
                    // Max keeps at least one particle for small presets.
                    q.Emit(BlastFire, x, lift, z, Mathf.Max(1, Mathf.RoundToInt(BlastFire.Count * HqSubBurstScale)));
                    q.Emit(BlastSmoke, x, lift, z,
                        Mathf.Max(1, Mathf.RoundToInt(BlastSmoke.Count * HqSubBurstScale)));
                    q.Flash(Flashes.LargeBlast, x, lift, z);
                }));
            }

            // The mushroom's cap: fire in the middle, soot curling around it.
            steps.Add(At(2.3f, (q, s) =>
            {
                float lift = s.Y + HqRiseTo;
                q.Ring(CapFire, s.X, lift, s.Z, HqCapRadiusA, HqCapPoints, HqDustPoints,
                    0f, 1f, 0.35f);
                q.Ring(CapSoot, s.X, lift - HqSootDrop, s.Z, HqCapRadiusA, HqCapPoints,
                    CapSoot.Count, RingPhaseStep, 1f, 0.2f);
            }));

            steps.Add(At(2.9f, (q, s) =>
            {
                float lift = s.Y + HqRiseTo + 0.6f;
                q.Ring(CapFire, s.X, lift, s.Z, HqCapRadiusB, HqCapPoints, 8,
                    1.4f, 1f, -0.45f);
                // CmdCapRadiusB (2.1) serves here as the ring's phase in radians.
                q.Ring(CapSoot, s.X, lift - HqSootDrop, s.Z, HqCapRadiusB, HqCapPoints,
                    CapSoot.Count, CmdCapRadiusB, 1f, -0.3f);
            }));

            steps.Add(At(3.5f, (q, s) =>
                q.Ring(CapSoot, s.X, s.Y + HqRiseTo - HqSootDrop, s.Z, HqCapRadiusC,
                    HqCapPoints, CapSoot.Count, 2.8f, -0.5f, -0.2f)));

            // The widest soot ring, above the ceiling.
            steps.Add(At(4.2f, (q, s) =>
                q.Ring(CapSoot, s.X, s.Y + HqRiseTo + 0.4f, s.Z, HqCapRadiusD, HqCapPoints,
                    CapSoot.Count, 3.5f, 0.8f, 0.35f)));

            steps.Add(At(5.2f, (q, s) =>
                q.Emit(LingeringSmoke, s.X, s.Y + BlastLift, s.Z)));

            return steps;
        }

        /// <summary>A plain death: only the fireball lifting off.</summary>
        public static readonly Step[] FireballOnly;

        /// <summary>
        /// Field initializers (CommanderPath, HqSubBursts, HqRelightRungs) run before this body.
        /// Each preset must be built after the ones it derives from, and the sequences last,
        /// because the builders read preset counts and capture presets when they run.
        /// </summary>
        static DeathSequences()
        {
            // lifeMin here is BlastLift, so changing the lift also changes this preset.
            BlastSmoke = new WebPreset(
                count: 30, lifeMin: BlastLift, lifeMax: 1.5f, speedMin: 2.2f, speedMax: 4f,
                sizeMin: 0.35f, sizeMax: 0.735f, spawnRadius: 0.35f, colorA: 0x4a3a2c, colorB: 0x120c08,
                coneAngle: 0f, drag: 2.6f, gravity: 5.5f, restitution: 0f, sizeGrow: 3.14f,
                additive: 0f, fadeIn: 0.08f, fadePow: 0.9f, opacity: 0.9f);

            BlastFire = new WebPreset(
                count: 30, lifeMin: 0.35f, lifeMax: 0.75f, speedMin: 2.5f, speedMax: 6f,
                sizeMin: 0.209f, sizeMax: 0.264f, spawnRadius: 0.25f, colorA: 0xfff0c2, colorB: 0xff4d08,
                coneAngle: 0f, drag: 1.4f, gravity: 7f, restitution: -1f, sizeGrow: 2f,
                additive: 1f, fadeIn: 0.05f, fadePow: 0.5f, opacity: 1f);

            FireballCore = Derive(BlastFire,
                count: 24, lifeMin: 0.5f, lifeMax: 0.9f, speedMin: 1.4f, speedMax: 3.2f,
                sizeMin: BlastFire.SizeMin * 1.9f, sizeMax: BlastFire.SizeMax * 1.9f, spawnRadius: 1.2f,
                drag: 1.1f, gravity: 9f, sizeGrow: 2.4f);
            FireballSoot = Derive(BlastSmoke,
                count: 8, lifeMin: 1.6f, lifeMax: 2.6f, speedMin: 1f, speedMax: 2.6f,
                sizeMin: BlastSmoke.SizeMin * 1.7f, sizeMax: BlastSmoke.SizeMax * 1.7f, spawnRadius: 1.5f,
                drag: 1.61f, gravity: 7f, sizeGrow: 3.6f, opacity: 0.55f);

            // Derived from FireballCore, itself from BlastFire, so BlastFire's colours,
            // restitution, additive and fades pass through two levels.
            CapFire = Derive(FireballCore,
                count: 12, lifeMin: 0.6f, lifeMax: 1f, speedMin: 3, speedMax: 5.5f,
                sizeMin: BlastFire.SizeMin * 1.4f, sizeMax: BlastFire.SizeMax * 1.4f, spawnRadius: 0.7f,
                coneAngle: 0.55f, drag: 0.96f, gravity: 2.5f, sizeGrow: 2);
            CapSoot = Derive(BlastSmoke,
                count: 11, lifeMin: 2.6f, lifeMax: 4.2f, speedMin: 2.4f, speedMax: 5.5f,
                sizeMin: BlastSmoke.SizeMin * 1.8f, sizeMax: BlastSmoke.SizeMax * 1.8f, spawnRadius: 1.2f,
                colorA: 0x3a2c20, colorB: 0x0e0a07, coneAngle: 0.7f, drag: 0.99f, gravity: 1.2f,
                sizeGrow: 4.2f, opacity: 0.4f);

            StemColumn = Derive(BlastSmoke,
                count: 1, lifeMin: 1.8f, lifeMax: 3, speedMin: 7, speedMax: 12,
                sizeMin: BlastSmoke.SizeMin * 2.4f, sizeMax: BlastSmoke.SizeMax * 2.4f, spawnRadius: 0.9f,
                colorA: 7036750, colorB: 2761240, coneAngle: 0.2f, drag: 1.41f, gravity: 5,
                sizeGrow: 4.5f, opacity: 0.55f);

            GroundDust = Derive(BlastSmoke,
                count: 3, lifeMin: 1.4f, lifeMax: 2.4f, speedMin: 2, speedMax: 5,
                sizeMin: BlastSmoke.SizeMin * 1.3f, sizeMax: BlastSmoke.SizeMax * 1.3f, spawnRadius: 0.7f,
                colorA: 9073493, colorB: 3812898, coneAngle: 0.9f, drag: 1.78f, gravity: 1.5f,
                sizeGrow: 3.6f, opacity: 0.5f);
            DustSkirt = Derive(GroundDust,
                count: 8, lifeMin: 2.2f, lifeMax: 3.6f, speedMin: 2.5f, speedMax: 5,
                sizeMin: BlastSmoke.SizeMin * 2.2f, sizeMax: BlastSmoke.SizeMax * 2.2f, spawnRadius: 1f,
                coneAngle: 1f, drag: 1.17f, gravity: 2.2f, sizeGrow: 5);
            LingeringSmoke = Derive(BlastSmoke,
                count: 26, lifeMin: 3.5f, lifeMax: 6f, speedMin: 1.2f, speedMax: 3f,
                sizeMin: BlastSmoke.SizeMin * 1.8f, sizeMax: BlastSmoke.SizeMax * 1.8f, spawnRadius: 0.8f,
                drag: 0.71f, gravity: 1.6f, sizeGrow: 4f, opacity: 0.55f);

            Smoulder = Derive(BlastSmoke,
                count: 1, lifeMin: 1.6f, lifeMax: 3.2f, speedMin: 0.4f, speedMax: 1.2f,
                sizeMin: 0.3f, sizeMax: 0.55f,
                spawnRadius: 1.6f, drag: 1.3f, gravity: 2f, sizeGrow: 3.4f, opacity: 0.42f);

            // At 0.6 the counts round to: FireballSoot 8 to 5, CapFire 12 to 7, CapSoot 11 to 7,
            // DustSkirt 8 to 5, StemColumn 1 to 1. Resize leaves speeds and lives unscaled.
            CmdFireballSoot = Resize(FireballSoot, CommanderScale);
            CmdCapFire = Resize(CapFire, CommanderScale);
            CmdCapSoot = Resize(CapSoot, CommanderScale);
            CmdDustSkirt = Resize(DustSkirt, CommanderScale);
            CmdStem = Resize(StemColumn, CommanderScale);

            // Each sequence is sorted once here and shared by every shot that plays it.
            CommanderNuke = Define(BuildCommander());
            HqNuke = Define(BuildHq());
            FireballOnly = Define(new List<Step> { FireballStep(FireballPath.Hq) });
        }

        /// <summary>
        /// Rebuilds a layer's particles at a multiple of their size and count, the
        /// count kept between 1 and <paramref name="maxCount"/>.
        /// </summary>
        public static WebPreset Resize(in WebPreset p, float factor, int maxCount = 64)
            => Derive(p,
                count: Mathf.Max(1, Mathf.Min(maxCount, Mathf.RoundToInt(p.Count * factor))),
                sizeMin: p.SizeMin * factor, sizeMax: p.SizeMax * factor,
                spawnRadius: p.SpawnRadius * factor);

        /// <summary>
        /// Copies <paramref name="b"/>, replacing every field that is given; a count
        /// below zero, a colour below zero or a NaN keeps the base's value.
        /// </summary>
        public static WebPreset Derive(in WebPreset b, int count = -1,
            float lifeMin = float.NaN, float lifeMax = float.NaN, float speedMin = float.NaN, float speedMax = float.NaN,
            float sizeMin = float.NaN, float sizeMax = float.NaN, float spawnRadius = float.NaN,
            long colorA = -1, long colorB = -1, float coneAngle = float.NaN, float drag = float.NaN,
            float gravity = float.NaN, float sizeGrow = float.NaN, float opacity = float.NaN)
        {
            // NaN means not given, so a NaN can never be set through this method.
            float F(float v, float d) => float.IsNaN(v) ? d : v;
            // Restitution, additive, fadeIn and fadePow always come from the base. Colours arrive
            // as long so -1 can mark not given beside the full uint range.
            return new WebPreset(
                count: count >= 0 ? count : b.Count,
                lifeMin: F(lifeMin, b.LifeMin), lifeMax: F(lifeMax, b.LifeMax),
                speedMin: F(speedMin, b.SpeedMin), speedMax: F(speedMax, b.SpeedMax),
                sizeMin: F(sizeMin, b.SizeMin), sizeMax: F(sizeMax, b.SizeMax), spawnRadius: F(spawnRadius, b.SpawnRadius),
                colorA: colorA >= 0 ? (uint)colorA : b.ColorA,
                colorB: colorB >= 0 ? (uint)colorB : b.ColorB,
                coneAngle: F(coneAngle, b.ConeAngle), drag: F(drag, b.Drag),
                gravity: F(gravity, b.Gravity), restitution: b.Restitution,
                sizeGrow: F(sizeGrow, b.SizeGrow), additive: b.Additive,
                fadeIn: b.FadeIn, fadePow: b.FadePow, opacity: F(opacity, b.Opacity));
        }

        /// <summary>Shots still in flight.</summary>
        public int Running => running.Count;

        /// <summary>Standing emitters still running.</summary>
        public int Emitters => emitters.Count;

        /// <summary>One step of a shot's script.</summary>
        public struct Step
        {
            /// <summary>Seconds from the shot's start.</summary>
            public float At;
            /// <summary>
            /// Called with the sequencer and the shot, so a step reaches the scene only through
            /// them.
            /// </summary>
            public Action<DeathSequences, Shot> Fire;
        }

        /// <summary>
        /// A shot in flight: where it stands, how far it has run, and the standing
        /// emitters it owns so the afterglow outlasts the burst that produced it.
        /// </summary>
        public sealed class Shot
        {
            public float X;
            public float Y;
            public float Z;

            /// <summary>Invoked when the sequence kicks up debris.</summary>
            public Action DebrisKick;

            /// <summary>
            /// Elapsed is this shot's own clock. Cursor is the index of the next step not yet
            /// fired, which assumes Steps is sorted by At, as Define produces.
            /// </summary>
            public float Elapsed;
            public int Cursor;
            public DeathSequences.Step[] Steps;

            /// <summary>The standing emitters, paired with the clock at which each
            /// one has run out - a shot outlives its own steps by the longest of them,
            /// and the set is empty once the last of them has cleared.</summary>
            public readonly List<(float Until, Emitter Emitter)> Cleanups
                = new List<(float Until, Emitter Emitter)>();
        }

        /// <summary>
        /// A preset emitted steadily at a rate until it is removed.
        /// </summary>
        public sealed class Emitter
        {
            public WebPreset Preset;
            public float Rate;
            public float X;
            public float Y;
            public float Z;
            public float DirX;
            public float DirY;
            public float DirZ;

            /// <summary>Whole particles owed from passes not yet paid out - fractions
            /// carried forward rather than rounded away, capped so a long stall doesn't
            /// come back all at once.</summary>
            public float Debt;
        }

        private readonly List<Shot> running = new List<Shot>(4);
        private readonly List<Emitter> emitters = new List<Emitter>(4);

        private EffectsContext fx;

        /// <summary>Runs one shot from its start at the given origin.</summary>
        /// <param name="context">The scene's effects surface, for creating the fireballs
        /// and flashes the script spawns as it plays.</param>
        public void Play(EffectsContext context, Step[] steps, float x, float groundY, float z,
            Action debrisKick = null)
        {
            // The latest context replaces any earlier one for every shot in flight.
            fx = context;
            Shot shot = new Shot { X = x, Y = groundY, Z = z, DebrisKick = debrisKick, Steps = steps };
            running.Add(shot);
            // Fires every step at time 0 right away, so the flash, scorch and fireball appear on
            // the frame of the call.
            Advance(shot, 0f);
        }

        /// <summary>Advances every shot by <paramref name="dt"/> seconds and pays out
        /// every standing emitter at its own rate.</summary>
        public void Update(EffectsContext context, float dt)
        {
            fx = context;

            // Shots advance first, so a step firing this frame is drawn this frame.
            for (int i = running.Count - 1; i >= 0; i--)
            {
                Shot shot = running[i];
                Advance(shot, dt);
                // A shot stays while any of its emitters still runs, so the smoulder outlives the
                // last step.
                if (shot.Cursor >= shot.Steps.Length && shot.Cleanups.Count == 0)
                {
                    running.RemoveAt(i);
                }
            }

            // Shots still advance on a zero step, but emitters accrue nothing for a zero or
            // negative one.
            if (dt <= 0f)
            {
                return;
            }

            foreach (Emitter emitter in emitters)
            {
                // Rate 7 at dt 0.016 adds 0.112 a frame, paying one particle about every ninth
                // frame. After a 10 s stall at rate 60 the debt stops at 64 instead of 600.
                emitter.Debt = Mathf.Min(EmitterDebtCap, emitter.Debt + emitter.Rate * dt);
                int owed = Mathf.FloorToInt(emitter.Debt);
                if (owed > 0)
                {
                    // Only the fraction stays, so Debt is below 1 after a payout.
                    emitter.Debt -= owed;
                    Emit(emitter.Preset, emitter.X, emitter.Y, emitter.Z, owed,
                        emitter.DirX, emitter.DirY, emitter.DirZ);
                }
            }
        }

        /// <summary>Abandons every shot in flight and every standing emitter.</summary>
        public void Clear()
        {
            // Dropping the shots drops their cleanup lists too. Emitters are held here, so they
            // are cleared separately.
            running.Clear();
            emitters.Clear();
        }

        private void Advance(Shot shot, float dt)
        {
            shot.Elapsed += dt;
            // Several steps can fire in one call when dt spans them. The loop stops at the first
            // future step, so it relies on that sorted order.
            while (shot.Cursor < shot.Steps.Length && shot.Steps[shot.Cursor].At <= shot.Elapsed)
            {
                // Cursor moves on before Fire runs.
                shot.Steps[shot.Cursor++].Fire(this, shot);
            }

            // Backwards, so RemoveAt keeps the remaining indices valid.
            for (int i = shot.Cleanups.Count - 1; i >= 0; i--)
            {
                if (shot.Cleanups[i].Until <= shot.Elapsed)
                {
                    // Removed by reference, which ends its payouts in Update.
                    emitters.Remove(shot.Cleanups[i].Emitter);
                    shot.Cleanups.RemoveAt(i);
                }
            }
        }

        private static Step[] Define(List<Step> steps)
        {
            List<(Step Step, int Order)> indexed = new List<(Step, int)>();
            for (int i = 0; i < steps.Count; i++)
            {
                indexed.Add((steps[i], i));
            }

            // List.Sort is not stable, so the insertion index breaks ties. Steps added with the
            // same At fire in the order they were added.
            indexed.Sort((a, b) => a.Step.At != b.Step.At
                ? a.Step.At.CompareTo(b.Step.At) : a.Order.CompareTo(b.Order));

            Step[] result = new Step[indexed.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = indexed[i].Step;
            }

            return result;
        }

        private static Step At(float seconds, Action<DeathSequences, Shot> fire)
            => new Step { At = seconds, Fire = fire };

        /// <summary>
        /// Always at time 0, placed through Coords.WorldToUnity.
        /// </summary>
        private static Step FireballStep(FireballPath path)
            => At(0f, (q, s) => q.fx?.Fireballs.Spawn(
                Coords.WorldToUnity(s.X, s.Y, s.Z), path));

        // ------------------------------------------------------------------ helpers ---

        /// <summary>
        /// A soot burst at each of <paramref name="count"/> points in time, riding the
        /// rise from <paramref name="fromLift"/> to <paramref name="toLift"/> just under
        /// the fire.
        /// </summary>
        private static void SootShell(List<Step> steps, int count, float seconds,
            float fromLift, float toLift, WebPreset soot, float sootDrop,
            Action<DeathSequences, Shot, int, float> extra = null)
        {
            for (int i = 0; i < count; i++)
            {
                // The first burst lands at 0 and the last at seconds. A single burst goes at the
                // end at full lift, and a count of 0 adds nothing.
                float fraction = count <= 1 ? 1f : (float)i / (count - 1);
                // Copied because the for variable is shared by every closure, while fraction,
                // declared in the body, is already fresh each pass.
                int index = i;
                steps.Add(At(fraction * seconds, (q, s) =>
                {
                    float lift = s.Y + RiseHeight(fraction, fromLift, toLift);
                    q.Emit(soot, s.X, lift - sootDrop, s.Z);
                    // extra receives the fire's lift, not the soot's.
                    extra?.Invoke(q, s, index, lift);
                }));
            }
        }

        /// <summary>
        /// A thin column of soot drawn from just above the crater up to the fireball's
        /// underside at each of <paramref name="count"/> points in time.
        /// </summary>
        private static void StemLink(List<Step> steps, FireballPath path, int count,
            float seconds, WebPreset preset)
        {
            for (int i = 0; i < count; i++)
            {
                // top is sampled here, at build time, so the stem follows the path's shape, not a
                // live fireball.
                float at = (count <= 1 ? 1f : (float)i / (count - 1)) * seconds;
                float top = FireballUnderside(path, at);
                steps.Add(At(at, (q, s) =>
                {
                    // Points run 1 to 6: the lowest sits a sixth of the way above StemLinkBase and
                    // the highest at top. At four particles each, one link emits 24.
                    for (int point = 1; point <= StemLinkPoints; point++)
                    {
                        float k = point / (float)StemLinkPoints;
                        float y = s.Y + StemLinkBase + (top - StemLinkBase) * k;
                        // Straight up.
                        q.Emit(preset, s.X, y, s.Z, StemLinkCount, 0f, 1f, 0f);
                    }
                }));
            }
        }

        /// <summary>
        /// Rings of ground dust at <paramref name="lift"/>, each wider than the last,
        /// spread over <paramref name="travel"/> seconds from <paramref name="start"/>
        /// out to <paramref name="maxRadius"/>.
        /// </summary>
        private static void DustRings(List<Step> steps, float start, float travel,
            float maxRadius, int stepCount, int points, int countPerPoint, float lift)
        {
            for (int i = 0; i < stepCount; i++)
            {
                // Using i + 1 gives the first ring width already. The commander's 4 steps over
                // 0.75 s land at 0.1875, 0.375, 0.5625 and 0.75 s with radii 1.5, 3, 4.5 and 6.
                float fraction = (i + 1) / (float)stepCount;
                int index = i;
                // Always GroundDust, whatever preset the caller's count came from.
                steps.Add(At(start + fraction * travel, (q, s) =>
                    q.Ring(GroundDust, s.X, s.Y + lift, s.Z, fraction * maxRadius,
                        points, countPerPoint, index * RingPhaseStep, 1f, 0.22f)));
            }
        }

        /// <summary>Eases the column up: fast at first, slowing towards the top.</summary>
        private static float RiseHeight(float fraction, float from, float to)
            => from + (to - from) * Mathf.Pow(fraction, RiseEase);

        /// <summary>
        /// The fireball's underside at <paramref name="age"/>: its lift less
        /// radius * stretch * 0.85, or the path's final lift once it is past sampling.
        /// </summary>
        public static float FireballUnderside(in FireballPath path, float age)
        {
            // Past sampling it reports the final lift.
            if (!path.Sample(age, out FireballSample sample))
            {
                return path.ToLift;
            }

            // Lift 3, radius 1 and stretch 1.5 give 3 - 1.275 = 1.725.
            return sample.Lift - sample.Radius * sample.Stretch * 0.85f;
        }

        private void Flash(FlashSpec spec, float x, float y, float z)
            => fx?.Lights.Flash(spec, Coords.WorldToUnity(x, y, z));

        private void Scorch(float x, float z, float radius)
            => fx?.MarkPools.Scorch(x, z, radius);

        public void Emit(in WebPreset p, float x, float y, float z,
            int count = -1, float dx = 0f, float dy = 0f, float dz = 0f)
        {
            // With no context the burst is dropped, though steps calling this still count as
            // fired.
            if (fx == null)
            {
                return;
            }

            // Only the direction's x is negated here, while the position goes through
            // Coords.WorldToUnity. Keep the two in agreement when either changes.
            WebPresets.Emit(fx, p, Coords.WorldToUnity(x, y, z),
                new Vector3(-dx, dy, dz), count);
        }

        private Emitter AddEmitter(in WebPreset p, float rate, float x, float y, float z,
            float dx = 0f, float dy = 0f, float dz = 0f)
        {
            Emitter emitter = new Emitter
            {
                Preset = p, Rate = rate, X = x, Y = y, Z = z,
                DirX = dx, DirY = dy, DirZ = dz,
            };
            // Paid out in Update until Advance removes it through the shot's Cleanups. One added
            // without a cleanup entry runs until Clear.
            emitters.Add(emitter);
            return emitter;
        }

        /// <summary>
        /// A ring of bursts: point i's azimuth is
        /// <paramref name="phase"/> + i/<paramref name="points"/> * TAU, pushed
        /// <paramref name="dirOut"/> outward and <paramref name="dirUp"/> upward.
        /// </summary>
        private void Ring(in WebPreset p, float cx, float y, float cz, float radius,
            int points, int countPerPoint, float phase, float dirOut, float dirUp)
        {
            for (int i = 0; i < points; i++)
            {
                // Six points at phase 0.7 sit at 0.7, 1.747, 2.794 radians and so on, 60 degrees
                // apart. Zero points emit nothing.
                float a = phase + i / (float)points * Mathf.PI * 2f;
                // A negative dirOut pushes inward, towards the centre.
                float dx = Mathf.Cos(a) * dirOut;
                float dz = Mathf.Sin(a) * dirOut;
                float length = Mathf.Sqrt(dx * dx + dirUp * dirUp + dz * dz);
                // With dirOut and dirUp both zero this would divide by zero, and the guard leaves
                // a zero direction.
                if (length == 0f)
                {
                    length = 1f;
                }

                // dirOut 1 and dirUp 0.35 normalize to about 0.944 out and 0.330 up.
                Emit(p, cx + Mathf.Cos(a) * radius, y, cz + Mathf.Sin(a) * radius,
                    countPerPoint, dx / length, dirUp / length, dz / length);
            }
        }
    }
}
