using Perimeter.Client.Hud;
using Perimeter.Client.Hud.Panels;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>What one slot's click asks for.</summary>
    public enum GroupClick { Recall, Replace, Add }

    /// <summary>The strip's panel-to-commands edge.</summary>
    public interface IControlGroupActions
    {
        /// <summary>
        /// One entry point for Recall, Replace and Add. Clearing a slot is a separate call.
        /// </summary>
        void Group(int slot, GroupClick click);
        void Clear(int slot);
    }

    /// <summary>One filled slot as the strip draws it.</summary>
    public struct GroupSlotView
    {
        public int Slot;
        public int Count;
        public bool Active;
        public int IconType;
        /// <summary>
        /// Composition is preformatted text. Count is the slot's total.
        /// </summary>
        public string Composition;
    }
}
