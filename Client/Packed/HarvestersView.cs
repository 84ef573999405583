/*
 * Decodes a packed JSON snapshot of harvester state into reused objects. HarvestersView.Read walks
 * the top-level object, hands "unit" to one HarvesterView and each "slots" item to a pooled
 * HarvesterView, and skips other keys. Each HarvesterView.Read resets its fields first, so keys
 * absent from an object read as zero, false or null rather than carrying over from an earlier
 * snapshot.
 */
namespace Perimeter.Client.Packed {
  // The viewer's harvester control view: the harvester under the cursor
  // (Unit) and the viewer's own slots (Slots). One scratch, refilled on
  // every read.
  public sealed class HarvesterView {
    public bool IsNull;
    public double Id, Home, HomeSerial, Slot;
    public bool Activated;
    public string Phase;
    public double Charge, Cargo, Progress;
    public bool HasRoute;
    public HarvesterRouteView Route;
    public bool HasDelivery;
    public HarvesterRouteView Delivery;
    public double TargetCell, QueueTick;
    public bool EnergyBlocked;
    public bool HasRefineryPosition;
    public double RefineryX, RefineryY;

    /// <summary>
    /// The old Phase is captured before Reset nulls it and is passed to ReadString. A JSON null
    /// sets IsNull with every field at its reset value. Unknown keys are skipped so the reader
    /// stays aligned.
    /// </summary>
    internal void Read(JsonReader r) {
      string phase = Phase;
      Reset();
      if (r.ReadNull()) { IsNull = true; return; }
      if (r.BeginObject()) while (r.NextKey()) {
        if (r.KeyIs("id")) Id = r.ReadNumber();
        else if (r.KeyIs("home")) Home = r.ReadNumber();
        else if (r.KeyIs("homeSerial")) HomeSerial = r.ReadNumber();
        else if (r.KeyIs("slot")) Slot = r.ReadNumber();
        else if (r.KeyIs("activated")) Activated = r.ReadBool();
        else if (r.KeyIs("phase")) Phase = r.ReadString(phase);
        else if (r.KeyIs("charge")) Charge = r.ReadNumber();
        else if (r.KeyIs("cargo")) Cargo = r.ReadNumber();
        else if (r.KeyIs("progress")) Progress = r.ReadNumber();
        else if (r.KeyIs("route")) HasRoute = ReadRoute(r, out Route);
        else if (r.KeyIs("delivery")) HasDelivery = ReadRoute(r, out Delivery);
        else if (r.KeyIs("targetCell")) TargetCell = r.ReadNumber();
        else if (r.KeyIs("queueTick")) QueueTick = r.ReadNumber();
        else if (r.KeyIs("energyBlocked")) EnergyBlocked = r.ReadBool();
        else if (r.KeyIs("refineryPosition")) {
          // A null position leaves HasRefineryPosition false. A non-object value ends this view's
          // read at once.
          if (!r.ReadNull()) {
            HasRefineryPosition = true;
            if (!r.BeginObject()) return;
            while (r.NextKey()) {
              if (r.KeyIs("x")) RefineryX = r.ReadNumber();
              else if (r.KeyIs("y")) RefineryY = r.ReadNumber();
              else r.Skip();
            }
          }
        } else r.Skip();
      }
    }

    private void Reset() {
      IsNull = false; Id = Home = HomeSerial = Slot = Charge = Cargo = Progress = TargetCell = QueueTick = 0;
      Activated = EnergyBlocked = false; Phase = null; HasRoute = HasDelivery = HasRefineryPosition = false;
      Route = default; Delivery = default; RefineryX = RefineryY = 0;
    }

    /// <summary>
    /// Missing x, y, refinery or serial keys stay zero. Null or a non-object returns false with the
    /// route left default.
    /// </summary>
    private static bool ReadRoute(JsonReader r, out HarvesterRouteView route) {
      route = default;
      if (r.ReadNull()) return false;
      if (!r.BeginObject()) return false;
      while (r.NextKey()) {
        if (r.KeyIs("x")) route.X = r.ReadNumber();
        else if (r.KeyIs("y")) route.Y = r.ReadNumber();
        else if (r.KeyIs("refinery")) route.Refinery = r.ReadNumber();
        else if (r.KeyIs("serial")) route.Serial = r.ReadNumber();
        else r.Skip();
      }
      return true;
    }
  }

  // One snapshot decode. `Present` is set only when the channel held a
  // well-formed object; an empty or null channel leaves it false.
  public sealed class HarvestersView {
    /// <summary>
    /// Clear leaves Unit's old fields in place, so HasUnit and HasSlots, not the objects' contents,
    /// tell whether the last snapshot held them.
    /// </summary>
    public readonly HarvesterView Unit = new HarvesterView();
    public readonly PooledList<HarvesterView> Slots = new PooledList<HarvesterView>();
    public bool Present, HasUnit, HasSlots;

    public void Clear() { Present = HasUnit = HasSlots = false; Slots.Clear(); }

    /// <summary>
    /// Empty input returns true with Present false. JSON null returns End's result, also with
    /// Present false. Any other End failure clears everything and returns false, so no partial
    /// snapshot survives.
    /// </summary>
    public bool Read(string packed) {
      Clear();
      if (string.IsNullOrEmpty(packed)) return true;
      JsonReader r = PackedJson.Begin(packed);
      if (r.ReadNull()) return r.End();
      if (r.BeginObject()) while (r.NextKey()) {
        if (r.KeyIs("unit")) { Unit.Read(r); HasUnit = !Unit.IsNull; }
        else if (r.KeyIs("slots")) {
          if (!r.ReadNull()) {
            // A repeated "slots" key drops items read from an earlier one, so the last array wins.
            Slots.Clear();
            HasSlots = true;
            if (!r.BeginArray()) break;
            while (r.NextItem()) Slots.Add().Read(r);
          }
        } else r.Skip();
      }
      if (!r.End()) { Clear(); return false; }
      Present = true;
      return true;
    }
  }
}
