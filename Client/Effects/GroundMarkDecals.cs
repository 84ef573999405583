using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Perimeter.Client.Structures;
using UnityEngine;

namespace Perimeter.Client.Effects;

/// <summary>Persistent decals on standing structures, projected from a mark's rectangle (MarkProjection)
/// and drawn by GroundMarksMaterial with _MARK_DECAL - one append-only GraphicsBuffer per eligible kind
/// rather than one per structure.</summary>
public sealed class GroundMarkDecals
{
    // Raised just off the surface it is projected on so it wins the depth test against that surface.
    public const float Lift = 0.015f;
    /// <summary>Smallest Y of a face's triangle normal that still counts as floor rather than wall.</summary>
    public const float MinNormalY = 0.5f;
    /// <summary>Per-kind append-only capacity in vertices.</summary>
    public const int VertexCapacity = 24000;
    /// <summary>
    /// Counts every structure that had a built shape, even when nothing of the rectangle lands on
    /// it. Only BeginFrame resets both budgets.
    /// </summary>
    public const int MaxProjectionsPerFrame = 4;
    /// <summary>Shared appended-vertex budget per frame, counted in vertices actually appended after
    /// MinNormalY trimming.</summary>
    public const int MaxVerticesPerFrame = 8000;
    /// <summary>A vertex with this Birth has already faded, so it marks a slot as empty.</summary>
    private const float FarPast = -1e9f;

    private sealed class Buffer
    {
        public MarkKind Kind;
        public DecalVertex[] Verts;
        public GraphicsBuffer Gpu;
        public Material Material;
        public MaterialPropertyBlock Props;
        /// <summary>The next vertex index Append writes to, wrapping to 0 instead of splitting a command
        /// at the top of the array.</summary>
        public int Cursor;
        /// <summary>High-water mark of vertices ever stamped, drawn rather than VertexCapacity.</summary>
        public int Used;
        /// <summary>(start, count, ownerStructure) stamp ranges; RemoveStructure walks the list
        /// and clears any range whose owner matches.</summary>
        public readonly List<(int Start, int Count, int Owner)> Ranges = new();
        /// <summary>
        /// Inclusive dirty span, empty while DirtyMax is negative.
        /// </summary>
        public int DirtyMin = int.MaxValue;
        public int DirtyMax = -1;
        public float LastBirth = float.NegativeInfinity;
    }

    /// <summary>One GraphicsBuffer, material, and MaterialPropertyBlock per eligible kind, so the shader
    /// needs no per-vertex kind data.</summary>
    private readonly Buffer[] buffers = new Buffer[6];
    /// <summary>
    /// Built on first use for each mesh and submesh, and kept until Shutdown.
    /// </summary>
    private readonly Dictionary<(Mesh mesh, int submesh), TriangleGrid> grids = new();
    private readonly List<ShapePart> parts = new(32);
    private readonly List<int> found = new(256);
    private readonly List<Vector3> positions = new(1024);
    private readonly List<Vector2> uvs = new(1024);
    private readonly Vector3[] corners = new Vector3[8];
    private int projections;
    private int vertices;
    /// <summary>
    /// Static, so every instance shares the cap of 8 diagnostic lines.
    /// </summary>
    private static int logged;
    private static readonly int DecalsId = Shader.PropertyToID("_Decals");
    private static readonly int TexId = Shader.PropertyToID("_MarkTex");
    private static readonly int ClockId = Shader.PropertyToID("_MarkClock");

    public static bool Projects(MarkKind kind)
        => kind is MarkKind.Impact or MarkKind.Burn or MarkKind.Scorch;

    /// <summary>One texture and render queue per kind index.</summary>
    public void Init(Texture[] textures, int[] renderQueues)
    {
        for (int i = 0; i < buffers.Length; i++)
        {
            var kind = (MarkKind)i;
            if (!Projects(kind)) continue;
            var b = new Buffer { Kind = kind, Verts = new DecalVertex[VertexCapacity] };
            // Every slot starts faded, so slots below Used that were never written draw nothing.
            for (int j = 0; j < VertexCapacity; j++) { b.Verts[j].Birth = FarPast; }
            // The stride comes from DecalVertex's managed layout, which the shader's buffer
            // element must match.
            b.Gpu = new GraphicsBuffer(GraphicsBuffer.Target.Structured, VertexCapacity, Marshal.SizeOf<DecalVertex>());
            b.Gpu.SetData(b.Verts);
            b.Material = Fx.LoadMaterial("GroundMarksMaterial", "groundMarks:decal:" + kind);
            if (b.Material != null)
            {
                b.Material.EnableKeyword("_MARK_DECAL");
                // Drawn just after the kind's own ground marks.
                b.Material.renderQueue = renderQueues[i] + 1;
            }
            // Props exist even without a material; UploadAndDraw then still uploads and only skips
            // the draw.
            b.Props = new MaterialPropertyBlock();
            b.Props.SetTexture(TexId, textures[i]);
            buffers[i] = b;
        }
    }

    public void Shutdown()
    {
        foreach (var b in buffers)
        {
            if (b == null) continue;
            b.Gpu?.Release();
            b.Gpu = null;
            if (b.Material != null) { UnityEngine.Object.Destroy(b.Material); }
        }
        grids.Clear();
    }

    public void BeginFrame()
    {
        projections = 0;
        vertices = 0;
    }

    public void Clear()
    {
        foreach (var b in buffers)
        {
            if (b == null) continue;
            // Used is left as it is; with Ranges empty, UploadAndDraw skips this kind until the
            // next Append.
            for (int i = 0; i < b.Used; i++) { b.Verts[i].Birth = FarPast; }
            Touch(b, 0, b.Used);
            b.Ranges.Clear();
            b.Cursor = 0;
            b.LastBirth = float.NegativeInfinity;
        }
    }

    /// <summary>Casts the rectangle onto every standing structure it overlaps and appends what it hits.
    /// Returns true only when something was actually written.</summary>
    public bool Project(MarkKind kind, in ProjectionRect rect, float strength, float clock)
    {
        var b = buffers[(int)kind];
        if (b == null || projections >= MaxProjectionsPerFrame || vertices >= MaxVerticesPerFrame) return false;

        // Half the diagonal covers the rectangle at any yaw: Width 6 and Length 8 give a reach of
        // 5.
        float reach = Mathf.Sqrt(rect.Width * rect.Width + rect.Length * rect.Length) / 2f;
        float minX = rect.CentreX - reach, maxX = rect.CentreX + reach;
        float minZ = rect.CentreZ - reach, maxZ = rect.CentreZ + reach;
        bool any = false;

        EntityTable table = World.Entities;
        for (int i = 0; i < table.Count; i++)
        {
            ref EntityRecord e = ref table[i];
            if (e.Kind != EntityKind.Structure) continue;
            var rot = TypeInfo.FootprintRot(e.Type, e.Rot, e.BaseRot);
            TypeInfo.Footprint(e.Type, rot, out int sx, out int sy);
            var off = TypeInfo.CentreOffset(e.Type, rot);
            float cx = e.X + off.x + 0.5f, cz = e.Y + off.y + 0.5f;
            // The structure's footprint box against the rectangle's reach.
            if (cx + sx * 0.5f < minX || cx - sx * 0.5f > maxX || cz + sy * 0.5f < minZ || cz - sy * 0.5f > maxZ) continue;

            parts.Clear();
            // A structure with no built shape does not use up the projection budget.
            if (!StructureShapes.Collect(e.Id, parts))
            {
                if (logged < 8) { logged++; Debug.Log($"[marks] {kind} over structure {e.Id} (type {e.Type}): no built shape"); }
                continue;
            }
            projections++;
            // All parts of one structure are gathered together so they become a single range owned
            // by its id.
            positions.Clear(); uvs.Clear();
            for (int p = 0; p < parts.Count; p++) { ProjectPart(rect, parts[p], minX, maxX, minZ, maxZ); }
            if (positions.Count > 0)
            {
                if (logged < 8) { logged++; Debug.Log($"[marks] {kind} decal on structure {e.Id} (type {e.Type}): {positions.Count} vertices from {parts.Count} meshes"); }
                Append(b, e.Id, strength, clock);
                // The budget is checked only after appending, so one structure can overshoot it:
                // 7,900 plus 500 gives 8,400.
                vertices += positions.Count;
                any = true;
            }
            // Structures later in the table are not marked by this call.
            if (projections >= MaxProjectionsPerFrame || vertices >= MaxVerticesPerFrame) break;
        }
        return any;
    }

    private void ProjectPart(in ProjectionRect rect, in ShapePart part, float minX, float maxX, float minZ, float maxZ)
    {
        var mesh = part.Mesh;
        // Never index past the mesh's submeshes.
        if (part.Submesh >= mesh.subMeshCount) return;
        var M = part.Matrix;
        // A singular matrix has no inverse for the model-space grid query below.
        if (Mathf.Abs(M.determinant) < 1e-12f) return;
        var b = mesh.GetSubMesh(part.Submesh).bounds;
        var box = GeometryUtility.CalculateBounds(BoxCorners(b), M);
        // The rectangle's x runs against the box's x, so its extent is negated and swapped.
        if (-box.max.x > maxX || -box.min.x < minX || box.max.z < minZ || box.min.z > maxZ) return;

        if (!grids.TryGetValue((mesh, part.Submesh), out var grid))
        {
            grid = TriangleGrid.Build(mesh, part.Submesh);
            grids[(mesh, part.Submesh)] = grid;
        }
        // Query the grid in model space: the rectangle's corners, over the box's Y extent, mapped
        // back through the part's inverse matrix.
        var Minv = M.inverse;
        float lox = float.PositiveInfinity, loz = float.PositiveInfinity;
        float hix = float.NegativeInfinity, hiz = float.NegativeInfinity;
        for (int k = 0; k < 8; k++)
        {
            var p = Minv.MultiplyPoint3x4(new Vector3((k & 1) != 0 ? -minX : -maxX, (k & 2) != 0 ? box.max.y : box.min.y, (k & 4) != 0 ? maxZ : minZ));
            if (p.x < lox) { lox = p.x; }
            if (p.x > hix) { hix = p.x; }
            if (p.z < loz) { loz = p.z; }
            if (p.z > hiz) { hiz = p.z; }
        }
        found.Clear();
        grid.Query(lox, loz, hix, hiz, found);
        var verts = grid.Vertices;
        for (int t = 0; t < found.Count; t++)
        {
            // Grid vertices are laid out three per triangle.
            int v = found[t] * 3;
            MarkProjection.ProjectTriangle(rect, M.MultiplyPoint3x4(verts[v]), M.MultiplyPoint3x4(verts[v + 1]),
                M.MultiplyPoint3x4(verts[v + 2]), MinNormalY, Lift, positions, uvs);
        }
    }

    /// <summary>The 8 corners of a bounds, written into a reused array.</summary>
    private Vector3[] BoxCorners(Bounds b)
    {
        for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) != 0 ? b.max.x : b.min.x,
            (i & 2) != 0 ? b.max.y : b.min.y, (i & 4) != 0 ? b.max.z : b.min.z);
        return corners;
    }

    private void Append(Buffer b, int owner, float strength, float clock)
    {
        int n = positions.Count;
        // A stamp is written whole or not at all, so empty and oversized ones are dropped.
        if (n == 0 || n > VertexCapacity) return;
        // Wrapping keeps each range contiguous: with the cursor at 23,500, 800 vertices start at
        // 0, and slots 23,500 to 23,999 keep their older data.
        if (b.Cursor + n > VertexCapacity) b.Cursor = 0;
        int start = b.Cursor, end = start + n;
        // Forget every range this write overlaps.
        b.Ranges.RemoveAll(r => r.Start + r.Count > start && r.Start < end);
        for (int i = 0; i < n; i++) { b.Verts[start + i] = new DecalVertex { Pos = positions[i], Birth = clock, Uv = uvs[i], Strength = strength }; }
        b.Ranges.Add((start, n, owner));
        b.Cursor = end;
        if (end > b.Used) { b.Used = end; }
        // LastBirth only rises, until Clear.
        if (clock > b.LastBirth) { b.LastBirth = clock; }
        Touch(b, start, n);
    }

    private static void Touch(Buffer b, int start, int count)
    {
        if (count <= 0) return;
        if (start < b.DirtyMin) { b.DirtyMin = start; }
        if (start + count - 1 > b.DirtyMax) { b.DirtyMax = start + count - 1; }
    }

    /// <summary>Wipes every stamp this structure owns, by owner identity rather than geometric overlap.</summary>
    public void RemoveStructure(int id)
    {
        foreach (var b in buffers)
        {
            if (b == null || b.Ranges.Count == 0) continue;
            // Walks backwards so RemoveAt does not skip an entry.
            for (int i = b.Ranges.Count - 1; i >= 0; i--)
            {
                var r = b.Ranges[i];
                if (r.Owner != id) continue;
                // Wiping only marks the slots faded; the cursor and Used stay unchanged.
                for (int j = r.Start; j < r.Start + r.Count; j++) { b.Verts[j].Birth = FarPast; }
                Touch(b, r.Start, r.Count);
                b.Ranges.RemoveAt(i);
            }
        }
    }

    public void UploadAndDraw(Camera camera, float clock, MarkEnvelope[] envelopes)
    {
        foreach (var b in buffers)
        {
            if (b == null || b.Gpu == null) continue;
            if (b.DirtyMax >= 0)
            {
                // One SetData call sends everything from DirtyMin to DirtyMax, including the clean
                // slots between them.
                b.Gpu.SetData(b.Verts, b.DirtyMin, b.DirtyMin, b.DirtyMax - b.DirtyMin + 1);
                b.DirtyMin = int.MaxValue; b.DirtyMax = -1;
            }
            var envelope = envelopes[(int)b.Kind];
            // Upload comes first, so dirty slots reach the GPU even when nothing is drawn.
            if (camera == null || b.Material == null || b.Used == 0 || b.Ranges.Count == 0
                || clock - b.LastBirth > envelope.Hold + envelope.Fade) continue;
            b.Props.SetBuffer(DecalsId, b.Gpu);
            b.Props.SetVector(ClockId, new Vector4(clock, envelope.Hold, envelope.Fade, 0f));
            var rp = new RenderParams(b.Material)
            {
                camera = camera,
                worldBounds = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f)),
                matProps = b.Props,
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false
            };
            // Every append adds whole triangles and starts at 0 or at a previous end, so Used
            // stays a multiple of 3.
            Graphics.RenderPrimitives(rp, MeshTopology.Triangles, b.Used, 1);
            DrawAudit.Note(in rp, null, 0, 1, "procedural", "groundMarks:decal:" + b.Kind);
        }
    }

    /// <summary>Vertices still inside their fade.</summary>
    public int LiveVertices(MarkKind kind, float clock, MarkEnvelope envelope)
    {
        var b = buffers[(int)kind];
        if (b == null) return 0;
        int n = 0;
        for (int i = 0; i < b.Used; i++)
        {
            // FarPast slots never count.
            if (clock - b.Verts[i].Birth < envelope.Hold + envelope.Fade) n++;
        }
        return n;
    }
}
