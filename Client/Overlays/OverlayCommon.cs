using Perimeter.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Overlays
{
    // ---------------------------------------------------------------------
    //  Materials and drawing
    // ---------------------------------------------------------------------

    /// <summary>
    /// Runtime materials shared by the overlay layers, each cloned from one
    /// authored material, plus the common drawing helpers.
    /// </summary>
    public static class OverlayDraw
    {
        /// <summary>
        /// Property IDs are resolved once, not per material.
        /// </summary>
        static readonly int ZTestId = Shader.PropertyToID("_ZTest");
        static readonly int CullId = Shader.PropertyToID("_Cull");
        static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        static readonly int UseTexId = Shader.PropertyToID("_UseTex");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int UseVertexColorId = Shader.PropertyToID("_UseVertexColor");
        static readonly int InflateId = Shader.PropertyToID("_Inflate");
        static readonly int ShadeId = Shader.PropertyToID("_Shade");
        public static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>World bounds large enough that overlay draws are never culled.</summary>
        public static readonly Bounds Everywhere = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f));

        /// <summary>
        /// The authored assets load lazily. A failed load is retried on every call because the
        /// field stays null.
        /// </summary>
        static Material _markAsset;
        static Material _vertexAsset;

        /// <summary>Camera-facing textured/shaded marks.</summary>
        public static Material Mark(string name, int queue, bool depthTest, bool additive = false, bool atlas = false)
        {
            if (_markAsset == null) _markAsset = Resources.Load<Material>("PerimeterOverlays/OverlayMarkMat");
            // Without the authored material, a new one is made from the shader itself.
            var m = _markAsset != null ? new Material(_markAsset) : new Material(Shader.Find("Perimeter/OverlayMark"));
            m.name = name;
            m.enableInstancing = true;
            m.renderQueue = queue;
            // Always draws through terrain and units; LessEqual lets them hide the mark.
            m.SetFloat(ZTestId, depthTest ? (int)CompareFunction.LessEqual : (int)CompareFunction.Always);
            m.SetFloat(CullId, (int)CullMode.Off);
            m.SetFloat(DstBlendId, additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
            if (atlas)
            {
                var tex = Icons.Atlas;
                // With no atlas, _UseTex is 0 and the mark draws colour only.
                if (tex != null) m.SetTexture(MainTexId, tex);
                m.SetFloat(UseTexId, tex != null ? 1f : 0f);
            }
            else m.SetFloat(UseTexId, 0f);
            return m;
        }

        /// <summary>Baked Lambert geometry.</summary>
        public static Material Vertex(string name, int queue, bool depthTest, CullMode cull = CullMode.Off,
            bool vertexColor = true, float inflate = 0f, bool shade = false, bool additive = false)
        {
            if (_vertexAsset == null) _vertexAsset = Resources.Load<Material>("PerimeterOverlays/OverlayVertexMat");
            var m = _vertexAsset != null ? new Material(_vertexAsset) : new Material(Shader.Find("Perimeter/OverlayVertex"));
            m.name = name;
            m.renderQueue = queue;
            m.SetFloat(ZTestId, depthTest ? (int)CompareFunction.LessEqual : (int)CompareFunction.Always);
            m.SetFloat(CullId, (int)cull);
            m.SetFloat(DstBlendId, additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
            m.SetFloat(UseVertexColorId, vertexColor ? 1f : 0f);
            m.SetFloat(InflateId, inflate);
            m.SetFloat(ShadeId, shade ? 1f : 0f);
            // Starts white so a property block's _Color sets the tint.
            m.SetColor(ColorId, Color.white);
            return m;
        }

        /// <summary>0xRRGGBB to the linear colour.</summary>
        public static Color Hex(int rgb, float alpha = 1f)
        {
            // Bits above 24 are ignored. 0xFF8000 gives sRGB (1, 0.502, 0), which becomes about
            // (1, 0.216, 0) linear. Alpha is not linearised.
            var c = new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f).linear;
            c.a = alpha;
            return c;
        }

        public static Color WithAlpha(Color c, float alpha) { c.a = alpha; return c; }

        // The coordinate bridge: world (wx, wz) maps to Unity (-wx, wz).
        public static Vector3 W(float wx, float h, float wz) => new Vector3(-wx, h, wz);

        /// <summary>Surface height at a world column.</summary>
        public static float Surface(float wx, float wz) => GroundSurface.SurfaceHeight(wx, wz);

        /// <summary>Base ground height at (x, y).</summary>
        public static float Ground(float x, float y) => World.HeightAt(x, y);

        /// <summary>Facing quaternion for one of the world's four quantized rotations.</summary>
        public static Quaternion Facing(int rot)
        {
            // Any integer is folded into 0..3, so -1 becomes 3 and 5 becomes 1.
            rot = ((rot % 4) + 4) % 4;
            float dx = rot == 2 ? -1f : rot == 0 ? 1f : 0f;
            float dz = rot == 3 ? -1f : rot == 1 ? 1f : 0f;
            // After the x negation, 0 faces Unity -X, 1 faces +Z, 2 faces +X and 3 faces -Z.
            return Quaternion.LookRotation(new Vector3(-dx, 0f, dz), Vector3.up);
        }

        /// <summary>World units spanned by one screen pixel at the current view height.</summary>
        public static float WorldPerPixel => World.ViewHeight / Mathf.Max(1, Screen.height);

        /// <summary>Deferred destroy while playing, immediate destroy otherwise.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Object.Destroy is not allowed outside play mode, so DestroyImmediate is used there.
            if (Application.isPlaying) Object.Destroy(obj);
            else Object.DestroyImmediate(obj);
        }

        public static void DrawMesh(Mesh mesh, int submesh, Material material, in Matrix4x4 matrix, MaterialPropertyBlock block, string label)
        {
            // With no camera the draw is skipped silently.
            if (mesh == null || material == null || World.Camera == null) return;
            var parms = new RenderParams(material)
            {
                camera = World.Camera,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                worldBounds = Everywhere,
                matProps = block,
            };
            // Fixed huge bounds stop the overlay being culled when it lies outside the mesh's own
            // bounds.
            Graphics.RenderMesh(in parms, mesh, submesh, matrix);
            // Every draw is recorded as a single instance.
            DrawAudit.Note(in parms, mesh, submesh, 1, "mesh", label);
        }
    }

    // ---------------------------------------------------------------------
    //  Overlay geometry -- the sim's structure cell facts
    // ---------------------------------------------------------------------

    /// <summary>
    /// The shared geometry law for overlay layers: one implementation of
    /// ANCHOR + FOOTPRINT-CENTRE + QUANTIZED-ROTATION, and one cached
    /// model-height table.
    /// </summary>
    public static class OverlayGeometry
    {
        /// <summary>
        /// Empty until first use. Entries of -1 mark types whose height has not been looked up yet.
        /// </summary>
        static float[] _height = new float[0];

        public static int FootRot(in EntityRecord rec)
            => TypeTables.FootprintRotOf(rec.Type, rec.Rot, rec.BaseRot);

        public static Vector2Int Anchor(in EntityRecord rec)
            => new Vector2Int(Mathf.RoundToInt(rec.X), Mathf.RoundToInt(rec.Y));

        /// <summary>A structure's world XZ centre, Y zero.</summary>
        public static Vector3 StructureCentreWorld(in EntityRecord rec)
        {
            var a = Anchor(in rec);
            TypeTables.FootprintCenterCell(rec.Type, a.x, a.y, FootRot(in rec), out float cx, out float cz);
            // The half-cell offset is added to both axes. The result stays in sim coordinates
            // without the W negation, and X holds sim x while Z holds sim y.
            return new Vector3(cx + 0.5f, 0f, cz + 0.5f);
        }

        /// <summary>Centre overload for records not yet interned into an EntityRecord.</summary>
        public static Vector2 CentreWorld(int type, int x, int y, int rot)
        {
            TypeTables.FootprintCenterCell(type, x, y, rot, out float cx, out float cz);
            return new Vector2(cx + 0.5f, cz + 0.5f);
        }

        /// <summary>Footprint cell extent for a type at a quantized rotation.</summary>
        public static Vector2Int Footprint(int type, int rot)
        {
            TypeTables.StructureFootprint(type, rot, out int w, out int h);
            return new Vector2Int(w, h);
        }

        /// <summary>
        /// The visual height of a type from the catalog, cached per type. A
        /// missing entry or a non-positive height falls to 1.0f.
        /// </summary>
        public static float VisualHeight(int type)
        {
            if (type < 0) return 1f;
            if (type >= _height.Length)
            {
                // Sparse growth: a registry type id past the current length
                // must neither throw here nor read past the old table.
                int n = Mathf.Max(type + 1, 512);
                var g = new float[n];
                for (int i = 0; i < n; i++) g[i] = -1f;
                System.Array.Copy(_height, g, _height.Length);
                _height = g;
            }
            if (_height[type] < 0f)
            {
                var info = Catalog.Get(type);
                // Stored heights are always positive, so the -1 sentinel cannot collide with a
                // real value.
                _height[type] = info != null && info.height > 0f ? info.height : 1f;
            }
            return _height[type];
        }

        /// <summary>
        /// Authored XZ footprint of the model, world units, floored at one cell
        /// per axis.
        /// </summary>
        public static Vector2 ModelSpan(int type)
        {
            var entry = ModelLibrary.ForType(type);
            if (entry == null) return Vector2.one;
            var s = entry.bounds.size;
            // A bounds size of (0.4, 2, 3) gives (1, 3); height is ignored.
            return new Vector2(Mathf.Max(1f, s.x), Mathf.Max(1f, s.z));
        }

        public static Vector3 MoverWorld(in EntityRecord rec)
        {
            // Height is sampled at the floored cell, so it steps as the mover crosses cells. X and
            // Y are returned in sim space without the W negation.
            float y = World.HeightAt(Mathf.Floor(rec.X), Mathf.Floor(rec.Y));
            return new Vector3(rec.X, y, rec.Y);
        }

        // Build states 2 and 3 count as unbuilt; every other state is operational.
        public static bool IsUnbuilt(int state) => state == SimConstants.ENTITY_STATE_UNDER_CONSTRUCTION || state == SimConstants.ENTITY_STATE_PLANNED;
        public static bool IsOperational(int state) => !IsUnbuilt(state);
    }
}
