/*
 * Builds the table of named burst effects for client-side explosions, impacts and muzzle flashes,
 * plus a table that maps game event names to an effect name and a scale. Small static factories
 * such as Flash, Fireball, Smoke and Ring each return one preset BurstLayer, and the Define*
 * methods combine them into BurstEffect entries through Add. Shipped builds one library lazily.
 * Build first creates the ramp table, then runs every Define* method, then walks all layers to
 * check spawn targets and turn each ramp name into a row index. A BurstLibrary made with the
 * public constructor has empty tables and no ramp data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    public sealed class BurstLibrary
    {
        /// <summary>
        /// Effects keyed by name. Add assigns through the indexer, so a repeated name replaces the
        /// earlier effect and the last definition wins.
        /// </summary>
        public readonly Dictionary<string, BurstEffect> Effects = new Dictionary<string, BurstEffect>();
        /// <summary>
        /// Maps a game event name to the effect to play and a scale. Several events can share one
        /// effect. Build never checks the effect names stored here, unlike the targets of Then
        /// layers.
        /// </summary>
        public readonly Dictionary<string, (string name, float scale)> Events = new Dictionary<string, (string, float)>();
        /// <summary>
        /// Ramp data returned by BurstRamps.Build. It stays null on any instance that did not come
        /// from Build.
        /// </summary>
        public float[] Ramp;
        public int RampRows;
        /// <summary>
        /// Row index of the ramp named "scorch". Build reads it with the dictionary indexer, so a
        /// ramp table without that name throws KeyNotFoundException while the library is being
        /// built.
        /// </summary>
        public int ScorchRow;

        /// <summary>
        /// Cache behind Shipped. It is filled on the first read and never reset by this class.
        /// </summary>
        private static BurstLibrary shipped;
        /// <summary>
        /// Leaves both dictionaries empty and Ramp null. Only Build fills them.
        /// </summary>
        public BurstLibrary() { }

        /// <summary>
        /// Sprite sets shared by reference: every layer that uses FireS, SmokeS and the others
        /// holds this same array object, so a change to one array reaches every effect built from
        /// it.
        /// </summary>
        private static readonly Vector4[] FireS = { EffectAtlas.Fire0, EffectAtlas.Fire1, EffectAtlas.Fire2, EffectAtlas.Fire3 };
        private static readonly Vector4[] SmokeS = { EffectAtlas.Smoke0, EffectAtlas.Smoke1, EffectAtlas.Smoke2, EffectAtlas.Smoke3 };
        private static readonly Vector4[] DustS = { EffectAtlas.Dust0, EffectAtlas.Dust1 };
        private static readonly Vector4[] ChunkS = { EffectAtlas.Chunk0, EffectAtlas.Chunk1, EffectAtlas.Chunk2 };
        private static readonly Vector4[] ArcS = { EffectAtlas.Arc0, EffectAtlas.Arc1, EffectAtlas.Arc2 };
        private static readonly Vector4[] SparkS = { EffectAtlas.Spark };
        private static readonly Vector4[] SoftS = { EffectAtlas.Soft };
        private static readonly Vector4[] FlareS = { EffectAtlas.Flare };
        private static readonly Vector4[] GlintS = { EffectAtlas.Glint };

        /// <summary>
        /// Shorthand used for every ranged parameter below. Equal ends, as in R(0f, 0f) for the
        /// nuke spawn in structure-hq, give a one-value range.
        /// </summary>
        private static Span R(float a, float b) { return new Span(a, b); }

        /// <summary>
        /// A single-particle flare that grows to 1.5 times its size. Only size, life and the ramp
        /// vary between callers, and the ramp defaults to "flash".
        /// </summary>
        private static BurstLayer Flash(float size, float life, string ramp = "flash")
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "flash",
                Sprites = FlareS, Count = 1, Life = life, Size = size, Grow = 1.5f, Ease = 2f,
                Ramp = ramp, Tintable = true,
            };
        }

        /// <summary>
        /// Like Flash but uses the glint sprite and a smaller grow of 1.3. The ramp has no default,
        /// so each caller picks one.
        /// </summary>
        private static BurstLayer Glint(float size, float life, string ramp)
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "glint",
                Sprites = GlintS, Count = 1, Life = life, Size = size, Grow = 1.3f, Ease = 2f,
                Ramp = ramp, Tintable = true,
            };
        }

        /// <summary>
        /// Fire puffs whose grow, ease, drag, gravity and spin are fixed here. Every explosion's
        /// fire therefore shares the same motion tuning, and effects differ only in count, spread,
        /// size, life, speed and ramp.
        /// </summary>
        private static BurstLayer Fireball(int count, float spread, Span size, Span life, Span speed, string ramp = "fire")
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "fire",
                Sprites = FireS, Count = count, Spread = spread, Size = size, Life = life, Speed = speed,
                Grow = 2.1f, Ease = 2.5f, Drag = 3f, Gravity = 1.2f, Spin = R(0.3f, 1.2f),
                Ramp = ramp, Soft = 0.3f,
            };
        }

        /// <summary>
        /// Sparks thrown within a cone of 0 to 1.35 around Vector3.up, with Gravity -9 and a small
        /// Stretch. The size range is fixed, and the ramp defaults to "ember".
        /// </summary>
        private static BurstLayer Sparks(int count, Span speed, Span life, string ramp = "ember")
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "sparks",
                Sprites = SparkS, Count = count, Size = R(0.07f, 0.1f), Life = life, Speed = speed,
                Grow = 0.6f, Drag = 1.2f, Gravity = -9f,
                Axis = Vector3.up, Cone = R(0f, 1.35f), Stretch = 0.05f,
                Ramp = ramp, Tintable = true,
            };
        }

        /// <summary>
        /// Soft particles set up like Sparks but with weaker gravity (-4) and drag. The ramp is
        /// always "ember". Only death-commander uses this layer.
        /// </summary>
        private static BurstLayer Embers(int count, Span speed, Span life)
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "embers",
                Sprites = SoftS, Count = count, Size = R(0.08f, 0.14f), Life = life, Speed = speed,
                Grow = 0.5f, Drag = 0.8f, Gravity = -4f, Axis = Vector3.up, Cone = R(0f, 1.2f),
                Ramp = "ember",
            };
        }

        /// <summary>
        /// Smoke starts after a delay of 0.04 to 0.14 and passes rise straight through as Gravity.
        /// Its values here (0.5 to 2.2) therefore carry the opposite sign to the -14 used by Dirt
        /// and Debris.
        /// </summary>
        private static BurstLayer Smoke(int count, float spread, Span size, Span life, float rise, string ramp = "smoke")
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "smoke",
                Sprites = SmokeS, Count = count, Spread = spread, Delay = R(0.04f, 0.14f),
                Size = size, Life = life, Speed = R(0.3f, 1f),
                Grow = 2.6f, Ease = 1.6f, Drag = 1.4f, Gravity = rise,
                Spin = R(0.1f, 0.4f), Lit = 1f, Soft = 0.6f, Ramp = ramp,
            };
        }

        /// <summary>
        /// Ground-only dust, raised 0.1 above the origin and thrown in a shallow cone of 1.2 to 1.5
        /// from up. The ramp is fixed to "dust".
        /// </summary>
        private static BurstLayer Dust(int count, Span speed, Span size, Span life)
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "dust",
                Sprites = DustS, Count = count, Size = size, Life = life, Speed = speed,
                Grow = 2.4f, Ease = 2f, Drag = 2.5f, Gravity = 0.15f,
                Axis = Vector3.up, Cone = R(1.2f, 1.5f), Spin = R(0.1f, 0.5f),
                Lit = 1f, Soft = 0.5f, Ramp = "dust", GroundOnly = true,
                Offset = new Vector3(0f, 0.1f, 0f),
            };
        }

        /// <summary>
        /// Ground-only chunks with a fixed life of 0.8 to 1.3 and gravity of -14. meteor-impact
        /// swaps the ramp to "rock".
        /// </summary>
        private static BurstLayer Dirt(int count, Span speed, Span size, string ramp = "dirt")
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "dirt",
                Sprites = ChunkS, Count = count, Size = size, Life = R(0.8f, 1.3f), Speed = speed,
                Drag = 0.4f, Gravity = -14f,
                Axis = Vector3.up, Cone = R(0.2f, 0.9f), Spin = R(4f, 10f),
                Lit = 1f, Ramp = ramp, GroundOnly = true,
            };
        }

        /// <summary>
        /// Uses the same chunk sprites and gravity as Dirt, but is not ground-only. The caller
        /// chooses the life, and the cone is wider (0.1 to 1.1).
        /// </summary>
        private static BurstLayer Debris(int count, Span speed, Span size, Span life)
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "debris",
                Sprites = ChunkS, Count = count, Size = size, Life = life, Speed = speed,
                Drag = 0.3f, Gravity = -14f,
                Axis = Vector3.up, Cone = R(0.1f, 1.1f), Spin = R(3f, 9f),
                Lit = 1f, Ramp = "debris",
            };
        }

        /// <summary>
        /// Arc sprites spun at 2 to 6 and scattered by spread. No Speed is set. The ramp defaults
        /// to "electric".
        /// </summary>
        private static BurstLayer Arcs(int count, float spread, Span size, Span life, string ramp = "electric")
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "arcs",
                Sprites = ArcS, Count = count, Spread = spread, Size = size, Life = life,
                Grow = 1.3f, Spin = R(2f, 6f),
                Ramp = ramp, Tintable = true,
            };
        }

        /// <summary>
        /// Soft particles with a fixed speed of 0.5 to 2. Only shield-collapse uses this layer.
        /// </summary>
        private static BurstLayer Motes(int count, float spread, Span size, Span life, string ramp)
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "motes",
                Sprites = SoftS, Count = count, Spread = spread, Size = size, Life = life, Speed = R(0.5f, 2f),
                Grow = 0.4f, Drag = 1.5f, Gravity = -1.5f,
                Ramp = ramp, Tintable = true,
            };
        }

        /// <summary>
        /// A ground decal rather than particles. Because its Kind is Decal, its Size counts toward
        /// the owning effect's FlashRadius in Add.
        /// </summary>
        private static BurstLayer Glow(float size, float life, string ramp = "ground-glow")
        {
            return new BurstLayer
            {
                Kind = BurstKind.Decal, Id = "ground-glow",
                Sprites = new[] { EffectAtlas.GroundGlow },
                Size = size, Life = life, Grow = 1.15f,
                Ramp = ramp, GroundOnly = true,
            };
        }

        /// <summary>
        /// A ground decal that starts at from and gets Grow = to / from, so Ring(0.4f, 2.8f, ...)
        /// gets Grow 7. from must be nonzero, and every call here passes at least 0.25. A null
        /// sprite falls back to EffectAtlas.Ring.
        /// </summary>
        private static BurstLayer Ring(float from, float to, float life, string ramp = "shock", Vector4? sprite = null)
        {
            return new BurstLayer
            {
                Kind = BurstKind.Decal, Id = "ground-ring",
                Sprites = new[] { sprite ?? EffectAtlas.Ring },
                Size = from, Grow = to / from, Life = life,
                Ramp = ramp, GroundOnly = true,
            };
        }

        /// <summary>
        /// A Spawn layer that draws nothing itself and plays another named effect copies times,
        /// with the given delay, spread and offset. The target is checked only in Build after all
        /// Define methods have run, so it may name an effect defined later, as structure-hq does
        /// with nuke.
        /// </summary>
        private static BurstLayer Then(string effect, int copies, Span delay, float spread, Vector3 offset = default(Vector3))
        {
            return new BurstLayer
            {
                Kind = BurstKind.Spawn, Id = "then-" + effect,
                Effect = effect, Copies = copies, Delay = delay, Spread = spread, Offset = offset,
            };
        }

        /// <summary>
        /// A Quad layer with a side sprite, a front sprite and a length range, aligned to
        /// Vector3.up. Only the muzzle effects use it.
        /// </summary>
        private static BurstLayer Tongue(float size, Span length, float life, string ramp = "muzzle")
        {
            return new BurstLayer
            {
                Kind = BurstKind.Quad, Id = "tongue",
                Side = EffectAtlas.FlameSide, Front = EffectAtlas.Glint,
                Size = size, Length = length, Life = life, Grow = 1.3f, Axis = Vector3.up,
                Ramp = ramp,
            };
        }

        /// <summary>
        /// A narrow smoke variant (cone 0 to 0.35) with no delay and more drag than Smoke. It
        /// reuses Smoke's Id "smoke" and its ramp.
        /// </summary>
        private static BurstLayer Wisp(int count, Span size, Span life, Span speed)
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "smoke",
                Sprites = SmokeS, Count = count, Size = size, Life = life, Speed = speed,
                Grow = 2.6f, Ease = 1.6f, Drag = 3f, Gravity = 0.4f,
                Axis = Vector3.up, Cone = R(0f, 0.35f), Spin = R(0.2f, 0.6f),
                Lit = 1f, Soft = 0.3f, Ramp = "smoke",
            };
        }

        /// <summary>
        /// A single soft sprite that grows 1.4 times. The larger blasts pair it with a Flash on a
        /// longer life.
        /// </summary>
        private static BurstLayer Bloom(float size, float life, string ramp)
        {
            return new BurstLayer
            {
                Kind = BurstKind.Particles, Id = "bloom",
                Sprites = SoftS, Count = 1, Size = size, Life = life, Grow = 1.4f, Ease = 2f,
                Ramp = ramp, Tintable = true,
            };
        }

        /// <summary>
        /// Unit and enemy deaths grow from death-tiny to death-commander by adding layers and
        /// raising counts and sizes. pop and pop-large are small secondary blasts that larger
        /// effects spawn through Then.
        /// </summary>
        private void DefineDeaths()
        {
            Add("pop",
                Flash(0.8f, 0.1f),
                Fireball(4, 0.15f, R(0.35f, 0.55f), R(0.3f, 0.5f), R(0.5f, 1.2f)),
                Sparks(4, R(2f, 4f), R(0.25f, 0.4f)));

            Add("pop-large",
                Flash(2f, 0.14f),
                Fireball(6, 0.5f, R(0.9f, 1.4f), R(0.5f, 0.8f), R(1f, 2.5f)),
                Sparks(6, R(4f, 8f), R(0.4f, 0.7f)));

            Add("death-tiny",
                Flash(0.9f, 0.12f),
                Fireball(4, 0.15f, R(0.28f, 0.4f), R(0.3f, 0.5f), R(0.5f, 1.3f)),
                Sparks(7, R(2.5f, 5f), R(0.25f, 0.45f)),
                Smoke(3, 0.2f, R(0.3f, 0.45f), R(1f, 1.4f), 0.5f),
                Glow(0.9f, 0.3f));

            Add("death-small",
                Flash(1.3f, 0.14f),
                Fireball(7, 0.25f, R(0.38f, 0.58f), R(0.35f, 0.6f), R(0.7f, 1.6f)),
                Sparks(11, R(3f, 6f), R(0.3f, 0.55f)),
                Smoke(5, 0.3f, R(0.42f, 0.62f), R(1.6f, 2.4f), 0.6f),
                Debris(4, R(2.5f, 5f), R(0.08f, 0.14f), R(0.7f, 1.1f)),
                Dust(4, R(1.5f, 2.5f), R(0.35f, 0.5f), R(1.2f, 1.8f)),
                Glow(1.5f, 0.35f));

            // From death-medium upward, a Then layer chains extra pops and a Ring decal is added.
            // Here two pops start 0.12 to 0.22 later within a spread of 0.6.
            Add("death-medium",
                Flash(2f, 0.16f),
                Fireball(10, 0.4f, R(0.55f, 0.85f), R(0.4f, 0.7f), R(0.9f, 2f)),
                Then("pop", 2, R(0.12f, 0.22f), 0.6f),
                Sparks(16, R(3.5f, 7f), R(0.35f, 0.6f)),
                Smoke(8, 0.45f, R(0.6f, 0.9f), R(2.2f, 3.2f), 0.7f),
                Debris(6, R(3f, 6f), R(0.1f, 0.18f), R(0.8f, 1.3f)),
                Dust(6, R(2f, 3.2f), R(0.5f, 0.7f), R(1.6f, 2.4f)),
                Glow(2.2f, 0.4f),
                Ring(0.4f, 2.8f, 0.35f));

            Add("death-large",
                Flash(2.8f, 0.18f),
                Fireball(13, 0.55f, R(0.75f, 1.15f), R(0.45f, 0.8f), R(1.1f, 2.4f)),
                Then("pop", 3, R(0.1f, 0.35f), 0.9f),
                Sparks(20, R(4f, 8f), R(0.4f, 0.7f)),
                Smoke(10, 0.6f, R(0.8f, 1.2f), R(2.6f, 3.6f), 0.8f),
                Debris(8, R(3.5f, 7f), R(0.12f, 0.22f), R(0.9f, 1.4f)),
                Dust(8, R(2.5f, 4f), R(0.7f, 1f), R(2f, 2.8f)),
                Glow(3f, 0.45f),
                Ring(0.5f, 4f, 0.4f));

            Add("death-huge",
                Flash(3.4f, 0.2f),
                Fireball(14, 0.7f, R(0.85f, 1.3f), R(0.5f, 0.9f), R(1.2f, 2.6f)),
                Then("pop", 4, R(0.1f, 0.6f), 1.2f),
                Sparks(22, R(4f, 8.5f), R(0.45f, 0.75f)),
                Smoke(12, 0.8f, R(1f, 1.4f), R(3.2f, 4.6f), 0.9f),
                Debris(10, R(4f, 8f), R(0.14f, 0.26f), R(1f, 1.6f)),
                Dust(10, R(3f, 4.5f), R(0.8f, 1.2f), R(2.2f, 3.2f)),
                Glow(3.7f, 0.6f),
                Ring(0.6f, 5f, 0.5f));

            // The first ring grows from 1.5 to 18 (Grow 12). The second uses the thin ring sprite
            // and grows from 1 to 24 (Grow 24). FlashRadius is taken from the Glow of 12, the
            // largest decal starting size.
            Add("death-commander",
                Flash(8f, 0.25f, "flash-white"),
                Bloom(5f, 0.9f, "afterglow"),
                Fireball(24, 1.5f, R(2f, 3f), R(0.8f, 1.4f), R(3f, 7f)),
                Then("pop-large", 6, R(0.1f, 0.7f), 3f),
                Sparks(40, R(10f, 20f), R(0.8f, 1.4f)),
                Embers(20, R(3f, 8f), R(1.6f, 2.6f)),
                Smoke(16, 2f, R(1.8f, 2.8f), R(5f, 7.5f), 1.6f, "soot"),
                Dust(16, R(8f, 13f), R(1.4f, 2.2f), R(3f, 4.5f)),
                Debris(14, R(7f, 13f), R(0.2f, 0.35f), R(1.4f, 2.2f)),
                Glow(12f, 1.2f),
                Ring(1.5f, 18f, 0.8f),
                Ring(1f, 24f, 1.1f, "shock-faint", EffectAtlas.ThinRing));

            // Several events share one effect; for example, unitDeath and enemyDeathSmall both
            // play death-small.
            Events["enemyDeathSwarm"] = ("death-tiny", 1f);
            Events["enemyDeathSmall"] = ("death-small", 1f);
            Events["unitDeath"] = ("death-small", 1f);
            Events["enemyDeathMedium"] = ("death-medium", 1f);
            Events["enemyDeathLarge"] = ("death-large", 1f);
            Events["enemyDeathBoss"] = ("death-huge", 1f);
            Events["commanderDeath"] = ("death-commander", 1f);
        }

        /// <summary>
        /// Structure deaths. Only the largest ones add fusion-coloured layers and chain pop-large
        /// spawns.
        /// </summary>
        private void DefineStructures()
        {
            Add("structure-small",
                Flash(1.6f, 0.15f),
                Fireball(9, 0.4f, R(0.55f, 0.8f), R(0.45f, 0.75f), R(1f, 2.2f)),
                Then("pop", 2, R(0.15f, 0.4f), 0.6f),
                Sparks(14, R(4f, 7f), R(0.4f, 0.65f)),
                Debris(10, R(3.5f, 7.5f), R(0.12f, 0.24f), R(1f, 1.6f)),
                Smoke(8, 0.5f, R(0.7f, 1f), R(3f, 4.5f), 1f, "soot"),
                Dust(6, R(2f, 3.5f), R(0.5f, 0.8f), R(1.8f, 2.6f)),
                Glow(1.8f, 0.45f));

            Add("structure-large",
                Flash(4f, 0.2f, "fusion"),
                Bloom(2.5f, 0.5f, "fusion-glow"),
                Arcs(8, 1f, R(1f, 1.8f), R(0.15f, 0.35f), "fusion"),
                Fireball(16, 1f, R(1.1f, 1.7f), R(0.7f, 1.1f), R(2f, 4.5f)),
                Then("pop-large", 4, R(0.2f, 0.9f), 2.5f),
                Sparks(24, R(6f, 12f), R(0.6f, 1f)),
                Debris(14, R(5f, 10f), R(0.18f, 0.32f), R(1.3f, 2f)),
                Smoke(14, 1.2f, R(1.4f, 2.2f), R(5f, 7.5f), 1.4f, "soot"),
                Dust(12, R(5f, 8f), R(1f, 1.6f), R(2.6f, 3.6f)),
                Glow(5f, 0.9f, "fusion-glow"),
                Ring(1f, 9f, 0.6f, "fusion-ring"));

            // Reuses the whole nuke effect through a spawn with zero delay and zero spread, then
            // adds its own debris and six pop-large blasts spread over 4 and delayed 0.3 to 1.6.
            // nuke is defined in DefineStrategic, which runs after this method; that works only
            // because Then targets are checked in Build.
            Add("structure-hq",
                Then("nuke", 1, R(0f, 0f), 0f),
                Debris(20, R(8f, 16f), R(0.25f, 0.45f), R(1.6f, 2.6f)),
                Then("pop-large", 6, R(0.3f, 1.6f), 4f));

            Events["structureDeathSmall"] = ("structure-small", 1f);
            // This event has no effect of its own. It plays structure-small with scale 1.6, where
            // the other structure events use 1.
            Events["structureDeathMedium"] = ("structure-small", 1.6f);
            Events["structureDeathLarge"] = ("structure-large", 1f);
            Events["hqDeath"] = ("structure-hq", 1f);
        }

        private void DefineStrategic()
        {
            // Reached only through the Then layer in nuke, which spawns it once after a fixed 0.5
            // at 6.5 above the origin. No event in this table names it.
            Add("nuke-cap",
                Smoke(20, 4f, R(3.5f, 5f), R(5.5f, 8f), 0.8f, "soot"),
                Fireball(10, 2.5f, R(2.5f, 3.5f), R(1.2f, 2f), R(1.5f, 3f), "fire-dim"));

            // Two decal rings run together with different sprites and lives. The Glow of 22 is the
            // largest decal and sets FlashRadius.
            Add("nuke",
                Flash(16f, 0.25f, "flash-white"),
                Bloom(9f, 1f, "nuke-core"),
                Glow(22f, 1.8f, "nuke-glow"),
                Ring(2f, 30f, 1.2f),
                Ring(1f, 22f, 1.6f, "shock-faint", EffectAtlas.ThinRing),
                Fireball(26, 2.5f, R(3f, 4.5f), R(1.6f, 2.6f), R(2f, 5f), "nuke-core"),
                Smoke(12, 1.5f, R(2.2f, 3.2f), R(5f, 7f), 2.2f, "soot"),
                Then("nuke-cap", 1, R(0.5f, 0.5f), 0f, new Vector3(0f, 6.5f, 0f)),
                Dust(24, R(12f, 20f), R(2.2f, 3.4f), R(3.5f, 5.5f)),
                Sparks(36, R(14f, 26f), R(1f, 1.8f)));

            Add("strategic-hit",
                Flash(6f, 0.2f, "flash-white"),
                Bloom(3.5f, 0.6f, "afterglow"),
                Fireball(18, 1.4f, R(1.5f, 2.4f), R(1f, 1.6f), R(2.5f, 5.5f)),
                Then("pop-large", 5, R(0.1f, 0.8f), 3f),
                Sparks(30, R(8f, 16f), R(0.7f, 1.2f)),
                Smoke(14, 1.6f, R(1.8f, 2.6f), R(5f, 7.5f), 1.6f, "soot"),
                Dust(16, R(7f, 12f), R(1.4f, 2.2f), R(3f, 4.5f)),
                Dirt(12, R(6f, 12f), R(0.2f, 0.35f)),
                Glow(8f, 1f),
                Ring(1.2f, 14f, 0.8f));

            Events["nuclearMissile"] = ("nuke", 1f);
            Events["strategicMissile"] = ("strategic-hit", 1f);
        }

        /// <summary>
        /// Projectile impacts. The mortar and howitzer variants swap Debris for ground-only Dirt,
        /// and the electric and fusion hits replace fire with arcs and glow ramps.
        /// </summary>
        private void DefineShells()
        {
            Add("shell-missile",
                Flash(0.8f, 0.1f),
                Fireball(5, 0.15f, R(0.28f, 0.42f), R(0.3f, 0.5f), R(0.6f, 1.4f)),
                Sparks(7, R(2.5f, 5f), R(0.25f, 0.45f)),
                Smoke(3, 0.2f, R(0.35f, 0.5f), R(1.2f, 1.8f), 0.5f),
                Dust(3, R(1.2f, 2f), R(0.3f, 0.45f), R(1f, 1.4f)),
                Glow(0.8f, 0.3f));

            Add("shell-mortar",
                Flash(1.1f, 0.12f),
                Fireball(6, 0.25f, R(0.38f, 0.58f), R(0.35f, 0.55f), R(0.8f, 1.8f)),
                Dirt(7, R(3f, 6f), R(0.08f, 0.15f)),
                Dust(5, R(1.6f, 2.6f), R(0.4f, 0.6f), R(1.4f, 2f)),
                Smoke(4, 0.3f, R(0.45f, 0.65f), R(1.6f, 2.4f), 0.5f),
                Sparks(6, R(3f, 6f), R(0.3f, 0.5f)),
                Glow(1.1f, 0.35f));

            Add("shell-howitzer",
                Flash(1.6f, 0.14f),
                Fireball(9, 0.35f, R(0.5f, 0.75f), R(0.4f, 0.65f), R(1f, 2.2f)),
                Dirt(10, R(3.5f, 7f), R(0.1f, 0.18f)),
                Dust(7, R(2f, 3.2f), R(0.5f, 0.8f), R(1.8f, 2.6f)),
                Smoke(6, 0.4f, R(0.6f, 0.85f), R(2f, 3f), 0.6f),
                Sparks(9, R(3.5f, 7f), R(0.35f, 0.55f)),
                Glow(2f, 0.4f),
                Ring(0.3f, 2.4f, 0.3f));

            Add("shell-super-mortar",
                Flash(2.4f, 0.16f),
                Fireball(13, 0.6f, R(0.75f, 1.1f), R(0.5f, 0.8f), R(1.3f, 2.8f)),
                Then("pop", 2, R(0.08f, 0.2f), 1f),
                Dirt(14, R(4.5f, 9f), R(0.12f, 0.22f)),
                Dust(10, R(2.8f, 4.5f), R(0.7f, 1.1f), R(2.4f, 3.4f)),
                Smoke(9, 0.6f, R(0.8f, 1.2f), R(2.6f, 3.8f), 0.8f),
                Sparks(14, R(4f, 8f), R(0.4f, 0.7f)),
                Glow(3.2f, 0.5f),
                Ring(0.4f, 4f, 0.4f));

            Add("spitter-hit",
                Flash(0.7f, 0.1f, "electric"),
                Arcs(4, 0.2f, R(0.4f, 0.7f), R(0.1f, 0.22f), "electric"),
                Sparks(8, R(2f, 4.5f), R(0.2f, 0.4f), "electric"),
                Glow(0.7f, 0.3f, "electric-glow"));

            Add("plasma-hit",
                Flash(1.3f, 0.12f, "fusion"),
                Bloom(1.6f, 0.2f, "fusion-glow"),
                Arcs(5, 0.35f, R(0.5f, 0.9f), R(0.12f, 0.24f), "fusion"),
                Sparks(10, R(3f, 6f), R(0.25f, 0.45f), "fusion"),
                Glow(1.6f, 0.4f, "fusion-glow"),
                Ring(0.3f, 2.2f, 0.28f, "electric-ring"));

            Add("prism-splash",
                Flash(0.7f, 0.1f, "electric"),
                Glow(1.2f, 0.26f, "electric-glow"),
                Ring(0.25f, 2.5f, 0.22f, "electric-ring"));

            Add("weapon-plasma-muzzle",
                Tongue(0.2f, R(0.55f, 0.75f), 0.08f, "fusion"),
                Flash(0.4f, 0.08f, "fusion"),
                Glint(0.35f, 0.06f, "fusion"),
                Bloom(0.35f, 0.12f, "fusion-glow"),
                new BurstLayer
                {
                    Kind = BurstKind.Particles, Id = "sparks",
                    Sprites = SparkS, Count = 4, Size = R(0.05f, 0.08f), Life = R(0.1f, 0.18f),
                    Speed = R(3f, 6f), Grow = 0.6f, Drag = 1.5f,
                    Axis = Vector3.up, Cone = R(0f, 0.3f), Stretch = 0.05f,
                    Ramp = "fusion",
                });

            Events["plasmaImpact"] = ("plasma-hit", 1f);
            Events["prismSplash"] = ("prism-splash", 1f);
            Events["mortarImpact"] = ("shell-mortar", 1f);
            Events["superMortarImpact"] = ("shell-super-mortar", 1f);
            Events["howitzerImpact"] = ("shell-howitzer", 1f);
            Events["missileImpact"] = ("shell-missile", 1f);
            Events["spitterImpact"] = ("spitter-hit", 1f);
        }

        private void DefineShieldMeteor()
        {
            Add("shield-collapse",
                Flash(2.4f, 0.18f, "electric"),
                Arcs(10, 1.5f, R(0.8f, 1.4f), R(0.15f, 0.35f), "electric"),
                new BurstLayer
                {
                    Kind = BurstKind.Particles, Id = "sparks",
                    Sprites = SparkS, Count = 24, Spread = 0.5f, Size = R(0.07f, 0.1f), Life = R(0.35f, 0.7f),
                    Speed = R(4f, 9f), Grow = 0.6f, Drag = 1.5f, Gravity = -6f,
                    Stretch = 0.05f, Ramp = "electric", Tintable = true,
                },
                Motes(10, 2f, R(0.2f, 0.35f), R(0.6f, 1f), "electric"),
                Ring(1f, 5f, 0.5f, "electric-ring", EffectAtlas.ThinRing),
                Glow(2.5f, 0.5f, "electric-glow"));

            Add("meteor-impact",
                Flash(3.5f, 0.2f, "flash-white"),
                Bloom(2.2f, 0.7f, "afterglow"),
                Fireball(14, 0.8f, R(1f, 1.5f), R(0.7f, 1.1f), R(1.5f, 3.5f)),
                Dirt(16, R(5f, 10f), R(0.2f, 0.35f), "rock"),
                Dust(16, R(6f, 10f), R(1.5f, 2.4f), R(3f, 4.5f)),
                Smoke(9, 0.8f, R(1.2f, 1.8f), R(4f, 6f), 1f, "soot"),
                Sparks(24, R(6f, 12f), R(0.6f, 1f)),
                Glow(4f, 1.5f, "ember-glow"),
                Ring(0.6f, 7f, 0.6f));

            Events["shieldCollapse"] = ("shield-collapse", 1f);
            Events["meteorImpact"] = ("meteor-impact", 1f);
        }

        /// <summary>
        /// Defines two effects, "weapon-" + weapon + "-muzzle" and "-impact", both tinted with
        /// color. For lightLaser (muzzle 0.22, hit 0.24, 6 sparks) the muzzle gets a 0.22 flash and
        /// a 0.308 glint, and the impact comes from LaserHit(0.24, 6).
        /// </summary>
        private void Laser(string weapon, uint color, float muzzle, float hit, int sparks)
        {
            Add("weapon-" + weapon + "-muzzle", Tinted(color, new[]
            {
                Flash(muzzle, 0.08f, "spark-white"),
                Glint(muzzle * 1.4f, 0.06f, "spark-white"),
            }));
            Add("weapon-" + weapon + "-impact", Tinted(color, LaserHit(hit, sparks)));
        }

        /// <summary>
        /// The top spark speed rises with the spark count: 5 + 6 × 0.15 = 5.9 for lightLaser and
        /// 6.5 for heavyLaser's 10. The bloom is 0.8 of size, so 0.192 at 0.24. A new array and new
        /// layers are built on every call, so no two effects share layer objects.
        /// </summary>
        private BurstLayer[] LaserHit(float size, int sparks)
        {
            return new[]
            {
                Flash(size, 0.1f, "spark-white"),
                Sparks(sparks, R(2.5f, 5f + sparks * 0.15f), R(0.15f, 0.3f), "spark-white"),
                Bloom(size * 0.8f, 0.2f, "spark-white"),
                Wisp(1, R(0.18f, 0.24f), R(0.35f, 0.5f), R(0.2f, 0.5f)),
            };
        }

        private void DefineWeapons()
        {
            Laser("lightLaser", 0xFF2738, 0.22f, 0.24f, 6);
            Laser("mediumLaser", 0x43FF65, 0.22f, 0.30f, 8);
            Laser("heavyLaser", 0x8FDAFF, 0.28f, 0.40f, 10);
            // siegeLaser gets only an impact, built directly from Tinted and LaserHit without
            // going through Laser.
            Add("weapon-siegeLaser-impact", Tinted(0xFFC477, LaserHit(0.45f, 12)));

            Add("weapon-laser-flare",
                Flash(0.3f, 0.09f, "spark-white"), Glint(0.42f, 0.07f, "spark-white"),
                Bloom(0.55f, 0.16f, "spark-white"), Sparks(4, R(3f, 6f), R(0.1f, 0.22f), "spark-white"));
            Add("weapon-laser-flare-heavy",
                Flash(0.36f, 0.11f, "spark-white"), Glint(0.5f, 0.08f, "spark-white"),
                Bloom(0.7f, 0.22f, "spark-white"), Sparks(9, R(3.5f, 7.5f), R(0.12f, 0.3f), "spark-white"));

            Add("weapon-gun-muzzle",
                Tongue(0.16f, R(0.8f, 1f), 0.06f, "muzzle"),
                new BurstLayer
                {
                    Kind = BurstKind.Particles, Id = "sparks", Sprites = SparkS, Count = 4,
                    Size = R(0.05f, 0.08f), Life = R(0.12f, 0.2f), Speed = R(4f, 7f),
                    Grow = 0.6f, Drag = 1f, Axis = Vector3.up, Cone = R(0f, 0.3f), Stretch = 0.04f,
                    Ramp = "ember",
                },
                Wisp(2, R(0.18f, 0.25f), R(0.5f, 0.7f), R(0.4f, 0.8f)));

            Add("weapon-cannon-muzzle",
                Tongue(0.26f, R(1.1f, 1.4f), 0.08f, "muzzle"),
                Flash(0.6f, 0.08f, "muzzle"),
                Wisp(4, R(0.3f, 0.4f), R(0.6f, 0.9f), R(1f, 2.2f)),
                new BurstLayer
                {
                    Kind = BurstKind.Particles, Id = "sparks", Sprites = SparkS, Count = 3,
                    Size = R(0.06f, 0.09f), Life = R(0.15f, 0.25f), Speed = R(4f, 7f),
                    Grow = 0.6f, Drag = 1f, Axis = Vector3.up, Cone = R(0f, 0.4f), Stretch = 0.04f,
                    Ramp = "ember",
                });

            Add("weapon-gun-impact",
                Flash(0.3f, 0.07f, "ember"),
                Sparks(6, R(2.5f, 5f), R(0.15f, 0.3f), "ember"),
                Wisp(1, R(0.2f, 0.25f), R(0.35f, 0.45f), R(0.3f, 0.6f)));

            Add("weapon-cannon-impact",
                Flash(0.5f, 0.09f, "ember"),
                Sparks(8, R(3f, 6f), R(0.2f, 0.35f), "ember"),
                Fireball(2, 0.05f, R(0.22f, 0.3f), R(0.2f, 0.3f), R(0.4f, 0.8f)),
                Wisp(2, R(0.3f, 0.38f), R(0.5f, 0.7f), R(0.4f, 0.8f)));

            // muzzleLaser plays the heavyLaser muzzle, while laserHit plays the lightLaser impact
            // and laserHitLarge the heavyLaser one.
            Events["muzzleCannon"] = ("weapon-cannon-muzzle", 1f);
            Events["muzzleRapid"] = ("weapon-gun-muzzle", 1f);
            Events["muzzleLaser"] = ("weapon-heavyLaser-muzzle", 1f);
            Events["muzzleLaserLight"] = ("weapon-lightLaser-muzzle", 1f);
            Events["laserHit"] = ("weapon-lightLaser-impact", 1f);
            Events["laserHitLarge"] = ("weapon-heavyLaser-impact", 1f);
            Events["kineticHit"] = ("weapon-cannon-impact", 1f);
            Events["kineticHitLight"] = ("weapon-gun-impact", 1f);
        }

        /// <summary>
        /// The order of these calls matters only for duplicate names, since Add overwrites.
        /// Cross-references made through Then are resolved later, in Build.
        /// </summary>
        private void Define()
        {
            DefineDeaths();
            DefineStructures();
            DefineStrategic();
            DefineShells();
            DefineShieldMeteor();
            DefineWeapons();
        }

        /// <summary>
        /// Pairs the value Fx.Pack returns for color and 1f with the layer array, in the shape the
        /// tuple overload of Add expects.
        /// </summary>
        private static (uint, BurstLayer[]) Tinted(uint color, BurstLayer[] layers)
        {
            return (Fx.Pack(color, 1f), layers);
        }

        /// <summary>
        /// Registers the layers through the params overload first. That call must create
        /// Effects[name] before the tint can be written to it.
        /// </summary>
        private void Add(string name, (uint tint, BurstLayer[] layers) tinted)
        {
            Add(name, tinted.layers);
            Effects[name].DefaultTint = tinted.tint;
        }

        /// <summary>
        /// FlashRadius becomes the largest Size.Max among Decal layers (Glow and Ring); particle,
        /// quad and spawn layers are ignored. A ring counts with its starting size, not its grown
        /// one. In death-medium the Glow gives 2.2 and the Ring 0.4, so FlashRadius ends at 2.2
        /// unless it started higher. An effect with no decals keeps its initial FlashRadius.
        /// </summary>
        private void Add(string name, params BurstLayer[] layers)
        {
            var e = new BurstEffect { Name = name, Layers = layers };
            foreach (var l in layers)
            {
                if (l.Kind == BurstKind.Decal)
                {
                    e.FlashRadius = Mathf.Max(e.FlashRadius, l.Size.Max);
                }
            }
            Effects[name] = e;
        }

        /// <summary>
        /// Builds the library on the first read and returns the same cached instance on every later
        /// read.
        /// </summary>
        public static BurstLibrary Shipped
        {
            get { return shipped ?? (shipped = Build()); }
        }

        private static BurstLibrary Build()
        {
            var lib = new BurstLibrary();
            Dictionary<string, int> rows;
            // rows maps each ramp name to its row index. ScorchRow and the validation loop below
            // both read it.
            lib.Ramp = BurstRamps.Build(out rows);
            lib.RampRows = BurstRamps.All.Length;
            lib.ScorchRow = rows["scorch"];
            // Define runs after the ramps exist and before validation, so the loop below sees
            // every effect, including those defined after the effects that spawn them.
            lib.Define();

            foreach (var e in lib.Effects.Values)
            {
                foreach (var layer in e.Layers)
                {
                    // Spawn layers carry no ramp. They are only checked for an existing target and
                    // then skipped, which also keeps their unset Ramp out of TryGetValue.
                    if (layer.Kind == BurstKind.Spawn)
                    {
                        if (!lib.Effects.ContainsKey(layer.Effect))
                        {
                            // Problems are logged, not thrown. The effect stays in the library
                            // with its unresolved spawn, and the check moves on.
                            Debug.LogError("[effects] " + e.Name + " spawns unknown burst " + layer.Effect);
                        }
                        continue;
                    }
                    // Writes the row index straight into the layer's RampRow. For an unknown name,
                    // TryGetValue sets RampRow to 0 while the error is logged.
                    if (!rows.TryGetValue(layer.Ramp, out layer.RampRow))
                    {
                        Debug.LogError("[effects] " + e.Name + "/" + layer.Id + " has unknown ramp '" + layer.Ramp + "'");
                    }
                }
            }
            return lib;
        }
    }
}
