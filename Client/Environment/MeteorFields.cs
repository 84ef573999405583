/*
 * Draws meteor impact sites. For each meteor id it cuts a crater into the terrain once, then
 * builds a game object under one persistent root. That object holds a crater ring, which reuses
 * one shared mesh, and an isotope pool mesh shaped to the terrain around it. Impacts come from the
 * per-frame event list and from a half-second poll of session state, and both go through Land.
 * Land either refreshes an existing field's pass stamp or creates the field. Poll advances the
 * pass counter, lands everything the state lists, then destroys fields still carrying an older
 * stamp. Init must run before Frame or Land, because it creates the root, both materials and the
 * ring mesh.
 */
using System;
using System.Collections.Generic;
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// Meteor craters in the terrain plus the glowing isotope pools: a
    /// crater-shaped ring blended over the terrain, and a pool that follows
    /// the terrain surface at the centre.
    ///
    /// Each field is one small game object parented under a single persistent
    /// <c>MeteorFields</c> object. Fields come from impact events and from the
    /// server state, which is polled; fields the state no longer holds are removed.
    /// </summary>
    public sealed class MeteorFields : IFrameSystem
    {
        public int Order => 115;
        public string Stage => "uploads";

        /// <summary>Live fields, observable.</summary>
        public int FieldCount => _fields.Count;

        /// <summary>
        /// Colours go through EnvironmentLighting.Lin before they reach the shader; radii are in
        /// world units.
        /// </summary>
        private const int IsotopeHex = 0xD94A3F;
        private const int CraterInnerHex = 0x1D1512;
        private const int CraterOuterHex = 0x29201B;
        private const float CraterInnerRadius = 0.62f;
        private const float CraterOuterRadius = 1.76f;
        private const float IsotopeRadius = 1.16f;
        private const int IsotopeRings = 5;
        private const int IsotopeSegments = 32;

        /// <summary>
        /// Terrain clearance for the rendered isotope body. Keep it large
        /// enough to stay above sub-centimetre camera-dependent interpolation
        /// jitter without lifting it into a floating mound.
        /// </summary>
        private const float IsotopeSurfaceLift = 0.025f;

        /// <summary>
        /// Clears the terrain for the crater's (and the pool's) depth writes.
        /// </summary>
        private const float GroupLift = 0.055f;

        /// <summary>
        /// Lifts the crater mesh off the terrain to stop coplanar
        /// z-fighting.
        /// </summary>
        private const float CraterLift = 0.23f;

        private const float PollSeconds = 0.5f;

        private readonly Dictionary<int, Field> _fields = new Dictionary<int, Field>();
        private readonly HashSet<int> _cratered = new HashSet<int>();
        private readonly List<int> _stale = new List<int>();
        /// <summary>
        /// One block is shared by every pool renderer and is rewritten for each renderer in Frame.
        /// </summary>
        private MaterialPropertyBlock _block;
        private Material _craterMaterial;
        private Material _poolMaterial;
        private Mesh _ring;
        private GameObject _root;
        private float _pollTimer;
        /// <summary>
        /// Poll increments this counter, and Land stamps it on fields, so any field not stamped
        /// during the latest poll is stale.
        /// </summary>
        private int _pass;

        public void Init()
        {
            _root = new GameObject("MeteorFields");
            UnityEngine.Object.DontDestroyOnLoad(_root);

            var shader = EnvironmentState.LoadShader("MeteorField");
            // The crater is queued one slot before the pool (3004 against 3005), so the pool draws
            // over the crater ring.
            _craterMaterial = new Material(shader)
            {
                name = "PerimeterMeteorCrater",
                renderQueue = 3004,
            };
            _craterMaterial.SetFloat("_Crater", 1f);
            _craterMaterial.SetVector("_CraterInner", EnvironmentLighting.Lin(CraterInnerHex));
            _craterMaterial.SetVector("_CraterOuter", EnvironmentLighting.Lin(CraterOuterHex));
            _craterMaterial.SetVector(
                "_CraterRadii",
                new Vector4(CraterInnerRadius, CraterOuterRadius, 0f, 0f)
            );

            _poolMaterial = new Material(shader)
            {
                name = "PerimeterIsotopePool",
                renderQueue = 3005,
            };
            _poolMaterial.SetFloat("_Crater", 0f);
            _poolMaterial.SetVector("_Color", EnvironmentLighting.Lin(IsotopeHex));

            _block = new MaterialPropertyBlock();
            // The crater ring's segment count is taken from IsotopeSegments, so ring and pool
            // share an angular resolution.
            _ring = FlatRing(CraterInnerRadius, CraterOuterRadius, segments: IsotopeSegments);

            // Poll on the first frame.
            _pollTimer = 0f;
        }

        public void Frame(float dt)
        {
            var impacts = GameEvents.MeteorImpacts;
            for (int i = 0; i < impacts.Count; i++)
            {
                ref var msg = ref impacts[i];
                // Ids and coordinates are cast to int, so X and Y pick a terrain cell, not an
                // exact point.
                Land((int)msg.MeteorId, (int)msg.X, (int)msg.Y);
            }

            _pollTimer -= dt;
            if (_pollTimer <= 0f)
            {
                _pollTimer = PollSeconds;
                Poll();
            }

            // Each pool breathes a little, out of phase with its neighbours: a
            // field of identical pools oscillating together reads as scripted.
            foreach (var field in _fields.Values)
            {
                field.Age += dt;
                // Scale swings between 0.965 and 1.035 on X and Z only, with a period of about 2.5
                // seconds. The pool's vertex heights are untouched.
                float scale = 1f + Mathf.Sin(field.Age * 2.5f) * 0.035f;
                field.Pool.localScale = new Vector3(scale, 1f, scale);
                // Opacity runs from 0.54 to 0.74. The phase comes from each field's own Age, which
                // starts at zero when the field is created.
                _block.SetFloat("_Opacity", 0.54f + (Mathf.Sin(field.Age * 3.0f) + 1f) * 0.10f);
                // The block is set just before this call, so each renderer is given the opacity
                // computed for its own field.
                field.PoolRenderer.SetPropertyBlock(_block);
            }
        }

        public void Shutdown()
        {
            foreach (var field in _fields.Values)
            {
                // Pool meshes are created at runtime and are not freed with their game objects, so
                // each one is destroyed here. Destroying the root below removes the field objects
                // themselves.
                UnityEngine.Object.Destroy(field.PoolMesh);
            }
            _fields.Clear();
            _cratered.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_craterMaterial != null) UnityEngine.Object.Destroy(_craterMaterial);
            if (_poolMaterial != null) UnityEngine.Object.Destroy(_poolMaterial);
            if (_ring != null) UnityEngine.Object.Destroy(_ring);
        }

        private void Poll()
        {
            var state = GameSession.Current?.State;
            // With no state the pass does not advance, so existing fields survive until a poll
            // that does see state.
            if (state?.meteorFields == null) return;

            _pass++;
            foreach (System.Collections.DictionaryEntry entry in state.meteorFields.items)
            {
                // Entries with a non-integer key or an unexpected value are skipped. A field they
                // would have refreshed therefore goes stale and is removed below.
                if (entry.Value is not MeteorFieldState meteor) continue;
                if (!int.TryParse(
                        entry.Key as string,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out int id))
                {
                    continue;
                }
                Land(id, (int)meteor.x, (int)meteor.y);
            }

            _stale.Clear();
            foreach (var kvp in _fields)
            {
                // A field landed from an impact event since the last poll carries the old pass
                // number. It is removed now unless the state also lists it.
                if (kvp.Value.Pass != _pass) _stale.Add(kvp.Key);
            }
            foreach (int id in _stale)
            {
                var field = _fields[id];
                UnityEngine.Object.Destroy(field.PoolMesh);
                UnityEngine.Object.Destroy(field.Root);
                // The id stays in _cratered, so if the same meteor lands again later its field is
                // rebuilt but the terrain is not deformed a second time.
                _fields.Remove(id);
            }
        }

        /// <summary>
        /// A confirmed impact: cut the crater into the terrain (once per
        /// meteor, however many snapshots repeat it) and mark the spot.
        /// </summary>
        public void Land(int id, int x, int y)
        {
            // The id is recorded even when no terrain system is active. In that case this meteor's
            // crater is never cut, even after terrain appears.
            if (_cratered.Add(id))
            {
                TerrainSystem.Active?.DeformCrater(x, y, radius: 1.75f, depth: 0.34f);
            }

            if (_fields.TryGetValue(id, out var existing))
            {
                existing.Pass = _pass;
                return;
            }

            var terrain = EnvironmentState.Field;
            // Without a terrain field the surface falls back to GroupLift alone.
            float surface = terrain != null ? terrain.CellHeight(x, y) + GroupLift : GroupLift;
            // Cell coordinates map to the cell centre; cell (3, 7) becomes (3.5, 7.5).
            float cx = x + 0.5f;
            float cz = y + 0.5f;

            var root = new GameObject($"MeteorField {id}");
            root.transform.SetParent(_root.transform, false);
            root.transform.position = Coords.WorldToUnity(cx, surface, cz);

            var craterObject = new GameObject("Crater");
            craterObject.transform.SetParent(root.transform, false);
            // The ring sits CraterLift above the root, and the root is already GroupLift above the
            // cell height, so the ring ends up 0.285 above the cell.
            craterObject.transform.localPosition = new Vector3(0f, CraterLift, 0f);
            craterObject.AddComponent<MeshFilter>().sharedMesh = _ring;
            Configure(craterObject.AddComponent<MeshRenderer>(), _craterMaterial);

            // The pool mesh is unique to this field, because its vertices sample the terrain
            // around this spot. It is kept on the Field record so it can be destroyed later.
            var mesh = IsotopeMesh(terrain, cx, cz, surface);
            var poolObject = new GameObject("Pool");
            poolObject.transform.SetParent(root.transform, false);
            poolObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var poolRenderer = poolObject.AddComponent<MeshRenderer>();
            Configure(poolRenderer, _poolMaterial);

            // Age is left at zero, so a new pool begins its breathing cycle from its own start.
            _fields[id] = new Field
            {
                Root = root,
                Pool = poolObject.transform,
                PoolMesh = mesh,
                PoolRenderer = poolRenderer,
                Pass = _pass,
            };
        }

        /// <summary>
        /// Crater and pool renderers get identical settings, with shadows and probes off; only the
        /// material differs.
        /// </summary>
        private static void Configure(MeshRenderer renderer, Material material)
        {
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// The five-ring concentric disc of isotope, conformed to the
        /// terrain: every vertex sits just above the surface beneath it.
        /// </summary>
        private static Mesh IsotopeMesh(TerrainField terrain, float cx, float cz, float baseY)
        {
            // With no terrain every sample is 0, so each vertex sits at -GroupLift + 0.025
            // locally. The root stands at GroupLift, so that puts the vertex at world Y 0.025.
            float Height(float wx, float wz) =>
                terrain == null ? 0f : terrain.SurfaceHeight(wx, wz);

            // There are 5 × 32 ring vertices plus one centre vertex, 161 in all. Ring r, segment i
            // lives at index 1 + (r − 1) × 32 + i; for example ring 2, segment 0 is index 33.
            var vertices = new Vector3[(IsotopeRings * IsotopeSegments) + 1];
            // The pool's local Z axis is world north. Terrain X maps to
            // render X with opposite sign, so the east offset is mirrored.
            vertices[0] = new Vector3(
                0f,
                Height(cx, cz) - baseY + IsotopeSurfaceLift,
                0f);
            for (int ring = 1; ring <= IsotopeRings; ring++)
                    {
                        // The five rings are evenly spaced: radii 0.232, 0.464, 0.696, 0.928 and
                        // 1.16.
                        float radius = IsotopeRadius * ring / IsotopeRings;
                        for (int i = 0; i < IsotopeSegments; i++)
                        {
                            float angle = (i / (float)IsotopeSegments) * Mathf.PI * 2f;
                            float eastOffset = Mathf.Cos(angle) * radius;
                            float northOffset = Mathf.Sin(angle) * radius;
                            vertices[1 + (ring - 1) * IsotopeSegments + i] = new Vector3(
                                -eastOffset,
                                Height(cx + eastOffset, cz + northOffset) - baseY + IsotopeSurfaceLift,
                                northOffset);
                        }
                    }

            // The capacity is an upper bound; the actual index count is 32 × 3 for the fan plus 4
            // × 32 × 6 for the bands, 864 in all.
            var triangles = new List<int>(IsotopeRings * IsotopeSegments * 6);
            // A triangle fan joins the centre to ring 1. The modulo wraps the last triangle back
            // to index 1, closing the disc.
            for (int i = 0; i < IsotopeSegments; i++)
            {
                triangles.Add(0);
                triangles.Add(1 + i);
                triangles.Add(1 + ((i + 1) % IsotopeSegments));
            }
            for (int ring = 2; ring <= IsotopeRings; ring++)
            {
                // Each band joins one ring to the next; for ring 2, inner starts at index 1 and
                // outer at index 33.
                int inner = 1 + ((ring - 2) * IsotopeSegments);
                int outer = 1 + ((ring - 1) * IsotopeSegments);
                for (int i = 0; i < IsotopeSegments; i++)
                {
                    // Two triangles per segment fill the quad between the two rings, with the same
                    // winding as the centre fan.
                    int next = (i + 1) % IsotopeSegments;
                    triangles.Add(inner + i);
                    triangles.Add(outer + i);
                    triangles.Add(inner + next);
                    triangles.Add(inner + next);
                    triangles.Add(outer + i);
                    triangles.Add(outer + next);
                }
            }

            var mesh = new Mesh { name = "PerimeterIsotopePool" };
            mesh.SetVertices(vertices);
            // The final true makes Unity compute the mesh bounds from these vertices.
            mesh.SetTriangles(triangles, 0, true);
            return mesh;
        }

        /// <summary>One flat ring at local Y = 0; radii in world units.</summary>
        private static Mesh FlatRing(float inner, float outer, int segments)
        {
            // The loop below runs to segments inclusive, giving 33 vertex pairs for 32 segments.
            // The seam vertex is duplicated at 2π, so no modulo wrap is needed.
            var vertices = new Vector3[(segments + 1) * 2];
            var indices = new int[segments * 6];
            for (int i = 0; i <= segments; i++)
            {
                float angle = (i / (float)segments) * Mathf.PI * 2f;
                var radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Even indices hold the inner edge and odd indices the outer edge at the same
                // angle.
                vertices[i * 2] = radial * inner;
                vertices[(i * 2) + 1] = radial * outer;
            }
            for (int i = 0; i < segments; i++)
            {
                int a = i * 2;
                // Segment i uses inner/outer pair a, a+1 and the next pair a+2, a+3 as two
                // triangles.
                indices[i * 6] = a;
                indices[(i * 6) + 1] = a + 1;
                indices[(i * 6) + 2] = a + 2;
                indices[(i * 6) + 3] = a + 2;
                indices[(i * 6) + 4] = a + 1;
                indices[(i * 6) + 5] = a + 3;
            }

            var mesh = new Mesh { name = "PerimeterMeteorCraterRing" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0, true);
            return mesh;
        }

        /// <summary>
        /// This is the per-meteor record. Root owns the crater and pool objects, PoolMesh must be
        /// destroyed separately, Age drives the animation, and Pass is the last poll that confirmed
        /// the field.
        /// </summary>
        private sealed class Field
        {
            public GameObject Root;
            public Transform Pool;
            public Mesh PoolMesh;
            public MeshRenderer PoolRenderer;
            public float Age;
            public int Pass;
        }
    }
}
