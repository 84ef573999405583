using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    // A model's parts and meshes as a drawable rig: each mesh joins a shared
    // draw pool, so every instance of a model draws in a handful of batched
    // calls per frame without per-instance GameObjects.
    public static class ModelRigs
    {
        static readonly Dictionary<string, ModelRig> Cache = new Dictionary<string, ModelRig>();
        // One pool per source model pool, shared by every rig built from it.
        static readonly Dictionary<ModelPool, DrawPool> PoolsBySource = new Dictionary<ModelPool, DrawPool>();
        // Band pools drawn with an override material instead of the default band, one registry per
        // override material name.
        static readonly Dictionary<string, Dictionary<ModelPool, DrawPool>> PoolsBySourceAltBand = new Dictionary<string, Dictionary<ModelPool, DrawPool>>();

        static Dictionary<ModelPool, DrawPool> AltBandRegistry(string name)
        {
            if (!PoolsBySourceAltBand.TryGetValue(name, out var registry))
            {
                registry = new Dictionary<ModelPool, DrawPool>();
                PoolsBySourceAltBand[name] = registry;
            }
            return registry;
        }
        static readonly Dictionary<string, DrawPool> ItemPools = new Dictionary<string, DrawPool>();

        // null/unknown key -> null.
        public static ModelRig Get(string key) { return Get(key, null); }
        // band: when a tint can be applied at runtime, the band mesh draws with
        // this material instead of the model's baked band colour.
        public static ModelRig Get(string key, Material band)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // Rigs with an override are keyed by the material's name, so two band materials with
            // the same name share one rig.
            var cacheKey = band == null ? key : key + "|" + band.name;
            if (Cache.TryGetValue(cacheKey, out var hit)) return hit;
            // Build returns null for an unknown model, and that null is cached too, so the library
            // is not searched again for the same key.
            var rig = Build(key, band);
            Cache[cacheKey] = rig;
            return rig;
        }

        // Rest-pose position (model space) of a named ModelAnchor, baked at import.
        public static bool Anchor(string key, string name, out Vector3 position)
        {
            position = default;
            if (string.IsNullOrEmpty(key) || !ModelLibrary.TryGet(key, out var model) || model.anchors == null)
                return false;
            foreach (var anchor in model.anchors)
            {
                if (anchor.name != name) continue;
                // A part index outside the parts array means the anchor position is already in
                // model space.
                position = anchor.part >= 0 && anchor.part < model.parts.Length
                    ? model.parts[anchor.part].restToModel.MultiplyPoint3x4(anchor.position)
                    : anchor.position;
                return true;
            }
            // No anchor of that name: false, with position left at zero.
            return false;
        }

        static ModelRig Build(string key, Material bandOverride)
        {
            if (!ModelLibrary.TryGet(key, out var model)) return null;
            var rig = new ModelRig
            {
                Key = key,
                Authored = model.family == "authored",
                Height = model.height > 0 ? model.height : model.bounds.max.y,
            };
            // Reach: the largest horizontal extent of the bounds, taken to the
            // diagonal, plus a margin.
            var b = model.bounds;
            // Example: bounds x from -2 to 3 and z from -1 to 1 give half 3, so reach is 3 * 1.414
            // + 1, about 5.24.
            var half = Mathf.Max(Mathf.Max(Mathf.Abs(b.min.x), Mathf.Abs(b.max.x)),
                Mathf.Max(Mathf.Abs(b.min.z), Mathf.Abs(b.max.z)));
            rig.Reach = half * 1.41421356f + 1f;
            rig.Parts = new RigPart[model.parts.Length];
            for (var i = 0; i < model.parts.Length; i++)
            {
                var part = model.parts[i];
                var rigPart = new RigPart
                {
                    Name = part.name,
                    Parent = part.parent,
                    Rel = part.restLocal,
                    InvRest = Matrix4x4.identity,
                    Axis = part.axis,
                    Source = part,
                };
                // Any role not listed here draws as a fixed part.
                switch (part.role)
                {
                    case PartRole.Spin: rigPart.Role = RigRole.Spin; break;
                    case PartRole.Stroke: rigPart.Role = RigRole.Stroke; break;
                    case PartRole.Yaw: rigPart.Role = RigRole.Yaw; break;
                    case PartRole.Pitch: rigPart.Role = RigRole.Pitch; break;
                    case PartRole.Rotor: rigPart.Role = RigRole.Rotor; break;
                    default: rigPart.Role = RigRole.Fixed; break;
                }
                rig.Parts[i] = rigPart;
            }
            // Authored models animate from their clips.
            var evaluated = AuthoredClips.Build(model, rig.Parts);
            // When clips come back, their part tree replaces the one built above, and the role
            // scan below runs on the replacement.
            if (evaluated != null)
            {
                rig.Parts = evaluated.Parts;
                rig.Clips = evaluated.Clips;
                rig.Muzzles = evaluated.Muzzles;
            }
            // The first part of each role wins. Any part that is not fixed marks the whole rig
            // animated.
            for (var i = 0; i < rig.Parts.Length; i++)
            {
                var part = rig.Parts[i];
                if (part.Role == RigRole.Yaw && rig.YawPart < 0) rig.YawPart = i;
                if (part.Role == RigRole.Pitch && rig.PitchPart < 0) rig.PitchPart = i;
                if (part.Role == RigRole.Rotor && rig.RotorPart < 0) rig.RotorPart = i;
                if (part.Role != RigRole.Fixed) rig.Animated = true;
            }
            var paints = PaintsOf(model);
            var pools = new List<RigPool>(model.pools.Length);
            foreach (var mp in model.pools)
            {
                // A pool hidden at rest or without a mesh gets no draw pool at all.
                if (!mp.visibleAtRest || mp.mesh == null) continue;
                var painted = mp.kind == PoolKind.Band;
                // Override band pools live in their own registry per override name, so one source
                // pool can have both a default-band pool and an override pool.
                var registry = painted && bandOverride != null ? AltBandRegistry(bandOverride.name) : PoolsBySource;
                if (!registry.TryGetValue(mp, out var pool))
                {
                    var baseMaterial = painted
                        ? (bandOverride != null ? bandOverride : StructureAssets.Band)
                        : StructureAssets.KitFor(mp.material);
                    // Paint is applied only when a pool is first created. Later rigs sharing the
                    // source reuse the painted pool.
                    if (paints != null && mp.node != null && paints.TryGetValue(mp.node, out var color))
                        baseMaterial = StructureAssets.PaintFor(baseMaterial, color.mode, color.bay, color.segment);
                    // The override name in the pool name keeps the two band pools apart in
                    // Breakdown and in prefix and suffix counts.
                    pool = PoolRegistry.Add(new DrawPool(key + "/" + mp.node + (painted && bandOverride != null ? "|" + bandOverride.name : ""),
                        mp.mesh, mp.submesh,
                        baseMaterial,
                        mp.castShadow, mp.kind != PoolKind.Glow, !painted));
                    registry[mp] = pool;
                }
                // Motion follows the mesh's node: when the clips rebuild the part
                // tree, a node maps to its part by name, not by index.
                var rigPartIndex = evaluated != null ? evaluated.PartOfPool(mp.node) : mp.part;
                var machine = rigPartIndex >= 0
                    && (rig.Parts[rigPartIndex].Role == RigRole.Spin || rig.Parts[rigPartIndex].Role == RigRole.Stroke);
                // Meshes keep their pool-node local offsets, expressed from the
                // part's rest because the part now writes its local rest too.
                var toModel = rigPartIndex < 0
                    ? mp.restToModel
                    : evaluated != null
                        ? evaluated.Rest[rigPartIndex].inverse * mp.restToModel
                        : mp.localToPart;
                pools.Add(new RigPool
                {
                    Pool = pool,
                    Part = rigPartIndex,
                    LocalToModel = toModel,
                    RestToModel = mp.restToModel,
                    Band = painted,
                    Glow = mp.kind == PoolKind.Glow,
                    MachinePart = machine,
                });
            }
            rig.Pools = pools.ToArray();
            return rig;
        }

        // Per-node paints requested by the import rig: a pad's status cyan, or a
        // charge segment's bay and segment index.
        static Dictionary<string, (int mode, int bay, int segment)> PaintsOf(ModelEntry model)
        {
            if (model.family != "authored" || model.rig == null) return null;
            var text = model.rig.text;
            if (string.IsNullOrEmpty(text)) return null;
            // Cheap substring checks first, so rigs that cannot carry either paint skip the JSON
            // parse.
            var cyan = text.IndexOf(@"DronePad_StatusCyan", System.StringComparison.Ordinal) >= 0;
            var charges = text.IndexOf("charge_segment", System.StringComparison.Ordinal) >= 0;
            if (!cyan && !charges) return null;
            var rig = JsonUtility.FromJson<PaintRigJson>(text);
            if (rig?.pools == null) return null;
            var parentByNode = new Dictionary<string, PaintNodeJson>();
            // When a node name repeats, the first entry wins.
            foreach (var node in rig.nodes ?? System.Array.Empty<PaintNodeJson>())
                if (!string.IsNullOrEmpty(node.node) && !parentByNode.ContainsKey(node.node))
                    parentByNode[node.node] = node;
            var result = new Dictionary<string, (int mode, int bay, int segment)>();
            foreach (var pool in rig.pools)
            {
                if (string.IsNullOrEmpty(pool.node)) continue;
                // Mode 3 marks a cyan pad. Mode 2 below marks a charge segment with its bay and
                // segment.
                if (cyan && pool.material == "DronePad_StatusCyan")
                    result[pool.node] = (3, 0, 0);
                else if (charges)
                {
                    var parent = pool.parent;
                    // The walk goes up through ancestors until one carries segment extras,
                    // stopping after 64 steps so a parent cycle cannot loop forever.
                    for (var d = 0; d < 64 && !string.IsNullOrEmpty(parent)
                        && parentByNode.TryGetValue(parent, out var above); d++)
                    {
                        if (!string.IsNullOrEmpty(above.extrasJson)
                            && above.extrasJson.IndexOf("charge_segment", System.StringComparison.Ordinal) >= 0)
                        {
                            var extras = JsonUtility.FromJson<SegmentExtras>(above.extrasJson);
                            // An ancestor that mentions the text but has another role ends the
                            // walk without a paint.
                            if (extras == null || extras.module_role != "charge_segment") break;
                            result[pool.node] = (2, extras.bay_index, extras.segment_index);
                            break;
                        }
                        parent = above.parent;
                    }
                }
            }
            // An empty result becomes null so callers can skip the paint lookup.
            return result.Count > 0 ? result : null;
        }

        [System.Serializable] private class PaintRigJson { public PaintNodeJson[] nodes; public PaintPoolJson[] pools; }
        [System.Serializable] private class PaintNodeJson { public string node; public string parent; public string extrasJson; }
        [System.Serializable] private class PaintPoolJson { public string node; public string parent; public string material; }
        [System.Serializable] private class SegmentExtras { public string module_role; public int bay_index; public int segment_index; }

        // The pool for an item model (its first base mesh), sized for many world
        // instances per frame.
        public static DrawPool ItemPool(string key, out float height)
        {
            // A missing key still reports a height of 0.3.
            height = 0.3f;
            if (string.IsNullOrEmpty(key) || !ModelLibrary.TryGet(key, out var model)) return null;
            // Height is set before the cache check, so every call reports it, cached or not.
            height = model.height > 0 ? model.height : model.bounds.max.y;
            if (ItemPools.TryGetValue(key, out var existing)) return existing;
            foreach (var mp in model.pools)
            {
                if (mp.mesh == null || mp.kind != PoolKind.Opaque) continue;
                existing = PoolRegistry.Add(new DrawPool(key + "/" + mp.node, mp.mesh, mp.submesh,
                    StructureAssets.KitFor(mp.material), false, true, true));
                break;
            }
            // A model with no base mesh caches null, so later calls return null without scanning
            // again.
            ItemPools[key] = existing;
            return existing;
        }

        // Build a rig from a generated mesh. One pool per submesh in index order,
        // so materials[i] styles submesh i (the last material repeats).
        public static ModelRig FromMesh(string key, Mesh mesh, Material[] materials, bool castShadows)
        {
            // A cached null under this key is rebuilt here. Keys share the cache with Get, so a
            // key must not clash with a model key.
            if (Cache.TryGetValue(key, out var existing) && existing != null) return existing;
            var rig = new ModelRig { Key = key, Height = mesh.bounds.max.y };
            rig.Pools = new RigPool[mesh.subMeshCount];
            for (var i = 0; i < mesh.subMeshCount; i++)
            {
                // Example: three submeshes with two materials give submesh 2 materials[1]. The
                // array must hold at least one material.
                var material = materials[Mathf.Min(i, materials.Length - 1)];
                var pool = PoolRegistry.Add(new DrawPool(key + "#" + i, mesh, i, material, castShadows, true, i == 0));
                // Submesh 1 is flagged as the band.
                rig.Pools[i] = new RigPool { Pool = pool, LocalToModel = Matrix4x4.identity, RestToModel = Matrix4x4.identity, Part = -1, Band = i == 1 };
            }
            Cache[key] = rig;
            return rig;
        }

        public static void Reset()
        {
            // Only the lookup tables are cleared. Pools already added stay in PoolRegistry until
            // its Clear.
            Cache.Clear();
            PoolsBySource.Clear();
            PoolsBySourceAltBand.Clear();
            ItemPools.Clear();
        }

        // With Domain Reload off, statics survive between Play sessions while the
        // scene's pools are rebuilt — rigs then point at disposed pools. Drop them
        // at every entry into Play mode.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay() { Reset(); }
    }

    public sealed class RigPart
    {
        public string Name;
        public RigRole Role;
        public ModelPart Source;
        public bool HasLocalRest;
        public Vector3 RestT;
        public int Parent = -1;
        public Matrix4x4 Rel = Matrix4x4.identity;
        public Matrix4x4 InvRest = Matrix4x4.identity;
        public Vector3 Axis = Vector3.up;
        public Quaternion RestR = Quaternion.identity;
        public Vector3 RestS = Vector3.one;
        public Matrix4x4 InvLocalRest = Matrix4x4.identity;
        public int Cell = -1;
    }

    public sealed class ModelRig
    {
        public string Key;
        public bool Authored;
        public bool Animated;
        public AuthoredClipSet Clips;
        public RigPool[] Pools = new RigPool[0];
        public RigPart[] Parts = new RigPart[0];
        public float Height = 1f;
        public float Reach = 1.5f;
        public int YawPart = -1;
        public int PitchPart = -1;
        public int RotorPart = -1;
        public RigMuzzle[] Muzzles = new RigMuzzle[0];
    }
}
