using System.Collections.Generic;

namespace Perimeter.Client.Packed {
  // The Commander's loadout: the modules it owns, the active module per
  // exclusive bay, and the parked modules.
  public sealed class CommanderLoadout {
    /// <summary>
    /// Module indexes in first-seen order, each at most once (AddUnique).
    /// </summary>
    public readonly List<int> Owned = new List<int>(8);
    public readonly List<PackedPair> Active = new List<PackedPair>(3);
    public readonly List<int> Parked = new List<int>(2);

    public void Clear() { Owned.Clear(); Active.Clear(); Parked.Clear(); }

    // Tokens: "name" an owned module; "*name" the active mark; "-name" parked.
    public void Parse(string packed) {
      // Cleared first so a reused instance never keeps modules from an earlier string. A null or
      // empty string leaves all three lists empty.
      Clear();
      if (string.IsNullOrEmpty(packed)) return;
      Segments items = new Segments(packed, ',');
      while (items.MoveNext()) {
        int start = items.Start;
        // Only the first character is a mark, and it is skipped before the name lookup. A bare "*"
        // or "-" or an unknown name is dropped by the idx test.
        bool active = items.Length > 0 && packed[start] == '*';
        bool parked = items.Length > 0 && packed[start] == '-';
        int idx = CommanderModuleTable.IndexOf(packed, (active || parked) ? start + 1 : start, items.End);
        if (idx < 0) continue;
        AddUnique(Owned, idx);
        int bay = CommanderModuleTable.BayOf(idx);
        // A parked module also takes its exclusive bay's active slot, so it still counts as worn.
        // A non-exclusive bay never gets an entry in Active.
        if ((active || parked) && CommanderModuleTable.BayIsExclusive(bay)) PackedItems.MapSet(Active, bay, idx);
        if (parked) AddUnique(Parked, idx);
      }
    }

    public int ActiveIn(int bay) {
      for (int i = 0; i < Active.Count; i++) if (Active[i].Key == bay) return Active[i].Value;
      return -1;
    }

    // Owned, and the active one of its bay when that bay is exclusive.
    public bool IsWorn(int module) {
      // Negative indexes and modules that are not owned are never worn.
      if (module < 0 || !Owned.Contains(module)) return false;
      int bay = CommanderModuleTable.BayOf(module);
      return !CommanderModuleTable.BayIsExclusive(bay) || ActiveIn(bay) == module;
    }

    /// <summary>
    /// A parked module stays worn but is not active.
    /// </summary>
    public bool IsActive(int module) { return IsWorn(module) && !Parked.Contains(module); }

    public int ActiveModules(List<int> into) {
      into.Clear();
      int count = CommanderModuleTable.Count;
      // The result is in table order, not in the order the tokens came.
      for (int module = 0; module < count; module++) if (IsActive(module)) into.Add(module);
      return into.Count;
    }

    // The repair lathe of the first active, implemented module that has one.
    public bool TryGetRepairLathe(out RepairLathe lathe) {
      int count = CommanderModuleTable.Count;
      // Table order decides which lathe wins when several active modules have one.
      for (int module = 0; module < count; module++) {
        if (IsActive(module) && CommanderModuleTable.Implemented(module) &&
            CommanderModuleTable.HasRepairLathe(module)) {
          lathe = CommanderModuleTable.RepairLatheOf(module);
          return true;
        }
      }
      lathe = default;
      return false;
    }

    // The ACU's weapon per the module active in the right-arm bay, as an
    // index into CommanderContents.AcuWeaponVariants.
    public int AcuWeaponIndex() {
      int rightArm = CommanderModuleTable.BayIndexOf("right-arm");
      int id = rightArm < 0 ? -1 : ActiveIn(rightArm);
      // This also covers a table with no "right-arm" bay.
      if (id < 0 || Parked.Contains(id)) return 0;  // the chassis baseline
      string module = CommanderModuleTable.Id(id);
      for (int i = 0; i < CommanderContents.AcuWeaponVariants.Length; i++) if (CommanderContents.AcuWeaponVariants[i] == module) return i;
      // An active module missing from AcuWeaponVariants also falls back to 0.
      return 0;
    }

    private static void AddUnique(List<int> set, int value) { if (!set.Contains(value)) set.Add(value); }
  }
}
