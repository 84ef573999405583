namespace Perimeter.Client.Packed {
  // Lookups over a Commander's packed contents string.
  public static class CommanderContents {
    public const string WeaponBay = "right-arm";

    public static readonly string[] AcuWeaponVariants = { "chassis", "heavy-cannon", "rapid-cannon" };

    /// <summary>
    /// There is one scratch per thread, so parses on different threads never share lists. Each call
    /// on a thread overwrites that thread's previous parse.
    /// </summary>
    [System.ThreadStaticAttribute] private static CommanderLoadout _scratch;
    private static CommanderLoadout Scratch() { return _scratch ?? (_scratch = new CommanderLoadout()); }

    // The repair lathe the worn modules deploy beside the ACU (false: none).
    public static bool TryGetRepairLathe(string contents, out RepairLathe lathe) {
      lathe = default;
      if (string.IsNullOrEmpty(contents)) return false;
      CommanderLoadout loadout = Scratch();
      loadout.Parse(contents);
      return loadout.TryGetRepairLathe(out lathe);
    }

    // The ACU's weapon the right-arm module buys:
    // CommanderLoadout.AcuWeaponIndex, a Parse-then-look-up over the contents.
    public static int AcuWeaponIndex(string contents) {
      // There is no empty check here. Parse clears and stops on null or empty, so the result is
      // then 0.
      CommanderLoadout loadout = Scratch();
      loadout.Parse(contents);
      return loadout.AcuWeaponIndex();
    }

    // The module a carrier's export list names: CommanderModuleTable.IndexOf.
    public static int FittingModule(string exports) {
      return string.IsNullOrEmpty(exports) ? -1 : CommanderModuleTable.IndexOf(exports);
    }

    // A Ranger's missile mask off its item contents: "missiles:N" is N; anything else, or a number past int range, is all four (15).
    public static int RangerLoadedMask(string contents) {
      const string Prefix = "missiles:";
      // "missiles:" with no digits is caught here by length and gives 15.
      if (contents == null || contents.Length <= Prefix.Length) return 15;
      if (string.CompareOrdinal(contents, 0, Prefix, 0, Prefix.Length) != 0) return 15;
      // A long lets the running value be tested against int.MaxValue before the cast. For example,
      // "missiles:2147483648" gives 15.
      long value = 0;                            // a digit run long enough to overflow
      for (int i = Prefix.Length; i < contents.Length; i++) {
        char c = contents[i];
        if (c < '0' || c > '9') return 15;       // not "missiles:N": fail-open
        value = value * 10 + (c - '0');
        if (value > int.MaxValue) return 15;     // fail-open
      }
      return (int)value;
    }
  }
}
