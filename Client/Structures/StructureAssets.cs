using System.Collections.Generic;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Structures
{
    // Structure meshes and materials, built once. Everything built here follows
    // one contract: no per-instance colour setter anywhere — a
    // part's colour lives in its mesh vertices, and the single dynamic colour is
    // the ownership tint through the per-instance MaterialPropertyBlock. That is
    // what makes the whole settlement one batch per part mesh and one per belt.
    public static class StructureAssets
    {
        // The kit: every structure model's parts, every vertex carrying its part
        // colour in the existing ColorSlot attribute. One material, one shader.
        private static Material _kit;
        public static Material Kit
        {
            get {
                // Built on first read and kept for the process; every caller shares this one
                // instance, so a property set on it reaches every kit draw.
                if (_kit == null) _kit = Make("PerimeterStructuresKit", "Perimeter/StructuresKit");
                return _kit;
            }
        }

        // The belt surface has its own shader: one pair of vertices per curve
        // point, the authored model never projects onto a curve.
        private static Material _band;
        public static Material Band
        {
            get {
                if (_band == null) _band = Make("PerimeterBeltBand", "Perimeter/BeltBand");
                return _band;
            }
        }

        // The stream variant: tier-2 belts chevron. Its own material because a
        // material property (_Chevrons) is one value per draw, and making it
        // per-belt data for twelve vectors a frame is the wrong tradeoff.
        private static Material _bandT2;
        public static Material BandT2
        {
            get {
                if (_bandT2 == null) {
                    // Make returns a fresh material on every call, so this is a separate instance
                    // from Band, and the _Chevrons value below never reaches plain belts.
                    _bandT2 = Make("PerimeterBeltBand", "Perimeter/BeltBand");
                    // Renamed after Make, which names every material after its shader; without the
                    // suffix both belt materials would carry the same name.
                    _bandT2.name = "Perimeter/BeltBand T2";
                    _bandT2.SetFloat("_Chevrons", 2f);
                }
                return _bandT2;
            }
        }

        // The ghost view of a kit or belt material: the hologram shader with the
        // source's tint carried over. Cached per source.
        private static readonly Dictionary<Material, Material> HologramClones = new Dictionary<Material, Material>();

        /// <summary>
        /// Returns null for null input, a missing shader, or any shader other than the kit and belt
        /// band, and those never enter the cache. The key is the source instance, so Band and
        /// BandT2 each get their own ghost.
        /// </summary>
        public static Material HologramFor(Material source)
        {
            if (source == null || source.shader == null) return null;
            string s = source.shader.name;
            bool belt = s == "Perimeter/BeltBand";
            if (s != "Perimeter/StructuresKit" && !belt) return null;
            if (HologramClones.TryGetValue(source, out Material hit)) return hit;
            var clone = Make("PerimeterStructuresHologram", "Perimeter/StructuresHologram");
            clone.name = source.name + " (hologram)";
            if (belt) {
                // The ghost preview band ignores vertex colours and keeps the
                // belt's own tint.
                clone.SetFloat("_NoVertexColor", 1f);
                if (source.HasProperty("_BaseColor")) clone.SetColor("_BaseColor", source.GetColor("_BaseColor"));
            } else {
                if (source.HasProperty("_Cull")) clone.SetFloat("_Cull", source.GetFloat("_Cull")); // two-sided parts survive turning
                if (source.HasProperty("_BaseColor")) clone.SetColor("_BaseColor", source.GetColor("_BaseColor")); // ghost's shared tint
            }
            // Cached for good: later changes to the source's tint or cull are not copied into a
            // ghost that already exists.
            HologramClones[source] = clone;
            return clone;
        }

        // The range/footprint planes: the overlay carrier, properties set per
        // overlay. Each call owns its material.
        public static Material OverlayMaterial(string name, int queue, bool additive, CullMode cull)
        {
            // Copies the shared Overlay carrier, so queue, cull and blend stay per overlay and
            // never leak into Overlay itself. Nothing caches this, so each call allocates a new
            // material.
            var m = new Material(Overlay);
            m.name = name;
            m.renderQueue = queue;
            m.enableInstancing = true;
            // Depth test is fixed at LessEqual for every overlay; only cull and blend vary.
            m.SetFloat("_ZTest", (float)CompareFunction.LessEqual);
            m.SetFloat("_Cull", (float)cull);
            // Additive adds onto what is behind (One); otherwise it is standard alpha blending
            // over the destination.
            m.SetFloat("_DstBlend", additive ? (float)BlendMode.One : (float)BlendMode.OneMinusSrcAlpha);
            return m;
        }

        // The overlays' own carrier: one shader, per-instance colour in the
        // existing BaseColor block, so glyphs of different teams batch. Shares
        // the kit's vertex-colour declaration, not its material.
        private static Material _overlay;
        public static Material Overlay
        {
            get {
                if (_overlay == null) _overlay = Make("PerimeterOverlayUnlit", "Perimeter/OverlayUnlit");
                return _overlay;
            }
        }

        // True only for the structures' own shaders.
        public static bool HasBufferPath(Shader shader)
        {
            // A null shader is never a structures shader.
            if (shader == null) return false;
            string n = shader.name;
            return n == "Perimeter/StructuresKit" || n == "Perimeter/BeltBand"
                || n == "Perimeter/OverlayUnlit" || n == "Perimeter/StructuresHologram";
        }

        // The shared part material as structure rendering wants it: the same
        // authored table, with the authored self-emission switched on
        // (night-readable without a baked light, mines the empty
        // slot) and the leaves held rigid. One swap here instead of parallel
        // model keys, per the "no duplicated mesh pipeline" rule.
        private static readonly Dictionary<Material, Material> KitClones = new Dictionary<Material, Material>();

        public static Material KitFor(Material source)
        {
            // Anything not on KitInstanced, null included, comes back unchanged, so callers can
            // route every material through here.
            if (source == null || source.shader == null || source.shader.name != "Perimeter/KitInstanced") return source;
            if (KitClones.TryGetValue(source, out Material hit)) return hit;
            var clone = Make("PerimeterStructuresKit", "Perimeter/StructuresKit");
            clone.name = source.name + " (structures)";
            // Only properties the source declares are copied; the rest keep the defaults the
            // structures kit gets from Make.
            foreach (var k in new[] { "_UnlitFlag", "_AuthoredGlow", "_Cull" })
                if (source.HasProperty(k)) clone.SetFloat(k, source.GetFloat(k));
            if (source.HasProperty("_BaseColor")) clone.SetColor("_BaseColor", source.GetColor("_BaseColor"));
            var lamps = source.GetVectorArray("_LampColors");
            // The lamp table is copied only at exactly ten entries; any other length leaves the
            // clone's own lamps.
            if (lamps != null && lamps.Length == 10) clone.SetVectorArray("_LampColors", lamps);
            // Keeps the source's draw order relative to other materials.
            clone.renderQueue = source.renderQueue;
            KitClones[source] = clone;
            return clone;
        }

        // Paint / construction overlay: each paint mode is
        // its own variant of the kit material.
        //   0 Normal    — the placed appearance (the baked lamp mask per team)
        //   1 Fade      — the clip fade above the cap (_PaintMode 1)
        //   2 Charge    — one charge segment, bay+segment in _PaintSlot
        //   3 StatusLamp — the one lamp, hollow when 0
        public const int PaintFade = 1;
        public const int PaintChargeSegment = 2;
        public const int PaintStatusLamp = 3;

        // Paint variants, cached per (kit, mode, bay, segment).
        private static readonly Dictionary<(Material, int, int, int), Material> PaintClones =
            new Dictionary<(Material, int, int, int), Material>();

        public static Material PaintFor(Material kit, int mode, int bay = 0, int segment = 0)
        {
            // Mode 0, null and non-structures materials pass through untouched, so Normal paint
            // never allocates.
            if (kit == null || mode == 0 || kit.shader == null || kit.shader.name != "Perimeter/StructuresKit")
                return kit;
            // Bay and segment are part of the key, so every distinct charge slot is its own cached
            // material and cannot batch with the others. For example, 3 bays × 4 segments give 12
            // materials per kit.
            var key = (kit, mode, bay, segment);
            if (PaintClones.TryGetValue(key, out Material hit)) return hit;
            var clone = new Material(kit);
            clone.name = kit.name + " paint " + mode + " " + bay + "." + segment;
            clone.enableInstancing = true;
            // Set again explicitly after the constructor copy, under the same ten-entry rule as
            // KitFor.
            var lamps = kit.GetVectorArray("_LampColors");
            if (lamps != null && lamps.Length == 10) clone.SetVectorArray("_LampColors", lamps);
            clone.SetFloat("_PaintMode", mode);
            clone.SetVector("_PaintSlot", new Vector4(bay, segment, 0f, 0f));
            if (mode == PaintFade) {
                // The fade blends by source alpha in the transparent queue.
                clone.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                clone.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                // 3000 is Unity's Transparent queue, so faded parts draw after opaque geometry.
                clone.renderQueue = 3000;
            }
            PaintClones[key] = clone;
            return clone;
        }

        public static Material FadeFor(Material kit) => PaintFor(kit, PaintFade);

        private static Material Make(string resource, string shaderName)
        {
            // Lookup order: an authored "<resource>Mat" material, then a shader asset with the
            // resource name, then the shader by name, then URP Unlit with an error logged. The
            // result is always a new instance named after the shader, not the resource, and
            // callers cache it.
            var authored = Resources.Load<Material>(resource + "Mat");
            if (authored != null) {
                var mat = new Material(authored);
                mat.name = shaderName;
                mat.enableInstancing = true;
                return mat;
            }
            var shader = Resources.Load<Shader>(resource);
            if (shader == null) shader = Shader.Find(shaderName);
            if (shader == null) {
                Debug.LogError("Structures: shader " + shaderName + " not found");
                shader = Shader.Find("Universal Render Pipeline/Unlit");
            }
            var m = new Material(shader);
            m.name = shaderName;
            m.enableInstancing = true;
            return m;
        }

        // A square tile, thin, lying on the terrain — the deploy pad.
        private static Mesh _floorTile;
        public static Mesh FloorTile {
            get {
                // The top face sits at y = 0 (y0 -0.02 plus height 0.02). A width of 0.98 leaves a
                // 0.02 seam between neighbouring tiles. The colour is converted to linear before
                // it is baked into the vertices.
                if (_floorTile == null) _floorTile = Box("FloorTile", 0.98f, 0.02f, 0.98f, -0.02f,
                    ((Color)new Color32(111, 106, 96, 255)).linear);
                return _floorTile;
            }
        }

        // The deployed-support plinth: a square post reaching four units below
        // the tile (model pedestal — the stage its tower sits on).
        private static Mesh _pedestal;
        public static Mesh Pedestal {
            get {
                // Spans y = -4 to 0, so its top is level with the floor tile's top.
                if (_pedestal == null) _pedestal = Box("Pedestal", 1f, 4f, 1f, -4f,
                    ((Color)new Color32(111, 106, 96, 255)).linear); // kit pedestal base (#6F6A60)
                return _pedestal;
            }
        }

        // The build pad's outline: flat bars in the unit square, lying at y = 0.
        private static Mesh _padFrame;
        public static Mesh PadFrame {
            get {
                if (_padFrame == null) {
                    // Authored as x,z pairs; x is mirrored and the winding
                    // flipped on load.
                    var src = new[]{
                    0.291f, -0.5f, -0.5f, 0.291f, 0.15f, -0.5f, -0.5f, 0.15f, 0.5f, -0.5f, 0.5f, -0.426f,
                    0.433f, -0.5f, -0.426f, 0.5f, -0.5f, 0.433f, -0.5f, 0.5f, 0.5f, -0.284f, 0.5f, -0.143f,
                    -0.284f, 0.5f, -0.143f, 0.5f, -0.274f, -0.5f, -0.5f, -0.274f, -0.416f, -0.5f, -0.5f, -0.416f,
                    0.009f, -0.5f, -0.5f, 0.009f, -0.133f, -0.5f, -0.5f, -0.133f, 0.5f, 0.281f, 0.5f, 0.423f,
                    0.281f, 0.5f, 0.423f, 0.5f, 0.5f, -0.001f, 0.5f, 0.14f, -0.001f, 0.5f, 0.14f, 0.5f};
                    var pidx = new[]{ 2, 1, 0, 1, 2, 3, 6, 5, 4, 5, 6, 7, 7, 6, 8, 7, 8, 9, 12, 11, 10, 11, 12, 13, 16, 15, 14, 15, 16, 17, 20, 19, 18, 19, 20, 21, 24, 23, 22, 23, 24, 25, 28, 27, 26, 27, 28, 29 };
                    // 60 floats give 30 vertices; 48 indices give 16 triangles.
                    var pv = new Vector3[src.Length / 2];
                    // Negating x is the mirror.
                    for (int k = 0; k < pv.Length; k++) pv[k] = new Vector3(-src[k * 2], 0f, src[k * 2 + 1]);
                    var pi = new int[pidx.Length];
                    for (int k = 0; k < pidx.Length; k += 3) {
                        pi[k] = pidx[k];
                        pi[k + 1] = pidx[k + 2]; // flipped: the mirror reverses the winding
                        pi[k + 2] = pidx[k + 1];
                    }
                    var m = new Mesh();
                    m.name = "PadFrame";
                    m.vertices = pv;
                    m.triangles = pi;
                    _padFrame = m;
                    // Normals are computed after the flip, so they follow the corrected winding.
                    _padFrame.RecalculateNormals();
                    _padFrame.RecalculateBounds();
                    // The CPU copy is released, so the mesh can no longer be read or combined from
                    // script.
                    _padFrame.UploadMeshData(true);
                }
                return _padFrame;
            }
        }

        // The only authored placeable part: one neutral cube,
        // everything - area, spans, turret heights - multiplies it, and team
        // colour comes from the shared ownership tint, never from here.
        private static Mesh _placeable;
        public static Mesh PlaceableCube {
            get {
                if (_placeable == null) _placeable = Box("Placeable", 0.9f, 0.9f, 0.9f, 0f, Color.white);
                return _placeable;
            }
        }

        private static Mesh _quad;

        // The build pad: a translucent orange overlay, drawn two-sided.
        private static Material _padMaterial;
        public static Material PadMaterial {
            get {
                if (_padMaterial == null) {
                    _padMaterial = OverlayMaterial("BuildPad", 3000, false, CullMode.Off);
                    _padMaterial.SetColor("_BaseColor", new Color(0.89411765f, 0.6392157f, 0.36862746f, 0.95f));
                }
                return _padMaterial;
            }
        }

        // Beam rig: one open cylinder, six sides, unit radius, height 0–1.
        private static Mesh _cylinder;
        public static Mesh Cylinder {
            get {
                if (_cylinder == null) {
                    // Six sides give 12 vertices (bottom ring 0–5, top ring 6–11) and two
                    // triangles per side, 36 indices. There are no caps.
                    const int n = 6;
                    var verts = new Vector3[n * 2];
                    var tris = new int[n * 6];
                    for (int i = 0; i < 6; i++) {
                        float a = i * Mathf.PI * 2f / 6;
                        verts[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        verts[i + 6] = new Vector3(Mathf.Cos(a), 1f, Mathf.Sin(a));
                        // Wraps the last side back to vertex 0.
                        int next = (i + 1) % 6;
                        tris[i * 6 + 0] = i;
                        tris[i * 6 + 1] = i + 6;
                        tris[i * 6 + 2] = next;
                        tris[i * 6 + 3] = next;
                        tris[i * 6 + 4] = i + 6;
                        tris[i * 6 + 5] = next + 6;
                    }
                    var m = new Mesh();
                    m.name = "BeamCylinder";
                    m.vertices = verts;
                    m.triangles = tris;
                    _cylinder = m;
                    _cylinder.RecalculateBounds();
                    _cylinder.UploadMeshData(true);
                }
                return _cylinder;
            }
        }

        // Kept for the occasional bespoke outline (construction ghosts pre-dating
        // the part sets); authored parts no longer use it.
        private static Mesh Frame(string name, float size, float bar, float height, Color color)
        {
            var combine = new CombineInstance[4];
            // Centres each bar on the frame's edge: size 1 and bar 0.1 give r = 0.45, so the bar
            // spans 0.4–0.5.
            float r = size * 0.5f - bar * 0.5f;
            // Left readable (upload false) because CombineMeshes has to read its source meshes.
            var bar0 = Box(name + "Bar", 1f, height, 1f, 0f, color, false);
            combine[0] = new CombineInstance { mesh = bar0, transform = Matrix4x4.TRS(new Vector3(0f, 0f, r), Quaternion.identity, new Vector3(size, 1f, bar)) };
            combine[1] = new CombineInstance { mesh = bar0, transform = Matrix4x4.TRS(new Vector3(0f, 0f, -r), Quaternion.identity, new Vector3(size, 1f, bar)) };
            // Side bars are shortened by two bar widths so they fit between the end bars without
            // overlapping at the corners: size 1 and bar 0.1 give 0.8.
            combine[2] = new CombineInstance { mesh = bar0, transform = Matrix4x4.TRS(new Vector3(r, 0f, 0f), Quaternion.identity, new Vector3(bar, 1f, size - 2f * bar)) };
            combine[3] = new CombineInstance { mesh = bar0, transform = Matrix4x4.TRS(new Vector3(-r, 0f, 0f), Quaternion.identity, new Vector3(bar, 1f, size - 2f * bar)) };
            var mesh = new Mesh();
            mesh.name = name;
            mesh.CombineMeshes(combine, true, true);
            mesh.RecalculateBounds();
            mesh.UploadMeshData(true);
            return mesh;
        }

        // The overlays' quad (planes, indicators): one plane in the unit
        // XY square, shared by every overlay instance. Vertical position is the
        // caller's, as with every other part set.
        public static Mesh Quad
        {
            get {
                if (_quad == null) {
                    var m = new Mesh();
                    m.name = "OverlayQuad";
                    _quad = m;
                    // Centred on the origin in XY, with the face normal along z.
                    _quad.SetVertices(new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) });
                    _quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
                    // Set by hand instead of recalculated: a unit cube around the origin, which
                    // also gives the flat quad some depth.
                    _quad.bounds = new Bounds(Vector3.zero, Vector3.one);
                    _quad.UploadMeshData(true); // CPU copy released
                }
                return _quad;
            }
        }

        // A vertex-coloured box with flat per-face normals.
        private static Mesh Box(string name, float sx, float sy, float sz, float y0, Color color, bool upload = true)
        {
            // y0 is the bottom and y1 = y0 + sy the top, so a negative y0 sinks the box below the
            // origin.
            float x0 = -sx / 2f, x1 = sx / 2f, z0 = -sz / 2f, z1 = sz / 2f, y1 = y0 + sy;
            var v = new Vector3[24];
            var n = new Vector3[24];
            var t = new int[36];
            // Every face is wound to its stated direction, whatever the size signs
            // (mirrors negate sy; a negative sz once inverted the bottom face and
            // the pads went back-face-culled).
            int vi = 0, ti = 0;
            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
            {
                v[vi] = a; v[vi + 1] = b; v[vi + 2] = c; v[vi + 3] = d;
                for (int k = 0; k < 4; k++) n[vi + k] = normal;
                // The index order comes from the corners' cross product against the stated normal,
                // so a negative size flips the triangle order instead of turning the face inward.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) > 0f) {
                    t[ti++] = vi; t[ti++] = vi + 1; t[ti++] = vi + 2; t[ti++] = vi; t[ti++] = vi + 2; t[ti++] = vi + 3;
                } else {
                    t[ti++] = vi; t[ti++] = vi + 2; t[ti++] = vi + 1; t[ti++] = vi; t[ti++] = vi + 3; t[ti++] = vi + 2;
                }
                vi += 4;
            }
            Face(new Vector3(x0, y1, z0), new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0), Vector3.up);
            Face(new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), new Vector3(x0, y0, z1), Vector3.down);
            Face(new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x1, y1, z1), new Vector3(x1, y0, z1), Vector3.right);
            Face(new Vector3(x0, y0, z0), new Vector3(x0, y0, z1), new Vector3(x0, y1, z1), new Vector3(x0, y1, z0), Vector3.left);
            Face(new Vector3(x0, y0, z1), new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1), Vector3.forward);
            Face(new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x1, y1, z0), new Vector3(x1, y0, z0), Vector3.back);
            // 24 vertices, four per face, so each face keeps its own flat normal.
            var colors = new Color[24];
            var uv = new Vector2[24];
            // Every vertex gets the same colour and the same uv (0,1).
            for (int i = 0; i < 24; i++) { colors[i] = color; uv[i] = new Vector2(0f, 1f); }
            var mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = v;
            mesh.normals = n;
            mesh.colors = colors;
            mesh.uv = uv;
            mesh.triangles = t;
            mesh.RecalculateBounds();
            // Frame passes upload false to keep the mesh readable for CombineMeshes.
            if (upload) mesh.UploadMeshData(true);
            return mesh;
        }
    }
}
