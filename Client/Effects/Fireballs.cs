/*
 * Keeps a fixed pool of rising plumes and draws each one as one shared sphere mesh. Spawn puts a
 * path and a ground point into a slot. Update ages every live ball and frees it once its age
 * passes the path's LifeSeconds. Draw samples each live ball's path at its age, then lifts and
 * scales the sphere from that sample and passes the sample's values to the shader. Draw renders
 * nothing until Init has built the mesh and loaded the material, and Shutdown destroys both.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// A small pool of rising fireball plumes, each drawn as a sphere whose lift, size and shape follow
    /// its <see cref="FireballPath"/>.
    /// </summary>
    public sealed class Fireballs
    {
        /// <summary>
        /// Only two balls can be alive at once, so a third Spawn replaces one of them.
        /// </summary>
        const int PoolSize = 2;

        Mesh sphere;
        Material material;
        readonly Ball[] balls = new Ball[PoolSize];
        readonly MaterialPropertyBlock props = new MaterialPropertyBlock();
        /// <summary>
        /// One running clock shared by every ball as shader time; Clear does not reset it.
        /// </summary>
        float elapsed;

        static readonly int TimeId = Shader.PropertyToID("_FbTime");
        static readonly int LifeId = Shader.PropertyToID("_FbLife");
        static readonly int TailId = Shader.PropertyToID("_FbTail");
        static readonly int CrownId = Shader.PropertyToID("_FbCrown");

        struct Ball
        {
            public bool Live;
            public FireballPath Path;
            public Vector3 Ground;
            public float Age;
        }

        public int Live
        {
            get
            {
                // Counts the live slots by scanning them on each call.
                int n = 0;
                for (int i = 0; i < balls.Length; i++) if (balls[i].Live) n++;
                return n;
            }
        }

        public void Init()
        {
            sphere = Icosphere(subdivisions: 4);
            material = Fx.LoadMaterial("FireballMaterial", "fireball");
        }

        public void Clear()
        {
            // Clear only drops the Live flags; the mesh and material stay loaded.
            for (int i = 0; i < PoolSize; i++) balls[i].Live = false;
        }

        public void Shutdown()
        {
            if (sphere != null) Object.Destroy(sphere);
            if (material != null) Object.Destroy(material);
        }

        /// <summary>
        /// Takes a free slot, or the oldest ball's when none is free.
        /// </summary>
        public void Spawn(Vector3 ground, in FireballPath path)
        {
            // The first dead slot wins at once; if every slot is live, the slot with the greatest
            // Age is kept. For example, with live ages 1.0 and 3.2, slot 1 is overwritten.
            int slot = 0;
            for (int i = 0; i < PoolSize; i++)
            {
                if (!balls[i].Live) { slot = i; break; }
                if (balls[i].Age > balls[slot].Age) slot = i;
            }
            balls[slot] = new Ball { Live = true, Path = path, Ground = ground, Age = 0f };
        }

        public void Update(float dt)
        {
            elapsed += dt;
            for (int i = 0; i < PoolSize; i++)
            {
                if (!balls[i].Live) continue;
                balls[i].Age += dt;
                // A ball dies only when Age is strictly past LifeSeconds, which matches Sample's
                // own cutoff, so a ball at exactly its life is still drawn.
                if (balls[i].Age > balls[i].Path.LifeSeconds) balls[i].Live = false;
            }
        }

        public void Draw(Camera camera)
        {
            if (camera == null || material == null || sphere == null) return;
            for (int i = 0; i < PoolSize; i++)
            {
                ref Ball ball = ref balls[i];
                if (!ball.Live || !ball.Path.Sample(ball.Age, out FireballSample s)) continue;

                // The floors keep every scale axis above zero. The height is radius × Stretch and
                // both horizontal axes are radius × Spread, so the cap flattens and widens the
                // ball.
                float radius = Mathf.Max(0.001f, s.Radius);
                float width = radius * Mathf.Max(0.001f, s.Spread);
                Matrix4x4 transform = Matrix4x4.TRS(ball.Ground + new Vector3(0f, s.Lift, 0f), Quaternion.identity,
                    new Vector3(width, radius * Mathf.Max(0.001f, s.Stretch), width));

                // One property block is reused for every ball, and its values are set just before
                // that ball's render call.
                props.SetFloat(TimeId, elapsed);
                props.SetFloat(LifeId, Mathf.Clamp01(s.Life));
                props.SetFloat(TailId, Mathf.Clamp01(s.Tail));
                props.SetFloat(CrownId, Mathf.Clamp01(s.Crown));

                RenderParams rp = new RenderParams(material)
                {
                    camera = camera,
                    matProps = props,
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = false,
                    worldBounds = new Bounds(transform.GetColumn(3), Vector3.one * (radius * 4f + 1f)),
                };
                Graphics.RenderMesh(in rp, sphere, 0, transform);
                DrawAudit.Note(in rp, sphere, 0, 1, "mesh", "fireball");
            }
        }

        /// <summary>
        /// A subdivided icosahedron, projected onto the unit sphere.
        /// </summary>
        static Mesh Icosphere(int subdivisions)
        {
            // The golden ratio; with ±1 and 0 it gives the twelve corners of a regular
            // icosahedron.
            const float t = 1.6180340f;
            var verts = new List<Vector3>
            {
                new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
                new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
                new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1),
            };
            // Normalising moves each corner onto the unit sphere, as the midpoints added later
            // are.
            for (int i = 0; i < verts.Count; i++) verts[i] = verts[i].normalized;

            var tris = new List<int>
            {
                0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11,
                1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9,
                4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1,
            };

            for (int s = 0; s < subdivisions; s++)
            {
                // The cache is rebuilt on each pass and keyed by the unordered edge. Two triangles
                // that share an edge then reuse one midpoint vertex instead of adding two.
                var cache = new Dictionary<long, int>();
                int Mid(int a, int b)
                {
                    // The smaller index goes in the high 32 bits. The uint cast stops a sign
                    // extension from changing the low half.
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (cache.TryGetValue(key, out int idx)) return idx;
                    verts.Add(((verts[a] + verts[b]) * 0.5f).normalized);
                    cache[key] = verts.Count - 1;
                    return verts.Count - 1;
                }
                var next = new List<int>(tris.Count * 4);
                for (int i = 0; i < tris.Count; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                    // Each triangle becomes four: one at each corner plus the centre one. After
                    // four passes there are 20·4⁴ = 5120 triangles and 10·4⁴ + 2 = 2562 vertices.
                    next.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
                }
                tris = next;
            }
            // Flip the winding of every triangle.
            for (int i = 0; i < tris.Count; i += 3) { int tmp = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = tmp; }

            var mesh = new Mesh { name = "FireballSphere" };
            mesh.SetVertices(verts);
            mesh.SetNormals(verts);     // on the unit sphere a vertex's normal is its position
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    /// <summary>
    /// One plume's course: a climb from one lift to another, growth from one radius to another, a stretch
    /// during the climb, and a cap that reshapes the ball towards the end of its life.
    /// </summary>
    public struct FireballPath
    {
        public float FromLift, ToLift;
        public float RiseSeconds;
        public float FromRadius, ToRadius;
        public float GrowSeconds;
        public float ToStretch;
        public float CapSeconds;
        public float CapStretch, CapSpread;
        public float LifeSeconds;

        // Exponents under one: the ball climbs and grows fastest at first.
        const float RiseEase = 0.75f, RadiusEase = 0.45f;

        // The cap begins this far into the climb.
        const float CapStartFraction = 0.8f;

        /// <summary>
        /// For Hq at age 2.0: rise = 0.909, grow = 1, and cap = (2.0 − 1.76)/1.3 = 0.185. That
        /// gives Lift ≈ 1.8 + 7.2·0.931 ≈ 8.50, Radius = 3, Stretch ≈ 1.455 + (0.68 − 1.455)·0.185
        /// ≈ 1.31, Spread ≈ 1.08 and Life ≈ 0.435.
        /// </summary>
        public bool Sample(float age, out FireballSample s)
        {
            s = default;
            // Past LifeSeconds the method returns false and leaves s at its default.
            if (age > LifeSeconds) return false;

            // A stage with a zero or negative duration counts as finished at once, which also
            // avoids dividing by zero.
            float rise = RiseSeconds <= 0f ? 1f : Mathf.Clamp01(age / RiseSeconds);
            float grow = GrowSeconds <= 0f ? 1f : Mathf.Clamp01(age / GrowSeconds);
            float capStart = RiseSeconds * CapStartFraction;
            // Before capStart the numerator is negative and clamps to 0, so the cap stays at 0
            // until 80% of the climb.
            float cap = CapSeconds <= 0f ? 1f : Mathf.Clamp01((age - capStart) / CapSeconds);
            float stretch = 1f + (ToStretch - 1f) * rise;

            s.Lift = FromLift + (ToLift - FromLift) * Mathf.Pow(rise, RiseEase);
            s.Radius = FromRadius + (ToRadius - FromRadius) * Mathf.Pow(grow, RadiusEase);
            s.Life = LifeSeconds <= 0f ? 1f : Mathf.Clamp01(age / LifeSeconds);
            // The stretch blends from its climb value towards CapStretch as the cap runs.
            s.Stretch = stretch + (CapStretch - stretch) * cap;
            s.Spread = 1f + (CapSpread - 1f) * cap;
            s.Tail = rise;
            s.Crown = cap;
            return true;
        }

        /// <summary>
        /// The cap ends at 1.76 + 1.3 = 3.06 s. Over the last 1.54 s before 4.6 s, Hq holds its
        /// final shape at lift 9 while Life runs on towards 1.
        /// </summary>
        public static readonly FireballPath Hq = new FireballPath
        {
            FromLift = 1.8f,
            ToLift = 9f,
            RiseSeconds = 2.2f,
            FromRadius = 1.2f,
            ToRadius = 3f,
            GrowSeconds = 1.5f,
            ToStretch = 1.5f,
            CapSeconds = 1.3f,
            CapStretch = 0.68f,
            CapSpread = 1.45f,
            LifeSeconds = 4.6f,
        };
    }
}
