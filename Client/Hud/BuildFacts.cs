using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    // One segment of a tooltip's text: prose with an optional item id.
    public readonly struct BlurbSegment
    {
        public readonly string Text;
        public readonly int Item;

        public BlurbSegment(string text, int item) { Text = text; Item = item; }
    }

    // One stat readout in the tooltip: a label with its value.
    public readonly struct BuildFact
    {
        public readonly string Label;
        public readonly string Value;
        public readonly int Item;
        public readonly FactPurse Purse;

        /// <summary>
        /// All four fields are readonly, so a fact is fixed once constructed; a changed readout
        /// needs a new value.
        /// </summary>
        public BuildFact(string label, string value, int item, FactPurse purse)
        {
            Label = label;
            Value = value;
            Item = item;
            Purse = purse;
        }
    }
}
