using Perimeter.Client;
using Perimeter.Client.Packed;
using UnityEngine;

namespace Perimeter.Client
{
    /// <summary>
    /// The ground's vertical facts, answered from the world's height sampler.
    ///
    /// The height bounds are found by scanning every corner post once per
    /// sampler and map size, and are used to limit the ray march.
    /// </summary>
    public static class GroundSurface
    {
        static HeightSampler _scannedSampler;
        static int _scannedSize;
        static float _minHeight;
        static float _maxHeight;

        /// <summary>The height of the ground at a world point.</summary>
        public static float SurfaceHeight(float worldX, float worldZ)
        {
            // The sampler is read half a cell behind world coordinates: world x 1 reads it at 0.5.
            return World.HeightAt(worldX - 0.5f, worldZ - 0.5f);
        }

        /// <summary>A cell's height: the mean of its four corner posts.</summary>
        public static float CellHeight(int x, int y)
        {
            return (SurfaceHeight(x, y) + SurfaceHeight(x + 1, y)
                + SurfaceHeight(x, y + 1) + SurfaceHeight(x + 1, y + 1)) * 0.25f;
        }

        /// <summary>The lowest the ground gets, by scanning its corner posts.</summary>
        public static float MinHeight
        {
            get { Scan(); return _minHeight; }
        }

        /// <summary>The highest the ground gets, by scanning its corner posts.</summary>
        public static float MaxHeight
        {
            get { Scan(); return _maxHeight; }
        }

        public static int Size => World.Map == null ? Perimeter.Mapgen.MapgenConstants.MAP_SIZE : World.Map.Size;

        /// <summary>Forgets the scanned bounds, for a map loaded twice.</summary>
        public static void Invalidate()
        {
            _scannedSampler = null;
        }

        private static void Scan()
        {
            int size = Size;
            // The cache is keyed on the delegate instance and the size; new data behind the same
            // delegate needs Invalidate.
            if (ReferenceEquals(_scannedSampler, World.HeightAt) && _scannedSize == size) return;

            _scannedSampler = World.HeightAt;
            _scannedSize = size;

            float min = float.PositiveInfinity;
            float max = float.NegativeInfinity;
            // Bounds are inclusive, so a 512 map scans 513 × 513 posts.
            for (int yi = 0; yi <= size; yi++)
                for (int xi = 0; xi <= size; xi++)
                {
                    float h = SurfaceHeight(xi, yi);
                    if (h < min) min = h;
                    if (h > max) max = h;
                }
            _minHeight = min;
            _maxHeight = max;
        }

        /// <summary>
        /// Where a ray meets the ground's surface; false when the ray does not
        /// point down or leaves the height band without meeting it.
        /// </summary>
        public static bool March(Vector3 origin, Vector3 dir, float step, out Vector3 hit)
        {
            hit = default;
            // A ray that does not point down cannot meet the ground from above.
            if (dir.y >= 0f) return false;

            // Since dir.y is negative, reach comes before exit; an origin already below the
            // maximum starts the march at t 0.
            float reach = (MaxHeight - origin.y) / dir.y;
            float exit = (MinHeight - origin.y) / dir.y;

            // The step is in the ray's parameter, which is world distance only for a unit-length
            // direction.
            for (float t = Mathf.Max(0f, reach); t <= exit; t += step)
            {
                float worldX = origin.x + dir.x * t;
                float worldZ = origin.z + dir.z * t;

                float height = SurfaceHeight(worldX, worldZ);
                if (origin.y + dir.y * t <= height)
                {
                    // The hit reports the ground height, not the ray's height; it is accurate to
                    // within one step along the ray.
                    hit = new Vector3(worldX, height, worldZ);
                    return true;
                }
            }
            return false;
        }
    }
}
