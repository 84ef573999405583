/*
 * Draws the shield domes each frame from the entity table and the shield-hit events, while the
 * dome state itself lives in ShieldDomeSet. Frame reads generators, Aegis tanks and commanders
 * into that set and the emitter lights, applies hits and collapses, and then advances the set
 * around the camera's ground focus. When the set's version changes, Upload copies the generator
 * lobes, bubble lobes and field lobes into GPU buffers and property blocks. Draw renders one
 * raymarched box for the field and two instanced hemisphere batches. StopAt and MarkImpact let
 * other code clip segments against the domes and start impact waves.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Packed;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// Shield domes. Each generator gets a hemisphere over its protective radius, and each
    /// shielded mobile unit gets a sphere. A raymarched field box covers their union, with
    /// rim light and impact waves on top. This system only *draws*: the domes' state,
    /// collapse and the segment test live in <see cref="ShieldDomeSet"/>.
    /// </summary>
    public sealed class ShieldDomeSystem : IFrameSystem
    {
        /// <summary>
        /// Type codes are kept as ints so they compare directly with EntityRecord.Type.
        /// </summary>
        private const int ShieldGenerator = (int)StructureType.ShieldGeneratorT2;
        private const int AdvancedShieldGenerator = (int)StructureType.ShieldGeneratorT3;
        private const int AegisTank = (int)UnitType.Aegis;
        private const int CommanderTank = (int)UnitType.Commander;

        /// <summary>
        /// Built once in Init and shared by both dome pools; Shutdown destroys it.
        /// </summary>
        private Mesh _hemisphere;
        private Mesh _box;
        private Material _domeMaterial;
        private Material _fieldMaterial;
        /// <summary>
        /// Generator domes get occluder spheres in Upload, and bubbles get none.
        /// </summary>
        private DomePool _generators;
        private DomePool _bubbles;
        private MaterialPropertyBlock _fieldBlock;
        private int _fieldCount;
        /// <summary>
        /// Set from the command line in Init; when non-null it wins over the preference on every
        /// frame.
        /// </summary>
        private string _tierOverride;

        /// <summary>The live instance; null when the system is not running.</summary>
        public static ShieldDomeSystem Active { get; private set; }

        public int Order => 640;

        public string Stage => "effects";

        public ShieldDomeSet Set => _set;

        public ShieldSurface Surface => _surface;

        public void Init()
        {
            _hemisphere = BuildHemisphere(ShieldLook.SegmentsAround, ShieldLook.SegmentsUp);
            _box = BuildBox();
            _domeMaterial = Make("PerimeterShieldDome", "Perimeter/ShieldDome");
            _fieldMaterial = Make("PerimeterShieldField", "Perimeter/ShieldField");
            _generators = new DomePool("shield domes");
            _bubbles = new DomePool("shield bubbles");
            _fieldBlock = new MaterialPropertyBlock();
            _emitters.Init();
            // `-shieldDomeTier <tier>` overrides the tier from the preferences.
            string[] args = System.Environment.GetCommandLineArgs();
            // The loop stops one short of the end so that a flag always has a following value; if
            // the flag appears more than once, the last value wins.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "-shieldDomeTier")
                {
                    _tierOverride = args[i + 1];
                }
            }
            // Published last, after every resource above exists.
            Active = this;
        }

        private readonly ShieldDomeSet _set = new ShieldDomeSet();
        private readonly ShieldSurface _surface = new ShieldSurface();
        private readonly ShieldEmitterLights _emitters = new ShieldEmitterLights();
        private readonly CommanderLoadout _loadout = new CommanderLoadout();
        /// <summary>
        /// Reused scratch list for ShieldDomeOf, cleared on every call.
        /// </summary>
        private readonly List<int> _activeModules = new List<int>(4);
        /// <summary>
        /// Fixed at GeneratorSlots entries, so that array uploads to the field block always have
        /// the same length, with unused slots zeroed.
        /// </summary>
        private readonly Vector4[] _fieldGens = new Vector4[ShieldLook.GeneratorSlots];
        private readonly float[] _fieldPool = new float[ShieldLook.GeneratorSlots];
        /// <summary>
        /// Identity with a march length of 2 is the state used when there is no field lobe.
        /// </summary>
        private Matrix4x4 _fieldMatrix = Matrix4x4.identity;
        private float _marchLength = 2f;
        /// <summary>
        /// Starts at -1, so the first Frame uploads whenever the set's version differs from it.
        /// </summary>
        private int _uploaded = -1;

        private static readonly int DomesId = Shader.PropertyToID("_ShieldDomes");
        private static readonly int OccludersId = Shader.PropertyToID("_ShieldOccluders");
        private static readonly int OccluderCountId = Shader.PropertyToID("_ShieldOccluderCount");
        private static readonly int GensId = Shader.PropertyToID("_ShieldGens");
        private static readonly int GenPoolId = Shader.PropertyToID("_ShieldGenPool");
        private static readonly int GenCountId = Shader.PropertyToID("_ShieldGenCount");
        private static readonly int BlendId = Shader.PropertyToID("_ShieldBlend");
        private static readonly int MarchLengthId = Shader.PropertyToID("_ShieldMarchLength");
        /// <summary>
        /// A huge bounds box used for every mesh and draw, because instance positions come from
        /// buffers, not the mesh, and culling must never drop them.
        /// </summary>
        private static readonly Bounds Everywhere = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f));

        public void Frame(float dt)
        {
            // Read on every frame, so a preference change takes effect without a restart; with no
            // preferences and no override, the tier falls back to "fast".
            string setting = _tierOverride ?? (Preferences.Active != null ? Preferences.Active.ShieldDomeTier : "fast");
            _set.High = setting == "high";
            // Entities come before hits, so a collapse applies to generators already registered in
            // this pass.
            ReadEntities();
            ReadHits();
            Vector2 focus = GroundFocus();
            _set.Update(dt, focus.x, focus.y);
            _surface.Update(Time.time, dt);
            // GPU buffers are rebuilt only when the set reports a new version; the draw itself
            // repeats on every frame.
            if (_set.Version != _uploaded)
            {
                Upload();
                _uploaded = _set.Version;
            }
            Draw();
        }

        public void Shutdown()
        {
            // Only the instance that is currently published clears Active, so a newer instance is
            // left in place.
            if (Active == this)
            {
                Active = null;
            }
            _set.Clear();
            _emitters.Shutdown();
            // Null-conditional, so Shutdown is harmless if Init never ran.
            _generators?.Release();
            _bubbles?.Release();
            if (_hemisphere != null) UnityEngine.Object.Destroy(_hemisphere);
            if (_box != null) UnityEngine.Object.Destroy(_box);
            if (_domeMaterial != null) UnityEngine.Object.Destroy(_domeMaterial);
            if (_fieldMaterial != null) UnityEngine.Object.Destroy(_fieldMaterial);
        }

        // --- segment test & impacts --------------------------------------------------

        /// <summary>A segment (render space) versus the union of every standing
        /// protector: where it first crosses a dome surface, else <c>false</c>.</summary>
        public bool StopAt(Vector3 from, Vector3 to, out Vector3 hit)
        {
            hit = to;
            // With no interceptors there is nothing to cross, and hit stays at the segment end.
            if (_set.Interceptors.Count == 0)
            {
                return false;
            }
            // X is negated on both ends because render-space x is the negated world X, and
            // DomeCrossing works in world coordinates.
            float t = ShieldDomeSet.DomeCrossing(
                _set.Interceptors, -from.x, from.y, from.z, -to.x, to.y, to.z);
            // A negative t means the segment crosses no dome.
            if (t < 0f)
            {
                return false;
            }
            // t is a fraction along the segment, so the lerp gives the render-space crossing
            // point.
            hit = Vector3.Lerp(from, to, t);
            return true;
        }

        /// <summary>Damage landed at a render-space point starts an impact wave there.</summary>
        public void MarkImpact(Vector3 point, float damage)
        {
            _surface.Impact(point, ShieldLook.ImpactStrength(damage));
        }

        // --- snapshot & hits ---------------------------------------------------------

        private void ReadEntities()
        {
            // The set and the emitters are both bracketed by BeginPass/EndPass; for the emitters,
            // any structure not set during the pass loses its light at EndPass.
            _set.BeginPass();
            _emitters.BeginPass();
            EntityTable entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref EntityRecord r = ref entities.Items[i];
                if (r.Kind == EntityKind.Structure)
                {
                    if (r.Type == ShieldGenerator || r.Type == AdvancedShieldGenerator)
                    {
                        // The dome is centred on the footprint's centre cell, not on the record's
                        // anchor cell.
                        TypeTables.FootprintCenterCell(
                            r.Type, (int)r.X, (int)r.Y, (int)r.Rot, out float cx, out float cy);
                        EntityState state = r.Raw;
                        // A missing state reads as an empty pool and machine level 1.
                        float pool = state != null ? (float)state.shieldPool : 0f;
                        int level = state != null && state.machineLevel >= 1 ? (int)state.machineLevel : 1;
                        _set.SetGenerator(r.Id, cx, cy, Radius(r.Type, level), MaxPool(r.Type, level), pool);
                        // The emitter light is lit only while the pool is above zero; at zero, Set
                        // releases it.
                        _emitters.Set(r.Id, r.Type, (int)r.X, (int)r.Y, (int)r.Rot, pool > 0f);
                    }
                }
                else if (r.Kind == EntityKind.Unit)
                {
                    if (r.Type == AegisTank)
                    {
                        // An Aegis always has a dome, sized from the shared table rather than per
                        // unit.
                        SimTables.AegisShield dome = SimTables.AEGIS_SHIELD;
                        float pool = r.Raw != null ? (float)r.Raw.shieldPool : 0f;
                        _set.SetMobileDome(
                            r.Id, r.X, r.Y, pool, true, (float)dome.radiusTiles, (float)dome.pool);
                    }
                    else if (r.Type == CommanderTank)
                    {
                        // A commander projects a dome only through an active module that
                        // carries one; without it there is no dome at all.
                        float pool = r.Raw != null ? (float)r.Raw.shieldPool : 0f;
                        // A commander without a dome is still passed on, with hasDome false and
                        // radius and pool at 0.
                        bool hasDome = ShieldDomeOf(r.Raw?.contents, out float radius, out float maxPool);
                        _set.SetMobileDome(r.Id, r.X, r.Y, pool, hasDome, radius, maxPool);
                    }
                }
            }
            _set.EndPass();
            _emitters.EndPass();
        }

        /// <summary>The dome radius and pool of the first active, implemented module on this
        /// commander that carries a shield dome; false when none does. A module index that
        /// names no module is skipped.</summary>
        private bool ShieldDomeOf(string contents, out float radius, out float pool)
        {
            // The outputs are zeroed first, so every false return leaves radius and pool at 0.
            radius = 0f;
            pool = 0f;
            if (string.IsNullOrEmpty(contents))
            {
                return false;
            }
            // The shared loadout parser and module list are reused, so no allocation happens per
            // commander.
            _loadout.Parse(contents);
            _activeModules.Clear();
            _loadout.ActiveModules(_activeModules);
            SimTables.CommanderModules.CommanderModulesItem[] modules =
                SimTables.COMMANDER_MODULES.items;
            for (int i = 0; i < _activeModules.Count; i++)
            {
                int mid = _activeModules[i];
                // Out-of-range indices are skipped rather than thrown on.
                if (mid < 0 || mid >= modules.Length)
                {
                    continue;
                }
                SimTables.CommanderModules.CommanderModulesItem m = modules[mid];
                // A module must be implemented, flagged as carrying a dome, and have dome data
                // before it counts; the first such module in active order wins.
                if (!m.implemented || !m.hasShieldDome || m.shieldDome == null)
                {
                    continue;
                }
                radius = (float)m.shieldDome.radiusTiles;
                pool = (float)m.shieldDome.pool;
                return true;
            }
            return false;
        }

        /// <summary>A generator's dome radius in tiles at its machine level.</summary>
        public static float Radius(int type, int level)
        {
            // The advanced generator ignores its level.
            if (type == AdvancedShieldGenerator)
            {
                return 11f;
            }
            double[] bonus = SimTables.SHIELD_GENERATOR_LEVEL_RADIUS_BONUS_TILES.items;
            // A level outside the bonus table adds nothing, so the radius is 7 tiles; for example,
            // a table of 3 entries with level 5 gives 7.
            double extra = level >= 0 && level < bonus.Length ? bonus[level] : 0d;
            return (float)(7d + extra);
        }

        /// <summary>A generator's full shield pool at its machine level.</summary>
        public static float MaxPool(int type, int level)
        {
            if (type == AdvancedShieldGenerator)
            {
                return 10000f;
            }
            double[] multipliers = SimTables.SHIELD_GENERATOR_LEVEL_MULTIPLIER.items;
            // A level outside the multiplier table uses 1, giving the base 1500; a multiplier of 2
            // would give 3000.
            double multiplier = level >= 0 && level < multipliers.Length ? multipliers[level] : 1d;
            return (float)(1500d * multiplier);
        }

        /// <summary>
        /// Each hit starts an impact wave, and each message that carries collapses triggers one
        /// flash before its generators are collapsed.
        /// </summary>
        private void ReadHits()
        {
            GameEventQueue<ShieldHitsMessage> hits = GameEvents.ShieldHits;
            for (int i = 0; i < hits.Count; i++)
            {
                ref ShieldHitsMessage m = ref hits[i];
                // Hit and collapse lists may each be null on a message, so both are checked
                // separately.
                if (m.Hits != null)
                {
                    for (int j = 0; j < m.Hits.Count; j++)
                    {
                        ShieldHitEventMessage h = m.Hits[j];
                        // The hit sits `h.Height` above the ground. Render space: x is the
                        // negated world X.
                        Vector3 spot = new Vector3(-(float)h.X, (float)h.Height, (float)h.Y);
                        _surface.Impact(spot, ShieldLook.ImpactStrength(h.Damage));
                    }
                }
                if (m.Collapses != null && m.Collapses.Count > 0)
                {
                    _surface.TriggerFlash();
                    for (int j = 0; j < m.Collapses.Count; j++)
                    {
                        // Collapses from the same message are applied first, and then Sync runs
                        // once for the batch.
                        _set.Collapse((int)m.Collapses[j].Generator);
                    }
                    _set.Sync();
                }
            }
        }

        /// <summary>Where the camera's forward ray crosses Y=0, as world (X, Y) — the
        /// focus of the dome LOD. Zero without a camera; the camera's own ground position
        /// when it looks level.</summary>
        private static Vector2 GroundFocus()
        {
            Camera camera = World.Camera;
            if (camera == null)
            {
                return Vector2.zero;
            }
            // Camera position and forward are in render space, so the X of the result is negated
            // back to world X.
            Vector3 o = camera.transform.position;
            Vector3 d = camera.transform.forward;
            // A nearly level ray (|d.y| at most 1e-4) would divide by almost zero, so the camera's
            // own position is used instead.
            if (Mathf.Abs(d.y) > 1e-4f)
            {
                // Example: a camera at (10, 20, 5) looking straight down gives t = 20 and ground
                // point (10, 0, 5), which returns world (-10, 5).
                float t = -o.y / d.y;
                return new Vector2(-(o.x + d.x * t), o.z + d.z * t);
            }
            return new Vector2(-o.x, o.z);
        }

        // --- GPU upload & draw -------------------------------------------------------

        private void Upload()
        {
            // Each pool drops lobes whose effective size is 0.001 or less before filling its
            // buffer.
            _generators.Fill(_set.MeshLobes);
            _bubbles.Fill(_set.BubbleLobes);
            _generators.SetOccluders(_set.Occluders);
            // Passing null zeroes every bubble occluder slot and sets the count to 0.
            _bubbles.SetOccluders(null);

            List<ShieldDomeSet.Lobe> field = _set.FieldLobes;
            // Lobes beyond GeneratorSlots are left out of the field.
            _fieldCount = Mathf.Min(field.Count, ShieldLook.GeneratorSlots);
            float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
            float minZ = float.PositiveInfinity, maxZ = float.NegativeInfinity;
            // Starts at 1, so the box side is never under 2 + 4 = 6.
            float maxR = 1f;
            for (int i = 0; i < ShieldLook.GeneratorSlots; i++)
            {
                if (i < _fieldCount)
                {
                    ShieldDomeSet.Lobe lobe = field[i];
                    _fieldGens[i] = new Vector4(-lobe.X, 0f, lobe.Z, lobe.Effective);
                    _fieldPool[i] = Mathf.Clamp01(lobe.Pool);
                    // Reach keeps at least a fifth of the radius while a lobe is dying, plus the
                    // blend width; for example, radius 7 with Alive 0.1 gives 7 × 0.2 + 2.4 = 3.8.
                    float reach = lobe.Radius * Mathf.Max(lobe.Alive, 0.2f) + ShieldLook.Blend;
                    minX = Mathf.Min(minX, lobe.X - reach);
                    maxX = Mathf.Max(maxX, lobe.X + reach);
                    minZ = Mathf.Min(minZ, lobe.Z - reach);
                    maxZ = Mathf.Max(maxZ, lobe.Z + reach);
                    maxR = Mathf.Max(maxR, reach);
                }
                else
                {
                    _fieldGens[i] = Vector4.zero;
                    _fieldPool[i] = 0f;
                }
            }
            // minX stays infinite only when there are no field lobes.
            if (float.IsInfinity(minX))
            {
                _fieldMatrix = Matrix4x4.identity;
                _marchLength = 2f;
            }
            else
            {
                // Example: one lobe at X 10, Z 0 with radius 7 and Alive 1 has reach 9.4, a span
                // of 18.8 on both axes and 2 × maxR = 18.8, so the side is 22.8, the centre is
                // (-10, 0, 0) and the march length is 41.04.
                float side = Mathf.Max(Mathf.Max(maxX - minX, maxZ - minZ), maxR * 2f) + 4f;
                Vector3 centre = new Vector3(-(minX + maxX) / 2f, 0f, (minZ + maxZ) / 2f);
                // The box is a unit cube, so it is scaled evenly by the side and its centre sits
                // on y = 0.
                _fieldMatrix = Matrix4x4.TRS(centre, Quaternion.identity, new Vector3(side, side, side));
                _marchLength = side * 1.8f;
            }
            _fieldBlock.SetVectorArray(GensId, _fieldGens);
            _fieldBlock.SetFloatArray(GenPoolId, _fieldPool);
            _fieldBlock.SetFloat(GenCountId, _fieldCount);
            _fieldBlock.SetFloat(BlendId, ShieldLook.Blend);
            _fieldBlock.SetFloat(MarchLengthId, _marchLength);
        }

        private void Draw()
        {
            bool field = _set.FieldVisible;
            // Nothing to draw means that shared globals are not uploaded on this frame either.
            if (_generators.Count == 0 && _bubbles.Count == 0 && !field)
            {
                return;
            }
            // The globals are uploaded before any draw, because the field and dome materials both
            // read them.
            _surface.Upload();

            Camera camera = World.Camera;
            if (field)
            {
                // The field: one box around every lobe, the raymarch inside.
                var fieldParams = new RenderParams(_fieldMaterial)
                {
                    camera = camera,
                    matProps = _fieldBlock,
                    receiveShadows = false,
                    shadowCastingMode = ShadowCastingMode.Off,
                    worldBounds = Everywhere,
                };
                Graphics.RenderMesh(fieldParams, _box, 0, _fieldMatrix);
                if (DrawAudit.Enabled)
                {
                    DrawAudit.Note(fieldParams, _box, 0, 1, "mesh", "shield field");
                }
            }
            // Both pools share the dome material and the hemisphere mesh; each pool supplies its
            // own buffer and occluders through its property block.
            _generators.Draw(_domeMaterial, _hemisphere, camera);
            _bubbles.Draw(_domeMaterial, _hemisphere, camera);
        }

        /// <summary>A unit hemisphere (pole up) for instanced domes.</summary>
        public static Mesh BuildHemisphere(int around, int up)
        {
            // The seam column is duplicated (around + 1 columns), and row 0 is the pole; at 40 ×
            // 20 that is 41 × 21 = 861 vertices.
            var vertices = new Vector3[(around + 1) * (up + 1)];
            int v = 0;
            for (int row = 0; row <= up; row++)
            {
                float polar = (float)row / up * Mathf.PI * 0.5f;
                for (int col = 0; col <= around; col++)
                {
                    float azimuth = (float)col / around * Mathf.PI * 2f;
                    // Row 0 has sin(polar) = 0, so all of its vertices sit at the pole (0, 1, 0);
                    // the last row lies on the y = 0 rim.
                    vertices[v++] = new Vector3(
                        -Mathf.Cos(azimuth) * Mathf.Sin(polar),
                        Mathf.Cos(polar),
                        Mathf.Sin(azimuth) * Mathf.Sin(polar));
                }
            }
            // Capacity for two triangles per quad; the pole row uses one, so at 40 × 20 there are
            // 40 + 19 × 40 × 2 = 1560 triangles.
            var indices = new List<int>(around * up * 6);
            for (int row = 0; row < up; row++)
            {
                for (int col = 0; col < around; col++)
                {
                    int topRight = row * (around + 1) + col + 1;
                    int topLeft = row * (around + 1) + col;
                    int bottomLeft = (row + 1) * (around + 1) + col;
                    int bottomRight = (row + 1) * (around + 1) + col + 1;
                    // The first row meets at the pole: one triangle per quad there.
                    if (row != 0)
                    {
                        indices.Add(topRight);
                        indices.Add(topLeft);
                        indices.Add(bottomRight);
                    }
                    indices.Add(topLeft);
                    indices.Add(bottomLeft);
                    indices.Add(bottomRight);
                }
            }
            var mesh = new Mesh { name = "ShieldHemisphere" };
            mesh.vertices = vertices;
            mesh.SetIndices(indices, MeshTopology.Triangles, 0, true, 0);
            // Set after SetIndices so that the computed bounds are replaced by the everywhere
            // bounds.
            mesh.bounds = Everywhere;
            return mesh;
        }

        private static Mesh BuildBox()
        {
            var mesh = new Mesh { name = "ShieldFieldBox" };
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 picks x, bit 1 picks y and bit 2 picks z, so corner 7 is (0.5, 0.5, 0.5).
                corners[i] = new Vector3(
                    (i & 1) == 0 ? -0.5f : 0.5f,
                    (i & 2) == 0 ? -0.5f : 0.5f,
                    (i & 4) == 0 ? -0.5f : 0.5f);
            }
            mesh.vertices = corners;
            // Two triangles per face: z = -0.5, z = +0.5, x = -0.5, x = +0.5, y = -0.5, y = +0.5.
            mesh.triangles = new[]
            {
                0, 2, 3, 0, 3, 1,
                4, 5, 7, 4, 7, 6,
                0, 4, 6, 0, 6, 2,
                1, 3, 7, 1, 7, 5,
                0, 1, 5, 0, 5, 4,
                2, 6, 7, 2, 7, 3,
            };
            mesh.bounds = Everywhere;
            return mesh;
        }

        /// <summary>A copy of the resource material, else a new one on the named shader,
        /// else on the plain unlit shader.</summary>
        private static Material Make(string resource, string shaderName)
        {
            // Looks for a resource named with "Mat" appended and copies it, so the shared asset is
            // never modified.
            Material template = Resources.Load<Material>(resource + "Mat");
            if (template != null)
            {
                return new Material(template) { name = shaderName };
            }
            Shader shader = Shader.Find(shaderName);
            if (shader == null)
            {
                Debug.LogError("Structures: shader " + shaderName + " not found");
                // Falls back to the URP Unlit shader after logging, so the system still runs
                // without the custom shader.
                shader = Shader.Find("Universal Render Pipeline/Unlit");
            }
            return new Material(shader) { name = shaderName };
        }

        /// <summary>One instanced draw of hemispheres: a structured buffer of
        /// (x, z, radius, pool) per dome plus the occluder spheres.</summary>
        private sealed class DomePool
        {
            private readonly string _label;
            private GraphicsBuffer _buffer;
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
            private readonly Vector4[] _occluders = new Vector4[ShieldLook.OccluderSlots];
            /// <summary>
            /// CPU staging for the buffer; it grows to the next power of two and never shrinks.
            /// </summary>
            private Vector4[] _data = new Vector4[8];

            public DomePool(string label)
            {
                _label = label;
            }

            public int Count { get; private set; }

            public void Fill(List<ShieldDomeSet.Lobe> lobes)
            {
                if (_data.Length < lobes.Count)
                {
                    // Example: 9 lobes with 8 slots grows the array to 16.
                    _data = new Vector4[Mathf.NextPowerOfTwo(lobes.Count)];
                }
                int count = 0;
                for (int i = 0; i < lobes.Count; i++)
                {
                    ShieldDomeSet.Lobe lobe = lobes[i];
                    float effective = lobe.Effective;
                    // Collapsed or nearly gone lobes take no instance, so Count can be smaller
                    // than the number of lobes.
                    if (effective <= 0.001f)
                    {
                        continue;
                    }
                    _data[count++] = new Vector4(-lobe.X, lobe.Z, effective, Mathf.Clamp01(lobe.Pool));
                }
                Count = count;
                // With nothing to draw, the buffer keeps stale data, which Draw never reads
                // because it checks Count.
                if (count == 0)
                {
                    return;
                }
                // Recreated only when too small, with room for at least 8 entries and rounded up
                // to a power of two; the new buffer is rebound to the block, because the old
                // binding would point at the released one.
                if (_buffer == null || _buffer.count < count)
                {
                    _buffer?.Release();
                    // The stride is 16 bytes, which holds one Vector4 (x, z, effective radius,
                    // pool) per dome.
                    _buffer = new GraphicsBuffer(
                        GraphicsBuffer.Target.Structured, Mathf.NextPowerOfTwo(Mathf.Max(count, 8)), 16);
                    _block.SetBuffer(DomesId, _buffer);
                }
                _buffer.SetData(_data, 0, 0, count);
            }

            public void SetOccluders(List<ShieldDomeSet.Lobe> lobes)
            {
                int count = 0;
                if (lobes != null)
                {
                    // At most OccluderSlots live occluders are kept, and any others are dropped.
                    for (int i = 0; i < lobes.Count && count < ShieldLook.OccluderSlots; i++)
                    {
                        float effective = lobes[i].Effective;
                        if (effective <= 0.001f)
                        {
                            continue;
                        }
                        _occluders[count++] = new Vector4(-lobes[i].X, lobes[i].Z, effective, 0f);
                    }
                }
                // The remaining slots are zeroed, so the full fixed-size array is always uploaded.
                for (int i = count; i < _occluders.Length; i++)
                {
                    _occluders[i] = Vector4.zero;
                }
                _block.SetVectorArray(OccludersId, _occluders);
                _block.SetFloat(OccluderCountId, count);
            }

            public void Draw(Material material, Mesh mesh, Camera camera)
            {
                if (Count == 0)
                {
                    return;
                }
                var renderParams = new RenderParams(material)
                {
                    camera = camera,
                    matProps = _block,
                    receiveShadows = false,
                    shadowCastingMode = ShadowCastingMode.Off,
                    worldBounds = Everywhere,
                };
                // One call draws Count instances of the mesh with this pool's property block.
                Graphics.RenderMeshPrimitives(renderParams, mesh, 0, Count);
                if (DrawAudit.Enabled)
                {
                    DrawAudit.Note(renderParams, mesh, 0, Count, "primitives", _label);
                }
            }

            public void Release()
            {
                _buffer?.Release();
                // Clearing the buffer and Count lets a later Fill recreate the buffer, and makes
                // Draw do nothing until then.
                _buffer = null;
                Count = 0;
            }
        }
    }
}
