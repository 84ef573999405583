using System;
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// Aim of a selected ACU's Overcharge while that command is armed: a ground band
    /// from the ACU towards the pointer, out to the full range, with an edge on each
    /// side and a cap at the far end.
    /// </summary>
    public sealed class OverchargeAim : IOverlay
    {
        /// <summary>
        /// Lift above the sampled terrain at each corner, so the band sits just over the ground.
        /// </summary>
        private const float FloatY = 0.05f;
        private const float PieceLength = 0.5f;
        private const float EdgeWidth = 0.08f;
        /// <summary>
        /// Budget for the whole band. A 12-long line makes 24 pieces of 12 vertices plus a 4-vertex
        /// cap, which is well inside it.
        /// </summary>
        private const int MaxVertices = 1024;

        private static readonly Color Fill = new Color(1f, 0.62f, 0.25f, 0.22f);

        private static readonly Color Edge = new Color(1f, 0.72f, 0.38f, 0.75f);

        private MeshBatch _band;
        /// <summary>
        /// Sentinel cache key. The NaN origin never compares equal to a real position, so the first
        /// armed frame always builds.
        /// </summary>
        private Vector2Int _cell = new Vector2Int(int.MinValue, int.MinValue);
        private Vector2 _from = new Vector2(float.NaN, float.NaN);

        /// <summary>Extends `from` along the direction of the aim point out to the
        /// maximum range of 12. Returns false when the aim point is on `from`.</summary>
        public static bool LineEnd(float fromX, float fromY, float aimX, float aimY, out Vector2 end)
        {
            float dx = aimX - fromX;
            float dy = aimY - fromY;
            float len = Mathf.Sqrt(dx * dx + dy * dy);
            // The pointer cell centre is on the ACU itself. There is no direction, and the band is
            // left empty for this frame.
            if (len < 0.0001f)
            {
                end = new Vector2(fromX, fromY);
                return false;
            }

            // The line is always 12 long, however near or far the pointer is. Example: from
            // (10,10) aiming at (13,14) gives len 5 and end (17.2, 19.6).
            float extra = Balance.COMMANDER_OVERCHARGE_RANGE_TILES;
            end = new Vector2(fromX + dx / len * extra, fromY + dy / len * extra);
            return true;
        }

        public void Init()
        {
            _band = new MeshBatch("OverchargeAim",
                OverlayDraw.Vertex("OverchargeAim", 3008, false, CullMode.Off, vertexColor: true), MeshTopology.Triangles);
            // Hidden until a frame finds the command armed with an own ACU and a pointer cell.
            _band.Visible = false;
        }

        public void Frame(in OverlayFrame f)
        {
            GameUiState s = f.State;

            if (s == null || s.Defeated || s.Mode.Kind != ModeKind.UnitOrder ||
                s.Mode.UnitCommand != ArmedUnitCommand.Overcharge || !OwnAcu(s, f.LocalPlayer, out Vector2 from) ||
                !PerimeterInput.PointerCell(out Vector2Int cell))
            {
                _band.Visible = false;
                return;
            }

            // When shown again with the same cell and ACU position, the mesh from the earlier
            // build is reused as it is.
            _band.Visible = true;

            // Nothing moved — the mesh already holds this line.
            if (cell == _cell && from == _from)
            {
                return;
            }

            // The key is stored before building, so an empty zero-length result is not rebuilt
            // until the pointer or the ACU moves.
            _cell = cell;
            _from = from;
            _band.Begin();

            // Aims at the centre of the pointer cell, not at its corner.
            if (LineEnd(from.x, from.y, cell.x + 0.5f, cell.y + 0.5f, out Vector2 end))
            {
                Build(from, end);
            }

            _band.End();
        }

        /// <summary>Position of the first selected ACU owned by the local player.</summary>
        private static bool OwnAcu(GameUiState state, string localPlayer, out Vector2 at)
        {
            at = default;
            if (state.Selection.Kind != SelectionKind.Entities || string.IsNullOrEmpty(localPlayer))
            {
                return false;
            }

            EntityTable entities = World.Entities;
            for (int i = 0; i < state.Selection.Entities.Count; i++)
            {
                // Selection entries that are no longer in the entity table are skipped. The first
                // match wins.
                if (!entities.TryGetIndex(state.Selection.Entities[i].Id, out int index))
                {
                    continue;
                }

                ref EntityRecord e = ref entities[index];
                if (e.Kind == EntityKind.Unit && e.Type == (int)UnitType.Commander && e.Owner == localPlayer)
                {
                    at = new Vector2(e.X, e.Y);
                    return true;
                }
            }

            return false;
        }

        /// <summary>The band split into pieces along the line, each a fill quad across the
        /// full width and an edge quad on each side, then a cap quad at the far end.</summary>
        private void Build(Vector2 from, Vector2 to)
        {
            Vector2 span = to - from;
            float length = span.magnitude;
            Vector2 u = span / length; // length>0 (caller), so u is finite
            Vector2 n = new Vector2(-u.y, u.x);
            // Half-width 0.75 gives a band 1.5 wide. Each edge strip takes the outer 0.08 of its
            // side.
            float half = 0.75f;

            // Short pieces let every corner follow the terrain through Corner. A 12-long line
            // gives 24 pieces.
            int pieces = Mathf.Max(1, Mathf.CeilToInt(length / PieceLength));
            for (int i = 0; i < pieces; i++)
            {
                // Three quads per piece make 12 vertices. Once the budget is reached, the
                // remaining pieces and the cap are dropped.
                if (_band.VertexCount + 12 > MaxVertices)
                {
                    return;
                }

                Vector2 a0 = from + u * (length * i / pieces);
                Vector2 b0 = from + u * (length * (i + 1) / pieces);
                Strip(a0, b0, n, -half, half, Fill);
                Strip(a0, b0, n, half - EdgeWidth, half, Edge);
                Strip(a0, b0, n, -half, -half + EdgeWidth, Edge);
            }

            // The cap covers the last 0.12 of the line (EdgeWidth * 1.5).
            Vector2 capEnd = to - u * EdgeWidth * 1.5f;
            Strip(capEnd, to, n, -half, half, Edge);
        }

        /// <summary>One quad of the band between two points along the line, offset
        /// across it from n*left to n*right.</summary>
        private void Strip(Vector2 a, Vector2 b, Vector2 n, float left, float right, Color color)
        {
            // Culling is off for this material, so the winding of the corners does not matter.
            _band.Quad(Corner(a + n * left), Corner(b + n * left),
                Corner(b + n * right), Corner(a + n * right), color);
        }

        /// <summary>One band corner, floated just above the terrain surface.</summary>
        private static Vector3 Corner(Vector2 p)
        {
            return OverlayDraw.W(p.x, OverlayDraw.Surface(p.x, p.y) + FloatY, p.y);
        }

        public int Submit(Camera camera)
        {
            return _band.Submit();
        }

        public void Shutdown()
        {
            _band?.Release();
        }
    }
}
