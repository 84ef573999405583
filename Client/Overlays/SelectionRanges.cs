/*
 * Draws range rings around selected structures, and spans for selected underground belts, into one
 * ground band. Frame compares the selection version and OverlayRules.StructureSignature with the
 * values it cached. It rebuilds the band only when either one differs; otherwise the last geometry
 * stays and Submit draws it again. Init must run first, because it creates the band and resets the
 * cached selection version.
 */
using Perimeter.Client.Game;
using Perimeter.Sim;
using UnityEngine;
namespace Perimeter.Client.Overlays
{
    /// <summary>Range rings of the selected structures and the spans of selected underground belts, rebuilt only when the selection or the structures change.</summary>
    public sealed class SelectionRanges : IOverlay
    {
        public const int RingHex = 0x0BE3FF;
        const float FloatY = 0.05f;
        const int MaxVertices = 16384;

        GroundBand _band;
        int _selectionVersion = -1;
        int _structureVersion = -1;

        /// <summary>The ring radius of a structure type, 0 for none.</summary>
        public static float RangeFor(int type)
        {
            // These types have fixed radii; depots and the HQ read theirs from TypeTables.
            if (type == (int)StructureType.Radar) return Balance.RADAR_COVERAGE_RADIUS;
            // Depots, the HQ and medium depots take their ring radius from their construction pay
            // radius in the type table.
            if (type == (int)StructureType.Depot || type == (int)StructureType.HQ || type == (int)StructureType.MediumDepot) return (float)TypeTables.DepotConstructionPayRadius(type);
            if (type == (int)StructureType.SupplyDronePad) return Balance.DRONE_PAD_RANGE_TILES;
            return 0f;
        }

        public void Init()
        {
            _band = new GroundBand("SelectionRanges", OverlayDraw.Hex(RingHex, 0.75f), FloatY, MaxVertices, OverlayQueue.Band);
            _selectionVersion = -1;
        }

        public void Frame(in OverlayFrame f)
        {
            var ui = f.State;
            // -2 stands for "no UI state". It differs from the initial -1, so the first frame
            // without state still rebuilds once and leaves the band empty.
            int selection = ui != null ? ui.Selection.Version : -2;
            int structures = OverlayRules.StructureSignature;
            if (selection == _selectionVersion && structures == _structureVersion) return;
            _selectionVersion = selection;
            _structureVersion = structures;
            _band.Begin();
            if (ui != null && ui.Selection.Kind == SelectionKind.Entities)
            {
                var rules = OverlayRules.Client;
                var table = World.Entities;
                UndergroundSpan span = default;
                for (int i = 0; i < ui.Selection.Entities.Count; i++)
                {
                    int ix;
                    if (!table.TryGetIndex(ui.Selection.Entities[i].Id, out ix)) continue;
                    ref var r = ref table[ix];
                    // Only structures get rings or spans; any other kind of entity in the
                    // selection is skipped.
                    if (r.Kind != EntityKind.Structure) continue;
                    var c = OverlayGeometry.StructureCentreWorld(in r);
                    float range = RangeFor(r.Type);
                    if (range > 0f) _band.Ring(c.x, c.z, range, true);
                    // A belt span needs a rules client, so without one only rings are drawn. The
                    // span ends are shifted by 0.5 to land on tile centres.
                    if (rules != null && TypeTables.IsUndergroundBeltType(r.Type) && rules.TryUndergroundSpan(r.Id, out span))
                        _band.Span(span.X0 + 0.5f, span.Y0 + 0.5f, span.X1 + 0.5f, span.Y1 + 0.5f);
                }
            }
            _band.End();
        }

        public int Submit(Camera camera) { return _band.Submit(); }

        public void Shutdown()
        {
            if (_band != null) _band.Release();
        }
    }
}
