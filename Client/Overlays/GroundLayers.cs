using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// A coloured band laid on the ground, rebuilt between Begin and End:
    /// rings around a centre (solid, or dashed when not filled) and straight
    /// spans between two points, cut into flat quads no longer than
    /// <see cref="BandRules.SpanArc"/> so they follow the relief. World (sim)
    /// coordinates, lifted FloatY above the surface.
    /// </summary>
    public sealed class GroundBand
    {
        readonly MeshBatch _batch;
        readonly float _floatY;
        readonly int _maxVertices;
        Color _color;

        public GroundBand(string name, Color color, float floatY, int maxVertices, int queue)
        {
            _batch = new MeshBatch(name, OverlayDraw.Vertex(name, queue, true, CullMode.Off, true, 0f, false, false), MeshTopology.Triangles);
            _color = color;
            _floatY = floatY;
            _maxVertices = maxVertices;
        }

        public bool Visible
        {
            get => _batch.Visible;
            set => _batch.Visible = value;
        }

        /// <summary>The colour of what is added after this call.</summary>
        public void SetColor(Color color) => _color = color;

        public void Begin() => _batch.Begin();
        public void End() => _batch.End();

        Vector3 At(float x, float z) => OverlayDraw.W(x, OverlayDraw.Surface(x, z) + _floatY, z);

        /// <summary>A ring of <see cref="BandRules.Width"/> centred on <paramref name="radius"/>,
        /// solid when filled and dashed otherwise; skipped whole when its cost would pass the
        /// vertex budget.</summary>
        public void Ring(float x, float z, float radius, bool filled)
        {
            bool dashed = !filled;
            int cost = BandRules.RingVertexCost(radius, dashed);
            if (cost == 0 || _batch.VertexCount + cost > _maxVertices) return;
            int dashes = BandRules.RingDashes(radius, dashed);
            float step = 2f * Mathf.PI / dashes;
            float sweep = dashed ? step * BandRules.DashDuty : step;
            int spans = Mathf.Max(1, Mathf.CeilToInt(sweep * radius / BandRules.SpanArc));
            float inner = Mathf.Max(0f, radius - BandRules.Width * 0.5f), outer = radius + BandRules.Width * 0.5f;
            for (int d = 0; d < dashes; d++)
                for (int s = 0; s < spans; s++)
                {
                    float a0 = d * step + sweep * s / spans, a1 = d * step + sweep * (s + 1) / spans;
                    float c0 = Mathf.Cos(a0), s0 = Mathf.Sin(a0), c1 = Mathf.Cos(a1), s1 = Mathf.Sin(a1);
                    _batch.Quad(At(x + c0 * inner, z + s0 * inner), At(x + c0 * outer, z + s0 * outer),
                        At(x + c1 * outer, z + s1 * outer), At(x + c1 * inner, z + s1 * inner), _color);
                }
        }

        /// <summary>A solid straight band from (x0, z0) to (x1, z1).</summary>
        public void Span(float x0, float z0, float x1, float z1)
        {
            float dx = x1 - x0, dz = z1 - z0;
            float length = Mathf.Sqrt(dx * dx + dz * dz);
            if (length <= 0f) return;
            int spans = Mathf.Max(1, Mathf.CeilToInt(length / BandRules.SpanArc));
            if (_batch.VertexCount + spans * 6 > _maxVertices) return;
            // The half-width across the span.
            float px = -dz / length * BandRules.Width * 0.5f, pz = dx / length * BandRules.Width * 0.5f;
            for (int s = 0; s < spans; s++)
            {
                float ax = x0 + dx * s / spans, az = z0 + dz * s / spans;
                float bx = x0 + dx * (s + 1) / spans, bz = z0 + dz * (s + 1) / spans;
                _batch.Quad(At(ax + px, az + pz), At(bx + px, bz + pz), At(bx - px, bz - pz), At(ax - px, az - pz), _color);
            }
        }

        public int Submit() => _batch.Submit();

        public void Release() => _batch.Release();
    }

    /// <summary>
    /// A colour per map cell, painted over the terrain: the caller writes
    /// Cells (row-major, y * Size + x) and calls Apply; Submit draws the
    /// shared ground lattice, lifted by the layer's lift, with the cells as
    /// its texture. Cells are null while no map is loaded.
    /// </summary>
    public sealed class GroundOverlayLayer
    {
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int UseTexId = Shader.PropertyToID("_UseTex");

        readonly string _name;
        readonly float _lift;
        Material _material;
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        MapInfo _map;
        Texture2D _texture;
        Color32[] _cells;
        int _size;

        public bool Visible;
        /// <summary>Multiplies every cell's alpha.</summary>
        public float Opacity = 1f;

        public GroundOverlayLayer(string name, float lift, int queue)
        {
            _name = name;
            _lift = lift;
            _material = OverlayDraw.Mark(name, queue, true);
        }

        public Color32[] Cells { get { Ensure(); return _cells; } }
        public int Size { get { Ensure(); return _size; } }

        /// <summary>A grid the size of the loaded map, made anew (blank) when the map changes.</summary>
        void Ensure()
        {
            MapInfo map = World.Map;
            if (ReferenceEquals(map, _map)) return;
            _map = map;
            OverlayDraw.Destroy(_texture);
            _texture = null;
            _cells = null;
            _size = 0;
            if (map == null || map.Size <= 0) return;
            _size = map.Size;
            _cells = new Color32[_size * _size];
            _texture = new Texture2D(_size, _size, TextureFormat.RGBA32, false)
            {
                name = _name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
        }

        /// <summary>Uploads the cells.</summary>
        public void Apply()
        {
            Ensure();
            if (_texture == null) return;
            _texture.SetPixels32(_cells);
            _texture.Apply(false);
        }

        public int Submit()
        {
            if (!Visible || _texture == null) return 0;
            Mesh lattice = GroundLattice.For(_map);
            if (lattice == null) return 0;
            _block.SetTexture(MainTexId, _texture);
            _block.SetFloat(UseTexId, 1f);
            _block.SetColor(OverlayDraw.ColorId, new Color(1f, 1f, 1f, Opacity));
            OverlayDraw.DrawMesh(lattice, 0, _material, Matrix4x4.Translate(new Vector3(0f, _lift, 0f)), _block, _name);
            return 1;
        }

        public void Release()
        {
            OverlayDraw.Destroy(_texture);
            OverlayDraw.Destroy(_material);
            _texture = null;
            _material = null;
            _cells = null;
            _map = null;
            _size = 0;
        }
    }

    /// <summary>
    /// The ground overlay layers' shared lattice: one vertex on the
    /// terrain surface at every cell corner of the map, UVs running 0 to 1
    /// across the map so texel (x, y) covers cell (x, y). Built for a map on
    /// first use and again when the map changes.
    /// </summary>
    public static class GroundLattice
    {
        static Mesh _mesh;
        static MapInfo _for;

        public static Mesh For(MapInfo map)
        {
            if (map == null || map.Size <= 0) return null;
            if (_mesh != null && ReferenceEquals(map, _for)) return _mesh;
            Release();
            _for = map;
            int size = map.Size, n = size + 1;
            var positions = new Vector3[n * n];
            var uvs = new Vector2[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    positions[y * n + x] = OverlayDraw.W(x, OverlayDraw.Surface(x, y), y);
                    uvs[y * n + x] = new Vector2((float)x / size, (float)y / size);
                }
            var triangles = new int[size * size * 6];
            int t = 0;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int a = y * n + x;
                    triangles[t++] = a; triangles[t++] = a + n; triangles[t++] = a + n + 1;
                    triangles[t++] = a; triangles[t++] = a + n + 1; triangles[t++] = a + 1;
                }
            _mesh = new Mesh { name = "OverlayGroundLattice", indexFormat = IndexFormat.UInt32 };
            _mesh.SetVertices(positions);
            _mesh.SetUVs(0, uvs);
            _mesh.SetTriangles(triangles, 0);
            return _mesh;
        }

        /// <summary>Drops the lattice; the next use builds it again.</summary>
        public static void Release()
        {
            OverlayDraw.Destroy(_mesh);
            _mesh = null;
            _for = null;
        }
    }
}
