/*
 * Builds and caches what unit drawing needs per type: arrays of draw pieces, each a set of
 * model-library pools with model-space offsets, for walkers, units, foundries, ghosts, couriers
 * and foundry wrecks. Resolve turns a "model/node" path into the pools visible at rest, and a box
 * mesh stands in where the library has no such model or node. Retinted copies (enemy, hologram,
 * warden) and fallback boxes get pool ids counted past ModelLibrary.PoolCount. FillTypes pair
 * piece arrays with per-slot variability; Add feeds pieces to an InstanceBatcher, and CollectPosed
 * poses one entity's meshes from job buffers or managed arrays. Init creates the batchers and
 * Shutdown clears every cache, so ids and pieces restart together.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Units
{
    /// <summary>
    /// Unit rendering. Walkers, infantry units, foundries, corpses and bulwark
    /// domes are drawn as instanced ModelLibrary pools rather than one
    /// GameObject per piece. Pieces resolve from library paths; a model the
    /// library lacks falls back to boxes.
    /// </summary>
    public static partial class UnitsDraw
    {
        const float CharFactor = 0.35f;
        const float ChargeDamp = 14f;

        // A bulwark's dome is a hemisphere.
        const int DomeSegments = 32;    // around
        /// <summary>
        /// Ring 0 is the pole and ring 16 the rim, so each ring steps 90/16 = 5.625 degrees down
        /// from the top.
        /// </summary>
        const int DomeRings = 16;       // up to the rim
        /// <summary>
        /// Created by Init and nulled by Shutdown; while it is null, CollectPosed returns false at
        /// once.
        /// </summary>
        static InstanceBatcher batcher;
        /// <summary>
        /// Kept apart from the main batcher so corpses can draw with shadows off.
        /// </summary>
        static InstanceBatcher corpseBatcher;
        static Material fallbackMaterial;
        static Mesh fallbackBox;
        static Mesh fallbackBone;
        /// <summary>
        /// Set on the first missing-model warning so Resolve logs only once; Shutdown leaves it
        /// set.
        /// </summary>
        static bool loggedMissing;

        // Ids handed to twin and fallback pools, counted on past the library's own.
        static int extraPools;

        /// <summary>
        /// Totals both batchers and counts a missing batcher as zero, so these are safe to read
        /// before Init.
        /// </summary>
        public static int LastCalls => (batcher?.LastCalls ?? 0) + (corpseBatcher?.LastCalls ?? 0);
        public static int LastInstances => (batcher?.LastInstances ?? 0) + (corpseBatcher?.LastInstances ?? 0);
        /// <summary>
        /// Creates both batchers, then loads the model library that Resolve and the piece builders
        /// read.
        /// </summary>
        public static void Init()
        {
            batcher = new InstanceBatcher("units", 256);
            corpseBatcher = new InstanceBatcher("units corpse", 64) { Shadows = false };
            ModelLibrary.Load();
        }

        public static void Shutdown()
        {
            // Cached pieces hold pool ids counted from extraPools, so every cache is emptied
            // before that counter is reset below.
            Pieces.Clear();
            WalkerPieces.Clear();
            WalkerFill.Clear();
            FoundryFill.Clear();
            UnitFill.Clear();
            walkerBatch?.Dispose();
            foundryBatch?.Dispose();
            unitBatch?.Dispose();
            // Fill batches are disposed and nulled so a later session builds new ones.
            if (pooledUnitBatch != null) pooledUnitBatch.Dispose();
            pooledUnitBatch = null;
            walkerBatch = null;
            foundryBatch = null;
            unitBatch = null;
            UnitPieces.Clear();
            FoundryPieces.Clear();
            FoundryMinY.Clear();
            FallbackPools.Clear();
            GhostPieces.Clear();
            CourierPieces.Clear();
            WreckPieces.Clear();
            WreckMinY.Clear();
            UnitGhostFill.Clear();
            // Back to zero: the next twin or fallback pool gets ModelLibrary.PoolCount again,
            // which is only sound because every pool holding an old id was dropped above.
            extraPools = 0;
            // Warden materials are created here, not loaded assets, so each is destroyed before
            // the map is cleared.
            foreach (var warden in WardenMaterials.Values) Object.Destroy(warden);
            WardenMaterials.Clear();
            if (enemyMaterial != null) Object.Destroy(enemyMaterial);
            if (hologramMaterial != null) Object.Destroy(hologramMaterial);
            enemyMaterial = null;
            hologramMaterial = null;
            // Cleared so the next LoadMaterials loads the enemy and hologram materials again.
            materialsLoaded = false;
            batcher?.Dispose();
            corpseBatcher?.Dispose();
            batcher = null;
            corpseBatcher = null;
            // The dome block is kept, but DrawDomes rebuilds the mesh and block whenever
            // domeMaterial is null.
            if (domeMaterial != null) Object.Destroy(domeMaterial);
            if (domeMesh != null) Object.Destroy(domeMesh);
            domeMaterial = null;
            domeMesh = null;
        }

        /// <summary>The walker's parts: one piece per kind node, then one per
        /// hardpoint mount and side, resolved from the walker's model. A walker
        /// with no model falls back to boxes.</summary>
        static DrawPiece[] PiecesForWalker(WalkerSpec spec)
        {
            // One array per walker type; every walker of the type shares it.
            if (WalkerPieces.TryGetValue(spec.type, out var cached)) return cached;
            var model = UnitTypes.WalkerModelKey(spec);
            var names = WalkerLayout.KindNodes;
            var mounts = spec.hardpointMounts;
            // Sized by the hardpoint index one mount past the last, leaving room for the kind-node
            // pieces and each mount's sides.
            var pieces = new DrawPiece[WalkerLayout.HardpointPieceIndex(mounts.Length, false)];
            // Kind-node order must match the WalkerPiece enum, because the loop index is cast to
            // WalkerPiece to pick a fallback.
            for (var p = 0; p < names.Length; p++)
            {
                var modelDraw = Resolve(model, names[p]);
                // A piece with no model draws a box instead.
                pieces[p] = modelDraw != null
                    ? EnemyPiece(modelDraw)
                    : Fallback((WalkerPiece)p, spec);
                // No piece but the body casts shadows.
                if (p != 0 && pieces[p] != null)
                    foreach (var pool in pieces[p].Pools) pool.castShadow = false;
            }
            // Hardpoint mounts: one piece per side, the left one only for a spinner.
            for (var m = 0; m < mounts.Length; m++)
                for (var side = 0; side < 2; side++)
                {
                    var leftSide = side == 1;
                    // The right side is always built; the left one only for spinner mounts, so a
                    // skipped left slot stays null.
                    if (leftSide && !mounts[m].hasSpinner) continue;
                    var modelDraw = Resolve(model, WalkerLayout.HardpointNode(m, leftSide));
                    var piece = modelDraw != null
                        ? EnemyPiece(modelDraw)
                        : Fallback(WalkerPiece.Weapon, spec);
                    foreach (var pool in piece.Pools) pool.castShadow = false;
                    pieces[WalkerLayout.HardpointPieceIndex(m, leftSide)] = piece;
                }
            // Cached only after all pieces and their shadow flags are set.
            WalkerPieces[spec.type] = pieces;
            return pieces;
        }

        /// <summary>The unit's parts: the body plus one piece per rig part, resolved
        /// on the unit's own model. A unit with no model draws boxes.</summary>
        static DrawPiece[] PiecesForUnit(UnitRigModel model)
        {
            // Cached by the spec key rather than the unit type.
            var key = model.Spec.key;
            if (UnitPieces.TryGetValue(key, out var cached)) return cached;
            // Slot 0 is the body; rig part p lives at slot p + 1.
            var pieces = new DrawPiece[model.PartCount + 1];
            // A non-positive height becomes 0.6, so the body box is 0.6 × 0.6 = 0.36 tall; a
            // height of 2 gives a 1.2-tall box.
            var height = model.Spec.height > 0f ? model.Spec.height : 0.6f;
            pieces[0] = Resolve(key, "body")
                ?? FallbackBox(new Vector3(-0.3f, 0f, -0.3f), new Vector3(0.3f, height * 0.6f, 0.3f), true);
            // The warden gets its own cannon.
            var range = model.Type == (int)Perimeter.Sim.UnitType.Warden ? UnitRigData.WardenCharge : null;
            for (var p = 0; p < model.PartCount; p++)
            {
                var name = model.Spec.parts[p].name;
                var draw = Resolve(key, name);
                // Only a resolved "gun.pitch" node is retinted; a fallback box never is.
                if (draw != null && range != null && name == "gun.pitch") draw = WardenPiece(draw, range);
                pieces[p + 1] = draw
                    ?? FallbackBox(new Vector3(-0.08f, -0.06f, -0.2f), new Vector3(0.08f, 0.06f, 0.2f), false);
            }

            UnitPieces[key] = pieces;
            return pieces;
        }

        /// <summary>
        /// Cached per foundry type. Parts without geometry stay null. Slot 0 resolves "body" and
        /// every other slot its part's node. Each resolved piece takes the enemy tint, and only the
        /// body falls back to a box, at least 0.3 tall.
        /// </summary>
        static DrawPiece[] PiecesForFoundry(FoundryModel model)
        {
            if (FoundryPieces.TryGetValue(model.Type, out var cached)) return cached;
            var spec = model.Spec;
            var pieces = new DrawPiece[model.PartCount];
            for (var p = 0; p < model.PartCount; p++)
            {
                var part = spec.parts[p];
                // A null slot here is skipped by every consumer that checks for null.
                if (!part.hasGeometry) continue;
                var modelDraw = Resolve(spec.model, p == 0 ? "body" : part.node);
                if (modelDraw != null) modelDraw = EnemyPiece(modelDraw);
                // A part other than the body with no model stays null rather than drawing a box.
                pieces[p] = p == 0
                    ? modelDraw ?? FallbackBox(new Vector3(-0.4f, 0f, -0.5f),
                        new Vector3(0.4f, Mathf.Max(0.3f, spec.height), 0.5f), true)
                    : modelDraw;
                // Only the body casts shadows.
                if (p != 0 && pieces[p] != null)
                    foreach (var pool in pieces[p].Pools) pool.castShadow = false;
            }
            FoundryPieces[model.Type] = pieces;
            return pieces;
        }

        /// <summary>Lowest local Y of the foundry's body, cached per type.</summary>
        public static float FoundryHullMinY(FoundryModel model)
        {
            // The result is cached per type, zero included, so the body's bounds are walked once.
            if (FoundryMinY.TryGetValue(model.Type, out var cached)) return cached;
            // Builds the foundry's pieces if this is the first call for its type.
            var body = PiecesForFoundry(model)[0];
            var minY = body != null ? MinY(body) : 0f;
            FoundryMinY[model.Type] = minY;
            return minY;
        }

        /// <summary>
        /// Lowest model-space Y over every corner of every pool's mesh bounds after its offset; 0
        /// when no pool has a mesh. Bounds with Y from -1 to 2 under an offset lifting by 0.5 give
        /// -0.5.
        /// </summary>
        static float MinY(DrawPiece piece)
        {
            var minY = 0f;
            var any = false;
            for (var p = 0; p < piece.Pools.Length; p++)
            {
                var mesh = piece.Pools[p].mesh;
                if (mesh == null) continue;
                var b = mesh.bounds;
                // Bit 0 picks x, bit 1 y, bit 2 z: c = 5 takes max x, min y, max z.
                for (var c = 0; c < 8; c++)
                {
                    var corner = new Vector3((c & 1) == 0 ? b.min.x : b.max.x,
                        (c & 2) == 0 ? b.min.y : b.max.y, (c & 4) == 0 ? b.min.z : b.max.z);
                    var y = piece.Offsets[p].MultiplyPoint3x4(corner).y;
                    // The first corner seeds minY, so a piece lying wholly above zero reports its
                    // true low point rather than the initial 0.
                    if (!any || y < minY) minY = y;
                    any = true;
                }
            }
            return minY;
        }

        /// <summary>The body piece's bounds in model space, skipping GPU-resident
        /// and fallback pools. False when there is nothing to measure.</summary>
        public static bool BodyBounds(UnitRigModel model, out Bounds bounds)
        {
            // Building the unit's pieces here may resolve them for the first time.
            bounds = default;
            var pieces = PiecesForUnit(model);
            var body = pieces[0];
            var any = false;
            // A null body means nothing to measure.
            if (body == null) return false;
            for (var p = 0; p < body.Pools.Length; p++)
            {
                var pool = body.Pools[p];
                // Band pools and fallback boxes are skipped, so a body made only of a fallback box
                // returns false.
                if (pool.mesh == null || pool.kind == PoolKind.Band || FallbackPools.Contains(pool)) continue;
                var b = pool.mesh.bounds;
                for (var c = 0; c < 8; c++)
                {
                    var corner = new Vector3((c & 1) == 0 ? b.min.x : b.max.x,
                        (c & 2) == 0 ? b.min.y : b.max.y, (c & 4) == 0 ? b.min.z : b.max.z);
                    var world = body.Offsets[p].MultiplyPoint3x4(corner);
                    // The first corner seeds a zero-size box there; starting from default bounds
                    // would drag the origin in.
                    if (!any) bounds = new Bounds(world, Vector3.zero);
                    else bounds.Encapsulate(world);
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Both stay null when their template is missing or unsupported, and callers then keep the
        /// source material.
        /// </summary>
        static Material enemyMaterial;
        static Material hologramMaterial;
        static bool materialsLoaded;

        // Enemy and hologram materials, loaded once.
        static void LoadMaterials()
        {
            // The flag is set before loading, so a failed load is not tried again until Shutdown
            // resets it.
            if (materialsLoaded) return;
            materialsLoaded = true;
            enemyMaterial = LoadMaterial("UnitEnemy");
            hologramMaterial = LoadMaterial("UnitHologram");
        }

        static Material LoadMaterial(string name)
        {
            // Templates are read from Resources under PerimeterUnits.
            var template = Resources.Load<Material>("PerimeterUnits/" + name);
            // A missing template or an unsupported shader leaves the caller with no material.
            if (template == null || template.shader == null || !template.shader.isSupported)
            {
                Debug.LogWarning($"[Units] material PerimeterUnits/{name} is missing or unsupported");
                return null;
            }
            // A new instance copied from the template, with instancing turned on, so the template
            // asset is never changed.
            return new Material(template) { enableInstancing = true };
        }

        /// <summary>One library pool, given its own material. The geometry, offsets
        /// and identity are the library's — only the surface differs.</summary>
        static ModelPool Twin(ModelPool source, Material material)
        {
            // Each twin takes a new id: with PoolCount 40 and three extra pools made, it gets 43
            // and the counter moves to 4. The mesh and matrices are the source's references.
            return new ModelPool
            {
                node = source.node,
                id = ModelLibrary.PoolCount + extraPools++,
                modelLabel = source.modelLabel,
                kind = source.kind,
                mesh = source.mesh,
                submesh = source.submesh,
                material = material,
                part = source.part,
                restToModel = source.restToModel,
                localToPart = source.localToPart,
                castShadow = source.castShadow,
                visibleAtRest = source.visibleAtRest,
                triangles = source.triangles,
            };
        }

        /// <summary>A copy of the piece in which every pool the picker names a
        /// material for becomes a twin with that material.</summary>
        static DrawPiece Retint(DrawPiece piece, System.Func<ModelPool, Material> pick)
        {
            // Pools the picker answers null for stay the same objects; the Offsets and Identity
            // arrays are shared with the source piece.
            var pools = new ModelPool[piece.Pools.Length];
            for (var p = 0; p < pools.Length; p++)
            {
                var material = pick(piece.Pools[p]);
                pools[p] = material != null
                    ? Twin(piece.Pools[p], material)
                    : piece.Pools[p];
            }
            return new DrawPiece { Pools = pools, Offsets = piece.Offsets, Identity = piece.Identity };
        }

        /// <summary>Every pool but the GPU-resident ones takes the enemy tint.</summary>
        static DrawPiece EnemyPiece(DrawPiece piece)
        {
            LoadMaterials();
            // With no enemy material the same piece comes back untinted.
            return enemyMaterial == null
                ? piece
                : Retint(piece, pool => pool.kind != PoolKind.Band ? enemyMaterial : null);
        }

        /// <summary>The warden's cannon, retinted by its charge range.</summary>
        static DrawPiece WardenPiece(DrawPiece piece, WardenChargeRange range) =>
            Retint(piece, pool => pool.kind == PoolKind.Glow
                ? WardenMaterial(pool.material, range)
                : null);

        /// <summary>The unit's parts with the hologram material on every
        /// non-fallback pool.</summary>
        static DrawPiece[] GhostPiecesFor(UnitRigModel model)
        {
            // Cached per spec key and built from the live pieces, so the live unit's pieces are
            // resolved first.
            var key = model.Spec.key;
            if (GhostPieces.TryGetValue(key, out var cached)) return cached;
            LoadMaterials();
            var live = PiecesForUnit(model);
            var ghost = new DrawPiece[live.Length];
            for (var p = 0; p < live.Length; p++)
            {
                var piece = live[p];
                if (piece == null) continue;
                // Fallback boxes keep their grey material; with no hologram material the live
                // pieces are reused as they are.
                ghost[p] = hologramMaterial != null
                    ? Retint(piece, pool => FallbackPools.Contains(pool) ? null : hologramMaterial)
                    : piece;
            }
            GhostPieces[key] = ghost;
            return ghost;
        }

        /// <summary>The courier's parts without their GPU-resident pools; a piece
        /// left with no pools is null.</summary>
        static DrawPiece[] CourierPiecesFor(UnitRigModel model)
        {
            // Cached per spec key; slots line up with the live pieces, so a body that drops all
            // its pools leaves slot 0 null.
            var key = model.Spec.key;
            if (CourierPieces.TryGetValue(key, out var cached)) return cached;
            var live = PiecesForUnit(model);
            var pieces = new DrawPiece[live.Length];
            for (var p = 0; p < live.Length; p++)
            {
                var piece = live[p];
                if (piece == null) continue;
                var pools = new List<ModelPool>();
                var offsets = new List<Matrix4x4>();
                var identity = new List<bool>();
                for (var q = 0; q < piece.Pools.Length; q++)
                {
                    // Band pools are dropped; the offset and identity flag are added in the same
                    // step so the three lists stay aligned.
                    if (piece.Pools[q].kind == PoolKind.Band) continue;
                    pools.Add(piece.Pools[q]);
                    offsets.Add(piece.Offsets[q]);
                    identity.Add(piece.Identity[q]);
                }
                // A piece with nothing left stays null instead of an empty piece.
                if (pools.Count > 0)
                    pieces[p] = new DrawPiece
                    {
                        Pools = pools.ToArray(), Offsets = offsets.ToArray(), Identity = identity.ToArray()
                    };
            }
            CourierPieces[key] = pieces;
            return pieces;
        }

        /// <summary>The wreck body for a dead foundry: the foundry-wreck- twin of its
        /// model when the library has one. Cached per type; null when there is none.</summary>
        static DrawPiece WreckPiece(FoundryModel model)
        {
            // Null results are cached too, so a foundry type with no wreck model is looked up only
            // once.
            if (WreckPieces.TryGetValue(model.Type, out var cached)) return cached;
            DrawPiece piece = null;
            var modelName = model.Spec.model;
            // A model "foundry-X" maps to "foundry-wreck-X"; names without that prefix get no
            // wreck.
            if (modelName != null && modelName.StartsWith("foundry-"))
            {
                var wreck = "foundry-wreck-" + modelName.Substring("foundry-".Length);
                // Checking the library first keeps a missing wreck from reaching Resolve and
                // raising its missing-model warning.
                if (ModelLibrary.TryGet(wreck, out _))
                {
                    piece = Resolve(wreck, "body");
                    if (piece != null) piece = EnemyPiece(piece);
                }
            }
            WreckPieces[model.Type] = piece;
            return piece;
        }

        /// <summary>
        /// Building the wreck piece here also fills its cache.
        /// </summary>
        public static bool HasFoundryWreck(FoundryModel model) => WreckPiece(model) != null;

        /// <summary>Lowest local Y of the wreck body, cached per type.</summary>
        public static float FoundryWreckMinY(FoundryModel model)
        {
            // Zero is cached when there is no wreck, matching MinY's empty result.
            if (WreckMinY.TryGetValue(model.Type, out var cached)) return cached;
            var piece = WreckPiece(model);
            var minY = piece != null ? MinY(piece) : 0f;
            WreckMinY[model.Type] = minY;
            return minY;
        }

        /// <summary>Resolve one library path, at any node in any model, to the pools it
        /// draws it with at rest. The body and a joint share this: a model that never
        /// articulates has no part nodes, so a joint is just another path into the
        /// same model the body already resolved.</summary>
        static DrawPiece Resolve(string modelKey, string node)
        {
            // Keyed by "model/node"; a null result is cached as well, so a missing path is
            // resolved only once.
            var key = modelKey + "/" + node;
            if (Pieces.TryGetValue(key, out var cached)) return cached;

            DrawPiece piece = null;
            if (ModelLibrary.TryGet(modelKey, out var entry))
            {
                // "body" means part -1, the pools on no part; an unknown node gives no part index
                // and yields a null piece.
                var part = node == "body" ? -1 : entry.PartIndex(node);
                if (node == "body" || part >= 0)
                {
                    var pools = new List<ModelPool>();
                    var offsets = new List<Matrix4x4>();
                    foreach (var pool in entry.pools)
                    {
                        // Pools hidden at rest are left out of every piece.
                        if (pool.part != part || !pool.visibleAtRest) continue;
                        pools.Add(pool);
                        // Body pools use rest-to-model matrices, part pools their part-local ones.
                        offsets.Add(part < 0 ? pool.restToModel : pool.localToPart);
                    }
                    if (pools.Count > 0)
                    {
                        piece = new DrawPiece
                        {
                            Pools = pools.ToArray(),
                            Offsets = offsets.ToArray(),
                            Identity = new bool[pools.Count],
                        };
                        for (var p = 0; p < offsets.Count; p++)
                            piece.Identity[p] = offsets[p] == Matrix4x4.identity;
                    }
                }
            }
            else if (!loggedMissing)
            {
                loggedMissing = true;
                Debug.LogWarning($"[Units] model '{modelKey}' is not in the model library; drawing placeholder boxes");
            }

            Pieces[key] = piece;
            return piece;
        }

        static Material FallbackMaterial()
        {
            // Built once; Lit is tried first and Simple Lit after it.
            if (fallbackMaterial != null) return fallbackMaterial;
            fallbackMaterial = new Material(
                Shader.Find("Universal Render Pipeline/Lit") ??
                Shader.Find("Universal Render Pipeline/Simple Lit"))
            {
                enableInstancing = true,
                color = new Color(0.3f, 0.32f, 0.36f),
            };
            return fallbackMaterial;
        }

        static Mesh Box(Vector3 min, Vector3 max)
        {
            // The cube primitive spans -0.5 to 0.5, so scaling by size and adding the centre maps
            // it onto min..max: with Y from 0 to 0.36, a vertex at 0.5 lands at 0.5 × 0.36 + 0.18
            // = 0.36.
            var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var mesh = primitive.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(primitive);
            // Instantiate gives a private copy, so rewriting its vertices leaves Unity's shared
            // cube mesh untouched.
            var m = Object.Instantiate(mesh);
            var verts = m.vertices;
            var centre = (min + max) * 0.5f;
            var size = max - min;
            for (var i = 0; i < verts.Length; i++)
                verts[i] = Vector3.Scale(verts[i], size) + centre;
            m.vertices = verts;
            // Bounds are recomputed because MinY reads them from the mesh.
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Every call makes a new pool with a new id, even over a shared mesh, and registers it in
        /// FallbackPools so bounds, ghosts and BodyBounds can tell it apart.
        /// </summary>
        static DrawPiece FallbackPiece(Mesh mesh, bool shadows)
        {
            // Ids past the library's own cannot collide with a library pool.
            var pool = new ModelPool
            {
                node = mesh.name,
                mesh = mesh,
                material = FallbackMaterial(),
                castShadow = shadows,
                id = ModelLibrary.PoolCount + extraPools++,
            };
            FallbackPools.Add(pool);
            var piece = new DrawPiece();
            piece.Pools = new[] { pool };
            piece.Offsets = new[] { Matrix4x4.identity };
            piece.Identity = new[] { true };

            return piece;
        }

        static DrawPiece FallbackBox(Vector3 min, Vector3 max, bool shadows)
            => FallbackPiece(Box(min, max), shadows);

        /// <summary>
        /// The body box takes the spec's bounds and casts shadows. Femur, tibia and piston share
        /// one 0.05-wide bone, 1 tall from y 0. The weapon box reaches from -0.1 to 0.3 on x. Every
        /// other piece shares one 0.08 cube.
        /// </summary>
        static DrawPiece Fallback(WalkerPiece piece, WalkerSpec spec)
        {
            switch (piece)
            {
                case WalkerPiece.Body:
                    return FallbackBox(spec.bodyMin.V, spec.bodyMax.V, true);
                case WalkerPiece.Femur:
                case WalkerPiece.Tibia:
                case WalkerPiece.Piston:
                    fallbackBone ??= Box(new Vector3(-0.025f, 0f, -0.025f), new Vector3(0.025f, 1f, 0.025f));
                    return FallbackPiece(fallbackBone, false);
                case WalkerPiece.Weapon:
                    return FallbackBox(new Vector3(-0.1f, -0.05f, -0.05f), new Vector3(0.3f, 0.05f, 0.05f), false);
                default:
                    fallbackBox ??= Box(new Vector3(-0.04f, -0.04f, -0.04f), new Vector3(0.04f, 0.04f, 0.04f));
                    return FallbackPiece(fallbackBox, false);
            }
        }

        static readonly Color ChargeDark = new Color32(0x10, 0x1B, 0x22, 0xff);

        static readonly Color DomeColor = new Color32(0xff, 0x9f, 0x32, 0xff);

        /// <summary>
        /// Sends to the main batcher; corpse drawing passes its own batcher to the overload below.
        /// </summary>
        static void Add(DrawPiece piece, in Matrix4x4 world, in Vector4 owner, in Vector4 state) =>
            Add(batcher, piece, in world, in owner, in state);

        // Everything that draws units goes through these, so they hit every
        // renderer at once instead of the same arguments spelled out at each
        // call site.
        static void Add(InstanceBatcher batcher, DrawPiece piece, in Matrix4x4 world, in Vector4 owner, in Vector4 state)
        {
            var pools = piece.Pools;
            for (var p = 0; p < pools.Length; p++)
            {
                // An identity offset needs no multiply.
                if (piece.Identity[p]) batcher.Add(pools[p], in world, in owner, in state);
                else batcher.Add(pools[p], RigMath.Mul(in world, in piece.Offsets[p]), in owner, in state);
            }
        }

        /// <summary>Adds one entity's posed meshes to the caller's list. True when the
        /// entity was found (a hidden or unsampled one adds nothing); false when it is
        /// unknown, drawing is not ready, or a corpse has no piece.</summary>
        public static bool CollectPosed(int id, List<PosedMesh> into)
        {
            // Nothing can be posed before Init or while the unit jobs are not ready.
            if (batcher == null || !UnitJobs.Ready) return false;
            if (UnitsState.Units.TryGetValue(id, out var m))
            {
                // A hidden unit, or one with no model, counts as found but adds nothing.
                if (m.Hidden || m.Model == null) return true;
                var type = UnitFillType(m.Model);
                // A pooled unit reads the frame's job buffers from Slot × UnitPool.Stride;
                // otherwise its own managed parts and visibility are used.
                if (m.Slot >= 0)
                {
                    var up = UnitJobs.Units;
                    AddLanes(type, up.Parts, up.Visible, null, null, m.Slot * UnitPool.Stride, into);
                }
                else if (m.Parts != null)
                    AddLanes(type, default, default, m.Parts, m.PartVisible, 0, into);
                return true;
            }
            if (UnitsState.Walkers.TryGetValue(id, out var w))
            {
                // Walker parts start at Slot × the table's MaxSlots in the walker pool.
                if (w.Hidden || w.Slot < 0) return true;
                var pool = UnitJobs.Walkers;
                AddLanes(WalkerFillType(w), pool.Parts, pool.Visible, null, null, w.Slot * pool.Table.MaxSlots, into);
                return true;
            }
            if (UnitsState.Foundry.TryGetValue(id, out var f))
            {
                // A foundry with no sample yet adds nothing.
                var pool = UnitJobs.Foundry;
                // A foundry counts as found even when hidden, unslotted or still unsampled.
                if (f.Hidden || f.Slot < 0 || !pool.HasSample(f.Slot)) return true;
                AddLanes(FoundryFillType(f.Model), pool.Parts, pool.Visible, null, null,
                    f.Slot * pool.Table.MaxParts, into);
                return true;
            }
            if (UnitsState.Corpses.TryGetValue(id, out var c))
            {
                // A foundry corpse uses its wreck body or the live body; a walker corpse uses its
                // type's body piece.
                DrawPiece piece = null;
                if (c.Foundry != null)
                    piece = c.Wreck ? WreckPiece(c.Foundry) : PiecesForFoundry(c.Foundry)[0];
                else
                {
                    var spec = WalkerSpecs.Get(c.EnemyType);
                    if (spec != null) piece = PiecesForWalker(spec)[0];
                }
                // Known but with nothing to draw, so the caller sees false.
                if (piece == null) return false;
                for (var p = 0; p < piece.Pools.Length; p++)
                {
                    var pool = piece.Pools[p];
                    // Band pools and pools without a CPU mesh are skipped, as in AddLanes.
                    if (pool.mesh == null || pool.kind == PoolKind.Band) continue;
                    var world = piece.Identity[p] ? c.World : RigMath.Mul(in c.World, in piece.Offsets[p]);
                    into.Add(new PosedMesh { Mesh = pool.mesh, Submesh = pool.submesh, Matrix = world });
                }
                return true;
            }
            // The id matched no unit, walker, foundry or corpse.
            return false;
        }

        /// <summary>One type's lanes, posed into the caller's list: from the frame's
        /// lane buffer when managedParts is null, else from the managed parts and
        /// visibility. Each lane is pose · offset.</summary>
        static void AddLanes(FillType type, NativeArray<Affine> parts, NativeArray<bool> visible,
            Matrix4x4[] managedParts, bool[] managedVisible, int partsBase, List<PosedMesh> into)
        {
            foreach (var lane in type.Lanes)
            {
                // Pools without a CPU mesh pose nothing.
                var pool = lane.Pool;
                // Band pools and pools with no CPU mesh pose nothing.
                if (pool.mesh == null || pool.kind == PoolKind.Band) continue;
                var part = partsBase + lane.Slot;
                // Only variable slots are gated by visibility.
                if (type.VarIndex[lane.Slot] >= 0 &&
                    (managedParts != null ? managedVisible != null && !managedVisible[part] : !visible[part]))
                    continue;
                Matrix4x4 dst;
                if (managedParts == null)
                {
                    // The lane buffer holds affine poses, turned into matrices here.
                    dst = parts[part].ToMatrix();
                }
                else dst = managedParts[part];
                var world = dst;
                // The pool's offset goes on the right of the pose, matching Add.
                if (!lane.Identity) world *= lane.Offset.ToMatrix();
                into.Add(new PosedMesh { Mesh = pool.mesh, Submesh = pool.submesh, Matrix = world });
            }
        }

        static Vector4 OwnerOf(int slot)
        {
            // The owner colour is taken in linear space; alpha is forced to 1.
            var ownerTint = World.OwnerColor(slot).linear;
            return new Vector4(ownerTint.r, ownerTint.g, ownerTint.b, 1f);
        }

        /// <summary>Walker fill lanes: each layout slot takes its piece, and rack rounds
        /// are variable. Keyed by walker type, since one spec is shared by every walker
        /// of its class.</summary>
        static FillType WalkerFillType(WalkerState w)
        {
            // The layout comes from the first walker seen of this type and is reused for all later
            // ones.
            if (WalkerFill.TryGetValue(w.Spec.type, out var cached)) return cached;
            var pieces = PiecesForWalker(w.Spec);
            var layout = w.Layout;
            var drawPieces = new DrawPiece[layout.SlotCount];
            var variable = new bool[layout.SlotCount];
            for (var s = 0; s < layout.SlotCount; s++)
            {
                // Several layout slots may map to one piece through PieceIndex.
                drawPieces[s] = pieces[layout.PieceIndex[s]];
                variable[s] = layout.IsRackRound(s);
            }
            var type = new FillType(drawPieces, variable);
            WalkerFill[w.Spec.type] = type;
            return type;
        }

        /// <summary>
        /// Cached per foundry type; a slot is variable when its part carries a bomb or missile
        /// index ≥ 0, null slots included.
        /// </summary>
        static FillType FoundryFillType(FoundryModel model)
        {
            if (FoundryFill.TryGetValue(model.Type, out var cached)) return cached;
            var pieces = PiecesForFoundry(model);
            var variable = new bool[pieces.Length];
            for (var p = 0; p < pieces.Length; p++)
            {
                var part = model.Spec.parts[p];
                variable[p] = part.bomb >= 0 || part.missile >= 0;
            }
            var type = new FillType(pieces, variable);
            FoundryFill[model.Type] = type;
            return type;
        }

        /// <summary>The live unit's lane types, cached per model key.</summary>
        static FillType UnitFillType(UnitRigModel model)
        {
            // Cached per spec key, matching PiecesForUnit.
            if (UnitFill.TryGetValue(model.Spec.key, out var cached)) return cached;
            var pieces = PiecesForUnit(model);
            var type = new FillType(pieces, UnitVariableSlots(model, pieces.Length));
            UnitFill[model.Spec.key] = type;
            return type;
        }

        /// <summary>Every slot is variable for a model with states; otherwise the
        /// harvester rig decides per slot.</summary>
        static bool[] UnitVariableSlots(UnitRigModel model, int slots)
        {
            var variable = new bool[slots];
            for (var s = 0; s < slots; s++)
                variable[s] = model.HasStates || HarvesterRig.IsVariableSlot(model, s);
            return variable;
        }

        /// <summary>The ghost's lane types: the ghost pieces, with the live unit's
        /// variability.</summary>
        static FillType UnitGhostFillType(UnitRigModel model)
        {
            // Shares UnitVariableSlots with the live type, so ghost lanes gate visibility on the
            // same slots.
            if (UnitGhostFill.TryGetValue(model.Spec.key, out var cached)) return cached;
            var pieces = GhostPiecesFor(model);
            var type = new FillType(pieces, UnitVariableSlots(model, pieces.Length));
            UnitGhostFill[model.Spec.key] = type;
            return type;
        }

        /// <summary>Draws the first <paramref name="count"/> bulwark domes from
        /// DomeMatrices and DomeTints, creating the dome material and mesh on first use.</summary>
        static void DrawDomes(int count)
        {
            // With no camera nothing draws.
            if (World.Camera == null) return;
            if (domeMaterial == null)
            {
                var template = Resources.Load<Material>("PerimeterUnits/UnitDome");
                // A missing or unsupported template leaves domeMaterial null, so the next call
                // tries again.
                if (template == null || !template.shader.isSupported) return;
                domeMaterial = new Material(template) { enableInstancing = true };
                domeBlock = new MaterialPropertyBlock();
                // A radius-5 hemisphere shared by every dome; each instance's matrix scales and
                // places it.
                domeMesh = Hemisphere(5f);
            }
            // The whole tint array is sent, but only the first count entries match drawn
            // instances.
            domeBlock.SetVectorArray("_Tint", DomeTints);
            var renderParams = new RenderParams(domeMaterial)
            {
                camera = World.Camera,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                matProps = domeBlock,
                worldBounds = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f)),
            };
            // The first count matrices are drawn, so count must not exceed MaxDomesPerCall.
            Graphics.RenderMeshInstanced(in renderParams, domeMesh, 0, DomeMatrices, count);
            if (DrawAudit.Enabled)
                DrawAudit.Note(in renderParams, domeMesh, 0, count, "instanced", "units bulwark dome");
        }

        static readonly Matrix4x4[] DomeMatrices = new Matrix4x4[MaxDomesPerCall];
        static readonly Vector4[] DomeTints = new Vector4[MaxDomesPerCall];
        /// <summary>
        /// Both arrays have this length, so one call draws at most 1023 domes.
        /// </summary>
        const int MaxDomesPerCall = 1023;
        // Fill types, cached per walker type, foundry type and unit model key.
        static readonly Dictionary<int, FillType> WalkerFill = new Dictionary<int, FillType>();
        static readonly Dictionary<int, FillType> FoundryFill = new Dictionary<int, FillType>();
        static readonly Dictionary<string, FillType> UnitFill = new Dictionary<string, FillType>();
        static readonly Dictionary<string, FillType> UnitGhostFill = new Dictionary<string, FillType>();

        /// <summary>
        /// Disposed and nulled by Shutdown.
        /// </summary>
        static FillBatch walkerBatch;
        static FillBatch foundryBatch;
        static FillBatch unitBatch;
        static FillBatch pooledUnitBatch;

        /// <summary>
        /// Every resolved "model/node" path, null results included.
        /// </summary>
        static readonly Dictionary<string, DrawPiece> Pieces = new Dictionary<string, DrawPiece>();
        static readonly Dictionary<int, DrawPiece[]> WalkerPieces = new Dictionary<int, DrawPiece[]>();
        static readonly Dictionary<string, DrawPiece[]> UnitPieces = new Dictionary<string, DrawPiece[]>();
        static readonly Dictionary<int, DrawPiece[]> FoundryPieces = new Dictionary<int, DrawPiece[]>();
        static readonly Dictionary<int, float> FoundryMinY = new Dictionary<int, float>();
        /// <summary>
        /// Searched by Contains in BodyBounds, ghost building and CourierPiecesFor, so a lookup
        /// walks the whole list.
        /// </summary>
        static readonly List<ModelPool> FallbackPools = new List<ModelPool>();

        /// <summary>Warden cannon materials, keyed by the material they replace.</summary>
        static readonly Dictionary<Material, Material> WardenMaterials = new Dictionary<Material, Material>();
        static readonly Dictionary<string, DrawPiece[]> GhostPieces = new Dictionary<string, DrawPiece[]>();
        static readonly Dictionary<string, DrawPiece[]> CourierPieces = new Dictionary<string, DrawPiece[]>();
        /// <summary>
        /// Holds null for types with no wreck, so the miss is cached.
        /// </summary>
        static readonly Dictionary<int, DrawPiece> WreckPieces = new Dictionary<int, DrawPiece>();
        static readonly Dictionary<int, float> WreckMinY = new Dictionary<int, float>();

        /// <summary>
        /// Builds a (16 + 1) × (32 + 1) = 561-vertex grid from the pole (y = radius) down to the
        /// rim (y = 0); seam vertices repeat so each ring has 33 entries. 16 × 32 quads × 6 = 3072
        /// indices.
        /// </summary>
        static Mesh Hemisphere(float radius)
        {
            var vertices = new Vector3[(DomeRings + 1) * (DomeSegments + 1)];
            var triangles = new int[DomeRings * DomeSegments * 6];
            var v = 0;
            for (var ring = 0; ring <= DomeRings; ring++)
            {
                var phi = ring * Mathf.PI * 0.5f / DomeRings;
                for (var seg = 0; seg <= DomeSegments; seg++)
                {
                    var theta = seg * Mathf.PI * 2f / DomeSegments;
                    // X is negated, which reverses the direction the segments run around the y
                    // axis.
                    vertices[v++] = new Vector3(
                        -radius * Mathf.Cos(theta) * Mathf.Sin(phi),
                        radius * Mathf.Cos(phi),
                        radius * Mathf.Sin(theta) * Mathf.Sin(phi));
                }
            }
            var t = 0;
            for (var ring = 0; ring < DomeRings; ring++)
            {
                for (var seg = 0; seg < DomeSegments; seg++)
                {
                    // a is this ring's vertex and b the same segment one ring lower; each quad is
                    // split into two triangles.
                    var a = ring * (DomeSegments + 1) + seg;
                    var b = a + DomeSegments + 1;
                    triangles[t++] = a; triangles[t++] = b; triangles[t++] = a + 1;
                    triangles[t++] = b; triangles[t++] = b + 1; triangles[t++] = a + 1;
                }
            }
            var mesh = new Mesh();
            mesh.name = "BulwarkDome";
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            // Only positions and triangles are set; the bounds are recomputed from them.
            mesh.RecalculateBounds();
            return mesh;
        }

        // Bulwark dome resources, created on first draw.
        static Mesh domeMesh;
        static Material domeMaterial;
        static MaterialPropertyBlock domeBlock;
        static readonly BatcherSink Sink = new BatcherSink();

        public static bool DrawCorpses = true;
    }
}
