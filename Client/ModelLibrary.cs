using System;
using System.Collections.Generic;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;

namespace Perimeter.Client
{
    public enum PoolKind { Opaque = 0, Glow = 1, Band = 2 }

    /// <summary>One (submesh, material) pair inside a model.</summary>
    [Serializable] public class ModelPool
    {
        public string node;            // glResource node id
        [NonSerialized] public int id; // the library's dense pool registry index
        /// <summary>"kind key" label of the owning model.</summary>
        [NonSerialized] public string modelLabel;
        public PoolKind kind;
        public Mesh mesh;
        public int submesh;
        public Material material;
        public int triangles;
        public int part = -1;            // part index
        public Matrix4x4 restToModel = Matrix4x4.identity;
        public Matrix4x4 localToPart = Matrix4x4.identity;
        public bool castShadow = true;
        public bool visibleAtRest = true;
    }

    /// <summary>One runtime part of a compound structure. Parents precede their children,
    /// so a forward pass over <see cref="ModelEntry.parts"/> composes worlds.</summary>
    [Serializable] public class ModelPart
    {
        public string name;            // instance node id
        public PartRole role;
        public float rate, amplitude, periodS, phase; // pose parameters, model-local
        public float rest, min, max;   // articulation value and limits
        /// <summary>Joint/slide drive: actuation lamp and state key.</summary>
        public string lit, stateKey;
        /// <summary>The part's glResource JSON, or null.</summary>
        public string json;
        public int parent = -1;        // index into ModelEntry.parts; -1 = the model root
        public bool initiallyVisible = true;
        public Matrix4x4 restLocal = Matrix4x4.identity;    // part to parent
        public Matrix4x4 restToModel = Matrix4x4.identity;  // part to model root
        /// <summary>The unit direction of motion, model-local.</summary>
        public Vector3 axis = Vector3.up;

        /// <summary>The part's own motion at time t, model-local. Roles other than spin and
        /// stroke return identity.</summary>
        public Matrix4x4 MotionAt(float t)
        {
            switch (role)
            {
                case PartRole.Spin:
                    // rate is in turns per unit of t. For example, rate 0.5 at t = 1 gives 180
                    // degrees.
                    return Matrix4x4.Rotate(Quaternion.AngleAxis(rate * t * 360f, axis));
                case PartRole.Stroke:
                    // A zero or negative period falls back to 1 so the division stays finite.
                    var p = periodS > 0f ? periodS : 1f;
                    // The offset runs from 0 to 1 and back. With phase 0 it is 0 at t = 0 and 1 at
                    // half a period. phase is a fraction of a cycle.
                    var offset = (1f - Mathf.Cos(2f * Mathf.PI * (t / p + phase))) * 0.5f;
                    return Matrix4x4.Translate(axis * (amplitude * offset));
                default:
                    return Matrix4x4.identity;
            }
        }
    }

    [Serializable] public class ModelAnchor
    {
        public string name;
        public Vector3 position;
        public Vector3 normal;
        public int part = -1;
    }

    /// <summary>One catalog model in Unity terms: its pools, parts and anchors.</summary>
    [Serializable] public class ModelEntry
    {
        public string key;
        public string family;
        public string kind;
        public Bounds bounds;
        public float height;
        public int triangles;
        public TextAsset rig;
        public Vector2Int footprint = Vector2Int.one;
        public ModelPool[] pools = Array.Empty<ModelPool>();
        public ModelPart[] parts = Array.Empty<ModelPart>();
        public ModelAnchor[] anchors = Array.Empty<ModelAnchor>();

        public int PartIndex(string name)
        {
            for (var i = 0; i < parts.Length; i++) if (parts[i].name == name) return i;
            return -1;
        }

        /// <summary>The first part with the given role, -1 when the model has none.</summary>
        public int PartIndex(PartRole role)
        {
            for (var i = 0; i < parts.Length; i++) if (parts[i].role == role) return i;
            return -1;
        }

        /// <summary>Compose every part's world matrix from the model placement, the per-part
        /// motion, and the rest transforms, in one forward pass (parents precede children).</summary>
        public void PoseParts(in Matrix4x4 modelToWorld, Matrix4x4[] motion, Matrix4x4[] partToWorld)
        {
            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                // A parent index must be below i, or this reads a world matrix not yet written
                // this pass. partToWorld needs at least parts.Length entries.
                var parent = part.parent < 0 ? modelToWorld : partToWorld[part.parent];
                var local = part.restLocal;
                // An all-zero entry (m33 == 0) means no motion for that part. A null or short
                // motion array leaves the remaining parts at rest.
                if (motion != null && i < motion.Length && motion[i].m33 != 0f) local *= motion[i];
                partToWorld[i] = parent * local;
            }
        }
    }

    public static class ModelLibrary
    {
        public const string ResourcePath = "PerimeterModelLibrary";

        static ModelLibraryAsset asset;
        static readonly Dictionary<string, ModelEntry> byKey = new Dictionary<string, ModelEntry>();
        static int poolCount;
        static bool reported;

        public static bool Loaded => asset != null;
        public static int PoolCount { get { Load(); return poolCount; } }
        public static IReadOnlyList<ModelEntry> All { get { Load(); return asset != null ? asset.models : Array.Empty<ModelEntry>(); } }

        public static void Load()
        {
            // Loads once. When the asset is missing, every call tries again but the error is
            // logged only once.
            if (asset != null) return;
            asset = Resources.Load<ModelLibraryAsset>(ResourcePath);
            if (asset == null)
            {
                if (!reported)
                {
                    reported = true;
                    Debug.LogError($"[Models] Resources/{ResourcePath} is missing. " +
                        "Run apps/unity-client/Tools~/models/setup.ps1.");
                }
                return;
            }
            // The lookup and ids are rebuilt only after a successful load.
            byKey.Clear();
            poolCount = 0;
            foreach (var model in asset.models)
            {
                // With a duplicate key the later model wins the lookup, but both models' pools
                // still get ids.
                byKey[model.key] = model;
                // Ids are dense, running from 0 to PoolCount - 1 in asset order.
                foreach (var pool in model.pools) { pool.id = poolCount++; pool.modelLabel = $"{model.kind} {model.key}"; }
            }
            // Each shared material with a full set of ten lamp colors receives them.
            foreach (var entry in asset.materialLamps)
                if (entry.material != null && entry.lamps != null && entry.lamps.Length == 10)
                    entry.material.SetVectorArray("_LampColors", entry.lamps);
        }

        public static ModelEntry Get(string modelKey)
        {
            Load();
            // A null key throws KeyNotFoundException here rather than the dictionary's
            // ArgumentNullException.
            if (modelKey != null && byKey.TryGetValue(modelKey, out var model)) return model;
            throw new KeyNotFoundException($"[Models] no model '{modelKey}' in the library");
        }

        public static bool TryGet(string modelKey, out ModelEntry model)
        {
            Load();
            model = null;
            // A null or empty key returns false with model left null.
            return !string.IsNullOrEmpty(modelKey) && byKey.TryGetValue(modelKey, out model);
        }

        /// <summary>The catalog type's model, or null when the type is unknown or has no
        /// model in the library.</summary>
        public static ModelEntry ForType(int simType) =>
            Catalog.Get(simType) is { } info && TryGet(info.model, out var model) ? model : null;
    }

    /// <summary>Ten lamp colors for one shared material.</summary>
    [Serializable] public class MaterialLamps
    {
        public Material material;
        public Vector4[] lamps = new Vector4[10];
    }

    public class ModelLibraryAsset : ScriptableObject
    {
        public string importedAt;
        public List<ModelEntry> models = new List<ModelEntry>();
        public List<MaterialLamps> materialLamps = new List<MaterialLamps>();
    }
}
