using System.Globalization;
using Perimeter.Client.Hud;
using Perimeter.Sim;
using UnityEngine.UIElements;
using C = Perimeter.Client.Hud.Copy;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// The anti-missile emplacement's facts: the 40-tile scan range and how many
    /// of its 6 interceptors are ready.
    /// </summary>
    public sealed class AntiMissileBody : InspectorBody
    {
        const int ScanRangeTiles = 40;
        const int Capacity = 6;

        string rangeText, rangeTip, readyText, readyTip;
        double factsReady = double.NaN;

        /// <summary>
        /// This body mounts nothing of its own; all it contributes is facts.
        /// </summary>
        public override void Mount() => InspectorBodiesB.AttachStyle(Frame);

        /// <summary>
        /// The range is fixed; the ready figures refresh whenever the stored
        /// count changes.
        /// </summary>
        public override void CollectFacts(InspectorView v, InspectorFacts facts)
        {
            // An unbuilt emplacement reports no facts.
            if (v.Unbuilt) return;
            // The range is a constant, so its text is built once per body instance.
            if (rangeText == null)
            {
                rangeText = ScanRangeTiles.ToString(CultureInfo.InvariantCulture);
                rangeTip = C.RangeTip(rangeText);
            }
            double ready = v.Selection.Amount;
            // factsReady starts as NaN, which no finite Amount equals, so the first call always
            // builds the ready text.
            if (!ready.Equals(factsReady))
            {
                factsReady = ready;
                readyText = C.ReadyText(ready, Capacity);
                readyTip = C.InterceptorsReadyTip(ready, Capacity);
            }
            facts.AddGlyph("glyph-range", rangeText, rangeTip);
            facts.AddGlyph("glyph-target", readyText, readyTip);
        }
    }
}
