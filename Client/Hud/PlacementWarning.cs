/*
 * Shows a single warning line while a placement preview or the demolish tool is refused. Each
 * frame it pulls a line from LineSource, which by default reads the live game state. It touches
 * the UI only when the text differs ordinally from the last one shown, and a null line hides the
 * chip. LineFor maps a refused verdict to text, and a specific ghost reason takes priority over
 * the verdict's generic stall message.
 */
using System;
using Perimeter.Client.Game;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// A warning chip shown while the held build or the demolish tool is refused: a mark and
    /// its cause.
    public sealed class PlacementWarning : IHudPanel
    {
        public const int Order = 400;

        /// <summary>
        /// Public so the source can be replaced; setting it to null makes Frame treat the line as
        /// null and hide the chip.
        /// </summary>
        public Func<string> LineSource = LiveLine;

        private VisualElement root;
        private HudLabel text;
        /// <summary>
        /// Starts null, matching a null line, so the first visible change happens only when a
        /// non-null line arrives.
        /// </summary>
        private string shown;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            HudPanels.Register("placement-warning", Order, () => new PlacementWarning());
        }

        public VisualElement Root { get { return root; } }

        public void Mount(HudContext context)
        {
            root = new VisualElement { name = "placement-warning", pickingMode = PickingMode.Ignore };
            root.AddToClassList("placement-warning");
            // A missing style sheet is tolerated, and the chip is still built without it.
            StyleSheet sheet = Resources.Load<StyleSheet>("PlacementWarning");
            if (sheet != null) root.styleSheets.Add(sheet);

            VisualElement chip = new VisualElement { pickingMode = PickingMode.Ignore };
            chip.AddToClassList("placement-warning-chip");
            VisualElement mark = new VisualElement { pickingMode = PickingMode.Ignore };
            mark.AddToClassList("placement-warning-mark");
            chip.Add(mark);
            text = new HudLabel(HudTone.Warn);
            text.AddToClassList("placement-warning-text");
            chip.Add(text);
            root.Add(chip);

            HudText.SetDisplay(root, false);
            // Added to the context root hidden; Frame decides its visibility from then on.
            context.Root.Add(root);
        }

        public void Frame(float deltaSeconds)
        {
            // Does nothing before Mount has built the element.
            if (root == null) return;
            string line = LineSource != null ? LineSource() : null;
            if (string.Equals(line, shown, StringComparison.Ordinal)) return;
            shown = line;
            HudText.SetDisplay(root, line != null);
            if (line != null) text.SetUpper(line);
        }

        private static string LiveLine()
        {
            GameUiState state = GameCore.State;
            if (state == null) return null;

            // In demolish mode only the demolish hover is consulted, and the ghost is ignored even
            // when visible.
            if (state.Mode.Kind == ModeKind.Demolish)
            {
                DemolishHover demolish = GameBuild.Tool?.Demolish;
                return demolish != null && demolish.Visible && demolish.Refused ? "Depot is not empty" : null;
            }

            GhostState ghost = state.Ghost;
            if (!ghost.Visible) return null;
            return LineFor(ghost.Verdict, ghost.Reason, ghost.MissingItem, ghost.StructureType);
        }

        public static string LineFor(PlacementVerdict verdict, GhostReason reason, int missingItem, int structureType)
        {
            // A valid placement never shows a line, whatever the reason field holds.
            if (verdict == PlacementVerdict.Valid) return null;

            // Why something cannot be built where it stands outranks what the build costs.
            switch (reason)
            {
                case GhostReason.ExitOutOfReach:
                    return "Outside the entrance's reach";
                case GhostReason.TapOffField:
                    return "Centre the Tap on the isotope field";
                case GhostReason.PlantOffCoal:
                    return "Geothermal Plants only stand on a Geothermal Vent";
                case GhostReason.SubstrateSource:
                case GhostReason.SubstrateSubstation:
                    // Both substrate reasons share one case and pick their text by structure type.
                    return structureType == (int)Perimeter.Sim.StructureType.SubstrateSubstation
                        ? "Needs a revealed endpoint with your Collector"
                        : "Needs a large Substrate source";
                case GhostReason.OnWater:
                    return Copy.Refusal(59);
                case GhostReason.MissingItem:
                    // MissingItem without a specific missing item falls through to the generic
                    // verdict line.
                    if (missingItem > 0) return Copy.MissingItem(missingItem);
                    break;
            }

            // Reached for reasons with no case above, or for MissingItem with an item of 0 or
            // less. For example, verdict StalledPower with reason MissingItem and item 0 gives "No
            // power coverage". Any other refused verdict yields null, which hides the chip.
            switch (verdict)
            {
                case PlacementVerdict.StalledDepot: return "No Depot in range";
                case PlacementVerdict.StalledStock: return "Depot is missing materials";
                case PlacementVerdict.StalledPower: return "No power coverage";
                default: return null;
            }
        }
    }
}
