/*
 * Keeps the client-side set of shield generators and mobile dome bubbles, and turns them into the
 * lobe and sphere lists that rendering and hit tests read. Callers bracket each update with
 * BeginPass and EndPass, and every Set or Touch call in between stamps a record with the pass
 * number. EndPass removes any record that was not stamped. Sync rebuilds all public lists from the
 * records and bumps Version. It runs after any reported change, from Update while a dome is
 * fading, or when the focus point moves. Generators are ranked by distance to the focus, and only
 * the nearest few are placed in field slots. Removed records are pooled for reuse.
 */
using System;
using System.Collections.Generic;

namespace Perimeter.Client.Structures {
  public sealed class ShieldDomeSet {
    static readonly OrderComparer Comparer = new OrderComparer();
    readonly Dictionary<int, Record> _records = new Dictionary<int, Record>();
    /// <summary>
    /// Mobile domes live apart from generators. Lookups try generators first, so if an id exists in
    /// both, the generator entry wins.
    /// </summary>
    readonly Dictionary<int, Record> _bubbles = new Dictionary<int, Record>();
    /// <summary>
    /// Records freed by Remove or Clear are stacked here, and Take reuses them before allocating.
    /// </summary>
    readonly Stack<Record> _spare = new Stack<Record>();
    /// <summary>
    /// Scratch list so EndPass can collect ids before removing them, instead of changing the
    /// dictionaries while enumerating.
    /// </summary>
    readonly List<int> _drop = new List<int>();
    Ordered[] _order = new Ordered[16];
    /// <summary>
    /// Ids that took field slots in the last Sync. They get the hysteresis bonus in the next
    /// ranking, and Sync then swaps this set with _nextHeld.
    /// </summary>
    HashSet<int> _held = new HashSet<int>();
    HashSet<int> _nextHeld = new HashSet<int>();
    /// <summary>
    /// Starts at infinity so the first Update always sees the focus as moved and runs Sync.
    /// </summary>
    float _orderedAtX = float.PositiveInfinity, _orderedAtZ = float.PositiveInfinity;
    bool _high;
    float _focusX, _focusZ;
    int _frame;

    public int Version { get; private set; }
    public int GeneratorCount { get { return _records.Count; } }
    public int BubbleCount { get { return _bubbles.Count; } }

    /// <summary>High quality carries the thirty-two nearest generators through the field pass.</summary>
    public bool High {
      get { return _high; }
      // Resyncs only on an actual change, because switching quality moves generators between field
      // and mesh lists.
      set { if (value == _high) return; _high = value; Sync(); }
    }

    public Record Generator(int id) { Record r; return _records.TryGetValue(id, out r) ? r : null; }
    public Record Bubble(int id) { Record r; return _bubbles.TryGetValue(id, out r) ? r : null; }

    public void BeginPass() => _frame++;

    public void EndPass() {
      _drop.Clear();
      // A record is kept only if a Set or Touch call stamped it with the current pass number since
      // BeginPass.
      foreach (var entry in _records) if (entry.Value.Seen != _frame) _drop.Add(entry.Key);
      foreach (var entry in _bubbles) if (entry.Value.Seen != _frame) _drop.Add(entry.Key);
      // Each removal calls Sync on its own.
      for (int i = 0; i < _drop.Count; i++) Remove(_drop[i]);
    }

    public void SetGenerator(int id, float x, float z, float radius, float maxPool, float pool) {
      Record r;
      if (_records.TryGetValue(id, out r)) {
        r.Seen = _frame;
        // An unchanged report only refreshes the stamp and skips Sync.
        if (r.X == x && r.Z == z && r.Pool == pool && r.Radius == radius && r.MaxPool == maxPool) return;
        r.X = x; r.Z = z; r.Pool = pool; r.Radius = radius; r.MaxPool = maxPool;
      } else {
        var record = Take();
        record.X = x; record.Z = z; record.Radius = radius; record.MaxPool = maxPool;
        // A new record starts fully alive if it has pool, so it appears at once rather than fading
        // in. Later pool changes fade through Advance instead.
        record.Pool = pool; record.Alive = pool > 0f ? 1f : 0f; record.Seen = _frame;
        _records[id] = record;
      }
      Sync();
    }

    public void SetMobileDome(int id, float x, float z, float pool, bool hasDome,
                              float domeRadius, float domePool) {
      Record r;
      if (!_bubbles.TryGetValue(id, out r)) {
        // Units without a dome are not tracked until they report one.
        if (!hasDome) return;
        var record = Take();
        record.X = x; record.Z = z; record.Radius = domeRadius; record.MaxPool = domePool;
        record.Pool = pool; record.Alive = pool > 0f ? 1f : 0f; record.Seen = _frame;
        _bubbles[id] = record;
        Sync();
        return;
      }
      r.Seen = _frame;
      // When the unit reports no dome, the existing record keeps its last radius and capacity,
      // while position and pool still update.
      float radius = hasDome ? domeRadius : r.Radius;
      float maxPool = hasDome ? domePool : r.MaxPool;
      if (r.X == x && r.Z == z && r.Pool == pool && r.Radius == radius && r.MaxPool == maxPool) return;
      r.X = x; r.Z = z; r.Pool = pool; r.Radius = radius; r.MaxPool = maxPool;
      Sync();
    }

    /// <summary>Marks a retained entry seen without changing anything it reports.</summary>
    public void Touch(int id) {
      Record r;
      if (_records.TryGetValue(id, out r) || _bubbles.TryGetValue(id, out r)) r.Seen = _frame;
    }

    /// <summary>Drops a dome, generator or bubble.</summary>
    public bool Remove(int id) {
      Record r;
      // Only generators can hold field slots, so only they are removed from _held.
      if (_records.TryGetValue(id, out r)) { _records.Remove(id); _held.Remove(id); }
      else if (_bubbles.TryGetValue(id, out r)) _bubbles.Remove(id);
      else return false;
      _spare.Push(r);
      Sync();
      return true;
    }

    public void Clear() {
      foreach (var r in _records.Values) _spare.Push(r);
      foreach (var r in _bubbles.Values) _spare.Push(r);
      _records.Clear(); _bubbles.Clear(); _held.Clear();
      Sync();
    }

    /// <summary>Zeroes the target; the dome retracts rather than vanishing.</summary>
    public bool Collapse(int id) {
      Record r;
      if (!_records.TryGetValue(id, out r) && !_bubbles.TryGetValue(id, out r)) return false;
      r.Pool = 0f;
      return true;
    }

    public void Update(float dt, float focusX, float focusZ) {
      _focusX = focusX; _focusZ = focusZ;
      bool moved = false;
      foreach (var record in _records.Values) moved |= Advance(record, dt);
      foreach (var record in _bubbles.Values) moved |= Advance(record, dt);
      // With no fade in progress, a resync happens only when the focus has moved more than 2 units
      // from the last ranked position.
      if (!moved) {
        float dx = focusX - _orderedAtX, dz = focusZ - _orderedAtZ;
        moved = !(dx * dx + dz * dz <= 4f);
      }
      if (moved) Sync();
    }

    public void Sync() {
      int n = 0;
      if (_order.Length < _records.Count) _order = new Ordered[Math.Max(_records.Count, _order.Length * 2)];
      foreach (var entry in _records) {
        float dx = entry.Value.X - _focusX, dz = entry.Value.Z - _focusZ;
        float d = (float)Math.Sqrt(dx * dx + dz * dz);
        // Generators that already held a field slot rank as if closer by SlotHysteresisTiles. A
        // rival must be nearer by more than that margin to take the slot, so slots do not flip
        // back and forth at equal distances.
        _order[n++] = new Ordered { Id = entry.Key, Key = _held.Contains(entry.Key) ? d - ShieldLook.SlotHysteresisTiles : d };
      }
      Array.Sort(_order, 0, n, Comparer);
      _orderedAtX = _focusX; _orderedAtZ = _focusZ;

      FieldLobes.Clear(); MeshLobes.Clear(); Occluders.Clear(); _nextHeld.Clear();
      // At low quality no slots are given out, so every generator goes to MeshLobes. Occluders
      // always receive all generators in distance order.
      int perFragment = _high ? ShieldLook.GeneratorSlots : 0;
      for (int i = 0; i < n; i++) {
        var lobe = LobeOf(_records[_order[i].Id]);
        Occluders.Add(lobe);
        if (FieldLobes.Count < perFragment) { FieldLobes.Add(lobe); _nextHeld.Add(_order[i].Id); }
        else MeshLobes.Add(lobe);
      }
      var swap = _held; _held = _nextHeld; _nextHeld = swap;

      BubbleLobes.Clear();
      foreach (var r in _bubbles.Values) BubbleLobes.Add(LobeOf(r));

      Interceptors.Clear();
      // Interceptors are rebuilt from both generators and bubbles.
      foreach (var r in _records.Values) PushInterceptor(r);
      foreach (var r in _bubbles.Values) PushInterceptor(r);
      Version++;
    }

    /// <summary>Whether any field lobe is alive and holds pool.</summary>
    public bool FieldVisible {
      get {
        for (int i = 0; i < FieldLobes.Count; i++)
          if (FieldLobes[i].Alive > 0.001f && FieldLobes[i].Pool > 0f) return true;
        return false;
      }
    }

    void PushInterceptor(Record r) {
      // A dome with no pool stops intercepting at once, even while its Alive value is still fading
      // for display.
      if (r.Pool <= 0f) return;
      float radius = r.Radius * r.Alive;
      if (radius <= 0.001f) return;
      Interceptors.Add(new Sphere { X = r.X, Z = r.Z, Radius = radius });
    }

    /// <summary>
    /// Pool is reported as a fraction of capacity. For example, 30 of 120 gives 0.25, and a
    /// capacity of zero or less gives 0.
    /// </summary>
    static Lobe LobeOf(Record r) => new Lobe {
      X = r.X, Z = r.Z, Radius = r.Radius,
      Pool = r.MaxPool > 0f ? r.Pool / r.MaxPool : 0f, Alive = r.Alive,
    };

    /// <summary>
    /// Moves Alive toward 1 when pool remains and toward 0 otherwise. It rises at 1 per second and
    /// falls at 2.5 per second, so dt 0.1 adds 0.1 or removes 0.25. It returns true for every step
    /// that changes Alive, including the one that reaches the target.
    /// </summary>
    static bool Advance(Record r, float dt) {
      float target = r.Pool > 0f ? 1f : 0f;
      if (r.Alive == target) return false;
      float swell = (target > r.Alive ? 1f : 1f / 0.4f) * dt;
      r.Alive = target > r.Alive ? Math.Min(target, r.Alive + swell) : Math.Max(target, r.Alive - swell);
      return true;
    }


    Record Take() => _spare.Count > 0 ? _spare.Pop() : new Record();


    /// <summary>
    /// Domes are spheres centred on the ground plane, so only points at y 0 or above count, and the
    /// test is strict: a point on the surface is outside.
    /// </summary>
    public static bool PointInsideDome(List<Sphere> domes, float x, float y, float z) {
      if (y < 0f) return false;
      for (int i = 0; i < domes.Count; i++) {
        var dome = domes[i];
        if (dome.Radius <= 0f) continue;
        float dx = x - dome.X, dz = z - dome.Z;
        if (dx * dx + y * y + dz * dz < dome.Radius * dome.Radius) return true;
      }
      return false;
    }

    /// <summary>
    /// The first fraction of a move that enters a dome above the ground, or -1
    /// when it enters none. A move that starts inside is no crossing.
    /// </summary>
    public static float DomeCrossing(List<Sphere> domes, float fromX, float fromY, float fromZ,
                                     float toX, float toY, float toZ) {
      if (PointInsideDome(domes, fromX, fromY, fromZ)) return -1f;
      float dx = toX - fromX, dy = toY - fromY, dz = toZ - fromZ;
      // The segment is P + tD for t in 0 to 1. Substituting into |P + tD - C|² = R², with the
      // centre C at y 0, gives span·t² + b·t + c = 0.
      float span = dx * dx + dy * dy + dz * dz;
      if (span < 1e-12f) return -1f;
      float earliest = -1f;
      for (int i = 0; i < domes.Count; i++) {
        var dome = domes[i];
        if (dome.Radius <= 0f) continue;
        float px = fromX - dome.X, pz = fromZ - dome.Z;
        float b = 2f * (px * dx + fromY * dy + pz * dz);
        float c = px * px + fromY * fromY + pz * pz - dome.Radius * dome.Radius;
        // Tangent touches give a root of zero or less and are ignored.
        float root = b * b - 4f * span * c;
        if (root <= 0f) continue;
        float s = (float)Math.Sqrt(root);
        for (int n = 0; n < 2; n++) {
          // Example: from (0,1,-10) to (0,1,10) against radius 5 at the origin, span is 400, b is
          // -400 and c is 76. The earlier root is about 0.255, which reaches z -4.9.
          float at = n == 0 ? (-b - s) / (2f * span) : (-b + s) / (2f * span);
          // Roots outside the segment, or hits below the ground plane, are skipped. The smallest
          // remaining root across all domes is returned.
          if (at < 0f || at > 1f || fromY + dy * at < 0f) continue;
          if (earliest < 0f || at < earliest) earliest = at;
        }
      }
      return earliest;
    }
    /// <summary>
    /// Sort entry pairing a generator id with its ranking distance, which includes any hysteresis
    /// bonus.
    /// </summary>
    struct Ordered { public int Id; public float Key; }

    private sealed class OrderComparer : IComparer<Ordered> {
      /// <summary>
      /// Ranks by ascending key and breaks ties by id, so equal distances sort in a stable order
      /// between syncs.
      /// </summary>
      public int Compare(Ordered a, Ordered b) => a.Key == b.Key ? a.Id.CompareTo(b.Id) : a.Key.CompareTo(b.Key);
    }

    /// <summary>
    /// Seen holds the pass number that last stamped the record, and EndPass compares it to the
    /// current pass.
    /// </summary>
    public sealed class Record { public float X, Z, Radius, MaxPool, Pool, Alive; internal int Seen; }
    public readonly List<Lobe> FieldLobes = new List<Lobe>(32), MeshLobes = new List<Lobe>(16);
    public readonly List<Lobe> Occluders = new List<Lobe>(16), BubbleLobes = new List<Lobe>(4);
    public readonly List<Sphere> Interceptors = new List<Sphere>(16);

    public struct Lobe {
      public float X, Z, Radius, Pool, Alive;
      /// <summary>
      /// Visible radius scaled by the fade, and never negative.
      /// </summary>
      public float Effective => Math.Max(0f, Radius * Alive);
    }

    public struct Sphere { public float X, Z, Radius; }
  }
}
