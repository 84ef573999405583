using Perimeter.Sim;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// The cursor's colour and range rules as plain functions, shared by the
    /// cursor ghost and the editor preview so the two always agree.
    /// </summary>
    public static class CursorColors
    {
        public const int Valid   = 0x46_D4_6A;
        public const int Invalid = 0xD4_46_46;
        public const int Stalled = 0xE8_A3_3D;
        /// <summary>
        /// Demolish reuses the invalid red, so a change to Invalid recolours the demolish tint too.
        /// </summary>
        public const int Demolish = Invalid;

        /// <summary>The one verdict→colour mapping the ghost and the editor
        /// preview share.</summary>
        public static int Verdict(PlacementVerdict verdict)
        {
            switch (verdict)
            {
                case PlacementVerdict.Invalid: return Invalid;
                case PlacementVerdict.Valid:   return Valid;
                // Any verdict other than Invalid or Valid falls through to the stalled amber.
                default:                       return Stalled;
            }
        }

        /// <summary>What a structure's placement ring shows. <paramref name="max"/>
        /// is the weapon's reach for towers, otherwise the siting radius or the
        /// power coverage; <paramref name="min"/> is the turret deadzone or 0;
        /// <paramref name="weapon"/> says whether the structure fires.</summary>
        public static bool PlacementRange(int type, out float max, out float min, out bool weapon)
        {
            double reach;
            double deadzone;
            int role;
            // A tower range takes precedence: a structure with one never falls back to a siting or
            // coverage radius.
            if (TypeTables.TowerRange(type, out reach, out deadzone, out role))
            {
                max    = (float)reach;
                // A zero or negative deadzone becomes 0, so callers can test min > 0 to decide
                // whether to draw the deadzone ring.
                min    = deadzone > 0 ? (float)deadzone : 0f;
                // Only role 1 counts as a weapon.
                weapon = role == 1;
                return true;
            }
            min = 0f;
            weapon = false;
            max = SitingRadius(type);
            // Power coverage is used only when the type has no siting radius.
            if (max <= 0f) max = RelayCoverage(type);
            // False when neither radius is positive; the caller then draws no ring.
            return max > 0f;
        }

        /// <summary>A structure's own power-coverage halo radius, read straight
        /// from the catalog.</summary>
        public static float RelayCoverage(int type)
        {
            return (float)TypeTables.StructurePowerCoverage(type);
        }

        /// <summary>0xRRGGBB for a tile's coverage ring. Weapon green when
        /// the structure itself fires; amber when it has power coverage but no
        /// feeder; blue otherwise.</summary>
        public static int RingHex(int type, bool weapon, int feederId)
        {
            if (weapon) return Valid;
            if (RelayCoverage(type) > 0f && feederId == 0) return Stalled;
            return 0x0B_E3_FF;
        }

        /// <summary>Ring radius for a structure sited by reach; 0 when it has
        /// none.</summary>
        public static float SitingRadius(int type)
        {
            switch ((StructureType)type)
            {
                case StructureType.CrystalExtractor:
                    return 4f;
                case StructureType.Mortar:
                case StructureType.Watchtower:
                    return 6f;
                case StructureType.ExcavationHub:
                    return 7f;
                case StructureType.HarvesterGarage:
                    return 11f;
                case StructureType.Radar:
                    return 20f;
                case StructureType.LongRangePylon:
                    return 51f;
                default:
                    return 0f;
            }
        }

        /// <summary>Is <paramref name="cellX"/>/<paramref name="cellY"/> inside a
        /// crystal laser's reach around the centre? The reach circle, tested at
        /// the tile centre.</summary>
        public static bool InCrystalLaserRange(float centreX, float centreY, int cellX, int cellY)
        {
            // Distances are measured from the tile centre. For example, cell (5,3) against centre
            // (4,4) gives dx 1.5 and dy -0.5, so 2.5 ≤ 16 and the cell is in reach.
            float dx = cellX + 0.5f - centreX;
            float dy = cellY + 0.5f - centreY;
            // This must stay equal to the CrystalLaser radius in SitingRadius, or the lit deposits
            // and the ring disagree.
            const float reach = 4f;
            return dx * dx + dy * dy <= reach * reach;
        }
    }
}
