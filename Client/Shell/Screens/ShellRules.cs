/*
 * Static constants and pure functions for the menus, with no UI code. They cover the
 * five-character join code, sorting and status of the room list, the lobby's launch gate, and
 * clamped stepping of lobby settings. The rest handles tank colour choices and unit-model
 * loadouts. A loadout is a comma-separated string of "type:model" pairs, parsed by
 * ShellFlow.ParseUnitModels and checked with PackedUnitModels. Callers pass state in and get
 * values back; nothing here holds state apart from the read-only tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Perimeter.Client.Hud;
using Perimeter.Client.Packed;
using Perimeter.Sim;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// Pure menu rules behind the lobby and the room list, kept free of UI code.
    /// </summary>
    public static class ShellRules
    {
        public const int RoomMaxPlayers = 6;
        public const int MaxPlayerNameLength = 16;
        /// <summary>First-wave timer step and bounds, in seconds.</summary>
        public const int FirstWaveStepS = 30;
        public const int FirstWaveMinS = 30;
        public const int FirstWaveMaxS = 600;
        /// <summary>The shared resource cap bounds.</summary>
        public const int EconomyCapMin = 0;
        public const int EconomyCapMax = 50;
        public const int EngineerRatingMax = 100;
        public const int EngineerRatingStep = 5;

        public const double RoomListRefreshMs = 4000.0;
        public const long CopyFeedbackMs = 1400;

        /// <summary>
        /// Which of the five code cells shows as typing - the next one after the
        /// entered prefix, or the last cell once the code is full.
        /// </summary>
        public static int ActiveCodeCell(string code) => Math.Min(code?.Length ?? 0, 4);

        /// <summary>Characters still missing from the code: 0 once all five are present.</summary>
        public static int CodeRemaining(string code) => Math.Max(0, 5 - (code ?? "").Length);

        /// <summary>
        /// Null counts as empty. Five or more characters counts as complete, so an overlong code
        /// also passes.
        /// </summary>
        public static bool IsCodeComplete(string code) => (code ?? "").Length >= 5;

        // ---- Room list ---------------------------------------------------

        public static bool IsJoinable(RoomListing room) =>
            room != null && room.phase == "lobby" && room.players < room.maxPlayers;

        /// <summary>
        /// A lobby with players at or above maxPlayers reads "Lobby full". A playing room at wave 0
        /// reads "Launching". Any other phase reads "Unknown".
        /// </summary>
        public static string ListingStatus(RoomListing room)
        {
            if (room.phase == "lobby")
            {
                return room.players >= room.maxPlayers ? "Lobby full" : "In lobby";
            }

            if (room.phase == "playing")
            {
                return room.wave > 0 ? Copy.JoinStatusWave(room.wave) : "Launching";
            }

            return "Unknown";
        }

        /// <summary>
        /// Joinable rooms first, then by host name (case-insensitive), then by code.
        /// </summary>
        public static List<RoomListing> SortListings(RoomListing[] rooms)
        {
            // Null entries are dropped first, so the comparer never receives null.
            var sorted = new List<RoomListing>();
            if (rooms != null)
            {
                foreach (var room in rooms)
                {
                    if (room != null)
                    {
                        sorted.Add(room);
                    }
                }
            }

            sorted.Sort((a, b) =>
            {
                // Gives 1 when only b is joinable, which places a after b. Joinable rooms
                // therefore come first.
                var joinable = (IsJoinable(b) ? 1 : 0) - (IsJoinable(a) ? 1 : 0);
                if (joinable != 0)
                {
                    return joinable;
                }

                // Host names compare ignoring case, with null treated as empty. Equal hosts fall
                // back to an ordinal code comparison, e.g. "alpha"/"Alpha" tie and then "ABCDE"
                // sorts before "BCDEF".
                var byHost = string.Compare(a.hostName ?? "", b.hostName ?? "", StringComparison.OrdinalIgnoreCase);
                return byHost != 0 ? byHost : string.CompareOrdinal(a.code ?? "", b.code ?? "");
            });
            return sorted;
        }

        // ---- Lobby -------------------------------------------------------

        /// <summary>Roles a player can pick (1 and 2).</summary>
        public static bool IsSelectableRole(int role) => role == (int)Role.Builder || role == (int)Role.Commander;

        /// <summary>Role gate first, then readiness.</summary>
        public static string LaunchStatus(LobbyMember[] members, out bool blocked)
        {
            // Blocked starts true and is cleared only on the final all-ready path.
            blocked = true;
            if (members == null || members.Length == 0)
            {
                return "No players seated";
            }

            // Both counts come from one pass, but unassigned roles are reported first. With one
            // unassigned member and two not ready, the result is LobbyUnassigned(1).
            var unassigned = 0;
            var notReady = 0;
            foreach (var m in members)
            {
                if (!IsSelectableRole(m.Role))
                {
                    unassigned++;
                }

                if (!m.Ready)
                {
                    notReady++;
                }
            }

            if (unassigned > 0)
            {
                return Copy.LobbyUnassigned(unassigned);
            }

            if (notReady > 0)
            {
                return Copy.LobbyNotReadyCount(notReady);
            }

            blocked = false;
            return "All players ready";
        }

        /// <summary>First-wave timer: 30-600 s clamp.</summary>
        public static int StepFirstWave(int seconds, int delta) =>
            Math.Min(FirstWaveMaxS, Math.Max(FirstWaveMinS, seconds + delta));

        /// <summary>Economy cap: clamped between 0 and the given ceiling.</summary>
        public static int StepCap(int value, int delta, int ceiling) =>
            Math.Min(ceiling, Math.Max(EconomyCapMin, value + delta));

        /// <summary>
        /// Steps through random, weave, foundry with no wrap.
        /// </summary>
        public static string StepFaction(string mode, int delta)
        {
            // An unknown mode starts at index 0, and the result is clamped to the table's ends.
            // For example, "weave" with +5 gives index 6, clamped to 2, which is "foundry".
            var index = FactionIndex(mode);
            return EnemyFactionOrder[Math.Min(EnemyFactionOrder.Length - 1, Math.Max(0, index + delta))];
        }

        /// <summary>
        /// The order of this array is the stepping order for StepFaction and FactionIndex.
        /// </summary>
        public static readonly string[] EnemyFactionOrder = { "random", "weave", "foundry" };

        public static int FactionIndex(string mode)
        {
            // Array.IndexOf compares with Equals, so the match is case-sensitive: "Weave" is not
            // found and maps to 0.
            var index = Array.IndexOf(EnemyFactionOrder, mode);
            return index >= 0 ? index : 0;
        }

        /// <summary>
        /// One of the ten tank colours. TakenBy names another seat holding it.
        /// </summary>
        public struct ColorChoice
        {
            public int Index;
            public bool Selected;
            public string TakenBy;
        }

        public static ColorChoice[] ColorChoices(LobbyMember[] members, string localId)
        {
            // Ten fixed entries, indexed 0–9.
            var choices = new ColorChoice[10];
            var selected = -1;
            for (var i = 0; i < choices.Length; i++)
            {
                choices[i].Index = i;
            }

            if (members != null)
            {
                foreach (var member in members)
                {
                    // The local player's colour only sets Selected and is never marked taken. For
                    // other members, the first holder of a colour wins TakenBy, and out-of-range
                    // indices are ignored.
                    if (member.Id == localId)
                    {
                        selected = member.ColorIndex;
                    }
                    else if (member.ColorIndex >= 0 && member.ColorIndex < choices.Length
                                                    && choices[member.ColorIndex].TakenBy == null)
                    {
                        // A null name becomes "", so a non-null TakenBy always means the colour is
                        // held.
                        choices[member.ColorIndex].TakenBy = member.Name ?? "";
                    }
                }
            }

            // A local colour outside 0–9 leaves nothing selected.
            if (selected >= 0 && selected < choices.Length)
            {
                choices[selected].Selected = true;
            }

            return choices;
        }

        /// <summary>Unit types by loadout group (hero/builders/combat).</summary>
        public static readonly int[][] UnitGroups =
        {
            new[] { (int)UnitType.Commander },
            new[] { (int)UnitType.EngineerT1, (int)UnitType.EngineerT2, (int)UnitType.EngineerT3 },
            new[]
            {
                (int)UnitType.Picket, (int)UnitType.Dragoon, (int)UnitType.Ranger, (int)UnitType.Warden,
                (int)UnitType.Skyguard, (int)UnitType.Lancer, (int)UnitType.Aegis, (int)UnitType.Bastion,
            },
        };

        /// <summary>
        /// Any group other than 0 or 1 is named Combat, including negative values.
        /// </summary>
        public static string UnitGroupName(int group) => group switch
        {
            0 => "Hero",
            1 => "Builders",
            _ => "Combat",
        };

        /// <summary>The shell label, or the UnitType name when there is none.</summary>
        public static string UnitName(int unitType) =>
            Copy.ShellUnitLabel(unitType) ?? ((UnitType)unitType).ToString();

        /// <summary>The chosen model; invalid choices → 0.</summary>
        public static int ModelIndex(string packed, int unitType)
        {
            // An invalid model for the type falls back to 0, the standard choice.
            var model = PackedUnitModels.ModelFor(packed, unitType);
            return PackedUnitModels.IsValidChoice(unitType, model) ? model : 0;
        }

        /// <summary>One entry per type, ascending, invalid entries dropped.</summary>
        public static string WithModel(string packed, int unitType, int index)
        {
            // The sorted dictionary writes the output in ascending type order. A type that appears
            // twice keeps its last valid value.
            var models = new SortedDictionary<int, int>();
            foreach (var entry in ShellFlow.ParseUnitModels(packed))
            {
                if (PackedUnitModels.IsValidChoice(entry.Key, entry.Value))
                {
                    models[entry.Key] = entry.Value;
                }
            }

            // An index of 0 or an invalid index removes the override instead of storing it. For
            // example, "5:2,3:1" with type 3 and index 0 gives "5:2", if 5:2 is valid.
            if (index > 0 && PackedUnitModels.IsValidChoice(unitType, index))
            {
                models[unitType] = index;
            }
            else
            {
                models.Remove(unitType);
            }

            var parts = new List<string>();
            foreach (var entry in models)
            {
                // Invariant culture keeps the digits plain whatever the system locale is.
                parts.Add(entry.Key.ToString(CultureInfo.InvariantCulture) + ":" + entry.Value.ToString(CultureInfo.InvariantCulture));
            }

            return string.Join(",", parts);
        }

        /// <summary>Steps the model index, wrapping around the catalogue.</summary>
        public static int StepModel(int unitType, int index, int delta)
        {
            // Types with one option or none always give 0. The double modulo corrects C#'s
            // negative remainder: with count 3, index 0 and delta −1, (−1 % 3 + 3) % 3 = 2.
            var count = PackedUnitModels.OptionCount(unitType);
            return count <= 1 ? 0 : ((index + delta) % count + count) % count;
        }

        /// <summary>
        /// Option names for 1-2 overridden types, "N units changed" for more,
        /// "All standard" for none.
        /// </summary>
        public static string LoadoutSummary(string packed)
        {
            // Walks UnitGroups in order, so the parts list hero, then builders, then combat.
            var parts = new List<string>();
            foreach (var group in UnitGroups)
            {
                foreach (var unitType in group)
                {
                    var index = ModelIndex(packed, unitType);
                    if (index > 0)
                    {
                        parts.Add(Copy.LobbyLoadoutPart(UnitName(unitType), Copy.UnitModelName(unitType, index)));
                    }
                }
            }

            if (parts.Count == 0)
            {
                return "All standard";
            }

            // One or two overrides are joined with " · ". Three or more give a count, e.g.
            // LobbyUnitsChanged(3).
            return parts.Count <= 2 ? string.Join(" · ", parts) : Copy.LobbyUnitsChanged(parts.Count);
        }

        /// <summary>
        /// Returns the first member whose Id matches. A null list or no match gives false and a
        /// default member.
        /// </summary>
        public static bool TryMember(LobbyMember[] members, string id, out LobbyMember member)
        {
            if (members != null)
            {
                foreach (var candidate in members)
                {
                    if (candidate.Id == id)
                    {
                        member = candidate;
                        return true;
                    }
                }
            }

            member = default;
            return false;
        }
    }
}
