using UnityEngine;
using UnityEngine.Rendering;
using Perimeter.Client.Game;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// A short-lived patch on a pressed tile that grows and fades. The press event
    /// writes it, so the cue lands under the press rather than under the release.
    /// </summary>
    public sealed class TilePress : IOverlay
    {
        public const float DurationS = 0.35f;
        private const float StartOpacity = 0.55f;
        private const float StartScale = 0.9f;
        private const float EndScale = 1.3f;
        /// <summary>
        /// A ninth press overwrites the oldest slot, even while that patch is still fading.
        /// </summary>
        private const int PoolSize = 8;

        // A hair above the surface so the patch does not z-fight it.
        private const float Lift = 0.03f;
        /// <summary>
        /// 4 segments give 5x5 vertices and 32 triangles per patch.
        /// </summary>
        private const int Segments = 4;

        private readonly Vector2Int[] _cells = new Vector2Int[PoolSize];
        private readonly float[] _remaining = new float[PoolSize];
        private int _next;
        /// <summary>
        /// Records whether the mesh still holds patches, so an empty frame clears it only once.
        /// </summary>
        private bool _drawn;
        /// <summary>
        /// The state whose CellPressed event Press is attached to.
        /// </summary>
        private GameUiState _subscribed;
        private MeshBatch _batch;

        /// <summary>Number of live patches.</summary>
        public int Alive
        {
            get
            {
                int alive = 0;
                for (int i = 0; i < PoolSize; i++)
                {
                    if (_remaining[i] > 0f)
                    {
                        alive++;
                    }
                }

                return alive;
            }
        }

        /// <summary>One eased step: with eased = 1 - (1 - t)^2 the scale runs from 0.9 to
        /// 1.3 and the opacity is 0.55 * (1 - t)^2.</summary>
        public static void Ease(float t, out float scale, out float opacity)
        {
            // Example: t 0.5 gives eased 0.75, opacity 0.1375 and scale 1.2.
            float eased = 1f - (1f - t) * (1f - t);
            opacity = StartOpacity * (1f - eased);
            scale = StartScale + (EndScale - StartScale) * eased;
        }

        public void Init()
        {
            _batch = new MeshBatch("TilePress",
                OverlayDraw.Vertex("TilePress", 3011, true, CullMode.Off, vertexColor: true), MeshTopology.Triangles);
        }

        /// <summary>Starts a patch at the cell, filling the next slot round-robin.</summary>
        public void Press(int x, int y)
        {
            int slot = _next;
            _next = (_next + 1) % PoolSize;
            _cells[slot] = new Vector2Int(x, y);
            // Every press takes its own slot, so pressing the same cell twice shows two
            // overlapping patches.
            _remaining[slot] = DurationS;
        }

        public void Frame(in OverlayFrame f)
        {
            // Follows the current state instance. The handler is detached from the old one, so it
            // is never attached twice or left on a replaced state.
            if (!ReferenceEquals(_subscribed, f.State))
            {
                if (_subscribed != null)
                {
                    _subscribed.CellPressed -= Press;
                }

                _subscribed = f.State;
                if (_subscribed != null)
                {
                    _subscribed.CellPressed += Press;
                }
            }

            bool any = false;
            for (int i = 0; i < PoolSize; i++)
            {
                if (_remaining[i] <= 0f)
                {
                    continue;
                }

                // Begin runs only once some slot is alive. If every such slot expires this frame,
                // the Begin/End pair below leaves the mesh empty.
                if (!any)
                {
                    _batch.Begin();
                    any = true;
                }

                // The time is reduced before drawing, so t is already above zero on the first
                // drawn frame.
                _remaining[i] -= f.Dt;
                if (_remaining[i] <= 0f)
                {
                    _remaining[i] = 0f;
                    continue;
                }

                // t stays strictly between 0 and 1 here.
                Ease(1f - _remaining[i] / DurationS, out float scale, out float opacity);
                Patch(_cells[i], scale, new Color(1f, 1f, 1f, opacity));
            }

            if (any)
            {
                _batch.End();
                _drawn = true;
            }
            else if (_drawn)
            {
                // Nothing alive this frame — empty the mesh once rather than every frame.
                _batch.Begin();
                _batch.End();
                _drawn = false;
            }
        }

        /// <summary>A four-by-four grid of equal quads centred on the tile: 5x5 vertices
        /// so the patch follows the terrain instead of a single flat quad.</summary>
        private void Patch(Vector2Int cell, float scale, Color color)
        {
            float cx = cell.x + 0.5f;
            float cz = cell.y + 0.5f;
            // At the end scale of 1.3, the patch extends 0.15 past the tile on each side.
            float half = scale / 2f;
            float step = scale / Segments;
            int n = Segments + 1;
            // Vertices are added row by row, n per row. The triangle indices below are offsets
            // from the first one.
            int first = -1;
            for (int zi = 0; zi < n; zi++)
            {
                float z = cz - half + zi * step;
                for (int xi = 0; xi < n; xi++)
                {
                    float x = cx - half + xi * step;
                    int v = _batch.Vertex(OverlayDraw.W(x, OverlayDraw.Surface(x, z) + Lift, z), color);
                    if (first < 0)
                    {
                        first = v;
                    }
                }
            }

            for (int row = 0; row < Segments; row++)
            {
                for (int column = 0; column < Segments; column++)
                {
                    // Example: row 1, column 2 uses offsets 7, 8, 12 and 13 from first.
                    int a = first + row * n + column;
                    int b = a + 1;
                    int c = a + n;
                    int d = c + 1;
                    _batch.Triangle(a, c, b);
                    _batch.Triangle(c, d, b);
                }
            }
        }

        public int Submit(Camera camera)
        {
            return _batch.Submit();
        }

        public void Shutdown()
        {
            if (_subscribed != null)
            {
                _subscribed.CellPressed -= Press;
            }

            _subscribed = null;
            _batch?.Release();
            // Clears every slot so that no patch carries over into a later Init.
            System.Array.Clear(_remaining, 0, PoolSize);
        }
    }
}
