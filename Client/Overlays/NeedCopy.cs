using Perimeter.Sim;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// The copy for each production need's shortage state: one map of the
    /// NeedCode vocabulary to the statements the panel and its HUD strip
    /// render. Returns null when there is nothing to say.
    /// </summary>
    public static class NeedCopy
    {
        /// <summary>
        /// SiteNoPower deliberately shares NoPower's text. Codes without a case return null.
        /// </summary>
        public static string Text(NeedCode code, int item)
        {
            switch (code)
            {
                case NeedCode.SwitchedOff: return "Switched off";
                case NeedCode.NoPower: return "No power";
                case NeedCode.OutOfMass: return "Out of Mass";
                case NeedCode.AmmoShort: return "Not enough " + ItemLabel(item) + " in Depot range";
                case NeedCode.OutputFull: return "Output full";
                case NeedCode.InputShort: return "Not enough " + ItemLabel(item);
                case NeedCode.NoInput: return "No input";
                case NeedCode.NodeSpent: return "Node spent, trickling";
                case NeedCode.SiteNoBuilder: return "No builder";
                case NeedCode.SiteNoPower: return "No power";
                case NeedCode.SiteNoDepot: return "No Depot in range";
                case NeedCode.SiteDepotsEmpty: return "Depots in range are empty";
                case NeedCode.SiteMassShort: return "Not enough Mass";
                case NeedCode.SiteBrownout: return "Brownout";
                default: return null;
            }
        }

        static string ItemLabel(int item)
        {
            // An item of 0 or less, or one with no name, reads as "input", giving "Not enough
            // input".
            string name = item > 0 ? SimCopy.ItemName(item) : null;
            return string.IsNullOrEmpty(name) ? "input" : name;
        }
    }
}
