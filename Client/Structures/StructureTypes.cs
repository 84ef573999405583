using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// One structure type's content: kind, family, gate, appearance
    /// keys, audio, strategic-icon class. NO_DATA-resolved by the existing
    /// invariants; this is the render-side reading of World + TypeTables.
    /// </summary>
    public sealed class StructureTypeInfo
    {
        public int Type;
        public string Name = "";
        public EntityKind Kind;
        public float Height = 1f;
        public float MaxHp = 100f;
        public string ModelKey;
        public bool Tower;            // armed author (turret column)
        public float TraverseRate = 5f;
        public bool FixedPitch;       // mortar / Koster rise only
        public bool TurretGlow;       // lamps track the turret
        public WorkGate Gate;
        public bool WallFamily;
        public bool Belt;
        public bool Splitter;
        public bool Conduit;
        public bool NoFloor;          // walls carry their own floor; facilities their own
        public bool AmmoDim;          // only armed structures answer an ammo gate
    }

    /// <summary>The structures' type table, built once at world build — part sets, content
    /// verdicts, rotation and centring. Values are C# literals transcribed from defs.toml
    /// under the invariant tests (the TowerDeploy.CodeProfileUnits rule).</summary>
    public static class StructureTypes
    {
        /// <summary>
        /// Empty until Build runs, so Get returns null for every type before then.
        /// </summary>
        static StructureTypeInfo[] _byType = new StructureTypeInfo[0];

        /// <summary>null past the table's end: a type with no content (vanilla,
        /// ungenned) renders through the provisional crate.</summary>
        public static StructureTypeInfo Get(int type)
            => type < 0 || type >= _byType.Length ? null : _byType[type];

        public static void Build()
        {
            string[] names = World.NameByType ?? System.Array.Empty<string>();
            // At least 336 entries (the larger of 336 and 256), more when the name table is
            // longer. Types without a name still get a row.
            int count = Mathf.Max(names.Length, Mathf.Max(336, 256));
            _byType = new StructureTypeInfo[count];
            for (int t = 0; t < count; t++) {
                var info = new StructureTypeInfo {
                    Type = t,
                    Kind = World.KindOf(t),
                    Name = t < names.Length && names[t] != null ? names[t] : TypeTables.TypeName(t),
                };
                // Only a positive table HP replaces the default of 100.
                if (TypeTables.StructureHp(t) > 0) info.MaxHp = (float)TypeTables.StructureHp(t);
                StructureCatalogAdapter.Fill(info);
                // ApplyRules runs after Fill. The fields it assigns override Fill's, and its
                // Powered verdict reads whatever ModelKey Fill left.
                ApplyRules(info);
                _byType[t] = info;
            }
        }

        // The authored appearance verdict (the structure table, the part set
        // columns): illumination gates follow only the authored PowerNode part.
        static bool PowerGatedModel(string modelKey)
        {
            // An unknown key or a non-kit family counts as gated.
            if (!ModelLibrary.TryGet(modelKey, out var entry) || entry.family != "kit") return true;
            // Gated as soon as one part is not a PowerNode. Only an all-PowerNode part list, or an
            // empty one, escapes the gate.
            foreach (var part in entry.parts)
                if (part.role != PartRole.PowerNode) return true;
            return false;
        }

        static void ApplyRules(StructureTypeInfo info)
        {
            int t = info.Type;
            info.Tower = TypeTables.IsTowerType(t);
            double traverse = TypeTables.TurretTraverseRate(t);
            // A zero or negative table rate falls back to 5.
            info.TraverseRate = traverse > 0.0 ? (float)traverse : 5f;
            info.FixedPitch = t == (int)StructureType.Mortar || t == (int)StructureType.SuperMortar;
            info.TurretGlow = info.Tower || TypeTables.IsStrategicLauncherType(t);
            info.WallFamily = TypeTables.IsWallType(t);
            info.Belt = TypeTables.IsBeltTileType(t);
            info.Splitter = TypeTables.IsSplitterType(t);
            info.Conduit = t == (int)StructureType.Conduit;
            info.NoFloor = info.WallFamily || info.Belt || info.Splitter || t == (int)StructureType.Mine
                || t == (int)StructureType.CrystalExtractor || TypeTables.IsSubstrateCollector(t) || t == (int)StructureType.SubstrateSubstation;
            // Precedence is Machine, then Shield, then Powered. A powered type whose model is not
            // gated gets None.
            info.Gate = TypeTables.IsMachineType(t) || TypeTables.IsExtractorType(t) || TypeTables.IsFactoryType(t)
                ? WorkGate.Machine
                : t == (int)StructureType.ShieldGeneratorT2 || t == (int)StructureType.ShieldGeneratorT3 ? WorkGate.Shield
                : (TypeTables.StructurePowerDraw(t) > 0.0 || TypeTables.IsPowerNodeType(t)) && PowerGatedModel(info.ModelKey)
                    ? WorkGate.Powered
                    : WorkGate.None;
            info.AmmoDim = t == (int)StructureType.GunTurret || t == (int)StructureType.BeamTurret || t == (int)StructureType.Mortar;
        }

        // Kind + spin in one place: anchors awaiting their first tick
        // spin by their own Rot; placed things read the persisted BaseRot lane
        // (the exact SpawnAnchorPose contract — MM_SetRot into Base).
        public static int FootprintRot(StructureTypeInfo info, in EntityRecord rec)
            => TypeTables.FootprintRotOf(info.Type, rec.Rot, rec.BaseRot);

        public static Vector2 Centre(in EntityRecord rec)
        {
            int rot = TypeTables.FootprintRotOf(rec.Type, rec.Rot, rec.BaseRot);
            // The position is rounded to a cell first. Mathf.RoundToInt rounds halves to even, so
            // 2.5 goes to 2 and 3.5 to 4.
            TypeTables.FootprintCenterCell(rec.Type, Mathf.RoundToInt(rec.X), Mathf.RoundToInt(rec.Y),
                rot, out float cx, out float cy);
            return new Vector2(cx, cy);
        }

        public static bool IsSite(int state) => state == (int)StructureState.UnderConstruction || state == (int)StructureState.Ghost;
    }
}
