using System.Collections.Generic;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Hud
{
    /// One loaded-card pick the shell offers.
    public sealed class CardInfo
    {
        public string Id;
        public string Role;            // commander or builder.
        public string Kind;            // tower, unit, arm, technique.
        public string Source;          // start, pick, challenge.
        public int ChallengeTier;      // only for challenge cards, else 0.
        public string Name;
        public string Tag;
        public string Effect;
        public string Detail;
        // Designed damage per second for unit cards, zero for everything else.
        public double Dps;
        public double AirDps;
        // Range in tiles for unit cards, zero otherwise.
        public double RangeTiles;
        // Structures and units this card unlocks when slotted, as sim type ids.
        public int[] Structures;
        public int[] Units;

        public bool IsCommander => Role == CardCatalog.RoleCommander;
        /// <summary>
        /// Every kind except arm counts as slotted, including kinds not listed above.
        /// </summary>
        public bool Slotted => Kind != CardCatalog.KindArm;
    }

    /// One plain line a card shows: a label, its value, and an optional glyph.
    public readonly struct CardStat
    {
        public readonly string Label;
        public readonly string Value;
        public readonly string Glyph;

        public CardStat(string label, string value, string glyph = null)
        {
            Label = label;
            Value = value;
            Glyph = glyph;
        }
    }

    /// The card pick shell's data: every card resolved from the sim tables, unlock decodes
    /// for the wire's CSV packings, and the role rules.
    public static class CardCatalog
    {
        public const string RoleCommander = "commander";
        public const string RoleBuilder = "builder";

        public const string KindTower = "tower";
        public const string KindUnit = "unit";
        public const string KindArm = "arm";
        public const string KindTechnique = "technique";

        public const string SourceStart = "start";
        public const string SourcePick = "pick";
        public const string SourceChallenge = "challenge";

        // The wire sentinel for "everything unlocked", one source of truth.
        public const string Unrestricted = "*";

        /// <summary>
        /// The fallback icon for cards that resolve no other art.
        /// </summary>
        private const int CommanderUnitType = 150;

        /// Technique id to the sim structure whose icon stands for it.
        private static readonly Dictionary<string, int> TechniqueArt = new Dictionary<string, int>
        {
            { "belt-mk2", 57 },
            { "efficient-extraction", 2 },
            { "expanded-depots", 37 },
            { "supply-drones", 64 },
            { "deep-extraction", 28 },
            { "excavation-robotics", 27 },
            { "machine-overclocking", 30 },
            { "drone-capacity", 64 },
            { "smelter-batch-mode", 3 },
            { "generator-optimization", 23 },
            { "hq-auto-repair", 8 },
            { "titanium-surveying", 72 },
            { "outpost-engineering", 59 }
        };

        private static List<CardInfo> all;
        private static Dictionary<string, CardInfo> byId;

        /// Every loaded-card pick, the shell's working set.
        public static IReadOnlyList<CardInfo> All
        {
            get
            {
                Ensure();
                return all;
            }
        }

        public static CardInfo Get(string id)
        {
            Ensure();
            // A null id returns null before it reaches the dictionary, which rejects null keys.
            return id != null && byId.TryGetValue(id, out var card) ? card : null;
        }

        public static List<CardInfo> OfRole(string role)
        {
            var list = new List<CardInfo>();
            // Each call builds a fresh list in table order, so callers may change it freely.
            foreach (var card in All)
            {
                if (card.Role == role)
                {
                    list.Add(card);
                }
            }
            return list;
        }

        /// The shell's wire role for one sim role, "" when the player has none.
        public static string RoleOf(int simRole) =>
            simRole == (int)Role.Commander ? RoleCommander
            : simRole == (int)Role.Builder ? RoleBuilder
            : "";

        /// How many cards a pick submits per slotted kind.
        public static int Slots(string role, string kind)
        {
            // A commander submits 6 towers and 4 units, and a builder submits 6 techniques. Any
            // other role and kind pair gets 0, matching SlotKinds.
            if (role == RoleCommander)
            {
                return kind == KindTower ? 6
                    : kind == KindUnit ? 4 : 0;
            }
            if (role == RoleBuilder && kind == KindTechnique)
            {
                return 6;
            }
            return 0;
        }

        /// The submitted kinds for a role.
        public static string[] SlotKinds(string role)
        {
            if (role == RoleCommander)
            {
                return new[] { KindTower, KindUnit };
            }
            return role == RoleBuilder ? new[] { KindTechnique } : System.Array.Empty<string>();
        }

        /// One CSV unlock packing back to its ids, empty for the unrestricted sentinel and
        /// for a loadout that carries none.
        public static string[] Unpack(string packed) =>
            string.IsNullOrEmpty(packed) || packed == Unrestricted
                ? System.Array.Empty<string>()
                : packed.Split(',');

        /// The loaded-card pick whose unlocks name this structure type, null for types no
        /// card gates.
        public static string StructureCard(int type)
        {
            foreach (var card in All)
            {
                // Structures is never null, since Ints turns a missing list into an empty array.
                // When several cards name the same type, the first in table order wins.
                if (System.Array.IndexOf(card.Structures, type) >= 0)
                {
                    return card.Id;
                }
            }
            return null;
        }

        /// Same lookup for unit types.
        public static string UnitCard(int type)
        {
            foreach (var card in All)
            {
                if (System.Array.IndexOf(card.Units, type) >= 0)
                {
                    return card.Id;
                }
            }
            return null;
        }

        /// The card a research node carries, when the node's id is a technique or arm card.
        public static string ResearchCard(string node)
        {
            var card = Get(node);
            // Cards of other kinds with a matching id return null.
            return card != null && (card.Kind == KindTechnique || card.Kind == KindArm) ? card.Id : null;
        }

        /// Whether a packed unlock list admits a loaded-card pick. The unrestricted sentinel
        /// admits all.
        public static bool Allows(string packedCards, string cardId)
        {
            // A null card, an empty list and the sentinel all admit. An empty packing is
            // permissive here even though Unpack returns no ids for it. Matching is exact and
            // case-sensitive.
            if (cardId == null || string.IsNullOrEmpty(packedCards) || packedCards == Unrestricted)
            {
                return true;
            }
            foreach (var word in packedCards.Split(','))
            {
                if (word == cardId)
                {
                    return true;
                }
            }
            return false;
        }

        /// The icon that reads as this card's identity: its unlocked structure, else its
        /// unlocked unit, else a technique's mapped structure, else the commander.
        public static Sprite Art(CardInfo card)
        {
            if (card == null)
            {
                return null;
            }
            // Order matters: a technique that also unlocks a structure shows that structure, not
            // its mapped art.
            if (card.Structures.Length > 0)
            {
                return Icons.ForType(card.Structures[0]);
            }
            if (card.Units.Length > 0)
            {
                return Icons.ForType(card.Units[0]);
            }
            if (card.Kind == KindTechnique && TechniqueArt.TryGetValue(card.Id, out var structureType))
            {
                return Icons.ForType(structureType);
            }
            return Icons.ForType(CommanderUnitType);
        }

        private static void Ensure()
        {
            // The catalog is built once, on first access, and ResetForPlay clears it.
            if (all != null)
            {
                return;
            }
            all = new List<CardInfo>();
            byId = new Dictionary<string, CardInfo>();
            foreach (var entry in SimTables.PROGRESSION_CARDS.entries)
            {
                var value = entry.value;
                var card = new CardInfo
                {
                    Id = value.id,
                    Role = value.role,
                    Kind = value.kind,
                    Source = value.source,
                    ChallengeTier = (int)value.challengeTier,
                    Name = value.name,
                    Tag = value.tag ?? "",
                    Effect = value.effect,
                    Detail = DetailOf(value.kind, value.id, value.summary != null && value.summary.Length > 0 ? value.summary : value.effect),
                    Dps = value.dps,
                    AirDps = value.airDps,
                    RangeTiles = value.rangeTiles,
                    Structures = Ints(value.structures),
                    Units = Ints(value.units)
                };
                all.Add(card);
                // A repeated id overwrites the earlier card here, but both stay in all, so only
                // the later one is reachable through Get.
                byId[card.Id] = card;
            }
        }

        /// The module catalog entry a loadout card grants, null for non-arms.
        public static SimTables.CommanderModules.CommanderModulesItem Module(string id)
        {
            // Linear scan where the first match wins. An id absent from the module table gives
            // null.
            foreach (var item in SimTables.COMMANDER_MODULES.items)
            {
                if (item.id == id)
                {
                    return item;
                }
            }
            return null;
        }

        /// The research node a builder technique card grants, null for non-techniques.
        public static SimTables.PersonalResearch.PersonalResearchValue Research(string id) =>
            id != null && SimTables.PERSONAL_RESEARCH.TryGet(id, out var value) ? value : null;

        /// A card's full detail sentence: arms show their module's effect and techniques
        /// their research node's, falling back to the card's own line.
        private static string DetailOf(string kind, string id, string effect)
        {
            if (kind == KindArm)
            {
                // A missing module, or a module with no effect, falls back to the card's own line.
                return Module(id)?.effect ?? effect;
            }
            if (kind == KindTechnique)
            {
                return Research(id)?.effect ?? effect;
            }
            return effect;
        }

        private static int[] Ints(double[] values)
        {
            if (values == null)
            {
                return System.Array.Empty<int>();
            }
            var ints = new int[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // Truncates toward zero: 57.9 becomes 57.
                ints[i] = (int)values[i];
            }
            return ints;
        }

        // Cleared at subsystem registration, so each play session resolves the catalog afresh.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForPlay()
        {
            all = null;
            byId = null;
        }
    }
}
