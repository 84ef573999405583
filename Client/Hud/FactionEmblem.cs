using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// A faction's mark at small sizes — the banner-detail shapes keyed by faction index,
    /// drawn as background art behind whatever else the element carries. It carries no
    /// colour of its own.
    public sealed class FactionEmblem : VisualElement
    {
        public const string ClassName = "faction-emblem";

        /// <summary>
        /// Starts at int.MinValue so the constructor's Set(-1) never hits the same-value early
        /// return, and the hidden style is applied from the start.
        /// </summary>
        int faction = int.MinValue;

        public FactionEmblem()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList(ClassName);
            Set(-1);
        }

        public int Faction => faction;

        /// -1: faction not known yet — the emblem hides until it is, so no wrong mark flashes
        /// by first. Setting the same value again costs nothing, so callers can set it every
        /// frame.
        public void Set(int value)
        {
            if (faction == value) return;
            faction = value;
            var art = WavePanelKit.Emblem(value);
            // No art for this value: hide the element and drop any image left from an earlier
            // faction.
            if (art == null)
            {
                style.display = DisplayStyle.None;
                style.backgroundImage = StyleKeyword.Null;
                return;
            }
            style.display = StyleKeyword.Null;
            style.backgroundImage = new StyleBackground(art);
        }
    }
}
