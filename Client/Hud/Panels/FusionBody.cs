using Perimeter.Client.Hud;
using Perimeter.Sim;
using UnityEngine.UIElements;
using C = Perimeter.Client.Hud.Copy;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// The fusion reactor's fuel slot: the fuel item against the reactor's
    /// capacity, marked short while the reactor holds none.
    /// </summary>
    public sealed class FusionBody : InspectorBody
    {
        public ItemSlot Fuel { get; private set; }

        public override void Mount()
        {
            InspectorBodiesA.AttachStyle(Frame);
            var row = InspectorUi.BodyRow(null);
            Fuel = new ItemSlot();
            row.Add(Fuel.Root);
            Frame.BodyZone.Add(row);
        }

        public override void Bind(InspectorView v)
        {
            var s = v.Selection;
            // The cast puts the fuel item in int form; zero or below means the type burns nothing,
            // and that one test drives both the row gate and the bind.
            int item = (int)TypeTables.FusionFuelItem(s.Type);
            // The gate sits on the socket's PARENT so the whole row drops when
            // the type has no input, rather than the slot rendering dark.
            HudText.SetDisplay(Fuel.Root.parent, item > 0);
            // The slot is flagged short only when the reactor holds exactly zero, so a partly
            // fuelled reactor shows as normal.
            if (item > 0)
                Fuel.Bind(item, s.Amount, TypeTables.FusionFuelCapacity(s.Type),
                          0, s.Amount == 0, false);
        }
    }
}
