using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client
{
    // Placeholder art: one instanced cube per entity, coloured and scaled by entity kind. Only entities whose
    // kind or type no concrete rendering system claimed are drawn, so concrete models never compete with the cubes.
    public static class Placeholders
    {
        // One flag per kind, or per creation type: a concrete renderer that draws every entity of its kind, or
        // just its own creation types, claims the whole kind or those types so the cubes never double-draw.
        public static bool GroundClaimed { get; private set; }
        public static void ClaimKind(EntityKind kind)
        {
            KindClaimed[(int)kind] = true;
        }

        public static void ClaimType(int simType)
        {
            TypeClaimed.Add(simType);
            if (simType >= _typeClaimedFast.Length)
            {
                System.Array.Resize(ref _typeClaimedFast, simType + 64);
            }
            _typeClaimedFast[simType] = true;
        }

        // The placeholder cube system, drawn in the uploads stage; the claims above gate which entities it draws.
        public static IFrameSystem CreateSystem()
        {
            return new PlaceholderSystem();
        }

        public static void ClaimGround()
        {
            GroundClaimed = true;
        }

        public static bool Draws(in EntityRecord rec)
        {
            if (Disabled || KindClaimed[(int)rec.Kind])
            {
                return false;
            }
            return rec.Type < 0 || rec.Type >= _typeClaimedFast.Length || !_typeClaimedFast[rec.Type];
        }

        // Turns all placeholder drawing off, ground and sun included.
        public static bool Disabled;

        static readonly bool[] KindClaimed = new bool[5];
        static readonly HashSet<int> TypeClaimed = new HashSet<int>();
        static bool[] _typeClaimedFast = new bool[0];

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay()
        {
            System.Array.Clear(KindClaimed, 0, KindClaimed.Length);
            TypeClaimed.Clear();
            _typeClaimedFast = new bool[0];
            GroundClaimed = false;
            Disabled = false;
        }
    }

    // The placeholder body view: cube instances per kind, batched in chunks of at most 1023 instances so entity
    // count is never capped, flushed in the uploads stage. Ground and sun are plain GameObjects shown until the
    // ground is claimed.
    internal sealed class PlaceholderSystem : IFrameSystem
    {
        // Instances per RenderMeshInstanced call.
        const int Batch = InstanceBatcher.MaxPerCall;

        static readonly Color[] KindColors =
        {
            new Color(0.80f, 0.20f, 0.80f), // Unit: magenta
            new Color(0.55f, 0.60f, 0.68f), // Structure: steel
            new Color(0.25f, 0.60f, 1.00f), // Projectile: blue
            new Color(1.00f, 0.25f, 0.20f), // red
            new Color(0.35f, 0.20f, 0.18f), // scorched brown
        };

        static readonly Vector3[] KindScale =
        {
            new Vector3(0.60f, 0.60f, 0.60f),
            new Vector3(1.60f, 1.20f, 1.60f),
            new Vector3(0.80f, 0.80f, 0.80f),
            new Vector3(0.70f, 0.70f, 0.70f),
            new Vector3(0.80f, 0.30f, 0.80f),
        };

        readonly Material[] _materials = new Material[5];
        readonly List<Matrix4x4[]>[] _chunks = new List<Matrix4x4[]>[5];
        readonly int[] _counts = new int[5];
        Mesh _cube;
        GameObject _ground;
        GameObject _light;

        public int Order { get { return 1290; } }
        public string Stage { get { return "uploads"; } }

        public void Init()
        {
            var fromResources = Resources.Load<Material>("PerimeterPlaceholder");
            var probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _cube = probe.GetComponent<MeshFilter>().sharedMesh;
            var fallback = probe.GetComponent<MeshRenderer>().sharedMaterial;
            Object.Destroy(probe);
            for (int k = 0; k < 5; k++)
            {
                var m = new Material(fromResources != null ? fromResources : fallback) { enableInstancing = true };
                m.color = KindColors[k];
                if (m.HasProperty("_BaseColor"))
                {
                    m.SetColor("_BaseColor", KindColors[k]);
                }
                _materials[k] = m;
                _chunks[k] = new List<Matrix4x4[]>();
            }
            if (World.Map == null)
            {
                return;
            }
            // Ground: a flat quad sized to the map.
            _ground = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _ground.name = "PlaceholderGround";
            Object.Destroy(_ground.GetComponent<Collider>());
            float size = World.Map.Size;
            var gt = _ground.transform;
            gt.position = Coords.WorldToUnity(size * 0.5f, 0f, size * 0.5f);
            gt.rotation = Quaternion.Euler(90f, 0f, 0f);
            gt.localScale = new Vector3(size, size, 1f);
            var g = new Material(fromResources != null ? fromResources : fallback);
            var gc = new Color(0.22f, 0.27f, 0.22f);
            g.color = gc;
            if (g.HasProperty("_BaseColor"))
            {
                g.SetColor("_BaseColor", gc);
            }
            _ground.GetComponent<MeshRenderer>().sharedMaterial = g;
            // Sun: a directional light with soft shadows for the lit cubes.
            _light = new GameObject("PlaceholderSun");
            var light = _light.AddComponent<Light>();
            light.type = LightType.Directional;
            light.shadows = LightShadows.Soft;
            _light.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        }

        public void Frame(float dt)
        {
            if (_ground != null)
            {
                bool show = !Placeholders.Disabled && !Placeholders.GroundClaimed;
                if (_ground.activeSelf != show)
                {
                    _ground.SetActive(show);
                }
                if (_light.activeSelf != show)
                {
                    _light.SetActive(show);
                }
            }
            if (Placeholders.Disabled)
            {
                return;
            }
            for (int k = 0; k < 5; k++)
            {
                _counts[k] = 0;
            }
            var items = World.Entities.Items;
            int n = World.Entities.Count;
            for (int i = 0; i < n; i++)
            {
                ref var rec = ref items[i];
                if (!Placeholders.Draws(in rec))
                {
                    continue;
                }
                int k = (int)rec.Kind;
                int c = _counts[k];
                int ci = c / Batch;
                var chunks = _chunks[k];
                if (ci == chunks.Count)
                {
                    chunks.Add(new Matrix4x4[Batch]);
                }
                var scale = KindScale[k];
                var pos = Coords.ToUnity(rec.X, rec.Y, World.HeightAt(rec.X, rec.Y) + scale.y * 0.5f);
                chunks[ci][c % Batch] = Matrix4x4.TRS(pos, Coords.YawToUnity(rec.Kind == EntityKind.Structure ? 0f : rec.Rot), scale);
                _counts[k] = c + 1;
            }
            for (int k = 0; k < 5; k++)
            {
                int count = _counts[k];
                if (count == 0)
                {
                    continue;
                }
                var rp = new RenderParams(_materials[k])
                {
                    camera = World.Camera,
                    shadowCastingMode = ShadowCastingMode.On,
                    receiveShadows = true,
                };
                var chunks = _chunks[k];
                for (int off = 0, b = 0; off < count; off += Batch, b++)
                {
                    Graphics.RenderMeshInstanced(rp, _cube, 0, chunks[b], Mathf.Min(Batch, count - off));
                    DrawAudit.Note(in rp, _cube, 0, Mathf.Min(Batch, count - off), "instanced");
                }
            }
        }

        public void Shutdown()
        {
            if (_ground != null)
            {
                Object.Destroy(_ground);
            }
            if (_light != null)
            {
                Object.Destroy(_light);
            }
        }
    }
}
