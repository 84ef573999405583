using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// The loaded map's resource features, read from its extra data: the
    /// resource nodes, the coal spots and the substrate sites with their
    /// branch tips. Read again when the map changes; empty without a map.
    /// </summary>
    public static class MapFeatures
    {
        static MapInfo _parsedFor;
        static readonly List<MapNodeCell> _nodes = new List<MapNodeCell>();
        static readonly List<Vector2Int> _coalSpots = new List<Vector2Int>();
        static readonly List<SubstrateSiteInfo> _sites = new List<SubstrateSiteInfo>();

        public static IReadOnlyList<MapNodeCell> Nodes { get { Refresh(); return _nodes; } }
        /// <summary>Each spot's stored corner; the spot is the 2x2 block from there.</summary>
        public static IReadOnlyList<Vector2Int> CoalSpots { get { Refresh(); return _coalSpots; } }
        public static IReadOnlyList<SubstrateSiteInfo> SubstrateSites { get { Refresh(); return _sites; } }

        static void Refresh()
        {
            MapInfo map = World.Map;
            if (ReferenceEquals(map, _parsedFor)) return;
            _parsedFor = map;
            _nodes.Clear();
            _coalSpots.Clear();
            _sites.Clear();
            if (string.IsNullOrEmpty(map?.ExtraJson)) return;
            ExtraJson extra;
            try { extra = JsonUtility.FromJson<ExtraJson>(map.ExtraJson); }
            catch (ArgumentException e) { Debug.LogWarning("[overlays] map features did not parse: " + e.Message); return; }
            if (extra?.nodes != null)
                foreach (NodeJson n in extra.nodes)
                    if (n != null) _nodes.Add(new MapNodeCell { X = n.x, Y = n.y, Resource = n.resource });
            if (extra?.coalSpots != null)
                foreach (NodeJson c in extra.coalSpots)
                    if (c != null) _coalSpots.Add(new Vector2Int(c.x, c.y));
            if (extra?.substrateSites != null)
                foreach (SiteJson s in extra.substrateSites)
                {
                    if (s == null) continue;
                    var site = new SubstrateSiteInfo { X = s.x, Y = s.y, BranchTips = new List<Vector2Int>() };
                    // A branch runs out from the source; its last point is the tip's cell.
                    if (s.branches != null)
                        foreach (PointJson[] branch in s.branches)
                            if (branch != null && branch.Length > 0)
                                site.BranchTips.Add(new Vector2Int(Mathf.FloorToInt(branch[branch.Length - 1].x),
                                    Mathf.FloorToInt(branch[branch.Length - 1].y)));
                    _sites.Add(site);
                }
        }

        [Serializable] sealed class NodeJson { public int x; public int y; public string resource; }
        [Serializable] sealed class PointJson { public float x; public float y; }
        [Serializable] sealed class SiteJson { public int x; public int y; public PointJson[][] branches; }
        [Serializable] sealed class ExtraJson { public NodeJson[] nodes; public NodeJson[] coalSpots; public SiteJson[] substrateSites; }
    }
}
