using System;
namespace Perimeter.Client.Effects
{
    /* === Projectile flight shapes (player‑facing) ===
     * ======================
     * The arc a player reads in flight, per weapon. A projectile's *range* (launch tile →
     * impact tile) gives its tick count, and its kind shapes its in‑flight *height*.
    */
    public struct FlightPoint
    {
        public double X, Y, Z;
        public FlightPoint(double x, double y, double z) { X = x; Y = y; Z = z; }
    }
    public static class ProjectileFlight
    {
        public const double MortarArcMin = 1.2;
        public const double MortarArcPerTile = 0.34;
        public const double SpitterArcMin = 1.4;
        public const double SpitterArcPerTile = 0.22;
        public const double StingerClimbMin = 3.5;
        public const double StingerClimbPerTile = 0.2;
        public const double StingerClimbFraction = 0.45;
        public const int StingerClimbEasePower = 3;
        public const int StingerDartEasePower = 2;
        public const double LancerLiftMin = 1.2;
        public const double LancerLiftPerTile = 0.09;
        public const double RangerLiftMin = 0.25;
        public const double RangerLiftPerTile = 0.09;
        public const double StrategicApexMin = 10.0;
        public const double StrategicApexPerTile = 0.55;
        public const double StrategicApexMax = 70.0;
        /// <summary>Height added above the ground at the impact point.</summary>
        public const double ImpactY = 0.06;
        /* === Tick count from range ===
         * ============================
         * Flight ticks are derived from the launch→impact range, at 15 ticks/s.
        */
        // JS Math.round: half rounds up (Math.floor(x + 0.5)).
        private static double JsRound(double v)
        {
            // Halves round upward, unlike the default half-to-even of Math.Round: 2.5 gives 3 and
            // -2.5 gives -2.
            return Math.Floor(v + 0.5);
        }
        // Horizontal (ground-plane) distance between two tile points.
        private static double Range(double fromX, double fromY, double toX, double toY)
        {
            double dx = toX - fromX;
            double dy = toY - fromY;
            return Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>Travel time in game ticks: `round((base + range·perTile) × 15)`, floored at 1 tick.</summary>
        /// <returns>Ticks, min 1.</returns>
        public static int MissileFlightTicks(double fromX, double fromY, double toX, double toY, double baseS, double perTileS)
        {
            // Range is measured in the x/y tile plane. For example, a stinger over 10 tiles gives
            // (1.1 + 10·0.075)·15 = 27.75 → 28 ticks, and a zero-range lancer gives 0.35·15 = 5.25
            // → 5.
            double r = Range(fromX, fromY, toX, toY);
            return (int)Math.Max(1, JsRound((baseS + r * perTileS) * 15.0));
        }
        // Stinger: 1.1 s base, 0.075 s/tile.
        public static int StingerFlightTicks(double fromX, double fromY, double toX, double toY)
        {
            return MissileFlightTicks(fromX, fromY, toX, toY, 1.1, 0.075);
        }
        // Lancer: 0.35 s base, 0.05 s/tile.
        public static int LancerFlightTicks(double fromX, double fromY, double toX, double toY)
        {
            return MissileFlightTicks(fromX, fromY, toX, toY, 0.35, 0.05);
        }
        // Missile tower: 0.3 s base, 0.05 s/tile.
        public static int MissileTowerFlightTicks(double fromX, double fromY, double toX, double toY)
        {
            return MissileFlightTicks(fromX, fromY, toX, toY, 0.3, 0.05);
        }
        // Homing salvo: 0.4 s base, 0.055 s/tile.
        public static int SalvoFlightTicks(double fromX, double fromY, double toX, double toY)
        {
            return MissileFlightTicks(fromX, fromY, toX, toY, 0.4, 0.055);
        }
        // Citadel anti-air: 0.45 s base, 0.06 s/tile.
        public static int CitadelAaFlightTicks(double fromX, double fromY, double toX, double toY)
        {
            return MissileFlightTicks(fromX, fromY, toX, toY, StingerClimbFraction, ImpactY);
        }
        // Colossus sub-munition: 0.45 s base, 0.06 s/tile.
        public static int ColossusPodFlightTicks(double fromX, double fromY, double toX, double toY)
        {
            return MissileFlightTicks(fromX, fromY, toX, toY, StingerClimbFraction, ImpactY);
        }
        // Spitter: heavier siege lob (0.5 base).
        public static int SpitterShellFlightTicks(double fromX, double fromY, double toX, double toY)
        {
            return MissileFlightTicks(fromX, fromY, toX, toY, 0.5, ImpactY);
        }
        // Howitzer: 0.8 s base, 0.09 s/tile.
        public static int HowitzerShellFlightTicks(double fromX, double fromY, double toX, double toY)
        {
            return MissileFlightTicks(fromX, fromY, toX, toY, 0.8, 0.09);
        }
        // Mortar: 0.35 s base, 0.05 s/tile.
        public static int MortarShellFlightTicks(double fromX, double fromY, double toX, double toY)
        {
            return MissileFlightTicks(fromX, fromY, toX, toY, 0.35, 0.05);
        }
        // Heavy mortar: 0.8 s base, 0.07 s/tile.
        public static int SuperMortarShellFlightTicks(double fromX, double fromY, double toX, double toY)
        {
            return MissileFlightTicks(fromX, fromY, toX, toY, 0.8, 0.07);
        }
        // Strategic strike: 5 s base, 0.1 s/tile.
        public static int StrategicFlightTicks(double fromX, double fromY, double toX, double toY)
        {
            // For example, 20 tiles gives (5 + 2)·15 = 105 ticks.
            return MissileFlightTicks(fromX, fromY, toX, toY, 5.0, 0.1);
        }
        public static int NuclearFlightTicks(double fromX, double fromY, double toX, double toY)
        {
            return MissileFlightTicks(fromX, fromY, toX, toY, 8.0, 0.12);
        }
        // Interceptor: 0.5 s base plus 0.06 s per unit of distance.
        /// <returns>Ticks, min 1.</returns>
        public static int InterceptorFlightTicks(double distance)
        {
            double d = 0.5 + distance * ImpactY;
            return (int)Math.Max(1, JsRound(d * 15.0));
        }
        /// <summary>Strategic / nuclear strike flyout position. Lerps from→impact by the fraction elapsed:
        /// `frac = (totalTicks − ticksRemaining) / totalTicks`; if `totalTicks` is 0 or less the point is the impact itself.</summary>
        /// <param name="ticksRemaining">Ticks left.</param>
        /// <param name="totalTicks">Total flight ticks.</param>
        /// <param name="x">Output world x.</param>
        /// <param name="y">Output world y.</param>
        public static void StrategicMissilePosition(double fromX, double fromY, double toX, double toY, double ticksRemaining, double totalTicks, out double x, out double y)
        {
            if (totalTicks <= 0.0)
            {
                x = toX;
                y = toY;
                return;
            }
            // frac is 0 when ticksRemaining equals totalTicks (the point is at from) and 1 when it
            // reaches zero (the point is at impact). It is not clamped, so counts outside that
            // span place the point beyond the segment.
            double frac = (totalTicks - ticksRemaining) / totalTicks;
            x = fromX + (toX - fromX) * frac;
            y = fromY + (toY - fromY) * frac;
        }
        /// <summary>Spider beam: the point at parameter t along the wavy line, kept outside the head radius.</summary>
        public static void SpiderBeamPoint(double t, double cx, double cy, double aim, double sx, double sy, out double x, out double y)
        {
            double cosA = Math.Cos(aim);
            double sinA = Math.Sin(aim);
            // As t runs from 0 to 1, the sideways swing makes 1.5 cycles of ±6 and the along-aim
            // swing makes 3 cycles of ±3, both around (cx, cy).
            double arg = t * Math.PI * 2.0 * 1.5;
            double side = Math.Sin(arg) * 6.0;
            double extend = Math.Sin(arg * 2.0) * 3.0;
            x = cx + (-sinA) * side + cosA * extend;
            y = cy + cosA * side + sinA * extend;
            double dx = x - sx;
            double dy = y - sy;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            double spiderHeadRadius = 6.900000000000001;
            // Points inside the head radius around (sx, sy) are pushed out radially onto that
            // radius. A point at the exact centre has no direction, so it is pushed out along the
            // aim.
            if (dist < spiderHeadRadius)
            {
                if (dist < 1e-6)
                {
                    x = sx + cosA * spiderHeadRadius;
                    y = sy + sinA * spiderHeadRadius;
                }
                else
                {
                    double k = spiderHeadRadius / dist;
                    x = sx + dx * k;
                    y = sy + dy * k;
                }
            }
        }
        /// <summary>Horizontal (ground-plane) distance between the two points.</summary>
        /// <returns>Ground distance.</returns>
        public static double GroundRange(in FlightPoint from, in FlightPoint to)
        {
            // Y is height here, so only X and Z count toward the distance.
            double dx = to.X - from.X;
            double dz = to.Z - from.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }
        // Arc rises with range, floored at the minimum.
        public static double MortarArc(double range)
        {
            // For example, 10 tiles gives 3.4, and 2 tiles gives 0.68, which is raised to 1.2.
            return Math.Max(MortarArcMin, range * MortarArcPerTile);
        }
        // Plasma arc from the launch elevation angle, never below zero.
        public static double PlasmaArc(double range, double dy, double elevationRad)
        {
            // ShellPoint leaves at a slope of (4·arc + dy)/range, so setting that slope to
            // tan(elevation) gives this arc. For example, range 20 at 45° with dy −4 gives (20 +
            // 4)/4 = 6.
            return Math.Max(0.0, (range * Math.Tan(elevationRad) - dy) / 4.0);
        }
        // Spitter/howitzer arc.
        public static double SpitterArc(double range)
        {
            return Math.Max(SpitterArcMin, range * SpitterArcPerTile);
        }
        // Cannon shell at parameter t. Arc·4·t·(1−t) is the parabolic hump; Y has NO ImpactY added.
        public static FlightPoint ShellPoint(in FlightPoint from, in FlightPoint to, double arc, double t)
        {
            // The hump 4·arc·t·(1−t) sits on the straight line. It is zero at both ends and peaks
            // at arc when t = 0.5.
            return new FlightPoint(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t + arc * 4.0 * t * (1.0 - t), from.Z + (to.Z - from.Z) * t);
        }
        /// <summary>
        /// Returns the amplitude A that puts the hump's peak exactly lift above the higher end. It
        /// is the larger root of A² − (h + l)A + h²/4 = 0, where h is half the height difference.
        /// Equal heights with lift 2 give A = 2. The lift floor keeps A above zero.
        /// </summary>
        public static double FlatArcAmplitude(double fromY, double toY, double lift)
        {
            double l = Math.Max(lift, 0.001);
            double halfDrop = Math.Abs(toY - fromY) / 2.0;
            double discriminant = (halfDrop + l) * (halfDrop + l) - halfDrop * halfDrop;
            return (halfDrop + l + Math.Sqrt(discriminant)) / 2.0;
        }
        public static double FlatArcLift(double range, double liftMin, double liftPerTile)
        {
            return liftMin + range * liftPerTile;
        }
        public static double LancerLift(double range)
        {
            return FlatArcLift(range, LancerLiftMin, LancerLiftPerTile);
        }
        public static double RangerLift(double range)
        {
            return FlatArcLift(range, RangerLiftMin, LancerLiftPerTile);
        }
        // Flat-arc missile at clamped parameter t; 4·amplitude·t·(1−t) hump, and NO ImpactY.
        public static FlightPoint FlatArcPoint(in FlightPoint from, in FlightPoint to, double amplitude, double t)
        {
            // t is clamped, so values outside 0..1 hold at the endpoints.
            double f = Math.Min(1.0, Math.Max(0.0, t));
            return new FlightPoint(from.X + (to.X - from.X) * f, from.Y + (to.Y - from.Y) * f + 4.0 * amplitude * f * (1.0 - f), from.Z + (to.Z - from.Z) * f);
        }
        // Stinger climb grows with range.
        public static double StingerClimb(double range)
        {
            return StingerClimbMin + range * StingerClimbPerTile;
        }
        /* === Stinger / salvo legs ===
         * =========================
         *   Phase 1 (t ≤ StingerClimbFraction): straight up from From.Y, eased out by Climb·(1−(1−p)³).
         *   Phase 2 (after the fraction): eased in from the apex to To.
         */
        public static FlightPoint StingerPoint(in FlightPoint from, in FlightPoint to, double climb, double t)
        {
            double apexY = from.Y + climb;
            // Phase 1 keeps X and Z fixed at From. For example, at t = 0.225, p = 0.5 and e = 1 −
            // 0.5³ = 0.875 of the climb.
            if (t <= StingerClimbFraction)
            {
                double p = Math.Min(1.0, Math.Max(0.0, t / StingerClimbFraction));
                double e = 1.0 - Pow(1.0 - p, StingerClimbEasePower);
                return new FlightPoint(from.X, from.Y + climb * e, from.Z);
            }
            // 0.55 is the span left after StingerClimbFraction, so f reaches 1 exactly at t = 1.
            // At t = StingerClimbFraction both phases give the apex, so the path has no jump.
            double f = Pow(Math.Min(1.0, Math.Max(0.0, (t - StingerClimbFraction) / 0.55)), StingerDartEasePower);
            return new FlightPoint(from.X + (to.X - from.X) * f, apexY + (to.Y - apexY) * f, from.Z + (to.Z - from.Z) * f);
        }
        // Apex rises with range to its ceiling.
        public static double StrategicLift(double range)
        {
            // For example, 20 tiles gives 21, and the 70 ceiling is reached near 109 tiles.
            return Math.Min(StrategicApexMax, StrategicApexMin + range * StrategicApexPerTile);
        }
        public static FlightPoint StrategicArcPoint(in FlightPoint from, in FlightPoint to, double amplitude, double t)
        {
            double f = Math.Max(0.0, Math.Min(1.0, t));
            // X and Z ease by smoothstep while Y blends linearly plus the hump, so ground speed
            // eases in and out as the missile rises and falls.
            double east = f * f * (3.0 - 2.0 * f);
            double targetY = to.Y + ImpactY;
            return new FlightPoint(from.X + (to.X - from.X) * east, from.Y + (targetY - from.Y) * f + 4.0 * amplitude * f * (1.0 - f), from.Z + (to.Z - from.Z) * east);
        }
        /// <summary>Start height above the ground per kind, used when no launch point is given.</summary>
        public static double FallbackLift(FlightKind kind)
        {
            switch (kind)
            {
                case FlightKind.Mortar:
                case FlightKind.SuperMortar:
                case FlightKind.Plasma:
                    return 6.0;
                case FlightKind.Spitter:
                case FlightKind.Howitzer:
                    return 1.2;
                case FlightKind.Stinger:
                    return 2.9;
                case FlightKind.Lancer:
                    return 0.9;
                case FlightKind.MissileTower:
                    return 0.692;
                case FlightKind.Ranger:
                    return 0.55;
                default:
                    // Kinds not listed start 1.0 above the ground.
                    return 1.0;
            }
        }
        /* === Kind selection ===
         * =====================
         * `Launch` shapes the flight for the given kind. Without a launch point, mortars start above the impact
         * and the others above the launcher, at the kind's fallback height.
         */
        public static Flight Launch(FlightKind kind, bool hasFrom, in FlightPoint from, double launchX, double launchZ, double launchGround, double impactX, double impactZ, double impactGround, double elevationRad = double.NaN)
        {
            Flight flight = new Flight
            {
                Kind = kind
            };
            if (hasFrom)
            {
                flight.From = from;
            }
            else if (kind == FlightKind.Mortar || kind == FlightKind.SuperMortar || kind == FlightKind.Plasma)
            {
                // Mortar-type fallbacks start straight above the impact, so the ground range is
                // zero and the arc takes its minimum.
                flight.From = new FlightPoint(impactX, impactGround + FallbackLift(kind), impactZ);
            }
            else
            {
                flight.From = new FlightPoint(launchX, launchGround + FallbackLift(kind), launchZ);
            }
            // The impact carries ImpactY, so every non-strategic shape ends slightly above the
            // ground.
            FlightPoint impact = new FlightPoint(impactX, impactGround + ImpactY, impactZ);
            double range = GroundRange(flight.From, impact);
            // Kinds not listed keep Shape at 0 and, through At's default case, fly a straight
            // ShellPoint line.
            switch (kind)
            {
                case FlightKind.Mortar:
                case FlightKind.SuperMortar:
                    flight.Shape = MortarArc(range);
                    break;
                case FlightKind.Plasma:
                    // Plasma uses the elevation angle only when both a launch point and an angle
                    // are given; otherwise it takes the mortar arc.
                    flight.Shape = double.IsNaN(elevationRad) || !hasFrom ? MortarArc(range) : PlasmaArc(range, impact.Y - flight.From.Y, elevationRad);
                    break;
                case FlightKind.Spitter:
                case FlightKind.Howitzer:
                    flight.Shape = SpitterArc(range);
                    break;
                case FlightKind.Stinger:
                    flight.Shape = StingerClimb(range);
                    break;
                case FlightKind.Lancer:
                    flight.Shape = FlatArcAmplitude(flight.From.Y, impact.Y, LancerLift(range));
                    break;
                case FlightKind.MissileTower:
                    // Zero amplitude makes FlatArcPoint a straight line.
                    flight.Shape = 0.0;
                    break;
                case FlightKind.Ranger:
                    flight.Shape = FlatArcAmplitude(flight.From.Y, impact.Y, RangerLift(range));
                    break;
                case FlightKind.Strategic:
                case FlightKind.Nuclear:
                    flight.Shape = FlatArcAmplitude(flight.From.Y, impact.Y, StrategicLift(range));
                    break;
            }
            return flight;
        }
        /// <summary>Position along a flight at progress <paramref name="t"/>.</summary>
        public static FlightPoint At(in Flight f, in FlightPoint impact, double t)
        {
            switch (f.Kind)
            {
                case FlightKind.Stinger:
                    return StingerPoint(f.From, impact, f.Shape, t);
                case FlightKind.Lancer:
                case FlightKind.MissileTower:
                case FlightKind.Ranger:
                    return FlatArcPoint(f.From, impact, f.Shape, t);
                case FlightKind.Strategic:
                case FlightKind.Nuclear:
                    // StrategicArcPoint adds ImpactY itself, so it is removed here first so the
                    // path ends on the given impact point.
                    FlightPoint to = new FlightPoint(impact.X, impact.Y - ImpactY, impact.Z);
                    return StrategicArcPoint(f.From, to, f.Shape, t);
                default:
                    return ShellPoint(f.From, impact, f.Shape, t);
            }
        }
        // Int-count power (no Math.pow on floats).
        private static double Pow(double x, int n)
        {
            // An n of zero or less returns 1.
            double r = 1.0;
            for (int i = 0; i < n; i++)
            {
                r *= x;
            }
            return r;
        }
    }
}
