/*
 * A non-interactive element, usable from UXML, that shows one item's icon. Setting Item to a
 * positive number applies that item's swatch, and zero or a negative number clears the background
 * image and color.
 */
using UnityEngine.Scripting;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// One item's icon. Item 0 draws nothing.
    /// </summary>
    [UxmlElement]
    public partial class ItemSwatch : VisualElement
    {
        public const string ClassName = "item-swatch";

        private int item;

        /// <summary>SimState.ItemType value; 0 draws nothing.</summary>
        [UxmlAttribute]
        public int Item
        {
            get => item;
            set
            {
                // Only a repeated positive value is skipped; setting a non-positive value clears
                // the style again every time.
                if (item == value && value > 0) return;
                item = value;
                if (value > 0)
                {
                    Icons.ApplyItemSwatch(this, value);
                }
                else
                {
                    style.backgroundImage = StyleKeyword.None;
                    style.backgroundColor = StyleKeyword.Null;
                }
            }
        }

        public ItemSwatch()
        {
            AddToClassList(ClassName);
            pickingMode = PickingMode.Ignore;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the class and picking mode are set
        /// before the icon is applied.
        /// </summary>
        public ItemSwatch(int item) : this() => Item = item;
    }
}
