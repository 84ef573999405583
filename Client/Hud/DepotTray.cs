/*
 * Builds the team stock tray as a fixed tree of labels: a header, a mass row with its capacity, a
 * two-column grid with one row per TrayItems entry, and a research footer. Bind fills it from a
 * resource slice. Each item's count comes from Stock, which maps item numbers to slice fields, and
 * any value of zero or less gets an 'empty' class. The research line is rebuilt only when the
 * tier, delivered or required amount changes. The style sheet is loaded into a static field and
 * shared across trays.
 */
using System;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The team's stock: mass against its capacity, each stocked item by the count
    /// on hand in two columns, and the research progress.
    /// </summary>
    public sealed class DepotTray
    {
        /// <summary>
        /// Number of TrayItems entries, shown in the header text.
        /// </summary>
        public static int ItemCount => TrayItems.Length;

        // Display order, both columns together.
        public static readonly int[] TrayItems =
        {
            (int)ItemType.IronBar, (int)ItemType.IronOre, (int)ItemType.CrystaliteOre,
            (int)ItemType.TitaniteOre, (int)ItemType.IronPlate, (int)ItemType.TitaniumBar,
            (int)ItemType.TitaniumPlate, (int)ItemType.AlloyBar, (int)ItemType.AlloyPlate,
            (int)ItemType.TitaniumLattice, (int)ItemType.CrystaliteBar, (int)ItemType.Ferrolite,
            (int)ItemType.Shell, (int)ItemType.ControlModule,
            (int)ItemType.FluxCell, (int)ItemType.ShieldCore,
        };

        /// <summary>
        /// Maps an item number to its slice field; an item with no case returns 0, so it would
        /// always show as empty. Ammo and CrystaliteCharge have cases here but are not in
        /// TrayItems.
        /// </summary>
        public static double Stock(ResourceSlice r, int item)
        {
            switch ((ItemType)item)
            {
                case ItemType.IronOre:     return r.IronOre;
                case ItemType.IronBar:     return r.IronBars;
                case ItemType.Ammo:        return r.Ammo;
                case ItemType.CrystaliteCharge: return r.Charge;
                case ItemType.CrystaliteOre: return r.CrystaliteOre;
                case ItemType.Shell:       return r.Shell;
                case ItemType.TitaniteOre: return r.TitaniteOre;
                case ItemType.AlloyBar:    return r.Alloy;
                case ItemType.ControlModule: return r.ControlModules;
                case ItemType.FluxCell:    return r.FluxCells;
                case ItemType.ShieldCore:  return r.ShieldCores;
                case ItemType.IronPlate:      return r.IronPlates;
                case ItemType.TitaniumBar:    return r.TitaniumBars;
                case ItemType.TitaniumPlate:  return r.TitaniumPlates;
                case ItemType.AlloyPlate:     return r.AlloyPlates;
                case ItemType.TitaniumLattice: return r.TitaniumLattices;
                case ItemType.CrystaliteBar: return r.CrystaliteBars;
                case ItemType.Ferrolite:   return r.Ferrolite;
                default:                   return 0;
            }
        }

        /// <summary>
        /// Shared by every tray. It stays null after a failed load, so the next tray tries again.
        /// </summary>
        private static StyleSheet styles;

        public readonly VisualElement Root;

        /// <summary>
        /// values[i] holds the count label for TrayItems[i].
        /// </summary>
        private readonly HudLabel[] values = new HudLabel[TrayItems.Length];
        private readonly HudLabel massValue;
        private readonly HudLabel massCap;
        private readonly HudLabel research;
        /// <summary>
        /// These start at -1, so the first Bind writes the research line unless the slice holds -1
        /// in all three.
        /// </summary>
        private int lastTech = -1;
        private double lastDelivered = -1;
        private double lastRequired = -1;

        public DepotTray()
        {
            Root = new VisualElement { name = "depot-tray", pickingMode = PickingMode.Ignore };
            Root.AddToClassList("depot-tray");
            // Only the first tray to be built loads the sheet; later ones reuse it.
            if (styles == null) styles = Resources.Load<StyleSheet>("DepotTray");
            if (styles != null) Root.styleSheets.Add(styles);
            HudMarks.Use(Root);

            VisualElement head = Row(Root, "depot-tray-head");
            Label(head, "depot-tray-title", HudTone.Muted).SetUpper("Team stock");
            Label(head, "depot-tray-kinds", HudTone.Muted).SetUpper(Copy.TrayKinds(ItemCount));

            Group("Currency");
            VisualElement money = Row(Grid(), "depot-tray-row");
            money.AddToClassList("first");
            money.Add(HudMarks.Mass("depot-tray-swatch"));
            Label(money, "depot-tray-name", HudTone.Muted).Set("Mass");
            VisualElement massFigure = Row(money, "depot-tray-figure");
            massValue = Label(massFigure, "depot-tray-value", HudTone.Text);
            massCap = Label(massFigure, "depot-tray-cap", HudTone.Muted);

            Group("Stock");
            VisualElement grid = Grid();
            VisualElement line = null;
            // Even indexes open a new line and odd ones join it as the 'second' row. With 16 items
            // that makes 8 lines; an odd count would leave one row alone on the last line.
            for (int i = 0; i < TrayItems.Length; i++)
            {
                if (i % 2 == 0)
                {
                    line = Row(grid, "depot-tray-line");
                    // Only the first line gets the 'first' class.
                    if (i == 0) line.AddToClassList("first");
                }
                VisualElement row = Row(line, "depot-tray-row");
                if (i % 2 == 1) row.AddToClassList("second");
                ItemSwatch swatch = new ItemSwatch(TrayItems[i]);
                swatch.AddToClassList("depot-tray-swatch");
                row.Add(swatch);
                Label(row, "depot-tray-name", HudTone.Muted).Set(Copy.ItemLabel(TrayItems[i]));
                values[i] = Label(row, "depot-tray-value", HudTone.Text);
            }

            VisualElement foot = Row(Root, "depot-tray-foot");
            research = Label(foot, "depot-tray-research", HudTone.Muted);
        }

        private void Group(string label)
        {
            VisualElement row = Row(Root, "depot-tray-group");
            Label(row, "depot-tray-group-label", HudTone.Muted).SetUpper(label);
            VisualElement rule = new VisualElement { pickingMode = PickingMode.Ignore };
            rule.AddToClassList("depot-tray-rule");
            row.Add(rule);
        }

        private VisualElement Grid()
        {
            VisualElement grid = new VisualElement { pickingMode = PickingMode.Ignore };
            grid.AddToClassList("depot-tray-grid");
            Root.Add(grid);
            return grid;
        }

        private static VisualElement Row(VisualElement parent, string className)
        {
            VisualElement row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList(className);
            parent.Add(row);
            return row;
        }

        private static HudLabel Label(VisualElement parent, string className, HudTone tone)
        {
            HudLabel label = new HudLabel(tone);
            label.AddToClassList(className);
            parent.Add(label);
            return label;
        }

        /// <param name="r">Team stock.</param>
        /// <param name="local">Unread; the rows show the team's stock.</param>
        public void Bind(ResourceSlice r, LocalSlice local)
        {
            // Mass and every item count are pushed on each call; only the research text is guarded
            // by a change check.
            massValue.SetNumber(r.MassStored, CompactFn);
            HudText.SetClass(massValue, "empty", r.MassStored <= 0);
            massCap.SetNumber(r.MassCapacity, CapFn);

            for (int i = 0; i < TrayItems.Length; i++)
            {
                // Example: TrayItems[0] is IronBar, so it reads r.IronBars; a count of 0 adds the
                // 'empty' class to that label.
                double value = Stock(r, TrayItems[i]);
                values[i].SetNumber(value, CompactFn);
                HudText.SetClass(values[i], "empty", value <= 0);
            }

            // Rebuilds the research text only when one of its three inputs differs from the last
            // written values.
            if (r.TechTier != lastTech || r.ResearchDelivered != lastDelivered ||
                r.ResearchRequired != lastRequired)
            {
                lastTech = r.TechTier;
                lastDelivered = r.ResearchDelivered;
                lastRequired = r.ResearchRequired;
                research.Set(Copy.TrayResearch(r.TechTier, r.ResearchDelivered, r.ResearchRequired));
            }
        }

        /// <summary>
        /// Cached delegates, so Bind passes the same formatter objects each call instead of
        /// converting the method group anew.
        /// </summary>
        private static readonly Func<double, string> CompactFn = HudFormat.Compact;
        private static readonly Func<double, string> CapFn = Copy.TrayCap;
    }
}
