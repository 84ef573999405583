using System.Collections.Generic;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// One shared mesh drawn instanced under one material: the marks added
    /// since the last Submit, each with its own matrix, colour and atlas
    /// rect. Submit draws them and empties the pool for the next frame.
    /// </summary>
    public sealed class MarkPool
    {
        /// <summary>The engine's cap on instances per instanced draw.</summary>
        const int Chunk = 1023;
        static readonly int ColorsId = Shader.PropertyToID("_Colors");
        static readonly int UvsId = Shader.PropertyToID("_Uvs");
        /// <summary>The whole texture: scale 1, offset 0.</summary>
        static readonly Vector4 WholeUv = new Vector4(1f, 1f, 0f, 0f);

        readonly string _name;
        readonly Mesh _mesh;
        Material _material;
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        readonly List<Matrix4x4> _matrices = new List<Matrix4x4>(64);
        readonly List<Vector4> _colors = new List<Vector4>(64);
        readonly List<Vector4> _uvs = new List<Vector4>(64);
        readonly Matrix4x4[] _chunkMatrices = new Matrix4x4[Chunk];
        readonly Vector4[] _chunkColors = new Vector4[Chunk];
        readonly Vector4[] _chunkUvs = new Vector4[Chunk];

        /// <summary>The mesh is shared and stays its owner's; the material is the pool's own.</summary>
        public MarkPool(string name, Mesh mesh, Material material)
        {
            _name = name;
            _mesh = mesh;
            _material = material;
        }

        /// <summary>Marks waiting for the next Submit.</summary>
        public int Count => _matrices.Count;

        public void Add(in Matrix4x4 matrix, Color color) => Add(in matrix, color, WholeUv);

        /// <summary><paramref name="uv"/> is the atlas rect as scale (xy) and offset (zw).</summary>
        public void Add(in Matrix4x4 matrix, Color color, Vector4 uv)
        {
            _matrices.Add(matrix);
            _colors.Add(color);
            _uvs.Add(uv);
        }

        /// <summary>Draws the marks in chunks of the instancing cap; returns the draws made.</summary>
        public int Submit(Camera camera)
        {
            int n = _matrices.Count;
            int calls = 0;
            if (n > 0 && _mesh != null && _material != null && camera != null)
            {
                var parms = new RenderParams(_material)
                {
                    camera = camera,
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = false,
                    worldBounds = OverlayDraw.Everywhere,
                    matProps = _block,
                };
                for (int start = 0; start < n; start += Chunk)
                {
                    int count = Mathf.Min(Chunk, n - start);
                    _matrices.CopyTo(start, _chunkMatrices, 0, count);
                    _colors.CopyTo(start, _chunkColors, 0, count);
                    _uvs.CopyTo(start, _chunkUvs, 0, count);
                    _block.SetVectorArray(ColorsId, _chunkColors);
                    _block.SetVectorArray(UvsId, _chunkUvs);
                    Graphics.RenderMeshInstanced(in parms, _mesh, 0, _chunkMatrices, count);
                    DrawAudit.Note(in parms, _mesh, 0, count, "instanced", _name);
                    calls++;
                }
            }
            Clear();
            return calls;
        }

        void Clear()
        {
            _matrices.Clear();
            _colors.Clear();
            _uvs.Clear();
        }

        public void Release()
        {
            Clear();
            OverlayDraw.Destroy(_material);
            _material = null;
        }
    }

    /// <summary>
    /// A mesh written between Begin and End - vertices with colours and
    /// UVs, then triangles or lines - and drawn as it stands on every
    /// Submit until the next Begin/End pair replaces it.
    /// </summary>
    public sealed class MeshBatch
    {
        readonly string _name;
        readonly MeshTopology _topology;
        Material _material;
        Mesh _mesh;
        readonly List<Vector3> _positions = new List<Vector3>(256);
        readonly List<Color> _colors = new List<Color>(256);
        readonly List<Vector2> _uvs = new List<Vector2>(256);
        readonly List<int> _indices = new List<int>(512);
        /// <summary>Indices in the mesh as the last End left it.</summary>
        int _drawn;

        /// <summary>Hidden batches keep their mesh and draw nothing.</summary>
        public bool Visible = true;

        public MeshBatch(string name, Material material, MeshTopology topology)
        {
            _name = name;
            _material = material;
            _topology = topology;
        }

        /// <summary>Vertices written since the last Begin.</summary>
        public int VertexCount => _positions.Count;

        public void Begin()
        {
            _positions.Clear();
            _colors.Clear();
            _uvs.Clear();
            _indices.Clear();
        }

        /// <summary>Adds a vertex and returns its index.</summary>
        public int Vertex(Vector3 p, Color c, Vector2 uv = default)
        {
            _positions.Add(p);
            _colors.Add(c);
            _uvs.Add(uv);
            return _positions.Count - 1;
        }

        public void Triangle(int a, int b, int c)
        {
            _indices.Add(a); _indices.Add(b); _indices.Add(c);
        }

        /// <summary>Four corners in order, one colour.</summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
        {
            int i = Vertex(a, color);
            Vertex(b, color);
            Vertex(c, color);
            Vertex(d, color);
            Triangle(i, i + 1, i + 2);
            Triangle(i, i + 2, i + 3);
        }

        /// <summary>One segment of a line batch.</summary>
        public void Line(Vector3 a, Vector3 b, Color color)
        {
            _indices.Add(Vertex(a, color));
            _indices.Add(Vertex(b, color));
        }

        /// <summary>Writes what was added since Begin into the mesh.</summary>
        public void End()
        {
            if (_mesh == null) _mesh = new Mesh { name = _name, indexFormat = IndexFormat.UInt32 };
            _mesh.Clear();
            _mesh.SetVertices(_positions);
            _mesh.SetColors(_colors);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetIndices(_indices, _topology, 0);
            _drawn = _indices.Count;
        }

        public int Submit()
        {
            if (!Visible || _drawn == 0) return 0;
            OverlayDraw.DrawMesh(_mesh, 0, _material, Matrix4x4.identity, null, _name);
            return 1;
        }

        public void Release()
        {
            OverlayDraw.Destroy(_mesh);
            OverlayDraw.Destroy(_material);
            _mesh = null;
            _material = null;
            _drawn = 0;
        }
    }

    /// <summary>
    /// Catalog models (or single meshes) drawn whole under one tinted
    /// material: every pool of a model at the model's root. The list
    /// stands until Clear; with Shells set each mesh is drawn as its
    /// outline shell.
    /// </summary>
    public sealed class ModelDraws
    {
        struct Draw
        {
            public Mesh Mesh;
            public int Submesh;
            public Matrix4x4 Matrix;
            public Color Tint;
        }

        readonly string _name;
        Material _material;
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        readonly List<Draw> _draws = new List<Draw>(64);
        /// <summary>Entities already listed since the last Clear, so one is never drawn twice.</summary>
        readonly HashSet<int> _entities = new HashSet<int>();

        /// <summary>Draw each mesh's outline shell (OutlineShells) in place of the mesh.</summary>
        public bool Shells;

        public ModelDraws(string name, Material material)
        {
            _name = name;
            _material = material;
        }

        /// <summary>Meshes listed.</summary>
        public int Count => _draws.Count;

        public void Clear()
        {
            _draws.Clear();
            _entities.Clear();
        }

        /// <summary>Every pool of the model at root; a null model adds nothing.</summary>
        public void Add(ModelEntry model, Matrix4x4 root, Color tint)
        {
            if (model == null) return;
            for (int i = 0; i < model.pools.Length; i++)
            {
                ModelPool pool = model.pools[i];
                if (pool.mesh == null) continue;
                _draws.Add(new Draw { Mesh = pool.mesh, Submesh = pool.submesh, Matrix = root * pool.restToModel, Tint = tint });
            }
        }

        /// <summary>A model by library key; an unknown key adds nothing.</summary>
        public void Add(string modelKey, Matrix4x4 root, Color tint)
        {
            if (ModelLibrary.TryGet(modelKey, out ModelEntry model)) Add(model, root, tint);
        }

        /// <summary>An entity's model, once per entity until the next Clear.</summary>
        public void AddEntity(int id, ModelEntry model, Matrix4x4 root, Color tint)
        {
            if (_entities.Add(id)) Add(model, root, tint);
        }

        public void AddMesh(Mesh mesh, in Matrix4x4 matrix, Color tint)
        {
            if (mesh != null) _draws.Add(new Draw { Mesh = mesh, Submesh = 0, Matrix = matrix, Tint = tint });
        }

        /// <summary>A structure model's root: the footprint centre, on the highest cell of the
        /// footprint, lifted by <paramref name="lift"/>, turned to the footprint rotation.</summary>
        public static Matrix4x4 StructureRoot(int type, int x, int y, int rot, float lift = 0f)
        {
            TypeTables.FootprintCenterCell(type, x, y, rot, out float cx, out float cy);
            TypeTables.FootprintRect(type, x, y, rot, out int x0, out int x1, out int y0, out int y1);
            float high = float.MinValue;
            for (int row = y0; row <= y1; row++)
                for (int col = x0; col <= x1; col++)
                    high = Mathf.Max(high, World.HeightAt(col, row));
            return Matrix4x4.TRS(Coords.ToUnity(cx, cy, high + lift), Coords.RotToUnity(rot), Vector3.one);
        }

        /// <summary>A mover's root: its position on the ground, turned to its yaw.</summary>
        public static Matrix4x4 MoverRoot(in EntityRecord rec)
        {
            Vector3 p = OverlayGeometry.MoverWorld(in rec);
            return Matrix4x4.TRS(Coords.WorldToUnity(p.x, p.y, p.z), Coords.YawToUnity(rec.Rot), Vector3.one);
        }

        public int Submit()
        {
            int calls = 0;
            for (int i = 0; i < _draws.Count; i++)
            {
                Draw d = _draws[i];
                int submesh = d.Submesh;
                Mesh mesh = Shells ? OutlineShells.For(d.Mesh, ref submesh) : d.Mesh;
                _block.SetColor(OverlayDraw.ColorId, d.Tint);
                OverlayDraw.DrawMesh(mesh, submesh, _material, in d.Matrix, _block, _name);
                calls++;
            }
            return calls;
        }

        public void Release()
        {
            Clear();
            OverlayDraw.Destroy(_material);
            _material = null;
        }
    }
}
