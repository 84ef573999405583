using System;
using System.Collections.Generic;
using Perimeter.Sim;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// What a step points at. The panel element names were chosen with this in mind -
    /// <c>tile-{StructureType}</c>, <c>rail-{category}</c>, <c>produce-{UnitType}</c>,
    /// <c>open-{panel}</c>, <c>cmd-{command}</c> - so the common case is a single query.
    /// </summary>
    public enum TutorialTargetKind { Tile, Produce, Element }

    /// <summary>
    /// Kind decides whether Type or Path is read.
    /// </summary>
    public readonly struct TutorialTarget
    {
        public readonly TutorialTargetKind Kind;

        /// <summary>StructureType or UnitType by kind; meaningless for <see cref="TutorialTargetKind.Element"/>.</summary>
        public readonly int Type;

        /// <summary>'/'-separated names, walked in order. Only <see cref="TutorialTargetKind.Element"/> uses it.</summary>
        public readonly string Path;

        public TutorialTarget(TutorialTargetKind kind, int type, string path)
        {
            Kind = kind;
            Type = type;
            Path = path;
        }
    }

    public static class TutorialTargets
    {
        /// <summary>
        /// A shared empty result, so an unknown or null step id yields zero targets rather than
        /// null.
        /// </summary>
        private static readonly TutorialTarget[] None = new TutorialTarget[0];

        /// <summary>
        /// Targets by step id. A step may hold several; each one that resolves is framed.
        /// </summary>
        private static readonly Dictionary<string, TutorialTarget[]> Steps = new Dictionary<string, TutorialTarget[]>
        {
            { "b.hq", new[] { El("stock-toggle") } },
            { "b.mine", new[] { Tile(StructureType.Mine) } },
            { "b.smelter", new[] { Tile(StructureType.Smelter) } },
            { "b.belt", new[] { Tile(StructureType.Belt) } },
            { "b.power", new[] { Tile(StructureType.Pylon) } },
            { "b.depot", new[] { Tile(StructureType.Depot) } },
            { "b.supply", new[] { Tile(StructureType.Depot) } },
            { "b.export", new[] { El("inspector-dock-0"), Tile(StructureType.Belt) } },
            { "b.ammo", new[] { El("rail-demolish"), Tile(StructureType.MunitionsPlant) } },
            { "b.walls", new[] { Tile(StructureType.Wall) } },
            { "b.charge", new[] { Tile(StructureType.CrystalExtractor), Tile(StructureType.Conduit) } },
            { "b.queue", new[] { El("open-upgrades") } },
            { "b.lab", new[] { Tile(StructureType.ResearchLab), Tile(StructureType.Belt) } },
            { "b.pad", new[] { Tile(StructureType.SupplyDronePad) } },
            { "b.drone", new[] { El("inspector-panel") } },
            { "b.garage", new[] { Tile(StructureType.HarvesterGarage) } },
            { "b.harvester", new[] { El("inspector-panel") } },
            { "b.titanium", new[] { El("inspector-panel") } },
            { "c.economy", new[] { El("topbar-panel/mass"), El("topbar-panel/energy") } },
            { "c.solar", new[] { Tile(StructureType.SolarGeneratorT1) } },
            { "c.link", new[] { Tile(StructureType.SolarGeneratorT1), Tile(StructureType.Pylon) } },
            { "c.defence", new[] { Tile(StructureType.LightTurret), Tile(StructureType.Barrier) } },
            { "c.wave1", new[] { El("cmd-attackmove") } },
            { "c.factory", new[] { Tile(StructureType.FactoryT1), Produce(UnitType.EngineerT1) } },
            { "c.factoryT2", new[] { Tile(StructureType.FactoryT2) } },
            { "c.collector", new[] { Tile(StructureType.SubstrateCollector) } },
            { "c.gun", new[] { Produce(UnitType.EngineerT2), Tile(StructureType.GunTurret) } },
            { "c.units", new[] { Produce(UnitType.CargoDrone), Produce(UnitType.Harvester) } },
            { "c.upgrade", new[] { El("cmd-refit") } },
            { "c.east", new[] { Tile(StructureType.LightTurret) } },
        };

        /// <summary>
        /// The arrays are the table's own. Their order matters: the spotlight dims around the first
        /// target that resolves.
        /// </summary>
        public static TutorialTarget[] For(string stepId)
        {
            return stepId != null && Steps.TryGetValue(stepId, out var targets) ? targets : None;
        }

        /// <summary>
        /// The element a target names, or null when it is missing or not visible.
        /// </summary>
        public static VisualElement Resolve(VisualElement root, in TutorialTarget target)
        {
            switch (target.Kind)
            {
                case TutorialTargetKind.Tile:
                    // The int is concatenated, so the name holds the numeric value of the type.
                    // The rail tab is the fallback when the tile itself is not visible.
                    return Visible(root.Q("tile-" + target.Type))
                        ?? Visible(WithinCategory(root, target.Type));
                case TutorialTargetKind.Produce:
                    return Visible(root.Q("produce-" + target.Type));
                default:
                    VisualElement e = root;
                    // Each segment is searched within the previous match. A missing segment makes
                    // e null, and the remaining segments are skipped.
                    foreach (var name in target.Path.Split('/'))
                        e = e?.Q(name);
                    return Visible(e);
            }
        }

        /// <summary>
        /// The rail tab of the tile's category, for when the tile itself is not shown.
        /// </summary>
        private static VisualElement WithinCategory(VisualElement root, int structureType)
        {
            int category = BuildMenu.CategoryOf(structureType);
            // A negative category means there is no rail tab to fall back on.
            return category < 0 ? null : root.Q("rail-" + BuildCatalog.CategoryIds[category]);
        }

        /// <summary>
        /// Needs a live, non-empty rect and no hidden ancestor: hiding a parent leaves the
        /// children's own style untouched, so the ancestors are checked too.
        /// </summary>
        private static VisualElement Visible(VisualElement e)
        {
            if (e == null || e.panel == null) return null;
            var r = e.worldBound;
            // worldBound is NaN before layout has run.
            if (float.IsNaN(r.width) || r.width <= 0 || r.height <= 0) return null;
            // The loop starts at e itself, so its own display and visibility count too.
            for (var p = e; p != null; p = p.parent)
                if (p.resolvedStyle.display == DisplayStyle.None
                    || p.resolvedStyle.visibility == Visibility.Hidden) return null;
            return e;
        }

        private static TutorialTarget Tile(StructureType type)
        {
            return new TutorialTarget(TutorialTargetKind.Tile, (int)type, null);
        }

        private static TutorialTarget Produce(UnitType type)
        {
            return new TutorialTarget(TutorialTargetKind.Produce, (int)type, null);
        }

        private static TutorialTarget El(string path)
        {
            // Type is not read for Element targets.
            return new TutorialTarget(TutorialTargetKind.Element, 0, path);
        }
    }
}
