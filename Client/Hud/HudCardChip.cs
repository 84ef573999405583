using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// One equipped card in the loadout chip row: the card's artwork on the card's plate, with the
    /// name and effect sentence behind a tooltip.
    /// </summary>
    public class HudCardChip : VisualElement
    {
        public const string ClassName = "hud-card-chip";

        private readonly VisualElement art;
        private readonly TooltipTarget tip;
        private CardInfo card;

        public HudCardChip()
        {
            AddToClassList(ClassName);
            HudPanelStyles.Apply(this, HudCard.StyleSheet);

            art = HudTree.Box(this, "hud-card-chip__art");

            // The text is built each time it is read. With no card the tooltip text is empty.
            tip = TooltipTarget.On(this, () => card == null ? "" : $"{card.Name}. {card.Effect}");
        }

        /// <summary>Binds the chip. Binding the same card again keeps the chip as it is.</summary>
        public void Bind(CardInfo info)
        {
            // Reference comparison: only a different CardInfo instance rebinds.
            if (card == info)
            {
                return;
            }

            card = info;

            HudText.SetClass(this, "commander", info != null && info.IsCommander);
            HudText.SetClass(this, "builder", info != null && !info.IsCommander);
            HudText.SetClass(this, "challenge", info?.Source == "challenge");
            HudText.SetClass(this, "empty", info == null);
            Icons.ApplyIcon(art, CardCatalog.Art(info));
            // Refresh runs after card is reassigned, so the provider reads the new card.
            tip.Refresh();
        }
    }
}
