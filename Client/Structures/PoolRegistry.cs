/*
 * Keeps a flat list of draw pools that ModelRigs and other callers register. Once per frame
 * StructureUploadSystem submits every pool to World.Camera. Submitting moves each pool's Count
 * into LastCount and zeroes Count, so Breakdown, LastCountOf and LastCountEndingWith always report
 * the previous submit's totals. Clear releases every pool and then resets ModelRigs, whose caches
 * hold references to these pools.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Structures
{
    // Every draw pool, submitted once per frame.
    public static class PoolRegistry
    {
        /// <summary>
        /// Written only by SubmitAll: LastCalls is the sum of the Submit return values, and
        /// LastInstances is the sum of the pool counts before they are zeroed.
        /// </summary>
        public static int LastCalls, LastInstances;

        static readonly List<DrawPool> Pools = new List<DrawPool>();

        /// <summary>
        /// Returns its argument so callers can register and keep a pool in one expression;
        /// ModelRigs caches the result so it does not add the same pool again.
        /// </summary>
        public static DrawPool Add(DrawPool pool)
        {
            Pools.Add(pool);
            return pool;
        }

        // Where the last frame's triangles went, by pool, largest first.
        public static string Breakdown(int top)
        {
            var ranked = new List<KeyValuePair<long, string>>();
            long total = 0;
            for (var i = 0; i < Pools.Count; i++)
            {
                var pool = Pools[i];
                if (pool.LastCount == 0 || pool.Mesh == null) continue;
                // Per-instance triangles are the submesh index count divided by 3. For example, 36
                // indices drawn 10 times gives 10 * 12 = 120. The int-by-uint product is a long.
                var tris = pool.LastCount * (pool.Mesh.GetIndexCount(pool.Submesh) / 3);
                total += tris;
                ranked.Add(new KeyValuePair<long, string>(tris, pool.Name + " x" + pool.LastCount + " = " + tris));
            }
            ranked.Sort((a, b) => b.Key.CompareTo(a.Key));
            var sb = new StringBuilder();
            sb.Append("  structure triangles (one pass) ").Append(total).AppendLine();
            // `top` limits only the listed lines; the total line still counts every pool.
            for (var i = 0; i < ranked.Count && i < top; i++)
                sb.Append("    ").Append(ranked[i].Value).AppendLine();
            return sb.ToString();
        }

        public static int LastCountOf(string prefix)
        {
            var count = 0;
            for (var i = 0; i < Pools.Count; i++)
                if (Pools[i].Name.StartsWith(prefix, System.StringComparison.Ordinal)) count += Pools[i].LastCount;
            return count;
        }

        public static int LastCountEndingWith(string suffix)
        {
            var count = 0;
            for (var i = 0; i < Pools.Count; i++)
                if (Pools[i].Name.EndsWith(suffix, System.StringComparison.Ordinal)) count += Pools[i].LastCount;
            return count;
        }

        // Submits every pool for this camera, then keeps its count as the last
        // frame's and starts the next frame from zero.
        public static void SubmitAll(Camera camera)
        {
            var calls = 0; var instances = 0;
            for (var i = 0; i < Pools.Count; i++)
            {
                var pool = Pools[i];
                instances += pool.Count;
                calls += pool.Submit(camera);
                // Count is read for the totals and copied to LastCount before it is reset, so
                // queries between frames see what was queued since the previous submit.
                pool.LastCount = pool.Count;
                pool.Count = 0;
            }
            LastCalls = calls;
            LastInstances = instances;
        }

        public static void Clear()
        {
            for (var i = 0; i < Pools.Count; i++) Pools[i].Release();
            Pools.Clear();
            // Runs after the release so cached rigs and item pools do not keep pointing at
            // released pools.
            ModelRigs.Reset();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay() { Pools.Clear(); }
    }

    // Submits all pools once per frame and releases them on shutdown.
    internal sealed class StructureUploadSystem : IFrameSystem
    {
        public int Order { get { return 900; } }
        public string Stage { get { return "uploads"; } }
        public void Init() { }
        public void Frame(float dt)
        {
            var started = StructureTimings.Start();
            // The finally block records the upload timing even if a submit throws.
            try { PoolRegistry.SubmitAll(World.Camera); }
            finally { StructureTimings.Stop(StructureTimings.Uploads, started); }
        }
        public void Shutdown() { PoolRegistry.Clear(); }
    }
}
