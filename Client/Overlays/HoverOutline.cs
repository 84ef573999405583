using Perimeter.Client.Game;
using UnityEngine;
using UnityEngine.Rendering;
namespace Perimeter.Client.Overlays
{
    /// <summary>The mouse over a selectable target, drawn as a RIM: the target's own meshes re-drawn as inflated back-faces (shared via <see cref="OutlineShells"/>) under one depth-tested material.</summary>
    public sealed class HoverOutline : IOverlay
    {
        const float Inflate = 0.035f;
        const float Opacity = 0.72f;

        /// <summary>Node amber, enemy crimson, friendly cyan.</summary>
        public static int RimHex(HoverKind kind, bool enemy)
        {
            if (kind == HoverKind.Node) return 0xF0C81E;
            return enemy ? 0xFF1F2F : 0x5FD8FF; // amber node rim, crimson enemy, cyan friendly
        }

        ModelDraws _shells;

        public void Init()
        {
            _shells = new ModelDraws("HoverOutline", OverlayDraw.Vertex("HoverOutline", OverlayQueue.Hover, true, CullMode.Front, false, Inflate, false, false)) { Shells = true };
        }

        public void Frame(in OverlayFrame f)
        {
            // Cleared every frame, so the rim goes away as soon as the hover leaves or the entity
            // is gone.
            _shells.Clear();
            var input = OrdersCore.Input;
            if (input == null || f.State == null) return;
            var hover = input.Hover;
            // Only model and node hovers get a rim; other hover kinds draw nothing.
            if (hover.Kind != HoverKind.Entity && hover.Kind != HoverKind.Node) return;
            int ix;
            if (!World.Entities.TryGetIndex(hover.Id, out ix)) return;
            ref var r = ref World.Entities[ix];
            // A chopper always takes the enemy rim colour, whatever hover.Enemy says.
            var rim = OverlayDraw.Hex(RimHex(hover.Kind, hover.Enemy || r.Kind == EntityKind.Enemy), Opacity);
            switch (r.Kind)
            {
                case EntityKind.Structure:
                    var anchor = OverlayGeometry.Anchor(in r);
                    _shells.AddEntity(r.Id, ModelLibrary.ForType(r.Type), ModelDraws.StructureRoot(r.Type, anchor.x, anchor.y, OverlayGeometry.FootRot(in r), 0f), rim);
                    break;
                case EntityKind.Unit:
                case EntityKind.Enemy:
                    if (f.IconMode) break; // icon mode: movers get no rim
                    if (r.Kind == EntityKind.Enemy && !World.VisibleAt(r.X, r.Y)) break; // a hidden chopper gets no rim
                    _shells.AddEntity(r.Id, ModelLibrary.ForType(r.Type), ModelDraws.MoverRoot(in r), rim);
                    break;
                // Other kinds use the mover root and, unlike units and choppers, keep their rim in
                // icon mode.
                default:
                    _shells.AddEntity(r.Id, ModelLibrary.ForType(r.Type), ModelDraws.MoverRoot(in r), rim);
                    break;
            }
        }

        public int Submit(Camera camera) { return _shells.Submit(); }

        public void Shutdown()
        {
            if (_shells != null) _shells.Release();
            // Also releases the shells shared via OutlineShells, even when _shells was never
            // created.
            OutlineShells.Release();
        }
    }
}
