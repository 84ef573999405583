/*
 * Registers handlers for six weapon-fire broadcasts and turns each fire record into rig reactions.
 * Read expects a map whose values are arrays of records; it ignores the outer keys and skips any
 * value that is not an array. Any exception stops the rest of that broadcast and is logged as a
 * warning. ReadItem collects the shooter id, tube, target point and mount from integer-valued
 * fields. It then finds the walker and foundry rig with that id and, by message kind, aims them,
 * applies recoil, marks a tube fired with its refill time, or notes a gatling or unit shot.
 */
using System;
using UnityEngine;

namespace Perimeter.Client.Units
{
    // Weapon-fire broadcasts, walked by hand from the raw msgpack frames.
    internal static class UnitsEvents
    {
        /// <summary>
        /// Seconds given to NoteTubeFired for a Stinger tube; Lancer racks use LancerRefill
        /// instead.
        /// </summary>
        private const float StingerRackRefillS = 8f;
        private const float LancerRackRefillS = 6f;
        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the handlers are in place
        /// before any broadcast arrives.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Spitter and howitzer shells share Kind.Shell and get identical handling.
            RawMessages.Register("spitterShells", (b, o, n) => Read(b, o, n, Kind.Shell));
            RawMessages.Register("howitzerShells", (b, o, n) => Read(b, o, n, Kind.Shell));
            RawMessages.Register("stingerMissiles", (b, o, n) => Read(b, o, n, Kind.Stinger));
            RawMessages.Register("lancerMissiles", (b, o, n) => Read(b, o, n, Kind.Lancer));
            RawMessages.Register("runnerPulses", (b, o, n) => Read(b, o, n, Kind.Pulse));
            RawMessages.Register("unitShots", (b, o, n) => Read(b, o, n, Kind.UnitShot));
        }

        /// <summary>
        /// Each byte is compared to one char of the key, so a match needs the key's byte length to
        /// equal its char count. Example: "tube" matches a 4-byte span holding those letters.
        /// </summary>
        private static bool KeyIs(byte[] b, int offset, int length, string key)
        {
            if (length != key.Length) return false;
            for (int i = 0; i < length; i++) if (b[offset + i] != key[i]) return false;
            return true;
        }

        private static void Read(byte[] buffer, int offset, int count, Kind kind)
        {
            try
            {
                var r = new MsgPackReader(buffer, offset, count);
                int outer = r.ReadMapHeader();
                for (int i = 0; i < outer; i++)
                {
                    // Outer keys are skipped unread; only the array values carry records.
                    r.Skip();
                    if (r.PeekKind() != MsgPackKind.Array) { r.Skip(); continue; }
                    int n = r.ReadArrayHeader();
                    for (int j = 0; j < n; j++) ReadItem(ref r, buffer, kind);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Units] could not read a {kind} broadcast: {e.Message}");
            }
        }

        private static void ReadItem(ref MsgPackReader r, byte[] b, Kind kind)
        {
            // Sentinels: an id of -1 means no id was read and the record is dropped. int.MinValue
            // means no mount, and NaN coordinates mean no target point.
            int id = -1, tube = 0, mount = int.MinValue;
            float toX = float.NaN, toY = float.NaN;
            int size = r.ReadMapHeader();
            for (int i = 0; i < size; i++)
            {
                // Keys are taken as offset and length into the buffer and matched with KeyIs, so
                // no key strings are built.
                r.ReadStringSpan(out int off, out int len);
                var k = r.PeekKind();
                // Only integer values are read; anything else is skipped.
                if (k != MsgPackKind.Int) { r.Skip(); continue; }
                // "enemyId" and "unit" both fill id; if a record has both, the later one wins.
                if (KeyIs(b, off, len, "enemyId") || KeyIs(b, off, len, "unit")) id = r.ReadInt();
                else if (KeyIs(b, off, len, "tube")) tube = r.ReadInt();
                else if (KeyIs(b, off, len, "toX") || (kind == Kind.UnitShot && KeyIs(b, off, len, "x"))) toX = r.ReadFloat();
                else if (KeyIs(b, off, len, "toY") || (kind == Kind.UnitShot && KeyIs(b, off, len, "y"))) toY = r.ReadFloat();
                else if (kind == Kind.Pulse && KeyIs(b, off, len, "mount")) mount = r.ReadInt();
                else r.Skip();
            }
            if (id < 0) return;

            // Both lookups run, so an id present in both tables drives both the walker and the
            // foundry rig.
            UnitsState.Walkers.TryGetValue(id, out var walker);
            UnitsState.Foundry.TryGetValue(id, out var foundry);
            // Aiming needs both coordinates; a record with only toX counts as not aimed.
            bool aimed = !float.IsNaN(toX) && !float.IsNaN(toY);

            switch (kind)
            {
                case Kind.Shell:
                    if (aimed)
                    {
                        if (walker != null) UnitJobs.AimWalker(walker, toX, toY);
                        if (foundry != null) FoundryRig.AimAt(foundry, -1, toX, toY);
                    }
                    // Recoil is applied whether or not the shot carried a target point.
                    if (walker != null) UnitJobs.WalkerRecoil(walker);
                    if (foundry != null) FoundryRig.NoteRecoil(foundry);
                    break;

                case Kind.Stinger:
                    // Stinger records never aim; only the tube's refill is noted.
                    if (walker != null) WalkerGait.NoteTubeFired(walker, tube, StingerRackRefillS);
                    if (foundry != null) FoundryRig.NoteTubeFired(foundry, tube, StingerRackRefillS);
                    break;

                case Kind.Lancer:
                    // The type comes from the walker spec first, then the foundry model, else 0,
                    // which falls to the default. Example: a CitadelHail walker refills in 4.5 s.
                    float refill = LancerRefill(walker != null ? walker.Spec.type : foundry != null ? foundry.Model.Type : 0);
                    if (aimed)
                    {
                        if (walker != null) UnitJobs.AimWalker(walker, toX, toY);
                        if (foundry != null) FoundryRig.AimAt(foundry, -1, toX, toY);
                    }
                    if (walker != null) WalkerGait.NoteTubeFired(walker, tube, refill);
                    if (foundry != null) FoundryRig.NoteTubeFired(foundry, tube, refill);
                    break;

                case Kind.Pulse:
                    if (mount != int.MinValue)
                    {
                        if (walker != null)
                        {
                            if (aimed) UnitMuzzles.AimHardpoint(walker, mount, toX, toY);
                            var hps = walker.Spec.hardpointMounts;
                            // A hardpoint fires the gatling only if the mount index is within the
                            // spec's hardpoint list and that hardpoint has a spinner; out-of-range
                            // indexes still aim.
                            if (mount >= 0 && mount < hps.Length && hps[mount].hasSpinner)
                                UnitJobs.WalkerGatlingShot(walker);
                        }
                        if (foundry != null)
                        {
                            // The foundry is marked as fired before it is aimed, and marking
                            // happens even without a target point.
                            FoundryRig.NoteFired(foundry);
                            if (aimed) FoundryRig.AimAt(foundry, mount, toX, toY);
                        }
                    }
                    else
                    {
                        if (walker != null)
                        {
                            // With no mount given, the gatling shot depends on whether the walker
                            // layout has a spinner slot at all.
                            if (walker.Layout.SpinnerSlot >= 0) UnitJobs.WalkerGatlingShot(walker);
                            if (aimed) UnitJobs.AimWalker(walker, toX, toY);
                        }
                        if (foundry != null)
                        {
                            FoundryRig.NoteFired(foundry);
                            if (aimed) FoundryRig.AimAt(foundry, -1, toX, toY);
                        }
                    }
                    break;

                case Kind.UnitShot:
                    // Unit shots look only in the Units table; walker and foundry lookups above
                    // are unused for this kind.
                    if (UnitsState.Units.TryGetValue(id, out var unit)) UnitJobs.UnitFired(unit);
                    break;
            }
        }

        // Per-type rack refill time in seconds; unlisted types use the stock Lancer rack.
        private static float LancerRefill(int type)
        {
            switch (type)
            {
                case (int)Perimeter.Sim.EnemyType.ColossusHail:
                case (int)Perimeter.Sim.EnemyType.CitadelHail: return 4.5f;
                // 10/3 gives about 3.33 s per refill.
                case (int)Perimeter.Sim.EnemyType.Salvo: return 10f / 3f;
                case (int)Perimeter.Sim.EnemyType.Citadel: return 5f;
                default: return LancerRackRefillS;
            }
        }

        private enum Kind { Shell, Stinger, Lancer, Pulse, UnitShot }
    }
}
