/*
 * While the order input holds route targets, tints their target tiles on a ground layer and draws
 * copies of the target structures in a pulsing amber, with the one under the pointer in white.
 * Tiles are rewritten only when the route version changes, and _lit records which cells were
 * written so the next write clears only those cells. The model list is cleared and refilled every
 * frame.
 */
using System.Collections.Generic;
using Perimeter.Client.Game;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// Entities and tiles the armed route command can point at.
    /// </summary>
    public sealed class RouteTargetHighlight : IOverlay
    {
        private ModelDraws _models;
        private GroundOverlayLayer _tiles;
        /// <summary>
        /// Cell indices lit by the last write, cleared before the next write.
        /// </summary>
        private readonly List<int> _lit = new List<int>(256);
        /// <summary>
        /// -1 means no route state has been written, which forces a write.
        /// </summary>
        private int _version = -1;
        private float _time;

        public void Init()
        {
            _models = new ModelDraws("RouteTargets",
                OverlayDraw.Vertex("RouteTargets", OverlayQueue.RouteModels, true, CullMode.Back, false, 0.01f));
            _tiles = new GroundOverlayLayer("RouteTargetTiles", 0.07f, OverlayQueue.GroundTiles) { Opacity = 0.30f };
            _version = -1;
        }

        public void Frame(in OverlayFrame f)
        {
            // Cleared every frame, including when hidden, so models from an earlier frame are
            // never submitted.
            _models.Clear();
            OrderInput input = OrdersCore.Input;
            RouteTargetState routes = input?.Routes;
            if (routes == null || routes.Empty || f.State == null)
            {
                // Lit cells are wiped before hiding, so showing the layer again does not bring
                // back old tiles.
                if (_lit.Count > 0)
                {
                    WriteTiles(null);
                }

                _tiles.Visible = false;
                // Reset so that the next routes are written even if their version equals the last
                // one.
                _version = -1;
                return;
            }

            if (routes.Version != _version)
            {
                _version = routes.Version;
                WriteTiles(routes);
            }

            _tiles.Visible = _lit.Count > 0;
            _time += f.Dt;
            // The sine swings the alpha between 0.23 and 0.37, with a period of 2π/3, about 2.1
            // seconds.
            Color ring = OverlayDraw.Hex(0xFFCF32,
                0.23f + 0.07f * (1f + Mathf.Sin(_time * 3f)));
            Color hover = new Color(1, 1, 1, 0.58f);
            EntityTable entities = World.Entities;
            for (int i = 0; i < routes.EntityIds.Count; i++)
            {
                int id = routes.EntityIds[i];
                if (!entities.TryGetIndex(id, out int index))
                {
                    continue;
                }

                ref EntityRecord e = ref entities[index];
                // Non-structure targets get no model; they can only appear as tiles.
                if (e.Kind != EntityKind.Structure)
                {
                    continue;
                }

                Vector2Int anchor = OverlayGeometry.Anchor(in e);
                bool pointed = routes.HoverKind == RouteHoverKind.Entity && routes.HoverId == id;
                _models.AddEntity(id, ModelLibrary.ForType(e.Type),
                    ModelDraws.StructureRoot(e.Type, anchor.x, anchor.y, OverlayGeometry.FootRot(in e)),
                    pointed ? hover : ring);
            }
        }

        private void WriteTiles(RouteTargetState routes)
        {
            Color32[] cells = _tiles.Cells;
            // Without cells nothing is cleared, and _lit keeps its old indices.
            if (cells == null)
            {
                return;
            }

            int size = _tiles.Size;
            for (int i = 0; i < _lit.Count; i++)
            {
                cells[_lit[i]] = default;
            }

            _lit.Clear();
            if (routes != null)
            {
                for (int i = 0; i < routes.Tiles.Count; i++)
                {
                    Vector2Int tile = routes.Tiles[i];
                    // Tiles outside the square layer are skipped.
                    if (tile.x < 0 || tile.y < 0 || tile.x >= size || tile.y >= size)
                    {
                        continue;
                    }

                    // Row-major index into the square cell array.
                    int index = tile.y * size + tile.x;
                    cells[index] = new Color32(255, 207, 50, 255);
                    _lit.Add(index);
                }
            }

            // Called once after all cell edits in this write.
            _tiles.Apply();
        }

        public int Submit(Camera camera)
        {
            return _tiles.Submit() + _models.Submit();
        }

        public void Shutdown()
        {
            _models?.Release();
            _tiles?.Release();
            _lit.Clear();
        }
    }
}
